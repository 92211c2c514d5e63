using UnityEngine;

public class LocalVisualSmoother : MonoBehaviour
{
    [Header("Setup")]
    public Transform visualRoot;

    [Header("Settings")]
    public float smoothSpeed = 25f;
    public float rotationSmoothSpeed = 25f;

    private Transform physicsParent;
    private Vector3 targetLocalPos;
    private Quaternion _lastDesiredRot = Quaternion.identity;

    // Tracks the previous frame's wall-climb state so we can detect exit.
    // When transitioning OUT of wall-climb visual (gravity restored to world),
    // we must snap rotation first so Slerp doesn't rotate in the old orientation.
    private bool _wasWallClimbingVisual = false;

    public Transform meshSocket;
    [SerializeField] PrototypeArcadeController arcade;

    private void Start()
    {
        // Cache our logical parent
        physicsParent = transform;

        if (visualRoot != null)
        {
            // Cache the original offset from the configured root (e.g., 0, 2, 0)
            targetLocalPos = visualRoot.localPosition;

            // Detach the visualRoot from the player so it stops rotating with physics!
            // Passing null tells Unity to make it exist independently in world-space.
            visualRoot.SetParent(null);
            // Once detached, the visual no longer goes away with the player's scene, so OnDestroy
            // must destroy it by hand.
            DontDestroyOnLoad(visualRoot.gameObject);
            var rb = visualRoot.gameObject.GetComponent<Rigidbody>();
            if (rb == null)
            {
                rb = visualRoot.gameObject.AddComponent<Rigidbody>();
            }
            // Kinematic with gravity off, so physics never moves the visual; only this script
            // positions it.
            rb.isKinematic = true;
            rb.useGravity = false;
        }
        _lastDesiredRot = Quaternion.identity;
    }

    public void SwapMesh(Transform newMesh)
    {
        // Old children stay in place when there is nothing to swap in or no socket.
        if (newMesh == null || meshSocket == null) return;

        // Destroy old body visuals in the exact target role
        for (int i = meshSocket.childCount - 1; i >= 0; i--)
        {
            // Destroy is deferred to the end of the frame, so the old children are still counted
            // until then; looping backwards keeps the indices valid.
            Destroy(meshSocket.GetChild(i).gameObject);
        }

        // Parent precisely and normalize local transforms so it drops right where the bundle was placed
        newMesh.SetParent(meshSocket, false);
        newMesh.localPosition = Vector3.zero;
        newMesh.localRotation = Quaternion.identity;

        // Ensure character animator bindings match the new mesh asset
        if (arcade != null)
        {
            arcade.AutoSetupVisualMesh();
        }
    }

    /// <summary>Slerp using the short arc (handles quaternion double-cover).</summary>
    private static Quaternion ShortSlerp(Quaternion from, Quaternion to, float t)
    {
        // q and -q stand for the same rotation; flipping keeps Slerp on the shorter path instead
        // of spinning the long way round.
        if (Quaternion.Dot(from, to) < 0f)
            to = new Quaternion(-to.x, -to.y, -to.z, -to.w);
        return Quaternion.Slerp(from, to, t);
    }

    private void LateUpdate()
    {
        if (visualRoot == null || physicsParent == null) return;

        // Every step below reads arcade and arcade.npc, so nothing moves until both exist.
        if (arcade == null || arcade.npc == null) return;

        // --- MANUAL DEATH VISUALIZATION ---
        if (arcade._isDead)
        {
            // Freeze current dynamic rotation facing
            Vector3 frozenDir = arcade.characterModel != null ? Vector3.ProjectOnPlane(arcade.characterModel.forward, arcade.upAxis) : Vector3.ProjectOnPlane(physicsParent.forward, arcade.upAxis);
            if (frozenDir.sqrMagnitude > 0.001f)
            {
                visualRoot.rotation = Quaternion.LookRotation(frozenDir.normalized, arcade.upAxis);
            }

            // While dead the position is left where it was and only the facing is updated.
            return; // Stop executing LateUpdate logic completely!
        }

        // -------------------------------------------------------------
        // 1. POSITION (Projected Up + Proportional Heuristics)
        // -------------------------------------------------------------
        // Calculate adaptive vertical clearance height mapped straight to avatar's dynamic scale!
        float footOffset = arcade.GetVisualFootOffset();
        // The offset follows the current gravity axis, so it still lifts the mesh off the surface
        // when up is not world up.
        Vector3 localNormalOffset = (arcade.upAxis * (footOffset + arcade.meshNormalLocalY));

        // Owner and server interpolate prev→curr physics state; other clients
        // read the physics parent position directly.
        Vector3 targetPos;
        // renderAlpha blends the previous and current physics positions; at 0.25 the mesh is a
        // quarter of the way from prev to curr.
        if (arcade.npc.IsOwner || arcade.npc.IsServer)
        {
            Vector3 p = arcade.npc.renderPrevPosition + localNormalOffset;
            Vector3 c = arcade.npc.renderCurrPosition + localNormalOffset;
            targetPos = Vector3.Lerp(p, c, arcade.npc.renderAlpha);
        }

        else
        {
            targetPos = physicsParent.position + localNormalOffset;
        }

        visualRoot.position = targetPos;

        // -------------------------------------------------------------
        // 2. ROTATION — Two separate paths for the target rotation
        //
        // WALL-CLIMB: up axis as forward, character forward as (negated) up.
        //
        // NORMAL (non-climb):
        //   Remote players use the replicated mesh forward; the owner uses
        //   the characterModel forward projected onto the gravity plane.
        // -------------------------------------------------------------
        bool justExitedWallClimb = _wasWallClimbingVisual && !arcade.isWallClimbingVisual;
        _wasWallClimbingVisual = arcade.isWallClimbingVisual;

        Vector3 gravityUpAxis = arcade.upAxis;

        Quaternion desiredRot;
        if (arcade.isWallClimbingVisual)
        {
            // --- WALL CLIMB PATH ---
            Vector3 targetDirection = arcade.characterModel != null ? arcade.characterModel.forward : Vector3.ProjectOnPlane(physicsParent.forward, gravityUpAxis).normalized;
            // Pointing forward along up and using the negated model forward as up lays the mesh
            // flat against the wall.
            desiredRot = Quaternion.LookRotation(gravityUpAxis, -targetDirection);
        }
        else
        {
            // --- NORMAL GROUND PATH (Flat Snap) ---
            Vector3 desiredForward;
                if (!arcade.npc.IsOwner)
                {
                desiredForward = arcade.meshFwd.sqrMagnitude > 0.001f ? arcade.meshFwd : Vector3.ProjectOnPlane(physicsParent.forward, gravityUpAxis);
                // When both the replicated forward and the projected parent forward are near zero,
                // the unprojected parent forward is used so LookRotation never gets a zero vector.
                desiredForward = desiredForward.sqrMagnitude > 0.001f ? desiredForward.normalized : physicsParent.forward;
            }
            else
            {
                // Read character model forward, never the yaw-locked physics parent.
                desiredForward = arcade.characterModel != null ? Vector3.ProjectOnPlane(arcade.characterModel.forward, gravityUpAxis) : Vector3.ProjectOnPlane(physicsParent.forward, gravityUpAxis);
                desiredForward = desiredForward.sqrMagnitude > 0.001f ? desiredForward.normalized : physicsParent.forward;
            }
            desiredRot = Quaternion.LookRotation(desiredForward, gravityUpAxis);
        }

        // Dot-product continuity guard: keep the incoming target on the same
        // hemisphere as the last target, so the two quaternion representations
        // of the same rotation don't produce phantom "huge angle" reads.
        if (Quaternion.Dot(_lastDesiredRot, desiredRot) < 0f)
        {
            desiredRot = new Quaternion(-desiredRot.x, -desiredRot.y, -desiredRot.z, -desiredRot.w);
        }
        // Stored after the flip so the next frame's check compares against the same
        // representation.
        _lastDesiredRot = desiredRot;

        // --- INSTANT WALL-CLIMB ROTATION SNAP ON EXIT ---
        // The exact frame the character exits wall-climb, the target switches
        // from the wall-surface rotation to the ground-forward rotation.
        // Snapping here makes the transition Slerp-free.
        if (justExitedWallClimb)
        {
            // Snaps straight to the new target here, not just before a Slerp.
            visualRoot.rotation = _lastDesiredRot;
        }
        else
        {
            // --- DYNAMIC CATCH-UP SMOOTHING (using ShortSlerp) ---
            // Detect 90°+ swing angles to apply a temporary speed burst so the
            // visual rotation keeps up with rapid WASD input — prevents mesh lag.
            float angleDelta = Quaternion.Angle(visualRoot.rotation, _lastDesiredRot);
            // Above 90 degrees the speed grows with the angle: at 180 degrees it is 4 times
            // rotationSmoothSpeed. At 90 degrees or less it stays at the base speed.
            float currentRotSpeed = (angleDelta > 90f) ? (rotationSmoothSpeed * (angleDelta / 45f)) : rotationSmoothSpeed;

            // Unified smoothing pass on lastDesiredRot to match the speed
            visualRoot.rotation = ShortSlerp(visualRoot.rotation, _lastDesiredRot, Time.deltaTime * currentRotSpeed);
        }
        
    }

    /// <summary>
    /// Absorb a sudden position change by shifting the detached visual root by the given delta.
    /// </summary>
    public void AbsorbPositionJump(Vector3 delta)
    {
        // Shifting the visual by the same amount keeps its offset from the physics body, so no lag
        // shows up as the body jumps.
        if (visualRoot != null)
            visualRoot.position += delta;
    }

    private void OnDestroy()
    {
        if (visualRoot != null && visualRoot.gameObject != null)
        {
            Destroy(visualRoot.gameObject); // Clean cleanup of the detached visual clone
        }
    }
}
