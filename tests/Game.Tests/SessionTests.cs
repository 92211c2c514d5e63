/*
 * Checks how sessions start and end: a dedicated server run as a child process and read through
 * its console output, a solo host built from the menu's sliders, and connection approval by
 * password and room size. It also covers joining a lobby by id, the lobby list, offline LAN
 * joining and leaving back to the menu. Extra connections go through
 * NetworkManager.ConnectExtraClient with a JSON payload of name, character, auth id and password.
 * Every menu test first waits for MultiplayerManager to finish initialising services, because the
 * play controls depend on them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Netcode;
using Unity.Services.Lobbies;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>Jobs 4, 5, 6 and 18: sessions, lobbies, the dedicated server and back to menu.</summary>
public class SessionTests : World
{
    static GameObject Named(string name) => Commands.Find(name);
    /// <summary>
    /// The auth id is derived from the name, so two guests with different names are never taken for
    /// the same account.
    /// </summary>
    static byte[] Payload(string name, string password)
        => Encoding.UTF8.GetBytes($"{{\"playerName\":\"{name}\",\"characterId\":\"character_1\",\"authId\":\"{name}-auth\",\"password\":\"{password}\"}}");

    [Fact]
    public void DedicatedServerStartsFromItsFlags()
    {
        // The server runs as a separate dotnet process. Its data path goes through the
        // environment, and its commands go in on standard input.
        var run = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["GAME_DATA_PATH"] = DataPath },
        };
        // The first argument is the file of the assembly that holds Scenes, and the rest are the
        // server's launch flags.
        foreach (var a in new[] { typeof(Scenes).Assembly.Location, "-batchmode", "-roomName", "Test Arena", "-maxPlayers", "99", "-map", "1", "-gravity", "-20", "-runSeconds", "0" })
            run.ArgumentList.Add(a);
        using var process = Process.Start(run);
        process.StandardInput.WriteLine("wait 120");
        process.StandardInput.WriteLine("status");
        // Closing standard input ends the command stream, so the server can exit after printing
        // status and ReadToEnd can return.
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000));

        // Map flag 1 loads the scene named "Map 2"; the solo test below shows slider 2 loading
        // "Map 3".
        Assert.Contains("scene: Map 2", output);
        Assert.Contains("network: server, 0 client(s)", output);
        Assert.Contains("rules: gravity -20, speed x1, jump x1, starting HP 100", output);
        // Although the flag asks for 99 players, the lobby line is expected to show a limit of 50.
        Assert.Contains("lobby: Test Arena 1/50", output);
    }

    [Fact]
    public void SoloPlayStartsAHostWithTheSlidersRules()
    {
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => MultiplayerManager.Instance.ServicesInitialized));
        Click("SoloPlayButton");
        Named("HPSlider").GetComponent<Slider>().value = 250;
        Named("GravitySlider").GetComponent<Slider>().value = -15;
        // Solo play hosts with the slider values: 250 starting HP, gravity -15 and map index 2,
        // checked back through NetworkGameRules once it exists.
        Named("MapSlider").GetComponent<Slider>().value = 2;
        Click("SoloStartButton");

        Assert.True(RunUntil(() => NetworkGameRules.Instance != null));
        Assert.True(NetworkManager.Singleton.IsHost);
        Assert.Equal("Map 3", SceneManager.GetActiveScene().name);
        Assert.Equal(250, NetworkGameRules.Instance.StartingHP.Value);
        Assert.Equal(-15f, NetworkGameRules.Instance.Gravity.Value);
    }

    [Fact]
    public void ApprovalRefusesAWrongPasswordAndAFullRoom()
    {
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => MultiplayerManager.Instance.ServicesInitialized));
        var settings = GameLaunchSettings.Default;
        settings.Password = "secret";
        settings.MaxPlayers = 2;
        // The pending password is set before the host starts, and the room allows two players, the
        // host included.
        MultiplayerManager.Instance.SetPendingPassword("secret");
        MultiplayerManager.Instance.StartLanHostSession("Host", "character_0", settings);
        Frames(3);
        var net = NetworkManager.Singleton;
        Assert.True(net.IsHost);

        net.ConnectExtraClient(Payload("Guest", "guess"));
        Assert.Equal("Wrong password.", net.DisconnectReason);
        ulong guest = net.ConnectExtraClient(Payload("Guest", "secret"));
        // The right password is approved and the guest appears among the connected clients.
        Assert.True(net.ConnectedClients.ContainsKey(guest));
        net.ConnectExtraClient(Payload("Third", "secret"));
        // With host and guest connected the room is full, so a third client with the right
        // password is still refused.
        Assert.Equal("The room is full.", net.DisconnectReason);
        Assert.Equal(2, net.ConnectedClients.Count);
    }

    [Fact]
    public void JoiningByIdRefusesAWrongPasswordAndConnectsWithTheRightOne()
    {
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => MultiplayerManager.Instance.ServicesInitialized));
        Commands.Run("lobby Far secret");
        string lobbyId = LobbyService.Instance.QueryLobbiesAsync().Result.Results.Single().Id;
        Click("PlayButton");

        void Join(string password)
        {
            // Each field is filled and committed with EndEdit before the join button reads it.
            foreach (var (field, text) in new[] { ("JoinIdField", lobbyId), ("JoinPasswordField", password) })
            {
                var input = Named(field).GetComponent<TMPro.TMP_InputField>();
                input.text = text;
                input.EndEdit();
            }
            Click("JoinLobbyButton", 5);
        }
        Join("wrong");
        Assert.True(RunUntil(() => Named("LobbyStatusText").GetComponent<TMPro.TMP_Text>().text == "Wrong password."));
        // A refused password leaves networking stopped, so the second attempt starts from a clean
        // state.
        Assert.False(NetworkManager.Singleton.IsListening);
        Join("secret");
        Assert.True(RunUntil(() => NetworkManager.Singleton.IsConnectedClient));
    }

    [Fact]
    public void RefreshListsOneRowPerLobby()
    {
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => MultiplayerManager.Instance.ServicesInitialized));
        LobbyService.Instance.CreateLobbyAsync("Alpha", 4).Wait();
        LobbyService.Instance.CreateLobbyAsync("Beta", 8).Wait();
        Click("PlayButton");
        Click("RefreshButton");
        Assert.True(RunUntil(() => UnityEngine.Object.FindObjectsByType<LobbyItemUI>(FindObjectsSortMode.None).Length == 2));
        Click("RefreshButton");
        Frames(2);
        // A second refresh still shows two rows, so the list is rebuilt rather than appended to.
        Assert.Equal(2, UnityEngine.Object.FindObjectsByType<LobbyItemUI>(FindObjectsSortMode.None).Length);
    }

    [Fact]
    public void OfflineModeOffersTheLanPanelAndJoinsByIp()
    {
        // With the services unreachable the menu switches to offline mode, and Play opens the LAN
        // panel instead.
        Unity.Services.Core.UnityServices.Unreachable = true;
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => MultiplayerManager.Instance.IsOfflineModeActive));
        Click("PlayButton");
        Assert.True(Named("LanPanel").activeInHierarchy);

        var ip = Named("LanIpField").GetComponent<TMPro.TMP_InputField>();
        // The spaces around the address must not stop the join.
        ip.text = " 127.0.0.1 ";
        ip.EndEdit();
        Click("LanJoinButton");
        Assert.True(RunUntil(() => NetworkManager.Singleton.IsConnectedClient));
        // The menu connects as a client only and does not start a server of its own.
        Assert.False(NetworkManager.Singleton.IsServer);
    }

    [Fact]
    public void BackToMenuLeavesTheSession()
    {
        Host("Ana");
        Assert.True(RunUntil(() => UnityEngine.Object.FindFirstObjectByType<LocalHudController>() != null));
        Click("BackToMenuButton", 0);
        Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == Scenes.Menu));
        Assert.False(NetworkManager.Singleton.IsListening);
        // Leaving removes the HUD with the game scene and stops networking, so no session is left
        // running in the menu.
        Assert.Null(UnityEngine.Object.FindFirstObjectByType<LocalHudController>());
    }
}
