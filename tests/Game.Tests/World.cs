using System;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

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

    /// <summary>Loads the scene (at the end of a frame) and runs the frame in which its Start calls come.</summary>
    protected static void Load(string scene)
    {
        SceneManager.LoadScene(scene);
        Frames(2);
    }
}
