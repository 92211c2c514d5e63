/*
 * Drives the local player's on-screen HUD: stat labels, the health bar, ammo and crosshair, the
 * room label, the announcer banner, and the mobile action buttons. It registers itself with
 * MultiplayerManager in Awake and unregisters in OnDestroy. Stats reach it either as direct
 * Update/Set calls or through BindPlayerState, which subscribes to the player's networked values.
 * Weapon, heal and reload buttons stay unwired until a PrototypeArcadeController is passed to the
 * matching Setup method. Most handlers check their UI reference for null first, so unassigned
 * Inspector fields are skipped.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;

public class LocalHudController : MonoBehaviour
{
    [Header("UI Elements")]
    public TextMeshProUGUI hpText;
    public TextMeshProUGUI damageText;
    public TextMeshProUGUI defenseText;
    public TextMeshProUGUI debugText;
    public TextMeshProUGUI ammoText;
    public TextMeshProUGUI RoomName;
    public RectTransform aimTargetOverlay;
    public Slider hpBar;

    [Header("Buttons")]
    public Button WepSwitchButton;
    public Button HealButton;
    public Button ReloadButton;
    public Button JumpButton;
    public Button DashButton;
    public Button AttackButton;
    public Button SprintButton;
    public Button CameraToggleButton;
    public ChatContextMenu contextMenu;
    public Button UnstuckButton;

    [Header("Sprint Toggle Visual")]
    public Image sprintButtonOutline;

    [Header("Auto-Attack")]
    public Button AutoAttackButton;
    public Image AutoAttackButtonOutline;

    [Header("Announcer")]
    public TextMeshProUGUI announcerText;
    public CanvasGroup announcerGroup;

    /// <summary>
    /// Null until BindPlayerState runs; while null, UpdateHP shows a maximum of 100.
    /// </summary>
    private PlayerState localState;

    void Awake()
    {
        if (MultiplayerManager.Instance != null)
            MultiplayerManager.Instance.RegisterLocalHud(this);

        if (JumpButton != null) JumpButton.onClick.AddListener(() => UISoundManager.Instance?.PlayButtonClick());
        if (DashButton != null) DashButton.onClick.AddListener(() => UISoundManager.Instance?.PlayButtonClick());
        if (AttackButton != null) AttackButton.onClick.AddListener(() => UISoundManager.Instance?.PlayButtonClick());
        if (SprintButton  != null) SprintButton.onClick.AddListener(() => UISoundManager.Instance?.PlayButtonClick());
        // The outline mirrors MobileInputManager.IsSprinting as read on each click and once in
        // Start.
        if (SprintButton  != null) SprintButton.onClick.AddListener(RefreshSprintVisual);
        if (UnstuckButton != null) UnstuckButton.onClick.AddListener(OnUnstuckClicked);
        CameraToggleButton?.onClick.AddListener(ToggleFortniteCamera);

        // Hidden at startup and shown only when SetupReloadButton is told the current weapon uses
        // ammo.
        if (ReloadButton != null) ReloadButton.gameObject.SetActive(false);

        // The banner starts fully transparent and passes clicks through until FadeAnnouncer shows
        // it.
        if (announcerGroup != null)
        {
            announcerGroup.alpha        = 0f;
            announcerGroup.interactable = false;
            announcerGroup.blocksRaycasts = false;
        }

        if (AutoAttackButton != null) AutoAttackButton.onClick.AddListener(() => UISoundManager.Instance?.PlayButtonClick());
        if (AutoAttackButton != null) AutoAttackButton.onClick.AddListener(RefreshAutoAttackVisual);
    }

    void Start()
    {
        RefreshSprintVisual();
        RefreshAutoAttackVisual();
    }

    private void RefreshSprintVisual()
    {
        if (sprintButtonOutline == null) return;
        bool sprinting = MobileInputManager.Instance != null && MobileInputManager.Instance.IsSprinting;
        sprintButtonOutline.enabled = sprinting;
    }

    private void RefreshAutoAttackVisual()
    {
        if (AutoAttackButtonOutline == null) return;
        bool active = MobileInputManager.Instance != null && MobileInputManager.Instance.IsAutoAttacking;
        AutoAttackButtonOutline.enabled = active;
    }

    void OnDestroy()
    {
        if (MultiplayerManager.Instance != null)
            MultiplayerManager.Instance.UnregisterLocalHud(this);
    }

    public void Initialize(int hp, int dmg, int def)
    {
        UpdateHP(hp);
        UpdateDamage(dmg);
        UpdateDefense(def);
    }

    /// <summary>
    /// Draws the current values immediately, then keeps the labels in sync through the networked
    /// values' change events.
    /// </summary>
    public void BindPlayerState(PlayerState state)
    {
        localState = state;
        if (state == null) return;

        UpdateHP(state.HP.Value);
        UpdateDamage(state.Damage.Value);
        UpdateDefense(state.Defense.Value);

        state.HP.OnValueChanged      += (_, newVal) => UpdateHP(newVal);
        state.Damage.OnValueChanged  += (_, newVal) => UpdateDamage(newVal);
        state.Defense.OnValueChanged += (_, newVal) => UpdateDefense(newVal);
        // A new maximum changes the bar ratio and the "hp/max" text, so HP is redrawn with its
        // current value.
        state.MaxHP.OnValueChanged   += (_, _)      => UpdateHP(state.HP.Value);
    }

    public void UpdateHP(int hp)
    {
        // For example, hp 50 with MaxHP 200 gives "50/200" and a bar value of 0.25; Mathf.Max
        // keeps a MaxHP of 0 from dividing by zero.
        int maxHp = localState?.MaxHP.Value ?? 100;
        if (hpText  != null) hpText.text  = $"{hp}/{maxHp}";
        if (hpBar   != null) hpBar.value  = (float)hp / Mathf.Max(1, maxHp);
    }

    public void UpdateDamage(int dmg)
    {
        if (damageText != null) damageText.text = $"DMG: {dmg}";
    }

    public void UpdateDefense(int def)
    {
        if (defenseText != null) defenseText.text = $"DEF: {def}";
    }

    /// <summary>
    /// Aliases that forward to the Update methods.
    /// </summary>
    public void SetHP(int hp)      => UpdateHP(hp);
    public void SetDamage(int dmg) => UpdateDamage(dmg);
    public void SetDefense(int def)=> UpdateDefense(def);

    public void SetRoomName(string room)
    {
        // A null or empty room name clears the label instead of showing a bare "Room: ".
        if (RoomName != null)
            RoomName.text = string.IsNullOrEmpty(room) ? "" : "Room: " + room;
    }

    public void OnBackToMenuClicked()
    {
        UISoundManager.Instance?.PlayButtonClick();
        MultiplayerManager.Instance?.OnBackToMenuClicked();
    }

    public void ToggleFortniteCamera()
    {
        UISoundManager.Instance?.PlayButtonClick();
        // The click sound plays either way, but the camera is toggled only once a local player
        // exists.
        var player = NetworkPlayerController.LocalHudBinder.GetPlayer();
        if (player == null) return;
        Camera.main?.GetComponent<ThirdPersonFollowCamera>()?.ToggleFortniteCamera();
    }

    public void SetWeaponSwitcher(PrototypeArcadeController arcade)
    {
        if (WepSwitchButton == null || arcade == null) return;
        // Clearing first means repeated calls replace the handler for the previous controller
        // instead of stacking a second one.
        WepSwitchButton.onClick.RemoveAllListeners();
        WepSwitchButton.onClick.AddListener(() => { UISoundManager.Instance?.PlayWeaponSwap(); arcade.NextWeapon(); });
    }

    public void SetupHealButton(PrototypeArcadeController arcade)
    {
        if (HealButton == null || arcade == null) return;
        HealButton.onClick.RemoveAllListeners();
        HealButton.onClick.AddListener(() => { UISoundManager.Instance?.PlayHeal(); arcade.TryHealTarget(); });
    }

    public void SetupReloadButton(PrototypeArcadeController arcade, bool hasAmmoWeapon)
    {
        if (ReloadButton == null) return;

        // Visibility is set, and old listeners removed, even when the weapon has no ammo, so a
        // hidden button keeps no stale handler.
        ReloadButton.gameObject.SetActive(hasAmmoWeapon);
        ReloadButton.onClick.RemoveAllListeners();

        if (!hasAmmoWeapon) return;

        ReloadButton.onClick.AddListener(() =>
        {
            // Reload is allowed only with an ammo weapon that is below full ammo and not already
            // reloading; otherwise the error sound plays and nothing is requested.
            bool canReload =
                arcade.currentWeapon != null &&
                arcade.currentWeapon.hasAmmo &&
                arcade.GetCurrentAmmo() < arcade.currentWeapon.maxAmmo &&
                !arcade._isReloading;
            if (!canReload) { UISoundManager.Instance?.PlayError(); return; }
            UISoundManager.Instance?.PlayReload();
            arcade.AttemptReload();
        });
    }

    private void OnUnstuckClicked()
    {
        UISoundManager.Instance?.PlayUnstuck();
        var player = NetworkPlayerController.LocalHudBinder.GetPlayer();
        if (player != null)
            player.RequestUnstuck();
    }

    /// <summary>
    /// A player name, when given, goes on its own line above the message.
    /// </summary>
    public void ShowAnnouncement(string message, string playerName = "")
    {
        if (announcerText == null) return;
        announcerText.text = string.IsNullOrEmpty(playerName) ? message : $"{playerName}\n{message}";
        // Stops any running fade so a new message gets the full two-second hold; FadeAnnouncer is
        // the only coroutine this component starts.
        StopAllCoroutines();
        StartCoroutine(FadeAnnouncer());
        UISoundManager.Instance?.PlayKillAnnouncer(message);
    }

    public void ShowAnnouncementAdmin(string message)
    {
        if (announcerText == null) return;
        announcerText.text = message;
        StopAllCoroutines();
        StartCoroutine(FadeAnnouncer());
    }

    /// <summary>
    /// Holds the message for two seconds and then fades it out, using the CanvasGroup when one is
    /// assigned and the text's own alpha otherwise.
    /// </summary>
    private IEnumerator FadeAnnouncer()
    {
        if (announcerGroup == null)
        {
            announcerText.alpha = 1f;
            yield return new WaitForSeconds(2f);
            // Lowers alpha by deltaTime each frame, so the text fades out over about one second.
            while (announcerText.alpha > 0f)
            {
                announcerText.alpha -= Time.deltaTime;
                yield return null;
            }
            yield break;
        }

        announcerGroup.alpha        = 1f;
        announcerGroup.interactable = false;

        yield return new WaitForSeconds(2f);

        while (announcerGroup.alpha > 0f)
        {
            // Fades at twice the rate, taking about half a second from full opacity.
            announcerGroup.alpha -= Time.deltaTime * 2f;
            yield return null;
        }

        // Sets the final values explicitly once the loop ends.
        announcerGroup.alpha          = 0f;
        announcerGroup.blocksRaycasts = false;
    }

    public void UpdateCrosshair(Sprite newSprite, Vector2 scale)
    {
        if (aimTargetOverlay == null) return;

        Image img = aimTargetOverlay.GetComponent<Image>();
        if (img != null)
            img.sprite = newSprite;

        // Only x and y come from the caller; z stays 1.
        aimTargetOverlay.localScale = new Vector3(scale.x, scale.y, 1f);
    }

    public void UpdateAmmoUI(int current, int max, bool hasAmmoWeapon)
    {
        if (ammoText == null) return;
        // Weapons without ammo leave the label empty.
        ammoText.text = hasAmmoWeapon ? $"{current} / {max}" : "";
    }
}
