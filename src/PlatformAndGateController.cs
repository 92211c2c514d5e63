using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// Server-authoritative lift: only the server moves the platform and gate and tracks riders, and
/// clients ease toward the replicated positions. Riders stay attached until their exit grace timer
/// runs out or they drift farther than unparentDistance.
/// </summary>
public class PlatformAndGateController : NetworkBehaviour
{
    [Header("Platform Movement")]
    public Transform pointA;
    public Transform pointB;
    public float moveSpeed = 5f;
    public float waitTime = 2f;

    [Header("Gate Settings")]
    public Transform gate;
    public float openHeight = 10f;
    public float gateTriggerDistance = 15f;
    public float gateMoveSpeed = 15f;

    [Header("Multiplayer Riding")]
    public float unparentDistance = 30f;
    private List<PrototypeArcadeController> _ridingPlayers = new List<PrototypeArcadeController>();

    /// <summary>
    /// Exit grace timers: a rider that leaves the trigger is only removed once
    /// its timer runs out, so a trigger that re-fires within the window keeps it attached.
    /// </summary>
    private List<PrototypeArcadeController> _graceKeys = new List<PrototypeArcadeController>();
    /// <summary>
    /// Kept index-aligned with _graceKeys: every add or remove must touch both lists at the same
    /// index.
    /// </summary>
    private List<float> _graceTimers = new List<float>();

    // Internal
    private Vector3 targetPos;
    private bool isWaiting = false;
    private Vector3 gateClosedLocalPos;
    private Vector3 gateOpenLocalPos;

    private Vector3 _lastPlatformPosition;
    /// <summary>
    /// Set on arrival and cleared by WaitRoutine, so one arrival starts exactly one wait coroutine.
    /// </summary>
    private bool _reachedTarget = false;

    // NetworkVariable replication (server writes, clients read)
    private NetworkVariable<Vector3> _netPlatformPos = new NetworkVariable<Vector3>(
        Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private NetworkVariable<Vector3> _netGateLocalPos = new NetworkVariable<Vector3>(
        Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    [Header("Audio")]
    public AudioSource elevatorAudio;

    /// <summary>
    /// Per-second rate scaled by deltaTime; at 60 fps each frame closes about 25/60, roughly 42%,
    /// of the remaining gap.
    /// </summary>
    private const float ClientLerpSpeed = 25f;

    /// <summary>Grace duration before removing a stepped-off rider.</summary>
    private const float ExitGrace = 0.4f;

    void Start()
    {
        if (pointB != null)
        {
            // Lift heads to pointB first; with pointB unset targetPos stays zero and the lift
            // moves toward the world origin.
            targetPos = pointB.position;
        }

        _lastPlatformPosition = transform.position;

        if (gate != null)
        {
            gateClosedLocalPos = gate.localPosition;
            // Open pose is the closed local pose raised by openHeight on the gate's local Y.
            gateOpenLocalPos = gateClosedLocalPos + new Vector3(0, openHeight, 0);
        }
    }

    public override void OnNetworkSpawn()
    {
        if (IsServer)
        {
            // Seeds the replicated values so late-joining clients start from the real pose rather
            // than from zero.
            _netPlatformPos.Value = transform.position;
            _netGateLocalPos.Value = gate != null ? gate.localPosition : Vector3.zero;
        }
    }

    void Update()
    {
        if (IsServer)
        {
            // --- Authoritative server logic ---
            // Update riding-player grace timers
            TickExitGraceTimers(Time.deltaTime);

            Vector3 before = transform.position;

            if (!isWaiting)
            {
                MovePlatform();
            }

            UpdateGate();

            // Delta computed from pre/post-move positions
            Vector3 frameDelta = transform.position - before;
            // Threshold on squared length: 0.000001 equals a movement of 0.001 units, so tiny
            // float jitter never drags riders.
            bool platformMoved = frameDelta.sqrMagnitude > 0.000001f;

            if (platformMoved)
            {
                ApplyDeltaToRiders(frameDelta);
            }
            // Runs every frame, even while waiting, so riders who walk far away still get
            // detached.
            HandleRiderSafety();

            // Publish state so all clients see the same position
            _netPlatformPos.Value = transform.position;
            _netGateLocalPos.Value = gate != null ? gate.localPosition : Vector3.zero;
        }
        else
        {
            // --- Client interpolation (no physics movement) ---
            transform.position = Vector3.Lerp(
                transform.position, _netPlatformPos.Value, Time.deltaTime * ClientLerpSpeed);

            if (gate != null)
            {
                gate.localPosition = Vector3.Lerp(
                    gate.localPosition, _netGateLocalPos.Value, Time.deltaTime * ClientLerpSpeed);
            }
        }
    }

    private void ApplyDeltaToRiders(Vector3 delta)
    {
        for (int i = _ridingPlayers.Count - 1; i >= 0; i--)
        {
            PrototypeArcadeController player = _ridingPlayers[i];
            if (player == null) { _ridingPlayers.RemoveAt(i); continue; }

            CharacterController cc = player.GetComponent<CharacterController>();
            if (cc != null && cc.enabled)
            {
                // Teleporting a CharacterController while it is enabled can be overridden by its
                // own internal position, so it is toggled off around the move.
                cc.enabled = false;
                player.transform.position += delta;
                cc.enabled = true;
            }
            else
            {
                player.transform.position += delta;
            }

            // Shift NetworkPlayerController's stored pose so it doesn't snap back next tick
            NetworkPlayerController npc = player.npc;
            if (npc != null)
            {
                // Both render poses move by the same delta so interpolation between them stays
                // unchanged.
                npc.renderPrevPosition += delta;
                npc.renderCurrPosition += delta;
            }
        }
    }

    void MovePlatform()
    {
        if (elevatorAudio != null && !elevatorAudio.isPlaying)
        {
            elevatorAudio.Play();
        }

            transform.position = Vector3.MoveTowards(transform.position,
            targetPos, moveSpeed * Time.deltaTime);

        // Only trigger wait once — guard against double-trigger from _reachedTarget/isWaiting coupling
        if (!isWaiting && !_reachedTarget && Vector3.Distance(transform.position, targetPos) < 0.01f)
        {
            _reachedTarget = true;
            // Audio is stopped inside the coroutine; the lift sits still for waitTime and then
            // reverses.
            StartCoroutine(WaitRoutine());
        }
    }

    System.Collections.IEnumerator WaitRoutine()
    {
        isWaiting = true;

        if (elevatorAudio != null)
        {
            elevatorAudio.Stop();
        }

        yield return new WaitForSeconds(waitTime);

        // Exact Vector3 equality, which holds because MovePlatform and this line only ever assign
        // pointA or pointB positions into targetPos. Needs both points set.
        targetPos = (targetPos == pointA.position) ? pointB.position : pointA.position;
        isWaiting = false;
        _reachedTarget = false;
    }

    void UpdateGate()
    {
        if (gate == null) return;

        Vector3 desired = gateClosedLocalPos;
        float dist = Vector3.Distance(transform.position, targetPos);

        if (dist <= gateTriggerDistance)
        {
            // Opening grows linearly as the lift nears its target: with a trigger distance of 15
            // and a distance of 6, t = 0.6 and the gate rises 60% of openHeight.
            float t = 1f - (dist / gateTriggerDistance);
            desired = Vector3.Lerp(gateClosedLocalPos, gateOpenLocalPos, t);
        }

        // Speed-capped, so the gate lags the desired pose and closes at the same rate when the
        // lift departs.
        gate.localPosition = Vector3.MoveTowards(
            gate.localPosition, desired, gateMoveSpeed * Time.deltaTime);
    }

    void OnTriggerEnter(Collider other)
    {
        if (!IsServer) return;

        PrototypeArcadeController arcade = other.GetComponentInParent<PrototypeArcadeController>();
        if (arcade == null) return;

        // A rider already attached who re-enters within the grace window stays attached: its
        // pending grace timer is cancelled.
        if (_ridingPlayers.Contains(arcade)) { RemoveGraceTimer(arcade); return; }

        // --- Direction check ---
        // Uses the player's up axis and velocity (velocity + verticalVelocity)
        // to tell a player stepping onto the surface from one touching it from below.
        Vector3 playerVelocity = arcade.velocity + arcade.upAxis * arcade.verticalVelocity;

        // dot: projection of the player's velocity along the direction from the player toward the platform.
        float dot = Vector3.Dot(
            (transform.position - arcade.transform.position).normalized,
            playerVelocity);

        // Wrong-side reject: if the player is physically below the platform,
        // reject unless they are moving toward it
        bool playerBelow = Vector3.Dot(arcade.transform.position - transform.position,
                                       arcade.upAxis) < -0.5f;
        // A rider below is accepted only with at least 0.5 speed directed at the platform centre.
        if (playerBelow && dot < 0.5f) return;

        // The grace timer is cleared before adding, so a stale timer cannot later detach a fresh
        // rider.
        RemoveGraceTimer(arcade);
        _ridingPlayers.Add(arcade);
        arcade.SetPlatform(transform);
        arcade.isRidingPlatform = true;
        // Zeroes fall speed so landing on the moving lift causes no bounce.
        arcade.verticalVelocity = 0f;
    }

    void OnTriggerExit(Collider other)
    {
        if (!IsServer) return;

        PrototypeArcadeController arcade = other.GetComponentInParent<PrototypeArcadeController>();
        if (arcade == null) return;

        if (!_ridingPlayers.Contains(arcade)) return;

        // Grace timer instead of instant removal — prevents flicker when player
        // walks off the edge and a collider re-fires within the grace window
        int existing = _graceKeys.IndexOf(arcade);
        if (existing >= 0)
        {
            // Repeated exits restart the window instead of stacking a second timer.
            _graceTimers[existing] = ExitGrace;
        }
        else
        {
            _graceKeys.Add(arcade);
            _graceTimers.Add(ExitGrace);
        }
    }

    private void TickExitGraceTimers(float dt)
    {
        // Iterates backwards because expired entries are removed in place.
        for (int i = _graceKeys.Count - 1; i >= 0; i--)
        {
            _graceTimers[i] -= dt;
            if (_graceTimers[i] <= 0f)
            {
                PrototypeArcadeController key = _graceKeys[i];
                _graceKeys.RemoveAt(i);
                _graceTimers.RemoveAt(i);

                // The rider may already have been dropped by HandleRiderSafety; then only the
                // timer is discarded.
                if (_ridingPlayers.Contains(key))
                {
                    key.SetPlatform(null);
                    key.isRidingPlatform = false;
                    _ridingPlayers.Remove(key);
                }
            }
        }
    }

    private void RemoveGraceTimer(PrototypeArcadeController arcade)
    {
        int idx = _graceKeys.IndexOf(arcade);
        if (idx >= 0)
        {
            _graceKeys.RemoveAt(idx);
            _graceTimers.RemoveAt(idx);
        }
    }

    void HandleRiderSafety()
    {
        for (int i = _ridingPlayers.Count - 1; i >= 0; i--)
        {
            PrototypeArcadeController p = _ridingPlayers[i];
            if (p == null) { _ridingPlayers.RemoveAt(i); continue; }

            if (Vector3.Distance(transform.position, p.transform.position) > unparentDistance)
            {
                p.SetPlatform(null);
                p.isRidingPlatform = false;
                _ridingPlayers.RemoveAt(i);
            }
        }
    }
}
