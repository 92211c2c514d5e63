/*
 * Pop-up menu of chat actions for one named player, placed at a screen position. Show decides
 * which buttons appear. Whisper and ignore are hidden for the local player's own name, and kick
 * and ban appear only when the admin check passes and the target is someone else. Button handlers
 * pass the stored target name to ChatManager or AdminPlayerActions and then close the panel.
 * Initialize must run before use, because it sets the static Instance and wires the kick and ban
 * listeners; the whisper and ignore handlers are public and are not wired here.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ChatContextMenu : MonoBehaviour
{
    public static ChatContextMenu Instance;

    [Header("UI References")]
    public GameObject panelRoot;
    public TMP_Text titleText;
    public Button whisperButton;
    public Button ignoreButton;
    public TMP_Text ignoreButtonText;
    public Button kickButton;
    public Button banButton;

    /// <summary>
    /// Name the open menu acts on. Show sets it, and the kick and ban handlers use it.
    /// </summary>
    private string currentTargetPlayer;

    public void Initialize()
    {
        Instance = this;
        if (panelRoot != null) panelRoot.SetActive(false);

        if (kickButton != null) kickButton.onClick.AddListener(OnKickClicked);
        if (banButton != null) banButton.onClick.AddListener(OnBanClicked);
    }

    public void Show(string playerName, Vector2 screenPosition)
    {
        currentTargetPlayer = playerName;
        if (titleText != null) titleText.text = currentTargetPlayer;

        // Check if it's our own name to disable actions on ourselves
        var localOwner = NetworkPlayerController.GetLocalOwner();
        var localState = localOwner?.GetComponent<PlayerState>();
        string localName = localState?.PlayerName.Value.ToString();
        // If the local owner or its PlayerState is missing, localName is null, so a non-null name
        // never matches and the actions stay available.
        bool isSelf = playerName == localName;

        if (ignoreButton != null) ignoreButton.gameObject.SetActive(!isSelf);
        if (whisperButton != null) whisperButton.gameObject.SetActive(!isSelf);

        if (!isSelf)
        {
            // Check ignore status from the central manager
            bool isIgnored = ChatManager.Instance.IsPlayerIgnored(currentTargetPlayer);
            if (ignoreButtonText != null)
                ignoreButtonText.text = isIgnored ? "Unignore" : "Ignore";
        }

        // Moves this component's own transform to the click point, which carries panelRoot with it
        // only if panelRoot is a child.
        transform.position = screenPosition;
        panelRoot.SetActive(true);
        UISoundManager.Instance?.PlayPanelOpen();

        bool isAdmin = FirebasePlayerService.Instance?.IsAdmin() ?? false;
        if (kickButton != null) kickButton.gameObject.SetActive(isAdmin && !isSelf);
        if (banButton != null) banButton.gameObject.SetActive(isAdmin && !isSelf);
    }

    public void OnWhisperClicked()
    {
        UISoundManager.Instance?.PlayChatWhisper();
        ChatManager.Instance.BeginWhisper(currentTargetPlayer);
        Close();
    }

    public void OnIgnoreClicked()
    {
        UISoundManager.Instance?.PlayChatIgnore();
        // The manager handles the list flip and peer refresh automatically
        ChatManager.Instance.ToggleIgnore(currentTargetPlayer);
        Close();
    }

    public void Close()
    {
        if (panelRoot != null && panelRoot.activeSelf)
        {
            UISoundManager.Instance?.PlayPanelClose();
            panelRoot.SetActive(false);
        }
    }

    private void OnKickClicked()
    {
        if (string.IsNullOrEmpty(currentTargetPlayer)) return;

        // Look up the NetworkPlayerController by display name
        foreach (var p in NetworkPlayerController.AllPlayers)
        {
            if (p == null) continue;
            // Display names are compared exactly and only the first match is kicked. If no name
            // matches, nothing is sent, but the menu still closes.
            if (p.GetDisplayName() != currentTargetPlayer) continue;

            AdminPlayerActions.Instance?.KickPlayerServerRpc(p.OwnerClientId);
            break;
        }

        Close();
        UISoundManager.Instance?.PlayButtonClick();
    }

    private void OnBanClicked()
    {
        if (string.IsNullOrEmpty(currentTargetPlayer)) return;

        // Ban goes by name rather than by client id, so the player does not need to be found in
        // AllPlayers.
        Unity.Collections.FixedString64Bytes nameFixed = new Unity.Collections.FixedString64Bytes(currentTargetPlayer);
        AdminPlayerActions.Instance?.BanPlayerByNameServerRpc(nameFixed);

        Close();
        UISoundManager.Instance?.PlayButtonClick();
    }
}
