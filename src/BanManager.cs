using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using Unity.Netcode;

/// <summary>
/// Handles the ban screen locally when the client is disconnected.
/// Setup in Inspector:
///   - A full screen UI overlay with red theme
///   - Message text showing ban information
///   - One button that quits the application
/// </summary>
public class BanManager : MonoBehaviour
{
    /// <summary>
    /// Survives scene changes so the ban screen stays usable after disconnect returns to a menu.
    /// </summary>
    public static BanManager Instance { get; private set; }

    [Header("UI")]
    [SerializeField] private GameObject banScreenRoot;
    [SerializeField] private TMP_Text banMessageText;
    [SerializeField] private Button quitButton;

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);

        // The overlay starts hidden and only ShowBanScreen reveals it.
        if (banScreenRoot != null) banScreenRoot.SetActive(false);
        if (quitButton != null) quitButton.onClick.AddListener(OnQuit);
    }

    /// <summary>
    /// Called when a client receives a ban notification.
    /// </summary>
    public void ShowBanScreen(string reason = "")
    {
        if (banScreenRoot != null) banScreenRoot.SetActive(true);
        // An empty or null reason shows the generic banned text; otherwise the reason is shown.
        if (banMessageText != null)
            banMessageText.text = string.IsNullOrEmpty(reason)
                ? "Your account has been banned.\nPlease contact support."
                : $"You have been banned.\nReason: {reason}";

        // Disconnect from server but keep process alive
        if (Unity.Netcode.NetworkManager.Singleton != null && 
            Unity.Netcode.NetworkManager.Singleton.IsConnectedClient)
        {
            // Shutdown runs only for a connected client, so calling this again after disconnect
            // does nothing more.
            Unity.Netcode.NetworkManager.Singleton.Shutdown();
        }
    }

    private void OnQuit()
    {
        Application.Quit();
    }
}
