// Stand-in for Unity's Netcode for GameObjects 2.x (Unity.Netcode, Unity.Netcode.Components,
// Unity.Netcode.Transports.UTP) and for the fixed strings of Unity.Collections: a plain working
// replacement so the game's scripts build and run outside Unity, in ONE process. There is no wire:
// the NetworkManager is the server (or host, or a lone client) and every "client" shares the same
// objects, so a NetworkVariable or NetworkList change is seen at once by all, and an RPC is an
// ordinary method call on the one instance. Host-side calls: NetworkManager.ConnectExtraClient
// (a further in-process client joins a running server: approval, player object, callbacks) and
// NetworkManager.DisconnectClient to drop it again; an RPC's sender is given with
// `new RpcParams { Receive = new RpcReceiveParams { SenderClientId = id } }` (or ServerRpcParams).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Collections
{
    static class FixedStringBytes
    {
        // Unity throws ArgumentException when the UTF-8 bytes do not fit the capacity.
        internal static string Check(string source, int maxBytes, string typeName)
        {
            source ??= "";
            if (Encoding.UTF8.GetByteCount(source) > maxBytes)
                throw new ArgumentException(typeName + ": Truncation while copying \"" + source + "\" (at most " + maxBytes + " UTF-8 bytes)");
            return source;
        }
    }

    /// <summary>A string of at most 29 UTF-8 bytes.</summary>
    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        readonly string value;
        public FixedString32Bytes(string source) { value = FixedStringBytes.Check(source, 29, nameof(FixedString32Bytes)); }
        public override string ToString() => value ?? "";
        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);
        public bool Equals(FixedString32Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString32Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    /// <summary>A string of at most 61 UTF-8 bytes.</summary>
    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        readonly string value;
        public FixedString64Bytes(string source) { value = FixedStringBytes.Check(source, 61, nameof(FixedString64Bytes)); }
        public override string ToString() => value ?? "";
        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString64Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
    }
}

namespace Unity.Netcode
{
    // ── NetworkManager ──────────────────────────────────────────────────────────────
    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
        public byte[] ConnectionData = new byte[0];
        public bool ConnectionApproval;
        public uint TickRate = 30;
        public NetworkTransport NetworkTransport;
    }

    public class NetworkClient
    {
        public ulong ClientId { get; internal set; }
        public NetworkObject PlayerObject { get; internal set; }
    }

    public struct NetworkTime
    {
        readonly double time;
        readonly uint tickRate;
        internal NetworkTime(uint tickRate, double time) { this.tickRate = tickRate; this.time = time; }
        public double Time => time;
        public int Tick => (int)Math.Floor(time * tickRate + 1e-9);
    }

    /// <summary>Ticks come from UnityEngine.Time since the session started.</summary>
    public class NetworkTickSystem
    {
        readonly NetworkManager manager;
        internal NetworkTickSystem(NetworkManager manager) { this.manager = manager; }
        public NetworkTime LocalTime => manager.LocalTime;
    }

    public enum SceneEventProgressStatus { Started, SceneEventInProgress, ServerOnlyAction }

    /// <summary>
    /// Loads through UnityEngine's SceneManager (end of frame). As in NGO, spawned objects that are not
    /// DestroyWithScene (players, and Spawn()) are carried into the new scene;
    /// the new scene's NetworkObjects are spawned once it has loaded.
    /// </summary>
    public class NetworkSceneManager
    {
        readonly NetworkManager manager;
        string pendingScene;
        readonly List<GameObject> carried = new List<GameObject>();

        internal NetworkSceneManager(NetworkManager manager) { this.manager = manager; }

        public SceneEventProgressStatus LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            if (!manager.IsServer)
            {
                Debug.LogError("[Netcode] Only the server can start a scene event.");
                return SceneEventProgressStatus.ServerOnlyAction;
            }
            if (pendingScene != null) return SceneEventProgressStatus.SceneEventInProgress;
            pendingScene = sceneName;
            foreach (var no in manager.spawned.Values) Carry(no);
            UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName, loadSceneMode);
            return SceneEventProgressStatus.Started;
        }

        /// <summary>Called for each spawned object while a load is pending.</summary>
        internal void Carry(NetworkObject no)
        {
            if (pendingScene == null || no.DestroyWithScene) return;
            var root = no.transform.root.gameObject;
            if (root.persistent) return;
            root.persistent = true;
            carried.Add(root);
        }

        internal void SceneLoaded(Scene scene)
        {
            if (pendingScene == null || scene.name != pendingScene) return;
            foreach (var go in carried) go.persistent = false;
            carried.Clear();
            pendingScene = null;
            if (manager.IsListening) manager.SpawnSceneObjects();
        }

        internal void Clear()
        {
            foreach (var go in carried) if (go != null) go.persistent = false;
            carried.Clear();
            pendingScene = null;
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        static ulong nextLoneClientId = 1;

        static NetworkManager()
        {
            Engine.Resetting += () => { Singleton = null; nextLoneClientId = 1; };
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (Singleton != null) Singleton.SceneManager.SceneLoaded(scene);
            };
        }

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public Vector3? Position;
            public Quaternion? Rotation;
            /// <summary>While true the connection waits; the NetworkManager completes it on the first Update after it turns false.</summary>
            public bool Pending;
            public string Reason;
        }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        /// <summary>Raised on the server for a client that leaves, and for the local client when it shuts down.</summary>
        public event Action<ulong> OnClientDisconnectCallback;

        [NonSerialized] readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        [NonSerialized] readonly List<NetworkClient> clientList = new List<NetworkClient>();
        [NonSerialized] readonly List<ulong> clientIds = new List<ulong>();
        [NonSerialized] readonly List<(ulong id, ConnectionApprovalResponse response)> pending = new List<(ulong, ConnectionApprovalResponse)>();
        [NonSerialized] readonly NetworkClient noClient = new NetworkClient();
        [NonSerialized] ulong nextClientId;
        [NonSerialized] internal ulong nextObjectId;
        [NonSerialized] double startTime;
        [NonSerialized] internal readonly Dictionary<ulong, NetworkObject> spawned = new Dictionary<ulong, NetworkObject>();
        [NonSerialized] NetworkSceneManager sceneManager;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";

        public NetworkClient LocalClient => clients.TryGetValue(LocalClientId, out var c) ? c : noClient;
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public IReadOnlyList<NetworkClient> ConnectedClientsList => clientList;
        public IReadOnlyList<ulong> ConnectedClientsIds => clientIds;
        public NetworkSceneManager SceneManager => sceneManager ??= new NetworkSceneManager(this);
        public NetworkTickSystem NetworkTickSystem { get; private set; }
        public NetworkTime ServerTime => IsListening ? new NetworkTime(NetworkConfig.TickRate, Time.timeAsDouble - startTime) : default;
        public NetworkTime LocalTime => ServerTime;

        void Awake()
        {
            if (Singleton == null) Singleton = this;
            DontDestroyOnLoad(gameObject);
        }

        void OnEnable()
        {
            if (Singleton == null) Singleton = this;
        }

        void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (Singleton == this) Singleton = null;
        }

        void Update()
        {
            foreach (var p in pending.ToList())
            {
                if (p.response.Pending) continue;
                pending.Remove(p);
                if (IsServer) CompleteApproval(p.id, p.response);
            }
        }

        // ── start and stop ──────────────────────────────────────────────────────────
        public bool StartHost()
        {
            if (!Begin(true, true, ServerClientId)) return false;
            SpawnSceneObjects();
            RequestConnection(ServerClientId, NetworkConfig.ConnectionData);
            return true;
        }

        public bool StartServer()
        {
            if (!Begin(true, false, ServerClientId)) return false;
            SpawnSceneObjects();
            return true;
        }

        /// <summary>No server runs in this process for it: the client connects at once with a fresh id and nothing more.</summary>
        public bool StartClient()
        {
            if (!Begin(false, true, nextLoneClientId++)) return false;
            AddClient(LocalClientId);
            IsConnectedClient = true;
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        bool Begin(bool server, bool client, ulong localId)
        {
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] Cannot start: an instance is already running.");
                return false;
            }
            if (NetworkConfig.NetworkTransport == null) NetworkConfig.NetworkTransport = GetComponent<NetworkTransport>();
            if (Singleton == null) Singleton = this;
            clients.Clear(); clientList.Clear(); clientIds.Clear(); pending.Clear();
            spawned.Clear();
            nextClientId = 1;
            startTime = Time.timeAsDouble;
            DisconnectReason = "";
            IsServer = server;
            IsClient = client;
            IsListening = true;
            IsConnectedClient = false;
            LocalClientId = localId;
            NetworkTickSystem = new NetworkTickSystem(this);
            return true;
        }

        /// <summary>Stops at once: spawned objects are despawned (the dynamically spawned ones destroyed).</summary>
        public void Shutdown()
        {
            if (!IsListening) return;
            bool wasConnected = IsConnectedClient;
            ulong local = LocalClientId;
            DisconnectReason = "";
            foreach (var no in spawned.Values.ToList())
                no.DespawnInternal(!no.IsSceneObject);
            SceneManager.Clear();
            clients.Clear(); clientList.Clear(); clientIds.Clear(); pending.Clear();
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            NetworkTickSystem = null;
            if (wasConnected) OnClientDisconnectCallback?.Invoke(local);
        }

        // ── connections ─────────────────────────────────────────────────────────────
        /// <summary>
        /// Host/test call: a further in-process client connects to this running server. Approval runs with
        /// connectionData as its payload; once approved the client is in ConnectedClients, its player object
        /// (a clone of PlayerPrefab) is spawned and owned by it, and OnClientConnectedCallback fires. Returns
        /// the new client's id (look in ConnectedClients to see whether it was approved; a refusal's reason
        /// is in DisconnectReason). DisconnectClient(id) drops it again.
        /// </summary>
        public ulong ConnectExtraClient(byte[] connectionData)
        {
            if (!IsServer) throw new InvalidOperationException("ConnectExtraClient needs a running server or host.");
            ulong id = nextClientId++;
            RequestConnection(id, connectionData ?? new byte[0]);
            return id;
        }

        void RequestConnection(ulong id, byte[] payload)
        {
            var response = new ConnectionApprovalResponse();
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
                ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = payload, ClientNetworkId = id }, response);
            else
            {
                response.Approved = true;
                response.CreatePlayerObject = NetworkConfig.PlayerPrefab != null;
            }
            if (response.Pending) pending.Add((id, response));
            else CompleteApproval(id, response);
        }

        void CompleteApproval(ulong id, ConnectionApprovalResponse response)
        {
            if (!response.Approved)
            {
                DisconnectReason = response.Reason ?? "";
                Debug.Log("[Netcode] Connection of client " + id + " refused: " + DisconnectReason);
                return;
            }
            AddClient(id);
            if (id == LocalClientId) IsConnectedClient = true;
            var prefab = NetworkConfig.PlayerPrefab;
            if (response.CreatePlayerObject && prefab != null)
            {
                var go = response.Position.HasValue || response.Rotation.HasValue
                    ? Instantiate(prefab, response.Position ?? prefab.transform.position, response.Rotation ?? prefab.transform.rotation)
                    : Instantiate(prefab);
                var no = go.GetComponent<NetworkObject>();
                if (no == null) Debug.LogError("[Netcode] The player prefab has no NetworkObject.");
                else no.SpawnAsPlayerObject(id);
            }
            OnClientConnectedCallback?.Invoke(id);
        }

        void AddClient(ulong id)
        {
            var c = new NetworkClient { ClientId = id };
            clients[id] = c;
            clientList.Add(c);
            clientIds.Add(id);
        }

        public void DisconnectClient(ulong clientId) => DisconnectClient(clientId, null);

        /// <summary>Server only: the client's callback fires first, then its objects are despawned and destroyed.</summary>
        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer) { Debug.LogError("[Netcode] Only the server can disconnect clients."); return; }
            if (IsHost && clientId == LocalClientId)
            {
                Debug.LogWarning("[Netcode] The host's own client cannot be disconnected; use Shutdown.");
                return;
            }
            if (!clients.TryGetValue(clientId, out var client)) return;
            DisconnectReason = reason ?? "";
            OnClientDisconnectCallback?.Invoke(clientId);
            foreach (var no in spawned.Values.ToList())
                if (no.OwnerClientId == clientId) no.DespawnInternal(true);
            clients.Remove(clientId);
            clientList.Remove(client);
            clientIds.Remove(clientId);
        }

        // ── spawning ────────────────────────────────────────────────────────────────
        /// <summary>Spawns the scene's own (not instantiated) NetworkObjects, as the server does at start and after a scene load.</summary>
        internal void SpawnSceneObjects()
        {
            foreach (var no in FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
                if (!no.IsSpawned && !no.fromPrefab) no.SpawnInternal(this, ServerClientId, false, true, true);
        }

        internal static ulong LocalSenderId => Singleton != null ? Singleton.LocalClientId : ServerClientId;
    }

    // ── transports ──────────────────────────────────────────────────────────────────
    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract ulong GetCurrentRtt(ulong clientId);
    }

    // ── NetworkObject and NetworkBehaviour ──────────────────────────────────────────
    public class NetworkObject : MonoBehaviour
    {
        // Set on the components of a prefab asset and copied to its clones: instantiated objects are
        // spawned by their callers, never by the server's sweep of the scene's own objects.
        internal bool fromPrefab = Engine.BuildingAsset;

        [NonSerialized] NetworkManager manager;
        [field: NonSerialized] public ulong NetworkObjectId { get; private set; }
        [field: NonSerialized] public ulong OwnerClientId { get; private set; }
        [field: NonSerialized] public bool IsSpawned { get; private set; }
        [field: NonSerialized] public bool IsPlayerObject { get; private set; }
        [field: NonSerialized] internal bool IsSceneObject { get; private set; }
        [field: NonSerialized] internal bool DestroyWithScene { get; private set; }
        public bool IsOwner => IsSpawned && manager != null && manager.IsListening && OwnerClientId == manager.LocalClientId;
        public bool IsLocalPlayer => IsPlayerObject && IsOwner;

        public void Spawn() => ServerSpawn(NetworkManager.ServerClientId, false);
        public void SpawnAsPlayerObject(ulong clientId) => ServerSpawn(clientId, true);

        void ServerSpawn(ulong owner, bool player)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) { Debug.LogError("[Netcode] Only the server can spawn NetworkObjects."); return; }
            if (IsSpawned) { Debug.LogWarning("[Netcode] " + name + " is already spawned."); return; }
            SpawnInternal(nm, owner, player, false, false);
        }

        internal void SpawnInternal(NetworkManager nm, ulong owner, bool player, bool destroyWithScene, bool sceneObject)
        {
            manager = nm;
            NetworkObjectId = ++nm.nextObjectId;
            OwnerClientId = owner;
            IsPlayerObject = player;
            IsSceneObject = sceneObject;
            DestroyWithScene = destroyWithScene || sceneObject;
            IsSpawned = true;
            nm.spawned[NetworkObjectId] = this;
            nm.SceneManager.Carry(this);
            if (player && nm.ConnectedClients.TryGetValue(owner, out var client)) client.PlayerObject = this;
            foreach (var b in Behaviours()) Run(b.OnNetworkSpawn);
        }

        public void Despawn(bool destroy = true)
        {
            if (manager == null || !manager.IsServer) { Debug.LogError("[Netcode] Only the server can despawn NetworkObjects."); return; }
            if (!IsSpawned) { Debug.LogWarning("[Netcode] " + name + " is not spawned."); return; }
            DespawnInternal(destroy);
        }

        internal void DespawnInternal(bool destroy)
        {
            if (IsSpawned)
            {
                foreach (var b in Behaviours()) Run(b.OnNetworkDespawn);
                IsSpawned = false;
                manager.spawned.Remove(NetworkObjectId);
                if (IsPlayerObject && manager.ConnectedClients.TryGetValue(OwnerClientId, out var client) && client.PlayerObject == this)
                    client.PlayerObject = null;
                IsPlayerObject = false;
            }
            if (destroy && this != null) Destroy(gameObject);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (manager == null || !manager.IsServer || !IsSpawned) { Debug.LogError("[Netcode] Only the server can change the ownership of a spawned object."); return; }
            OwnerClientId = newOwnerClientId;
        }

        // Destroying a spawned object despawns it, as NGO does.
        void OnDestroy()
        {
            if (IsSpawned) DespawnInternal(false);
        }

        IEnumerable<NetworkBehaviour> Behaviours()
            => GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToList();

        static void Run(Action callback)
        {
            try { callback(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }

    /// <summary>Flags read live: IsServer / IsClient / IsHost from the NetworkManager, ownership from the spawned NetworkObject.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] NetworkObject networkObject;

        public NetworkObject NetworkObject => networkObject != null ? networkObject : (networkObject = GetComponentInParent<NetworkObject>(true));
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsListening && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsListening && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsListening && NetworkManager.IsHost;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsLocalPlayer => NetworkObject != null && NetworkObject.IsLocalPlayer;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    // ── NetworkVariable and NetworkList ─────────────────────────────────────────────
    public enum NetworkVariableReadPermission { Everyone }
    public enum NetworkVariableWritePermission { Server, Owner }

    /// <summary>One value shared by every in-process client; OnValueChanged fires when a set changes it.</summary>
    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;

        T value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public struct NetworkListEvent<T>
    {
    }

    /// <summary>One list shared by every in-process client; OnListChanged fires for each change.</summary>
    public class NetworkList<T> : IEnumerable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
        public event OnListChangedDelegate OnListChanged;

        readonly List<T> list = new List<T>();

        public void Add(T item)
        {
            list.Add(item);
            OnListChanged?.Invoke(new NetworkListEvent<T>());
        }

        public bool Contains(T item) => list.Contains(item);
        public IEnumerator<T> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ── RPCs: in one process an RPC is a direct call; these are its attributes and parameters ──
    public enum SendTo { Server, Everyone, ClientsAndHost, SpecifiedInParams }
    public enum RpcInvokePermission { Server, Owner, Everyone }
    public enum RpcTargetUse { Temp }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) { }
        public RpcInvokePermission InvokePermission { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public class BaseRpcTarget
    {
        internal BaseRpcTarget() { }
    }

    public class RpcTarget
    {
        public static BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new BaseRpcTarget();
    }

    public struct RpcReceiveParams
    {
        ulong senderClientId;
        bool senderSet;

        /// <summary>
        /// The caller's client id. Left unset (the caller passed `default`), it is the local client,
        /// NetworkManager.Singleton.LocalClientId: in one process the caller is the local one.
        /// </summary>
        public ulong SenderClientId
        {
            get => senderSet ? senderClientId : NetworkManager.LocalSenderId;
            set { senderClientId = value; senderSet = true; }
        }
    }

    public struct RpcParams
    {
        public RpcReceiveParams Receive;
        public static implicit operator RpcParams(BaseRpcTarget target) => new RpcParams();
    }

    public struct ServerRpcReceiveParams
    {
        ulong senderClientId;
        bool senderSet;

        /// <summary>As RpcReceiveParams.SenderClientId: the local client unless set.</summary>
        public ulong SenderClientId
        {
            get => senderSet ? senderClientId : NetworkManager.LocalSenderId;
            set { senderClientId = value; senderSet = true; }
        }
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }

    // ── serialization: the structs' NetworkSerialize only has to build and run; no bytes are written ──
    public interface IReaderWriter { }

    public interface INetworkSerializable
    {
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        public void SerializeValue<TValue>(ref TValue value) { }
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>Passes triggers to its Animator; nothing is sent anywhere.</summary>
    public class NetworkAnimator : NetworkBehaviour
    {
        [SerializeField] Animator m_Animator;
        public Animator Animator { get => m_Animator; set => m_Animator = value; }
        public void SetTrigger(string triggerName) { if (m_Animator != null) m_Animator.SetTrigger(triggerName); }
        public void ResetTrigger(string triggerName) { if (m_Animator != null) m_Animator.ResetTrigger(triggerName); }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        /// <summary>Everything is in one process: the address is not used.</summary>
        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
        }

        /// <summary>Everything is in one process: no round trip.</summary>
        public override ulong GetCurrentRtt(ulong clientId) => 0;
    }
}
