/*
 * Drives the chat window. It builds message rows from prefab instances, shows the chat and
 * action-log tabs by fading their CanvasGroups, and sends typed text to ChatManager as either a
 * normal message or a whisper. While the window is closed, incoming player and whisper messages
 * blink the open button and play a sound; only OpenInterface and CloseInterface change the
 * _chatIsOpen flag that controls this. Whisper mode is one stored target, set by EnterWhisperMode
 * and cleared after one whisper is sent or by ExitWhisperMode. Instance is the first ChatUI to
 * wake, and later ones destroy their own GameObject.
 */
using UnityEngine;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ChatUI : MonoBehaviour
{
    public static ChatUI Instance;

    [Header("Tab Panels")]
    public GameObject actionLogPanel;
    public GameObject chatPanel;

    [Header("UI References")]
    [SerializeField] private Transform content;
    [SerializeField] private ChatMessageItem messagePrefab;
    [SerializeField] private TMP_InputField input;
    [SerializeField] private ScrollRect scrollRect;
    public GameObject chatOpenButton;
    public GameObject chatCloseButton;
    public GameObject ActionLogButton;
    public GameObject ChatLogButton;

    [Header("Whisper Mode")]
    public GameObject whisperBar;
    public TMP_Text whisperLabel;
    private string whisperTarget = null;

    // -----------------------------------------------------------------------
    // New message notification
    // -----------------------------------------------------------------------
    [Header("Message Notification")]
    [Tooltip("How long each blink ON/OFF phase lasts in seconds.")]
    public float blinkInterval = 0.2f;
    [Tooltip("Colour the button flashes to on message received.")]
    public Color blinkColor = new Color(1f, 0.85f, 0.1f);

    private Image _chatOpenButtonImage;
    /// <summary>
    /// Captured in Awake so that blinking and opening can restore the button's authored colour; it
    /// stays white if the button has no Image.
    /// </summary>
    private Color _originalButtonColor = Color.white;
    /// <summary>
    /// Handle of the running blink, kept so that a new message or opening the chat can stop it
    /// early.
    /// </summary>
    private Coroutine _blinkCoroutine;
    private bool _chatIsOpen = false;  // tracks whether the chat panel is currently open

    /// <summary>
    /// Rows are taken from here before a new prefab copy is instantiated.
    /// </summary>
    private readonly Queue<ChatMessageItem> pool = new Queue<ChatMessageItem>();

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        if (chatOpenButton != null)
        {
            _chatOpenButtonImage = chatOpenButton.GetComponent<Image>();
            if (_chatOpenButtonImage != null)
                _originalButtonColor = _chatOpenButtonImage.color;
        }
    }

    // -----------------------------------------------------------------------
    // MESSAGE METHODS
    // -----------------------------------------------------------------------

    public void AddMessage(string sender, string msg)
    {
        var item = GetItem();
        // Both name arguments get the sender here, while the whisper variant below changes only
        // the first.
        item.Setup(sender, sender, msg);
        PostProcessMessage(item);
        NotifyMessageReceived();
    }

    public void AddWhisperMessage(string sender, string msg)
    {
        var item = GetItem();
        item.Setup("(Whisper) " + sender, sender, msg);
        PostProcessMessage(item);
        NotifyMessageReceived();
    }

    public void AddSystemMessage(string msg)
    {
        var item = GetItem();
        // System lines pass empty names and skip NotifyMessageReceived, so they never blink the
        // button or play a sound.
        item.Setup("", "", msg);
        PostProcessMessage(item);
    }

    private void PostProcessMessage(ChatMessageItem item)
    {
        // Passing worldPositionStays false keeps the prefab's local layout under content. The
        // forced canvas update rebuilds the layout at once, so sizes are current before any
        // scroll.
        item.transform.SetParent(content, false);
        Canvas.ForceUpdateCanvases();
    }

    public void ScrollToBottom()
    {
        Canvas.ForceUpdateCanvases();
        // A vertical ScrollRect treats 0 as the bottom, so this shows the newest row. Forcing the
        // canvas update first lets the content height include rows just added.
        if (scrollRect != null)
            scrollRect.verticalNormalizedPosition = 0f;
    }

    private ChatMessageItem GetItem()
    {
        if (pool.Count > 0) return pool.Dequeue();
        return Instantiate(messagePrefab);
    }

    // -----------------------------------------------------------------------
    // Notification system
    // -----------------------------------------------------------------------

    /// <summary>
    /// Called when a player or whisper message is added. If chat is closed, play the sound
    /// and start blinking the button so the player sees something happened.
    /// </summary>
    private void NotifyMessageReceived()
    {
        // Messages that arrive while the window is open cause no sound and no blink.
        if (_chatIsOpen) return;

        // Play the notification / open sound
        UISoundManager.Instance?.PlayChatOpen();

        // Start blinking (restart if already blinking)
        if (_chatOpenButtonImage != null)
        {
            if (_blinkCoroutine != null)
                StopCoroutine(_blinkCoroutine);

            // Two on/off cycles at the default 0.2 s interval take 0.8 s. A burst of messages
            // restarts the blink instead of stacking coroutines.
            _blinkCoroutine = StartCoroutine(BlinkButton(2));
        }
    }

    /// <summary>
    /// Flashes chatOpenButton 'times' times between blinkColor and the original colour.
    /// Uses unscaled time so it works even if Time.timeScale is 0.
    /// </summary>
    private IEnumerator BlinkButton(int times)
    {
        for (int i = 0; i < times; i++)
        {
            _chatOpenButtonImage.color = blinkColor;
            yield return new WaitForSecondsRealtime(blinkInterval);
            _chatOpenButtonImage.color = _originalButtonColor;
            yield return new WaitForSecondsRealtime(blinkInterval);
        }

        // Cleared when the blink finishes, so later code does not try to stop a coroutine that has
        // ended.
        _blinkCoroutine = null;
    }

    // -----------------------------------------------------------------------
    // UI STATE TOGGLING
    // -----------------------------------------------------------------------

    public void OpenInterface()
    {
        _chatIsOpen = true;

        // Stop blinking and restore normal colour immediately on open
        if (_blinkCoroutine != null)
        {
            StopCoroutine(_blinkCoroutine);
            _blinkCoroutine = null;
        }
        // The colour is restored even when no blink is running, because stopping a blink mid-cycle
        // can leave the button at blinkColor.
        if (_chatOpenButtonImage != null)
            _chatOpenButtonImage.color = _originalButtonColor;

        SwitchToChat();

        // These buttons are used without a null check, so both must be assigned before the window
        // is opened or closed.
        chatOpenButton.SetActive(false);
        chatCloseButton.SetActive(true);

        UISoundManager.Instance?.PlayChatOpen();
        ScrollToBottom();
        ActionLogManager.Instance?.ScrollToBottom();
    }

    public void CloseInterface()
    {
        _chatIsOpen = false;

        // Both tabs are hidden by alpha while their GameObjects stay active; see
        // SetPanelVisibility.
        SetPanelVisibility(chatPanel, false);
        SetPanelVisibility(actionLogPanel, false);

        chatOpenButton.SetActive(true);
        chatCloseButton.SetActive(false);

        UISoundManager.Instance?.PlayChatClose();
        ChatContextMenu.Instance?.Close();
    }

    public void SwitchToActionLog()
    {
        // The tab sound plays only when the panel is inactive or nearly transparent, so clicking
        // the tab already shown is silent. A panel without a CanvasGroup gives null, and the alpha
        // test is then false.
        if (!actionLogPanel.activeInHierarchy || actionLogPanel.GetComponent<CanvasGroup>()?.alpha < 0.1f)
            UISoundManager.Instance?.PlayChatTabSwitch();

        SetPanelVisibility(chatPanel, false);
        SetPanelVisibility(actionLogPanel, true);
        ActionLogManager.Instance?.ScrollToBottom();
    }

    public void SwitchToChat()
    {
        if (!chatPanel.activeInHierarchy || chatPanel.GetComponent<CanvasGroup>()?.alpha < 0.1f)
            UISoundManager.Instance?.PlayChatTabSwitch();

        SetPanelVisibility(chatPanel, true);
        SetPanelVisibility(actionLogPanel, false);
        ScrollToBottom();
    }

    private void SetPanelVisibility(GameObject panel, bool visible)
    {
        if (panel == null) return;

        CanvasGroup cg = panel.GetComponent<CanvasGroup>();
        // Added on first use, so any panel works without a CanvasGroup set up in the scene.
        if (cg == null) cg = panel.AddComponent<CanvasGroup>();

        cg.alpha = visible ? 1f : 0f;
        cg.interactable = visible;
        cg.blocksRaycasts = visible;

        // Panels are always left active and are hidden only through alpha, interactivity and
        // raycast blocking, so their components keep running while hidden.
        panel.SetActive(true);
    }

    // -----------------------------------------------------------------------
    // SEND LOGIC
    // -----------------------------------------------------------------------

    public void OnSendClicked()
    {
        // Empty or whitespace-only input sends nothing and leaves the field as it is.
        if (string.IsNullOrWhiteSpace(input.text)) return;

        string msg = input.text.Trim();

        if (whisperTarget != null)
        {
            ChatManager.Instance.SendWhisper(whisperTarget, msg);
            // Whisper mode lasts for one message; the next send goes to global chat unless a name
            // is clicked again.
            ExitWhisperMode();
        }
        else
        {
            ChatManager.Instance.SendChatMessage(msg);
        }

        input.text = "";
        // Refocuses the field so that the player can keep typing without clicking it again.
        input.ActivateInputField();
        UISoundManager.Instance?.PlayChatSend();
    }

    // -----------------------------------------------------------------------
    // PLAYER NAME CLICK
    // -----------------------------------------------------------------------

    public void EnterWhisperMode(string playerName)
    {
        whisperTarget = playerName;
        // Unlike whisperBar, whisperLabel is used without a null check, so it must be assigned.
        whisperLabel.text = "Whisper to " + playerName;

        if (whisperBar != null) whisperBar.SetActive(true);

        UISoundManager.Instance?.PlayChatWhisper();
    }

    public void ExitWhisperMode()
    {
        whisperTarget = null;
        if (whisperBar != null) whisperBar.SetActive(false);
    }
}
