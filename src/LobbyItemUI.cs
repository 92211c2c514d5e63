using TMPro;
using Unity.Services.Lobbies.Models;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of the lobby browser, made by LobbyUIManager.CreateLobbyItem for each listed lobby.
/// </summary>
public class LobbyItemUI : MonoBehaviour
{
    [SerializeField] private TMP_Text lobbyNameText;
    [SerializeField] private TMP_Text playerCountText;
    [SerializeField] private GameObject lockIcon;
    [SerializeField] private Button joinButton;

    private string lobbyId;
    private string playerName;

    public void Setup(Lobby lobby, string playerName)
    {
        lobbyId = lobby.Id;
        this.playerName = playerName;

        if (lobbyNameText != null) lobbyNameText.text = lobby.Name;
        if (playerCountText != null) playerCountText.text = $"{lobby.Players.Count}/{lobby.MaxPlayers}";
        if (lockIcon != null) lockIcon.SetActive(lobby.HasPassword);

        if (joinButton != null) joinButton.onClick.AddListener(OnJoinClicked);
    }

    /// <summary>
    /// Joins with an empty password, so a locked lobby is refused here and is joined through the
    /// join-by-id form instead.
    /// </summary>
    private async void OnJoinClicked()
    {
        if (MultiplayerManager.Instance == null) return;

        MultiplayerManager.Instance.SetPlayerName(playerName);
        MultiplayerManager.Instance.SetPendingPassword("");
        await MultiplayerManager.Instance.JoinLobbyByIdAsync(lobbyId, "",
            error => LobbyUIManager.Instance?.UpdateStatus(error));
    }
}
