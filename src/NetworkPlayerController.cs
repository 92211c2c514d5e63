/*
 * Drives one networked player, split by who is running it. The owning client reads input each
 * frame and runs the movement controller in fixed ticks. It keeps each tick's input and predicted
 * state in ring buffers and sends inputs to the server, which simulates them and publishes the
 * result in a network variable. The owner uses that result to check its prediction and, on a
 * mismatch, snaps and replays its later inputs, while other clients buffer the same results and
 * interpolate between them. Server-only code owns names, health, damage, kills, respawns, weapons
 * and timed jump and speed buffs, and RPCs fan out effects and sounds.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections;
using Unity.Collections;

public partial class NetworkPlayerController : NetworkBehaviour
{
    [Header("References")]
    [SerializeField] private Transform cameraPivot;

    /// <summary>
    /// Child movement controller found in Awake. Every simulation step, state snapshot, rotation,
    /// animation, weapon and buff call in this class goes through it, so most paths assume it is
    /// present.
    /// </summary>
    private PrototypeArcadeController arcade;
    private CharacterController cc;

    /// <summary>
    /// Input action set, created and enabled only for the owner in OnNetworkSpawn. Update returns
    /// early for the owner while this is still null, so no input is read before spawn setup
    /// finishes.
    /// </summary>
    private PlayerInput inputActions;

    // Keep a non-readonly reference to the simulation period so it can adapt at runtime.
    private float tickInterval = 1f / 60f;

    /// <summary>
    /// Ring buffers indexed by tick % BufferSize. Each slot holds the input applied on that tick
    /// and the state predicted right after it. Reconciliation reads the predicted slot for an
    /// acknowledged tick and rewrites later slots while replaying. At 60 ticks per second the 1024
    /// slots hold about 17 seconds of history, and a tick 1024 or more behind the newest shares a
    /// slot with a newer one.
    /// </summary>
    private PrototypeArcadeController.PlayerInputSnapshot[] inputBuffer = new PrototypeArcadeController.PlayerInputSnapshot[BufferSize];
    private PrototypeArcadeController.PlayerStateSnapshot[] stateBuffer = new PrototypeArcadeController.PlayerStateSnapshot[BufferSize];
    private const int BufferSize = 1024;
    /// <summary>
    /// Number of the next tick the owner will simulate. It is stamped on the input sent to the
    /// server, echoed back in the published state, and incremented only after a tick is fully
    /// buffered and sent.
    /// </summary>
    private int tick = 0;
    /// <summary>
    /// Frame-time accumulator for the fixed-step loop in TickLocalPlayer. Whole intervals are
    /// drained from it, and the remainder drives renderAlpha.
    /// </summary>
    private float tickDeltaTime = 0f;

    // client last processed authoritative tick
    private int lastServerTick = -1;

    // server -> clients snapshot (network variable)
    private NetworkVariable<NetworkPlayerState> serverState = new NetworkVariable<NetworkPlayerState>();

    [Header("UI Prefabs")]
    public GameObject playerWorldUIPrefab;
    public Transform uiAnchor;
    public GameObject localHudPrefab;

    [Header("Remote interpolation")]
    public float remotePositionSmoothTime = 0.05f;
    public float remoteYawSmoothTime = 0.05f;
    public float snapThreshold = 2f;

    private Vector3 remotePositionVel;
    private float remoteYawVel;
    private Vector3 lastServerPosition;
    private float lastServerYaw = 0f;
    /// <summary>
    /// Input read this frame in Update. Jump, dash and attack are latched into it from the pending
    /// flags so that TickLocalPlayer can copy it once per tick. After the first tick that uses
    /// them, those three fields are cleared.
    /// </summary>
    private PrototypeArcadeController.PlayerInputSnapshot latestInput;
    /// <summary>
    /// Yaw set from outside through SetCameraYaw or the auto-turn request. ReadLocalInput sends it
    /// as the camera yaw and uses it for the flat camera forward when there is no follow camera.
    /// </summary>
    private float cameraYawTarget;
    private bool cameraSteerMode;
    private bool cameraFortniteActive;
    private float cameraFortniteThreshold = 110f;

    public float CurrentYaw => arcade.yaw;

    /// <summary>
    /// Last pitch and yaw actually placed in an input snapshot. Changes of RotationThreshold
    /// degrees or less are dropped, and the previous values are resent instead.
    /// </summary>
    private float lastSentPitch;
    private float lastSentYaw;
    private const float RotationThreshold = 0.5f;

    public float respawnDelay = 5f;
    private int currentKillStreak = 0;
    /// <summary>
    /// Handle of the running respawn coroutine, set each time a death starts one.
    /// </summary>
    private Coroutine respawnCoroutine;
    /// <summary>
    /// Auto-steer request. Update on the client copies it into cameraSteerMode and clears it, and
    /// ClearCameraSteerMode clears both flags.
    /// </summary>
    private bool pendingCameraSteerMode;

    // CLIENT remote entity delayed replay buffer.
    private readonly List<RemoteState> remoteBuffer = new List<RemoteState>();
    /// <summary>
    /// How far behind real time remote players are drawn, in seconds. With the default 0.05, a
    /// frame at Time.time 10.00 draws the state at 9.95.
    /// </summary>
    public float interpolationDelay = 0.05f;

    private NetworkPlayerState delayedState;
    private bool hasDelayedState = false;

    /// <summary>
    /// Replicated stats and name for this player, fetched in Awake. Awake disables the component
    /// when it is missing, and almost every stat path reads it without a null check.
    /// </summary>
    public PlayerState state;
    private PlayerUIPresenter presenter;
    public bool IsGrounded => arcade.IsGrounded;

    /// <summary>
    /// Handlers are stored in fields so that OnNetworkDespawn unsubscribes the very delegate
    /// instances that were subscribed.
    /// </summary>
    private NetworkVariable<FixedString32Bytes>.OnValueChangedDelegate nameChangedDelegate;
    private NetworkVariable<int>.OnValueChangedDelegate hpChangedDelegate;
    private NetworkVariable<int>.OnValueChangedDelegate defenseChangedDelegate;
    private NetworkVariable<int>.OnValueChangedDelegate damageChangedDelegate;
    
    /// <summary>
    /// Damage added on top of the current weapon's base. MultiplyDamage rewrites it so that base
    /// plus bonus equals the scaled total, so it can go negative: a base of 10 with a bonus of 0
    /// times 0.5 gives a total of 5 and a bonus of -5.
    /// </summary>
    [HideInInspector] public int bonusDamage = 0;

    /// <summary>
    /// Touch-control states, refreshed from the mobile input singleton in ReadLocalInput when it
    /// exists. The sprint buttons below also write mobileSprintPressed directly.
    /// </summary>
    private bool mobileSprintPressed;
    private bool mobileJumpPressed;
    private bool mobileJumpHeld;
    private bool mobileDashPressed;
    private bool mobileAttackPressed;

    /// <summary>
    /// Latches for one-shot actions. A press seen in any frame stays set until the next simulated
    /// tick consumes it, so a press in a frame that runs zero ticks is not lost.
    /// </summary>
    private bool pendingJump;
    private bool pendingDash;
    private bool pendingAttack;

    private bool jumpConsumed;

    /// <summary>
    /// State the server publishes for this player after each simulated tick. The owner reconciles
    /// against it and other clients interpolate it; tick is the client tick the state answers.
    /// </summary>
    private struct NetworkPlayerState : INetworkSerializable
    {
        public int tick;
        public Vector3 position;
        public float yaw;
        public float pitch;
        public Vector3 velocity;
        public float verticalVelocity;
        public bool isGliding;
        public bool isDashing;
        public bool isWallRunning;
        public bool isGrounded;
        public int jumpCount;
        public bool isWallClimbing;
        public Vector3 meshFwd;
        public Vector3 upAxis;

        /// <summary>
        /// The same method both writes and reads, so the field order is always the same on both
        /// ends. A new field needs its own SerializeValue line here, or it is never sent.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref tick);
            serializer.SerializeValue(ref position);
            serializer.SerializeValue(ref yaw);
            serializer.SerializeValue(ref pitch);
            serializer.SerializeValue(ref velocity);
            serializer.SerializeValue(ref verticalVelocity);
            serializer.SerializeValue(ref isGliding);
            serializer.SerializeValue(ref isDashing);
            serializer.SerializeValue(ref isWallRunning);
            serializer.SerializeValue(ref isGrounded);
            serializer.SerializeValue(ref jumpCount);
            serializer.SerializeValue(ref isWallClimbing);
            serializer.SerializeValue(ref meshFwd);
            serializer.SerializeValue(ref upAxis);
        }
    }

    /// <summary>
    /// A published state plus the local time it arrived. Arrival time, not server time, is the
    /// timeline used for interpolation.
    /// </summary>
    private struct RemoteState
    {
        public float interpolationTime;
        public Vector3 position;
        public float yaw;
        public float pitch;
        public Vector3 velocity;
        public float verticalVelocity;
        public bool isGliding;
        public bool isDashing;
        public bool isWallRunning;
        public bool isWallClimbing;
        public bool isGrounded;
        public int jumpCount;
        public Vector3 meshFwd;
        public Vector3 upAxis;
    }

    /// <summary>
    /// Transform registered from outside through RegisterAimOrigin. It stays null until something
    /// registers one.
    /// </summary>
    public Transform AimOrigin { get; private set; }
    public void RegisterAimOrigin(Transform t) => AimOrigin = t;

    /// <summary>
    /// Stores the camera's desired yaw and steer flags for later ReadLocalInput and tick calls.
    /// Nothing is applied to the controller here.
    /// </summary>
    public void SetCameraYaw(float yawDeg, bool steerMode, bool fortniteActive = false, float fortniteThreshold = 110f)
    {
        cameraYawTarget = yawDeg;
        cameraSteerMode = steerMode;
        cameraFortniteActive = fortniteActive;
        cameraFortniteThreshold = fortniteThreshold;
    }

    /// <summary>
    /// Queues an auto-turn: the steer flag is raised on the next client Update, and the given yaw
    /// becomes the target yaw.
    /// </summary>
    public void RequestFortniteAutoTurn(float cameraYaw)
    {
        pendingCameraSteerMode = true;
        cameraYawTarget = cameraYaw;
    }

    /// <summary>
    /// Idle means the latest move input has a length below about 0.0316, which is the square root
    /// of the 0.001 squared threshold.
    /// </summary>
    public bool IsIdle()
    {
        return latestInput.move.sqrMagnitude < 0.001f;
    }

    /// <summary>
    /// One network tick in seconds, derived from the configured tick rate: a rate of 30 gives
    /// 0.0333 and a rate of 60 gives 0.0167.
    /// </summary>
    private float SimDeltaTime => 1f / NetworkManager.Singleton.NetworkConfig.TickRate;

    public bool IsAutoSteerPending() => pendingCameraSteerMode;

    public void ClearCameraSteerMode()
    {
        pendingCameraSteerMode = false;
        cameraSteerMode = false;
    }

    /// <summary>
    /// Shared by every instance in the process. RegisterPlayer adds only if absent, and despawn,
    /// destroy and ClearAllPlayers remove entries.
    /// </summary>
    private static List<NetworkPlayerController> s_allPlayers = new();

    /// <summary>
    /// Returns the first registered instance this process owns, or null. The sound and reaction
    /// RPCs use it to get the listener position.
    /// </summary>
    public static NetworkPlayerController GetLocalOwner()
    {
        for (int i = 0; i < s_allPlayers.Count; i++)
            if (s_allPlayers[i].IsOwner)
                return s_allPlayers[i];
        return null;
    }

    /// <summary>
    /// Joins the static list first. Only then does it hand the state to the player list, skipping a
    /// role value of "SERVER" so that such entries never appear there.
    /// </summary>
    private void RegisterPlayer()
    {
        if (!s_allPlayers.Contains(this))
            s_allPlayers.Add(this);
        if (state == null) return;
        if (state.Role.Value.Equals(new FixedString32Bytes("SERVER"))) return;
        PlayerListManager.Instance?.Register(state);
    }

    private void UnregisterPlayer()
    {
        s_allPlayers.Remove(this);
        if (state == null) return;
        PlayerListManager.Instance?.Unregister(state);
    }

    public static IReadOnlyList<NetworkPlayerController> AllPlayers => s_allPlayers;

    public static void ClearAllPlayers()
    {
        s_allPlayers.Clear();
    }

    [Rpc(SendTo.Server)]
    private void SubmitNameServerRpc(string requestedName, RpcParams rpcParams = default)
    {
        // Only the owning client may rename its own player. Requests from any other sender are
        // silently dropped.
        if (rpcParams.Receive.SenderClientId != OwnerClientId) return;
        string rawName = string.IsNullOrWhiteSpace(requestedName) ? "Player" : requestedName;
        string finalName = ResolveDuplicateName(rawName);
        state.PlayerName.Value = finalName;
    }

    /// <summary>
    /// Adds a numbered suffix until no other PlayerState in the scene has the same name. If
    /// "Player" and "Player (1)" are taken, the loop tries "Player (1)", then "Player (2)", and
    /// returns that. This player's own state is skipped, so keeping the current name is never a
    /// conflict. The loop ends because there are finitely many states to collide with.
    /// </summary>
    private string ResolveDuplicateName(string baseName)
    {
        var allStates = Object.FindObjectsByType<PlayerState>(FindObjectsSortMode.None);
        int suffix = 0;
        string candidate = baseName;
        bool conflict;

        do
        {
            conflict = false;
            foreach (var other in allStates)
            {
                if (other == state) continue;
                if (other.PlayerName.Value.ToString() == candidate)
                { conflict = true; break; }
            }
            if (conflict)
            {
                suffix++;
                candidate = $"{baseName} ({suffix})";
            }
        }
        while (conflict);

        return candidate;
    }

    /// <summary>
    /// Component lookups run before any network callback so that OnNetworkSpawn can rely on them.
    /// </summary>
    private void Awake()
    {
        arcade = GetComponentInChildren<PrototypeArcadeController>();
        cc = GetComponentInChildren<CharacterController>();
        state = GetComponent<PlayerState>();

        if (state == null)
        {
            Debug.LogError("[NPC] PlayerState missing!", this);
            enabled = false;
        }
    }

    /// <summary>
    /// Hides cameras and renderers on a process with no local client. Inactive children are
    /// included, so nothing switched off earlier can reappear later.
    /// </summary>
    private void DisablePresentation()
    {
        foreach (var cam in GetComponentsInChildren<Camera>(true))
            cam.gameObject.SetActive(false);

        foreach (var r in GetComponentsInChildren<Renderer>(true))
            r.enabled = false;
    }

    /// <summary>
    /// Runs on the host owner after spawn. It waits for the spawn manager plus half a second, then
    /// moves any player still within 2 units of the origin to a spawn point. Players already placed
    /// elsewhere are left alone.
    /// </summary>
    private IEnumerator RepositionAllPlayersAfterSceneLoad()
    {
        yield return new WaitUntil(() => SpawnPointManager.Instance != null);
        yield return new WaitForSeconds(0.5f);

        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            var playerObj = client.PlayerObject;
            if (playerObj == null) continue;

            if (playerObj.transform.position.magnitude > 2f) continue;

            var arcade = playerObj.GetComponentInChildren<PrototypeArcadeController>();
            var spawnPos = SpawnPointManager.Instance.GetSpawnPosition();

            // Teleports through the controller and then resets the render positions so that
            // interpolation does not slide from the old spot. Objects without a controller only
            // get their transform moved.
            if (arcade != null)
            {
                arcade.TeleportTo(spawnPos);
                arcade.npc?.AbsorbSnapIntoRenderPositions();
            }
            else
                playerObj.transform.position = spawnPos;
        }
    }

    /// <summary>
    /// Applies the rules' starting health as both current and maximum HP as soon as the rules
    /// object exists. This covers a spawn that happens before the rules object is created.
    /// </summary>
    private IEnumerator ApplyGameRulesWhenReady()
    {
        yield return new WaitUntil(() => NetworkGameRules.Instance != null);
        int startingHp = NetworkGameRules.Instance.StartingHP.Value;
        state.HP.Value = startingHp;
        state.MaxHP.Value = startingHp;
    }

    /// <summary>
    /// Three phases run in order. First, server-only setup: name, character, base stats, health,
    /// starting weapon and spawn point. Second, a process that is a server with no client skips all
    /// presentation and returns. Third, everything that has a client: state subscriptions, camera,
    /// UI, input, log messages and weapon hooks.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        if (IsServer)
        {
            // Name sources, in order: a name already queued for this client, then the host's own
            // local name if this is the host's player, then "Player". Blank names fall back to
            // "Player".
            string displayName = "Player";
            if (MultiplayerManager.Instance != null &&
                MultiplayerManager.Instance.TryConsumeName(OwnerClientId, out string resolvedName))
            {
                displayName = string.IsNullOrWhiteSpace(resolvedName) ? "Player" : resolvedName;
            }
            else if (IsOwner && MultiplayerManager.Instance != null)
            {
                displayName = string.IsNullOrWhiteSpace(MultiplayerManager.Instance.LocalPlayerName)
                    ? "Player"
                    : MultiplayerManager.Instance.LocalPlayerName;
            }

            // The chosen name is de-duplicated before it is stored, and the manager's lookup
            // tables all receive the suffixed form.
            string finalName = ResolveDuplicateName(displayName);
            if (state != null)
                state.PlayerName.Value = finalName;

            // Falls back to this id when no character was queued for the client.
            // TryConsumeCharacterId writes its out value even when it fails, so the stored value
            // is whatever that call produced.
            string resolvedCharId = "character_0";
            if (MultiplayerManager.Instance != null)
            {
                MultiplayerManager.Instance.ClientIdToFinalName[OwnerClientId] = finalName;
                MultiplayerManager.Instance.activePlayerNames[OwnerClientId] = finalName;
                MultiplayerManager.Instance.PendingNames.Remove(OwnerClientId);

                MultiplayerManager.Instance.TryConsumeCharacterId(OwnerClientId, out resolvedCharId);
                state.SelectedCharacterId.Value = resolvedCharId;

                string authId = MultiplayerManager.Instance.GetAuthIdForClient(OwnerClientId);
                if (!string.IsNullOrEmpty(authId))
                    MultiplayerManager.Instance.AuthIdToFinalName[authId] = finalName;

                MultiplayerManager.Instance.ClientIdToLastKnownDisplayName[OwnerClientId] = finalName;
                MultiplayerManager.Instance.RegisterActivePlayer(OwnerClientId, finalName);
            }

            // Movement stats start at fixed values and are copied into the base fields that buff
            // updates multiply and restore. For example, a 1.5 jump buff gives 12 × 1.5 = 18.
            JumpForceNet.Value = 12f;
            WalkSpeedNet.Value = 6f;
            SprintSpeedNet.Value = 12f;

            baseJumpForce = JumpForceNet.Value;
            baseWalkSpeed = WalkSpeedNet.Value;
            baseSprintSpeed = SprintSpeedNet.Value;

            // Health is set at once when the rules object already exists, and the coroutine sets
            // it again, together with MaxHP, once rules are available.
            StartCoroutine(ApplyGameRulesWhenReady());

            NetworkGameRules rules = NetworkGameRules.Instance;
            if (rules != null)
            {
                int startingHp = rules.StartingHP.Value;
                state.HP.Value = startingHp;
            }

            // Weapon 0 is always owned. If it was missing, it is also selected.
            if (!OwnedWeaponIndices.Contains(0))
            {
                OwnedWeaponIndices.Add(0);
                CurrentWeaponIndex.Value = 0;
            }

            StartCoroutine(ApplySpawnPositionWhenReady());
        }

        // With no local client there is nothing to draw or control, so only weapon tracking and
        // equipping run. The early return keeps the client setup below from running here.
        if (IsServer && !IsClient)
        {
            DisablePresentation();

            if (!OwnedWeaponIndices.Contains(0))
            {
                OwnedWeaponIndices.Add(0);
                CurrentWeaponIndex.Value = 0;
            }

            OwnedWeaponIndices.OnListChanged += OnOwnedWeaponIndicesChanged;
            CurrentWeaponIndex.OnValueChanged += OnCurrentWeaponIndexChanged;
            StartCoroutine(ApplyInitialWeapon());

            var arcade = GetComponentInChildren<PrototypeArcadeController>();
            if (arcade != null)
            {
                arcade.EquipWeapon(CurrentWeaponIndex.Value);
            }
            return;
        }

        // Switches the fixed step from the 1/60 default to the network tick length so that client
        // prediction and server simulation advance by the same step.
        tickInterval = SimDeltaTime;
        if (IsClient && serverState != null)
            serverState.OnValueChanged += OnServerStateChanged;
        state = GetComponent<PlayerState>();

        nameChangedDelegate = OnPlayerNameChanged;
        hpChangedDelegate = HandleHpChanged;
        defenseChangedDelegate = HandleDefenseChanged;
        damageChangedDelegate = HandleDamageChanged;

        if (state != null)
        {
            state.Defense.OnValueChanged += defenseChangedDelegate;
            state.Damage.OnValueChanged += damageChangedDelegate;
            state.HP.OnValueChanged += hpChangedDelegate;
            state.PlayerName.OnValueChanged += nameChangedDelegate;
        }

        // If the replicated name is still the default or empty when the owner spawns, the owner
        // sends its local name, or "Player", for the server to de-duplicate.
        if (IsOwner && IsClient)
        {
            string currentName = state.PlayerName.Value.ToString();
            if (currentName == "Player" || currentName == "")
            {
                string fallback = MultiplayerManager.Instance?.LocalPlayerName;
                if (string.IsNullOrWhiteSpace(fallback))
                    fallback = "Player";
                SubmitNameServerRpc(fallback);
            }
        }

        Camera myCam = null;
        // Only the owner keeps its camera active and tags it as the main camera. Remote copies
        // hide theirs, so each client has one active player camera.
        Camera playerCam = GetComponentInChildren<Camera>(true);
        if (playerCam != null)
        {
            playerCam.gameObject.SetActive(IsOwner);
            if (IsOwner)
            {
                playerCam.tag = "MainCamera";
                myCam = playerCam;
            }
        }

        // Seeds the UI with current values before binding it to the network variables, so the
        // first frame shows data before any change event fires.
        presenter = GetComponentInChildren<PlayerUIPresenter>(true);
        if (presenter != null)
        {
            string initialName = state != null
                ? state.PlayerName.Value.ToString()
                : "";

            int initialHp = state.HP.Value;
            int initialDamage = state.Damage.Value;
            int initialDefense = state.Defense.Value;

            presenter.Initialize(IsOwner, initialName, initialHp, initialDamage, initialDefense, myCam);

            presenter.BindHp(state.HP);
            presenter.BindDefense(state.Defense);
            presenter.BindDamage(state.Damage);
            presenter.BindMaxHp(state.MaxHP);
        }

        // Input setup and HUD registration run only for the owner, since it is the only instance
        // that reads devices and predicts.
        if (IsOwner)
        {
            inputActions = new PlayerInput();
            inputActions.Enable();

            var cam = GetComponentInChildren<ThirdPersonFollowCamera>(true);
            if (cam != null) cam.gameObject.SetActive(true);

            LocalHudBinder.RegisterLocalPlayer(this);

            // Both render positions start at the current spot so the first interpolated frame does
            // not blend from zero.
            renderPrevPosition = arcade.transform.position;
            renderCurrPosition = arcade.transform.position;
        }

        // Calls the HP handler with the current value so the UI reflects HP even if no change
        // event ever arrives.
        HandleHpChanged(state.HP.Value, state.HP.Value);

        if (IsOwner && IsClient)
        {
            string mapLabel = "the Arena";
            if (MultiplayerManager.Instance != null &&
                !string.IsNullOrEmpty(MultiplayerManager.Instance.LastRoomName))
            {
                mapLabel = MultiplayerManager.Instance.LastRoomName;
            }

            if (ActionLogManager.Instance != null)
                ActionLogManager.Instance.AddLocalEntry($"<color=#00FF00>You have joined {mapLabel}</color>");

            SessionTimer.Instance?.StartSession();
        }

        // Only the host owner runs the sweep, so it happens once per server, not once per player.
        if (IsServer && IsOwner)
            StartCoroutine(RepositionAllPlayersAfterSceneLoad());

        // Applies the current character now and again on every replicated change.
        state.SelectedCharacterId.OnValueChanged += OnCharacterIdChanged;
        ApplyCharacterFromId(state.SelectedCharacterId.Value.ToString());

        RegisterPlayer();

        // Weapon hooks are subscribed here on every process with a client. The dedicated-server
        // branch above subscribes its own copy and returns before reaching this line, so no
        // process subscribes twice.
        OwnedWeaponIndices.OnListChanged += OnOwnedWeaponIndicesChanged;
        CurrentWeaponIndex.OnValueChanged += OnCurrentWeaponIndexChanged;
        StartCoroutine(ApplyInitialWeapon());
    }

    /// <summary>
    /// Waits two frames before equipping the selected weapon so that the controller and its weapon
    /// list have initialised, then sets the animation layer weights for the weapon's type.
    /// </summary>
    private IEnumerator ApplyInitialWeapon()
    {
        yield return null;
        yield return null;
        var arcade = GetComponentInChildren<PrototypeArcadeController>();
        if (arcade != null)
        {
            arcade.EquipWeapon(CurrentWeaponIndex.Value);
            if (arcade.animator != null && arcade.currentWeapon != null)
            {
                arcade.SetLayerWeights(arcade.currentWeapon.weaponAnimType);
            }
        }
    }

    /// <summary>
    /// Tears down in reverse of spawn: session end for the owner, then change handlers, input,
    /// static list entry, player list entry and weapon hooks.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        if (IsOwner && IsClient)
        {
            SessionTimer.Instance?.EndSession();
        }

        base.OnNetworkDespawn();

        if (IsClient && serverState != null)
        {
            // Each removal is wrapped on its own so that one failure cannot stop the remaining
            // handlers from being removed.
            try { serverState.OnValueChanged -= OnServerStateChanged; } catch { }
        }

        if (state != null)
        {
            try { state.HP.OnValueChanged -= hpChangedDelegate; } catch { }
            try { state.PlayerName.OnValueChanged -= nameChangedDelegate; } catch { }
            try { state.Defense.OnValueChanged -= defenseChangedDelegate; } catch { }
            try { state.Damage.OnValueChanged -= damageChangedDelegate; } catch { }
            try { state.SelectedCharacterId.OnValueChanged -= OnCharacterIdChanged; } catch { }
        }

        if (IsOwner && inputActions != null)
        {
            inputActions.Disable();
        }

        // Also removes the entry on despawn, not only on destroy, so that a despawned but pooled
        // object never shows up in AllPlayers.
        if (s_allPlayers.Contains(this))
            s_allPlayers.Remove(this);

        if (state != null && PlayerListManager.Instance != null)
            PlayerListManager.Instance.Unregister(state);

        OwnedWeaponIndices.OnListChanged -= OnOwnedWeaponIndicesChanged;
        CurrentWeaponIndex.OnValueChanged -= OnCurrentWeaponIndexChanged;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();

        if (s_allPlayers.Contains(this))
            s_allPlayers.Remove(this);
    }

    /// <summary>
    /// Rebinds the presenter to the name variable on each name change rather than pushing the new
    /// value.
    /// </summary>
    private void OnPlayerNameChanged(FixedString32Bytes oldName, FixedString32Bytes newName)
    {
        var presenter = GetComponentInChildren<PlayerUIPresenter>(true);
        if (presenter != null)
        {
            presenter.BindPlayerName(state.PlayerName);
        }
    }

    private void OnCharacterIdChanged(FixedString32Bytes old, FixedString32Bytes next)
    {
        ApplyCharacterFromId(next.ToString());
    }

    /// <summary>
    /// Does nothing when the controller, the registry or a config for the id is missing, so an
    /// unknown id leaves the current character in place.
    /// </summary>
    private void ApplyCharacterFromId(string characterId)
    {
        if (arcade == null) return;
        CharacterConfig config = CharacterRegistry.Instance?.GetConfig(characterId);
        if (config == null) return;
        arcade.ApplyCharacter(config);
    }

    /// <summary>
    /// Server-side first placement: waits for the spawn manager plus 0.1 s, teleports, then resets
    /// the render positions so the jump is not drawn as movement.
    /// </summary>
    private IEnumerator ApplySpawnPositionWhenReady()
    {
        yield return new WaitUntil(() => SpawnPointManager.Instance != null);
        yield return new WaitForSeconds(0.1f);
        var arcade = GetComponentInChildren<PrototypeArcadeController>();
        if (arcade != null)
        {
            Vector3 spawnPos = SpawnPointManager.Instance.GetSpawnPosition();
            arcade.TeleportTo(spawnPos);
            AbsorbSnapIntoRenderPositions();
        }
    }

    /// <summary>
    /// Builds one input snapshot from devices, touch controls and camera state. The caller, Update,
    /// latches one-shots on top of it before ticks consume it.
    /// </summary>
    private PrototypeArcadeController.PlayerInputSnapshot ReadLocalInput()
    {
        PlayerInput.PlayerActions p = inputActions.Player;
        Vector2 rawMove = p.Move.ReadValue<Vector2>();

        // Holding the right mouse button asks the controller to steer the player, and the camera
        // steer flag can also turn this on.
        bool steerPlayer = Mouse.current != null && Mouse.current.rightButton.isPressed;

        if (MobileInputManager.Instance != null)
        {
            // Touch movement is added to device movement without clamping, so keyboard (0,1) plus
            // a full stick (0,1) gives (0,2).
            rawMove += MobileInputManager.Instance.MoveInput;
            mobileSprintPressed = MobileInputManager.Instance.IsSprinting;
            mobileJumpPressed = MobileInputManager.Instance.JumpWasPressedThisFrame;
            mobileJumpHeld = MobileInputManager.Instance.IsJumping;
            mobileDashPressed = MobileInputManager.Instance.IsDashing;
            mobileAttackPressed = MobileInputManager.Instance.IsAttacking;
        }

        bool jumpPressed = p.Jump.WasPressedThisFrame() || mobileJumpPressed;
        bool jumpHeld = p.Jump.IsPressed() || mobileJumpHeld;
        bool sprint = p.Sprint.IsPressed() || mobileSprintPressed;
        bool dash = p.Dash.IsPressed() || mobileDashPressed;
        bool attack = p.Attack.IsPressed() || mobileAttackPressed;
        // Holding jump means glide and a fresh jump press means wall jump, so one button drives
        // all three actions and the controller decides which applies.
        bool glide = jumpHeld;
        bool wallJump = jumpPressed;

        var cam = GetComponentInChildren<ThirdPersonFollowCamera>(true);
        float pitch = 0f;
        float actualSentYaw = cameraYawTarget;
        if (cam != null) pitch = cam.pitch;
        // Deadband of RotationThreshold degrees. With a last sent yaw of 90, a target of 90.3
        // still sends 90, while 90.6 sends 90.6 and becomes the new baseline.
        if (Mathf.Abs(pitch - lastSentPitch) > RotationThreshold ||
            Mathf.Abs(actualSentYaw - lastSentYaw) > RotationThreshold)
        {
            lastSentPitch = pitch;
            lastSentYaw = actualSentYaw;
        }
        else
        {
            pitch = lastSentPitch;
            actualSentYaw = lastSentYaw;
        }

        // Flat camera forward for the controller. Without a follow camera, it is rebuilt from the
        // target yaw and projected onto the plane of the current up axis, so it stays tangent
        // under custom gravity.
        Vector3 authCamFwd = Vector3.zero;
        if (cam != null)
            authCamFwd = cam.CameraForwardFlat;
        else
        {
            Vector3 camFwd = Quaternion.Euler(0f, cameraYawTarget, 0f) * Vector3.forward;
            Vector3 projected = Vector3.ProjectOnPlane(camFwd, arcade.upAxis);
            authCamFwd = projected.normalized;
        }

        // The auth fields carry the client's current yaw, mesh forward, camera forward and up
        // axis, so the server simulates from the same orientation the client used.
        return new PrototypeArcadeController.PlayerInputSnapshot
        {
            move = rawMove,
            look = Vector2.zero,
            jump = jumpPressed,
            dash = dash,
            sprint = sprint,
            glide = glide,
            wallJump = wallJump,
            steerPlayer = steerPlayer || cameraSteerMode,
            cameraYaw = actualSentYaw,
            cameraPitch = pitch,
            attack = attack,
            authYaw = arcade.CurrentYaw,
            authMeshFwd = arcade.meshFwd,
            authCameraFwd = authCamFwd,
            authUpAxis = arcade.upAxis
        };
    }

    /// <summary>
    /// Touch button hooks. Sprint writes the local flag, and jump is routed through the mobile
    /// input singleton when it exists.
    /// </summary>
    public void OnSprintButtonDown() => mobileSprintPressed = true;
    public void OnSprintButtonUp() => mobileSprintPressed = false;
    public void OnJumpButtonDown() => MobileInputManager.Instance?.SetJump(true);
    public void OnJumpButtonUp() => MobileInputManager.Instance?.SetJump(false);

    /// <summary>
    /// Fixed-step loop for the owner. Each step simulates one tick from the latest input, stores
    /// the input and the predicted state, publishes the state (host) or sends the input (client),
    /// then clears the one-shots.
    /// </summary>
    private void TickLocalPlayer()
    {
        var cam = GetComponentInChildren<ThirdPersonFollowCamera>(true);

        tickDeltaTime += Time.deltaTime;
        // With a 1/60 interval, a 0.04 s frame runs two ticks (0.04 − 2 × 0.01667 = 0.00667 left).
        // A 0.01 s frame runs none, and its time carries over.
        while (tickDeltaTime >= tickInterval)
        {
            tickDeltaTime -= tickInterval;
            int bufferIndex = tick % BufferSize;

            PrototypeArcadeController.PlayerInputSnapshot inputToApply = latestInput;
            inputToApply.deltaTime = tickInterval;

            // The follow camera's published yaw and pitch overwrite the deadbanded values from
            // ReadLocalInput on every tick, so the deadband only affects the snapshot when there
            // is no camera. Without a camera, yaw falls back to the controller's own yaw.
            if (cam != null)
            {
                inputToApply.cameraYaw = cam.publishedYaw;
                inputToApply.cameraPitch = cam.pitch;
                inputToApply.fortniteCamera = cam.fortniteCamera;
            }
            else
            {
                inputToApply.cameraYaw = arcade.yaw;
            }

            inputToApply.steerPlayer = inputToApply.steerPlayer || cameraSteerMode;

            arcade.ApplyInputSnapshot(inputToApply);
            // Rotation is not recalculated or written to the transform here; Update handles
            // rotation once per frame before ticking.
            arcade.Simulate(inputToApply, tickInterval, skipRotationCalculation: true, applyRotationToTransform: false);

            // Stored in the tick's slot before the tick advances, so a later server answer for
            // this tick finds exactly this input and prediction.
            inputBuffer[bufferIndex] = inputToApply;
            PrototypeArcadeController.PlayerStateSnapshot predicted = arcade.GetStateSnapshot();
            stateBuffer[bufferIndex] = predicted;

            // Shifts the render pair after each tick so that the pair always brackets the two most
            // recent simulated positions.
            renderPrevPosition = renderCurrPosition;
            renderCurrPosition = arcade.transform.position;

            // A host owner is the authority, so it publishes its own prediction straight away. A
            // client only sends the input, and the reply returns through serverState.
            if (IsServer)
            {
                serverState.Value = new NetworkPlayerState
                {
                    tick = tick,
                    position = predicted.position,
                    yaw = Mathf.Repeat(predicted.yaw, 360f),
                    pitch = predicted.pitch,
                    velocity = predicted.velocity,
                    verticalVelocity = predicted.verticalVelocity,
                    isGrounded = arcade.IsGrounded,
                    jumpCount = arcade._currentJumpCount,
                    isGliding = predicted.isGliding,
                    isDashing = predicted.isDashing,
                    isWallRunning = predicted.isWallRunning,
                    isWallClimbing = predicted.isWallClimbing,
                    meshFwd = arcade.meshFwd,
                    upAxis = arcade.upAxis
                };
            }
            else
            {
                SendInputServerRpc(tick, inputToApply);
            }

            // One-shots are cleared after the first tick that used them, so one press triggers at
            // most one tick even when several ticks run in a frame.
            pendingJump = false;
            pendingDash = false;
            pendingAttack = false;
            latestInput.jump = false;
            latestInput.dash = false;
            latestInput.attack = false;

            if (MobileInputManager.Instance != null)
            {
                MobileInputManager.Instance.ConsumeTriggers();
            }

            tick++;
        }

        // Fraction of the next tick already elapsed, from 0 up to just under 1. A leftover of
        // 0.00667 with a 0.01667 interval gives 0.4.
        renderAlpha = tickDeltaTime / tickInterval;
    }

    /// <summary>
    /// Server side of prediction: only the owner may call it. It simulates the received input with
    /// the server's own step length and publishes the result labelled with the client's tick.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
    private void SendInputServerRpc(int clientTick, PrototypeArcadeController.PlayerInputSnapshot input)
    {
        arcade.ApplyInputSnapshot(input);
        // Steps by the server's tickInterval, not by the deltaTime inside the input, so a client
        // cannot change how far one input moves it.
        arcade.Simulate(input, tickInterval, skipRotationCalculation: true, applyRotationToTransform: false);
        PrototypeArcadeController.PlayerStateSnapshot simulated = arcade.GetStateSnapshot();
        renderPrevPosition = renderCurrPosition;
        renderCurrPosition = arcade.transform.position;

        // Answers with the client's tick number so the owner can compare this state against its
        // stored prediction for that exact tick.
        serverState.Value = new NetworkPlayerState
        {
            tick = clientTick,
            position = simulated.position,
            yaw = Mathf.Repeat(simulated.yaw, 360f),
            pitch = simulated.pitch,
            velocity = simulated.velocity,
            verticalVelocity = simulated.verticalVelocity,
            isGrounded = arcade.IsGrounded,
            jumpCount = arcade._currentJumpCount,
            isGliding = simulated.isGliding,
            isDashing = simulated.isDashing,
            isWallRunning = simulated.isWallRunning,
            isWallClimbing = simulated.isWallClimbing,
            meshFwd = arcade.meshFwd,
            upAxis = arcade.upAxis
        };
    }

    /// <summary>
    /// Last two simulated positions plus blend factor, exposed for presentation code. Any teleport
    /// must reset both through AbsorbSnapIntoRenderPositions.
    /// </summary>
    [HideInInspector] public Vector3 renderPrevPosition;
    [HideInInspector] public Vector3 renderCurrPosition;
    [HideInInspector] public float renderAlpha;

    /// <summary>
    /// Sets both render positions to the current spot so the blend between them is zero-length
    /// after a teleport or forced jump.
    /// </summary>
    public void AbsorbSnapIntoRenderPositions()
    {
        renderCurrPosition  = arcade.transform.position;
        renderPrevPosition  = arcade.transform.position;
    }

    /// <summary>
    /// Owner: reconciles against its prediction. Everyone else: records the state for
    /// interpolation.
    /// </summary>
    private void OnServerStateChanged(NetworkPlayerState previous, NetworkPlayerState current)
    {
        if (IsOwner)
        {
            // Drops answers that are not newer than the last one handled, so a reordered older
            // state cannot roll the player back.
            if (current.tick <= lastServerTick)
                return;

            lastServerTick = current.tick;
            int idx = current.tick % BufferSize;
            var predicted = stateBuffer[idx];

            float posError  = Vector3.Distance(predicted.position, current.position);
            float vertError = Mathf.Abs(predicted.verticalVelocity - current.verticalVelocity);

            // A prediction within 0.15 units of position and 0.5 of vertical speed is kept. For
            // example, 0.10 off with 0.2 vertical error needs no correction.
            if (posError < 0.15f && vertError < 0.5f)
                return;

            // Otherwise the controller is snapped to the server state for the acknowledged tick
            // before the stored inputs are replayed on top of it.
            ApplyNetworkState(current);

            // Replays every buffered tick after the acknowledged one, up to the last simulated
            // tick. Acknowledged tick 100 with tick at 105 replays 101 through 104 and rewrites
            // their predicted slots.
            for (int t = current.tick + 1; t < tick; t++)
            {
                int i = t % BufferSize;
                PrototypeArcadeController.PlayerInputSnapshot replayInput = inputBuffer[i];
                float replayDt = replayInput.deltaTime;
                // A stored step of 0.001 s or less, or over 0.5 s, is treated as invalid and
                // replaced with the current tick interval.
                if (replayDt <= 0.001f || replayDt > 0.5f)
                    replayDt = tickInterval;

                arcade.Simulate(replayInput, replayDt, skipRotationCalculation: true, applyRotationToTransform: false);
                stateBuffer[i] = arcade.GetStateSnapshot();
            }
            return;
        }

        // Remote copies record each state with its local arrival time. Interpolation later walks
        // these in arrival order.
        remoteBuffer.Add(new RemoteState
        {
            interpolationTime     = Time.time,
            position              = current.position,
            yaw                   = current.yaw,
            pitch                 = current.pitch,
            velocity              = current.velocity,
            verticalVelocity      = current.verticalVelocity,
            isGliding             = current.isGliding,
            isDashing             = current.isDashing,
            isWallRunning         = current.isWallRunning,
            isWallClimbing        = current.isWallClimbing,
            isGrounded            = current.isGrounded,
            jumpCount             = current.jumpCount,
            meshFwd               = current.meshFwd,
            upAxis                = current.upAxis
        });

        // Holds at most 10 entries. The oldest is dropped first, so a stalled client keeps only
        // the most recent history.
        if (remoteBuffer.Count > 10) remoteBuffer.RemoveAt(0);
    }

    /// <summary>
    /// Copies a published state onto the controller. Mesh forward and up axis are only taken when
    /// non-zero, and grounded/jump count only for non-owned players.
    /// </summary>
    private void ApplyNetworkState(NetworkPlayerState s)
    {
        // Wrapped again because this is also the path for states built elsewhere.
        float safeYaw = Mathf.Repeat(s.yaw, 360f);
        arcade.ApplyStateSnapshot(new PrototypeArcadeController.PlayerStateSnapshot
        {
            position         = s.position,
            yaw              = safeYaw,
            pitch            = s.pitch,
            velocity         = s.velocity,
            verticalVelocity = s.verticalVelocity,
            isGliding        = s.isGliding,
            isDashing        = s.isDashing,
            isWallRunning    = s.isWallRunning,
            isWallClimbing   = s.isWallClimbing
        });

        // A zero forward vector is skipped so the controller never faces along a degenerate
        // direction.
        if (s.meshFwd.sqrMagnitude > 0.001f)
            arcade.meshFwd = s.meshFwd;

        // server/host copy upAxis directly; remote uses interpolation below
        if (s.upAxis.sqrMagnitude > 0.001f)
            arcade.upAxis = s.upAxis.normalized;

        // Grounded state and jump count are only pushed onto non-owned players; the owner keeps
        // its own from simulation.
        if (!IsOwner)
            arcade.ApplyRemoteMetaState(s.isGrounded, s.jumpCount);
    }

    /// <summary>
    /// Draws a non-owned player interpolationDelay behind real time by blending the two buffered
    /// states that bracket that moment. Past the newest state it extrapolates for at most 0.2 s,
    /// and with fewer than two states it does nothing.
    /// </summary>
    private void TickRemotePlayerInterpolated()
    {
        if (remoteBuffer.Count < 2)
            return;

        float renderTime = Time.time - interpolationDelay;

        for (int i = 0; i < remoteBuffer.Count - 1; i++)
        {
            var from = remoteBuffer[i];
            var to   = remoteBuffer[i + 1];

            // Linear search for the first pair whose arrival times bracket the render time. With
            // 10 entries at most the scan is short.
            if (renderTime >= from.interpolationTime &&
                renderTime <= to.interpolationTime)
            {
                // Blend factor in 0–1. From at 9.90, to at 9.96 and render time 9.95 give t = 0.05
                // / 0.06 ≈ 0.83.
                float t = (renderTime - from.interpolationTime) /
                          (to.interpolationTime - from.interpolationTime);

                Vector3 interpolatedPosition =
                    Vector3.Lerp(from.position, to.position, t);

                // LerpAngle takes the short way round, so 350 to 10 passes through 0 rather than
                // sweeping back through 180.
                float interpolatedYaw =
                    Mathf.LerpAngle(from.yaw, to.yaw, t);

                float interpolatedPitch =
                    Mathf.Lerp(from.pitch, to.pitch, t);

                Vector3 interpolatedVelocity =
                    Vector3.Lerp(from.velocity, to.velocity, t);

                float interpolatedVertical =
                    Mathf.Lerp(from.verticalVelocity, to.verticalVelocity, t);

                // Flags cannot be blended, so each takes the earlier state's value in the first
                // half of the interval and the later one's in the second.
                bool glideState =
                    t < 0.5f ? from.isGliding : to.isGliding;

                bool dashState =
                    t < 0.5f ? from.isDashing : to.isDashing;

                bool wallRunState =
                    t < 0.5f ? from.isWallRunning : to.isWallRunning;

                bool wallClimbState =
                    t < 0.5f ? from.isWallClimbing : to.isWallClimbing;

                arcade.ApplyStateSnapshot(new PrototypeArcadeController.PlayerStateSnapshot
                {
                    position            = interpolatedPosition,
                    yaw                 = interpolatedYaw,
                    pitch               = interpolatedPitch,
                    velocity            = interpolatedVelocity,
                    verticalVelocity    = interpolatedVertical,
                    isGliding           = glideState,
                    isDashing           = dashState,
                    isWallRunning       = wallRunState,
                    isWallClimbing      = wallClimbState
                });

                // Blended up axis. If the two ups nearly cancel (opposite vectors), it is taken
                // from the gravity at the drawn position, and if that is zero too, world up is
                // used.
                Vector3 targetUp = Vector3.Slerp(from.upAxis, to.upAxis, t).normalized;
                if (targetUp.sqrMagnitude < 0.01f)
                {
                    // Fallback: estimate from position
                    CustomGravity.GetGravity(interpolatedPosition, out targetUp);
                    if (targetUp.sqrMagnitude < 0.01f) targetUp = Vector3.up;
                }

                // Turns the up axis by at most gravityAlignSpeed degrees per second. At 180 deg/s
                // and a 0.016 s frame, that is a 2.88 degree step, converted to radians for
                // RotateTowards.
                float maxUpStep = arcade.gravityAlignSpeed * Time.deltaTime;
                arcade.upAxis = Vector3.RotateTowards(
                    arcade.upAxis,
                    targetUp,
                    maxUpStep * Mathf.Deg2Rad,  // convert deg/s → rad/s
                    0f).normalized;

                Vector3 blendedFwd = Vector3.Slerp(from.meshFwd, to.meshFwd, t);

                if (blendedFwd.sqrMagnitude > 0.001f)
                {
                    arcade.meshFwd = blendedFwd.normalized;
                }

                // Remote sprint flag is derived, not replicated: true above 1 unit/s of speed or
                // while wall climbing, and only set when the controller's npc link exists.
                if (arcade.npc != null)
                    arcade.isSprinting = interpolatedVelocity.sqrMagnitude > 1.0f || wallClimbState;

                // Grounded and jump count use the same half-way switch as the other flags before
                // animation is updated for the frame.
                bool interpolatedGrounded = t < 0.5f ? from.isGrounded : to.isGrounded;
                int interpolatedJumpCount = t < 0.5f ? from.jumpCount  : to.jumpCount;
                arcade.ApplyRemoteMetaState(interpolatedGrounded, interpolatedJumpCount);
                arcade.UpdateAnimations(Time.deltaTime);
                return;
            }
        }

        // No bracketing pair means the render time is past the newest state, so the last state is
        // projected along its velocity.
        var last      = remoteBuffer[remoteBuffer.Count - 1];
        float extrap  = Time.time - interpolationDelay - last.interpolationTime;

        // Only projects for under 0.2 s. At 0.1 s behind with velocity (5,0,0), the drawn position
        // is 0.5 units ahead of the last state. Past 0.2 s nothing is applied, so the player stays
        // where it was last drawn.
        if (extrap < 0.2f)
        {
            Vector3 pos = last.position + last.velocity * extrap;

            // Uses the last state's up axis when it is non-zero. Only when it is zero does the
            // gravity at the projected position replace it.
            Vector3 extrapUp = last.upAxis.sqrMagnitude > 0.01f
                ? last.upAxis.normalized
                : Vector3.up;
            CustomGravity.GetGravity(pos, out Vector3 targetExtrapUp);
            if (targetExtrapUp.sqrMagnitude > 0.01f && last.upAxis.sqrMagnitude < 0.01f)
                extrapUp = targetExtrapUp;

            float maxExtrapStep = arcade.gravityAlignSpeed * Time.deltaTime;
            arcade.upAxis = Vector3.RotateTowards(
                arcade.upAxis,
                extrapUp,
                maxExtrapStep * Mathf.Deg2Rad,
                0f).normalized;

            arcade.ApplyStateSnapshot(new PrototypeArcadeController.PlayerStateSnapshot
            {
                position         = pos,
                yaw              = last.yaw,
                pitch            = last.pitch,
                velocity         = last.velocity,
                verticalVelocity = last.verticalVelocity,
                isGliding        = last.isGliding,
                isDashing        = last.isDashing,
                isWallRunning    = last.isWallRunning,
                isWallClimbing   = last.isWallClimbing
            });

            if (last.meshFwd.sqrMagnitude > 0.001f)
                arcade.meshFwd = last.meshFwd;

            arcade.isSprinting = last.velocity.sqrMagnitude > 1.0f || last.isWallClimbing;
            arcade.ApplyRemoteMetaState(last.isGrounded, last.jumpCount);
            arcade.UpdateAnimations(Time.deltaTime);
        }
    }

    private void TickRemotePlayerSmooth()
    {
        if (!hasDelayedState) return;
        NetworkPlayerState s = delayedState;
        if (lastServerPosition == Vector3.zero)
        {
            lastServerPosition = s.position;
            lastServerYaw = s.yaw;
            ApplyNetworkState(s);
            return;
        }

        if (Vector3.Distance(arcade.transform.position, s.position) > snapThreshold)
        {
            ApplyNetworkState(s);
            remotePositionVel = Vector3.zero;
            remoteYawVel = 0f;
            lastServerPosition = s.position;
            lastServerYaw = s.yaw;
            return;
        }

        Vector3 predictedTarget = s.position + s.velocity * tickInterval;
        Vector3 smoothedPos = Vector3.SmoothDamp(arcade.transform.position, predictedTarget, ref remotePositionVel, remotePositionSmoothTime);

        float smoothedYaw = Mathf.SmoothDampAngle(arcade.transform.eulerAngles.y, s.yaw, ref remoteYawVel, remoteYawSmoothTime);

        arcade.ApplyStateSnapshot(new PrototypeArcadeController.PlayerStateSnapshot
        {
            position = smoothedPos,
            yaw = smoothedYaw,
            velocity = s.velocity,
            verticalVelocity = s.verticalVelocity
        });

        lastServerPosition = s.position;
        lastServerYaw = s.yaw;
    }

    /// <summary>
    /// Direct access to the replicated stat variables in the PlayerState. Writes through them skip
    /// the clamps applied by the properties below.
    /// </summary>
    public NetworkVariable<int> HPProxy => state.HP;
    public NetworkVariable<int> DamageProxy => state.Damage;
    public NetworkVariable<int> DefenseProxy => state.Defense;
    public NetworkVariable<int> AttackProxy => state.Attack;

    /// <summary>
    /// Server-only. Defense is kept within 0–89000.
    /// </summary>
    public void ModifyDefense(int delta)
    {
        if (!IsServer) return;
        DefenseProxy.Value = Mathf.Clamp(DefenseProxy.Value + delta, 0, 89000);
    }

    /// <summary>
    /// Accepts only calls whose sender is the server's own client id, so only code on the server
    /// process can use it.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void ModifyDefenseServerRpc(int amount, RpcParams rpcParams = default)
    {
        if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
        ModifyDefense(amount);
    }

    /// <summary>
    /// Same server-only gate. Damage is kept within 0–99999.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void ModifyDamageServerRpc(int amount, RpcParams rpcParams = default)
    {
        if (!IsServer) return;
        if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
        DamageProxy.Value = Mathf.Clamp(DamageProxy.Value + amount, 0, 99999);
    }

    /// <summary>
    /// Setting HP is server-only and clamps to 0–MaxHP, then updates the local presenter at once,
    /// without waiting for the change event.
    /// </summary>
    public int HPValue
    {
        get => state.HP.Value;
        set
        {
            if (!IsServer) return;
            int clamped = Mathf.Clamp(value, 0, state.MaxHP.Value);
            state.HP.Value = clamped;
            var presenter = GetComponentInChildren<PlayerUIPresenter>(true);
            presenter?.OnHpChanged(clamped);
        }
    }

    public int DMGValue
    {
        get => state.Damage.Value;
        set
        {
            if (!IsServer) return;
            int clamped = Mathf.Clamp(value, 0, 99999);
            state.Damage.Value = clamped;
            var presenter = GetComponentInChildren<PlayerUIPresenter>(true);
            presenter?.OnDamageChanged(clamped);
        }
    }

    public int DEFValue
    {
        get => state.Defense.Value;
        set
        {
            if (!IsServer) return;
            int clamped = Mathf.Clamp(value, 0, 89000);
            state.Defense.Value = clamped;
            var presenter = GetComponentInChildren<PlayerUIPresenter>(true);
            presenter?.OnDefenseChanged(clamped);
        }
    }

    public void SetHp(int newHp)
    {
        if (!IsServer) return;
        HPValue = newHp;
    }

    /// <summary>
    /// Adds a delta and clamps to 0–MaxHP. With MaxHP 100 and HP 90, +30 gives 100 and -120 gives
    /// 0.
    /// </summary>
    public void ModifyHp(int delta)
    {
        if (!IsServer) return;
        int max = state?.MaxHP.Value ?? 999;
        HPValue = Mathf.Clamp(HPValue + delta, 0, max);
    }

    /// <summary>
    /// Runs on every client when HP replicates, keeping each presenter in step.
    /// </summary>
    private void HandleHpChanged(int oldHp, int newHp)
    {
        var presenter = GetComponentInChildren<PlayerUIPresenter>(true);
        if (presenter != null)
        {
            presenter.OnHpChanged(newHp);
        }
    }

    /// <summary>
    /// Server-only. After respawnDelay seconds it restores HP to the rules' starting value (or
    /// MaxHP when there are no rules), resets the streak, moves the player to a spawn point, then
    /// tells clients.
    /// </summary>
    private IEnumerator RespawnRoutine()
    {
        if (!IsServer) yield break;

        yield return new WaitForSeconds(respawnDelay);

        NetworkGameRules rules = NetworkGameRules.Instance;
        int startingHp = rules != null ? rules.StartingHP.Value : state.MaxHP.Value;

        state.HP.Value = startingHp;
        currentKillStreak = 0;

        var arcade = GetComponentInChildren<PrototypeArcadeController>();
        if (arcade != null && SpawnPointManager.Instance != null)
        {
            Vector3 pos = SpawnPointManager.Instance.GetSpawnPosition();
            arcade.TeleportTo(pos);
            AbsorbSnapIntoRenderPositions();
        }

        CheckAdOnRespawnClientRpc();
        RespawnClientRpc();
    }

    [ClientRpc]
    private void CheckAdOnRespawnClientRpc()
    {
        if (!IsOwner) return;

        if (SessionTimer.Instance != null)
        {
            SessionTimer.Instance.HasExceededPlayTime(20f);
        }
    }

    /// <summary>
    /// Runs on every client. It clears the dead flag, restores the animation layers and idle pose,
    /// clears death and emote triggers, and re-enables the character controller.
    /// </summary>
    [ClientRpc]
    private void RespawnClientRpc()
    {
        var arcade = GetComponentInChildren<PrototypeArcadeController>();
        if (arcade == null) return;

        arcade._isDead = false;

        if (arcade.animator != null)
        {
            arcade.animator.SetLayerWeight(arcade.deathLayerIndex, 0f);
            arcade.animator.SetLayerWeight(arcade.emoteLayerIndex, 1f);
            arcade.animator.SetLayerWeight(arcade.reactionLayerIndex, 1f);
            arcade.SetLayerWeights(arcade.currentWeapon?.weaponAnimType ?? 0);
            arcade.animator.Play("Idle", 0);
            arcade.animator.ResetTrigger("Death");
            arcade.animator.SetBool("EmoteInterrupted", false);
            arcade.animator.ResetTrigger("EmotePlay");
        }

        var cc = arcade.GetComponent<CharacterController>();
        if (cc != null) cc.enabled = true;

        var emoteCtrl = GetComponentInChildren<PlayerEmoteController>();
        if (emoteCtrl != null)
            emoteCtrl.ResetOnRespawn();
    }

    /// <summary>
    /// Plays the reaction on every client. The hit voice plays for the owner, and for others only
    /// when the hit player is within 25 units of the local player.
    /// </summary>
    [ClientRpc]
    public void TriggerHitReactionClientRpc(bool heavyHit)
    {
        var arcade = GetComponentInChildren<PrototypeArcadeController>();
        if (arcade == null) return;

        arcade.TriggerHitReaction(heavyHit);

        if (IsOwner)
        {
            arcade.characterAudio?.PlayHitVoice();
        }
        else
        {
            var localArcade = GetLocalOwner()?.GetComponentInChildren<PrototypeArcadeController>();
            Vector3 refPos = localArcade != null
                ? localArcade.transform.position
                : this.transform.position;

            float dist = Vector3.Distance(arcade.transform.position, refPos);
            if (dist > 25f) return;

            arcade.characterAudio?.PlayHitVoice();
        }
    }

    /// <summary>
    /// Same as the hit reaction but with a 35 unit range for the death voice.
    /// </summary>
    [ClientRpc]
    public void TriggerDeathClientRpc()
    {
        var arcade = GetComponentInChildren<PrototypeArcadeController>();
        if (arcade == null) return;

        arcade.TriggerDeath();

        if (IsOwner)
        {
            arcade.characterAudio?.PlayDeathVoice();
        }
        else
        {
            var localArcade = GetLocalOwner()?.GetComponentInChildren<PrototypeArcadeController>();
            Vector3 refPos = localArcade != null
                ? localArcade.transform.position
                : this.transform.position;

            float dist = Vector3.Distance(arcade.transform.position, refPos);
            if (dist > 35f) return;

            arcade.characterAudio?.PlayDeathVoice();
        }
    }

    /// <summary>
    /// Keeps the presenter in step when Defense replicates.
    /// </summary>
    private void HandleDefenseChanged(int oldVal, int newVal)
    {
        var presenter = GetComponentInChildren<PlayerUIPresenter>(true);
        if (presenter != null)
        {
            presenter.OnDefenseChanged(newVal);
        }
    }

    /// <summary>
    /// Keeps the presenter in step when Damage replicates.
    /// </summary>
    private void HandleDamageChanged(int oldVal, int newVal)
    {
        var presenter = GetComponentInChildren<PlayerUIPresenter>(true);
        if (presenter != null)
        {
            presenter.OnDamageChanged(newVal);
        }
    }

    /// <summary>
    /// Server-process callers only. The change is limited to ±999 per call before clamping to
    /// 0–MaxHP.
    /// </summary>
    [ServerRpc]
    public void AddHpServerRpc(int amount, ServerRpcParams rpcParams = default)
    {
        if (!IsServer) return;
        if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
        amount = Mathf.Clamp(amount, -999, 999);
        ModifyHp(amount);
    }

    /// <summary>
    /// Owner-only. The increase is limited to the current maximum, so one call at most doubles it:
    /// 100 max with amount 250 adds 100. Current HP rises by the same amount.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void AddMaxHpServerRpc(int amount, RpcParams rpcParams = default)
    {
        if (!IsServer) return;
        if (rpcParams.Receive.SenderClientId != OwnerClientId) return;
        amount = Mathf.Clamp(amount, 0, state.MaxHP.Value);
        state.MaxHP.Value += amount;
        ModifyHp(amount);
    }

    /// <summary>
    /// Owner-only. The multiplier is limited to 1–10, so max never shrinks. 100 × 1.5 gives 150,
    /// and the 50 difference is also added to current HP.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void MultiplyMaxHpServerRpc(float multiplier, RpcParams rpcParams = default)
    {
        if (!IsServer) return;
        if (rpcParams.Receive.SenderClientId != OwnerClientId) return;
        multiplier = Mathf.Clamp(multiplier, 1f, 10f);
        int newMax = Mathf.RoundToInt(state.MaxHP.Value * multiplier);
        int diff = newMax - state.MaxHP.Value;
        state.MaxHP.Value = newMax;
        ModifyHp(diff);
    }

    /// <summary>
    /// Owner-only full heal to the current maximum.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void HealToFullServerRpc(RpcParams rpcParams = default)
    {
        if (!IsServer) return;
        if (rpcParams.Receive.SenderClientId != OwnerClientId) return;
        state.HP.Value = state.MaxHP.Value;
    }

    /// <summary>
    /// Asks the server to kill and respawn this player. Only the owner may ask, and only while
    /// alive.
    /// </summary>
    public void RequestUnstuck()
    {
        if (IsOwner && HPValue > 0)
            UnstuckServerRpc();
    }

    /// <summary>
    /// Sets HP to 0, counts a death, plays the death on clients, starts the respawn timer and logs
    /// the unstuck to everyone.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
    private void UnstuckServerRpc()
    {
        if (HPValue <= 0) return;

        HPValue = 0;
        state.Deaths.Value++;
        currentKillStreak = 0;
        TriggerDeathClientRpc();
        respawnCoroutine = StartCoroutine(RespawnRoutine());

        string playerName = GetDisplayName();
        string safeName = ActionLogNetworkRelay.Instance?.FormatNameForLog(playerName) ?? playerName;
        ActionLogNetworkRelay.Instance?.LogToAll(
            $"<color=yellow>⚠ {safeName} used Unstuck.</color>",
            ActionLogNetworkRelay.LogType.Combat);
    }

    /// <summary>
    /// Server-process callers only. Index 0 and indices already owned are ignored. The weapon's
    /// name is used in the log only when the index is inside the controller's weapon list.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void PickupWeaponServerRpc(int weaponIndex, RpcParams rpcParams = default)
    {
        if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
        if (weaponIndex <= 0) return;

        if (OwnedWeaponIndices.Contains(weaponIndex))
            return;

        OwnedWeaponIndices.Add(weaponIndex);
        string weaponName = "a new weapon";
        var arcadeRef = GetComponentInChildren<PrototypeArcadeController>();
        if (arcadeRef != null && weaponIndex < arcadeRef.allWeapons.Count)
            weaponName = arcadeRef.allWeapons[weaponIndex].weaponName;

        ActionLogNetworkRelay.Instance?.LogToAll(
            $"{GetDisplayName()} found {weaponName}!",
            ActionLogNetworkRelay.LogType.Pickup
        );
    }

    /// <summary>
    /// Per-frame entry point. A server's copies of other players only advance renderAlpha; the
    /// owner reads input and predicts; other clients interpolate.
    /// </summary>
    private void Update()
    {
        if (IsServer && !IsOwner)
        {
            // Advances the blend by frame time in tick units, clamped to 1. With a 1/30 s tick, a
            // 1/60 s frame adds 0.5.
            renderAlpha = Mathf.Clamp01(renderAlpha + Time.deltaTime / SimDeltaTime);
            return;
        }

        if (IsOwner && inputActions == null)
            return;

        if(IsServer && !IsClient)
            return;

        if (!IsSpawned) return;

        // Mouse look and scroll go to the follow camera every frame, before the input snapshot is
        // built.
        if (IsOwner && inputActions != null)
        {
            var cam = GetComponentInChildren<ThirdPersonFollowCamera>(true);
            if (cam != null)
            {
                Vector2 mouseDelta = inputActions.Player.Look.ReadValue<Vector2>();
                cam.SetLookInput(mouseDelta);

                if (Mouse.current != null)
                {
                    float scroll = Mouse.current.scroll.ReadValue().y;
                    if (Mathf.Abs(scroll) > 0.001f)
                        cam.SetZoomDelta(scroll);
                }
            }
        }

        // Auto-steer requests raised since the last frame take effect here, before input is read.
        if (pendingCameraSteerMode)
        {
            cameraSteerMode = true;
            pendingCameraSteerMode = false;
        }

        if (IsOwner)
        {
            latestInput = ReadLocalInput();

            // Latches one-shots so a press survives until a tick consumes it, then writes the
            // latched values back into the snapshot the ticks will use.
            if (latestInput.jump) pendingJump = true;
            if (latestInput.dash) pendingDash = true;
            if (latestInput.attack) pendingAttack = true;

            latestInput.jump = pendingJump;
            latestInput.dash = pendingDash;
            latestInput.attack = pendingAttack;

            // Rotation is handled once per frame before the fixed ticks, which is why the ticks
            // simulate with rotation calculation skipped.
            arcade.SetCameraYawOnly(latestInput.cameraYaw, latestInput.steerPlayer);

            // A pending attack while the camera is in one of its steer modes snaps the character's
            // yaw to the camera yaw, so the attack faces where the camera looks.
            if (pendingAttack)
            {
                var camRef = GetComponentInChildren<ThirdPersonFollowCamera>(true);
                if (camRef != null && (camRef.fortniteCamera || camRef.publishedSteerMode))
                {
                    arcade.yaw = latestInput.cameraYaw;
                }
            }

            arcade.UpdateRotationLogic(Time.deltaTime);
            arcade.transform.rotation = Quaternion.Euler(0f, arcade.CurrentYaw, 0f);

            // Ticks run after rotation, so every tick this frame uses the same yaw.
            TickLocalPlayer();

            if (latestInput.jump && !jumpConsumed)
            {
                jumpConsumed = true;
                return;
            }

            if (!latestInput.jump)
                jumpConsumed = false;
            return;
        }

        // The host's copies of other players are drawn from server simulation, so only pure
        // clients interpolate.
        if (IsServer)
            return;

        TickRemotePlayerInterpolated();
    }

    /// <summary>
    /// Uses the replicated name when it is non-empty; otherwise "Player" followed by the owner's
    /// client id.
    /// </summary>
    public string GetDisplayName()
    {
        PlayerState ps = GetComponent<PlayerState>();
        if (ps != null && ps.PlayerName.Value.ToString().Length > 0)
            return ps.PlayerName.Value.ToString();
        return $"Player {OwnerClientId}";
    }

    /// <summary>
    /// Server-only. Damage becomes weapon damage plus bonus, never below 1. With no weapon equipped
    /// yet, a coroutine waits for one.
    /// </summary>
    public void RefreshDamageStat()
    {
        if (!IsServer) return;

        var arcade = GetComponentInChildren<PrototypeArcadeController>();
        if (arcade?.currentWeapon == null)
        {
            StartCoroutine(RefreshDamageWhenReady());
            return;
        }

        int baseDamage = arcade.currentWeapon.damage;
        state.Damage.Value = Mathf.Max(1, baseDamage + bonusDamage);
    }

    /// <summary>
    /// Polls each frame until the controller has a weapon. The controller is fetched once up front,
    /// so a missing controller means it waits forever.
    /// </summary>
    private IEnumerator RefreshDamageWhenReady()
    {
        var arcade = GetComponentInChildren<PrototypeArcadeController>();
        yield return new WaitUntil(() => arcade?.currentWeapon != null);

        int baseDamage = arcade.currentWeapon.damage;
        state.Damage.Value = Mathf.Max(1, baseDamage + bonusDamage);
    }

    /// <summary>
    /// Adds to the bonus and recomputes. A weapon of 10 with bonus 3 plus 2 gives 15.
    /// </summary>
    public void AddBonusDamage(int amount)
    {
        if (!IsServer) return;
        bonusDamage += amount;
        RefreshDamageStat();
    }

    /// <summary>
    /// Scales the whole total, then stores what is above the base as bonus. Base 10 and bonus 5
    /// times 1.5: 15 × 1.5 = 22.5, which RoundToInt rounds to 22 (halves go to even), so bonus
    /// becomes 12.
    /// </summary>
    public void MultiplyDamage(float multiplier)
    {
        if (!IsServer) return;

        int baseDamage = GetComponentInChildren<PrototypeArcadeController>()?.currentWeapon?.damage ?? 1;
        int total = baseDamage + bonusDamage;
        int newTotal = Mathf.RoundToInt(total * multiplier);
        bonusDamage = newTotal - baseDamage;
        state.Damage.Value = Mathf.Max(1, newTotal);
    }

    [HideInInspector] public float damageMultiplier = 1f;

    [Header("Authoritative Movement Stats")]
    public NetworkVariable<float> JumpForceNet = new NetworkVariable<float>(12f);
    public NetworkVariable<float> WalkSpeedNet = new NetworkVariable<float>(6f);
    public NetworkVariable<float> SprintSpeedNet = new NetworkVariable<float>(12f);

    /// <summary>
    /// Active buffs for each stat. The lock objects guard each list and its matching network
    /// variables.
    /// </summary>
    private readonly List<TimedBuff> activeJumpBuffs = new List<TimedBuff>();
    private readonly object jumpBuffLock = new object();

    private readonly List<TimedBuff> activeSpeedBuffs = new List<TimedBuff>();
    private readonly object speedBuffLock = new object();

    /// <summary>
    /// Unbuffed values that buff updates multiply and that end-of-buff coroutines restore.
    /// </summary>
    private float baseJumpForce = 12f;
    private float baseWalkSpeed = 6f;
    private float baseSprintSpeed = 12f;

    public NetworkList<FixedString32Bytes> OwnedWeapons = new NetworkList<FixedString32Bytes>();

    /// <summary>
    /// Selected weapon. The owner can write it, and every process equips on change.
    /// </summary>
    public NetworkVariable<int> CurrentWeaponIndex = new NetworkVariable<int>(0,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Owner);

    /// <summary>
    /// Indices of owned weapons. The server adds to it, and changes are forwarded to the
    /// controller.
    /// </summary>
    public NetworkList<int> OwnedWeaponIndices = new NetworkList<int>();

    [Header("VFX Sync")]
    public NetworkVariable<bool> IsSpeedBuffActive = new NetworkVariable<bool>(false);
    public NetworkVariable<bool> IsJumpBuffActive = new NetworkVariable<bool>(false);
    public NetworkVariable<bool> IsClimbingNet = new NetworkVariable<bool>(false);

    /// <summary>
    /// Server-only. It adds a timed jump multiplier, with a non-stackable buff replacing all
    /// others. It can trigger an immediate jump and starts the expiry watcher if none is running,
    /// then logs and notifies the owner.
    /// </summary>
    public void ApplyJumpBuff(float multiplier, float duration, bool stackable, bool forceJump)
    {
        if (!IsServer) return;

        // Expiry is in server time, so every process compares against the same clock.
        double serverExpiry = NetworkManager.Singleton.ServerTime.Time + duration;

        lock (jumpBuffLock)
        {
            if (!stackable) activeJumpBuffs.Clear();
            activeJumpBuffs.Add(new TimedBuff { multiplier = multiplier, expiry = serverExpiry });
            UpdateJumpNetworkVariables();

            // Forced jump: the controller takes the buffed force at once, jumps, and the render
            // positions are reset so the jump is not blended.
            if (forceJump)
            {
                var arcade = GetComponentInChildren<PrototypeArcadeController>();
                if (arcade != null)
                {
                    arcade.jumpForce = JumpForceNet.Value;
                    arcade.ForceJumpImmediate();
                    AbsorbSnapIntoRenderPositions();
                }
                TriggerBoostVisualsClientRpc();
            }

            if (jumpBuffCoroutine == null)
                jumpBuffCoroutine = StartCoroutine(JumpBuffCoroutine());
        }

        ActionLogNetworkRelay.Instance?.LogToAll($"{GetDisplayName()} got a JUMP BOOST!", ActionLogNetworkRelay.LogType.Buff);
        NotifyJumpBuffClientRpc(OwnerClientId, multiplier, serverExpiry, stackable);
    }

    /// <summary>
    /// Server-only. Like the jump buff, but a non-stackable buff also stops the current watcher so
    /// a fresh one starts. A host that owns this player applies it locally instead of sending an
    /// RPC.
    /// </summary>
    public void ApplySpeedBuff(float multiplier, float duration, bool stackable)
    {
        if (!IsServer) return;

        double serverExpiry = NetworkManager.Singleton.ServerTime.Time + duration;

        lock (speedBuffLock)
        {
            if (!stackable)
            {
                if (speedBuffCoroutine != null) { StopCoroutine(speedBuffCoroutine); speedBuffCoroutine = null; }
                activeSpeedBuffs.Clear();
            }

            activeSpeedBuffs.Add(new TimedBuff { multiplier = multiplier, expiry = serverExpiry });
            UpdateSpeedNetworkVariables();

            if (speedBuffCoroutine == null)
                speedBuffCoroutine = StartCoroutine(SpeedBuffCoroutine());
        }

        ActionLogNetworkRelay.Instance?.LogToAll($"{GetDisplayName()} got a SPEED BOOST!", ActionLogNetworkRelay.LogType.Buff);

        if (IsHost && IsOwner)
        {
            var arcade = GetComponentInChildren<PrototypeArcadeController>();
            if (arcade != null)
            {
                arcade.StartLocalSpeedBuff(multiplier, serverExpiry, stackable);

                if (arcade.speedEffect != null && !arcade.speedEffect.isPlaying)
                    arcade.speedEffect.Play();
            }
        }
        else
        {
            NotifyBuffClientRpc(OwnerClientId, multiplier, serverExpiry, stackable);
        }
    }

    /// <summary>
    /// Server-process callers only; it forwards to ApplyJumpBuff.
    /// </summary>
    [ServerRpc]
    public void ApplyJumpBuffServerRpc(float multiplier, float duration, bool stackable, bool forceJump, ServerRpcParams rpcParams = default)
    {
        if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
        ApplyJumpBuff(multiplier, duration, stackable, forceJump);
    }

    /// <summary>
    /// Server-process callers only; it forwards to ApplySpeedBuff.
    /// </summary>
    [ServerRpc]
    public void ApplySpeedBuffServerRpc(float multiplier, float duration, bool stackable, ServerRpcParams rpcParams = default)
    {
        if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
        ApplySpeedBuff(multiplier, duration, stackable);
    }

    /// <summary>
    /// Server-process callers only. It scales current HP and clamps it to 0–MaxHP: 80 × 1.5 = 120
    /// becomes 100 with a max of 100.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void MultiplyHpServerRpc(float multiplier, RpcParams rpcParams = default)
    {
        if (!IsServer) return;
        if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;

        int newHp = Mathf.RoundToInt(HPProxy.Value * multiplier);
        HPProxy.Value = Mathf.Clamp(newHp, 0, state.MaxHP.Value);
    }

    /// <summary>
    /// Same arithmetic as MultiplyDamage, behind the server-process gate.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void MultiplyDamageServerRpc(float multiplier, RpcParams rpcParams = default)
    {
        if (!IsServer) return;
        if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;

        int baseDmg = GetComponentInChildren<PrototypeArcadeController>()?.currentWeapon?.damage ?? 1;
        int total = baseDmg + bonusDamage;
        int newTotal = Mathf.RoundToInt(total * multiplier);
        bonusDamage = newTotal - baseDmg;
        state.Damage.Value = Mathf.Max(1, newTotal);
    }

    private Coroutine jumpBuffCoroutine;
    private Coroutine speedBuffCoroutine;

    /// <summary>
    /// Every 0.1 s, removes expired jump buffs and recomputes the force if any were removed. When
    /// none are left it exits the loop, restores the base force on the network and the controller,
    /// and clears its handle so the next buff starts a new one.
    /// </summary>
    private IEnumerator JumpBuffCoroutine()
    {
        if (!IsServer) yield break;

        while (true)
        {
            bool changed = false;

            double currentTime = NetworkManager.Singleton.ServerTime.Time;

            lock (jumpBuffLock)
            {
                if (activeJumpBuffs.RemoveAll(b => b.expiry <= currentTime) > 0)
                    changed = true;

                if (activeJumpBuffs.Count == 0)
                    break;
            }

            if (changed)
            {
                lock (jumpBuffLock)
                {
                    UpdateJumpNetworkVariables();
                }
            }

            yield return new WaitForSeconds(0.1f);
        }

        JumpForceNet.Value = baseJumpForce;

        if (arcade != null)
        {
            arcade.jumpForce = baseJumpForce; // <-- force local authoritative value immediately
        }

        IsJumpBuffActive.Value = false;
        jumpBuffCoroutine = null;
    }

    /// <summary>
    /// Runs on every client, but only the owning instance acts. A buff whose expiry is within 0.3 s
    /// of an existing local one is treated as the same buff: its expiry is updated and the
    /// multiplier recomputed instead of adding a duplicate.
    /// </summary>
    [ClientRpc]
    private void NotifyJumpBuffClientRpc(ulong targetClientId, float multiplier, double serverExpiry, bool stackable, ClientRpcParams rpcParams = default)
    {
        if (!IsOwner) return;

        var arcade = GetComponentInChildren<PrototypeArcadeController>();
        if (arcade == null) return;

        bool alreadyExists = arcade.localJumpBuffs.Any(b =>
            Mathf.Abs((float)(b.expiry - serverExpiry)) < 0.3f);

        if (!alreadyExists)
        {
            arcade.StartLocalJumpBuff(multiplier, serverExpiry, stackable);
        }
        else
        {
            var existing = arcade.localJumpBuffs.FirstOrDefault(b =>
                Mathf.Abs((float)(b.expiry - serverExpiry)) < 0.3f);
            if (existing != null) existing.expiry = serverExpiry;
            arcade.RecomputeLocalJumpMultiplier();
        }

        if (arcade.jumpEffect != null && !arcade.jumpEffect.isPlaying)
            arcade.jumpEffect.Play();
    }

    /// <summary>
    /// Speed version of the same owner-only, 0.3 s de-duplicated buff update.
    /// </summary>
    [ClientRpc]
    private void NotifyBuffClientRpc(ulong targetClientId, float multiplier, double expiry, bool stackable, ClientRpcParams rpcParams = default)
    {
        if (!IsOwner) return;

        var arcade = GetComponentInChildren<PrototypeArcadeController>();
        if (arcade == null) return;

        bool alreadyExists = arcade.localSpeedBuffs.Any(b =>
            Mathf.Abs((float)(b.expiry - expiry)) < 0.3f);

        if (!alreadyExists)
        {
            arcade.StartLocalSpeedBuff(multiplier, expiry, stackable);
        }
        else
        {
            var existing = arcade.localSpeedBuffs.FirstOrDefault(b =>
                Mathf.Abs((float)(b.expiry - expiry)) < 0.3f);
            if (existing != null) existing.expiry = expiry;
            arcade.RecomputeLocalSpeedMultiplier();
        }

        if (arcade.speedEffect != null && !arcade.speedEffect.isPlaying)
            arcade.speedEffect.Play();
    }

    /// <summary>
    /// Speed version of the expiry watcher. When it ends it restores both base speeds and clears
    /// the flag.
    /// </summary>
    private IEnumerator SpeedBuffCoroutine()
    {
        if (!IsServer) yield break;

        while (true)
        {
            bool changed = false;

            double currentTime = NetworkManager.Singleton.ServerTime.Time;

            lock (speedBuffLock)
            {
                if (activeSpeedBuffs.RemoveAll(b => b.expiry <= currentTime) > 0)
                    changed = true;

                if (activeSpeedBuffs.Count == 0)
                    break;
            }

            if (changed)
            {
                lock (speedBuffLock)
                {
                    UpdateSpeedNetworkVariables();
                }
            }

            yield return new WaitForSeconds(0.1f);
        }

        WalkSpeedNet.Value = baseWalkSpeed;
        SprintSpeedNet.Value = baseSprintSpeed;

        IsSpeedBuffActive.Value = false;
        speedBuffCoroutine = null;
    }

    /// <summary>
    /// Buffs multiply together: 1.5 and 2 give 3, so a base force of 12 becomes 36. With no buffs
    /// the multiplier is 1 and the flag is false.
    /// </summary>
    private void UpdateJumpNetworkVariables()
    {
        float cumulativeMultiplier = 1f;
        foreach (var b in activeJumpBuffs) cumulativeMultiplier *= b.multiplier;

        JumpForceNet.Value = baseJumpForce * cumulativeMultiplier;

        IsJumpBuffActive.Value = activeJumpBuffs.Count > 0;
    }

    /// <summary>
    /// Same product applied to both walk and sprint speed: base 6 and 12 with a 2 buff become 12
    /// and 24.
    /// </summary>
    private void UpdateSpeedNetworkVariables()
    {
        float cumulativeMultiplier = 1f;
        foreach (var b in activeSpeedBuffs) cumulativeMultiplier *= b.multiplier;

        WalkSpeedNet.Value = baseWalkSpeed * cumulativeMultiplier;
        SprintSpeedNet.Value = baseSprintSpeed * cumulativeMultiplier;

        IsSpeedBuffActive.Value = activeSpeedBuffs.Count > 0;
    }

    /// <summary>
    /// A reference type, so client code that finds a matching buff can move its expiry in place.
    /// </summary>
    private class TimedBuff
    {
        public float multiplier;
        public double expiry;
    }

    /// <summary>
    /// Relays a wall-jump effect request through the server to every process.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void RequestWallJumpFXServerRpc(Vector3 position, Vector3 normal) {              
        PlayWallJumpFXClientRpc(position, normal);
    }

    /// <summary>
    /// Spawns the wall-jump effect facing along the surface normal, with 2 as the last numeric
    /// argument.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    public void PlayWallJumpFXClientRpc(Vector3 position, Vector3 normal)
    {
        if (VFXManager.Instance != null)
        {
            VFXManager.Instance.SpawnEffect(
                "WallJump",
                position,
                Quaternion.LookRotation(normal),
                2f, null);
        }
    }


    [Rpc(SendTo.Everyone)]
    public void PlayLandingFXClientRpc(Vector3 position)
    {
        if (VFXManager.Instance != null)
        {
            VFXManager.Instance.SpawnEffect(
                "LandingDust",
                position,
                Quaternion.identity,
                2f, null);
        }
    }

    /// <summary>
    /// Server-side exit from wall climbing, applied only when the controller is climbing. It also
    /// resets the visual rotation and clears the replicated climb flag.
    /// </summary>
    [ServerRpc]
    public void RequestClimbExitServerRpc()
    {
        if (!IsServer) return;
        var arcade = GetComponentInChildren<PrototypeArcadeController>();
        if (arcade != null && arcade.isWallClimbing)
        {
            arcade.isWallClimbing = false;
            arcade.ResetVisualRotation();
            IsClimbingNet.Value = false;
        }
    }


    /// <summary>
    /// Runs everywhere: "DoubleJumpFX" for double jumps, "JumpFX" otherwise.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    public void PlayJumpFXClientRpc(bool isDouble, Vector3 position)
    {
        if (VFXManager.Instance == null) return;

        string fxName = isDouble ? "DoubleJumpFX" : "JumpFX";

        VFXManager.Instance.SpawnEffect(
            fxName,
            position,
            Quaternion.identity,
            2f, null
        );
    }

    /// <summary>
    /// Faces the effect along the dash direction. A near-zero direction falls back to identity
    /// rotation, because LookRotation needs a non-zero vector.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    public void PlayDashFXClientRpc(Vector3 position, Vector3 direction)
    {
        if (VFXManager.Instance == null) return;

        Quaternion rotation = direction.sqrMagnitude > 0.001f
            ? Quaternion.LookRotation(direction)
            : Quaternion.identity;

        VFXManager.Instance.SpawnEffect(
            "DashFX",
            position,
            rotation,
            2f, null
        );
    }

    [Rpc(SendTo.Server)]
    public void PlayDashFXServerRpc(Vector3 position, Vector3 direction)
    {
        PlayDashFXClientRpc(position, direction);
    }

    /// <summary>
    /// Server-only. Dead players take no damage. HP is clamped down, and either the death path runs
    /// (death count, streak reset, death RPC, respawn timer, kill credit and log) or a hit reaction
    /// is sent.
    /// </summary>
    public void TakeDamage(int damage, ulong attackerId, string weaponName = "Unknown")
    {
        if (!IsServer) return;

        if (HPValue <= 0) return;

        int prevHp = HPValue;
        int maxHp = state?.MaxHP.Value ?? 99999;
        HPValue = Mathf.Clamp(HPValue - damage, 0, maxHp);

        if (HPValue <= 0)
        {
            state.Deaths.Value += 1;
            currentKillStreak = 0;
            TriggerDeathClientRpc();
            respawnCoroutine = StartCoroutine(RespawnRoutine());

            // Kill credit needs the attacker to still be connected with a player object, and a
            // player never gets credit for killing itself.
            if (NetworkManager.Singleton.ConnectedClients.TryGetValue(attackerId, out var attackerClient))
            {
                var attacker = attackerClient.PlayerObject.GetComponent<NetworkPlayerController>();
                if (attacker != null && attacker != this)
                {
                    attacker.RegisterKill();

                    string killerName = ActionLogNetworkRelay.Instance?.FormatNameForLog(attacker.GetDisplayName()) ?? attacker.GetDisplayName();
                    string victimName = ActionLogNetworkRelay.Instance?.FormatNameForLog(this.GetDisplayName()) ?? this.GetDisplayName();

                    ActionLogNetworkRelay.Instance?.LogToAll(
                        $"<color=red>☠ {killerName} killed {victimName} with {weaponName}!</color>",
                        ActionLogNetworkRelay.LogType.Combat
                    );
                }
            }
        }
        else
        {
            // A hit is heavy when it removes more than 20% of max HP: 25 damage against a max of
            // 100 is 0.25, so heavy. The divisor is at least 1 so a zero max cannot divide by
            // zero.
            int hpDivisor = Mathf.Max(1, state.MaxHP.Value);
            float pctLost = (float)(prevHp - HPValue) / hpDivisor;
            bool heavy = pctLost > 0.2f;

            TriggerHitReactionClientRpc(heavy);
        }
    }

    /// <summary>
    /// Runs on every client; only the owner forwards the kill to the player service.
    /// </summary>
    [ClientRpc]
    private void NotifyKillToOwnerClientRpc()
    {
        if (!IsOwner) return;

        FirebasePlayerService.Instance?.IncrementKill();
    }

    /// <summary>
    /// Server-only. Each kill adds 100 score and one to the streak. Streaks of exactly 2, 3, 5 and
    /// 10 are announced, and 3, 5 and 10 add 50, 150 and 500 more, so the tenth kill in a row is
    /// worth 600. Other streak counts give only the base 100.
    /// </summary>
    public void RegisterKill()
    {
        if (!IsServer) return;

        state.Kills.Value++;
        state.Score.Value += 100;
        currentKillStreak++;

        NotifyKillToOwnerClientRpc();

        string killerName = state?.PlayerName.Value.ToString() ?? "Unknown";

        if (currentKillStreak == 2)
        {
            ActionLogNetworkRelay.Instance?.LogToAll($"<color=orange>{killerName} got a Double Kill!</color>", ActionLogNetworkRelay.LogType.Combat);
            AnnounceKillStreakClientRpc("Double Kill!");
        }
        else if (currentKillStreak == 3)
        {
            state.Score.Value += 50;
            ActionLogNetworkRelay.Instance?.LogToAll($"<color=orange>{killerName} got a Multi Kill!</color>", ActionLogNetworkRelay.LogType.Combat);
            AnnounceKillStreakClientRpc("Multi Kill!");
        }
        else if (currentKillStreak == 5)
        {
            state.Score.Value += 150;
            ActionLogNetworkRelay.Instance?.LogToAll($"<color=red>{killerName} is on a PENTA KILL!</color>", ActionLogNetworkRelay.LogType.Combat);
            AnnounceKillStreakClientRpc("Penta Kill!");
        }
        else if (currentKillStreak == 10)
        {
            state.Score.Value += 500;
            ActionLogNetworkRelay.Instance?.LogToAll($"<color=red>{killerName} IS ON A MEGA KILL! 🔥</color>", ActionLogNetworkRelay.LogType.Combat);
            AnnounceKillStreakClientRpc("MEGA KILL!");
        }
    }

    /// <summary>
    /// Only the owner's client shows the streak message on its HUD.
    /// </summary>
    [ClientRpc]
    private void AnnounceKillStreakClientRpc(string message)
    {
        if (!IsOwner) return;

        var hud = FindFirstObjectByType<LocalHudController>();
        if (hud != null)
        {
            string pName = state?.PlayerName.Value.ToString() ?? "Unknown";
            hud.ShowAnnouncement(message, pName);
        }
    }

    /// <summary>
    /// Relays a jump voice through the server to all clients.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void RelayJumpVoiceServerRpc(bool isDouble, Vector3 position)
    {
        BroadcastJumpVoiceClientRpc(isDouble, position);
    }

    [Rpc(SendTo.Server)]
    public void RelayDashVoiceServerRpc(Vector3 position)
    {
        BroadcastDashVoiceClientRpc(position);
    }

    /// <summary>
    /// Other clients play the current weapon's swing sound at the given spot if their local player
    /// is within 20 units. Without a local player the distance is measured from the spot itself,
    /// which is 0.
    /// </summary>
    [ClientRpc]
    public void BroadcastSwingSfxClientRpc(Vector3 position)
    {
        if (IsOwner) return;

        var arcade = this.GetComponentInChildren<PrototypeArcadeController>();
        if (arcade?.currentWeapon?.swingSfx == null) return;

        var localArcade = GetLocalOwner()?.GetComponentInChildren<PrototypeArcadeController>();
        Vector3 listenerPos = localArcade != null
            ? localArcade.transform.position
            : position;
        if (Vector3.Distance(position, listenerPos) > 20f) return;

        AudioClip clip = arcade.currentWeapon.GetSwingSfx();
        if (clip != null)
            AudioPool.Instance?.Play(clip, position);
    }

    /// <summary>
    /// Other clients play the jump or double-jump voice when within 20 units of the local player.
    /// </summary>
    [ClientRpc]
    public void BroadcastJumpVoiceClientRpc(bool isDouble, Vector3 position)
    {
        if (IsOwner) return;

        var localArcade = GetLocalOwner()?.GetComponentInChildren<PrototypeArcadeController>();
        Vector3 refPos = localArcade != null
            ? localArcade.transform.position
            : position;

        float dist = Vector3.Distance(position, refPos);
        if (dist > 20f) return;

        var arcade = this.GetComponentInChildren<PrototypeArcadeController>();
        if (isDouble)
        {
            if (arcade != null)
                arcade.characterAudio?.PlayDoubleJumpVoiceRemote();
        }
        else
        {
            if (arcade != null)
                arcade.characterAudio?.PlayJumpVoiceRemote();
        }
    }

    /// <summary>
    /// Other clients play the dash voice when within 20 units.
    /// </summary>
    [ClientRpc]
    public void BroadcastDashVoiceClientRpc(Vector3 position)
    {
        if (IsOwner) return;

        var localArcade = GetLocalOwner()?.GetComponentInChildren<PrototypeArcadeController>();
        Vector3 refPos = localArcade != null
            ? localArcade.transform.position
            : position;

        float dist = Vector3.Distance(position, refPos);
        if (dist > 20f) return;

        var arcade = this.GetComponentInChildren<PrototypeArcadeController>();
        arcade?.characterAudio?.PlayDashVoice();
    }

    /// <summary>
    /// Other clients play the double-jump voice when within 20 units.
    /// </summary>
    [ClientRpc]
    public void BroadcastDoubleJumpVoiceClientRpc(Vector3 position)
    {
        if (IsOwner) return;

        var localArcade = GetLocalOwner()?.GetComponentInChildren<PrototypeArcadeController>();
        Vector3 refPos = localArcade != null
            ? localArcade.transform.position
            : position;

        float dist = Vector3.Distance(position, refPos);
        if (dist > 20f) return;

        var arcade = this.GetComponentInChildren<PrototypeArcadeController>();
        arcade?.characterAudio?.PlayDoubleJumpVoiceRemote();
    }

    /// <summary>
    /// Other clients play the attack voice, with no distance limit.
    /// </summary>
    [ClientRpc]
    public void BroadcastAttackVoiceClientRpc()
    {
        if (IsOwner) return;

        var arcade = this.GetComponentInChildren<PrototypeArcadeController>();
        arcade?.characterAudio?.PlayAttackVoice();
    }

    /// <summary>
    /// Relays a reload sound through the server to all clients.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void RelayReloadSoundServerRpc(Vector3 position)
    {
        BroadcastReloadSoundClientRpc(position);
    }

    /// <summary>
    /// Other clients play the current weapon's reload sound when within 25 units.
    /// </summary>
    [ClientRpc]
    private void BroadcastReloadSoundClientRpc(Vector3 position)
    {
        if (IsOwner) return;

        var localArcade = GetLocalOwner()?.GetComponentInChildren<PrototypeArcadeController>();
        Vector3 refPos = localArcade != null
            ? localArcade.transform.position
            : position;

        float dist = Vector3.Distance(position, refPos);
        if (dist > 25f) return;

        var arcade = this.GetComponentInChildren<PrototypeArcadeController>();
        if (arcade?.currentWeapon?.reloadSound != null)
            AudioPool.Instance?.Play(arcade.currentWeapon.reloadSound, position);
    }

    /// <summary>
    /// Equips the new selection on every process that receives the change.
    /// </summary>
    private void OnCurrentWeaponIndexChanged(int previous, int current)
    {
        var arcadeRef = GetComponentInChildren<PrototypeArcadeController>();
        if (arcadeRef == null)
            return;

        arcadeRef.EquipWeapon(current);
    }

    /// <summary>
    /// Forwards list changes to the controller, which keeps its own view of owned weapons.
    /// </summary>
    private void OnOwnedWeaponIndicesChanged(NetworkListEvent<int> e)
    {
        var arcadeRef = GetComponentInChildren<PrototypeArcadeController>();
        if (arcadeRef == null)
            return;

        arcadeRef.OnOwnedWeaponIndexChanged(e);
    }

    /// <summary>
    /// Holds the last owner registered in OnNetworkSpawn, so HUD code can find the local player
    /// without searching.
    /// </summary>
    public static class LocalHudBinder
    {
        private static NetworkPlayerController localPlayer;

        public static void RegisterLocalPlayer(NetworkPlayerController player)
        {
            localPlayer = player;
        }

        public static NetworkPlayerController GetPlayer()
        {
            return localPlayer;
        }
    }

    /// <summary>
    /// Server-process callers only. It adds the amount and clamps HP to 0–MaxHP, so a negative
    /// amount lowers HP.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void HealMeServerRpc(int amount, RpcParams rpcParams = default)
    {
        if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
        var ps = GetComponent<PlayerState>();
        if (ps != null)
        {
            ps.HP.Value = Mathf.Clamp(ps.HP.Value + amount, 0, ps.MaxHP.Value);
        }
    }

    /// <summary>
    /// Clears pending jump triggers before firing the boost trigger, so a queued normal jump cannot
    /// play over the boost animation.
    /// </summary>
    [ClientRpc]
    private void TriggerBoostVisualsClientRpc()
    {
        if (arcade != null && arcade.animator != null)
        {
            arcade.animator.ResetTrigger("Jump");
            arcade.animator.ResetTrigger("DoubleJump");
            arcade.animator.SetTrigger("SpecialJumpBoost");
        }
    }
}
