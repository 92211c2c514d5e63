/*
 * Binds a pop-up settings panel to the shared MobileInputManager and UISoundManager singletons.
 * Start copies each current value into its slider or toggle before attaching a listener, so setup
 * does not fire the change handlers back. Every later change writes straight into the matching
 * singleton, and MobileInputManager forwards the camera values to the camera on its next Update.
 * OpenSettings and CloseSettings swap visibility between the panel and the gear button, and they
 * play a sound when a sound manager exists.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Drives a gear-button pop-up settings panel with two sliders,
/// sound mute toggles and a joystick follow toggle.
/// </summary>
public class MobileSettingsUI : MonoBehaviour
{
    [Header("Panel References")]
    public GameObject settingsPanel;
    public GameObject openSettingsButton;

    [Header("Settings Controls")]
    public Slider       sensitivitySlider;
    public Slider       orbitSpeedSlider;
    public TextMeshProUGUI sensitivityValueText;
    public TextMeshProUGUI orbitSpeedValueText;

    [Header("Slider Ranges")]
    public float minSensitivity  = 0.3f;
    public float maxSensitivity  = 4.0f;
    public float minOrbitSpeed   = 0.2f;
    public float maxOrbitSpeed   = 3.0f;

    [Header("Mute Toggles")]
    public Toggle muteAllToggle;
    public Toggle muteUIIngameToggle;

    [Header("Joystick Settings")]
    public Toggle dynamicFollowToggle;
    
    void Start()
    {
        // Needs the input manager to exist by Start; without it the slider is left unconfigured
        // and unhooked.
        if (sensitivitySlider != null && MobileInputManager.Instance != null)
        {
            sensitivitySlider.minValue = minSensitivity;
            sensitivitySlider.maxValue = maxSensitivity;
            // Assigning value before AddListener keeps OnSensitivityChanged from firing during
            // setup.
            sensitivitySlider.value    = MobileInputManager.Instance.cameraSensitivity;
            UpdateSensitivityText(sensitivitySlider.value);

            sensitivitySlider.onValueChanged.AddListener(OnSensitivityChanged);
        }

        if (orbitSpeedSlider != null && MobileInputManager.Instance != null)
        {
            orbitSpeedSlider.minValue = minOrbitSpeed;
            orbitSpeedSlider.maxValue = maxOrbitSpeed;
            orbitSpeedSlider.value    = MobileInputManager.Instance.cameraOrbitSpeed;
            UpdateOrbitText(orbitSpeedSlider.value);

            orbitSpeedSlider.onValueChanged.AddListener(OnOrbitSpeedChanged);
        }

        if (muteAllToggle != null)
        {
            // SetIsOnWithoutNotify shows the stored state without calling the listener; with no
            // sound manager the toggle shows off.
            muteAllToggle.SetIsOnWithoutNotify(
                UISoundManager.Instance != null && UISoundManager.Instance.MuteAll);
            muteAllToggle.onValueChanged.AddListener(OnMuteAllChanged);
        }

        if (muteUIIngameToggle != null)
        {
            muteUIIngameToggle.SetIsOnWithoutNotify(
                UISoundManager.Instance != null && UISoundManager.Instance.MuteUIIngame);
            muteUIIngameToggle.onValueChanged.AddListener(OnMuteUIIngameChanged);
        }

        if (dynamicFollowToggle != null && MobileInputManager.Instance != null)
        {
            dynamicFollowToggle.SetIsOnWithoutNotify(MobileInputManager.Instance.useDynamicFollow);
            
            dynamicFollowToggle.onValueChanged.AddListener(OnDynamicFollowChanged);
        }

        // Panel starts hidden
        if (settingsPanel != null)
            settingsPanel.SetActive(false);

        if (openSettingsButton != null)
            openSettingsButton.SetActive(true);
    }

    public void OpenSettings()
    {
        UISoundManager.Instance?.PlayPanelOpen();

        if (settingsPanel != null)
            settingsPanel.SetActive(true);

        // Hide the gear button so it doesn't overlap the panel
        if (openSettingsButton != null)
            openSettingsButton.SetActive(false);
    }

    public void CloseSettings()
    {
        UISoundManager.Instance?.PlayPanelClose();

        if (settingsPanel != null)
            settingsPanel.SetActive(false);

        // Bring gear button back
        if (openSettingsButton != null)
            openSettingsButton.SetActive(true);
    }

    /// <summary>
    /// The value goes only to the manager, and the camera picks it up on the manager's next Update.
    /// </summary>
    void OnSensitivityChanged(float value)
    {
        if (MobileInputManager.Instance != null)
            MobileInputManager.Instance.cameraSensitivity = value;
        UpdateSensitivityText(value);
    }

    void OnOrbitSpeedChanged(float value)
    {
        // The manager multiplies this by 360 for the camera, so the slider range of 0.2 to 3 maps
        // to 72 to 1080.
        if (MobileInputManager.Instance != null)
            MobileInputManager.Instance.cameraOrbitSpeed = value;
        UpdateOrbitText(value);
    }

    void UpdateSensitivityText(float value)
    {
        // F2 shows two decimals, so 1.6 renders as "Camera Speed: 1.60".
        if (sensitivityValueText != null)
            sensitivityValueText.text = $"Camera Speed: {value:F2}";
    }

    void UpdateOrbitText(float value)
    {
        if (orbitSpeedValueText != null)
            orbitSpeedValueText.text = $"Orbit Speed: {value:F2}";
    }

    void OnMuteAllChanged(bool muted)
    {
        // Turning mute-all on also ticks the UI toggle without its listener, so SetMuteUIIngame is
        // not called. Turning mute-all off leaves the UI toggle as it was.
        UISoundManager.Instance?.SetMuteAll(muted);

        // When MuteAll turns on, show MuteUIIngame as on too
        if (muted && muteUIIngameToggle != null)
            muteUIIngameToggle.SetIsOnWithoutNotify(true);
    }

    void OnDynamicFollowChanged(bool value)
    {
        if (MobileInputManager.Instance != null)
        {
            MobileInputManager.Instance.useDynamicFollow = value;
        }
    }

    void OnMuteUIIngameChanged(bool muted)
    {
        UISoundManager.Instance?.SetMuteUIIngame(muted);
    }
}
