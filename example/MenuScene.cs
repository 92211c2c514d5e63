// The main menu scene, as the Unity editor would hold it: the start-up services (save, UGS,
// Firebase, ban screen, session and network managers, dedicated-server start), the menu canvas
// with character select, the six panels and their buttons, the lobby browser, solo play, emote
// loadout and settings, and the animated backdrop. Buttons whose handlers are public methods the
// code does not wire get the persistent call the inspector's OnClick would hold. No art and no layout:
// sprites, clips and textures are blank placeholders, and only the few positions a drag needs are set.
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using TMPro.Examples;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Build;

public static partial class Scenes
{
    /// <summary>
    /// Set by the map part: makes the map scene's player prefab, which the menu's NetworkManager
    /// spawns for each approved client (NetworkConfig.PlayerPrefab). Null leaves it unset.
    /// </summary>
    public static Func<GameObject> MakePlayerPrefab;

    static void BuildMenu()
    {
        // ── services, kept across scenes by their own DontDestroyOnLoad ─────────────────────
        Obj("SaveManager").Add<SaveManager>();
        Obj("MainThreadDispatcher").Add<MainThreadDispatcher>();
        Obj("UnityServicesBootstrap").Add<UnityServicesBootstrap>();
        Obj("FirebasePlayerService").Add<FirebasePlayerService>();
        Obj("AdminAnnouncementListener").Add<AdminAnnouncementListener>();
        Art(Obj("EmoteManager").Add<EmoteManager>()).flexSound = null; // Flex has no sound clip
        Art(Obj("UISoundManager").Add<UISoundManager>());
        Obj("AudioPool").Add<AudioPool>();
        var characters = new[] { Character(0, "Striker"), Character(1, "Ranger"), Character(2, "Brawler") };
        Obj("CharacterRegistry").Add<CharacterRegistry>(new { characters });

        // The ban screen lives under the BanManager, so it stays with it across scenes.
        var ban = Obj("BanManager");
        var banScreen = Ui("BanScreen", Ui("BanCanvas", ban.transform, typeof(Canvas)).transform, typeof(Image));
        ban.Add<BanManager>(new
        {
            banScreenRoot = banScreen,
            banMessageText = Text("BanMessageText", banScreen.transform),
            quitButton = Btn("BanQuitButton", banScreen.transform),
        });

        var network = Obj("NetworkManager");
        var nm = network.Add<NetworkManager>();
        network.Add<UnityTransport>();
        if (MakePlayerPrefab != null) nm.NetworkConfig.PlayerPrefab = MakePlayerPrefab();
        Obj("SessionTimer").Add<SessionTimer>();

        var rules = Engine.Prefab("NetworkGameRules", r => { r.Add<NetworkObject>(); r.Add<NetworkGameRules>(); });
        var lobbyRow = Engine.Prefab("LobbyItem", r =>
        {
            r.AddComponent<RectTransform>();
            r.Add<LobbyItemUI>(new
            {
                lobbyNameText = Text("LobbyNameText", r.transform),
                playerCountText = Text("PlayerCountText", r.transform),
                lockIcon = Ui("LockIcon", r.transform, typeof(Image)),
                joinButton = Btn("JoinButton", r.transform),
            });
        });
        var multiplayer = Obj("MultiplayerManager").Add<MultiplayerManager>(new { lobbyItemPrefab = lobbyRow, gameRulesPrefab = rules.GetComponent<NetworkGameRules>() });
        Obj("DedicatedServerStartup").Add<DedicatedServerStartup>();

        // ── the menu canvas ─────────────────────────────────────────────────────────────────
        Obj("EventSystem").Add<EventSystem>();
        var canvas = Ui("Canvas", null, typeof(Canvas)).transform;
        ((RectTransform)canvas).sizeDelta = new Vector2(1920f, 1080f);

        // Backdrop: parallax layers, asteroids, energy flux.
        var backdrop = Ui("Backdrop", canvas).transform;
        var parallax = backdrop.gameObject.Add<MainMenuParallaxController>();
        var layers = new Dictionary<string, RectTransform>();
        foreach (var layer in new[] { "Galaxy", "FarStructures", "ParticlesBehind", "Sphere", "ParticlesFront", "Structures", "Logo", "Sparkle" })
            Set(parallax, "layer" + layer, new MainMenuParallaxController.ParallaxLayer { rectTransform = layers[layer] = (RectTransform)Ui(layer, backdrop, typeof(Image)).transform });
        Art(Ui("Asteroids", backdrop).Add<AsteroidSpawner>(new { canvasRect = canvas, asteroidSprites = new Sprite[3] }));
        // The energy belt's two halves, behind and in front of the sphere, each on its parallax layer.
        Art(Ui("EnergyFlux_Back", layers["ParticlesBehind"]).Add<EnergyFluxParticleSystem>(new { renderHalf = EnergyFluxParticleSystem.OrbitalHalf.Back, spawnParent = layers["ParticlesBehind"] }));
        Art(Ui("EnergyFlux_Front", layers["ParticlesFront"]).Add<EnergyFluxParticleSystem>(new { renderHalf = EnergyFluxParticleSystem.OrbitalHalf.Front, spawnParent = layers["ParticlesFront"] }));

        // Character select with its 3D preview.
        var characterRoot = Obj("CharacterRoot").At(0f, 0f, 5f).transform;
        var select = Ui("CharacterSelect", canvas).Add<CharacterSelectUI>(new
        {
            characters,
            nameField = Field("NameField", canvas),
            characterNameLabel = Text("CharacterNameLabel", canvas),
            previewSocket = Obj("PreviewSocket", characterRoot).transform,
        });
        Btn("PrevCharacterButton", canvas, select.OnArrowLeft).At(-300f, 0f, 0f);
        Btn("NextCharacterButton", canvas, select.OnArrowRight).At(300f, 0f, 0f);
        Ui("PreviewDragArea", canvas, typeof(Image)).Add<CharacterPreviewRotator>(new { characterRoot });

        // The six panels, hidden by MainMenuPanelManager's Awake, and the buttons that open and close them.
        var panels = Ui("MainMenuPanelManager", canvas, typeof(AudioSource)).Add<MainMenuPanelManager>();
        var play = Panel("PlayPanel", canvas);
        var createLobby = Panel("CreateLobbyPanel", canvas);
        var solo = Panel("SoloPlayPanel", canvas);
        var extra = Panel("ExtraPanel", canvas);
        var emotes = Panel("EmotesPanel", canvas);
        var credits = Panel("CreditsPanel", canvas);
        Art(Set(panels, new { panelPlay = play, panelCreateLobby = createLobby, panelSoloPlay = solo, panelExtra = extra, panelEmotes = emotes, panelCredits = credits, audioSource = panels.GetComponent<AudioSource>() }));
        var menu = Ui("MainMenuController", canvas).Add<MainMenuController>(new { characterSelect = select });
        Btn("PlayButton", canvas, menu.OnPlayClicked);
        Btn("SoloPlayButton", canvas, panels.OpenSoloPlay);
        Btn("QuitButton", canvas, panels.QuitGame);
        Btn("ClosePlayButton", play.transform, panels.ClosePlay);
        Btn("CreateLobbyButton", play.transform, panels.OpenCreateLobby);
        Btn("CloseCreateLobbyButton", createLobby.transform, panels.CloseCreateLobby);
        Btn("CloseSoloPlayButton", solo.transform, panels.CloseSoloPlay);
        Btn("CloseExtraButton", extra.transform, panels.CloseExtra);
        Btn("CloseCreditsButton", credits.transform, panels.CloseCredits);
        Text("CreditsText", credits.transform, "Credits");

        // The nav drawer (Extra, Credits), slid open by its toggle button.
        var drawer = Ui("Drawer", canvas);
        var drawerContent = Ui("DrawerContent", drawer.transform).Add<CanvasGroup>();
        drawer.Add<DrawerController>(new { drawer = drawer.transform, contentCanvasGroup = drawerContent, drawerBackground = Ui("DrawerBackground", drawer.transform, typeof(Image)).GetComponent<Image>() });
        Btn("ExtraButton", drawerContent.transform, panels.OpenExtra);
        Btn("CreditsButton", drawerContent.transform, panels.OpenCredits);
        Btn("DrawerButton", canvas).gameObject.Add<DrawerToggleButton>(new { drawer = drawer.GetComponent<DrawerController>(), chevron = Ui("Chevron", canvas).transform });

        // Hint button: wires its own click; the panel starts inactive.
        var hintPanel = Panel("HintPanel", canvas);
        Text("HintText", hintPanel.transform, "Pick a character, then Play.");
        Btn("HintButton", canvas).gameObject.Add<MenuHintButton>(new { hintPanel = hintPanel.gameObject, panelCanvasGroup = hintPanel, closeButton = Btn("CloseHintButton", hintPanel.transform) });

        // Play panel: the lobby browser (list, join by id, LAN join).
        var lanPanel = Ui("LanPanel", play.transform);
        Set(multiplayer, "lobbyListParent", Ui("LobbyList", play.transform).transform);
        Ui("LobbyUIManager", play.transform).Add<LobbyUIManager>(new
        {
            statusText = Text("LobbyStatusText", play.transform),
            refreshButton = Btn("RefreshButton", play.transform),
            joinCodeInput = Field("JoinIdField", play.transform),
            joinPasswordInput = Field("JoinPasswordField", play.transform),
            joinLobbyButton = Btn("JoinLobbyButton", play.transform),
            lobbyItemPrefab = lobbyRow,
            lanIPInput = Field("LanIpField", lanPanel.transform),
            lanJoinButton = Btn("LanJoinButton", lanPanel.transform),
            lanPanel,
        });

        // Solo play panel: the session's rules, the player count (1 solo, more a LAN host) and the map.
        var mapSelector = Ui("MapSelector", solo.transform).Add<MapSelectorUI>(new { mapSlider = Slide("MapSlider", solo.transform, 0f, 3f, 0f, true), mapNameLabel = Text("MapNameText", solo.transform) });
        Ui("SoloPlayUI", solo.transform).Add<SoloPlayUI>(new
        {
            gravitySlider = Slide("GravitySlider", solo.transform, -60f, -5f, -30f),
            speedSlider = Slide("SpeedSlider", solo.transform, 0.5f, 3f, 1f),
            jumpSlider = Slide("JumpSlider", solo.transform, 0.5f, 3f, 1f),
            HPSlider = Slide("HPSlider", solo.transform, 10f, 500f, 100f, true),
            playerSlider = Slide("PlayerSlider", solo.transform, 1f, 8f, 1f, true),
            gravityText = Text("GravityText", solo.transform),
            speedText = Text("SpeedText", solo.transform),
            jumpText = Text("JumpText", solo.transform),
            HPText = Text("HPText", solo.transform),
            playerText = Text("PlayerText", solo.transform),
            btnPlay = Btn("SoloStartButton", solo.transform),
            lanBrowserPanel = lanPanel,
            mapSelector,
        });

        // Emotes panel: the catalogue, five equip slots (drop targets on layer UI_EmoteSlot), the preview.
        var emoteMenu = Ui("EmoteSelectionMenu", emotes.transform).Add<EmoteSelectionMenu>();
        Btn("EmotesButton", canvas, emoteMenu.OpenEmotePanel);
        Btn("CloseEmotesButton", emotes.transform, emoteMenu.CloseEmotePanel);
        var slots = new Transform[5];
        for (int i = 0; i < slots.Length; i++)
        {
            slots[i] = Ui("EmoteSlot" + i, emotes.transform, typeof(Image), typeof(EmoteSlotData)).Layer("UI_EmoteSlot").At(100f * i, -300f, 0f).transform;
            Ui("EquippedIcon", slots[i], typeof(Image));
        }
        var emoteItem = Engine.Prefab("EmoteItem", r =>
        {
            r.AddComponent<RectTransform>();
            r.Add<EmoteUIItem>(new { myIcon = Ui("Icon", r.transform, typeof(Image)).GetComponent<Image>(), nameLabel = Text("NameLabel", r.transform) });
        });
        Set(emoteMenu, new
        {
            ghostIcon = Ui("GhostIcon", emotes.transform, typeof(Image)).GetComponent<Image>(),
            availableContent = Ui("AvailableEmotes", emotes.transform).transform,
            equippedSlots = slots,
            emoteItemPrefab = emoteItem,
        });
        var preview = Ui("EmotePreview", emotes.transform, typeof(AudioSource));
        preview.Add<EmotePreviewController>(new { characterSelectUI = select, previewLabel = Text("EmotePreviewLabel", emotes.transform), previewAudioSource = preview.GetComponent<AudioSource>() });

        // Settings: the gear button opens the panel (sensitivity, orbit speed, mute and joystick toggles).
        Obj("MobileInputManager").Add<MobileInputManager>();
        var settingsPanel = Ui("SettingsPanel", canvas);
        var gear = Btn("SettingsButton", canvas);
        var settings = Ui("MobileSettingsUI", canvas).Add<MobileSettingsUI>(new
        {
            settingsPanel,
            openSettingsButton = gear.gameObject,
            sensitivitySlider = Slide("SensitivitySlider", settingsPanel.transform, 0.3f, 4f, 1.6f),
            orbitSpeedSlider = Slide("OrbitSpeedSlider", settingsPanel.transform, 0.2f, 3f, 1f),
            sensitivityValueText = Text("SensitivityText", settingsPanel.transform),
            orbitSpeedValueText = Text("OrbitSpeedText", settingsPanel.transform),
            muteAllToggle = Ui("MuteAllToggle", settingsPanel.transform, typeof(Image)).Add<Toggle>(),
            muteUIIngameToggle = Ui("MuteUIToggle", settingsPanel.transform, typeof(Image)).Add<Toggle>(),
            dynamicFollowToggle = Ui("DynamicFollowToggle", settingsPanel.transform, typeof(Image)).Add<Toggle>(),
        });
        gear.onClick.AddPersistentListener(settings.OpenSettings);
        Btn("CloseSettingsButton", settingsPanel.transform, settings.CloseSettings);

        // Extra panel: TextMeshPro's dropdown sample.
        var sample = Ui("DropdownSample", extra.transform).Add<DropdownSample>(new
        {
            text = Text("DropdownResultText", extra.transform),
            dropdownWithoutPlaceholder = Dropdown("Dropdown", extra.transform, false),
            dropdownWithPlaceholder = Dropdown("DropdownWithPlaceholder", extra.transform, true),
        });
        Btn("DropdownCheckButton", extra.transform, sample.OnButtonClick);
    }

    // ── the editor's pieces ─────────────────────────────────────────────────────────────────

    /// <summary>A character: its config asset and a small model prefab (animator, visual, hand bones, bone markers).</summary>
    static CharacterConfig Character(int index, string name)
    {
        var config = Art(ScriptableObject.CreateInstance<CharacterConfig>());
        config.name = name;
        config.characterId = "character_" + index;
        config.characterName = name;
        config.animatorController = new RuntimeAnimatorController { name = name + "Animator" };
        config.characterPrefab = Engine.Prefab(name, r =>
        {
            r.Add<Animator>();
            r.Add<AnimationEventBridge>();
            Obj("Visual", r.transform, typeof(MeshRenderer)).At(0f, 1f, 0f).Add<CharacterBoneMarker>(new { role = CharacterBoneMarker.BoneRole.CharacterModel });
            // The socket and grip sit at the hand bones, where the weapon code resets them to.
            Obj("weaponsocket", Obj("RightHand", r.transform).At(0.3f, 1.2f, 0.3f).transform).Add<CharacterBoneMarker>(new { role = CharacterBoneMarker.BoneRole.WeaponSocket });
            Obj("LeftHandGrip", Obj("LeftHand", r.transform).At(-0.3f, 1.2f, 0.3f).transform).Add<CharacterBoneMarker>(new { role = CharacterBoneMarker.BoneRole.LeftHandGrip });
            Obj("AttackOrigin", r.transform).At(0f, 1.4f, 0.6f).Add<CharacterBoneMarker>(new { role = CharacterBoneMarker.BoneRole.AttackOrigin });
            Obj("AimTarget", r.transform).At(0f, 1.4f, 10f).Add<CharacterBoneMarker>(new { role = CharacterBoneMarker.BoneRole.AimTarget });
        });
        return config;
    }

    static GameObject Ui(string name, Transform parent, params Type[] components)
    {
        var types = new Type[components.Length + 1];
        types[0] = typeof(RectTransform);
        components.CopyTo(types, 1);
        return Obj(name, parent, types);
    }

    static Button Btn(string name, Transform parent, UnityAction onClick = null)
    {
        var button = Ui(name, parent, typeof(Image)).Add<Button>();
        if (onClick != null) button.onClick.AddPersistentListener(onClick);
        return button;
    }

    static GameObject At(this Button button, float x, float y, float z) => button.gameObject.At(x, y, z);

    static TextMeshProUGUI Text(string name, Transform parent, string text = "")
    {
        var t = Ui(name, parent).Add<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    static TMP_InputField Field(string name, Transform parent) => Ui(name, parent, typeof(Image)).Add<TMP_InputField>();

    static Slider Slide(string name, Transform parent, float min, float max, float value, bool whole = false)
        => Ui(name, parent, typeof(Image)).Add<Slider>(new { minValue = min, maxValue = max, wholeNumbers = whole, value });

    static CanvasGroup Panel(string name, Transform parent) => Ui(name, parent, typeof(Image)).Add<CanvasGroup>();

    static TMP_Dropdown Dropdown(string name, Transform parent, bool placeholder)
    {
        var d = Ui(name, parent, typeof(Image)).Add<TMP_Dropdown>();
        foreach (var option in new[] { "Option A", "Option B", "Option C" }) d.options.Add(new TMP_Dropdown.OptionData(option));
        if (placeholder)
        {
            d.placeholder = Text(name + "Placeholder", d.transform, "Select...");
            d.value = -1;
        }
        return d;
    }

    /// <summary>Missing art: every unassigned Sprite, AudioClip and Texture2D field (or array) gets a blank placeholder.</summary>
    static T Art<T>(T target)
    {
        for (var t = target.GetType(); t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                var type = f.FieldType.IsArray ? f.FieldType.GetElementType() : f.FieldType;
                Func<int, UnityEngine.Object> blank = type == typeof(Sprite) ? i => new Sprite { name = f.Name + i }
                    : type == typeof(AudioClip) ? i => AudioClip.Create(f.Name + i, 44100, 1, 44100, false)
                    : type == typeof(Texture2D) ? i => new Texture2D { name = f.Name + i }
                    : null;
                if (blank == null) continue;
                var value = f.GetValue(target);
                if (!f.FieldType.IsArray) { if (value == null) f.SetValue(target, blank(0)); continue; }
                var array = (Array)value ?? Array.CreateInstance(type, 1);
                for (int i = 0; i < array.Length; i++) if (array.GetValue(i) == null) array.SetValue(blank(i), i);
                f.SetValue(target, array);
            }
        return target;
    }
}
