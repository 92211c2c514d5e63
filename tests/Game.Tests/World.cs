using System;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts from a fresh stand-in world, the example's scenes and its own persistentDataPath.</summary>
public abstract class World : IDisposable
{
    protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));

    protected World()
    {
        Engine.Reset();
        Directory.CreateDirectory(DataPath);
        Application.persistentDataPath = DataPath;
        Application.isBatchMode = false;
        Scenes.Register();
    }

    public void Dispose()
    {
        Engine.Reset();
        try { Directory.Delete(DataPath, true); } catch (IOException) { }
    }

    /// <summary>The operator's edit of the save folder between runs: the device's signed-in uid and the
    /// players' records (JSON members, ' for "), as the Firebase stand-in keeps them.</summary>
    protected void SavedRecords(string uid, string players)
    {
        File.WriteAllText(Path.Combine(DataPath, "firebase_user.txt"), uid);
        File.WriteAllText(Path.Combine(DataPath, "firestore.json"), ("{'players': {" + players + "}}").Replace('\'', '"'));
    }

    /// <summary>The program ends and starts again on the same save folder, at the menu.</summary>
    protected void Restart()
    {
        Engine.Reset();
        Application.persistentDataPath = DataPath;
        Load(Scenes.Menu);
    }

    protected static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Engine.Frame();
    }

    /// <summary>Runs frames until the condition holds (thread-pool continuations get a moment each frame).</summary>
    protected static bool RunUntil(Func<bool> condition, int maxFrames = 600)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (condition()) return true;
            Engine.Frame();
            Thread.Sleep(1);
        }
        return condition();
    }

    /// <summary>The player clicks the active object of that name (NAME#2 the second), then frames run.</summary>
    protected static void Click(string name, int frames = 1)
    {
        Assert.True(EventSystem.Click(Commands.Find(name)), name);
        Frames(frames);
    }

    /// <summary>From the menu, the player names himself and hosts a solo session (a LAN host with lan) with
    /// the starting HP, map and gravity set on the solo panel; runs until the map's rules are spawned.</summary>
    protected static void Host(string name, int hp = 100, int map = 0, bool lan = false, int gravity = -30)
    {
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => MultiplayerManager.Instance.ServicesInitialized && FirebasePlayerService.Instance.IsReady));
        var field = Commands.Find("NameField").GetComponent<TMPro.TMP_InputField>();
        field.text = name;
        field.EndEdit();
        Click("SoloPlayButton");
        foreach (var (slider, value) in new[] { ("HPSlider", hp), ("MapSlider", map), ("PlayerSlider", lan ? 4 : 1), ("GravitySlider", gravity) })
            Commands.Find(slider).GetComponent<UnityEngine.UI.Slider>().value = value;
        Click("SoloStartButton");
        Assert.True(RunUntil(() => NetworkGameRules.Instance != null));
    }

    /// <summary>
    /// The player steers with the mouse, right button held, so that the camera and the body turn
    /// toward target, and holds W while facing it; done once within reach and facing it for half a second.
    /// </summary>
    protected static bool WalkTo(PrototypeArcadeController body, Vector3 target, float reach = 1.5f, int maxFrames = 900)
    {
        var camera = body.GetComponentInParent<NetworkPlayerController>().GetComponentInChildren<ThirdPersonFollowCamera>();
        var mouse = UnityEngine.InputSystem.Mouse.current;
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        mouse.SetButton(UnityEngine.InputSystem.LowLevel.MouseButton.Right, true);
        int still = 0;
        for (int i = 0; i < maxFrames && still < 30; i++)
        {
            Vector3 to = Vector3.ProjectOnPlane(target - body.transform.position, body.upAxis);
            float angle = Vector3.SignedAngle(camera.CameraForwardFlat, to, body.upAxis);
            bool near = to.magnitude < reach;
            still = near && Mathf.Abs(angle) < 2f ? still + 1 : 0;
            mouse.SetDelta(new Vector2(Mathf.Clamp(angle * 0.1f, -5f, 5f), 0f));
            keyboard.SetKey(UnityEngine.InputSystem.Key.W, !near && Mathf.Abs(angle) < 20f);
            Frames(1);
        }
        mouse.SetButton(UnityEngine.InputSystem.LowLevel.MouseButton.Right, false);
        Frames(1);
        return still == 30;
    }

    /// <summary>Loads the scene (at the end of a frame) and runs the frame in which its Start calls come.</summary>
    protected static void Load(string scene)
    {
        SceneManager.LoadScene(scene);
        Frames(2);
    }
}
