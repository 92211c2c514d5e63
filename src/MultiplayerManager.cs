/*
 * Runs the game's network session from one instance that lives across scene loads. At startup it
 * signs in to the online services, or falls back to an offline LAN mode if that fails. It can then
 * start a solo host, a LAN host, a listed dedicated server, or a client that joins by lobby id or
 * IP. Every start path builds the JSON connection payload in PrepareNetwork and hooks disconnect
 * handling. On the server, ApprovalCheck tests each payload against the session password and
 * player cap, and parks the sent name, character and auth id in per-client dictionaries that
 * spawned players read back through the TryConsume methods. Leaving shuts the network down, leaves
 * or deletes the lobby and reloads the menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Session manager kept across scenes: signs in to Unity Gaming Services, starts solo, LAN-host and
/// dedicated-server sessions, lists and joins lobbies, and approves connecting clients.
/// </summary>
public class MultiplayerManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake; later copies destroy themselves, so this stays the one instance
    /// across menu reloads.
    /// </summary>
    public static MultiplayerManager Instance { get; private set; }

    [Header("Lobby Browser")]
    [SerializeField] private GameObject lobbyItemPrefab;
    /// <summary>
    /// Its child rows are destroyed and rebuilt on each refresh.
    /// </summary>
    [SerializeField] private Transform lobbyListParent;

    [Header("Session")]
    [SerializeField] private NetworkGameRules gameRulesPrefab;
    [SerializeField] private string[] mapSceneNames = { "Map 1", "Map 2", "Map 3", "Map 4" };
    [SerializeField] private string menuSceneName = "MainMenu";
    /// <summary>
    /// Port a host or server listens on and a LAN client dials; a lobby client uses the port stored
    /// in the lobby data instead.
    /// </summary>
    [SerializeField] private ushort port = 7777;

    /// <summary>
    /// The connection payload a client sends, as JSON.
    /// </summary>
    [Serializable]
    private class ConnectionPayload
    {
        public string playerName;
        public string characterId;
        public string authId;
        /// <summary>
        /// Compared as an exact string with the server's session password.
        /// </summary>
        public string password;
    }

    /// <summary>
    /// Raised after each status text is logged, from async paths as well.
    /// </summary>
    public event Action<string> OnStatusMessage;

    public bool ServicesInitialized { get; private set; }
    /// <summary>
    /// Set when initialization or sign-in throws; JoinLobbyByIdAsync then treats its input as an
    /// IP.
    /// </summary>
    public bool IsOfflineModeActive { get; private set; }
    public string LocalPlayerName { get; private set; } = "Player";
    /// <summary>
    /// Kept so a HUD that registers later still gets the room name; cleared on return to the menu.
    /// </summary>
    public string LastRoomName { get; private set; }

    // Filled by the server's approval and by NetworkPlayerController when a player spawns.
    public Dictionary<ulong, string> PendingNames = new Dictionary<ulong, string>();
    /// <summary>
    /// This class only removes entries from it, on a server-side disconnect.
    /// </summary>
    public Dictionary<ulong, string> ClientIdToFinalName = new Dictionary<ulong, string>();
    /// <summary>
    /// Written by RegisterActivePlayer, which overwrites the name for a repeated client id.
    /// </summary>
    public Dictionary<ulong, string> activePlayerNames = new Dictionary<ulong, string>();
    public Dictionary<string, string> AuthIdToFinalName = new Dictionary<string, string>();
    public Dictionary<ulong, string> ClientIdToLastKnownDisplayName = new Dictionary<ulong, string>();
    /// <summary>
    /// Filled by ApprovalCheck. Character ids are removed when consumed, while auth ids stay until
    /// disconnect, so GetAuthIdForClient works for the whole connection.
    /// </summary>
    private readonly Dictionary<ulong, string> pendingCharacterIds = new Dictionary<ulong, string>();
    private readonly Dictionary<ulong, string> clientAuthIds = new Dictionary<ulong, string>();

    private readonly List<LocalHudController> localHuds = new List<LocalHudController>();

    /// <summary>
    /// Password put into the next outgoing payload; sessionPassword is the one this machine demands
    /// when it serves.
    /// </summary>
    private string pendingPassword = "";
    private string sessionPassword = "";
    /// <summary>
    /// ApprovalCheck refuses a request once the connected count has reached this value; a solo
    /// session sets 1.
    /// </summary>
    private int sessionMaxPlayers;
    private Lobby currentLobby;
    /// <summary>
    /// Decides whether leaving deletes the lobby or only removes this player from it.
    /// </summary>
    private bool isLobbyHost;

    private async void Awake()
    {
        // This check runs before the first await, so a duplicate is destroyed at once.
        if (Instance != null && Instance != this)
        {
            // A reloaded menu brings a new copy; the kept instance takes over its lobby list.
            Instance.lobbyListParent = lobbyListParent;
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);

        try
        {
            await UnityServices.InitializeAsync();
            if (!AuthenticationService.Instance.IsSignedIn)
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
            // Set only after both initialization and sign-in succeed.
            ServicesInitialized = true;
            Status("Connected to online services.");
        }
        catch (Exception)
        {
            // Without the services there are no lobbies; only LAN play by IP is offered.
            IsOfflineModeActive = true;
            // The IP is shown so that others can type it into the join field.
            Status($"Offline/LAN mode — your IP: {GetLocalIPAddress()}");
        }
    }

    /// <summary>
    /// Tells the menu (and the log, which is all a dedicated server shows) of progress and errors.
    /// </summary>
    private void Status(string message)
    {
        Debug.Log("[Multiplayer] " + message);
        OnStatusMessage?.Invoke(message);
    }

    public string GetLocalIPAddress()
    {
        try
        {
            // Returns the first IPv4, non-loopback address in the host's DNS entry.
            foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                    return address.ToString();
        }
        catch (SocketException) { }
        // No such address, or a socket error, gives loopback, which only this machine can reach.
        return "127.0.0.1";
    }

    // ─────────────────────────────────────────────
    // IDENTITY
    // ─────────────────────────────────────────────
    public void SetPlayerName(string playerName)
    {
        // Null, empty or whitespace becomes "Player"; otherwise the name is trimmed, so "  Hero "
        // becomes "Hero".
        LocalPlayerName = string.IsNullOrWhiteSpace(playerName) ? "Player" : playerName.Trim();

        // The record carries the name too, so that admins find the player by it.
        PlayerRecord record = FirebasePlayerService.Instance?.LocalRecord;
        // The save is skipped when there is no record or the name is unchanged.
        if (record != null && record.displayName != LocalPlayerName)
        {
            record.displayName = LocalPlayerName;
            FirebasePlayerService.Instance.SaveFullRecord();
        }
    }

    public void SetPendingPassword(string password)
    {
        // Null becomes empty, which the payload carries as no password.
        pendingPassword = password ?? "";
    }

    public bool TryConsumeName(ulong clientId, out string playerName)
    {
        // A name can be read only once; a second call for the same client returns false.
        if (!PendingNames.TryGetValue(clientId, out playerName)) return false;
        PendingNames.Remove(clientId);
        return true;
    }

    /// <summary>
    /// A client with no character id on record gets "character_0".
    /// </summary>
    public bool TryConsumeCharacterId(ulong clientId, out string characterId)
    {
        // A missing or empty id yields the default and false, and an empty entry stays until
        // disconnect.
        if (!pendingCharacterIds.TryGetValue(clientId, out characterId) || string.IsNullOrEmpty(characterId))
        {
            characterId = "character_0";
            return false;
        }
        pendingCharacterIds.Remove(clientId);
        return true;
    }

    public string GetAuthIdForClient(ulong clientId)
    {
        // Null for an unknown client; empty when the client sent no auth id because its services
        // were not signed in.
        return clientAuthIds.TryGetValue(clientId, out string authId) ? authId : null;
    }

    public void RegisterActivePlayer(ulong clientId, string finalName)
    {
        activePlayerNames[clientId] = finalName;
    }

    public void RegisterLocalHud(LocalHudController hud)
    {
        // A repeat registration is ignored, and a HUD that arrives after a room was set gets its
        // name at once.
        if (!localHuds.Contains(hud)) localHuds.Add(hud);
        if (!string.IsNullOrEmpty(LastRoomName)) hud.SetRoomName(LastRoomName);
    }

    public void UnregisterLocalHud(LocalHudController hud)
    {
        localHuds.Remove(hud);
    }

    private void SetRoomName(string roomName)
    {
        LastRoomName = roomName;
        foreach (LocalHudController hud in localHuds)
            if (hud != null) hud.SetRoomName(roomName);
        // Presenters are searched for on each call rather than registered.
        foreach (PlayerUIPresenter presenter in FindObjectsByType<PlayerUIPresenter>(FindObjectsSortMode.None))
            presenter.SetRoomName(roomName);
    }

    // ─────────────────────────────────────────────
    // SESSIONS
    // ─────────────────────────────────────────────
    public void StartSoloSession(string playerName, string characterId, GameLaunchSettings settings)
    {
        // Listens on loopback only and approves no one but the host's own player.
        SetPlayerName(playerName);
        PrepareSession(settings, 1, characterId);
        NetworkManager.Singleton.GetComponent<UnityTransport>().SetConnectionData("127.0.0.1", port);
        // The network scene manager used by LoadMapAndSpawnRules exists only once the host is
        // started, so it must start first.
        NetworkManager.Singleton.StartHost();
        LoadMapAndSpawnRules(settings);
    }

    public void StartLanHostSession(string playerName, string characterId, GameLaunchSettings settings)
    {
        SetPlayerName(playerName);
        PrepareSession(settings, settings.MaxPlayers, characterId);
        // Listens on all interfaces, so other machines on the network can connect.
        NetworkManager.Singleton.GetComponent<UnityTransport>().SetConnectionData(GetLocalIPAddress(), port, "0.0.0.0");
        NetworkManager.Singleton.StartHost();
        LoadMapAndSpawnRules(settings);
        Status($"LAN host started — your IP: {GetLocalIPAddress()}");
    }

    /// <summary>
    /// Starts a server with no local player, loads the map, then lists a public lobby that tells
    /// clients where to connect.
    /// </summary>
    public async Task CreateLobbyAsServerAsync(GameLaunchSettings settings)
    {
        // A null character id makes the payload fall back to the saved character; the server
        // starts with no player of its own.
        PrepareSession(settings, settings.MaxPlayers, null);
        string address = GetLocalIPAddress();
        NetworkManager.Singleton.GetComponent<UnityTransport>().SetConnectionData(address, port, "0.0.0.0");
        NetworkManager.Singleton.StartServer();
        LoadMapAndSpawnRules(settings);

        // Address and Port have member visibility, so only joined players read them in
        // JoinLobbyByIdAsync; an empty password becomes null, which means no password.
        CreateLobbyOptions options = new CreateLobbyOptions
        {
            IsPrivate = false,
            Password = string.IsNullOrEmpty(settings.Password) ? null : settings.Password,
            Data = new Dictionary<string, DataObject>
            {
                { "IsOfficial", new DataObject(DataObject.VisibilityOptions.Public, settings.IsOfficial ? "true" : "false") },
                { "Address", new DataObject(DataObject.VisibilityOptions.Member, address) },
                { "Port", new DataObject(DataObject.VisibilityOptions.Member, port.ToString()) },
            }
        };
        // An exception here reaches the caller after the server has started and the map is
        // loading.
        currentLobby = await LobbyService.Instance.CreateLobbyAsync(settings.RoomName, settings.MaxPlayers, options);
        isLobbyHost = true;
        StartCoroutine(HeartbeatLobby(currentLobby.Id));
        Status($"Lobby '{currentLobby.Name}' created: {currentLobby.Id}");
    }

    /// <summary>
    /// Keeps the lobby listed; the service hides lobbies whose host stops pinging.
    /// </summary>
    private IEnumerator HeartbeatLobby(string lobbyId)
    {
        // The loop ends once currentLobby is cleared or replaced, which OnBackToMenuClicked does.
        while (currentLobby != null && currentLobby.Id == lobbyId)
        {
            // Real time, so a changed time scale does not delay the pings.
            yield return new WaitForSecondsRealtime(15f);
            // Checked again after the wait, because the lobby may have been left during it; the
            // ping task is not awaited.
            if (currentLobby != null && currentLobby.Id == lobbyId)
                LobbyService.Instance.SendHeartbeatPingAsync(lobbyId);
        }
    }

    private void PrepareSession(GameLaunchSettings settings, int maxPlayers, string characterId)
    {
        sessionPassword = settings.Password ?? "";
        sessionMaxPlayers = maxPlayers;
        // A host's own player is approved with this payload too, so its name takes the same path.
        pendingPassword = sessionPassword;
        // Must follow the pendingPassword copy, because the payload is built from it.
        PrepareNetwork(characterId);
        NetworkManager.Singleton.NetworkConfig.ConnectionApproval = true;
        // Approval is hooked for every session type, solo included.
        NetworkManager.Singleton.ConnectionApprovalCallback = ApprovalCheck;
        SetRoomName(settings.RoomName);
    }

    private void PrepareNetwork(string characterId)
    {
        // The character id comes from the argument, else the saved selection, else "character_0";
        // the auth id is empty when offline.
        ConnectionPayload payload = new ConnectionPayload
        {
            playerName = LocalPlayerName,
            characterId = characterId ?? SaveManager.Instance?.Data.selectedCharacterId ?? "character_0",
            authId = ServicesInitialized ? AuthenticationService.Instance.PlayerId : "",
            password = pendingPassword
        };
        // Sent on connect and parsed by ApprovalCheck on the server.
        NetworkManager.Singleton.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload));
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
        // Removed first so that repeated sessions do not subscribe the handler twice.
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;
    }

    private void LoadMapAndSpawnRules(GameLaunchSettings settings)
    {
        // The map index is clamped into the names array: with four names, 7 loads "Map 4" and -1
        // loads "Map 1".
        string sceneName = mapSceneNames[Mathf.Clamp(settings.MapIndex, 0, mapSceneNames.Length - 1)];
        // A network scene load, so connected clients follow it.
        NetworkManager.Singleton.SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
        StartCoroutine(SpawnRulesWhenLoaded(sceneName, settings));
    }

    /// <summary>
    /// Spawned once the map is the active scene, so the scene change does not take it away.
    /// </summary>
    private IEnumerator SpawnRulesWhenLoaded(string sceneName, GameLaunchSettings settings)
    {
        // Checked each frame until the map is the active scene.
        yield return new WaitUntil(() => SceneManager.GetActiveScene().name == sceneName);
        // Stops if the network was shut down meanwhile or this machine does not serve.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) yield break;

        NetworkGameRules rules = Instantiate(gameRulesPrefab);
        // Values are set before Spawn so clients receive them as their initial values.
        rules.StartingHP.Value = settings.StartingHP;
        rules.Gravity.Value = settings.Gravity;
        rules.MovementSpeedMulti.Value = settings.SpeedMulti;
        rules.JumpForceMulti.Value = settings.JumpMulti;
        rules.NetworkObject.Spawn();
    }

    /// <summary>
    /// Server side: refuses a wrong password and a full room, and keeps the name, character and
    /// auth id the client sent for NetworkPlayerController to pick up when its player spawns.
    /// </summary>
    private void ApprovalCheck(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        // A missing or empty payload gives a default object whose fields are null.
        ConnectionPayload payload = request.Payload != null && request.Payload.Length > 0
            ? JsonUtility.FromJson<ConnectionPayload>(Encoding.UTF8.GetString(request.Payload))
            : new ConnectionPayload();

        // An empty session password admits any payload; otherwise a null or different password is
        // refused.
        if (!string.IsNullOrEmpty(sessionPassword) && payload.password != sessionPassword)
        {
            response.Approved = false;
            response.Reason = "Wrong password.";
            return;
        }
        if (NetworkManager.Singleton.ConnectedClients.Count >= sessionMaxPlayers)
        {
            response.Approved = false;
            response.Reason = "The room is full.";
            return;
        }

        // Entries are stored under the client's network id and overwrite any earlier ones.
        ulong clientId = request.ClientNetworkId;
        PendingNames[clientId] = payload.playerName;
        pendingCharacterIds[clientId] = payload.characterId;
        clientAuthIds[clientId] = payload.authId;

        response.Approved = true;
        // The spawned player object then reads the stored name, character and auth id.
        response.CreatePlayerObject = true;
    }

    private void OnClientDisconnected(ulong clientId)
    {
        // The server clears every per-client entry; a client only reports why it was dropped.
        if (NetworkManager.Singleton.IsServer)
        {
            activePlayerNames.Remove(clientId);
            ClientIdToFinalName.Remove(clientId);
            PendingNames.Remove(clientId);
            pendingCharacterIds.Remove(clientId);
            clientAuthIds.Remove(clientId);
        }
        else if (!string.IsNullOrEmpty(NetworkManager.Singleton.DisconnectReason))
        {
            // A refused client hears why, e.g. a wrong password or a full room.
            Status(NetworkManager.Singleton.DisconnectReason);
        }
    }

    // ─────────────────────────────────────────────
    // BROWSING AND JOINING
    // ─────────────────────────────────────────────
    public async void RefreshLobbyList()
    {
        try
        {
            QueryResponse response = await LobbyService.Instance.QueryLobbiesAsync();

            // Destroy waits until the end of the frame, so the child list does not change during
            // this loop.
            foreach (Transform row in lobbyListParent)
                Destroy(row.gameObject);
            foreach (Lobby lobby in response.Results)
                LobbyUIManager.Instance.CreateLobbyItem(lobbyItemPrefab, lobbyListParent, lobby);

            Status($"Found {response.Results.Count} lobbies.");
        }
        catch (Exception e)
        {
            // Any exception, including one from row creation, is reported here rather than thrown.
            Status($"Refresh failed: {e.Message}");
        }
    }

    /// <summary>
    /// Joins the lobby and connects to the server it names. In offline mode the field holds a host
    /// IP, so this joins by LAN instead.
    /// </summary>
    public async Task JoinLobbyByIdAsync(string idOrIp, string password, Action<string> onError)
    {
        // In offline mode the password and onError are not used.
        if (IsOfflineModeActive)
        {
            await JoinLanAsync(idOrIp);
            return;
        }

        try
        {
            // An empty password is sent as null, so the service treats it as none.
            currentLobby = await LobbyService.Instance.JoinLobbyByIdAsync(idOrIp,
                new JoinLobbyByIdOptions { Password = string.IsNullOrEmpty(password) ? null : password });
        }
        catch (LobbyServiceException e)
        {
            // Two known reasons get short texts; any other reason shows the service's message.
            string error = e.Reason == LobbyExceptionReason.IncorrectPassword ? "Wrong password."
                : e.Reason == LobbyExceptionReason.LobbyNotFound ? "Lobby not found."
                : $"Could not join: {e.Message}";
            Status(error);
            onError?.Invoke(error);
            return;
        }

        // Marks this player as a member, so leaving removes it instead of deleting the lobby.
        isLobbyHost = false;
        SetRoomName(currentLobby.Name);
        // Reads the server address and port from member data, which is visible now that this
        // player has joined.
        StartClient(currentLobby.Data["Address"].Value, ushort.Parse(currentLobby.Data["Port"].Value));
        Status($"Joined '{currentLobby.Name}', connecting...");
    }

    public Task JoinLanAsync(string ip)
    {
        // Uses this instance's own port, since a LAN join has no lobby data.
        StartClient(ip, port);
        return Task.CompletedTask;
    }

    private void StartClient(string address, ushort serverPort)
    {
        // The payload carries the pendingPassword set beforehand through SetPendingPassword.
        PrepareNetwork(null);
        NetworkManager.Singleton.GetComponent<UnityTransport>().SetConnectionData(address, serverPort);
        NetworkManager.Singleton.StartClient();
    }

    /// <summary>
    /// Leaves the session and its lobby (a host deletes it) and goes back to the menu.
    /// </summary>
    public async void OnBackToMenuClicked()
    {
        // Shuts down first, so the session ends even if the lobby call fails.
        if (NetworkManager.Singleton != null)
            NetworkManager.Singleton.Shutdown();

        Lobby lobby = currentLobby;
        // Cleared before the await, so the heartbeat stops and a second click does not act on the
        // same lobby.
        currentLobby = null;
        if (lobby != null)
        {
            try
            {
                // A host deletes the lobby and a member removes itself; failures are ignored so
                // that the menu still loads.
                if (isLobbyHost)
                    await LobbyService.Instance.DeleteLobbyAsync(lobby.Id);
                else
                    await LobbyService.Instance.RemovePlayerAsync(lobby.Id, AuthenticationService.Instance.PlayerId);
            }
            catch (LobbyServiceException) { }
        }

        // Cleared so that HUDs in the next session are not given the old room name.
        LastRoomName = null;
        SceneManager.LoadScene(menuSceneName);
    }
}
