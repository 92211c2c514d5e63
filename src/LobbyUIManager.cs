/*
 * Drives the lobby screen: it wires buttons and input fields at startup, passes join, refresh and
 * LAN requests to MultiplayerManager, and shows progress in one status label. MultiplayerManager
 * reports back through its OnStatusMessage event, which Start subscribes to and OnDestroy
 * unsubscribes from. The local player name is resolved the same way in several places: the saved
 * name first, then the multiplayer manager's name, then "Player". The LAN panel is shown only when
 * offline mode is active.
 */
using TMPro;
using Unity.Services.Lobbies.Models;
using UnityEngine;
using UnityEngine.UI;

public class LobbyUIManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; later copies destroy their own GameObject so that only
    /// one manager handles the lobby UI.
    /// </summary>
    public static LobbyUIManager Instance;

    [Header("Status")]
    [SerializeField] private TMP_Text statusText;

    [Header("Refresh")]
    [SerializeField] private Button refreshButton;

    [Header("Join By ID")]
    [SerializeField] private TMP_InputField joinCodeInput;
    [SerializeField] private TMP_InputField joinPasswordInput;
    [SerializeField] private Button joinLobbyButton;

    [Header("Prefabs")]
    [SerializeField] private GameObject lobbyItemPrefab;

    [Header("LAN / Offline")]
    [SerializeField] private TMP_InputField lanIPInput;
    [SerializeField] private Button lanJoinButton;
    [SerializeField] private GameObject lanPanel;

    private void Awake()
    {
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void OnLanJoinClicked()
    {
        // Falls back to the loopback address when there is no input field or the trimmed text is
        // empty.
        string ip = lanIPInput != null ? lanIPInput.text.Trim() : "127.0.0.1";
        if (string.IsNullOrEmpty(ip)) ip = "127.0.0.1";

        // The ?? operator skips only nulls, so an empty saved name is used as is rather than
        // falling through to "Player".
        string playerName = SaveManager.Instance?.Data.playerName
                            ?? MultiplayerManager.Instance?.LocalPlayerName
                            ?? "Player";
        MultiplayerManager.Instance?.SetPlayerName(playerName);
        MultiplayerManager.Instance?.JoinLanAsync(ip);

        UpdateStatus($"Connecting to {ip}...");
    }

    private void Start()
    {
        if (refreshButton)
            refreshButton.onClick.AddListener(OnRefreshClicked);

        if (joinLobbyButton)
            joinLobbyButton.onClick.AddListener(OnJoinLobbyClicked);

        if (joinCodeInput)
            joinCodeInput.characterLimit = 20;

        if (joinPasswordInput)
            joinPasswordInput.characterLimit = 20;

        // The first message is overwritten straight away when a MultiplayerManager exists, with
        // the local IP if offline mode is active.
        UpdateStatus("Ready.");

        if (MultiplayerManager.Instance != null)
        {
            // Lets manager messages replace whatever this class last wrote to the status label.
            MultiplayerManager.Instance.OnStatusMessage += UpdateStatus;

            if (MultiplayerManager.Instance.IsOfflineModeActive)
                UpdateStatus($"Offline/LAN mode — your IP: {MultiplayerManager.Instance.GetLocalIPAddress()}");
            else
                UpdateStatus("Ready.");
        }
        else
        {
            UpdateStatus("Ready.");
        }

        bool isOffline = MultiplayerManager.Instance?.IsOfflineModeActive ?? false;
        if (lanPanel != null) lanPanel.SetActive(isOffline);
        if (lanJoinButton != null) lanJoinButton.onClick.AddListener(OnLanJoinClicked);
    }

    public GameObject CreateLobbyItem(
        GameObject prefab,
        Transform parent,
        Lobby lobby)
    {
        // Returns null without creating anything if any argument is missing.
        if (prefab == null || parent == null || lobby == null)
            return null;

        GameObject itemObj =
            Instantiate(prefab, parent);

        LobbyItemUI itemUI =
            itemObj.GetComponent<LobbyItemUI>();

        // A prefab without LobbyItemUI is still created and returned, just without being set up.
        if (itemUI == null)
            return itemObj;

        string playerName = SaveManager.Instance?.Data.playerName
                            ?? MultiplayerManager.Instance?.LocalPlayerName
                            ?? "Player";

        itemUI.Setup(lobby, playerName);

        return itemObj;
    }

    public string GetPlayerName()
    {
        return SaveManager.Instance?.Data.playerName
               ?? MultiplayerManager.Instance?.LocalPlayerName
               ?? "Player";
    }

    private void OnRefreshClicked()
    {
        if (!refreshButton) return;

        // The button stays disabled for one second, through the Invoke below, which stops repeated
        // refresh requests.
        refreshButton.interactable = false;

        UpdateStatus("Refreshing...");

        MultiplayerManager.Instance?
            .RefreshLobbyList();

        Invoke(
            nameof(ReenableRefresh),
            1f
        );
    }

    private void ReenableRefresh()
    {
        // Checked again because the button may have been destroyed during the delay.
        if (refreshButton)
            refreshButton.interactable = true;
    }

    private async void OnJoinLobbyClicked()
    {
        bool isOffline = MultiplayerManager.Instance?.IsOfflineModeActive ?? false;

        // In offline mode this same field holds the host IP, as the prompt below shows.
        string lobbyId =
            LobbyInputUtils.Sanitize(
                joinCodeInput != null
                    ? joinCodeInput.text
                    : "",
                ""
            );

        if (string.IsNullOrWhiteSpace(lobbyId))
        {
            UpdateStatus(isOffline
                ? "Enter host IP address (e.g. 192.168.1.10)"
                : "Enter a valid lobby ID.");
            return;
        }

        string password =
            LobbyInputUtils.Sanitize(
                joinPasswordInput != null
                    ? joinPasswordInput.text
                    : "",
                ""
            );

        string playerName = SaveManager.Instance?.Data.playerName
                            ?? MultiplayerManager.Instance?.LocalPlayerName
                            ?? "Player";

        MultiplayerManager.Instance?.SetPlayerName(playerName);

        // Stored on the manager before the join starts, and also passed directly to the join call.
        MultiplayerManager.Instance?
            .SetPendingPassword(password);

        UpdateStatus(isOffline
            ? $"Connecting to {lobbyId}..."
            : "Joining lobby...");

        await MultiplayerManager.Instance.JoinLobbyByIdAsync(
            lobbyId,
            password,
            error =>
            {
                UpdateStatus(error);
            }
        );
    }

    public void UpdateStatus(
        string message)
    {
        // Does nothing if no label is assigned, so manager events are harmless when there is no
        // label.
        if (statusText)
            statusText.text = message;
    }

    private void OnDestroy()
    {
        if (MultiplayerManager.Instance != null)
            MultiplayerManager.Instance.OnStatusMessage -= UpdateStatus;
    }
}
