using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Solo Play dashboard — the "Solo Play Menu" panel.
///
/// Sliders let the player choose gravity, speed, jump multiplier, starting HP
/// and player count before the game starts. The values are copied into a
/// GameLaunchSettings and handed to MultiplayerManager.
///
/// One player starts a solo session; two or more start a LAN host session.
/// </summary>
public class SoloPlayUI : MonoBehaviour
{
    //Sliders
    [Header("Sliders")]
    [SerializeField] private Slider gravitySlider;
    [SerializeField] private Slider speedSlider;
    [SerializeField] private Slider jumpSlider;
    [SerializeField] private Slider HPSlider;
    [SerializeField] private Slider playerSlider;

    // Value Display Texts
    [Header("Value Display Texts")]
    [SerializeField] private TextMeshProUGUI gravityText;
    [SerializeField] private TextMeshProUGUI speedText;
    [SerializeField] private TextMeshProUGUI jumpText;
    [SerializeField] private TextMeshProUGUI HPText;
    [SerializeField] private TextMeshProUGUI playerText;

    // Action buttons
    [Header("Action Buttons")]
    [SerializeField] private Button btnPlay;

    // LAN browser (shown when a LAN host session is started)
    [Header("LAN Browser")]
    [Tooltip("The LanBrowserUI panel — shown when player count is 2+.")]
    [SerializeField] private GameObject lanBrowserPanel;

    // Map Selector
    [Header("Map Selection")]
    [SerializeField] private MapSelectorUI mapSelector;

    // ─────────────────────────────────────────────
    // UNITY LIFECYCLE
    // ─────────────────────────────────────────────
    private void Start()
    {
        // Wire slider listeners
        gravitySlider.onValueChanged.AddListener(v => { gravityText.text = $"Gravity: {v:F1}"; });
        speedSlider.onValueChanged.AddListener(v => { speedText.text = $"Speed: {v:F1}x"; });
        jumpSlider.onValueChanged.AddListener(v => { jumpText.text = $"Jump Multiplier: {v:F1}"; });
        HPSlider.onValueChanged.AddListener(v => { HPText.text = $"Starting HP: {(int)v}"; });
        playerSlider.onValueChanged.AddListener(v => { OnPlayerCountChanged((int)v); });

        // onValueChanged does not fire for the value set in the inspector, so the labels are
        // filled once here or they would show placeholder text until the first drag.
        gravityText.text = $"Gravity: {gravitySlider.value:F1}";
        speedText.text = $"Speed: {speedSlider.value:F1}x";
        jumpText.text = $"Jump Multiplier: {jumpSlider.value:F1}";
        HPText.text = $"Starting HP: {(int)HPSlider.value}";

        // Called directly for the same reason, so the solo or LAN label matches the slider's
        // starting value.
        OnPlayerCountChanged((int)playerSlider.value);

        btnPlay.onClick.AddListener(OnPlayClicked);
    }

    /// <summary>
    /// Only the label changes here; whether solo or LAN is chosen is decided again from the slider
    /// when Play is pressed.
    /// </summary>
    private void OnPlayerCountChanged(int count)
    {
        playerText.text = count == 1 ? "Players: 1 (Solo)" : $"Players: {count} (LAN)";
    }


    /// <summary>
    /// Reads the sliders, builds GameLaunchSettings, and starts either a solo
    /// session or a LAN host session via MultiplayerManager.
    /// </summary>
    private void OnPlayClicked()
    {
        // Disabled first so a second click during startup cannot launch twice; every path below
        // turns it back on.
        btnPlay.interactable = false;

        if (MultiplayerManager.Instance == null)
        {
            btnPlay.interactable = true;
            return;
        }

        // With no SaveManager the name falls back to "Player" and the character to "character_0".
        string playerName = SaveManager.Instance?.Data.playerName ?? "Player";
        string charId = SaveManager.Instance?.Data.selectedCharacterId ?? "character_0";
        GameLaunchSettings launchSettings = GameLaunchSettings.Default;
        launchSettings.Gravity = gravitySlider.value;
        launchSettings.SpeedMulti = speedSlider.value;
        launchSettings.JumpMulti = jumpSlider.value;
        launchSettings.StartingHP = (int)HPSlider.value;

        // Map index
        int selectedMap = mapSelector != null ? mapSelector.GetSelectedMapIndex() : 0;

        // The slider value is truncated, so a non-whole-number slider reading 2.9 gives 2 players.
        int playerCount = (int)playerSlider.value;
        launchSettings.MapIndex = selectedMap;

        // Zero or negative counts also take the solo path, so a slider minimum of 0 still starts a
        // game.
        if (playerCount <= 1)
        {
            // True solo
            MultiplayerManager.Instance.StartSoloSession(playerName, charId, launchSettings);
        }
        else
        {
            // LAN host
            launchSettings.MaxPlayers = playerCount;
            // MaxPlayers is set only for LAN; solo keeps whatever GameLaunchSettings.Default
            // holds.
            MultiplayerManager.Instance.StartLanHostSession(playerName, charId, launchSettings);
            if (lanBrowserPanel != null)
            {
                lanBrowserPanel.SetActive(true);
            }
        }

        btnPlay.interactable = true;
    }
}
