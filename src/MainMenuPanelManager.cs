/*
 * Singleton that shows and hides the menu's CanvasGroup panels by fading their alpha in
 * coroutines. One fade per panel is tracked in a dictionary, so a new request replaces the old
 * one. Public Open and Close methods are the entry points. Most Open calls first fade every panel
 * out silently, then fade the target in with a sound. Panels start hidden in Awake, and
 * currentOpen follows the last panel opened.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Manages the right-side CanvasGroup panels.
/// Each panel has its own closed/open state with fade animation and SFX.
/// </summary>
public class MainMenuPanelManager : MonoBehaviour
{
    public static MainMenuPanelManager Instance;

    [Header("Panels")]
    public CanvasGroup panelPlay;
    public CanvasGroup panelCreateLobby;
    public CanvasGroup panelSoloPlay;
    public CanvasGroup panelExtra;
    public CanvasGroup panelEmotes;
    public CanvasGroup panelCredits;

    [Header("Animation")]
    public float fadeDuration = 0.2f;

    [Header("Audio")]
    public AudioSource audioSource;
    public AudioClip buttonClickSfx;
    public AudioClip panelOpenSfx;
    public AudioClip panelCloseSfx;

    private CanvasGroup currentOpen;
    private readonly Dictionary<CanvasGroup, Coroutine> activeCoroutines = new();

    private void Awake()
    {
        // A second instance destroys its own GameObject and leaves the existing Instance and its
        // panels as they are.
        if (Instance != null) { Destroy(gameObject); return; }
        Instance = this;
        HideImmediate(panelPlay);
        HideImmediate(panelCreateLobby);
        HideImmediate(panelSoloPlay);
        HideImmediate(panelExtra);
        HideImmediate(panelEmotes);
        HideImmediate(panelCredits);
    }

    public void OpenPlay()        { CloseAll(); OpenPanel(panelPlay, true); }
    /// <summary>
    /// Opens on top of Play without CloseAll, so both panels stay shown.
    /// </summary>
    public void OpenCreateLobby()  { OpenPanel(panelCreateLobby, true); }
    /// <summary>
    /// Closes the lobby sub-panel silently first, so only one close sound plays.
    /// </summary>
    public void ClosePlay()        { ClosePanel(panelCreateLobby, false); ClosePanel(panelPlay, true); }
    public void CloseCreateLobby() { ClosePanel(panelCreateLobby, true); }
    public void OpenSoloPlay()     { CloseAll(); OpenPanel(panelSoloPlay, true); }
    public void CloseSoloPlay()    { ClosePanel(panelSoloPlay, true); }
    public void OpenExtra()        { CloseAll(); OpenPanel(panelExtra, true); }
    public void CloseExtra()       { ClosePanel(panelExtra, true); }
    public void OpenEmotes()       { CloseAll(); OpenPanel(panelEmotes, true); }
    public void OpenCredits()      { CloseAll(); OpenPanel(panelCredits, true); }
    public void CloseEmotes() 
    { 
        ClosePanel(panelEmotes, true); 
        // Searches the scene on every call; if no EmotePreviewController exists, only the panel
        // closes.
        FindAnyObjectByType<EmotePreviewController>()?.StopPreview();
    }
    public void CloseCredits()     { ClosePanel(panelCredits, true); }

    public void CloseAll()
    {
        ClosePanel(panelPlay, false);
        ClosePanel(panelCreateLobby, false);
        ClosePanel(panelSoloPlay, false);
        ClosePanel(panelExtra, false);
        ClosePanel(panelEmotes, false);
        ClosePanel(panelCredits, false);
        currentOpen = null;
    }

    public void QuitGame()
    {
        PlaySfx(buttonClickSfx);
        Application.Quit();
    }

    public void PlayButtonClick() => PlaySfx(buttonClickSfx);

    // ── Private ───────────────────────────────────────────────────────────────

    private void OpenPanel(CanvasGroup panel, bool playSound)
    {
        if (panel == null) return;
        currentOpen = panel;
        if (playSound) PlaySfx(panelOpenSfx);
        AnimatePanel(panel, true);
    }

    private void ClosePanel(CanvasGroup panel, bool playSound)
    {
        if (panel == null) return;
        if (playSound) PlaySfx(panelCloseSfx);
        AnimatePanel(panel, false);
        if (currentOpen == panel) currentOpen = null;
    }

    private void AnimatePanel(CanvasGroup panel, bool open)
    {
        // Stops an in-flight fade for this panel, so the new fade starts from whatever alpha the
        // old one reached and two coroutines never write the same panel.
        if (activeCoroutines.TryGetValue(panel, out Coroutine c) && c != null)
            StopCoroutine(c);
        activeCoroutines[panel] = StartCoroutine(FadePanel(panel, open));
    }

    /// <summary>
    /// The interaction flags switch at the start, so a closing panel stops taking clicks while it
    /// is still visible. If fadeDuration is zero or less, the loop is skipped and alpha jumps to
    /// the end value.
    /// </summary>
    private IEnumerator FadePanel(CanvasGroup panel, bool open)
    {
        float start = panel.alpha;
        float end   = open ? 1f : 0f;
        float t     = 0f;

        // Apply the interaction state immediately, before the fade runs
        panel.interactable   = open;
        panel.blocksRaycasts = open;

        while (t < fadeDuration)
        {
            // Unscaled time keeps fades running while Time.timeScale is zero. Example: with
            // fadeDuration 0.2 and 0.05 s frames, the loop runs four frames, then alpha is set
            // exactly to the end value.
            t += Time.unscaledDeltaTime;
            panel.alpha = Mathf.Lerp(start, end, t / fadeDuration);
            yield return null;
        }

        panel.alpha = end;
        // A stopped coroutine never reaches this line; its entry is overwritten by the replacement
        // fade instead.
        activeCoroutines.Remove(panel);
    }

    private void HideImmediate(CanvasGroup panel)
    {
        if (panel == null) return;
        panel.alpha          = 0f;
        panel.interactable   = false;
        panel.blocksRaycasts = false;
    }

    /// <summary>
    /// A missing source or clip is ignored without a sound.
    /// </summary>
    private void PlaySfx(AudioClip clip)
    {
        if (audioSource != null && clip != null)
            audioSource.PlayOneShot(clip);
    }
}
