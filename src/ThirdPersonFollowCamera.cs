using UnityEngine;

using UnityEngine.InputSystem;

[RequireComponent(typeof(Camera))]
public class ThirdPersonFollowCamera : MonoBehaviour
{
    /// <summary>
    /// Rotation whose up follows the player's upAxis. Yaw, pitch and pivot offset are all measured
    /// in this frame.
    /// </summary>
    private Quaternion camGravityAlignment = Quaternion.identity;

    [Header("Camera Lerp Speed")]
    public float cameraLerpSpeed = 12f;
    [Range(0f, 180f)]
    public float fortniteAngleThreshold = 110f;

    [HideInInspector] public float publishedYaw;
    [HideInInspector] public bool publishedSteerMode;

    [Header("Fortnite Mode")]
    public bool fortniteCamera = false;

    [Header("Input Safety")]
    public float maxLookDegreesPerFrame = 12f;
    [Header("Orbit")]
    public float mouseSensitivity = 1.6f;
    public float orbitSmoothTime = 0.06f;

    public float pitch = 10f;
    public float minPitch = -10f;
    public float maxPitch = 60f;

    [Header("Distance / Zoom")]
    public float distance = 3.5f;
    public float minDistance = 1f;
    public float maxDistance = 5f;
    public float zoomSpeed = 1f;

    [Header("Steering")]
    public bool steerOnRightClick = true;
    public Vector3 pivotOffset = new Vector3(0f, 0.2f, 0f);

    [Header("Target")]
    public Transform targetPivot;

    [SerializeField] float desiredDistance = 6f;

    /// <summary>
    /// -1 means no finger is tracking look.
    /// </summary>
    int lookFingerId = -1;

    [Header("Camera Collision")]
    public float collisionRadius = 0.25f;
    public float collisionBuffer = 0.2f;
    public float maxDistanceChangePerSecond = 6f;

    float yaw;
    float yawVelocity;
    float pitchVelocity;

    float currentDistance;
    float distanceVelocity;

    Vector2 pendingLookInput;
    float pendingZoomDelta;

    Vector2 lastLookPosition;
    Vector2 lookVelocity;
    float smoothedPinchDelta;

    Vector2 filteredLook;
    Vector2 lookFilterVelocity;

    [Header("Look Input Smoothing")]
    [SerializeField] float lookSmoothTime = 0.04f;

    NetworkPlayerController cachedLocalPlayer;
    NetworkPlayerController cachedPlayer;
    LayerMask collisionMask;

    [HideInInspector] public Camera cam;   // keep this public

    Vector2 smoothedLook;
    Vector2 smoothedLookVelocity;

    [Header("FOV Kick")]
    public float baseFOV = 60f;
    public float sprintFOV = 75f;
    public float fovLerpSpeed = 5f;
    float targetFOV;

    [Header("Juice - Shake")]
    float shakeIntensity;
    float shakeDecay = 5f;

    [Header("Juice - Speed Blur")]
    public CanvasGroup speedBlurGroup;
    public float blurFadeSpeed = 4f;

    [Header("Mobile Support")]
    public bool useMobileInput = true;
    public float autoAlignDelay = 0.5f;
    public float autoAlignSpeed = 90f;
    float _lastManualLookTime;

    // Extra distance added on top of desiredDistance while the player is
    // wall-climbing, so the camera pulls back and the wall stays visible.
    float wallClimbDistanceBonus;
    float wallClimbDistanceBonusVel;

    public float camGravityAlignSpeed = 360f;

    public Vector3 CameraForwardFlat
    {
        get
        {
            var prototypeController = cachedPlayer?.GetComponentInChildren<PrototypeArcadeController>();
            var player = FindLocalPlayerController();

            Vector3 upAxis = Vector3.up;
            if (player != null && prototypeController != null)
                upAxis = prototypeController.upAxis;

            Vector3 gravForward = camGravityAlignment * Vector3.forward;
            Vector3 gravRight = camGravityAlignment * Vector3.right;

            Vector3 flatForward = Vector3.ProjectOnPlane(gravForward, upAxis);
            // Fallback chain for when the aligned forward lies along the up axis: the aligned
            // right, then the transform's forward, then world forward.
            if (flatForward.sqrMagnitude < 0.001f)
            {
                flatForward = Vector3.ProjectOnPlane(gravRight, upAxis);
                if (flatForward.sqrMagnitude < 0.001f)
                    flatForward = Vector3.ProjectOnPlane(transform.forward, upAxis);
            }

            if (flatForward.sqrMagnitude < 0.001f)
                return Vector3.forward;

            flatForward.Normalize();

            // Yaw turns around the player's upAxis here, while LateUpdate turns around the
            // camera's gravity-aligned up. The two only agree once alignment has caught up.
            var yawRot = Quaternion.AngleAxis(yaw, upAxis);
            return (yawRot * flatForward).normalized;
        }
    }

    void Awake()
    {
        cam = GetComponent<Camera>();
    }

    void Start()
    {
        yaw = transform.eulerAngles.y;
        currentDistance = distance;
        collisionMask = LayerMask.GetMask("Default", "Environment", "Ground", "Wall");

        NetworkPlayerController localPlayer = NetworkPlayerController.GetLocalOwner();
        if (localPlayer != null)
        {
            // The aim origin is registered only if a local owner already exists when Start runs.
            localPlayer.RegisterAimOrigin(cam.transform);
        }
    }

    public void SetLookInput(Vector2 lookDelta)
    {
        // Overwrites any earlier value; only the last call before Update counts. When non-zero, it
        // replaces mouse and touch reads for that frame.
        pendingLookInput = lookDelta;
    }

    public void SetZoomDelta(float delta)
    {
        // Accumulates until Update applies it and resets it.
        pendingZoomDelta += delta;
    }

    void Update()
    {
        // ── Find owner FIRST, bail if not available ──
        NetworkPlayerController player = FindLocalPlayerController();
        // Non-owner instances skip all input, and the camera keeps its last state.
        if (player == null || !player.IsOwner) return;

        // ── INPUT RESOLUTION ──
        // 1. Determine the Raw Pointer/Touch Delta

        Vector2 look = Vector2.zero;

        if (pendingLookInput.sqrMagnitude > 0f)
        {
            look = pendingLookInput;
        }
        else
        {
            Vector2 managerLook = !useMobileInput && MobileInputManager.Instance != null
                ? MobileInputManager.Instance.LookDelta
                : Vector2.zero;
            Vector2 mouseLook = Mouse.current != null ? Mouse.current.delta.ReadValue() : Vector2.zero;
            look = managerLook + mouseLook;
        }

        // 2. Check Validity (Is the controlling finger valid?)
        bool lookFingerValid = false;
        if (lookFingerId != -1 && Touchscreen.current != null)
        {
            foreach (var touch in Touchscreen.current.touches)
            {
                if (touch.touchId.ReadValue() == lookFingerId && touch.press.isPressed)
                {
                    lookFingerValid = true;
                    break;
                }
            }
        }

        // Kill the momentum and lose the finger as soon as the UI steals it
        if (lookFingerId != -1 && !lookFingerValid)
        {
            lookFingerId = -1;
            lookVelocity = Vector2.zero;
        }

        // 3. Scan for Touches (Assignment & Movement)
        // A continuous scan that:
        // A) Ignores touches on UI.
        // B) Stays on the SAME finger ID until it lifts (preventing jump).
        // C) Re-acquires immediately if the current finger lifts (prevents dead spot).

        var activeTouches = new System.Collections.Generic.List<int>(2);

        if (useMobileInput && Touchscreen.current != null)
        {
            for (int i = 0; i < Touchscreen.current.touches.Count; i++)
            {
                var t = Touchscreen.current.touches[i];
                int id = t.touchId.ReadValue();

                // Release if finger lifted
                if (t.press.isPressed == false)
                {
                    if (id == lookFingerId) lookFingerId = -1;
                    continue;
                }

                var pos = t.position.ReadValue();

                // Ignore our Joystick finger
                if (MobileInputManager.Instance != null && id == MobileInputManager.Instance.GetJoystickFinger())
                    continue;

                // Ignore ANY UI touch (Buttons, UI Screen, Canvas)
                if (UnityEngine.EventSystems.EventSystem.current != null &&
                    UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject(id))
                    continue;

                // COLLECT ACTIVE TOUCHES (For Pinch Zoom)
                if (activeTouches.Count < 2)
                    activeTouches.Add(i);

                // Acquire Look Finger (Right half, not over UI)
                if (lookFingerId == -1)
                {
                    // Only a finger that starts on the right half is acquired. Once held, it stays
                    // the look finger even if it slides left.
                    if (pos.x >= Screen.width * 0.5f)
                    {
                        lookFingerId = id;
                        // Seeding the last position on acquisition makes the first delta zero, so
                        // a new finger does not jump the view.
                        lastLookPosition = pos;
                    }
                }

                // Process Look Delta
                if (id == lookFingerId)
                {
                    Vector2 rawDelta = pos - lastLookPosition;
                    lastLookPosition = pos;
                    rawDelta = Vector2.ClampMagnitude(rawDelta, 120f);
                    look = Vector2.SmoothDamp(look, rawDelta, ref lookVelocity, 0.02f);
                }
            }
        }

        // PINCH ZOOM (If 2+ Fingers, independent of Look Finger)
        bool isPinching = false;
        // Takes the first two touches not filtered out above; these may include the look finger.
        if (activeTouches.Count >= 2)
        {
            var t1 = Touchscreen.current.touches[activeTouches[0]];
            var t2 = Touchscreen.current.touches[activeTouches[1]];

            bool t1Over = false;
            bool t2Over = false;
            if (UnityEngine.EventSystems.EventSystem.current != null)
            {
                t1Over = UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject(t1.touchId.ReadValue());
                t2Over = UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject(t2.touchId.ReadValue());
            }

            if (!t1Over && !t2Over)
            {
                Vector2 p1 = t1.position.ReadValue();
                Vector2 p2 = t2.position.ReadValue();

                Vector2 midPoint = (p1 + p2) * 0.5f;

                // If the midpoint of the pinch is on the left half of the screen, we don't zoom-lock the camera
                // because the midpoint is probably acting as a WASD joystick
                if (midPoint.x >= Screen.width * 0.5f)
                {
                    // The previous-frame positions are rebuilt from this frame's delta, so no
                    // pinch state has to be stored between frames.
                    Vector2 prevP1 = p1 - t1.delta.ReadValue();
                    Vector2 prevP2 = p2 - t2.delta.ReadValue();
                    float prevDist = (prevP1 - prevP2).magnitude;
                    float currDist = (p1 - p2).magnitude;

                    float pinchDelta = currDist - prevDist;

                    // The blend factor is about 0.25 per frame at 60 fps.
                    smoothedPinchDelta = Mathf.Lerp(smoothedPinchDelta, pinchDelta, Time.deltaTime * 15f);

                    if (Mathf.Abs(smoothedPinchDelta) > 0.01f)
                    {
                        isPinching = true;
                        // Spreading the fingers gives a positive delta, which shrinks
                        // desiredDistance. A 50 px spread adds 1, which moves the camera in by 1 ×
                        // zoomSpeed × 0.1 = 0.1 units.
                        SetZoomDelta(smoothedPinchDelta * 0.02f);
                    }
                }
            }
        }

        // Reset pending input buffer
        pendingLookInput = Vector2.zero;

        // Stop built-in micro-drift
        if (look.sqrMagnitude < 0.0001f)
            look = Vector2.zero;

        // A magnitude below 0.1 counts as no input.
        if (look.sqrMagnitude < 0.01f)
            look = Vector2.zero;

        // Scale touch look input relative to a 60 fps frame; a mouse delta already covers the whole frame.
        float deltaTimeMultiplier = Mathf.Max(Time.deltaTime, 0.0001f) / 0.016666668f;
        if (lookFingerId != -1)
            look *= deltaTimeMultiplier;

        // ─────────────────────────────────────────────────────────

        // 3. LOOK INPUT PAYLOAD CLAMPING
        // Hard safety cap applied to the raw input BEFORE smoothing and Fortnite snap detection.
        // ─────────────────────────────────────────────────────────
        float maxPayload = 120f;
        // Applied after the frame-rate scaling, so a 70 px touch delta at 30 fps becomes 140 and is
        // capped at 120.
        look.x = Mathf.Clamp(look.x, -maxPayload, maxPayload);
        look.y = Mathf.Clamp(look.y, -maxPayload, maxPayload);

        // Pre-filter deadzone on NORMALIZED payload.
        // This prevents tiny resting-finger movements from fighting the careful camera state machine.
        float lookDeadzone = 0.005f;
        // The threshold is on the squared length, so it zeroes magnitudes below about 0.07.
        if (look.sqrMagnitude < lookDeadzone)
        {
            look = Vector2.zero;
        }

        // 4A. RAW INPUT FILTERING
        // Low-pass filter on the already-normalized look payload.

        float filterDuration = 0.035f;

        filteredLook = Vector2.SmoothDamp(
            filteredLook,
            look,
            ref lookFilterVelocity,
            filterDuration
        );

        // 4B. FINAL CAMERA SMOOTHING (ORBIT EASE)

        smoothedLook = Vector2.SmoothDamp(
            smoothedLook,
            filteredLook,
            ref smoothedLookVelocity,
            lookSmoothTime
        );
        // If we just zoomed, kill any existing look momentum so the camera doesn't drift.
        if (isPinching)
            smoothedLook = Vector2.zero;

        // 5. RAW DEGREE MAPPING
        // Apply device-independent sensitivity and clamp the final degree output
        // to prevent wild spikes on tablets or extreme hardware.
        // Sensitivity applied and output degree-clamped to prevent speed spikes on rough fingers.
        float actualYawDelta = Mathf.Clamp(smoothedLook.x * mouseSensitivity, -maxLookDegreesPerFrame, maxLookDegreesPerFrame);
        float safePitchDelta = Mathf.Clamp(smoothedLook.y * mouseSensitivity, -maxLookDegreesPerFrame, maxLookDegreesPerFrame);

        // ─────────────────────────────────────────────────────────

        bool isMouseRightClickPressed = Mouse.current != null && Mouse.current.rightButton.isPressed;
        publishedSteerMode = steerOnRightClick && isMouseRightClickPressed;
        bool isSteerOrFortnite = fortniteCamera || publishedSteerMode;

        bool isAutoSteerPending = player != null && player.IsAutoSteerPending();
        yaw += actualYawDelta;

        pitch += safePitchDelta;
        pitch = Mathf.Clamp(pitch, minPitch, maxPitch);
        // ─────────────────────────────────────────────────────────

        // Get PrototypeArcadeController once per frame here.
        PrototypeArcadeController protoController = player.GetComponentInChildren<PrototypeArcadeController>();

        // Guard: player must be valid before we touch their controller

        if (isSteerOrFortnite && player != null)
        {
            float bodyYaw = player.CurrentYaw;
            // DeltaAngle returns -180..180, so a 350° vs 10° pair gives -20 rather than 340.
            float deltaYaw = Mathf.DeltaAngle(bodyYaw, yaw);

            // Holds the camera within fortniteAngleThreshold of the body. With the body at 0° and
            // a threshold of 110, a camera yaw of 130 is pulled back to 110. Zeroing both
            // SmoothDamp velocities stops stored momentum from pushing yaw past the limit again
            // next frame.
            if (Mathf.Abs(deltaYaw) > fortniteAngleThreshold)
            {
                yaw = bodyYaw + Mathf.Sign(deltaYaw) * fortniteAngleThreshold;
                smoothedLookVelocity = Vector2.zero;
                lookFilterVelocity = Vector2.zero;
            }

            // Uses deltaYaw from before the clamp above. With the default 110 this fires beyond
            // 105°, only when idle and no auto-steer is already pending.
            if (!isAutoSteerPending
                && player.IsIdle()
                && Mathf.Abs(deltaYaw) > (fortniteAngleThreshold - 5f))
            {
                player.RequestFortniteAutoTurn(yaw);
            }
        }

        publishedYaw = yaw;

        if (player != null)
            player.SetCameraYaw(yaw, publishedSteerMode, fortniteCamera, fortniteAngleThreshold);

        // ── ZOOM ──
        if (Mathf.Abs(pendingZoomDelta) > 0.001f)
        {
            desiredDistance = Mathf.Clamp(
                desiredDistance - (pendingZoomDelta * zoomSpeed * 0.1f),
                minDistance, maxDistance
            );
            pendingZoomDelta = 0f;
        }

        // ── FOV KICK ──
        // Uses the protoController fetched above.
        if (protoController != null)
        {
            // Add a dynamic fall kick based on vertical speed (falling fast)
            float fallKick = Mathf.Clamp(Mathf.Abs(protoController.verticalVelocity) * 0.2f, 0f, 10f);

            // 1. Base FOV math
            bool isHighSpeed = protoController.isSprinting || protoController.isWallClimbing;
            targetFOV = (isHighSpeed ? sprintFOV : baseFOV) + fallKick;

            // 2. Speed Blur logic
            if (speedBlurGroup != null)
            {
                float targetBlurAlpha = protoController.isSprinting || protoController.isWallClimbing ? 1f : 0f;

                // Extra blur if they are falling very fast
                if (Mathf.Abs(protoController.verticalVelocity) > 15f)
                {
                    targetBlurAlpha = 1f;
                }

                // Smoothly fade the blur in/out
                speedBlurGroup.alpha = Mathf.MoveTowards(speedBlurGroup.alpha, targetBlurAlpha, Time.deltaTime * blurFadeSpeed);
            }
        }
        else
        {
            targetFOV = baseFOV; // Fallback if the protoController is missing
        }

        // Eases toward the target each frame, which also pulls back any instant bump from
        // DoJumpPop.
        cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, targetFOV, fovLerpSpeed * Time.deltaTime);
    }

    bool IsLocalOwnerCamera()
    {
        var player = FindLocalPlayerController();
        return player != null && player.IsOwner;
    }

    void LateUpdate()
    {
        if (!IsLocalOwnerCamera()) return;
        if (targetPivot == null) return;

        var localPlayer = FindLocalPlayerController();

        if (localPlayer != null)
        {
            var ctrl = localPlayer.GetComponentInChildren<PrototypeArcadeController>();
            if (ctrl != null)
            {
                // Gently rotate camera alignment to match the player's upAxis
                Vector3 gravUp = camGravityAlignment * Vector3.up;
                Vector3 playerUp = ctrl.upAxis;
                float angle = Vector3.Angle(gravUp, playerUp);
                float speed = camGravityAlignSpeed * Time.deltaTime;
                if (angle > 0.01f)
                {
                    // Use current forward for LookRotation basis
                    Vector3 camForward = Vector3.ProjectOnPlane(camGravityAlignment * Vector3.forward, playerUp).normalized;
                    // The current forward is parallel to the new up after a 90° gravity change.
                    // Crossing right with up then gives a usable forward instead of a zero vector
                    // for LookRotation.
                    if (camForward.sqrMagnitude < 0.001f)
                        camForward = Vector3.Cross(camGravityAlignment * Vector3.right, playerUp).normalized;

                    Quaternion targetAlignment = Quaternion.LookRotation(camForward, playerUp);

                    // Hard-snap once misaligned past the threshold.
                    // Slow ease handles sub-increment drift; snap handles actual gravity switches.
                    camGravityAlignment = angle > 150f
                        ? targetAlignment
                        : Quaternion.RotateTowards(camGravityAlignment, targetAlignment, speed);
                }
            }
        }

        Vector3 upAxisCam = camGravityAlignment * Vector3.up;
        Vector3 forwardCam = camGravityAlignment * Vector3.forward;

        Quaternion flatRotation = Quaternion.AngleAxis(yaw, upAxisCam);
        Vector3 flatForward = flatRotation * forwardCam;
        Vector3 right = Vector3.Cross(upAxisCam, flatForward).normalized;

        Quaternion pitchRotation = Quaternion.AngleAxis(-pitch, right);
        Vector3 lookDirection = pitchRotation * -flatForward;

        Quaternion surfaceAwareYawRotation = Quaternion.AngleAxis(yaw, upAxisCam);
        // The offset follows both the surface orientation and the yaw, so "up" in pivotOffset
        // means up relative to gravity.
        Vector3 dynamicPivot = surfaceAwareYawRotation * (camGravityAlignment * pivotOffset);

        Vector3 baseTargetPos = targetPivot.position + dynamicPivot;

        transform.position = baseTargetPos + lookDirection * currentDistance;
        transform.rotation = Quaternion.LookRotation(-lookDirection, upAxisCam);

        // 4. DYNAMIC SHAKE & COLLISION LOGIC
        Vector3 shakeOffset = Vector3.zero;
        if (shakeIntensity > 0)
        {
            shakeOffset = Random.insideUnitSphere * shakeIntensity;
            shakeIntensity = Mathf.MoveTowards(shakeIntensity, 0f, Time.deltaTime * shakeDecay);
        }

        // Wall climb bonus is sourced from the local player's controller.
        PrototypeArcadeController protoControllerCam = cachedPlayer?.GetComponentInChildren<PrototypeArcadeController>();
        // The bonus is added after zoom clamping, so the total can exceed maxDistance: 5 + 3.5 =
        // 8.5.
        float targetWallBonus = protoControllerCam != null && protoControllerCam.isWallClimbing ? 3.5f : 0f;
        wallClimbDistanceBonus = Mathf.SmoothDamp(wallClimbDistanceBonus, targetWallBonus, ref wallClimbDistanceBonusVel, 0.3f);

        float finalDesiredDistance = desiredDistance + wallClimbDistanceBonus;

        float desiredDistanceMax = finalDesiredDistance;

        // Cast from the pivot, before shake, toward the camera, and no farther than the wanted
        // distance.
        if (Physics.SphereCast(
            baseTargetPos,
            collisionRadius,
            lookDirection,
            out RaycastHit hit,
            finalDesiredDistance,
            collisionMask,
            QueryTriggerInteraction.Ignore))
        {
            // A hit at 2.0 with a 0.2 buffer gives 1.8. The result never goes below minDistance,
            // even if the wall is closer.
            desiredDistanceMax = Mathf.Clamp(
                hit.distance - collisionBuffer,
                minDistance,
                finalDesiredDistance
            );
        }

        // Fast zoom-in when obstacle detected, slow zoom-out when clear
        float collisionZoomSpeed = desiredDistanceMax < currentDistance
            ? maxDistanceChangePerSecond * 5f
            : maxDistanceChangePerSecond;

        currentDistance = Mathf.Lerp(
            currentDistance,
            desiredDistanceMax,
            Time.deltaTime * collisionZoomSpeed
        );

        // Apply shake to final position
        if (shakeIntensity > 0)
        {
            baseTargetPos += shakeOffset;
        }

        transform.position = baseTargetPos + lookDirection * currentDistance;
        transform.rotation = Quaternion.LookRotation(-lookDirection, upAxisCam);
    }

    NetworkPlayerController FindLocalPlayerController()
    {
        // The cached player is reused only while it is still spawned and owned. Otherwise
        // AllPlayers is rescanned and the first owned, spawned entry wins.
        if (cachedPlayer != null && cachedPlayer.IsSpawned && cachedPlayer.IsOwner)
            return cachedPlayer;

        cachedPlayer = null;

        foreach (var p in NetworkPlayerController.AllPlayers)
        {
            if (p != null && p.IsOwner && p.IsSpawned)
            {
                cachedPlayer = p;
                break;
            }
        }

        return cachedPlayer;
    }

    public void ToggleFortniteCamera()
    {
        var player = FindLocalPlayerController();
        if (player == null || !player.IsOwner) return;

        // Just flip the bool and let Update() and LateUpdate() pick it up.
        fortniteCamera = !fortniteCamera;
    }

    public void SetZoomFraction(float t)
    {
        // t = 0 gives maxDistance and t = 1 gives minDistance.
        desiredDistance = Mathf.Lerp(minDistance, maxDistance, 1f - t);
    }

    /// <summary>
    /// Applies the same yaw, pitch and threshold rules as Update, but with mouse or pending input
    /// only. It has no touch, payload clamp or per-frame degree cap.
    /// </summary>
    public void RefreshPublishedYaw()
    {
        var player = FindLocalPlayerController();

        Vector2 look = pendingLookInput.sqrMagnitude > 0f
            ? pendingLookInput
            : (Mouse.current != null ? Mouse.current.delta.ReadValue() : Vector2.zero);

        pendingLookInput = Vector2.zero;

        if (look.sqrMagnitude < 0.0001f)
            look = Vector2.zero;

        smoothedLook = Vector2.SmoothDamp(
            smoothedLook,
            look,
            ref smoothedLookVelocity,
            lookSmoothTime
        );

        float actualYawDelta = smoothedLook.x * mouseSensitivity;
        float safePitchDelta = smoothedLook.y * mouseSensitivity;

        bool isMouseRightClickPressed = Mouse.current != null && Mouse.current.rightButton.isPressed;
        publishedSteerMode = steerOnRightClick && isMouseRightClickPressed;
        bool isSteerOrFortnite = fortniteCamera || publishedSteerMode;

        bool isAutoSteerPending = player != null && player.IsAutoSteerPending();
        yaw += actualYawDelta;

        pitch += safePitchDelta;
        pitch = Mathf.Clamp(pitch, minPitch, maxPitch);

        if (isSteerOrFortnite && player != null)
        {
            float bodyYaw = player.CurrentYaw;
            float deltaYaw = Mathf.DeltaAngle(bodyYaw, yaw);

            if (Mathf.Abs(deltaYaw) > fortniteAngleThreshold)
            {
                yaw = bodyYaw + Mathf.Sign(deltaYaw) * fortniteAngleThreshold;
                smoothedLookVelocity = Vector2.zero;
                lookFilterVelocity = Vector2.zero;
            }

            if (!isAutoSteerPending
                && player.IsIdle()
                && Mathf.Abs(deltaYaw) > (fortniteAngleThreshold - 5f))
            {
                player.RequestFortniteAutoTurn(yaw);
            }
        }

        publishedYaw = yaw;

        if (player != null)
            player.SetCameraYaw(yaw, publishedSteerMode, fortniteCamera, fortniteAngleThreshold);
    }

    void OnApplicationFocus(bool hasFocus)
    {
        // Clears the finger and the smoothing on focus loss, so returning focus does not replay
        // stale momentum.
        if (!hasFocus)
        {
            lookFingerId = -1;
            lookVelocity = Vector2.zero;
            filteredLook = Vector2.zero;
            smoothedLook = Vector2.zero;
        }
    }

    void OnApplicationPause(bool isPaused)
    {
        if (isPaused)
        {
            // Pause only drops the finger; the smoothed values remain.
            lookFingerId = -1;
            lookVelocity = Vector2.zero;
        }
    }

    /// <summary>
    /// Adds to the FOV at once; Update then eases it back toward targetFOV.
    /// </summary>
    public void DoJumpPop(float intensity = 5f) => cam.fieldOfView += intensity;
    /// <summary>
    /// Replaces rather than adds to the current shake. It decays at shakeDecay per second, so an
    /// intensity of 1 lasts 0.2 s.
    /// </summary>
    public void DoShake(float intensity) => shakeIntensity = intensity;

    public void ResetCamera()
    {
        // Forces the next lookup to rescan AllPlayers.
        cachedPlayer = null;
    }
}
