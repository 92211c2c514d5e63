using UnityEngine;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// UI hint button that fades in an information panel when clicked.
/// The panel closes when the player clicks the close button, clicks the hint button again,
/// or automatically after visibleDuration seconds.
///
/// Setup:
///   1. Create a UI Button on your Canvas.
///   2. Attach this script to it.
///   3. Create an "Information Panel" GameObject (sibling/child of the same Canvas).
///      Add an Image background, TMP text, and a close Button inside.
///   4. Make sure the Panel GameObject starts INACTIVE in the hierarchy.
///   5. Assign Panel → "Hint Panel".
///   6. Assign the close Button inside the panel → "Close Button".
///   7. Assign a CanvasGroup on your panel root for fade (required).
///   8. Assign "Button Image" — the image that fades out when a hint is open.
///      Defaults to the button's own Image component if left null.
/// </summary>
public class MenuHintButton : MonoBehaviour
{
    [Header("Panel References")]
    public GameObject hintPanel;
    public CanvasGroup panelCanvasGroup;
    public Button closeButton;
    public Image buttonImage;

    [Header("Fade Settings")]
    public float fadeInDuration = 0.25f;
    public float visibleDuration = 3.5f;
    public float fadeOutDuration = 0.4f;

    [Header("Float Animation")]
    public float bobAmplitude = 6f;
    public float bobHorizontal = 3f;
    public float bobFrequency = 0.75f;
    public bool randomPhaseOffset = true;

    // Internal
    private RectTransform _rect;
    private Vector2 _baseAnchoredPos;
    private float _phaseOffset;
    /// <summary>
    /// Set on open and cleared only when the fade-out finishes, so clicks during a fade-out are
    /// ignored.
    /// </summary>
    private bool _panelOpen;          // true = panel is visible
    private Coroutine _fadeRoutine;
    private Button _mainButton;

    private void Awake()
    {
        _rect = GetComponent<RectTransform>();
        // The bob is applied around this rest position; moving the rect elsewhere at runtime gets
        // overwritten every frame.
        _baseAnchoredPos = _rect.anchoredPosition;
        _phaseOffset = randomPhaseOffset ? Random.Range(0f, Mathf.PI * 2f) : 0f;

        _mainButton = GetComponent<Button>();
        // Closing through the main button plays the click once, in ClosePanel.
        if (_mainButton != null)
            _mainButton.onClick.AddListener(OnMainButtonClicked);

        if (closeButton != null)
            closeButton.onClick.AddListener(ClosePanel);

        // Fallback to the button's own Image.
        if (buttonImage == null)
            buttonImage = GetComponent<Image>();

        // Start hidden
        if (hintPanel != null) hintPanel.SetActive(false);
        if (panelCanvasGroup != null)
        {
            panelCanvasGroup.alpha = 0f;
            panelCanvasGroup.interactable = false;
            panelCanvasGroup.blocksRaycasts = false;
        }
    }

    private void Update()
    {
        float t = Time.time * bobFrequency * Mathf.PI * 2f + _phaseOffset;
        float vert = Mathf.Sin(t) * bobAmplitude;
        float horiz = Mathf.Sin(t + Mathf.PI * 0.5f) * bobHorizontal;
        // Runs every frame whatever the panel state; the units are UI anchored-position units.
        _rect.anchoredPosition = _baseAnchoredPos + new Vector2(horiz, vert);
    }

    // ─────────────────────────────────────────────
    // Open / Close
    // ─────────────────────────────────────────────

    /// <summary>Wired to the main button OnClick.</summary>
    private void OnMainButtonClicked()
    {
        if (_panelOpen)
        {
            ClosePanel();
            return;
        }

        MainMenuPanelManager.Instance?.PlayButtonClick();
        OpenPanel();
    }

    /// <summary>Opens the hint panel without waiting for a start timer.</summary>
    public void OpenPanel()
    {
        // Without a CanvasGroup nothing can fade, so opening is refused.
        if (hintPanel == null || panelCanvasGroup == null) return;

        _panelOpen = true;
        hintPanel.SetActive(true);

        // Hide the button image while the panel is open
        if (buttonImage != null) buttonImage.color = Color.clear;

        if (_fadeRoutine != null) StopCoroutine(_fadeRoutine);
        // Restarting stops any fade-out in progress; the fade-in starts from the current alpha.
        _fadeRoutine = StartCoroutine(FadeRoutine());
    }

    /// <summary>
    /// Called by the close button inside the panel.
    /// Silently ignores if the panel is not currently open.
    /// </summary>
    public void ClosePanel()
    {
        // A second close during a fade-out is ignored, so no second click sound plays.
        if (!_panelOpen) return;
        MainMenuPanelManager.Instance?.PlayButtonClick();

        if (_fadeRoutine != null) StopCoroutine(_fadeRoutine);
        _fadeRoutine = StartCoroutine(FadeOutAndReset());
    }

    // ─────────────────────────────────────────────
    // Coroutines
    // ─────────────────────────────────────────────

    private IEnumerator FadeRoutine()
    {
        // Fade in
        yield return FadeTo(1f, fadeInDuration);

        // Panel is now visible — allow interaction
        panelCanvasGroup.interactable = true;
        panelCanvasGroup.blocksRaycasts = true;

        // Auto-close after visibleDuration
        yield return new WaitForSeconds(visibleDuration);
        // Runs nested rather than through StartCoroutine, so stopping _fadeRoutine also stops the
        // auto-close fade.
        yield return FadeOutAndReset();
    }

    private IEnumerator FadeOutAndReset()
    {
        // Input is blocked at once so the fading panel cannot be clicked.
        panelCanvasGroup.interactable = false;
        panelCanvasGroup.blocksRaycasts = false;

        yield return FadeTo(0f, fadeOutDuration);

        _panelOpen = false;
        if (hintPanel != null) hintPanel.SetActive(false);

        // Restore button image so the button is available again
        if (buttonImage != null) buttonImage.color = Color.white;
    }

    private IEnumerator FadeTo(float targetAlpha, float duration)
    {
        float startAlpha = panelCanvasGroup.alpha;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // Elapsed may pass duration, so the final alpha is set after the loop.
            panelCanvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, elapsed / duration);
            yield return null;
        }
        panelCanvasGroup.alpha = targetAlpha;
    }
}
