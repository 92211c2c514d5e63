/*
 * Turns on-screen touches into a virtual joystick and exposes the result, along with button
 * states, through a static singleton that other scripts poll. Each Update pushes the sensitivity
 * and orbit values onto the follow camera. It then tracks the finger that owns the joystick, and
 * if no finger owns it, claims a new touch on the left half of the screen that is not over UI.
 * StartJoystick, UpdateJoystick and StopJoystick share the origin, the finger id and the
 * turn-commit flag. StopJoystick runs whenever the finger is lost, so MoveInput returns to zero
 * and the idle fade is scheduled. On-screen buttons write jump, dash, attack, sprint and
 * auto-attack through the public setters.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.EventSystems;

public class MobileInputManager : MonoBehaviour
{
    /// <summary>
    /// Set to the last instance that ran Awake; readers see null before then.
    /// </summary>
    public static MobileInputManager Instance;

    /// <summary>
    /// Inner radius in screen pixels: an offset of this length gives MoveInput a magnitude of 1,
    /// and dynamic follow starts dragging the origin once the finger goes beyond it.
    /// </summary>
    public float joystickRadius = 64f;

    [Header("Joystick Visuals")]
    public RectTransform joystickBackground;
    public RectTransform joystickHandle;

    [Header("Joystick Visual Alpha")]
    public float idleAlpha = 0.4f;
    public float activeAlpha = 1f;
    public CanvasGroup joystickCanvasGroup;

    [Header("Fade Timing")]
    public float idleDelay = 2f;
    public float fadeDuration = 0.2f;
    /// <summary>
    /// The running fade coroutine, kept so that a new touch or a second stop can cancel a pending
    /// fade.
    /// </summary>
    private Coroutine fadeRoutine;

    [Header("Joystick Scaling")]
    public float activeScale = 1.1f;
    public float normalScale = 1f;

    [Header("Dynamic Joystick")]
    public float dynamicMoveThreshold = 40f;

    [Header("Left Side UI Blockers")]
    [Tooltip("UI elements on the left side that should not block movement.")]
    [SerializeField] private RectTransform[] leftSideUIBlockers;

    [Header("Settings — exposed so MobileSettingsUI can write them")]
    public float touchSensitivity  = 0.5f;
    /// <summary>
    /// Copied onto the camera's mouseSensitivity every Update, so edits from the settings panel
    /// take effect on the next frame.
    /// </summary>
    public float cameraSensitivity = 1.6f;
    /// <summary>
    /// Multiplied by 360 before it goes to camGravityAlignSpeed, so 1.5 becomes 540.
    /// </summary>
    public float cameraOrbitSpeed  = 1f;

    // ── Mobile Fortnite steering ──────────────────────────────────
    // How far the stick must go toward a new direction before camera follows.
    // Lower = more responsive turns. Higher = more committed, Fortnite-style.
    [Header("Mobile Fortnite Steering")]
    public float joystickTurnThreshold = 30f;

    [Header("Joystick Comfort")]
    public float thumbComfortExpansion = 1.35f;

    /// <summary>
    /// Scales the share of the overshoot past the radius that the origin moves per second when
    /// useDynamicFollow is on.
    /// </summary>
    [Header("Joystick Follow")]
    public float joystickFollowSpeed = 12f;

    public Vector2 MoveInput { get; private set; }
    public Vector2 LookDelta { get; private set; }
    public bool IsSprinting { get; private set; }
    public bool IsJumping { get; private set; }
    /// <summary>
    /// Raised only on a false-to-true edge in SetJump and held until ConsumeTriggers clears it, so
    /// a reader that never calls ConsumeTriggers sees it stay true.
    /// </summary>
    public bool JumpWasPressedThisFrame { get; private set; }
    public bool IsDashing { get; private set; }
    public bool IsAttacking { get; private set; }
    public bool IsAutoAttacking { get; private set; }

    /// <summary>
    /// -1 means no finger owns the joystick; any other value is the Enhanced Touch touchId being
    /// tracked.
    /// </summary>
    private int joystickFingerId = -1;
    private bool _joystickTurnCommitted = false;   // true once stick commits to a turn
    private ThirdPersonFollowCamera _camRef;         // cached camera reference

    private Vector2 joystickOrigin;
    private bool previousJumpState;

    // ---------------------------
    // INITIALIZATION
    // ---------------------------

    void Awake()
    {
        Instance = this;

        // Sprint starts on, and ToggleSprint flips it from here.
        IsSprinting = true;

        if (joystickCanvasGroup != null)
            joystickCanvasGroup.alpha = idleAlpha;
    }

    void OnEnable()
    {
        // Touch.activeTouches reports nothing unless Enhanced Touch is enabled.
        if (!EnhancedTouchSupport.enabled)
            EnhancedTouchSupport.Enable();
    }

    void OnDisable()
    {
        if (EnhancedTouchSupport.enabled)
            EnhancedTouchSupport.Disable();
    }

    void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus)
        {
            // Losing focus drops the joystick finger and clears jump-press and dash so they are
            // not held on return; IsJumping and IsAttacking keep their values.
            joystickFingerId = -1;
            StopJoystick();
            JumpWasPressedThisFrame = false;
            IsDashing = false;
        }
    }

    void OnApplicationPause(bool isPaused)
    {
        if (isPaused)
        {
            // Same reset as on focus loss.
            joystickFingerId = -1;
            StopJoystick();
            JumpWasPressedThisFrame = false;
            IsDashing = false;
        }
    }

    void Start()
    {
        // This may find nothing if the camera appears later; Update retries every frame while the
        // reference is null.
        _camRef = Object.FindAnyObjectByType<ThirdPersonFollowCamera>();
    }

    // ---------------------------
    // JOYSTICK LOGIC
    // ---------------------------

    void Update()
    {
        LookDelta = Vector2.zero;

        // Find camera if not yet found
        if (_camRef == null)
            _camRef = Object.FindAnyObjectByType<ThirdPersonFollowCamera>();

        // Keep settings synced to camera ref
        if (_camRef != null)
        {
            _camRef.mouseSensitivity    = cameraSensitivity;
            _camRef.camGravityAlignSpeed = cameraOrbitSpeed * 360f;
        }

        // A snapshot of this frame's touches: the first loop updates the owning finger, and the
        // second looks for a new owner.
        var touches = UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches;

        bool joystickFingerFound = false;

        foreach (var touch in touches)
        {
            if (touch.touchId == joystickFingerId)
            {
                joystickFingerFound = true;

                // A finger that ended or was canceled releases the joystick this frame instead of
                // supplying a last position.
                if (touch.phase == UnityEngine.InputSystem.TouchPhase.Ended ||
                    touch.phase == UnityEngine.InputSystem.TouchPhase.Canceled)
                {
                    joystickFingerId = -1;
                    StopJoystick();
                    joystickFingerFound = false;
                    break;
                }

                UpdateJoystick(touch.screenPosition);
                break;
            }
        }

        // The owning touch left the list without an Ended phase, so the joystick is released here.
        if (!joystickFingerFound && joystickFingerId != -1)
        {
            joystickFingerId = -1;
            StopJoystick();
        }

        foreach (var touch in touches)
        {
            // Only new touches, or moved touches that are not the joystick finger, are candidates.
            // A finger that started over UI or on the right half and then slides onto free
            // left-half space can therefore take the joystick.
            if (touch.phase != UnityEngine.InputSystem.TouchPhase.Began &&
                !(touch.phase == UnityEngine.InputSystem.TouchPhase.Moved && touch.touchId != joystickFingerId))
                continue;

            if (IsPointerOverUI(touch.touchId))
                continue;

            // Only one finger drives the joystick at a time; later touches are left for other
            // controls.
            if (joystickFingerId != -1)
                continue;

            // On a 1080-pixel-wide screen, a touch at x 500 qualifies and one at x 600 does not.
            if (touch.screenPosition.x < Screen.width * 0.5f &&
                !IsPointerOverUI(touch.touchId) &&
                !IsPointerOverLeftUIBlockers(touch.screenPosition))
            {
                joystickFingerId = touch.touchId;
                StartJoystick(touch.screenPosition);
            }
        }
    }

    void StartJoystick(Vector2 pos)
    {
        MoveInput = Vector2.zero;
        // The margin keeps the background on screen. With radius 64 the origin stays at least 84
        // pixels from every edge, so a tap at (10, 300) starts the stick at (84, 300).
        float clampRadius = joystickRadius + 20f;

        pos.x = Mathf.Clamp(
            pos.x,
            clampRadius,
            Screen.width - clampRadius
        );

        pos.y = Mathf.Clamp(
            pos.y,
            clampRadius,
            Screen.height - clampRadius
        );

        joystickOrigin = pos;

        if (joystickBackground != null)
        {
            // The background is placed in screen space through position, while the handle moves by
            // anchoredPosition relative to it.
            joystickBackground.position = pos;
            joystickHandle.anchoredPosition = Vector2.zero;

            // Slight scaling feedback
            joystickBackground.localScale =
                Vector3.one * activeScale;
        }

        // Cancels a pending fade so the stick is not dimmed while it is in use.
        if (fadeRoutine != null)
            StopCoroutine(fadeRoutine);

        if (joystickCanvasGroup != null)
            joystickCanvasGroup.alpha = activeAlpha;
    }

    void UpdateJoystick(Vector2 pos)
    {
        Vector2 offset = pos - joystickOrigin;

        // Follow movement if enabled
        if (useDynamicFollow)
        {
            float dist = offset.magnitude;
            if (dist > joystickRadius)
            {
                float excess = dist - joystickRadius;
                // Moves the origin toward the finger by a frame-rate-scaled share of the
                // overshoot. At speed 12 and 60 fps, a 20-pixel overshoot shifts the origin 4
                // pixels this frame.
                joystickOrigin += offset.normalized * excess * (Time.deltaTime * joystickFollowSpeed);
                if (joystickBackground != null)
                    joystickBackground.position = joystickOrigin;

                offset = pos - joystickOrigin; // Recalculate offset after shift
            }
        }

        // Limit on handle travel. With radius 64 and expansion 1.35 it is 86.4 pixels, and
        // dividing that by the inner radius gives 1.35, which ClampMagnitude cuts back to 1, so
        // the extra travel adds no speed.
        float outerRadius = joystickRadius * thumbComfortExpansion;

        // Clamp handle into larger comfortable zone
        Vector2 clampedOffset =
            Vector2.ClampMagnitude(offset, outerRadius);

        // Move handle
        if (joystickHandle != null)
        {
            joystickHandle.anchoredPosition = clampedOffset;
        }

        // IMPORTANT:
        // Normalize using INNER radius only.
        // This keeps movement strength correct.

        MoveInput = Vector2.ClampMagnitude(
            clampedOffset / joystickRadius,
            1f
        );

        // Mobile Fortnite steering: only steer toward stick when player commits
        if (_camRef != null &&
            (_camRef.fortniteCamera || _camRef.publishedSteerMode))
        {
            // Below a magnitude of 0.05 the commit resets after the angle test, so a light touch
            // always starts the next push uncommitted.
            float mag   = MoveInput.magnitude;

            if (mag > 0.01f)
            {
                // Angle from straight up, from 0 to 180 degrees on either side; pulling straight
                // back reads 180 and commits at once. With threshold 30, a committed turn holds
                // until the stick is back within 12 degrees of forward.
                float angleDeg = Mathf.Abs(Mathf.Atan2(MoveInput.x, MoveInput.y) * Mathf.Rad2Deg);

                // Crossed commit threshold — player pushed toward new direction
                if (!_joystickTurnCommitted && angleDeg > joystickTurnThreshold)
                    _joystickTurnCommitted = true;

                // Exited turn zone — snap back to straight
                if (_joystickTurnCommitted && angleDeg < joystickTurnThreshold * 0.4f)
                    _joystickTurnCommitted = false;
            }

            // No input — reset for next turn press
            if (mag < 0.05f)
                _joystickTurnCommitted = false;

            // Before committing: force straight forward only
            // After committing: camera rotates to match → full X,Y used
            if (!_joystickTurnCommitted)
            {
                // Uncommitted input keeps only its forward component, so a full push 20 degrees
                // right of forward becomes (0, 0.94).
                float forwardMag = Vector2.Dot(MoveInput, Vector2.up);
                MoveInput = new Vector2(0f, forwardMag);
            }
        }
    }

    void StopJoystick()
    {
        // Clearing the commit here makes the next press start straight again.
        _joystickTurnCommitted = false;

        // Reset handle to center visually
        if (joystickHandle != null)
            joystickHandle.anchoredPosition = Vector2.zero;

        // Reset scale
        if (joystickBackground != null)
            joystickBackground.localScale =
                Vector3.one * normalScale;

        MoveInput = Vector2.zero;

        if (fadeRoutine != null)
            StopCoroutine(fadeRoutine);

        // Every stop schedules the idle fade, and StartJoystick cancels it if a finger returns
        // first.
        fadeRoutine = StartCoroutine(FadeAfterDelay());
    }

    System.Collections.IEnumerator FadeAfterDelay()
    {
        yield return new WaitForSeconds(idleDelay);

        float start = joystickCanvasGroup != null
            ? joystickCanvasGroup.alpha
            : idleAlpha;

        // With the default 0.2-second duration at 60 fps, the fade spans about 12 frames from the
        // starting alpha down to idleAlpha.
        float t = 0f;

        while (t < fadeDuration)
        {
            t += Time.deltaTime;

            if (joystickCanvasGroup != null)
            {
                joystickCanvasGroup.alpha = Mathf.Lerp(
                    start,
                    idleAlpha,
                    t / fadeDuration
                );
            }

            yield return null;
        }

        // Also covers a fadeDuration of zero or less, where the loop never runs.
        if (joystickCanvasGroup != null)
            joystickCanvasGroup.alpha = idleAlpha;
    }

    bool IsPointerOverUI(int touchId)
    {
        // With no EventSystem in the scene, every touch counts as not over UI.
        if (EventSystem.current == null)
            return false;

        // The touch's own id; a negative id would ask about the mouse or the current pointer
        if (EventSystem.current
                .IsPointerOverGameObject(touchId))
        {
            return true;
        }

        return false;
    }

    // ---------------------------
    // LEFT SIDE UI BLOCKER CHECK
    // ---------------------------

    bool IsPointerOverLeftUIBlockers(Vector2 screenPos)
    {
        // An unassigned array or null entries count as no blocker.
        if (leftSideUIBlockers == null)
            return false;

        // Passing null as the camera matches Screen Space Overlay canvases, where screen and
        // canvas coordinates coincide.
        foreach (var uiElement in leftSideUIBlockers)
        {
            if (uiElement == null) continue;

            // Built-in Unity utility to check if the screen point is inside the RectTransform
            if (RectTransformUtility.RectangleContainsScreenPoint(uiElement, screenPos, null))
            {
                return true;
            }
        }

        return false;
    }

    public void ToggleSprint()
    {
        IsSprinting = !IsSprinting;
    }

    public void ToggleAutoAttack()
    {
        IsAutoAttacking = !IsAutoAttacking;
    }

    public void SetJump(bool state)
    {
        // If SetJump(true) is called twice in a row, only the first call raises the flag, because
        // previousJumpState is already true on the second.
        if (state && !previousJumpState)
            JumpWasPressedThisFrame = true;

        IsJumping = state;
        previousJumpState = state;
    }

    public void SetDash(bool state)
    {
        IsDashing = state;
    }

    public void SetAttack(bool state)
    {
        IsAttacking = state;
    }

    /// <summary>
    /// Clears only the jump edge; dash and attack stay set until their setters turn them off.
    /// </summary>
    public void ConsumeTriggers()
    {
        JumpWasPressedThisFrame = false;
    }

    /// <summary>
    /// Returns -1 when no finger owns the joystick, so other scripts can tell which touch belongs
    /// to the stick.
    /// </summary>
    public int GetJoystickFinger()
    {
        return joystickFingerId;
    }

    /// <summary>
    /// Read on every UpdateJoystick call, so toggling it from MobileSettingsUI mid-drag takes
    /// effect on the next frame.
    /// </summary>
    public bool useDynamicFollow = false; // OFF by default
}
