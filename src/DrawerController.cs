using UnityEngine;
using System.Collections;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Generic drawer animator for RectTransform-based UI panels.
/// Handles motion only (no clicks, no state flags).
/// </summary>
public class DrawerController : MonoBehaviour
{
    [Header("References")]
    public RectTransform drawer;                 // the NAV panel RectTransform
    public CanvasGroup contentCanvasGroup;       // optional: fade only contents, not the whole panel
	
	[Header("Blocker / Background (your invisible image)")]
    public Image drawerBackground;

    [Header("Animation")]
    public float duration = 0.25f;

    [Header("Positions")]
    // where the panel sits when OPEN (anchored position in its parent)
    public Vector2 openPos = new Vector2(0f, -130f);
    // how far it slides below when CLOSED (bigger if you want more travel)
    public Vector2 closedPos = new Vector2(0, 800f);

    private Coroutine anim;

    public bool IsOpen { get; private set; }
    public bool IsAnimating { get; private set; }

    private void Awake()
    {
        if (drawer == null)
            drawer = GetComponent<RectTransform>();
    }
	
	private void Start()
    {
        // Always starts closed and hidden, regardless of the scene's layout.
        drawer.anchoredPosition = closedPos;
        IsOpen = false;
        IsAnimating = false;

        if (contentCanvasGroup != null)
        {
            contentCanvasGroup.alpha = 0f;
            contentCanvasGroup.interactable = false;
            contentCanvasGroup.blocksRaycasts = false;
        }

        if (drawerBackground != null)
        {
            drawerBackground.raycastTarget = false;
        }
    }

    /// <summary>
    /// Public toggle. Ignores spam while animating and avoids redundant calls.
    /// </summary>
    public void Toggle(bool open)
    {
        // Requests during a slide are dropped rather than queued, so a toggle made mid-animation
        // is lost.
        if (IsAnimating || IsOpen == open) return;

        if (anim != null)
            StopCoroutine(anim);

        // IsOpen flips at the start, so it reports the target state while sliding.
        IsOpen = open;
        IsAnimating = true;
        anim = StartCoroutine(Animate(open));
    }

    /// <summary>
    /// Coroutine that lerps position and optional content alpha using smoothstep easing.
    /// </summary>
    private IEnumerator Animate(bool open)
    {
        var start = drawer.anchoredPosition;
        var target = open ? openPos : closedPos;

        // Fades from the current alpha, so a slide begun from a partial fade does not jump.
        float startAlpha = contentCanvasGroup ? contentCanvasGroup.alpha : 1f;
        float targetAlpha = open ? 1f : 0f;

        float t = 0f;

        if (contentCanvasGroup)
        {
            // Content stays non-interactive throughout the slide and is enabled only after it
            // ends.
            contentCanvasGroup.interactable = false;
        }

        while (t < duration)
        {
            t += Time.unscaledDeltaTime;
            // With duration 0.25 and t 0.125, u is 0.5; the last step can overshoot t, so the
            // values are snapped afterwards.
            float u = Mathf.SmoothStep(0f, 1f, t / duration); // easing

            // Move the drawer
            drawer.anchoredPosition = Vector2.Lerp(start, target, u);

            // Fade only the contents (prevents one-frame “empty shell” popping)
            if (contentCanvasGroup)
                contentCanvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, u);

            yield return null;
        }

        // Snap to final values
        drawer.anchoredPosition = target;
        if (contentCanvasGroup)
        {
            contentCanvasGroup.alpha = targetAlpha;
            contentCanvasGroup.interactable = open;
            contentCanvasGroup.blocksRaycasts = open;
        }
		
		if (drawerBackground != null)
        {
            // The background only catches clicks while the drawer is open.
            drawerBackground.raycastTarget = open;
        }
		
		// Clear leftover selection state (button hover/pressed) so clicks
		// near nav bar are not reinterpreted as button clicks after slide ends.
		EventSystem.current?.SetSelectedGameObject(null);

        IsAnimating = false;
        anim = null;
    }

    // Convenience wrappers (optional)
    public void Open()  => Toggle(true);
    public void Close() => Toggle(false);
}
