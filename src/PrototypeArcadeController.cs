/*
 * Moves a networked third-person character on a CharacterController under a gravity axis that can
 * point any way. Simulate runs one input snapshot through a fixed order: input copy, gravity axis,
 * timers, ground check, facing, then velocity, actions and the capsule move. Every later stage
 * reads the upAxis, meshFwd and grounded state that earlier stages left. Owner, server copy and
 * copies on other clients share these methods and branch on the NetworkPlayerController's IsOwner
 * and IsServer flags. Weapons are indices into allWeapons with ammo kept per index, and animator
 * parameters, IK weights and effects are pushed from the resulting state every step or frame.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations.Rigging;

/// <summary>
/// The movement code reads cc everywhere without null checks. This attribute makes Unity add a
/// CharacterController alongside this component, so the GetComponent in Awake always finds one.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class PrototypeArcadeController : MonoBehaviour
{
    /// <summary>
    /// Fetched in Awake. Snapshot restores, surface snaps, teleports and the tilted-gravity move
    /// disable it around direct transform.position writes and enable it again afterwards, so it is
    /// briefly off in the middle of those steps.
    /// </summary>
    CharacterController cc;

    /// <summary>
    /// Inspector tuning for ground movement. acceleration and deceleration are Lerp rates per
    /// second: at acceleration 12 and 60 steps per second, each grounded step closes 20% of the gap
    /// to the target velocity.
    /// </summary>
    [Header("Movement Settings")]
    public float characterSmoothTime = 0.08f;
    /// <summary>
    /// walkSpeed, sprintSpeed and jumpForce are copied to base fields in Awake. While
    /// NetworkGameRules.Instance exists they are rebuilt from those bases every movement step, so
    /// runtime writes to these three last only until the next step.
    /// </summary>
    public float walkSpeed = 6f;
    public float sprintSpeed = 12f;
    public float acceleration = 12f;
    public float deceleration = 16f;
    public float jumpForce = 12f;
    /// <summary>
    /// Replaced in every UpdateGravitySource call by the negated magnitude of the rules gravity, or
    /// by -30 when there is no rules object, so this inspector value is only used before the first
    /// gravity update.
    /// </summary>
    public float gravity = -30f;

    /// <summary>
    /// maxJumps counts the ground jump too. With 2 the player gets one jump from the ground or
    /// coyote window plus one air jump, because TryJump keeps incrementing _currentJumpCount until
    /// it equals this.
    /// </summary>
    [Header("Jump Settings")]
    public int maxJumps = 2;

    /// <summary>
    /// Seconds after leaving the ground during which the first jump still works; HandleTimers
    /// refills coyoteTimer to this value on every step that starts grounded.
    /// </summary>
    public float coyoteTime = 0.15f;
    /// <summary>
    /// A press is remembered this long. A press 0.2 s before landing, with no air jumps left, still
    /// jumps on the landing step, because TryJump runs every step while jumpBufferTimer is
    /// positive.
    /// </summary>
    public float jumpBuffer = 0.25f;
    /// <summary>
    /// Lerp rate toward the target velocity in the air. At 0.6 and 60 steps per second each step
    /// closes 1% of the gap, against 20% on the ground.
    /// </summary>
    public float airControl = 0.6f;

    /// <summary>
    /// dashForce sets the whole horizontal velocity when a dash starts. dashDuration is how long
    /// gravity and air steering stay off. dashCooldown counts from the dash start, so with 0.15 and
    /// 0.4 the next dash is possible 0.25 s after one ends.
    /// </summary>
    public float dashForce = 25f;
    public float dashDuration = 0.15f;
    public float dashCooldown = 0.4f;
    /// <summary>
    /// A dash press is remembered this long. A press made near the end of the cooldown therefore
    /// fires as soon as the cooldown ends, provided that happens within 0.15 s.
    /// </summary>
    public float dashBuffer = 0.15f;

    /// <summary>
    /// Turns TryGlide off entirely, which also leaves isGliding false.
    /// </summary>
    public bool canGlide = true;
    /// <summary>
    /// Target vertical speed while gliding. HandleGlide eases verticalVelocity toward it instead of
    /// adding gravity, so a glide settles at this fall speed.
    /// </summary>
    public float glideGravity = -5f;
    /// <summary>
    /// Added along the facing for each second of glide, on top of whatever air steering the
    /// movement step applied.
    /// </summary>
    public float glideForwardBoost = 8f;

    /// <summary>
    /// wallRunSpeed replaces the horizontal speed for the whole wall run; wallCheckDistance is the
    /// length of the two side raycasts in HandleWallRun.
    /// </summary>
    public float wallRunSpeed = 10f;
    public float wallRunGravity = -5f;
    public float wallCheckDistance = 1f;

    public float vaultHeight = 1.2f;
    public float mantleHeight = 2.2f;
    public float parkourCheckDistance = 1f;

    /// <summary>
    /// Base climbing speed along the surface, multiplied by input strength and by the angle boost
    /// of 1 to 2 in HandleWallClimbing.
    /// </summary>
    public float wallClimbSpeed = 12f;

    /// <summary>
    /// Packs the movement state for network sync. yaw is the body yaw and pitch is the camera pitch
    /// from the last input; jumpCount and isGrounded come from the same step's ground and jump
    /// logic.
    /// </summary>
    public PlayerStateSnapshot GetStateSnapshot()
    {
        return new PlayerStateSnapshot
        {
            position = transform.position,
            yaw = yaw,
            pitch = lookInputCameraPitch,
            velocity = velocity,
            verticalVelocity = verticalVelocity,
            isGliding = isGliding,
            isDashing = isDashing,
            isWallRunning = isWallRunning,
            isWallClimbing = isWallClimbing,
            isGrounded = IsGrounded,
            jumpCount = _currentJumpCount
        };
    }

    /// <summary>
    /// Writes a snapshot back. yaw is wrapped into [0, 360), so 370 becomes 10 and -30 becomes 330,
    /// and the root rotation is rebuilt from it. The snapshot's isGrounded and jumpCount are not
    /// read here.
    /// </summary>
    public void ApplyStateSnapshot(PlayerStateSnapshot s)
    {
        // The controller is switched off around the position write so the position is set as
        // given. Its previous enabled state is then restored, so a controller already disabled by
        // TriggerDeath stays off.
        bool wasEnabled = cc.enabled;
        cc.enabled = false;
        transform.position = s.position;
        cc.enabled = wasEnabled;

        yaw = Mathf.Repeat(s.yaw, 360f);
        lookInputCameraPitch = s.pitch;
        velocity = s.velocity;
        verticalVelocity = s.verticalVelocity;
        isGliding = s.isGliding;
        isDashing = s.isDashing;
        isWallRunning = s.isWallRunning;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        isWallClimbing = s.isWallClimbing;
    }

    /// <summary>
    /// Kept as the negation of upAxis by every method here that changes the axis.
    /// </summary>
    Vector3 gravityDirection = Vector3.down;

    /// <summary>
    /// Every ground, wall and movement probe and every velocity projection is measured against this
    /// axis; it is normalised after each rotation step.
    /// </summary>
    public Vector3 upAxis = Vector3.up;   // World-space UP direction

    /// <summary>
    /// gravityAlignSpeed caps how fast upAxis turns toward a new gravity up, in degrees per second.
    /// At 540 and 60 steps per second that is 9 degrees a step, so a 90-degree change takes 10
    /// steps.
    /// </summary>
    [Header("Custom Gravity")]
    public float gravityAlignSpeed = 540f; // degrees/sec when transitioning gravity

    public float gravitySnapAngleThreshold = 15f;

    Vector3 _lastValidUpAxis = Vector3.up; // remembered last reliable gravity-up
    float _gravityLostTimer = 0f;          // how long we've had no gravity source
    Vector3 _customUpAxis = Vector3.up;    // up set by SetCustomGravity (a gravity zone), eased to without a source
    const float GravityLostGrace = 0.15f;  // seconds before mesh and movement start blending

    public float lerpSpeed = 6f;

    public float groundCheckRadius = 0.3f;

    [Header("Rotation Settings")]
    public float activeSteerTime = 0.05f;
    public float autoTurnSteerTime = 0.15f;
    public bool useInstantTurn = true;

    public struct PlayerInputSnapshot : INetworkSerializable
    {
        public Vector2 move;
        public Vector2 look;
        public bool jump, dash, glide, wallJump, steerPlayer, sprint;
        public float cameraYaw, cameraPitch;
        public bool fortniteCamera;
        public bool attack;
        public float deltaTime;
        public float authYaw;
        public Vector3 authMeshFwd;
        public Vector3 authCameraFwd;
        public Vector3 authUpAxis;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref move);
            serializer.SerializeValue(ref look);
            serializer.SerializeValue(ref jump);
            serializer.SerializeValue(ref dash);
            serializer.SerializeValue(ref glide);
            serializer.SerializeValue(ref wallJump);
            serializer.SerializeValue(ref steerPlayer);
            serializer.SerializeValue(ref cameraYaw);
            serializer.SerializeValue(ref cameraPitch);
            serializer.SerializeValue(ref sprint);
            serializer.SerializeValue(ref fortniteCamera);
            serializer.SerializeValue(ref attack);
            serializer.SerializeValue(ref deltaTime);
            serializer.SerializeValue(ref authYaw);
            serializer.SerializeValue(ref authMeshFwd);
            serializer.SerializeValue(ref authCameraFwd);
            serializer.SerializeValue(ref authUpAxis);  // broadcast current gravity axis
        }
    }

    public struct PlayerStateSnapshot : INetworkSerializable
    {
        public Vector3 position;
        public float yaw;
        public float pitch;
        public Vector3 velocity;
        public float verticalVelocity;
        public bool isGliding, isDashing, isWallRunning, isGrounded;
        public int jumpCount;
        public bool isWallClimbing;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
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
        }
    }

    // --- Runtime state ---

    Vector2 moveInput;
    Vector2 lookInput;
    bool fortniteActive;
    bool jumpPressed;
    bool dashPressed;
    bool sprint;
    bool glideHeld;
    bool wallJumpPressed;
    public float yaw;
    bool steerPlayer;
    float lookInputCameraYaw;
    float _yawVel;

    // Timed buffs are tracked individually so each one can expire on its own and the stack stays consistent

    internal readonly List<LocalTimedBuff> localJumpBuffs = new();
    internal readonly List<LocalTimedBuff> localSpeedBuffs = new();

    internal class LocalTimedBuff
    {
        public int id;
        public float multiplier;
        public double expiry;
    }

    // uniquness for IDs:
    private int _nextLocalBuffId = 1;

    public Vector3 velocity;
    public float verticalVelocity;

    float coyoteTimer;
    float jumpBufferTimer;
    float dashBufferTimer;

    bool isDashing;
    float dashTimer;
    float dashCooldownTimer;

    bool isGliding;

    public LayerMask wallMask;
    bool isWallRunning;
    Vector3 wallNormal;

    public bool isWallClimbing;
    public bool isSprinting;
    RaycastHit lastWallHit;

    public Transform characterModel;

    // --- Public accessors ---

    public float CurrentYaw => yaw;
    [HideInInspector]
    public bool isWallClimbingVisual;
    public bool IsGrounded => isGrounded;
    bool isGrounded;

    bool _wasSteerLastFrame = false;
    [HideInInspector]
    public Vector3 meshFwd = Vector3.zero;
    Vector3 _authCameraFwd = Vector3.zero;
    Vector3 _authUpAxis = Vector3.zero;

    public int _currentJumpCount;
    public bool _isDead;

    public GameObject GetCurrentHeldModel()
    {
        return currentHeldModelInstance;
    }
    public bool IsDead => _isDead;
    private LocalHudController _hudCache;
    private LocalHudController hudController
    {
        get
        {
            if (_hudCache == null)
                _hudCache = FindAnyObjectByType<LocalHudController>();
            return _hudCache;
        }
    }


    //======================================================
    //  Gravity check
    //======================================================
    private GravitySpline _cachedSpline;
    private GravitySpline GetSpline()
    {
        if (_cachedSpline == null)
            _cachedSpline = FindAnyObjectByType<GravitySpline>();
        return _cachedSpline;
    }
    public bool CanDoubleJump => !isGrounded && _currentJumpCount < maxJumps;
    private float idleTimer = 0f;
    private int comboStep = 0;
    private float lastAttackTime = 0f;



    [Header("Animation")]
    public Animator animator;

    [Header("Aim Rig")]
    public Transform aimTargetPoint;
    public Rig aimRig;
    public TwoBoneIKConstraint _leftHandIK;
    public MultiAimConstraint _rightHandAim;
    private TwoBoneIKConstraint _rightHandIK;
    private Transform _rightHandTarget;

    [Header("Global Animation Config")]
    public GlobalAnimationConfig globalAnimConfig;

    [HideInInspector]
    public bool isRidingPlatform = false;
    public CharacterAudioPlayer characterAudio;
    float lookInputCameraPitch;

    [SerializeField]
    public Unity.Netcode.Components.NetworkAnimator netAnimator;
    public bool IsAttackPressed => attackPressed;
    private bool didWallJumpThisFrame;
    private float wallClimbLockoutTimer = 0f;
    private float wallClimbExitBuffer = 0f;
    private const float wallClimbExitGrace = 0.12f;

    //======== pitch
    [Header("Testing & Calibration")]
    public Vector2 cameraRotationOffset = Vector2.zero;

    [Header("Pitch Clamp")]
    public float pitchUpLimit = 40f;
    public float pitchDownLimit = 10f;

    [Header("Pitch Offset")]
    public float pitchOffset = 10f;   // Upper body X rotation

    [Header("Yaw Clamp")]
    public float yawLimit = 25f;

    [Header("Pitch Clamp")]
    public float downPitchLimit = 10f;

    public float rangedYawOffset = 15f;

    //=============aiming+ weapon system
    [Header("Spine Override Settings")]
    [SerializeField]
    private Transform spine1, spine2;

    [SerializeField] private Vector3 spine1Offset = new Vector3(0f, 0f, 0f);
    [SerializeField] private Vector3 spine2Offset = new Vector3(0f, 0f, 0f);

    [Header("Animator Layers")]
    [SerializeField] public int meleeLayerIndex = 1;
    [SerializeField] public int rangedLayerIndex = 2;
    [SerializeField] public int emoteLayerIndex = 4;
    [SerializeField] public int reactionLayerIndex = 5;
    [SerializeField] public int deathLayerIndex = 6;

    public float animationSmoothTime = 0.1f;

    [RangeAttribute(0f, 1f)] private bool _wasTrulyFalling = false;
    public float wallClimbLockoutDuration = 0.18f;

    public float comboResetTime = 2f;
    private bool hasReleasedSinceLastAttack = true;

    [Header("Animation Speeds")]
    public float walkAnimBaseSpeed = 1f;
    public float runAnimBaseSpeed = 1f;
    public float climbAnimBaseSpeed = 0.75f;


    [Header("Attack / Effects")]
    [SerializeField] public Transform attackOrigin;        // Set at prefab level!

    [Header("Aim Target")]
    Vector3 targetPos;
    // ==========================
    // AUTO-ATTACK / AIM ASSIST
    // ==========================
    [Header("Auto-Attack")]
    public float autoAttackRange = 12f;
    public float autoAttackFOV = 60f;          // Cone for detection
    bool _autoAttackEnemyDetected;
    CharacterConfig _activeConfig;
    bool isIdleDecided = false;

    public LayerMask autoAttackScanMask;
    public bool _isReloading;
    public LayerMask aimRaycastMask;
    public RectTransform aimTargetOverlay;
    private ThirdPersonFollowCamera tpCam;

    [Header("Weapon Visuals")]
    [SerializeField] Transform leftHandGrip;
    [SerializeField] Transform weaponSocket;
    GameObject currentHeldModelInstance;
    private Vector3 secondaryEffectOffset;



    [Header("Visual")]
    [SerializeField] public LocalVisualSmoother visualSmoother;
    public float meshNormalLocalY;
    public GameObject EffectsAnchor;
    public GameObject WorldUIAnchor;
    Quaternion _meshTargetRotation;
    float baseJumpForce;
    float baseWalkSpeed;
    float baseSprintSpeed;

    //======weapon+ aim ==========
    public NetworkPlayerController npc;

    // --- All weapon types ---
    [Header("All Weapons (Manual Order - Sword at 0)")]
    [SerializeField]
    public List<WeaponConfig> allWeapons = new List<WeaponConfig>();

    private int currentWeaponIndex;
    private float attackCooldownTimer;

    public bool IsInFortniteMode()
    {
        if (tpCam == null && Camera.main != null)
            tpCam = Camera.main.GetComponent<ThirdPersonFollowCamera>();
        return tpCam != null && (tpCam.fortniteCamera || tpCam.publishedSteerMode);
    }

    public WeaponConfig currentWeapon
    {
        get
        {
            if (currentWeaponIndex < 0 || currentWeaponIndex >= allWeapons.Count) return null;
            return allWeapons[currentWeaponIndex];
        }
    }

    // --- Owned weapons ---
    public List<int> ownedWeaponIndices = new List<int>();          // Which weapon indices player has earned/unlocked
    private Dictionary<int, int> _ammoByWeapon = new Dictionary<int, int>();

    [Header("Runtime Modifiers")]
    public float jumpMultiplier = 1f;
    public float speedMultiplier = 1f;

    public void EquipWeapon(int index)
    {
        if (index < 0 || index >= allWeapons.Count) return;
        if (npc != null && npc.IsOwner)
        {
            if (!ownedWeaponIndices.Contains(index)) return;
        }

        currentWeaponIndex = index;
        WeaponConfig weapon = allWeapons[index];

        // 1. DESTROY CLEAN
        if (currentHeldModelInstance != null)
        {
            // CLEAR TRAIL before destroying so no orphan ribbon streaks remain
            var oldTrail = currentHeldModelInstance.GetComponentInChildren<SimpleTrail>();
            if (oldTrail != null) oldTrail.Clear();
            Destroy(currentHeldModelInstance);
            currentHeldModelInstance = null;
            attackOrigin = null;
        }

        // 2. RE-STAMP server stat the instant the new weapon is selected, not 1 frame later
        if (npc != null && npc.IsServer)
            npc.RefreshDamageStat();

        if (weapon == null || weapon.heldModelPrefab == null || weaponSocket == null)
        {
            return;
        }

        // 3. CREATE NEW
        currentHeldModelInstance = Instantiate(weapon.heldModelPrefab, weaponSocket);
        currentHeldModelInstance.transform.localPosition = Vector3.zero;
        currentHeldModelInstance.transform.localRotation = Quaternion.identity;

        LocalHudController hud = hudController;
        if (hud != null && weapon != null && weapon.crosshairSprite != null)
            hud.UpdateCrosshair(weapon.crosshairSprite, weapon.crosshairScale);

        if (npc != null && npc.IsOwner && weapon.equipSound != null)
        {
            AudioPool.Instance?.Play(weapon.equipSound, transform.position, 0.8f);
        }

        // Grab muzzle position
        attackOrigin = currentHeldModelInstance.transform.Find("Graphic/AttackOrigin")
               ?? currentHeldModelInstance.transform.Find("AttackOrigin");

        // Tell Animator the new WeaponType 
        if (animator != null)
        {
            animator.SetInteger("WeaponType", weapon.weaponAnimType);

            // Snap target to forward when weapon equips (gun/bow) so no default upward aim
            // Runs outside UpdateAimRig so it can override the initial Vector3.zero target
            if (weapon.weaponAnimType >= 2 && characterModel != null)
            {
                targetPos = characterModel.position + characterModel.forward * 10f;
            }
        }
        //  Also sync onto the NetworkAnimator's internal reference so remote clients
        //  (and the server copy) don't rely on a stale animator reference post-swap.
        if (netAnimator != null)
            netAnimator.Animator.SetInteger("WeaponType", weapon.weaponAnimType);

        LocalHudController _hud = hudController;
        if (_hud != null)
        {
            _hud.SetupReloadButton(this, weapon.hasAmmo);
            int curAmmo = weapon.hasAmmo && _ammoByWeapon.TryGetValue(index, out int a) ? a : 0;
            _hud.UpdateAmmoUI(curAmmo, weapon.maxAmmo, weapon.hasAmmo);
        }
    }

    public void NextWeapon()
    {
        if (ownedWeaponIndices.Count <= 1) return;
        int currentOwnedIdx = ownedWeaponIndices.IndexOf(currentWeaponIndex);
        int newOwnedIdx = (currentOwnedIdx + 1) % ownedWeaponIndices.Count;
        int newIndex = ownedWeaponIndices[newOwnedIdx];               // actual weapon index

        EquipWeapon(newIndex);

        if (npc != null && npc.IsOwner)
            npc.CurrentWeaponIndex.Value = newIndex;
    }

    public void TryHealTarget()
    {
        if (npc == null || !npc.IsOwner) return;
        PlayerCombat combat = npc.GetComponent<PlayerCombat>();
        if (combat == null) return;

        // Origin + direction matching how attacks work (overlay aim or camera forward)
        Vector3 origin = attackOrigin != null
            ? attackOrigin.position
            : transform.position + upAxis * 1.5f;

        Vector3 dir;
        if (aimTargetOverlay != null && Camera.main != null)
        {
            Vector2 aimScreenPos = aimTargetOverlay.position;
            dir = Camera.main.ScreenPointToRay(aimScreenPos).direction.normalized;
        }
        else if (Camera.main != null)
            dir = Camera.main.transform.forward;
        else
            dir = transform.forward;

        float range = 20f;
        combat.RequestHeal(origin, dir, range, 10);
    }



    public void ForceJumpImmediate()
    {
        verticalVelocity = jumpForce;
    }

    public void SetAimOverlayTarget(RectTransform overlay)
    {
        aimTargetOverlay = overlay;
    }
    // --- UNITY LIFECYCLE ---

    void Awake()
    {
        npc = GetComponentInParent<NetworkPlayerController>();
        cc = GetComponent<CharacterController>();
        baseJumpForce = jumpForce;
        baseWalkSpeed = walkSpeed;
        baseSprintSpeed = sprintSpeed;
        // Scene-level characters don't go through character selection.
        // Tag them here synchronously so visual sync code can identify the mesh
        // that is already under the visual root.
        moveMask = groundMask & ~LayerMask.GetMask("Player", "PlayerCombat");
        if (visualSmoother?.visualRoot != null)
        {
            var tag = visualSmoother.visualRoot.gameObject.GetComponent<CharacterIdentityTag>();
            if (tag == null) tag = visualSmoother.visualRoot.gameObject.AddComponent<CharacterIdentityTag>();
            tag.characterId = "character_0";
        }
    }

    // --- INPUT ---

    void Start()
    {
        // Auto-equip first weapon (e.g. Sword at index 0)
        if (allWeapons.Count == 0 || allWeapons[0] == null) return;

        // Start with only the first weapon owned
        ownedWeaponIndices.Clear();
        ownedWeaponIndices.Add(0);

        EquipWeapon(0);

        AutoSetupVisualMesh();
    }

    public void SetYaw(float newYaw)
    {
        yaw = Mathf.Repeat(newYaw + 360f, 360f);
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }


    public void ApplyInputSnapshot(PlayerInputSnapshot snap)
    {
        if (_isDead)
        {

            moveInput = Vector2.zero;
            jumpPressed = false;
            dashPressed = false;
            glideHeld = false;        // kill glide too
            wallJumpPressed = false;
            sprint = false;
            isSprinting = false;
            attackPressed = false;
            lookInputCameraYaw = snap.cameraYaw;
            lookInputCameraPitch = snap.cameraPitch;

            return;
        }

        moveInput = snap.move;
        lookInput = snap.look;
        jumpPressed = snap.jump;
        dashPressed = snap.dash;
        glideHeld = snap.glide;
        wallJumpPressed = snap.wallJump;
        steerPlayer = snap.steerPlayer;
        sprint = snap.sprint;
        lookInputCameraYaw = snap.cameraYaw;
        lookInputCameraPitch = snap.cameraPitch;
        fortniteActive = snap.fortniteCamera;
        attackPressed = snap.attack;
        isSprinting = sprint || dashPressed;
        _authCameraFwd = snap.authCameraFwd;

        // Store gravity axis the client sent, used by remote server copies
        _authUpAxis = snap.authUpAxis;

        // Server's remote copy of this character mirrors exactly what the owner sees
        if (npc != null && npc.IsServer && !npc.IsOwner)
        {
            yaw = snap.authYaw;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }

    public void Simulate(PlayerInputSnapshot input, float deltaTime, bool skipRotationCalculation = false, bool applyRotationToTransform = true)
    {
        ApplyInputSnapshot(input);
        float simDt = (input.deltaTime > 0f) ? input.deltaTime : deltaTime;
        UpdateGravitySource(simDt);

        // Remote server copy uses the owner's gravity axis directly, so it does not
        // drift back to a stale axis when its own gravity probe disagrees with the owner.
        // Apply the owner's axis verbatim, no lerp delay.
        if (npc != null && npc.IsServer && !npc.IsOwner && _authUpAxis.sqrMagnitude > 0.001f)
        {
            upAxis = _authUpAxis.normalized;
            gravityDirection = -upAxis;
        }

        HandleTimers(simDt);
        CheckGround(simDt);

        if (!skipRotationCalculation)
            UpdateRotationLogic(simDt);

        HandleVelocityAndMovement(simDt, applyRotationToTransform);
    }
    public Transform groundCheckOrigin;

    // --- GROUND CHECK ---
    public bool useSphereGroundCheck = false;
    public LayerMask groundMask;
    LayerMask moveMask; // physics mask used for movement casts and snap traces
    float _groundedGraceTimer;
    const float GroundedGrace = 0.12f;



    public void UpdateGravitySource(float dt = -1f)
    {
        if (dt <= 0f) dt = Time.deltaTime;
        // Fallback if dt is still 0 (e.g. very first frame)
        if (dt <= 0f) dt = 1f / 60f;

        CustomGravity.playerIsSprinting = sprint;

        Vector3 gravity = CustomGravity.GetGravity(transform.position, out Vector3 gravityUp);
        float gravityMag = NetworkGameRules.Instance != null
           ? Mathf.Abs(NetworkGameRules.Instance.Gravity.Value)
           : 30f;

        if (gravity.sqrMagnitude > 0.001f)
        {
            float angleToTarget = Vector3.Angle(upAxis, gravityUp);

            if (angleToTarget < 5f)
            {
                upAxis = gravityUp;
            }
            else
            {
                upAxis = Vector3.RotateTowards(
                    upAxis,
                    gravityUp,
                    gravityAlignSpeed * Mathf.Deg2Rad * dt,
                    0f).normalized;
            }

            gravityDirection = -upAxis;

            // Reset the missing-gravity timer, we have a valid source
            this.gravity = -gravityMag;

            _lastValidUpAxis = gravityUp;
            _gravityLostTimer = 0f;
        }
        else
        {
            // No gravity source found (e.g. mid-air between platform transitions):
            // hold the last valid axis briefly, then ease back to the custom up (world up
            // unless a gravity zone set another).
            _gravityLostTimer += dt;

            float rotSpeed = gravityAlignSpeed * dt;

            Vector3 target = _gravityLostTimer < GravityLostGrace
                ? _lastValidUpAxis   // brief hold: keep last axis so mesh stays stable
                : _customUpAxis;

            upAxis = Vector3.RotateTowards(upAxis, target,
                rotSpeed * Mathf.Deg2Rad, 0f).normalized;

            gravityDirection = -upAxis;
            this.gravity = -gravityMag;
        }
    }
    public void UpdateRotationLogic(float deltaTime)
    {
        Vector3 inputDir = new Vector3(moveInput.x, 0f, moveInput.y);
        bool hasInput = inputDir.sqrMagnitude > 0.0001f;

        // Only the auto-steer override (combat/jump-into-camera-forward) keeps this
        // true across frames. Everything else leaves it false so the next frame's
        // transition-detection re-snap fires for whichever mode is now active.
        bool autoSteerActive = npc != null && npc.IsAutoSteerPending();

        bool isRangedWeapon = currentWeapon != null && currentWeapon.weaponAnimType >= 2;

        // Snap yaw ONLY on the frame steer mode transitions off -> on.

        bool _steerTransitionedOnThisFrame = steerPlayer && !_wasSteerLastFrame;
        bool _fortniteJustAttacked = attackPressed && IsInFortniteMode()
                                     && npc != null && npc.IsOwner;
        if (_steerTransitionedOnThisFrame || _fortniteJustAttacked)
        {
            // Melee/unarmed: snap yaw straight to the camera.
            // Ranged weapons ease toward it instead.
            if (!isRangedWeapon)
            {
                yaw = lookInputCameraYaw;
                _yawVel = 0f;
            }
            else
            {
                yaw = Mathf.SmoothDampAngle(yaw, lookInputCameraYaw, ref _yawVel, 0.08f);
            }
        }
        _wasSteerLastFrame = steerPlayer;

        if ((npc != null && npc.IsOwner && (steerPlayer || (attackPressed && IsInFortniteMode()) || (fortniteActive && hasInput))) ||
            autoSteerActive)
        {
            // Steer/aim mode rules

            // Target yaw: always camera forward, never add strafe component.
            // Strafing (A/D) is handled by strafeSpeed in animations, so yaw stays pure cam forward.

            float yawTarget = lookInputCameraYaw;   // Pure camera forward
            float resolveTime = autoSteerActive ? 0.08f : activeSteerTime;
            bool snap = useInstantTurn && !autoSteerActive && !hasInput;  // don't snap when player is strafing

            // Ranged weapon firing in camera-locked mode: face the aim target.
            if (isRangedWeapon && IsInFortniteMode() && attackPressed && !autoSteerActive)
            {
                Vector3 flatTarget = Vector3.ProjectOnPlane(targetPos - transform.position, upAxis);
                if (flatTarget.sqrMagnitude > 0.01f)
                {
                    yawTarget = Mathf.Atan2(flatTarget.x, flatTarget.z) * Mathf.Rad2Deg + rangedYawOffset;
                    resolveTime = 0.12f;
                    snap = false;
                }
            }

            if (snap || (!isRangedWeapon && useInstantTurn && !autoSteerActive))
            {
                yaw = yawTarget;
                _yawVel = 0f;
            }
            else
            {
                // SmoothDamp for natural ease-in/ease-out: accelerates away from start, decelerates near target, no overshoot

                float resolvedTime = (isRangedWeapon && !attackPressed && hasInput) ? 0.08f : resolveTime;
                yaw = Mathf.SmoothDampAngle(yaw, yawTarget, ref _yawVel, resolvedTime);
            }

            // Mesh is camera-locked: the owner takes its facing from the follow camera.
            if (npc != null && npc.IsOwner)
            {
                var _tpcSteer = Camera.main?.GetComponent<ThirdPersonFollowCamera>();
                if (_tpcSteer != null)
                {
                    Vector3 camFwdSteer = _tpcSteer.CameraForwardFlat;
                    if (camFwdSteer.sqrMagnitude > 0.001f)
                        meshFwd = camFwdSteer;
                }
            }

            // --- Left/right body twist for ranged weapons ---
            // Apply AFTER mesh assignment so it's never overwritten by the camera direction

            if (isRangedWeapon && IsInFortniteMode())
            {
                float offset = attackPressed ? rangedYawOffset : rangedYawOffset * 0.5f;
                Quaternion twist = Quaternion.AngleAxis(offset, upAxis);
                meshFwd = twist * meshFwd;
            }
        }
        // Auto-turn: only on REAL left/right input (|moveInput.x|>0.01), NOT pure-forward.
        else if (hasInput && Mathf.Abs(moveInput.x) > 0.01f)
        {
            float keyboardTurnRateDeg = 180f;

            // Fallback: if meshFwd is zero (e.g. after landing with no gravity source),
            // derive forward from the model's actual forward direction so movement
            // isn't lost during the gravity gap.
            if (meshFwd.sqrMagnitude < 0.01f && characterModel != null)
                meshFwd = Vector3.ProjectOnPlane(characterModel.forward, upAxis).normalized;
            if (meshFwd.sqrMagnitude < 0.01f)
                meshFwd = Vector3.ProjectOnPlane(transform.forward, upAxis).normalized;

            Quaternion turn = Quaternion.AngleAxis(moveInput.x * keyboardTurnRateDeg * deltaTime, upAxis);
            meshFwd = turn * meshFwd;
            meshFwd = Vector3.ProjectOnPlane(meshFwd, upAxis).normalized;


            // Keep body yaw tracking meshFwd
            yaw += moveInput.x * keyboardTurnRateDeg * deltaTime;
        }
    }

    // Returns the ground surface's forward+right basis (camera-forward
    // projected onto the tangent plane, falling back through character-forward and world-forward).
    // Used to decompose world velocity into forward/strafe axes for animation parameters.
    void GetSurfaceBasis(out Vector3 surfaceFwd, out Vector3 surfaceRight)
    {
        Vector3 fwdRaw = Vector3.zero;

        if ((IsInFortniteMode() || (npc != null && npc.IsOwner && steerPlayer)) && npc != null && npc.IsOwner)
        {
            var tpc = Camera.main?.GetComponent<ThirdPersonFollowCamera>();
            if (tpc != null) fwdRaw = tpc.CameraForwardFlat;
        }
        if (fwdRaw.sqrMagnitude < 0.01f && characterModel != null)
            fwdRaw = Vector3.ProjectOnPlane(characterModel.forward, upAxis);
        if (fwdRaw.sqrMagnitude < 0.01f && characterModel != null)
            fwdRaw = Vector3.Cross(characterModel.right, upAxis);
        if (fwdRaw.sqrMagnitude < 0.01f)
        {
            fwdRaw = Vector3.ProjectOnPlane(Vector3.up, upAxis);
            if (fwdRaw.sqrMagnitude < 0.01f)
                fwdRaw = Vector3.ProjectOnPlane(Vector3.forward, upAxis);
        }

        surfaceFwd = fwdRaw.normalized;
        surfaceRight = Vector3.Cross(upAxis, surfaceFwd).normalized;
    }

    void HandleVelocityAndMovement(float deltaTime, bool applyRotationToTransform)
    {
        if (NetworkGameRules.Instance != null)
        {
            float moveMult = NetworkGameRules.Instance.MovementSpeedMulti.Value;

            // jumpForce == 0 during map setup means the player is suspended - don't
            // let the multiplier overwrite that.
            float jumpMult = Mathf.Max(1f, NetworkGameRules.Instance.JumpForceMulti.Value);

            if (npc != null && npc.IsOwner)
            {
                walkSpeed = baseWalkSpeed * moveMult * speedMultiplier;
                sprintSpeed = baseSprintSpeed * moveMult * speedMultiplier;
                jumpForce = baseJumpForce * jumpMult * jumpMultiplier;
            }
            else if (npc != null)
            {
                // Remote player: use their synced server values so
                // animations and physics match what they're actually doing
                walkSpeed = npc.WalkSpeedNet.Value * moveMult;
                sprintSpeed = npc.SprintSpeedNet.Value * moveMult;
                jumpForce = npc.JumpForceNet.Value * jumpMult;
            }
            else
            {
                // Fallback (bots, etc.)
                walkSpeed = baseWalkSpeed * moveMult;
                sprintSpeed = baseSprintSpeed * moveMult;
                jumpForce = baseJumpForce * jumpMult;
            }
        }
        // Relax slopeLimit/stepOffset while gravity is strongly tilted from world up.
        // Skipped during wall climb, which manages these values itself.
        if (!isWallClimbing)
        {
            bool gravityTilted = Vector3.Angle(upAxis, Vector3.up) > 45f;
            cc.slopeLimit = gravityTilted ? 90f : 75f;
            cc.stepOffset = gravityTilted ? 0f : 0.3f;
        }

        Vector3 inputDir = new Vector3(moveInput.x, 0, moveInput.y);
        bool hasInput = inputDir.sqrMagnitude > 0.0001f;
        Vector3 moveDir;
        bool autoSteerActive = npc != null && npc.IsAutoSteerPending();
        if (steerPlayer || (fortniteActive && hasInput) || autoSteerActive)
        {
            Vector3 camFwd;
            var _tpc = Camera.main?.GetComponent<ThirdPersonFollowCamera>();

            if (_tpc != null && npc != null && npc.IsOwner)
            {
                // Client: CameraForwardFlat is always camera-locked.
                camFwd = _tpc.CameraForwardFlat;
            }
            else if (_authCameraFwd.sqrMagnitude > 0.01f)
            {
                camFwd = _authCameraFwd;
            }
            else
            {
                // Fallback: derive forward from the synced camera yaw.
                Vector3 camForward = Quaternion.Euler(0, lookInputCameraYaw, 0) * Vector3.forward;
                Vector3 camRight = Quaternion.Euler(0, lookInputCameraYaw, 0) * Vector3.right;
                camFwd = Vector3.ProjectOnPlane(camForward, upAxis);
                if (camFwd.sqrMagnitude < 0.001f) camFwd = Vector3.Cross(camRight, upAxis);
                if (camFwd.sqrMagnitude < 0.001f) camFwd = Vector3.ProjectOnPlane(meshFwd, upAxis);
                camFwd = camFwd.sqrMagnitude > 0.001f ? camFwd.normalized : Vector3.forward;
            }

            // (W moves toward camera forward, D/A strafes toward camera right).
            Vector3 forwardAxis = Vector3.ProjectOnPlane(camFwd, upAxis);
            if (forwardAxis.sqrMagnitude < 0.001f)
                forwardAxis = Vector3.ProjectOnPlane(transform.forward, upAxis);
            if (forwardAxis.sqrMagnitude < 0.001f)
            {
                // Camera forward is parallel to upAxis (e.g., exact top-down on flat ground).
                // Use whichever world axis survives projection best.
                Vector3 fromWorldZ = Vector3.ProjectOnPlane(Vector3.forward, upAxis);
                Vector3 fromWorldX = Vector3.ProjectOnPlane(Vector3.right, upAxis);
                forwardAxis = fromWorldZ.sqrMagnitude >= fromWorldX.sqrMagnitude ? fromWorldZ : fromWorldX;
            }
            if (forwardAxis.sqrMagnitude < 0.001f)
            {
                // Last-resort: gravity axis is parallel to every world cardinal (won't
                // happen on a real spherical planet at playable distances, but stay safe)
                forwardAxis = Vector3.Cross(upAxis, Mathf.Abs(Vector3.Dot(upAxis, Vector3.right)) < 0.99f ? Vector3.right : Vector3.forward);
            }
            forwardAxis = forwardAxis.normalized;

            Vector3 rightAxis = Vector3.Cross(upAxis, forwardAxis).normalized;

            // moveInput.y drives forward/back, moveInput.x strafes right/left.
            inputDir = forwardAxis * moveInput.y + rightAxis * moveInput.x;
            moveDir = inputDir.normalized;
        }
        else
        {
            // Not camera-steering: derive forward purely from the mesh's
            // actual facing (it rotates independently via keyboard twist and velocity).
            // This guarantees velocity axis = visual axis, with no camera-derived component.
            if (meshFwd.sqrMagnitude < 0.01f)
            {
                // Fallback ONLY when mesh has no forward yet (first frame)
                if (characterModel != null)
                    meshFwd = Vector3.ProjectOnPlane(characterModel.forward, upAxis);
                else
                    meshFwd = Vector3.ProjectOnPlane(transform.forward, upAxis);
            }
            meshFwd = meshFwd.sqrMagnitude > 0.001f ? meshFwd.normalized : Vector3.forward;

            // Pure forward/back W/S moves along mesh facing.  A/D pivots only.
            inputDir = meshFwd * moveInput.y;

            moveDir = inputDir;
        }
        if (moveDir.sqrMagnitude > 0.001f)
            moveDir = Vector3.ProjectOnPlane(moveDir, upAxis).normalized;

        // Target speed: normal walk/sprint; backward (moveInput.y < 0)
        // gets reduced so it stays easy to control.
        float targetSpeed = walkSpeed;
        if (sprint || dashPressed)
        {
            targetSpeed = sprintSpeed;
        }
        else if (moveInput.y < -0.1f)
        {
            // Scale down backward speed: pure back = 50%, more strafe = closer to full speed
            float inputMag = moveInput.magnitude;
            float backwardFrac = Mathf.Abs(moveInput.y) / inputMag;  // 1.0 for pure back, 0.0 for pure strafe
            float backwardSpeedMult = Mathf.Lerp(1f, 0.5f, backwardFrac);  // 100% -> 50% speed

            targetSpeed = walkSpeed * backwardSpeedMult;
        }

        if (!isWallClimbing)
        {
            if (wallClimbLockoutTimer > 0f)
            {
                // Dampen momentum after wall-climb exit
                velocity = Vector3.Lerp(velocity, Vector3.zero, 0.5f * deltaTime);
            }
            else if (!hasInput)
            {
                if (isGrounded)
                    velocity = Vector3.Lerp(velocity, Vector3.zero, deceleration * deltaTime);
            }
            else if (isGrounded)
            {
                velocity = Vector3.Lerp(velocity, moveDir * targetSpeed, acceleration * deltaTime);
            }
            else if (!isDashing && !isWallRunning)
            {
                velocity = Vector3.Lerp(velocity, moveDir * targetSpeed, airControl * deltaTime);
            }
        }

        // Clean velocity to the horizontal plane
        if (!isWallClimbing)
            velocity = Vector3.ProjectOnPlane(velocity, upAxis);

        // Near-inverted gravity: clamp to horizontal plane again
        if (!isWallClimbing && Vector3.Angle(upAxis, Vector3.up) > 170f)
        {
            velocity = Vector3.ProjectOnPlane(velocity, upAxis);
        }
        else if (!isWallClimbing)
        {
            velocity = Vector3.ProjectOnPlane(velocity, upAxis);
        }

        // Buffer jump input
        if (jumpPressed)
        {
            jumpBufferTimer = jumpBuffer;
        }

        // Always buffer dash input for smooth chaining
        if (dashPressed) dashBufferTimer = dashBuffer;
        HandleWallClimbing(deltaTime);

        // if wall jumped this frame skip the gravity-aware move, prevent automatic snap-back to surface
        if (didWallJumpThisFrame)
        {
            didWallJumpThisFrame = false;
            // Still apply velocity from wall jump - don't zero it
            cc.Move((velocity + upAxis * verticalVelocity) * deltaTime);
            UpdateAnimations(deltaTime);
            return;
        }

        if (!isWallClimbing)
        {
            ApplyGravity(deltaTime);
            TryJump();
        }

        // Dash immediately if we're in the buffer window. Camera doesn't affect dash direction.
        TryDash(velocity.normalized);

        TryGlide();
        TryAttack(deltaTime);
        HandleDash(deltaTime);
        HandleGlide(deltaTime);
        if (!isWallClimbing)
        {
            HandleWallRun(deltaTime);
        }

        // Rotate the visual mesh toward meshFwd.

        if (!isWallClimbing && characterModel != null)
        {
            // Client (owner): recompute meshFwd from camera while steering so the
            // camera-locked invariant holds. On remote copies (server/other clients), meshFwd
            // is already set from input snapshot or from parent updates.
            ThirdPersonFollowCamera _tpcMesh = (npc != null && npc.IsOwner)
                ? Camera.main?.GetComponent<ThirdPersonFollowCamera>()
                : null;

            bool _camLocked = fortniteActive && hasInput;
            bool _shouldOverrideMesh = steerPlayer || autoSteerActive;

            if (_tpcMesh != null && (_camLocked || _shouldOverrideMesh))
            {
                Vector3 camFwd = _tpcMesh.CameraForwardFlat;
                if (camFwd.sqrMagnitude > 0.001f)
                    meshFwd = camFwd;
            }
            else
            {
                if (meshFwd.sqrMagnitude < 0.01f)
                {
                    Vector3 bodyForward = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
                    Vector3 bodyRight = Quaternion.Euler(0, yaw, 0) * Vector3.right;
                    meshFwd = Vector3.ProjectOnPlane(bodyForward, upAxis);
                    if (meshFwd.sqrMagnitude < 0.001f)
                        meshFwd = Vector3.Cross(bodyRight, upAxis);
                }
                meshFwd = meshFwd.sqrMagnitude > 0.001f ? meshFwd.normalized : Vector3.forward;
            }

            Quaternion lookRot = Quaternion.LookRotation(meshFwd, upAxis);

            if (Vector3.Cross(meshFwd, upAxis).sqrMagnitude > 0.001f)
            {
                float turnT = characterSmoothTime > 0f
                    ? Time.deltaTime / characterSmoothTime
                    : 1f;
                characterModel.rotation = Quaternion.Slerp(
                    characterModel.rotation, lookRot, Mathf.Clamp01(turnT));
            }
        }

        if (applyRotationToTransform)
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);


        // Tangent-plane movement + vertical gravity.
        // Split velocity into components perpendicular to and parallel to upAxis.
        // HorizPart slides along surfaces it hits; VertPart (gravity on upAxis)
        // is a separate move.
        GravityAwareMove((velocity + upAxis * verticalVelocity) * deltaTime);

        // --- Gravity-surface snap: keep the player ON the walkable surface ---
        if (!isRidingPlatform && !isWallClimbing && !isGrounded && verticalVelocity <= 0f)
        {
            Vector3 origin = transform.position + upAxis * 0.2f;
            // Widen the snap query to at least one full capsule half-height even on steep surfaces.
            float slopeRad = Vector3.Angle(upAxis, Vector3.up) * Mathf.Deg2Rad;
            float projectedHalfH = Mathf.Lerp(cc.height * 0.5f, cc.radius, Mathf.Abs(Mathf.Sin(slopeRad)));
            float snapRange = projectedHalfH + cc.skinWidth + 0.2f - cc.radius * 0.9f;
            RaycastHit surfHit;
            if (Physics.SphereCast(origin, cc.radius * 0.9f, -upAxis, out surfHit, snapRange + 0.4f, moveMask, QueryTriggerInteraction.Ignore))
            {
                float dist = snapRange - surfHit.distance;
                if (dist < 0f)
                {
                    // Hard landing: camera shake, landing FX and fall voice
                    if (verticalVelocity < -18f && npc != null && npc.IsOwner)
                    {
                        var landCam = Camera.main?.GetComponent<ThirdPersonFollowCamera>();
                        if (landCam != null)
                            landCam.DoShake(Mathf.Abs(verticalVelocity) * 0.015f);
                        npc.PlayLandingFXClientRpc(transform.position);
                        characterAudio?.PlayFallVoice();
                    }

                    cc.enabled = false;
                    transform.position += upAxis * dist;
                    cc.enabled = true;
                    verticalVelocity = -2f;
                    isGrounded = true;
                    _currentJumpCount = 0;
                    if (npc != null && npc.IsServer && !npc.IsOwner)
                        npc.AbsorbSnapIntoRenderPositions();

                }
            }
        }

        // --- Gravity-surface grounding: extended downward probe for landing on gravity surfaces ---
        // Only activates when the player is falling.
        if (!isRidingPlatform && !isWallClimbing && !isGrounded && verticalVelocity < -2f)
        {
            float entryRange = cc.radius + cc.skinWidth + 0.5f;
            RaycastHit approachHit;
            Vector3 probeOrigin = transform.position + upAxis * 0.1f;
            if (Physics.SphereCast(probeOrigin, cc.radius * 0.9f, -upAxis, out approachHit, entryRange, moveMask, QueryTriggerInteraction.Ignore))
            {
                // Only consider grounded once the surface is genuinely close.
                float groundedThreshold = entryRange * 0.8f;
                if (approachHit.distance < groundedThreshold)
                {
                    isGrounded = true;
                    verticalVelocity = -2f;
                }
            }
        }

        // --- Out-of-bounds safety: relocate a player that fell too far ---
        if (Vector3.Dot(transform.position, -upAxis) > 3000f)
        {
            // Teleport
            Vector3 tpPos = SpawnPointManager.Instance != null
                ? SpawnPointManager.Instance.GetSpawnPosition()
                : upAxis * 2.0f;
            TeleportTo(tpPos);

            // Falling out of the world kills the player
            if (npc != null && npc.IsServer)
            {
                npc.TakeDamage(npc.HPValue, npc.OwnerClientId, "Unknown");
            }
        }

        if (npc != null && npc.IsOwner)
        {
            // detect falling with no physics grounding and no wall/slide active.
            // Use dot product of velocity onto UP axis so this works the same on any planet orientation.
            float dotUp = Vector3.Dot(velocity + upAxis * verticalVelocity, upAxis);
            bool shouldBeFalling = !isGrounded && !isWallClimbing && !isWallRunning && !isDashing && dotUp < -4f;

            // Edge-triggered, not state-triggered: only fire on the actual transition
            // so the wind loop matches real fall/land state changes.
            if (shouldBeFalling && !_wasTrulyFalling)
                characterAudio?.StartWindLoop();
            else if (!shouldBeFalling && _wasTrulyFalling)
                characterAudio?.StopWindLoop();

            _wasTrulyFalling = shouldBeFalling;
        }

        UpdateAnimations(deltaTime);
    }

    void GravityAwareMove(Vector3 motion)
    {
        // Fast path for the common flat case, gravity's pointing straight down
        if (Vector3.Angle(upAxis, Vector3.up) <= 10f && upAxis.y > 0.98f)
        {
            cc.Move(motion);
            return;
        }

        // ----------------------------------------------------------------
        // Decompose motion into components parallel and perpendicular to gravity
        // ----------------------------------------------------------------
        Vector3 vertPart = Vector3.Project(motion, upAxis);
        Vector3 horizPart = motion - vertPart;

        float topOffset = Mathf.Max(0f, cc.height * 0.5f - cc.radius);
        Vector3 topOffsetVec = upAxis * topOffset;
        Vector3 totalApplied = Vector3.zero;

        // ----------------------------------------------------------------
        // Horizontal pass: wall-normal alignment (surface tangent slide)
        // ----------------------------------------------------------------
        if (horizPart.sqrMagnitude > 0.0001f)
        {
            Vector3 dir = horizPart.normalized;
            float remainingDist = horizPart.magnitude;
            Vector3 castCenter = transform.position + topOffsetVec;
            Vector3 castBottom = transform.position - topOffsetVec;

            if (Physics.CapsuleCast(castCenter, castBottom, cc.radius * 0.9f, dir,
                out RaycastHit hit, remainingDist + cc.skinWidth, moveMask, QueryTriggerInteraction.Ignore))
            {
                // Trim the step to the wall, leaving a skin-width gap
                float travelStep = Mathf.Max(0f, hit.distance - cc.skinWidth);
                totalApplied += dir * travelStep;

                // Project onto wall plane to get the tangent slide vector
                Vector3 slideDir = Vector3.ProjectOnPlane(dir, hit.normal).normalized;
                // Never slide INTO the wall
                if (Vector3.Dot(slideDir, hit.normal) < -0.1f)
                    slideDir = Vector3.zero;

                float leftoverDist = remainingDist - travelStep;
                if (leftoverDist > 0.001f && slideDir.sqrMagnitude > 0.001f)
                {
                    Vector3 slideCenter = transform.position + totalApplied + topOffsetVec;
                    Vector3 slideBottom = transform.position + totalApplied - topOffsetVec;

                    bool blockedAtSlide = Physics.CapsuleCast(
                        slideCenter, slideBottom, cc.radius * 0.9f,
                        slideDir, leftoverDist, moveMask, QueryTriggerInteraction.Ignore);

                    if (!blockedAtSlide)
                        totalApplied += slideDir * leftoverDist;
                }
            }
            else
            {
                // Nothing in the way, commit the whole step flat
                totalApplied += horizPart;
            }
        }

        // ----------------------------------------------------------------
        // Vertical pass: gravity axis alignment
        // ----------------------------------------------------------------
        if (vertPart.sqrMagnitude > 0.0001f)
        {
            Vector3 dir = vertPart.normalized;
            float remainingDist = vertPart.magnitude;
            Vector3 castCenter = transform.position + totalApplied + topOffsetVec;
            Vector3 castBottom = transform.position + totalApplied - topOffsetVec;

            if (Physics.CapsuleCast(castCenter, castBottom, cc.radius * 0.9f, dir,
                out RaycastHit hit, remainingDist + cc.skinWidth, moveMask, QueryTriggerInteraction.Ignore))
            {
                float travelStep = Mathf.Max(0f, hit.distance - cc.skinWidth);
                if (travelStep > 0.0001f)
                    totalApplied += dir * travelStep;
            }
            else
            {
                totalApplied += vertPart;
            }
        }

        // ----------------------------------------------------------------
        // Apply the move command
        // ----------------------------------------------------------------
        if (totalApplied.sqrMagnitude > 0.0001f)
        {
            cc.enabled = false;  // suppress CC self-collision for this manual move

            Vector3 finalDir = totalApplied.normalized;
            float finalDist = totalApplied.magnitude;
            Vector3 capLower = transform.position + upAxis * cc.radius;
            Vector3 capUpper = transform.position + upAxis * (cc.height - cc.radius);

            // Final surface check to prevent overshoot under oblique motion
            if (Physics.CapsuleCast(capLower, capUpper, cc.radius * 0.9f, finalDir,
                out RaycastHit finalHit, finalDist + 0.02f, moveMask, QueryTriggerInteraction.Ignore))
            {
                float applyDist = Mathf.Max(0f, finalHit.distance - 0.01f);
                transform.position += finalDir * applyDist;
            }
            else
            {
                transform.position += totalApplied;
            }

            // Post-move snap: if the motion pushed feet into the
            // surface along gravity, push back out to the contact point.
            Vector3 feetCenter = transform.position + upAxis * (cc.radius + 0.05f);
            if (Physics.SphereCast(feetCenter, cc.radius * 0.8f, -upAxis,
                out RaycastHit snapHit,
                cc.radius + cc.height * 0.5f + 0.1f, moveMask, QueryTriggerInteraction.Ignore))
            {
                float maxRange = cc.radius + cc.height * 0.5f + 0.1f;
                float overlap = maxRange - (snapHit.distance + cc.radius * 0.8f);
                if (overlap > 0.005f)
                    transform.position += snapHit.normal * overlap;
            }

            cc.enabled = true;
        }

        // Surface grounding: second line of defense after the move
        if (!isRidingPlatform && !isWallClimbing &&
            !isGrounded && verticalVelocity <= 0f)
        {
            Vector3 origin = transform.position + upAxis * 0.2f;
            float slopeRad = Vector3.Angle(upAxis, Vector3.up) * Mathf.Deg2Rad;
            float projectedHalfH = Mathf.Lerp(cc.height * 0.5f, cc.radius, Mathf.Abs(Mathf.Sin(slopeRad)));
            float snapRange = projectedHalfH + cc.skinWidth + 0.2f - cc.radius * 0.9f;
            if (Physics.SphereCast(origin, cc.radius * 0.9f, -upAxis,
                out RaycastHit surfHit, snapRange + 0.4f, moveMask, QueryTriggerInteraction.Ignore))
            {
                float dist = snapRange - surfHit.distance;
                if (dist < 0f)
                {
                    cc.enabled = false;
                    transform.position += upAxis * dist;
                    cc.enabled = true;
                    verticalVelocity = -2f;
                    isGrounded = true;
                    _currentJumpCount = 0;
                }
            }
        }
    }

    void HandleTimers(float deltaTime)
    {
        if (isGrounded)
            coyoteTimer = coyoteTime;
        else
            coyoteTimer -= deltaTime;

        jumpBufferTimer -= deltaTime;
        dashCooldownTimer -= deltaTime;
        dashBufferTimer -= deltaTime;

        if (wallClimbLockoutTimer > 0f)
            wallClimbLockoutTimer -= deltaTime;
    }

    void CheckGround(float deltaTime)
    {
        // No grounding right after leaving a wall climb
        if (wallClimbLockoutTimer > 0f)
        {
            isGrounded = false;
            return;
        }

        float slopeAngle = Vector3.Angle(upAxis, Vector3.up);
        float slopeFactor = Mathf.Abs(Mathf.Sin(slopeAngle * Mathf.Deg2Rad));
        float castDistance = cc.radius * 0.9f + cc.skinWidth + Mathf.Lerp(0.15f, 0.35f, slopeFactor);

        isGrounded = Physics.SphereCast(transform.position, cc.radius * 0.85f, -upAxis,
            out RaycastHit groundHit, castDistance, moveMask, QueryTriggerInteraction.Ignore);

        if (!isGrounded && groundHit.transform != null && groundHit.distance > 0f &&
            groundHit.distance < cc.radius + cc.skinWidth + 0.2f)
            isGrounded = true;

        if (!isGrounded && groundHit.distance <= 0.05f && groundHit.transform != null &&
            Vector3.Dot(velocity + upAxis * verticalVelocity, -upAxis) >= -1f)
            isGrounded = true;

        // Remote copies on other clients: overlap test at the feet
        if (npc != null && !npc.IsOwner && !npc.IsServer && !isGrounded)
        {
            isGrounded = Physics.CheckSphere(transform.position - upAxis * (cc.height * 0.5f - cc.radius),
                cc.radius * 0.95f, moveMask, QueryTriggerInteraction.Ignore);
        }

        if (isWallClimbing)
        {
            isGrounded = false;
            _groundedGraceTimer = 0f;
            return;
        }

        // Short grace period so tiny gaps don't flicker the grounded state
        if (isGrounded)
        {
            _groundedGraceTimer = GroundedGrace;
        }
        else
        {
            _groundedGraceTimer -= deltaTime;
            if (_groundedGraceTimer > 0f)
                isGrounded = true;
        }

        if (isGrounded && verticalVelocity <= 0.01f)
        {
            _currentJumpCount = 0;
            // Smaller stick-down force on steep gravity surfaces
            verticalVelocity = Mathf.Lerp(-2f, -0.05f, slopeFactor);
        }
    }

    void TryJump()
    {
        if (jumpBufferTimer <= 0f) return;
        if (_currentJumpCount == 0 && (isGrounded || coyoteTimer > 0f))
        {
            _currentJumpCount = 1;
            DoJump(jumpForce);
            return;
        }
        if (_currentJumpCount < maxJumps && !isWallClimbing)
        {
            _currentJumpCount++;
            // Zero any downward velocity so the extra jump gets its full height
            if (verticalVelocity < 0f)
                verticalVelocity = 0f;
            DoJump(jumpForce);
        }
    }

    public event System.Action<bool> OnJumpPerformed;

    void DoJump(float force)
    {
        if (netAnimator != null)
        {
            if (_currentJumpCount > 1)
            {
                if (netAnimator != null && netAnimator.IsSpawned) netAnimator.SetTrigger("DoubleJump");
                netAnimator.ResetTrigger("Jump"); // wipe pending stale trigger
            }
            else
            {
                if (netAnimator != null && netAnimator.IsSpawned) netAnimator.SetTrigger("Jump");
            }
        }

        // Notify listeners (e.g. combo HUD). A failing listener must not block
        // the jump movement, FX or audio below.
        try
        {
            bool isDouble = _currentJumpCount > 1;
            OnJumpPerformed?.Invoke(isDouble);
        }
        catch (System.Exception)
        {
        }

        verticalVelocity = force;
        jumpBufferTimer = 0f;
        coyoteTimer = 0f;
        if (_currentJumpCount > 1)
            characterAudio?.PlayDoubleJumpVoice();
        else
            characterAudio?.PlayJumpVoice();

        if (npc != null && npc.IsOwner)
        {
            bool isDbl = _currentJumpCount > 1;
            npc.PlayJumpFXClientRpc(isDbl, transform.position);
            npc.RelayJumpVoiceServerRpc(isDbl, transform.position);
        }
    }

    void TryDash(Vector3 moveDir)
    {
        if (isWallClimbing) return;

        if (dashBufferTimer <= 0f || dashCooldownTimer > 0f || isDashing) return;

        dashBufferTimer = 0f;
        isDashing = true;
        dashTimer = dashDuration;
        dashCooldownTimer = dashCooldown;
        moveDir = Vector3.ProjectOnPlane(moveDir, upAxis).normalized;

        Vector3 dashDir;
        if (fortniteActive)
        {
            dashDir = meshFwd; // Always where player's facing, input-independent dash
        }
        else
        {
            dashDir = moveDir.sqrMagnitude > 0.001f ? moveDir : meshFwd;
        }

        velocity = dashDir * dashForce;
        verticalVelocity = 0f;

        // Cosmetic dash FX relayed over the network
        if (npc != null)
        {
            if (npc.IsOwner && !npc.IsServer)
                npc.PlayDashFXServerRpc(transform.position, dashDir);
            else if (npc.IsServer)
                npc.PlayDashFXClientRpc(transform.position, dashDir);
        }

        // Voice follows players for movement

        if (npc != null && npc.IsOwner)
        {
            characterAudio?.PlayDashVoice();
            npc.BroadcastDashVoiceClientRpc(transform.position);
            npc.RelayDashVoiceServerRpc(transform.position);
        }

        if (netAnimator != null && netAnimator.IsSpawned)
            netAnimator.SetTrigger("Dash");

        // Bomb AOE explosion fired by the owner on dash
        if (npc != null && npc.IsOwner)
            npc.GetComponent<PlayerCombat>()?.FireBombAOE();
    }

    void HandleDash(float deltaTime)
    {
        if (!isDashing) return;
        dashTimer -= deltaTime;
        if (dashTimer <= 0f) isDashing = false;
    }

    void TryGlide()
    {
        if (!canGlide) return;
        if (!isGrounded && glideHeld && verticalVelocity < 0f)
        {
            isGliding = true;
            return;
        }
        isGliding = false;
    }

    void HandleGlide(float deltaTime)
    {
        if (!isGliding || isDashing || isWallRunning || isWallClimbing) return;

        verticalVelocity = Mathf.Lerp(verticalVelocity, glideGravity, 4f * deltaTime);

        Vector3 glideDir = meshFwd.sqrMagnitude > 0.01f ? meshFwd : transform.forward;
        velocity += glideDir * glideForwardBoost * deltaTime;
    }

    void HandleWallRun(float deltaTime)
    {
        if (isGrounded || isDashing)
        {
            isWallRunning = false;
            return;
        }

        Vector3 sideAxis = Vector3.Cross(upAxis, meshFwd.sqrMagnitude > 0.01f ? meshFwd : transform.forward).normalized;
        RaycastHit hit;

        if (Physics.Raycast(transform.position, sideAxis, out hit, wallCheckDistance, wallMask))
        {
            wallNormal = hit.normal;
            StartWallRun();
        }
        else if (Physics.Raycast(transform.position, -sideAxis, out hit, wallCheckDistance, wallMask))
        {
            wallNormal = hit.normal;
            StartWallRun();
        }
        else
        {
            isWallRunning = false;
        }

        if (isWallRunning)
        {
            verticalVelocity = Mathf.Lerp(verticalVelocity, wallRunGravity, 4f * deltaTime);
            velocity = Vector3.ProjectOnPlane(velocity, wallNormal).normalized * wallRunSpeed;

            if (wallJumpPressed)
            {
                verticalVelocity = jumpForce;
                isWallRunning = false;
            }
        }
    }

    void HandleWallClimbing(float deltaTime)
    {
        // Compute forward surface basis
        Vector3 forwardAxis;
        if (npc != null && npc.IsServer && !npc.IsOwner)
        {
            // Remote server copy: use server's own meshFwd (synced from owner),
            // or derive from model's actual facing.
            forwardAxis = meshFwd.sqrMagnitude > 0.01f
                ? meshFwd
                : Vector3.zero;

            if (forwardAxis.sqrMagnitude < 0.01f && characterModel != null)
                forwardAxis = Vector3.ProjectOnPlane(characterModel.forward, upAxis);
            if (forwardAxis.sqrMagnitude < 0.001f)
                forwardAxis = Vector3.ProjectOnPlane(transform.forward, upAxis);
            if (forwardAxis.sqrMagnitude < 0.001f)
                forwardAxis = Vector3.Cross(transform.right, upAxis);

            forwardAxis = forwardAxis.sqrMagnitude > 0.001f
                ? forwardAxis.normalized
                : Vector3.forward;
        }
        else
        {
            // Owner client/other clients
            forwardAxis = Vector3.zero;
            if (meshFwd.sqrMagnitude > 0.01f)
            {
                forwardAxis = meshFwd;                    // Camera-locked facing
            }
            else if (characterModel != null)
            {
                forwardAxis = Vector3.ProjectOnPlane(characterModel.forward, upAxis);
                if (forwardAxis.sqrMagnitude < 0.001f)
                    forwardAxis = Vector3.ProjectOnPlane(characterModel.up, upAxis);
            }
            if (forwardAxis.sqrMagnitude < 0.001f)
            {
                Vector3 worldRight = Quaternion.Euler(0, yaw, 0) * Vector3.right;
                forwardAxis = Vector3.Cross(upAxis, worldRight);
                if (forwardAxis.sqrMagnitude < 0.001f)
                    forwardAxis = Vector3.Cross(upAxis, Mathf.Abs(Vector3.Dot(upAxis, Vector3.right)) < 0.9f ? Vector3.right : Vector3.forward);
            }
            forwardAxis = forwardAxis.sqrMagnitude > 0.001f ? forwardAxis.normalized : upAxis;
        }

        Vector3 rightAxis = Vector3.Cross(upAxis, forwardAxis).normalized;

        // Detect wall ahead or to the sides
        Vector3 bodyCenter = transform.position + upAxis * 0.7f;
        Vector3 climbDetectHigh = transform.position + upAxis * 1.4f;
        float detectDist = isWallClimbing ? 2.5f : 1.5f; // Hysteresis: easier to stay, harder to start
        bool wallAheadDetect = Physics.Raycast(bodyCenter, forwardAxis, detectDist, wallMask) ||
                         Physics.Raycast(bodyCenter, rightAxis, detectDist, wallMask) ||
                         Physics.Raycast(bodyCenter, -rightAxis, detectDist, wallMask);

        if (!wallAheadDetect && !isWallClimbing)
        {
            // Sync exit to remote players
            if (npc != null && npc.IsServer) npc.IsClimbingNet.Value = false;
            ResetVisualRotation();
            return;
        }

        // --- Angled probes for slanted surfaces ---

        Quaternion probeRotRight = Quaternion.AngleAxis(35f, upAxis);
        Quaternion probeRotLeft = Quaternion.AngleAxis(-35f, upAxis);

        // Compute surface normal ahead
        if (!Physics.Raycast(bodyCenter, forwardAxis, out lastWallHit, detectDist, wallMask))
        {
            if (Physics.Raycast(bodyCenter, probeRotRight * forwardAxis, out RaycastHit hitRight, detectDist, wallMask))
                lastWallHit = hitRight;
            else if (Physics.Raycast(bodyCenter, probeRotLeft * forwardAxis, out RaycastHit hitLeft, detectDist, wallMask))
                lastWallHit = hitLeft;
        }

        // Forward probing to keep climbing or exit when terrain ends
        float continueDist = isWallClimbing ? 2.5f : 1.5f; // Easier to continue than to start
        bool wallAhead = Physics.Raycast(bodyCenter, forwardAxis, continueDist, wallMask) ||
                         Physics.Raycast(bodyCenter, probeRotRight * forwardAxis, continueDist, wallMask) ||
                         Physics.Raycast(bodyCenter, probeRotLeft * forwardAxis, continueDist, wallMask);

        bool wallContinuesHigh = Physics.Raycast(climbDetectHigh, forwardAxis, continueDist, wallMask) ||
                                Physics.Raycast(climbDetectHigh, probeRotRight * forwardAxis, continueDist, wallMask) ||
                                Physics.Raycast(climbDetectHigh, probeRotLeft * forwardAxis, continueDist, wallMask);

        // Wall lost while climbing: give a small buffer before exiting to prevent instant detachment
        if (isWallClimbing && !wallAhead)
        {
            wallClimbExitBuffer += deltaTime;
            if (wallClimbExitBuffer >= wallClimbExitGrace)
            {
                wallClimbExitBuffer = 0f;
                isWallClimbing = false;
                cc.slopeLimit = 75f;
                cc.stepOffset = 0.3f;
                if (npc != null && npc.IsOwner && !npc.IsServer)
                    npc.RequestClimbExitServerRpc();
                if (npc != null && npc.IsServer) npc.IsClimbingNet.Value = false;
                ResetVisualRotation();
                return;
            }
            // Still inside the grace window: hold the current climb state
            return;
        }
        else
        {
            wallClimbExitBuffer = 0f;
            // Exit at TOP - high probe says wall is gone
            if (isWallClimbing && wallAhead && !wallContinuesHigh)
            {
                // Pop up over the top edge
                Vector3 climbVel = Vector3.ProjectOnPlane(upAxis, lastWallHit.normal).normalized; // Project to climb surface
                if (climbVel.sqrMagnitude < 0.01f)
                    climbVel = Vector3.ProjectOnPlane(forwardAxis, lastWallHit.normal).normalized; // Continue moving in surface direction

                // Upward exit velocity along the wall + preserved forward momentum
                Vector3 exitVel = climbVel * jumpForce * 0.8f + Vector3.ProjectOnPlane(forwardAxis, lastWallHit.normal).normalized * sprintSpeed;
                velocity = Vector3.ProjectOnPlane(exitVel, upAxis);
                verticalVelocity = Vector3.Dot(exitVel, upAxis);
                isWallClimbing = false;
                cc.slopeLimit = 75f;
                cc.stepOffset = 0.3f;
                _currentJumpCount = 1;
                if (npc != null && npc.IsOwner && !npc.IsServer)
                    npc.RequestClimbExitServerRpc();
                if (npc != null && npc.IsServer) npc.IsClimbingNet.Value = false;
                ResetVisualRotation();
                return;
            }
        }
        // Gate: activate climb only with a wall ahead, sprint/dash held, and moving into the wall.
        // Surfaces that are flat enough to walk on never start a climb.
        Vector3 intoWall = -lastWallHit.normal;
        bool pushingIntoWall = Vector3.Dot(velocity, intoWall) > 0.5f || moveInput.y > 0.1f;

        if (wallAhead && (sprint || isDashing) && pushingIntoWall && wallClimbLockoutTimer <= 0f)
        {
            if (Vector3.Dot(lastWallHit.normal, upAxis) > 0.5f)
            {
                return; // flat enough to run normally
            }
            if (!isWallClimbing)
            {
                if (isDashing) { isDashing = false; dashTimer = 0f; }
                if (isGliding) { isGliding = false; }
                cc.slopeLimit = 90f;
                cc.stepOffset = 0f;
                // Switch animator into climb and clear pending air triggers
                animator.SetBool("IsClimbing", true);
                animator.SetBool("IsGliding", false);

                
                if (netAnimator != null && netAnimator.IsSpawned) netAnimator.ResetTrigger("Jump");
                if (netAnimator != null && netAnimator.IsSpawned) netAnimator.ResetTrigger("Dash");
            }
            isWallClimbing = true;
            isGrounded = false;
        }




        if (isWallClimbing)
        {
            _currentJumpCount = 0;


            // --- Face the wall ---
            Vector3 wallFacingFwd = Vector3.ProjectOnPlane(-lastWallHit.normal, upAxis);

            if (wallFacingFwd.sqrMagnitude > 0.01f)
            {
                wallFacingFwd.Normalize(); // Safely normalize before applying to meshFwd
                meshFwd = wallFacingFwd;
                // Sync body yaw with the climb facing so the camera anchor doesn't
                // snap to a stale yaw when the climb ends.
                Vector3 climbYawDir = new Vector3(wallFacingFwd.x, 0f, wallFacingFwd.z);
                if (climbYawDir.sqrMagnitude > 0.1f)
                {
                    float climbYaw = Mathf.Atan2(climbYawDir.x, climbYawDir.z) * Mathf.Rad2Deg;
                    yaw = Mathf.LerpAngle(yaw, climbYaw, 12f * deltaTime);
                }


            }
            isWallClimbingVisual = true;

            if (jumpBufferTimer > 0f)  // jumpPressed already consumed this frame
            {
                // Jump AWAY from wall - clear old momentum
                Vector3 kickDir = (lastWallHit.normal + upAxis).normalized; // Away from wall + slightly up
                float wallJumpUp = Mathf.Max(8f, jumpForce);
                float wallJumpAway = Mathf.Max(6f, jumpForce * 0.9f);

                _currentJumpCount = 1;
                ExitWallClimb();
                if (npc != null && npc.IsOwner && !npc.IsServer)
                    npc.RequestClimbExitServerRpc();
                if (npc != null && npc.IsServer) npc.IsClimbingNet.Value = false;
                verticalVelocity = wallJumpUp;
                velocity = kickDir * wallJumpAway;
                jumpBufferTimer = 0f;
                PlayWallJumpLocal(lastWallHit.point, lastWallHit.normal);

                if (npc != null)
                {
                    if (npc.IsServer)
                        npc.PlayWallJumpFXClientRpc(lastWallHit.point, lastWallHit.normal);
                    else if (npc.IsOwner)
                        npc.RequestWallJumpFXServerRpc(lastWallHit.point, lastWallHit.normal);
                }

                isGliding = false;     // Clear glide from previous air
                glideHeld = false;
                isWallClimbingVisual = false;
                wallClimbLockoutTimer = wallClimbLockoutDuration;
                didWallJumpThisFrame = true;
                return;
            }
            if (!sprint)
            {
                ExitWallClimb();
                if (npc != null && npc.IsOwner && !npc.IsServer)
                    npc.RequestClimbExitServerRpc();
                if (npc != null && npc.IsServer) npc.IsClimbingNet.Value = false;
                isWallClimbingVisual = false;
                return;
            }


            // Surface-locked movement: sprint required to climb
            //   Forward = surface-relative upward
            //   Strafe = surface-relative sideways
            //   Works on walls, ceilings, and arbitrary surfaces without special-casing
            Vector3 climbRight = Vector3.Cross(upAxis, lastWallHit.normal).normalized;
            if (climbRight.sqrMagnitude < 0.01f)
                climbRight = Vector3.Cross(forwardAxis, lastWallHit.normal).normalized;
            Vector3 surfaceUp = Vector3.Cross(lastWallHit.normal, climbRight).normalized;
            if (Vector3.Dot(surfaceUp, upAxis) < 0f) { surfaceUp = -surfaceUp; climbRight = -climbRight; }  // Ensure "up" points toward player's up
            if (Vector3.Dot(climbRight, rightAxis) < 0f) climbRight = -climbRight;  // match the player's right

            // Camera-relative surface direction: project camera fwd onto surface,
            // use it as the climb basis.
            float cameraSurfaceDot = 0f;
            if (steerPlayer || fortniteActive)
            {
                var tpcClimb = Camera.main?.GetComponent<ThirdPersonFollowCamera>();
                Vector3 camFwdClimb = tpcClimb != null && npc != null && npc.IsOwner
                    ? tpcClimb.CameraForwardFlat : forwardAxis;
                Vector3 camSurfaceFwd = Vector3.ProjectOnPlane(camFwdClimb, lastWallHit.normal);

                if (camSurfaceFwd.sqrMagnitude > 0.1f)
                {
                    camSurfaceFwd.Normalize();
                    Vector3 camRight = Vector3.Cross(lastWallHit.normal, camSurfaceFwd).normalized;
                    Vector3 camSurfaceUp = Vector3.Cross(camRight, lastWallHit.normal).normalized;

                    if (Vector3.Dot(camSurfaceUp, upAxis) >= 0f) // going up, not sideways
                    {
                        cameraSurfaceDot = Vector3.Dot(camSurfaceUp, upAxis);
                        if (cameraSurfaceDot < 0.3f)
                        {
                            // Too close to ground  - exit climb
                            ExitWallClimb();
                            if (npc != null && npc.IsOwner && !npc.IsServer)
                                npc.RequestClimbExitServerRpc();   // tell server to exit climb
                            if (npc != null && npc.IsServer) npc.IsClimbingNet.Value = false; // Ensure server state also updates
                            isWallClimbingVisual = false;
                            return;
                        }
                        surfaceUp = camSurfaceUp;
                        climbRight = camRight;
                    }
                }
            }

            // Forward/back input climbs up/down (down limited), strafe moves sideways
            float forwardInput = Mathf.Clamp(moveInput.y, -0.5f, 1f);
            float strafeInput = moveInput.x; // 1 = right, -1 = left 100% input

            Vector3 climbInput = (surfaceUp * forwardInput) + (climbRight * strafeInput);
            if (climbInput.sqrMagnitude > 1f) climbInput.Normalize();  // Normalize diagonal surface movement
            if (climbInput.sqrMagnitude < 0.001f) climbInput = surfaceUp * 0.1f;  // slight upward drift with no input


            // Angle speed boost: shallower climb angle = faster
            float climbAngleCorrection = Mathf.Abs(Vector3.Dot(surfaceUp, upAxis)); // 0.707 at 45 deg, ~0.0 at wall
            float climbAngleBoost = climbAngleCorrection > 0.001f ? (1f / climbAngleCorrection) : 1f;
            climbAngleBoost = Mathf.Clamp(climbAngleBoost, 1.0f, 2.0f);

            velocity = climbInput * wallClimbSpeed * climbAngleBoost;
            verticalVelocity = 0f;


            // Mark on the server that this player is climbing
            if (npc != null && npc.IsServer)
            {
                npc.IsClimbingNet.Value = true;
            }
        }
        else
        {

            isWallClimbingVisual = false;
            // Clear server climbing flag when exiting climb
            if (npc != null && npc.IsServer)
            {
                npc.IsClimbingNet.Value = false;
            }
            ResetVisualRotation();
        }
    }

    // Exit wall climbing and reset visual rotation properly
    void ExitWallClimb()
    {
        isWallClimbing = false;
        isWallClimbingVisual = false;
        cc.slopeLimit = 75f;
        cc.stepOffset = 0.3f;
        ResetVisualRotation();
    }

    // Reset visual rotation when exiting wall climbing
    public void ResetVisualRotation()
    {
        isWallClimbingVisual = false;
    }

    void StartWallRun()
    {
        isWallRunning = true;
        isGliding = false;
    }

    void ApplyGravity(float deltaTime)
    {
        if (isDashing || isWallRunning || isGliding) return;
        verticalVelocity += gravity * deltaTime;
        verticalVelocity = Mathf.Max(verticalVelocity, -30f);
    }

    // Only updates the camera yaw and steer mode; body yaw is driven by UpdateRotationLogic
    public void SetCameraYawOnly(float cameraYaw, bool steerMode)
    {
        lookInputCameraYaw = cameraYaw;
        steerPlayer = steerMode;
    }

    // Mirrors the player's networked owned-weapon list; a weapon new to the list gets its ammo.
    public void OnOwnedWeaponIndexChanged(NetworkListEvent<int> e)
    {
        if (npc == null) return;
        ownedWeaponIndices.Clear();
        foreach (int index in npc.OwnedWeaponIndices)
        {
            ownedWeaponIndices.Add(index);
            InitAmmoForWeapon(index);
        }
    }

    public void InitAmmoForWeapon(int index)
    {
        if (index < 0 || index >= allWeapons.Count) return;
        WeaponConfig wc = allWeapons[index];
        if (wc != null && wc.hasAmmo && !_ammoByWeapon.ContainsKey(index))
            _ammoByWeapon[index] = wc.maxAmmo;
    }

    //=============================================
    // ATTACK
    //=============================================
    bool attackPressed;

    void TryAttack(float deltaTime)
    {
        if (npc == null || !npc.IsOwner || currentWeapon == null) return;

        // Tick down the fire cooldown
        if (attackCooldownTimer > 0f)
            attackCooldownTimer -= deltaTime;

        // Auto-attack mode: fire when an enemy is in range
        if (!attackPressed && MobileInputManager.Instance != null && MobileInputManager.Instance.IsAutoAttacking)
        {
            attackPressed = ScanForEnemy();
        }

        bool isTryingToAttack = attackPressed;
        if (!isTryingToAttack)
        {
            hasReleasedSinceLastAttack = true; // Reset tap buffer when player lets go
            // Always explicitly clear the firing bool when the button is released.
            if (animator != null && currentWeapon != null && !currentWeapon.isMelee)
                animator.SetBool("IsFiring", false);
            return;
        }

        if (_isReloading) return;

        // Does this specific weapon use ammo?
        // We calculate currentAmmoCount once here to keep the logic clean.
        bool doesUseAmmo = currentWeapon.hasAmmo;
        int currentAmmoCount = doesUseAmmo
            ? _ammoByWeapon.GetValueOrDefault(currentWeaponIndex, 0)
            : 1;

        // Out of ammo: play the empty sound once per press and start reloading.
        // Weapons without ammo skip this entire block.
        if (doesUseAmmo && currentAmmoCount <= 0)
        {
            if (hasReleasedSinceLastAttack && currentWeapon.outOfAmmoSound != null)
            {
                AudioPool.Instance?.Play(currentWeapon.outOfAmmoSound, transform.position, 0.6f);
                hasReleasedSinceLastAttack = false;
            }
            AttemptReload();
            return; 
        }

        // Fire when the cooldown is over; semi-auto weapons also need a fresh press
        bool canPerformAttack = attackCooldownTimer <= 0f;
        bool isAllowedToFire = currentWeapon.isFullAuto ? isTryingToAttack : (isTryingToAttack && hasReleasedSinceLastAttack);

        if (canPerformAttack && isAllowedToFire)
        {
            ExecuteActualAttack(currentWeapon);
            hasReleasedSinceLastAttack = false;
            attackCooldownTimer = currentWeapon.fireRate;
        }

        if (MobileInputManager.Instance != null && MobileInputManager.Instance.IsAutoAttacking && !MobileInputManager.Instance.IsAttacking)
        {
            attackPressed = false;
            hasReleasedSinceLastAttack = true;
        }
    }


    /// <summary>
    /// Scans in front of the player to see if any valid enemies are within range.
    /// </summary>
    bool ScanForEnemy()
    {
        if (currentWeapon == null) return false;

        float range = currentWeapon.range;
        Vector3 origin = attackOrigin != null ? attackOrigin.position : transform.position + upAxis * 1.2f;

        if (currentWeapon.isMelee)
        {
            // Melee: check a sphere around the attack origin
            Collider[] hits = Physics.OverlapSphere(origin, range, autoAttackScanMask);
            foreach (var hit in hits)
            {
                bool isEnemyLayer = hit.gameObject.layer == LayerMask.NameToLayer("PlayerCombat");
                if (hit.isTrigger && !isEnemyLayer) continue;

                var combatOwner = hit.GetComponent<CombatColliderOwner>();
                if (combatOwner == null) continue;

                var ownerPlayer = combatOwner.GetOwner();
                if (ownerPlayer == null || ownerPlayer == npc) continue; // Skip self

                // Valid Enemy Found
                return true;
            }
            return false;
        }
        else
        {
            // Ranged: scan along the aim direction
            var tpc = Camera.main?.GetComponent<ThirdPersonFollowCamera>();
            Vector3 shootDir;
            if (tpc != null && IsInFortniteMode())
            {
                // Camera-locked: match the overlay aim exactly.
                shootDir = Camera.main.ScreenPointToRay(
                    aimTargetOverlay != null
                        ? aimTargetOverlay.position
                        : new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f)).direction;
            }
            else
            {
                // Not camera-locked: use the flat camera forward, else the character's forward.
                shootDir = tpc != null ? tpc.CameraForwardFlat
                         : characterModel != null ? Vector3.ProjectOnPlane(characterModel.forward, upAxis).normalized
                         : transform.forward;
            }

            // Wide sphere cast (radius 1.0) so near-center targets don't slip off-axis.
            // The cone follows the camera field of view when a camera is present.
            float scanFOV = tpc != null ? Camera.main.fieldOfView * 0.5f + 10f : autoAttackFOV;

            RaycastHit[] hits = Physics.SphereCastAll(origin, 1.0f, shootDir, range, autoAttackScanMask);
            foreach (var hit in hits)
            {
                Vector3 enemyDir = (hit.point != Vector3.zero ? hit.point : hit.collider.bounds.center) - origin;
                float angleToEnemy = Vector3.Angle(shootDir, enemyDir.normalized);
                if (angleToEnemy > scanFOV) continue;

                bool isEnemyLayer = hit.collider.gameObject.layer == LayerMask.NameToLayer("PlayerCombat");
                if (hit.collider.isTrigger && !isEnemyLayer) continue;

                var combatOwner = hit.collider.GetComponent<CombatColliderOwner>();
                if (combatOwner == null) continue;

                var ownerPlayer = combatOwner.GetOwner();
                if (ownerPlayer == null || ownerPlayer == npc) continue; // Skip self

                // Valid Enemy Found
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Executes the actual network attack request and triggers local animations and effects.
    /// </summary>
    void ExecuteActualAttack(WeaponConfig wc)
    {
        if (wc == null) return;
        if (wc.hasAmmo)
        {
            _ammoByWeapon[currentWeaponIndex] = Mathf.Max(0,
                _ammoByWeapon.GetValueOrDefault(currentWeaponIndex, 0) - 1);
        }
        int cur = _ammoByWeapon.GetValueOrDefault(currentWeaponIndex, 0);
        if (hudController != null) hudController.UpdateAmmoUI(cur, wc.maxAmmo, wc.hasAmmo);
        EnsureAttackOrigin();

        var combat = npc.GetComponent<PlayerCombat>();
        if (combat == null) return;

        Vector3 origin = attackOrigin ? attackOrigin.position : transform.position + upAxis * 1.5f;
        Vector3 direction;

        // Bullet trajectory: in camera-locked mode aim from the muzzle at whatever
        // the screen-space aim point hits.
        if (IsInFortniteMode() && Camera.main != null)
        {
            Ray screenRay = Camera.main.ScreenPointToRay(aimTargetOverlay != null
                    ? aimTargetOverlay.position
                    : new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));

            Vector3 targetPointInSpace;
            if (Physics.Raycast(screenRay, out RaycastHit aimHit, wc.range, aimRaycastMask))
                targetPointInSpace = aimHit.point;
            else
                targetPointInSpace = screenRay.GetPoint(wc.range);

            direction = (targetPointInSpace - origin).normalized;

            // Expose world position for the aim rig and facing logic.
            targetPos = targetPointInSpace;
        }
        else
        {
            // Free-cam fallback: fire along the muzzle or body forward
            direction = attackOrigin ? attackOrigin.forward : transform.forward;
        }

        // --- Muzzle flash + smoke ---
        SpawnAttackEffect(wc, origin, direction);

        // --- Gun shot sound ---
        if (!wc.isMelee)
        {
            var shootSfx = wc.GetShootSfx();
            if (shootSfx != null)
                AudioPool.Instance?.Play(shootSfx, origin, 1f);
        }

        // Shell casing ejection
        if (!wc.isMelee && !string.IsNullOrEmpty(wc.shellCasingEffectName)
            && VFXManager.Instance != null)
        {
            Vector3 casingPos = origin + (attackOrigin != null
                ? attackOrigin.right * wc.shellEjectOffset.x
                  + attackOrigin.up * wc.shellEjectOffset.y
                  + attackOrigin.forward * wc.shellEjectOffset.z
                : transform.right * 0.1f);
            // Eject to the weapon's side. attackOrigin.right or character right
            VFXManager.Instance.SpawnEffect(wc.shellCasingEffectName, casingPos,
                Quaternion.LookRotation(attackOrigin ? attackOrigin.right : transform.right), 3f);
        }

        // --- Attack animation ---
        if (animator != null)
        {

            float animSpeedMult = Mathf.Max(0.8f, 1f / wc.fireRate);
            animator.SetFloat("AttackSpeedMultiplier", animSpeedMult);
            if (wc.isFullAuto)
            {
                // Full auto: the firing loop keeps playing as long as this bool is true.
                // Set once on the first shot; subsequent shots while held no-op (bool already true).
                if (!animator.GetBool("IsFiring"))
                    animator.SetBool("IsFiring", true);
            }
            else
            {
                // Semi-auto and melee: one "Attack" trigger per shot/swing.
                if (wc.isMelee)
                {
                    // Cycle a 3-strike combo, reset after idle
                    if (Time.time - lastAttackTime > comboResetTime) comboStep = 0; // Reset after idle
                    animator.SetInteger("MeleeType", comboStep);
                    animator.SetInteger("MeleeVariation", Random.Range(0, 2));

                    TriggerAnimation("Attack");
                    lastAttackTime = Time.time;
                    comboStep = (comboStep + 1) % 3; // Cycle 0 -> 1 -> 2 -> 0
                    attackCooldownTimer = wc.fireRate;
                    return; // Melee hits are requested from the animation event (OnMeleeHitFrame)
                }
                else
                {
                    TriggerAnimation("Attack");
                }


            }
        }

        // Request network-authoritative attack

        combat.RequestAttack(origin, direction, wc);


        // Bullet trail
        if (!wc.isMelee && !string.IsNullOrEmpty(wc.bulletTrailEffectName))
        {
            origin = attackOrigin ? attackOrigin.position : transform.position + upAxis * 1.5f;
            Vector3 endPosition;
            RaycastHit hitTest;
            if (Physics.Raycast(origin, direction, out hitTest, wc.range))
            {
                endPosition = hitTest.point;
            }
            else
            {
                endPosition = origin + direction * wc.range;
            }
            StartCoroutine(combat.MoveBulletTrail(origin, endPosition, wc.bulletTrailEffectName, wc.bulletTrailSpeed));
        }

        attackCooldownTimer = wc.fireRate;
    }

    void TriggerAnimation(string triggerName)
    {
        animator.SetTrigger(triggerName);
        // Also fire on the NetworkAnimator so remote clients see the trigger
        if (netAnimator != null && netAnimator.IsSpawned) netAnimator.SetTrigger(triggerName);
    }

    // --- RELOAD ---

    public void AttemptReload()
    {
        // 1. SAFETY CHECKS
        if (_isReloading || currentWeapon == null || !currentWeapon.hasAmmo) return;

        // 2. Read ammo from dictionary, default 0 if not initialized
        int curAmmo = _ammoByWeapon.GetValueOrDefault(currentWeaponIndex, 0);
        if (curAmmo >= currentWeapon.maxAmmo) return;

        StartCoroutine(ReloadCoroutine(currentWeapon));
    }

    public int GetCurrentAmmo()
    {
        if (currentWeapon == null || !currentWeapon.hasAmmo) return 0;
        return _ammoByWeapon.GetValueOrDefault(currentWeaponIndex, 0);
    }

    IEnumerator ReloadCoroutine(WeaponConfig wc)
    {
        _isReloading = true;

        // Play reload animation
        animator.SetTrigger("Reload");
        if (netAnimator != null && netAnimator.IsSpawned) netAnimator.SetTrigger("Reload");

        // Audio
        if (wc.reloadSound != null)
            AudioPool.Instance?.Play(wc.reloadSound, transform.position, 1f);

        // Broadcast reload sound to remote clients so they hear it in multiplayer
        if (npc != null && npc.IsOwner)
            npc.RelayReloadSoundServerRpc(transform.position);


        // Refill ammo after reload
        yield return new WaitForSeconds(wc.reloadTime);
        if (currentWeapon == wc)
        {
            // 3. Write back max ammo to dictionary
            _ammoByWeapon[currentWeaponIndex] = wc.maxAmmo;
            if (hudController != null)
                hudController.UpdateAmmoUI(wc.maxAmmo, wc.maxAmmo, true);
        }
        _isReloading = false;
    }


    // --- EFFECTS ---
    void EnsureAttackOrigin()
    {
        if (attackOrigin != null) return;
        if (currentHeldModelInstance == null) return;

        attackOrigin = currentHeldModelInstance.transform.Find("Graphic/AttackOrigin")
                    ?? currentHeldModelInstance.transform.Find("AttackOrigin");
    }


    // Called by Animation Event on the CLIP ITSELF (authoritative frame, not a timer guess).
    public void OnMeleeHitFrame()
    {
        EnsureAttackOrigin();
        if (npc == null || !npc.IsOwner) return;
        var c = npc.GetComponent<PlayerCombat>();
        if (c == null || currentWeapon == null) return;

        Vector3 o = attackOrigin ? attackOrigin.position : transform.position + upAxis * 1.5f;
        Vector3 d = meshFwd.sqrMagnitude > 0.01f ? meshFwd : transform.forward;

        Debug.DrawRay(o, d * currentWeapon.meleeRadius * 2f, Color.red, 1.0f);
        Debug.DrawLine(o, o + upAxis * 0.3f, Color.green, 1.0f);

        c.RequestAttack(o, d, currentWeapon);
    }
    // Called by Animation Event
    public void OnSwingStart()
    {
        if (currentHeldModelInstance == null) return;

        SimpleTrail trail = currentHeldModelInstance.GetComponentInChildren<SimpleTrail>();
        if (trail != null)
        {
            trail.Begin();
            StartCoroutine(ForceEndTrail(trail, 2.5f));
        }

        // Swing voice grunt
        characterAudio?.PlayAttackVoice();
        if (npc != null && npc.IsOwner)
            npc.BroadcastAttackVoiceClientRpc();

        // --- Melee swing sound ---
        if (currentWeapon?.swingSfx != null)
        {
            var clip = currentWeapon.GetSwingSfx();
            if (clip != null)
            {
                AudioPool.Instance?.Play(clip, transform.position, 1f);

                // Tell remote clients the sword is swinging so they hear the swoosh
                if (npc != null && npc.IsOwner)
                    npc.BroadcastSwingSfxClientRpc(transform.position);
            }
        }
    }

    IEnumerator ForceEndTrail(SimpleTrail trail, float maxDuration)
    {
        yield return new WaitForSeconds(maxDuration);
        if (trail != null && trail.active && !trail.dying)
        {
            trail.End();
        }
    }

    public void OnSwingEnd()
    {
        if (currentHeldModelInstance == null) return;
        SimpleTrail trail = currentHeldModelInstance.GetComponentInChildren<SimpleTrail>();
        trail?.End();
    }

    // --- VFX POOL ---
    [Header("VFX Pools")]
    public VFXManager wallJumpPool;
    // --- VFX References ---
    [Header("VFX References")]
    public ParticleSystem speedEffect;
    public ParticleSystem jumpEffect;
    public ParticleSystem climbEffect;
    public ParticleSystem trailEffect;
    public GameObject wallJumpPrefab;  // Spawn on wall jump
    float distanceTraveled;
    Vector3 lastStepPosition;
    Transform _currentPlatform;   // platform the player is currently riding
    bool _wasSpeedActive = true;
    bool _wasJumpActive = true;
    bool _wasClimbActive = true;

    [Header("Footstep Audio")]
    public AudioClip[] footstepConcrete = new AudioClip[4];
    public AudioClip[] footstepMetal = new AudioClip[4];
    public AudioClip[] footstepWood = new AudioClip[4];
    public AudioClip[] footstepGlass = new AudioClip[4];
    [Range(0f, 1f)]
    public float footstepVolume = 0.6f;
    [Range(0f, 0.15f)]
    public float footstepPitchVariance = 0.08f;
    public float footstepMaxHearDistance = 20f;
    public float walkStepDistance = 1.8f;
    public float runStepDistance = 2.4f;
    public float climbStepDistance = 1.2f;
    private int lastFootstepIndex = -1;

    void SpawnAttackEffect(WeaponConfig wc, Vector3 mainOrigin, Vector3 direction)
    {
        // Melee needs no muzzle/launch effects - swing trails are handled separately
        if (wc.isMelee) return;

        // Spawn at the muzzle socket when there is one, else at the given origin
        Transform fireSocket = attackOrigin ? attackOrigin : null;
        Vector3 fireOrigin = attackOrigin ? attackOrigin.position : mainOrigin;
        Quaternion fireRot = Quaternion.LookRotation(direction);

        // Muzzle flash
        if (!string.IsNullOrEmpty(wc.muzzleFlashEffectName) && VFXManager.Instance != null)
            VFXManager.Instance.SpawnEffect(wc.muzzleFlashEffectName,
                fireOrigin, fireRot, 0.8f, fireSocket);

        // Muzzle smoke cloud
        if (!string.IsNullOrEmpty(wc.muzzleSmokeEffectName) && VFXManager.Instance != null)
            VFXManager.Instance.SpawnEffect(wc.muzzleSmokeEffectName,
                fireOrigin, fireRot, 1.5f, fireSocket);
    }

    public void PlayWallJumpLocal(Vector3 pos, Vector3 normal)
    {
        if (wallJumpPool == null) wallJumpPool = VFXManager.Instance;

        if (wallJumpPool != null)
            // Arg order: (name, pos, rot, timeout, socket)
            wallJumpPool.SpawnEffect("WallJump", pos, Quaternion.LookRotation(normal), 2f);
        else if (wallJumpPrefab != null)
        {
            Instantiate(wallJumpPrefab, pos, Quaternion.LookRotation(normal));
        }
    }

    /// <summary>
    /// Plays landing dust VFX at the specified world position.
    /// Can be called by owner client (optimistic) or server (authoritative RPC).
    /// </summary>
    public void PlayLandingFXLocal(Vector3 position)
    {
        if (VFXManager.Instance != null)
            VFXManager.Instance.SpawnEffect("LandingDust", position, Quaternion.identity, 2f);
    }

    // --- LOCAL TIMED BUFFS ---

    public void StartLocalSpeedBuff(float multiplier, double serverExpiry, bool stackable)
    {
        if (multiplier <= 0f) return;
        if (!stackable) localSpeedBuffs.Clear();

        double now = NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : Time.timeAsDouble;
        float remaining = (float)(serverExpiry - now);
        if (remaining <= 0f) return;

        var buff = new LocalTimedBuff { id = _nextLocalBuffId++, multiplier = multiplier, expiry = serverExpiry };
        localSpeedBuffs.Add(buff);
        RecomputeLocalSpeedMultiplier();
        StartCoroutine(LocalRemoveSpeedBuffAfter(buff.id, remaining));
    }

    IEnumerator LocalRemoveSpeedBuffAfter(int id, float duration)
    {
        yield return new WaitForSeconds(duration);
        if (localSpeedBuffs.RemoveAll(b => b.id == id) > 0)
            RecomputeLocalSpeedMultiplier();
    }

    public void StartLocalJumpBuff(float multiplier, double serverExpiry, bool stackable)
    {
        if (multiplier <= 0f) return;
        if (!stackable) localJumpBuffs.Clear();

        double now = NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : Time.timeAsDouble;
        float remaining = (float)(serverExpiry - now);
        if (remaining <= 0f) return;
        remaining = Mathf.Max(remaining, 0.02f);

        var buff = new LocalTimedBuff { id = _nextLocalBuffId++, multiplier = multiplier, expiry = serverExpiry };
        localJumpBuffs.Add(buff);
        RecomputeLocalJumpMultiplier();
        StartCoroutine(LocalRemoveJumpBuffAfter(buff.id, remaining));
    }

    IEnumerator LocalRemoveJumpBuffAfter(int id, float duration)
    {
        yield return new WaitForSeconds(duration);
        if (localJumpBuffs.RemoveAll(b => b.id == id) > 0)
            RecomputeLocalJumpMultiplier();
    }

    internal void RecomputeLocalJumpMultiplier()
    {
        float total = 1f;
        for (int i = 0; i < localJumpBuffs.Count; i++)
            total *= localJumpBuffs[i].multiplier;
        jumpMultiplier = total;
    }

    internal void RecomputeLocalSpeedMultiplier()
    {
        float total = 1f;
        for (int i = 0; i < localSpeedBuffs.Count; i++)
            total *= localSpeedBuffs[i].multiplier;
        speedMultiplier = total;
    }

    void StopNamedCoroutine(ref Coroutine c)
    {
        if (c != null)
        {
            try { StopCoroutine(c); } catch { }
            c = null;
        }
    }

    public void ApplyCharacter(CharacterConfig config)
    {
        if (config == null) return;
        _activeConfig = config;
        cameraRotationOffset = config.cameraRotationOffset;
        rangedYawOffset = config.rangedYawOffset;
        pitchOffset = config.pitchOffset;

        // Requested character is already on the mesh socket: just re-wire it
        if (visualSmoother != null && visualSmoother.meshSocket != null &&
            visualSmoother.meshSocket.childCount > 0)
        {
            var existingTag = visualSmoother.meshSocket.GetChild(0)
                .GetComponent<CharacterIdentityTag>();

            if (existingTag != null && existingTag.characterId == config.characterId)
            {
                animator = visualSmoother.meshSocket.GetComponentInChildren<Animator>();
                if (config.animatorController != null && animator != null)
                    animator.runtimeAnimatorController = config.animatorController;
                if (netAnimator != null) netAnimator.Animator = animator;

                ReWireFromVisual(visualSmoother.meshSocket.GetChild(0));
                if (characterAudio == null)
                    characterAudio = gameObject.AddComponent<CharacterAudioPlayer>();
                characterAudio.Initialize(config, this);
                // Re-bind AnimationEventBridge readers so animation events
                // (e.g. footsteps) reach this controller
                var existingBridges = visualSmoother.meshSocket
                    .GetComponentsInChildren<AnimationEventBridge>(true);
                foreach (var ab in existingBridges)
                    ab.SetArcade(this);
                if (currentWeaponIndex >= 0) EquipWeapon(currentWeaponIndex);
                return;
            }
        }

        // Destroy old weapon manually, it lives outside meshSocket so
        // the mesh swap does not touch it
        if (currentHeldModelInstance != null)
        {
            var oldTrail = currentHeldModelInstance.GetComponentInChildren<SimpleTrail>();
            if (oldTrail != null) oldTrail.Clear();
            Destroy(currentHeldModelInstance);
            currentHeldModelInstance = null;
            attackOrigin = null;
        }

        if (config.characterPrefab != null)
        {
            GameObject go = Instantiate(config.characterPrefab);
            Transform inst = go.transform;
            var tag = go.AddComponent<CharacterIdentityTag>();
            tag.characterId = config.characterId;
            visualSmoother.SwapMesh(inst);
            animator = go.GetComponentInChildren<Animator>();
            if (config.animatorController != null && animator != null)
                animator.runtimeAnimatorController = config.animatorController;
            if (netAnimator != null) netAnimator.Animator = animator;
            ReWireFromVisual(inst);
            if (characterAudio == null)
                characterAudio = gameObject.AddComponent<CharacterAudioPlayer>();
            characterAudio.Initialize(config, this);
            // Bind the new mesh's AnimationEventBridges to this controller
            var bridgesNew = go.GetComponentsInChildren<AnimationEventBridge>(true);
            foreach (var ab in bridgesNew) ab.SetArcade(this);

        }

        // Re-equip weapon at saved index; it lives on the controller
        // so the mesh swap doesn't destroy it, just needs restore
        if (currentWeaponIndex >= 0) EquipWeapon(currentWeaponIndex);

        // re-wire CombatColliderOwners to the new mesh colliders every time
        // player switches skin, otherwise attacks hit nothing and take no damage while skin mesh active
        PlayerCombat combat = npc?.GetComponent<PlayerCombat>();
        combat?.WireCombatColliders();
    }


    public float GetVisualFootOffset()
    {
        float slopeRad = Vector3.Angle(upAxis, Vector3.up) * Mathf.Deg2Rad;
        float capHalfHeight = cc.height * 0.5f;
        float capRadius = cc.radius;
        return -Mathf.Lerp(capHalfHeight, capRadius, Mathf.Abs(Mathf.Sin(slopeRad)));
    }

    public void AutoSetupVisualMesh()
    {
        if (characterModel == null)
        {
            meshNormalLocalY = 0f;
            return;
        }
        // Find the combat capsule on the visual model and align the mesh feet to it

        CapsuleCollider visualCollider = null;
        foreach (var col in characterModel.GetComponentsInChildren<CapsuleCollider>(true))
        {
            if (col != null && col.gameObject.CompareTag("PlayerCombat"))
            { visualCollider = col; break; }
        }

        if (visualCollider != null)
        {
            // Foot Y local = center.y - H/2.

            float halfH = visualCollider.height * 0.5f;
            float footRaw = visualCollider.center.y - halfH;

            //  + 0.02f safety margin
            meshNormalLocalY = -footRaw + 0.02f;

        }
        else
        {
            meshNormalLocalY = 0f;
        }

        // Place anchors relative to the visual collider
        AutoPositionAnchors(visualCollider);
    }
    void AutoPositionAnchors(CapsuleCollider visualCollider = null)
    {
        if (characterModel == null) return;

        if (EffectsAnchor != null)
        {
            EffectsAnchor.transform.SetParent(characterModel, false);
            EffectsAnchor.transform.localPosition = new Vector3(0f, -0.05f, 0f);
            EffectsAnchor.transform.localRotation = Quaternion.identity;
        }

        if (WorldUIAnchor != null)
        {
            WorldUIAnchor.transform.SetParent(characterModel, false);

            // Default height above the model
            float actualCenterY = 1.85f;

            if (visualCollider != null)
            {
                actualCenterY = visualCollider.center.y + (visualCollider.height * 0.5f) + 0.35f;
            }

            WorldUIAnchor.transform.localPosition = new Vector3(0f, actualCenterY, 0f);
            WorldUIAnchor.transform.localRotation = Quaternion.identity;
        }
    }

    void ReWireFromVisual(Transform visualRoot)
    {
        foreach (var marker in visualRoot.GetComponentsInChildren<CharacterBoneMarker>(true))
        {
            switch (marker.role)
            {
                case CharacterBoneMarker.BoneRole.AttackOrigin:
                    continue; // Ignore prefab marker to lock correct weapon socket alignment
                case CharacterBoneMarker.BoneRole.WeaponSocket: weaponSocket = marker.transform; break;
                case CharacterBoneMarker.BoneRole.LeftHandGrip: leftHandGrip = marker.transform; break;
                case CharacterBoneMarker.BoneRole.AimTarget: aimTargetPoint = marker.transform; break;
                case CharacterBoneMarker.BoneRole.Spine1: spine1 = marker.transform; break;
                case CharacterBoneMarker.BoneRole.Spine2: spine2 = marker.transform; break;
                case CharacterBoneMarker.BoneRole.CharacterModel: characterModel = marker.transform; break;

            }
        }

        // Re-wire IK explicit links prevents broken aiming from skin swaps mid scene
        var rig = visualRoot.GetComponentInChildren<RigBuilder>(true);
        if (rig != null)
        {
            aimRig = visualRoot.GetComponentInChildren<Rig>(true);

            foreach (var ik in visualRoot.GetComponentsInChildren<TwoBoneIKConstraint>(true))
            {
                if (ik.name.Contains("LeftArmIK"))
                {
                    _leftHandIK = ik;
                    if (leftHandGrip != null) ik.data.target = leftHandGrip;
                }
                else if (ik.name.Contains("RightArmIK"))
                {
                    _rightHandIK = ik;
                    _rightHandTarget = ik.data.target;
                }
            }

            foreach (var mac in visualRoot.GetComponentsInChildren<MultiAimConstraint>(true))
            {
                if (mac.name.Contains("AimRightHand"))
                {
                    _rightHandAim = mac;
                    break;
                }
            }

            rig.Build();
        }
    }

    // --- Per-frame updates for buff effects and remote copies ---

    void Update()
    {
        if (npc == null || !npc.IsSpawned) return;

        if (npc.IsOwner)
        {
            SyncBuffEffects();
            return;
        }

        if (npc.IsServer)
        {
            // Dedicated server has nothing to render
            if (!npc.IsClient) return;

            UpdateAnimations(Time.deltaTime);
            SyncBuffEffects();
            return;
        }

        // Remote copy on another client: locally simulate grounding and visuals
        HandleTimers(Time.deltaTime);
        CheckGround(Time.deltaTime);
        isSprinting = npc.IsClimbingNet.Value || Vector3.ProjectOnPlane(velocity, upAxis).magnitude > sprintSpeed * 0.8f;
        isWallClimbing = npc.IsClimbingNet.Value;
        isWallClimbingVisual = isWallClimbing;

        if (characterModel != null)
        {
            if (!isWallClimbing && meshFwd.sqrMagnitude < 0.01f)
            {
                Quaternion bodyYaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                Vector3 fwd = Vector3.ProjectOnPlane(bodyYaw * Vector3.forward, upAxis);
                if (fwd.sqrMagnitude < 0.001f)
                {
                    Vector3 right = Vector3.ProjectOnPlane(bodyYaw * Vector3.right, upAxis).normalized;
                    if (right.sqrMagnitude > 0.001f)
                        fwd = Vector3.Cross(right, upAxis).normalized;
                }
                if (fwd.sqrMagnitude > 0.001f)
                    meshFwd = fwd.normalized;
            }
            if (meshFwd.sqrMagnitude > 0.001f)
                characterModel.rotation = Quaternion.LookRotation(meshFwd, upAxis);
        }

        float dt = Time.deltaTime;
        if (isWallClimbing)
            verticalVelocity = 0f;
        else if (isDashing)
            verticalVelocity = 0f;
        else if (isGliding)
            verticalVelocity = Mathf.Lerp(verticalVelocity, glideGravity, 4f * dt);
        else if (isWallRunning)
            verticalVelocity = Mathf.Lerp(verticalVelocity, wallRunGravity, 4f * dt);
        else if (!isGrounded)
            verticalVelocity += gravity * dt;
        verticalVelocity = Mathf.Max(verticalVelocity, -30f);

        UpdateAnimations(dt);
        SyncBuffEffects();
    }

    // Start/stop buff and climb particle effects on state changes
    void SyncBuffEffects()
    {
        bool speedActive = npc.IsSpeedBuffActive.Value;
        bool jumpActive = npc.IsJumpBuffActive.Value;

        if (speedActive != _wasSpeedActive)
        {
            _wasSpeedActive = speedActive;
            if (speedEffect != null)
            {
                if (speedActive) speedEffect.Play(true);
                else speedEffect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        if (jumpActive != _wasJumpActive)
        {
            _wasJumpActive = jumpActive;
            if (jumpEffect != null)
            {
                if (jumpActive) jumpEffect.Play(true);
                else jumpEffect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        bool climbActive = isWallClimbing || npc.IsClimbingNet.Value;
        if (climbActive != _wasClimbActive)
        {
            _wasClimbActive = climbActive;
            if (climbEffect != null)
            {
                if (climbActive) climbEffect.Play(true);
                else climbEffect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        if (trailEffect != null)
        {
            var emission = trailEffect.emission;
            emission.enabled = isSprinting || isWallClimbing;
        }
    }

    public void TriggerHitReaction(bool heavyHit = false)
    {
        if (animator == null) return;
        if (_isDead) return;

        npc?.GetComponent<PlayerEmoteController>()?.InterruptEmote();

        // Don't interrupt attacks with hit reactions
        if (animator.GetCurrentAnimatorStateInfo(meleeLayerIndex).IsTag("Attack")) return;

        animator.SetTrigger(heavyHit ? "HitHeavy" : "HitLight");
        animator.ResetTrigger("EmotePlay");
        animator.SetBool("EmoteInterrupted", true);
    }

    public void TriggerDeath()
    {
        if (animator == null) return;
        if (_isDead) return;
        _isDead = true;

        npc?.GetComponent<PlayerEmoteController>()?.InterruptEmote();

        animator.SetLayerWeight(meleeLayerIndex, 0f);
        animator.SetLayerWeight(rangedLayerIndex, 0f);
        animator.SetLayerWeight(emoteLayerIndex, 0f);
        animator.SetLayerWeight(reactionLayerIndex, 0f);
        animator.SetLayerWeight(deathLayerIndex, 1f);

        int deathVariants = globalAnimConfig != null && globalAnimConfig.deathTriggers.Length != 0
            ? globalAnimConfig.deathTriggers.Length
            : 1;
        animator.SetInteger("DeathType", Random.Range(0, deathVariants));

        string deathTrigger = globalAnimConfig != null ? globalAnimConfig.RandomDeathTrigger() : "Death";
        animator.SetTrigger(deathTrigger);

        if (TryGetComponent(out CharacterController controller))
            controller.enabled = false;
    }

    // --- Animator ---

    public void UpdateAnimations(float deltaTime)
    {
        if (animator == null) return;

        Vector3 horizVel = Vector3.ProjectOnPlane(velocity, upAxis);
        float horizSpeed = isWallClimbing ? velocity.magnitude : horizVel.magnitude;
        bool isMoving = horizSpeed > 0.1f;
        bool actuallySprinting = isSprinting && isMoving;

        animator.SetBool("IsSprinting", actuallySprinting || isWallClimbing);
        animator.SetBool("IsMoving", isMoving || isWallClimbing);
        animator.SetBool("IsGrounded", isGrounded || isWallClimbing);
        animator.SetBool("IsClimbing", isWallClimbing);
        animator.SetBool("IsGliding", isGliding);

        animator.SetFloat("AimPitch", lookInputCameraPitch);

        // Decompose velocity along the surface basis instead of world axes so
        // locomotion animations stay correct on tilted or inverted gravity.
        if (isWallClimbing)
        {
            // Climbing always plays the forward locomotion, scaled by climb speed
            float climbSpeedMult = velocity.magnitude / baseSprintSpeed * runAnimBaseSpeed * climbAnimBaseSpeed;
            animator.SetFloat("ForwardSpeed", 1f, 0.1f, deltaTime);
            animator.SetFloat("StrafeSpeed", 0f, 0.1f, deltaTime);
            animator.SetFloat("RunMultiplier", climbSpeedMult);
            animator.SetFloat("WalkMultiplier", climbSpeedMult);
            animator.SetFloat("VerticalVelocity", 0f);
            UpdateAimRig(deltaTime);
            UpdateFootsteps();
            return;
        }

        // Compute animation speeds and directional multipliers via surface planar components
        GetSurfaceBasis(out Vector3 surfaceFwd, out Vector3 surfaceRight);
        Vector3 horizVelocity = Vector3.ProjectOnPlane(velocity, upAxis);
        float surfaceForwardSpeed = Vector3.Dot(horizVelocity, surfaceFwd);
        float surfaceStrafeSpeed = Vector3.Dot(horizVelocity, surfaceRight);

        float nSprint = baseSprintSpeed > 0f ? baseSprintSpeed : 1f;
        float nWalk = baseWalkSpeed > 0f ? baseWalkSpeed : 1f;

        // ForwardSpeed is normalized by sprint speed while sprinting, by walk speed otherwise.
        float forwardClipDamp = actuallySprinting
            ? Mathf.Clamp(surfaceForwardSpeed / nSprint, -1f, 1f)
            : Mathf.Clamp(surfaceForwardSpeed / nWalk, -1f, 1f);

        float strafePlayDamp = actuallySprinting ? 1f : 0.6f;
        float strafeClipDamp = Mathf.Clamp(surfaceStrafeSpeed / nWalk * strafePlayDamp, -1f, 1f);

        // Strafe animation only in camera-locked or steer mode.
        if (IsInFortniteMode() || steerPlayer)
            strafeClipDamp = Mathf.Clamp(surfaceStrafeSpeed / nWalk * strafePlayDamp, -1f, 1f);
        else
            strafeClipDamp = 0f;

        animator.SetFloat("ForwardSpeed", forwardClipDamp, 0.1f, deltaTime);
        animator.SetFloat("StrafeSpeed", strafeClipDamp, 0.1f, deltaTime);

        if (isMoving)
        {
            isIdleDecided = false; // Reset idle so new roll happens when player stops
            idleTimer = 0f;
            // No locomotion playback while airborne
            bool inAirNoClimb = !isGrounded && !isWallClimbing && !isWallRunning && !isGliding;
            bool inAirGlide = isGliding && !isGrounded;
            if (inAirNoClimb || inAirGlide)
            {
                animator.SetFloat("WalkMultiplier", 0f);
                animator.SetFloat("RunMultiplier", 0f);
            }
            else
            {
                // Playback speed is actual speed over the base walk/sprint speed.
                float walkSpeedAnim = horizSpeed / baseWalkSpeed * walkAnimBaseSpeed;
                float runSpeedAnim = horizSpeed / baseSprintSpeed * runAnimBaseSpeed;
                animator.SetFloat("WalkMultiplier", walkSpeedAnim);
                animator.SetFloat("RunMultiplier", runSpeedAnim);
            }
        }
        else
        {
            // Idle: pick a random idle style and hold it until the next movement or re-roll
            animator.SetFloat("WalkMultiplier", 0f);
            animator.SetFloat("RunMultiplier", 0f);
            animator.SetFloat("ForwardSpeed", 0f, 0.15f, deltaTime);
            animator.SetFloat("StrafeSpeed", 0f, 0.15f, deltaTime);

            // Weighted roll: ~70% idle 0, ~20% idle 1, ~10% idle 2. Re-rolled every 7 seconds.
            idleTimer += deltaTime;
            if (idleTimer > 7f) { isIdleDecided = false; idleTimer = 0f; }
            if (!isIdleDecided)
            {
                isIdleDecided = true;
                float roll = Random.value;
                float idleType = roll <= 0.1f ? 2f : (roll <= 0.3f ? 1f : 0f);
                animator.SetFloat("IdleType", idleType);
            }
        }

        float vertVelForAnim = verticalVelocity;
        if (isGrounded)
            vertVelForAnim = 0f;

        animator.SetFloat("VerticalVelocity", vertVelForAnim);

        UpdateAimRig(deltaTime);
        UpdateFootsteps();
    }

    public void SetPlatform(Transform platform)
    {
        _currentPlatform = platform;
        isRidingPlatform = platform != null;
        if (platform != null)
            verticalVelocity = 0f;
    }

    void UpdateFootsteps()
    {
        // Footsteps only when grounded or climbing, not while dashing or gliding
        if (!(isGrounded || isWallClimbing) || isDashing || isGliding)
        {
            lastStepPosition = transform.position;
            return;
        }

        // Reset distance when riding a platform (position delta is relative, not actual movement)
        if (_currentPlatform != null)
        {
            // Require actual velocity for footsteps - platform motion is not real movement
            if (Vector3.ProjectOnPlane(velocity, upAxis).magnitude < 0.5f)
            {
                // Reset lastStepPosition BEFORE the early return
                // so accumulated distance doesn't carry over from standing still
                lastStepPosition = transform.position;
                return;
            }
        }

        float moved = Vector3.Distance(transform.position, lastStepPosition);
        distanceTraveled += moved;
        lastStepPosition = transform.position;

        float stepThreshold = isWallClimbing ? climbStepDistance
                            : isSprinting ? runStepDistance
                            : walkStepDistance;

        if (distanceTraveled >= stepThreshold)
        {
            distanceTraveled = 0f;
            PlayFootstep();
        }
    }

    void PlayFootstep()
    {
        // Skip remote players' footsteps that are too far from the local player
        var localPlayer = NetworkPlayerController.GetLocalOwner();
        if (localPlayer != null && npc != null && !npc.IsOwner &&
            Vector3.Distance(transform.position, localPlayer.transform.position) > footstepMaxHearDistance)
            return;

        AudioClip[] clips = footstepConcrete;

        if (isWallClimbing)
        {
            Vector3 climbDir = meshFwd.sqrMagnitude > 0.01f ? meshFwd : transform.forward;
            if (Physics.Raycast(transform.position + upAxis * 0.5f, climbDir, out RaycastHit climbHit, 1f))
                clips = SurfaceClips(climbHit.collider.tag);
        }
        else
        {
            if (Physics.Raycast(transform.position + upAxis * 0.1f, -upAxis, out RaycastHit groundHit, 0.4f))
                clips = SurfaceClips(groundHit.collider.tag);
        }

        // Random clip, never same twice in a row
        int idx;
        do { idx = Random.Range(0, clips.Length); }
        while (clips.Length > 1 && idx == lastFootstepIndex);
        lastFootstepIndex = idx;

        float pitch = 1f + Random.Range(-footstepPitchVariance, footstepPitchVariance);
        AudioPool.Instance?.Play(clips[idx], transform.position, footstepVolume, pitch);
    }

    AudioClip[] SurfaceClips(string tag) => tag switch
    {
        "Metal" => footstepMetal.Length > 0 ? footstepMetal : footstepConcrete,
        "Wood" => footstepWood.Length > 0 ? footstepWood : footstepConcrete,
        "Glass" => footstepGlass.Length > 0 ? footstepGlass : footstepConcrete,
        _ => footstepConcrete
    };

    void LateUpdate()
    {
        if (npc == null || !npc.IsSpawned) return;
        if (currentWeapon == null) return;
        SetLayerWeights(currentWeapon.weaponAnimType);
    }

    public void SetLayerWeights(int type)
    {

        if (animator == null) return;

        bool isMelee = (type == 0 || type == 1);
        bool isRanged = (type >= 2);

        // Left hand IK only for two-handed ranged weapons
        bool isTwoHanded = isRanged && currentWeapon != null && currentWeapon.is2H;

        // LAYER RULES:
        // Melee types (0/1) = melee layer only
        // Ranged types (2+) = ranged layer + right hand IK/aim
        animator.SetLayerWeight(meleeLayerIndex, isMelee ? 1f : 0f);
        animator.SetLayerWeight(rangedLayerIndex, isRanged ? 1f : 0f);
        if (_rightHandIK != null) _rightHandIK.weight = isRanged ? 1f : 0f;
        if (_leftHandIK != null) _leftHandIK.weight = isTwoHanded ? 1f : 0f;
        if (_rightHandAim != null) _rightHandAim.weight = isRanged ? 1f : 0f;

        if (isMelee)
        {


            if (_rightHandAim != null) _rightHandAim.data.offset = Vector3.zero;
            // Reset any per-weapon grip offsets when switching to melee so sword
            // holding visual stays stable
            if (_rightHandTarget != null) _rightHandTarget.localPosition = Vector3.zero;

            if (_rightHandTarget != null) _rightHandTarget.localRotation = Quaternion.identity;
            if (weaponSocket != null) weaponSocket.localPosition = Vector3.zero;

            if (weaponSocket != null) weaponSocket.localRotation = Quaternion.identity;
            if (leftHandGrip != null) leftHandGrip.localPosition = Vector3.zero;
            if (leftHandGrip != null) leftHandGrip.localRotation = Quaternion.identity;
        }
        else if (currentWeapon != null && _activeConfig != null)
        {

            bool gripFound = false;
            foreach (var grip in _activeConfig.gripOverrides)
            {
                if (grip.weapon == currentWeapon)
                {

                    if (_rightHandAim != null) _rightHandAim.data.offset = grip.aimRotationOffset;
                    if (_rightHandTarget != null)
                    {
                        _rightHandTarget.localPosition = grip.rightHandLocalPosition;
                        _rightHandTarget.localEulerAngles = grip.rightHandLocalEuler;
                    }
                    if (weaponSocket != null)
                    {
                        weaponSocket.localPosition = grip.socketLocalPosition;
                        weaponSocket.localEulerAngles = grip.socketLocalEuler;
                    }
                    if (leftHandGrip != null)
                    {
                        leftHandGrip.localPosition = grip.leftHandLocalPosition;
                        leftHandGrip.localEulerAngles = grip.leftHandLocalEuler;
                    }
                    gripFound = true;
                    break;
                }
            }
            // Fallback: reset to weapon defaults, clear stale melee/prior overrides
            if (!gripFound)
            {
                if (_rightHandAim != null) _rightHandAim.data.offset = currentWeapon.aimRotationOffset;
                if (_rightHandTarget != null) _rightHandTarget.localPosition = Vector3.zero;
                if (_rightHandTarget != null) _rightHandTarget.localRotation = Quaternion.identity;
                if (weaponSocket != null) weaponSocket.localPosition = Vector3.zero;

                if (weaponSocket != null) weaponSocket.localRotation = Quaternion.identity;
                if (leftHandGrip != null) leftHandGrip.localPosition = Vector3.zero;
                if (leftHandGrip != null) leftHandGrip.localRotation = Quaternion.identity;
            }
        }
    }

    public void ApplyRemoteMetaState(bool groundedState, int jumpCount)
    {
        isGrounded = groundedState;
        _currentJumpCount = jumpCount;
        if (isGrounded && verticalVelocity < 0f)
            verticalVelocity = 0f;
    }


    //=================================================================
    // AIM RIG
    private void UpdateAimRig(float deltaTime)
    {
        if (aimTargetPoint == null) return;


        if (isWallClimbing)
        {
            // No aiming while climbing
            if (aimRig != null) aimRig.weight = 0f;
            return;
        }
        if (tpCam != null && !tpCam.fortniteCamera && !tpCam.publishedSteerMode)
        {
            if (aimRig != null)
            {
                // Non-local remote copies: partial aim for the lean, local/owner: 0
                float dampenedTarget = (npc != null && !npc.IsOwner) ? 0.3f : 0f;
                aimRig.weight = Mathf.Lerp(aimRig.weight, dampenedTarget, deltaTime * 8f);
            }
            Vector3 idleAimOrigin = transform.position + upAxis * 1.5f;
            Vector3 idleForward = characterModel != null
                ? Vector3.ProjectOnPlane(characterModel.forward, upAxis).normalized
                : transform.forward;
            aimTargetPoint.position = Vector3.MoveTowards(aimTargetPoint.position,
                idleAimOrigin + idleForward * 10f, 15f * deltaTime * Mathf.Max(1f, Vector3.Distance(aimTargetPoint.position, idleAimOrigin + idleForward * 10f) * 2f));
            targetPos = aimTargetPoint.position;
            return;
        }
        else
        {
            // Camera-locked/steer mode: drive weight directly
            // Non-local remote copies: partial aim lean
            if (aimRig != null)
            {
                float aimWeight = (npc != null && !npc.IsOwner) ? 0.6f : 1f;
                aimRig.weight = Mathf.Lerp(aimRig.weight, aimWeight, deltaTime * 8f);
            }
        }

        // Use character forward as aim baseline for all weapon types.

        // --- Compute aim origin ---
        Vector3 aimOrigin = transform.position + upAxis * 1.5f;

        Vector3 baseFwd;
        if (characterModel != null)
        {
            // Ground-projected body forward, same for swords AND guns,
            // anchored to body so strafe never rotates the aim upward/off-target.
            baseFwd = Vector3.ProjectOnPlane(characterModel.forward, upAxis);
            baseFwd = baseFwd.sqrMagnitude > 0.001f ? baseFwd.normalized : Vector3.forward;
        }
        else
        {
            Vector3 flatForward = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            Vector3 flatStrafe = Quaternion.Euler(0, yaw, 0) * Vector3.right;
            baseFwd = Vector3.ProjectOnPlane(flatForward, upAxis);
            if (baseFwd.sqrMagnitude < 0.001f)
                baseFwd = Vector3.Cross(flatStrafe, upAxis);
            baseFwd = baseFwd.sqrMagnitude > 0.001f ? baseFwd.normalized : Vector3.forward;
        }

        Vector3 finalAimDir;
        Vector3 aimTarget;

        if (npc != null && npc.IsOwner)
        {
            if (Camera.main == null)
                return;
            // --- Client aim: camera-locked ---

            Vector3 targetWorldPos;
            if (aimTargetOverlay != null)
            {
                Ray screenRay = Camera.main.ScreenPointToRay(aimTargetOverlay.position);
                if (Physics.Raycast(screenRay, out RaycastHit screenHit, 500f, aimRaycastMask))
                    targetWorldPos = screenHit.point;
                else
                    targetWorldPos = screenRay.GetPoint(20f);
            }
            else
            {
                targetWorldPos = Camera.main.transform.position + Camera.main.transform.forward * 20f;
            }

            // Calculate where player wants to look on screen
            Vector3 aimDirToTarget = (targetWorldPos - aimOrigin).normalized;
            Vector3 flatTargetFwd = Vector3.ProjectOnPlane(aimDirToTarget, upAxis);
            float pitchDeg = Mathf.Atan2(
                Vector3.Dot(aimDirToTarget, upAxis),
                Mathf.Max(flatTargetFwd.magnitude, 0.001f)) * Mathf.Rad2Deg;


            Vector3 targetFwd = flatTargetFwd.sqrMagnitude > 0.001f
                ? flatTargetFwd.normalized
                : baseFwd;

            // Clamp yaw rotation
            float yawDelta = Vector3.SignedAngle(baseFwd, targetFwd, upAxis);
            yawDelta += cameraRotationOffset.y;

            if (Mathf.Abs(yawDelta) > yawLimit)
                yawDelta = Mathf.Clamp(yawDelta, -yawLimit, yawLimit);

            Vector3 yawedFwd = Quaternion.AngleAxis(yawDelta, upAxis) * baseFwd;

            // Apply pitch
            float pitch = Mathf.Clamp(pitchDeg + pitchOffset, -pitchDownLimit, pitchUpLimit);
            float pitchRad = pitch * Mathf.Deg2Rad;

            finalAimDir = (yawedFwd * Mathf.Cos(pitchRad) + upAxis * Mathf.Sin(pitchRad)).normalized;

            // Find where the clamped aim direction hits the world
            if (Physics.Raycast(aimOrigin, finalAimDir, out RaycastHit aimHit, 500f, aimRaycastMask))
                aimTarget = aimOrigin + finalAimDir * Mathf.Max(aimHit.distance, 1.5f);
            else
                aimTarget = aimOrigin + finalAimDir * 20f;
        }
        else
        {
            // --- Non-owner aim: rebuild from synced camera yaw/pitch ---
            float syncYawDelta = Mathf.Clamp(Mathf.DeltaAngle(yaw, lookInputCameraYaw), -yawLimit, yawLimit);
            float syncPitchRad = Mathf.Clamp(lookInputCameraPitch, -pitchDownLimit, pitchUpLimit) * Mathf.Deg2Rad;
            finalAimDir = (Quaternion.AngleAxis(syncYawDelta, upAxis) * baseFwd * Mathf.Cos(syncPitchRad) +
                           upAxis * Mathf.Sin(syncPitchRad)).normalized;
            aimTarget = aimOrigin + finalAimDir * 20f;
        }

        // Move the aim target smoothly toward the computed point
        float aimMul = Mathf.Max(1f, Vector3.Distance(aimTargetPoint.position, aimTarget) * 2f);
        targetPos = Vector3.MoveTowards(
            aimTargetPoint.position,
            aimTarget,
            15f * deltaTime * aimMul
        );

        aimTargetPoint.position = targetPos;

        // If weight is near zero, park the target straight ahead
        if (aimRig != null && aimRig.weight < 0.05f)
        {
            aimTargetPoint.position = aimOrigin + baseFwd * 10f;
            targetPos = aimTargetPoint.position;
        }
    }

    void ToggleEffect(ParticleSystem ps, bool shouldBeActive)
    {
        if (ps == null) return;

        // Check the top-level system + any children controlling the visible particles
        var allSystems = ps.GetComponentsInChildren<ParticleSystem>(true);

        if (shouldBeActive)
        {
            foreach (var childPs in allSystems)
            {
                var emission = childPs.emission;
                emission.enabled = true;
            }

            if (!ps.isPlaying)
                ps.Play(true);  // true = withChildren
        }
        else
        {
            // Stop visible particles first, then disable emission
            if (ps.isPlaying)
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            foreach (var childPs in allSystems)
            {
                var emission = childPs.emission;
                emission.enabled = false;
            }
        }
    }

    /// <summary>
    /// Updates the runtime gravity based on an external source.
    /// </summary>
    /// <param name="gravityVector">The calculated custom gravity vector.</param>
    public void SetCustomGravity(Vector3 gravityVector)
    {
        if (gravityVector == Vector3.zero)
        {
            return;
        }

        gravityDirection = gravityVector.normalized;
        upAxis = -gravityDirection;
        _lastValidUpAxis = _customUpAxis = upAxis;
    }

    /// Teleport the player to a new position (for sphere gravity position updates)
    public void TeleportTo(Vector3 worldPosition)
    {
        cc.enabled = false;
        transform.position = worldPosition;
        cc.enabled = true;
        velocity = Vector3.zero;
        verticalVelocity = 0f;

    }
}
