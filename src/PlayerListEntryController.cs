/*
 * Drives one row of a player list. Bind drops any earlier PlayerState and writes the new state's
 * name and stats into the text fields. It hides the whisper and ignore buttons on the local
 * player's own row, then subscribes stored delegates so each networked change updates its field.
 * Clicking the row or name button opens a submenu whose buttons start a whisper or toggle ignoring
 * that player by name. ResetForPool unbinds and blanks the row for reuse, and OnDestroy unbinds
 * and drops the button listeners.
 */
using Unity.Collections;
using Unity.Netcode;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerListEntryController : MonoBehaviour
{
    [Header("UI - Core")]
    public TMP_Text nameText;
    public TMP_Text hpText;
    public TMP_Text levelText;
    public Image avatarImage;

    [Header("UI - Stats")]
    public TMP_Text killsText;
    public TMP_Text deathsText;
    public TMP_Text scoreText;

    [Header("Submenu")]
    public GameObject submenuRoot;
    public Button whisperButton;
    public Button ignoreButton;
    public Button closeButton;
    public TMP_Text ignoreButtonText;
    public Button nameButton;

    private PlayerState boundState;
    private Button rootButton;

    // stored delegates so we can unsubscribe cleanly
    private NetworkVariable<FixedString32Bytes>.OnValueChangedDelegate nameChangedDelegate;
    private NetworkVariable<int>.OnValueChangedDelegate hpChangedDelegate;
    private NetworkVariable<int>.OnValueChangedDelegate levelChangedDelegate;
    private NetworkVariable<int>.OnValueChangedDelegate killsChangedDelegate;
    private NetworkVariable<int>.OnValueChangedDelegate deathsChangedDelegate;
    private NetworkVariable<int>.OnValueChangedDelegate scoreChangedDelegate;

    private void Awake()
    {
        // The root Button is optional; without one, only nameButton opens the submenu.
        rootButton = GetComponent<Button>();
        if (rootButton != null)
        {
            rootButton.onClick.AddListener(OnNameClicked);
        }

        // Pre-create delegates so we always remove exactly what we add
        nameChangedDelegate = OnNameChanged;
        hpChangedDelegate = OnHpChanged;
        levelChangedDelegate = OnLevelChanged;
        killsChangedDelegate = OnKillsChanged;
        deathsChangedDelegate = OnDeathsChanged;
        scoreChangedDelegate = OnScoreChanged;

        // Wire buttons
        if (whisperButton != null) whisperButton.onClick.AddListener(OnWhisperClicked);
        if (ignoreButton != null) ignoreButton.onClick.AddListener(OnIgnoreClicked);
        if (closeButton != null)  closeButton.onClick.AddListener(CloseSubmenu);

        // The submenu starts hidden and is opened only by OnNameClicked.
        if (submenuRoot != null) submenuRoot.SetActive(false);
        if (nameButton != null)
        {
            nameButton.onClick.AddListener(OnNameClicked);
		}
    }

    /// <summary>
    /// nameText and hpText must be assigned, since they are written without a null check, unlike
    /// the other stat fields.
    /// </summary>
    public void Bind(PlayerState state)
    {
        // If already bound, always unbind old state first (safe no-op if nothing bound)
        Unbind();

        // A null state leaves the row unbound with its previous text, because Unbind clears no
        // text.
        if (state == null) return;

        boundState = state;

        // Push current values first
        nameText.text = boundState.PlayerName.Value.ToString();
        hpText.text = boundState.HP.Value.ToString();
        if (levelText != null) levelText.text = boundState.Level.Value.ToString();
        if (killsText != null) killsText.text = boundState.Kills.Value.ToString();
        if (deathsText != null) deathsText.text = boundState.Deaths.Value.ToString();
        if (scoreText != null) scoreText.text = boundState.Score.Value.ToString();

        // The row counts as the local player's only when the local owner's PlayerState is the same
        // object as the bound one; with no local owner found, both buttons stay visible.
        var localPC = NetworkPlayerController.GetLocalOwner();
        var localState = localPC != null ? localPC.GetComponent<PlayerState>() : null;
        bool isLocalPlayer = localState != null && localState == boundState;

        if (ignoreButton != null) ignoreButton.gameObject.SetActive(!isLocalPlayer);
        if (whisperButton != null) whisperButton.gameObject.SetActive(!isLocalPlayer);

        // Then subscribe
        boundState.PlayerName.OnValueChanged += nameChangedDelegate;
        boundState.HP.OnValueChanged += hpChangedDelegate;
        boundState.Level.OnValueChanged += levelChangedDelegate;
        boundState.Kills.OnValueChanged += killsChangedDelegate;
        boundState.Deaths.OnValueChanged += deathsChangedDelegate;
        boundState.Score.OnValueChanged += scoreChangedDelegate;

        // Runs after subscribing so the label matches ChatManager's ignore list for the current
        // name.
        RefreshIgnoreLabel();
    }

    /// <summary>
    /// Removes exactly the delegate instances added in Bind; each removal is wrapped so one failure
    /// does not stop the rest, and clearing boundState makes a second call do nothing.
    /// </summary>
    public void Unbind()
    {
        if (boundState != null)
        {
            try { boundState.PlayerName.OnValueChanged -= nameChangedDelegate; } catch { }
            try { boundState.HP.OnValueChanged -= hpChangedDelegate; } catch { }
            try { boundState.Level.OnValueChanged -= levelChangedDelegate; } catch { }
            try { boundState.Kills.OnValueChanged -= killsChangedDelegate; } catch { }
            try { boundState.Deaths.OnValueChanged -= deathsChangedDelegate; } catch { }
            try { boundState.Score.OnValueChanged -= scoreChangedDelegate; } catch { }
            boundState = null;
        }
    }

    /// <summary>
    /// Ignoring is keyed by name, so a name change can change the ignore status and the label is
    /// recomputed.
    /// </summary>
    private void OnNameChanged(FixedString32Bytes old, FixedString32Bytes next)
    {
        if (nameText != null) nameText.text = next.ToString();
        RefreshIgnoreLabel();
    }

    private void OnHpChanged(int old, int next)
    {
        if (hpText != null) hpText.text = next.ToString();
    }
	
	private void OnLevelChanged(int old, int next)
    {
        if (levelText != null) levelText.text = next.ToString();
    }

    private void OnKillsChanged(int old, int next)
    {
        if (killsText != null) killsText.text = next.ToString();
    }

    private void OnDeathsChanged(int old, int next)
    {
        if (deathsText != null) deathsText.text = next.ToString();
    }

    private void OnScoreChanged(int old, int next)
    {
        if (scoreText != null) scoreText.text = next.ToString();
    }

    // Button handlers

    private void OnNameClicked()
    {
        if (submenuRoot != null)
            submenuRoot.SetActive(true);

        UISoundManager.Instance?.PlayPanelOpen();
    }

    private void CloseSubmenu()
    {
        if (submenuRoot != null)
            submenuRoot.SetActive(false);

        UISoundManager.Instance?.PlayPanelClose();
    }

    /// <summary>
    /// Whispers to the bound player's current name and brings up the chat view; CloseSubmenu plays
    /// the close sound before the whisper sound.
    /// </summary>
    private void OnWhisperClicked()
    {
        if (boundState == null) return;
        var name = boundState.PlayerName.Value.ToString();

        ChatManager.Instance?.BeginWhisper(name);

        ChatUI.Instance?.OpenInterface();
        ChatUI.Instance?.SwitchToChat();

        CloseSubmenu();
        UISoundManager.Instance?.PlayChatWhisper();
    }

    /// <summary>
    /// The label is refreshed before closing so it shows the new status when the submenu next
    /// opens.
    /// </summary>
    private void OnIgnoreClicked()
    {
        if (boundState == null) return;
        var name = boundState.PlayerName.Value.ToString();

        ChatManager.Instance?.ToggleIgnore(name);
        RefreshIgnoreLabel();
        CloseSubmenu();

        UISoundManager.Instance?.PlayChatIgnore();
    }

    private void RefreshIgnoreLabel()
    {
        if (ignoreButtonText == null || boundState == null) return;

        var name = boundState.PlayerName.Value.ToString();
        // With no ChatManager instance the player counts as not ignored, so the label reads
        // Ignore.
        bool ignored = ChatManager.Instance != null && ChatManager.Instance.IsPlayerIgnored(name);
        ignoreButtonText.text = ignored ? "Unignore" : "Ignore";
    }
	
	/// <summary>
	/// Leaves the row unbound with name, HP and level blank but kills, deaths and score at zero;
	/// the ignore label keeps its last text.
	/// </summary>
	public void ResetForPool()
    {
        // safe, no-op if nothing is bound yet
        Unbind();

        // clear leftover values
        nameText.text = "";
        hpText.text = "";
        if (levelText != null) levelText.text = "";

        if (killsText != null) killsText.text = "0";
        if (deathsText != null) deathsText.text = "0";
        if (scoreText != null) scoreText.text = "0";

        // clear avatar / hide submenu
        if (avatarImage != null) avatarImage.sprite = null;
        if (submenuRoot != null) submenuRoot.SetActive(false);
    }

    private void OnDestroy()
    {
        Unbind();
        if (rootButton != null)
            rootButton.onClick.RemoveListener(OnNameClicked);

        // These three buttons lose every listener, while the root button removes only its own.
        if (whisperButton != null) whisperButton.onClick.RemoveAllListeners();
        if (ignoreButton != null) ignoreButton.onClick.RemoveAllListeners();
        if (closeButton  != null) closeButton.onClick.RemoveAllListeners();
    }
}
