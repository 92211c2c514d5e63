using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;

/// <summary>
/// Builds one player's overhead world UI for everyone and, for the owner only, a separate local
/// HUD; both are fed from the same networked values through the Bind methods.
/// </summary>
public class PlayerUIPresenter : MonoBehaviour
{
    [Header("Prefabs")]
    [SerializeField] private GameObject worldUIPrefab;   // health bar, name panel
    [SerializeField] private GameObject localHudPrefab;  // crosshair, joystick UI, etc.

    [Header("Anchors")]
    [SerializeField] private Transform uiAnchor;          // optional parent for world UI

    /// <summary>
    /// Non-null instances mark the UIs as created, so the TryCreate methods run at most once each.
    /// </summary>
    private GameObject worldUIInstance;
    private GameObject localHudInstance;

    private PlayerWorldUI worldUI;
    private LocalHudController localHud;
	private Camera targetCamera;

    // ownership / bindings
    private bool isOwner;
    /// <summary>
    /// Kept so the name can be applied whenever the world UI appears, whichever of the two happens
    /// first.
    /// </summary>
    private NetworkVariable<FixedString32Bytes> boundNameVar;

    // cached player controller
    private NetworkPlayerController player;

    // room name received before the local HUD exists
    private string pendingRoomName = "";

    /// <summary>
    /// Ensures both UIs are created using the correct initial values.
    /// </summary>
    public void Initialize(bool owner, string playerName, int initialHp, int initialDmg, int initialDef, Camera localCamera)
    {
        isOwner = owner;
        targetCamera = localCamera;

        // The world UI is made for every player; the local HUD call returns early unless owner is
        // true, so isOwner must be set first.
        TryCreateWorldUI(playerName, initialHp, initialDmg, initialDef);
        TryCreateLocalHUD(initialHp, initialDmg, initialDef);

        // Cache the player controller
        player = GetComponentInParent<NetworkPlayerController>();
    }

    private void Start()
    {
    }

    private void TryCreateWorldUI(string playerName, int hp, int dmg, int def)
    {
        // Duplicate calls are ignored, so a second Initialize never replaces the existing world UI
        // or its values.
        if (worldUIPrefab == null || worldUIInstance != null)
            return;

        var parent = uiAnchor != null ? uiAnchor : transform;
        worldUIInstance = Instantiate(worldUIPrefab, parent);
        worldUIInstance.transform.localPosition = Vector3.zero;
        worldUIInstance.transform.localRotation = Quaternion.identity;

        worldUI = worldUIInstance.GetComponent<PlayerWorldUI>();
        if (worldUI != null)
        {
            worldUI.Initialize(playerName, hp, dmg, def);
        }

        // Let the world UI scale with distance to the target camera
        AssignCameraToWorldUI();
		
		// Covers BindPlayerName having run before the world UI existed.
		TryApplyName();
    }

    // ---- Bind to networked sources ----

    public void BindMaxHp(NetworkVariable<int> maxHpVar)
    {
        if (maxHpVar == null) return;

        // Use your existing handler so SetMaxHP + UpdateHP get called
        maxHpVar.OnValueChanged += (_, newVal) => OnMaxHPChanged(newVal);
        // Applies the current value at once, since OnValueChanged only fires on later changes.
        OnMaxHPChanged(maxHpVar.Value);
    }

    public void BindDefense(NetworkVariable<int> defenseVar)
    {
        if (defenseVar == null) return;

        defenseVar.OnValueChanged += (oldV, newV) => OnDefenseChanged(newV);
        OnDefenseChanged(defenseVar.Value);
    }


    public void BindDamage(NetworkVariable<int> damageVar)
    {
        if (damageVar == null) return;

        damageVar.OnValueChanged += (oldV, newV) => OnDamageChanged(newV);
        OnDamageChanged(damageVar.Value);
    }
	
	public void OnDefenseChanged(int newValue)
    {
        if (worldUI != null)
            worldUI.SetDefense(newValue);

        if (isOwner && localHud != null)
            localHud.SetDefense(newValue);
    }

    public void OnDamageChanged(int newValue)
    {
        if (worldUI != null)
            worldUI.SetDamage(newValue);

        if (isOwner && localHud != null)
            localHud.SetDamage(newValue);
    }

    public void BindHp(NetworkVariable<int> hpVar)
    {
        if (hpVar == null) return;

        hpVar.OnValueChanged += (oldV, newV) => OnHpChanged(newV);
        OnHpChanged(hpVar.Value);
    }
	
	/// <summary>
	/// Looks up the controller on each call because the cached field is only set at the end of
	/// Initialize, which may not have run yet.
	/// </summary>
	public void OnMaxHPChanged(int newMax)
    {
        var player = GetComponentInParent<NetworkPlayerController>();
        if (player == null) return;

        if (worldUI != null)
        {
            worldUI.SetMaxHP(newMax);
            // Setting max alone would leave the bar fraction computed against the old maximum, for
            // example 50 of 100 staying at half after max rises to 200.
            worldUI.SetHP(player.HPValue); // refresh fraction with *new* max
        }

        if (isOwner && localHud != null)
            localHud.UpdateHP(player.HPValue);
    }

    public void OnHpChanged(int newHp)
    {
        if (worldUI != null)
            worldUI.SetHP(newHp);

        if (isOwner && localHud != null)
            localHud.SetHP(newHp);
    }

    private void AssignCameraToWorldUI()
    {
        if (targetCamera == null || worldUIInstance == null)
            return;

        // We scale the *inner panel* that has the ScaleWithDistance component
        ScaleWithDistance scaler = worldUIInstance.GetComponentInChildren<ScaleWithDistance>(true);
        if (scaler != null)
            scaler.SetTargetCamera(targetCamera);
    }
	
	public void BindPlayerName(NetworkVariable<FixedString32Bytes> nameVar)
    {
        boundNameVar = nameVar;
        // Subscribe to later changes
        nameVar.OnValueChanged += OnPlayerNameChanged;

        // Apply immediately (covers the case where value was already replicated)
        TryApplyName();
    }

    private void OnPlayerNameChanged(FixedString32Bytes oldName, FixedString32Bytes newName)
    {
        TryApplyName();
    }

    private void TryApplyName()
    {
        // If worldUI isn’t created yet, TryCreateWorldUI() will call TryApplyName() again
        if (worldUI == null || boundNameVar == null) return;

        worldUI.SetName(boundNameVar.Value.ToString());
    }
	
	private void TryCreateLocalHUD(int hp, int dmg, int def)
	{
		// Only the owner gets a HUD, and only one; Update keeps calling this until the instance
		// exists.
		if (!isOwner || localHudPrefab == null || localHudInstance != null)
			return;

		// Not parented to the player, so OnDestroy must destroy it explicitly; kept across the map
		// load as the player is.
		localHudInstance = Instantiate(localHudPrefab);
		DontDestroyOnLoad(localHudInstance);
		localHud = localHudInstance.GetComponent<LocalHudController>();

		if (localHud != null)
		{
			localHud.Initialize(hp, dmg, def);
			
			// Increase stat point button
			PlayerState playerState = GetComponent<PlayerState>();
			// Falls back to a parent lookup when PlayerState sits higher in the hierarchy; the
			// result may still be null.
			if (playerState == null)
				playerState = GetComponentInParent<PlayerState>();
			localHud.BindPlayerState(playerState);
			
			// Option context menu
			if (localHud.contextMenu != null)
			{
				localHud.contextMenu.Initialize();
			}
			
            // Bind live weapon switch on UI
            var arcade = transform.GetComponent<PrototypeArcadeController>();
			if (arcade != null && localHud != null)
			{
				arcade.SetAimOverlayTarget(localHud.aimTargetOverlay);
			}
			
			var weapon = arcade != null ? arcade.currentWeapon : null;
			if (weapon != null && weapon.crosshairSprite != null)
			{
				localHud.UpdateCrosshair(weapon.crosshairSprite, weapon.crosshairScale);
			}
			
            localHud.SetWeaponSwitcher(arcade);
			
			// Enable healing object mode
			localHud.SetupHealButton(arcade);
		}

        // Apply any deferred room name, or use the one from MultiplayerManager
        // (covers the case where SetRoomName was called before natural spawn)
        if (!string.IsNullOrEmpty(pendingRoomName) && localHud != null)
        {
            localHud.SetRoomName(pendingRoomName);
            pendingRoomName = "";
        }
        else if (localHud != null && MultiplayerManager.Instance != null
            && !string.IsNullOrEmpty(MultiplayerManager.Instance.LastRoomName))
        {
            localHud.SetRoomName(MultiplayerManager.Instance.LastRoomName);
        }
	}
	
    // Called by MultiplayerManager once the room name is known
    public void SetRoomName(string roomName)
    {
        // If local HUD exists and we are the owner, pass it along immediately
        if (isOwner && localHud != null)
            localHud.SetRoomName(roomName);
        else
            pendingRoomName = roomName ?? ""; // will be applied in TryCreateLocalHUD
    }
	/// <summary>
	/// Only the owner retries HUD creation, once per frame until an instance exists.
	/// </summary>
	private void Update()
	{
		if (!isOwner)
			return;

		// If LocalHUD wasn't created at bind time (e.g., late spawn), retry now
		if (localHudInstance == null)
		{
			var p = GetComponentInParent<NetworkPlayerController>();
			// Defaults of 100, 2 and 1 are used only when no controller is found in the parents.
			int localHp  = p != null ? p.HPValue  : 100;
			int localDmg = p != null ? p.DMGValue : 2;
			int localDef = p != null ? p.DEFValue : 1;

			TryCreateLocalHUD(localHp, localDmg, localDef);
		}
	}

    public void DisplayEmote(string emoteId)
    {
        if (worldUI != null)
            worldUI.DisplayEmote(emoteId);
    }

    /// <summary>
    /// Both UIs are separate objects that must not outlive this presenter.
    /// </summary>
    private void OnDestroy()
    {
        if (worldUIInstance != null)
            Destroy(worldUIInstance);
        if (localHudInstance != null)
            Destroy(localHudInstance);
    }
}
