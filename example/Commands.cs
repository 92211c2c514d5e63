// The player's input, read as lines by the start: a click on a button by object name, text typed
// into a field, keys held for some frames, and frames run.
using System;
using System.Linq;
using TMPro;
using Unity.Netcode;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

public static class Commands
{
    public static void Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        if (lastLobbyId != null) line = line.Replace("$lobby", lastLobbyId);
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string Arg(int i) => i < parts.Length ? parts[i] : "";
        switch (parts[0])
        {
            case "click":
                if (!EventSystem.Click(Find(Arg(1)))) Console.WriteLine("! " + Arg(1) + " does not take the click");
                Frames(1);
                break;
            case "type":
            case "submit":
                var field = Find(Arg(1)).GetComponent<TMP_InputField>();
                field.text = Arg(2);
                if (parts[0] == "submit") field.Submit(); else field.EndEdit();
                Frames(1);
                break;
            case "set":
                var target = Find(Arg(1));
                if (target.GetComponent<Slider>() is Slider slider) slider.value = float.Parse(Arg(2), System.Globalization.CultureInfo.InvariantCulture);
                else if (target.GetComponent<Toggle>() is Toggle toggle) toggle.isOn = bool.Parse(Arg(2));
                else target.GetComponent<TMP_Dropdown>().value = int.Parse(Arg(2));
                Frames(1);
                break;
            case "drag":
                var from = Find(Arg(1));
                var to = Find(Arg(2));
                EventSystem.Drag(from, from.transform.position, to.transform.position, to, 4);
                Frames(1);
                break;
            case "key":
                var keys = Arg(1).Split(',').Select(k => Enum.Parse<Key>(k, true)).ToArray();
                foreach (var k in keys) Keyboard.current.SetKey(k, true);
                Frames(int.Parse(Arg(2)));
                foreach (var k in keys) Keyboard.current.SetKey(k, false);
                Frames(1);
                break;
            case "mouse":
                var moves = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var delta = new Vector2(float.Parse(moves[1]), float.Parse(moves[2]));
                for (int i = 0; i < int.Parse(moves[3]); i++) { Mouse.current.SetDelta(delta); Frames(1); }
                break;
            case "touch":
                var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                var finger = new Vector2(t[0], t[1]);
                Touchscreen.current.BeginTouch(1, finger);
                Frames(1);
                for (int i = 0; i < (int)t[4]; i++) { finger += new Vector2(t[2], t[3]); Touchscreen.current.MoveTouch(1, finger); Frames(1); }
                Touchscreen.current.EndTouch(1);
                Frames(1);
                break;
            case "fire":
                Mouse.current.SetButton(MouseButton.Left, true);
                Frames(2);
                Mouse.current.SetButton(MouseButton.Left, false);
                Frames(1);
                break;
            case "text":
                var shown = Find(Arg(1));
                Console.WriteLine(Arg(1) + ": " + (shown.GetComponent<TMP_InputField>()?.text ?? shown.GetComponent<TMP_Text>()?.text ?? string.Join(" | ", GUILayout.LabelsOf(shown))));
                break;
            case "lobby": HostElsewhere(Arg(1), Arg(2)); break;
            case "client":
                var payload = $"{{\"playerName\":\"{Arg(1)}\",\"characterId\":\"character_1\",\"password\":\"{Arg(2)}\"}}";
                ulong id = NetworkManager.Singleton.ConnectExtraClient(System.Text.Encoding.UTF8.GetBytes(payload));
                Console.WriteLine(NetworkManager.Singleton.ConnectedClients.ContainsKey(id) ? $"{Arg(1)} joined as client {id}" : $"{Arg(1)} refused: {NetworkManager.Singleton.DisconnectReason}");
                Frames(1);
                break;
            case "event":
                // The local player's clip reaches an animation event: the scripts beside its Animator get the call.
                var local = UnityEngine.Object.FindObjectsByType<NetworkPlayerController>(FindObjectsSortMode.None).First(p => p.IsOwner);
                foreach (var mb in local.GetComponentInChildren<PrototypeArcadeController>().animator.GetComponents<MonoBehaviour>())
                    mb.GetType().GetMethod(Arg(1), Type.EmptyTypes)?.Invoke(mb, null);
                Frames(1);
                break;
            case "link":
                if (!EventSystem.ClickLink(Find(Arg(1)).GetComponent<TMP_Text>(), Arg(2))) Console.WriteLine("! no link " + Arg(2) + " in " + Arg(1));
                Frames(1);
                break;
            case "status": Status(); break;
            case "wait": Frames(int.Parse(Arg(1))); break;
            case "pause": Engine.SendToAll("OnApplicationPause", true); Frames(1); break;
            case "resume": Engine.SendToAll("OnApplicationPause", false); Frames(1); break;
            case "quit": Application.Quit(); break;
            default: Console.WriteLine("! unknown command: " + parts[0]); break;
        }
    }

    static string lastLobbyId;

    /// <summary>Another player somewhere lists a lobby (NAME, optional PASSWORD); its id is typed as $lobby.</summary>
    static void HostElsewhere(string name, string password)
    {
        using (Unity.Services.Authentication.AuthenticationService.AsAnotherPlayer())
        {
            Unity.Services.Authentication.AuthenticationService.Instance.SignInAnonymouslyAsync().Wait();
            // The data every lobby of the game's servers carries: where to connect (on this machine).
            var options = new Unity.Services.Lobbies.CreateLobbyOptions
            {
                Password = password == "" ? null : password,
                Data = new System.Collections.Generic.Dictionary<string, DataObject>
                {
                    { "IsOfficial", new DataObject(DataObject.VisibilityOptions.Public, "false") },
                    { "Address", new DataObject(DataObject.VisibilityOptions.Member, "127.0.0.1") },
                    { "Port", new DataObject(DataObject.VisibilityOptions.Member, "7777") },
                },
            };
            lastLobbyId = LobbyService.Instance.CreateLobbyAsync(name, 8, options).Result.Id;
        }
        Console.WriteLine($"lobby {name} listed elsewhere: {lastLobbyId}");
    }

    static void Status()
    {
        Console.WriteLine("scene: " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        var net = NetworkManager.Singleton;
        if (net != null && net.IsListening)
            Console.WriteLine($"network: {(net.IsHost ? "host" : net.IsServer ? "server" : "client")}, {net.ConnectedClientsIds.Count} client(s)");
        if (NetworkGameRules.Instance != null)
        {
            var r = NetworkGameRules.Instance;
            Console.WriteLine($"rules: gravity {r.Gravity.Value}, speed x{r.MovementSpeedMulti.Value}, jump x{r.JumpForceMulti.Value}, starting HP {r.StartingHP.Value}");
        }
        foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerState>(FindObjectsSortMode.None))
            Console.WriteLine($"player: {p.PlayerName.Value} ({p.SelectedCharacterId.Value}) HP {p.HP.Value}/{p.MaxHP.Value} at {p.GetComponentInChildren<PrototypeArcadeController>().transform.position}");
        if (Unity.Services.Authentication.AuthenticationService.Instance.IsSignedIn)
            foreach (var l in LobbyService.Instance.QueryLobbiesAsync().Result.Results)
                Console.WriteLine($"lobby: {l.Name} {l.Players.Count}/{l.MaxPlayers}{(l.HasPassword ? " (password)" : "")}");
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n && !Engine.QuitRequested; i++) Engine.Frame();
    }

    /// <summary>The active object of that name (NAME#2 the second of them); a missing one is an error the start reports.</summary>
    public static GameObject Find(string name)
    {
        int index = 1, hash = name.LastIndexOf('#');
        if (hash > 0 && int.TryParse(name.Substring(hash + 1), out index)) name = name.Substring(0, hash);
        return UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == name).Skip(index - 1).FirstOrDefault()?.gameObject
            ?? throw new ArgumentException("no active object named " + name);
    }
}
