// The map scenes "Map 1".."Map 4" and the player prefab, as the Unity editor would hold them.
// Every map: a walled floor, spawn points, the effect pool, the audio pool, chat, the scene's
// network singletons (action log relay, admin actions) and the touch joystick; then per map one
// piece of the world: map 1 a planet (GravitySphere), map 2 a gravity zone, a jump-boost zone and
// a moving platform with its gate, map 3 a gravity loop, a gravity spline and a ramp with a gravity
// plane, map 4 the world effects, a health pickup and a pistol pickup. The player prefab holds the
// networked player, its arcade controller, the detached visual with its hurt box, the follow
// camera, the overhead UI and the local HUD (HUD, chat, action log, context menu, emotes,
// scoreboard with the player list).
// No art: materials, sprites and clips are blank placeholders.
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Build;

public static partial class Scenes
{
    static readonly string[] Maps = { "Map 1", "Map 2", "Map 3", "Map 4" };

    static void RegisterMaps()
    {
        for (int i = 0; i < Maps.Length; i++)
        {
            int map = i;
            Engine.RegisterScene(Maps[i], () => BuildMap(map));
        }
        MakePlayerPrefab = PlayerPrefab;
    }

    // ── the map scenes ──────────────────────────────────────────────────────────────────────

    static void BuildMap(int map)
    {
        Obj("EventSystem").Add<EventSystem>();
        Obj("ChatManager").Add<ChatManager>();
        Obj("AudioPool").Add<AudioPool>();
        Obj("NetStatsDisplay").Add<NetStatsDisplay>();
        // Scene network singletons: spawned by the server once the map has loaded.
        Obj("ActionLogNetworkRelay", null, typeof(NetworkObject)).Add<ActionLogNetworkRelay>();
        Obj("AdminPlayerActions", null, typeof(NetworkObject)).Add<AdminPlayerActions>();

        var effects = new List<VFXManager.EffectEntry>();
        foreach (var name in new[] { "LandingDust", "WallJump", "JumpFX", "DoubleJumpFX", "DashFX", "Hit_Flash", "MuzzleFlash_Pistol", "MuzzleSmoke_Pistol",
            "BulletHole_Standard", "Sword_Impact", "Slash_Mark", "Blood_Splatter", "Concrete_Sparks", "Metal_Sparks", "Explosion_Fire" })
            effects.Add(new VFXManager.EffectEntry { name = name, prefab = Engine.Prefab(name, r => r.Add<ParticleSystem>()) });
        Obj("VFXManager").Add<VFXManager>(new { effects });

        var spawns = Obj("SpawnPoints");
        var points = new List<Transform>();
        for (int i = 0; i < 4; i++)
            points.Add(Obj("SpawnPoint" + i, spawns.transform).At(i % 2 == 0 ? -6f : 6f, 1.1f, i < 2 ? -6f : 6f).transform);
        spawns.Add<SpawnPointManager>(new { spawnPoints = points });

        // Touch joystick (left half of the screen) and the mobile buttons' state.
        var touch = Ui("TouchCanvas", null, typeof(Canvas)).transform;
        var stick = Ui("JoystickBackground", touch, typeof(Image));
        Obj("MobileInputManager").Add<MobileInputManager>(new
        {
            joystickBackground = (RectTransform)stick.transform,
            joystickHandle = (RectTransform)Ui("JoystickHandle", stick.transform, typeof(Image)).transform,
            joystickCanvasGroup = stick.Add<CanvasGroup>(),
            leftSideUIBlockers = new RectTransform[0],
        });

        // The arena: a floor to stand on and four walls.
        Box("Floor", "Ground", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
        Box("WallNorth", "Wall", new Vector3(0f, 3f, 30f), new Vector3(60f, 6f, 1f));
        Box("WallSouth", "Wall", new Vector3(0f, 3f, -30f), new Vector3(60f, 6f, 1f));
        Box("WallEast", "Wall", new Vector3(30f, 3f, 0f), new Vector3(1f, 6f, 60f));
        Box("WallWest", "Wall", new Vector3(-30f, 3f, 0f), new Vector3(1f, 6f, 60f));

        if (map == 0) BuildPlanet();
        else if (map == 1) BuildZonesAndLift();
        else if (map == 2) BuildLoopAndSpline();
        else BuildWorldEffects();
    }

    /// <summary>Map 1: a small planet above the arena, walkable all round; a jump beneath it comes within its pull.</summary>
    static void BuildPlanet()
    {
        var planet = Obj("Planet", null, typeof(MeshRenderer)).Layer("Ground").At(0f, 10f, -18f);
        planet.Add<SphereCollider>(new { radius = 6f });
        planet.Add<GravitySphere>(new { outerRadius = 6f, innerRadius = 4f, outerInfluenceRange = 6f, innerInfluenceRange = 3f, falloffDistance = 3f });
    }

    /// <summary>Map 2: a zone that turns gravity toward the west wall, a jump-boost pad and a lift with a gate.</summary>
    static void BuildZonesAndLift()
    {
        Box("GravityZone", null, new Vector3(-26f, 3f, 0f), new Vector3(8f, 6f, 8f), true).Add<GravityZone>(new { gravityVector = new Vector3(-1f, 0f, 0f) });

        var pad = Box("JumpBoostZone", null, new Vector3(10f, 1f, 0f), new Vector3(3f, 2f, 3f), true);
        pad.Add<NetworkObject>();
        pad.Add<JumpBoostZone>();

        var pointA = Obj("LiftPointA").At(0f, 0.25f, -15f).transform;
        var pointB = Obj("LiftPointB").At(0f, 8f, -15f).transform;
        var lift = Box("Lift", null, pointA.position, new Vector3(4f, 1.5f, 4f), true);
        lift.GetComponent<BoxCollider>().center = new Vector3(0f, 0.75f, 0f);
        lift.Add<NetworkObject>();
        var liftAudio = lift.Add<AudioSource>();
        liftAudio.clip = AudioClip.Create("elevator", 44100, 1, 44100, false);
        Box("LiftDeck", "Ground", Vector3.zero, new Vector3(4f, 0.5f, 4f), false, lift.transform);
        var gate = Box("Gate", "Wall", new Vector3(0f, 10f, -19f), new Vector3(6f, 4f, 1f));
        // The gate opens as the lift comes within 4 of its stop (its travel is 7.75), and closes as it leaves.
        lift.Add<PlatformAndGateController>(new { pointA, pointB, gate = gate.transform, elevatorAudio = liftAudio, gateTriggerDistance = 4f });
    }

    /// <summary>Map 3: a vertical gravity loop, a closed gravity spline at head height and a steep ramp with a gravity plane.</summary>
    static void BuildLoopAndSpline()
    {
        var loop = Obj("GravityLoop").At(0f, 0f, 15f);
        var loopPoints = new List<Transform>();
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f;
            loopPoints.Add(Obj("LoopPoint" + i, loop.transform).At(8f * Mathf.Cos(a), 9f + 8f * Mathf.Sin(a), 0f).transform);
        }
        loop.Add<GravityLoop>(new { controlPoints = loopPoints, loopOffset = new Vector3(0f, 9f, 0f), loopRadiusX = 8f, loopRadiusY = 8f });

        var spline = Obj("GravitySpline");
        var splinePoints = new List<Transform>();
        var corners = new[] { new Vector3(-15f, 2f, -8f), new Vector3(-15f, 2f, 8f), new Vector3(-5f, 2f, 8f), new Vector3(-5f, 2f, -8f) };
        for (int i = 0; i < corners.Length; i++)
            splinePoints.Add(Obj("SplinePoint" + i, spline.transform).At(corners[i].x, corners[i].y, corners[i].z).transform);
        spline.Add<GravitySpline>(new { controlPoints = splinePoints });

        // A ramp at 60 degrees with a gravity plane on its top face (the plane's scale is its footprint).
        var ramp = Box("GravityRamp", "Ground", new Vector3(20f, 5.07f, 0f), new Vector3(6f, 0.5f, 12f));
        ramp.transform.rotation = Quaternion.Euler(-60f, 0f, 0f);
        var plane = Obj("GravityPlane", ramp.transform).At(0f, 0.25f, 0f);
        plane.transform.localScale = new Vector3(6f, 1f, 12f);
        plane.Add<GravityPlane>(new { range = 3f });
    }

    /// <summary>Map 4: portal ring, tunnel lights, ambient pulse, arrow guide, a billboard sign, ambient audio, a health pickup and a pistol pickup.</summary>
    static void BuildWorldEffects()
    {
        var portal = Obj("PortalRing").At(0f, 3f, 20f);
        Lamps("Ring", portal.transform, 6, 0f);
        portal.Add<PortalRingSpinner>(new { materialOff = new Material(), materialOn = new Material(), autoActivateOnStart = true });

        var tunnel = Obj("TunnelLights").At(-20f, 3f, 0f);
        Lamps("Lamp", tunnel.transform, 8, 2f);
        tunnel.Add<TunnelLightSequence>(new { materialOff = new Material(), materialOn = new Material(), autoActivateOnStart = true });

        var pulse = Obj("AmbientPulse").At(20f, 0.5f, 0f);
        Lamps("Glow", pulse.transform, 4, 2f);
        var light = Obj("PulseLight", pulse.transform).Add<Light>();
        pulse.Add<AmbientZonePulse>(new { materialOff = new Material(), materialOn = new Material(), sceneLights = new List<Light> { light }, autoActivateOnStart = true });

        var guide = Obj("ArrowGuide").At(0f, 0.2f, 5f);
        var arrows = Lamps("Arrow", guide.transform, 5, 1.5f);
        guide.Add<ArrowSequenceGuide>(new { arrows, materialOff = new Material(), materialOn = new Material(), autoActivateOnStart = true });

        var sign = Obj("Sign").At(0f, 4f, 25f);
        sign.Add<BillboardToCamera>();
        Obj("SignPanel", sign.transform, typeof(MeshRenderer)).Add<ScaleWithDistance>();

        Obj("AmbientAudio").At(20f, 1f, 0f).Add<AmbientAudioZone>(new { ambientClip = AudioClip.Create("ambient", 44100, 1, 44100, false) });

        var pickup = Obj("HealthPickup", null, typeof(MeshRenderer)).At(0f, 1f, -10f);
        pickup.Add<SphereCollider>(new { isTrigger = true, radius = 1f });
        pickup.Add<NetworkObject>();
        pickup.Add<HealthPickup>();

        var pistol = Obj("PistolPickup", null, typeof(MeshRenderer)).At(0f, 1f, 10f);
        pistol.Add<SphereCollider>(new { isTrigger = true, radius = 1f });
        pistol.Add<NetworkObject>();
        pistol.Add<WeaponPickup>(new { weaponIndex = 1 });
    }

    /// <summary>A box collider with a renderer; a trigger when asked, and on a layer when one is given.</summary>
    static GameObject Box(string name, string layer, Vector3 position, Vector3 size, bool trigger = false, Transform parent = null)
    {
        var go = Obj(name, parent, typeof(MeshRenderer)).At(position.x, position.y, position.z);
        if (layer != null) go.Layer(layer);
        go.Add<BoxCollider>(new { size, isTrigger = trigger });
        return go;
    }

    /// <summary>Count small rendered objects in a row under parent (spacing 0 leaves them at the parent).</summary>
    static List<Renderer> Lamps(string name, Transform parent, int count, float spacing)
    {
        var list = new List<Renderer>();
        for (int i = 0; i < count; i++)
            list.Add(Obj(name + i, parent).At(i * spacing, 0f, 0f).Add<MeshRenderer>());
        return list;
    }

    // ── the player prefab ───────────────────────────────────────────────────────────────────

    /// <summary>
    /// The networked player: NetworkObject, NetworkPlayerController, PlayerState, PlayerCombat,
    /// PlayerEmoteController and ChatNetworkRelay on the root; the arcade controller on "Body" (its
    /// CharacterController, visual smoother, UI presenter and voice player beside it); the visual
    /// root "Visual" (detached by the smoother at Start) with the mesh socket, a default model and
    /// the hurt box; the camera rig and the follow camera.
    /// </summary>
    public static GameObject PlayerPrefab() => Engine.Prefab("Player", root =>
    {
        root.Layer("Player");
        root.Add<NetworkObject>();
        root.Add<PlayerState>();
        var npc = root.Add<NetworkPlayerController>();
        root.Add<PlayerCombat>();
        root.Add<PlayerEmoteController>();
        root.Add<ChatNetworkRelay>();

        var body = Obj("Body", root.transform).Layer("Player");
        body.Add<CharacterController>();
        var effectsAnchor = Obj("EffectsAnchor", body.transform);
        var worldUIAnchor = Obj("WorldUIAnchor", body.transform).At(0f, 1.85f, 0f);

        // Visual root: socket with the default model (replaced by the chosen character), hurt box beside it.
        var visual = Obj("Visual", root.transform).At(0f, -1f, 0f);
        var socket = Obj("MeshSocket", visual.transform);
        var model = Obj("Model", socket.transform);
        var animator = model.Add<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "PlayerAnimator" };
        model.Add<AnimationEventBridge>();
        var mesh = Obj("Mesh", model.transform, typeof(MeshRenderer)).At(0f, 1f, 0f);
        mesh.Add<CharacterBoneMarker>(new { role = CharacterBoneMarker.BoneRole.CharacterModel });
        var weaponSocket = Obj("weaponsocket", Obj("RightHand", model.transform).At(0.3f, 1.2f, 0.3f).transform);
        weaponSocket.Add<CharacterBoneMarker>(new { role = CharacterBoneMarker.BoneRole.WeaponSocket });
        var leftHand = Obj("LeftHandGrip", Obj("LeftHand", model.transform).At(-0.3f, 1.2f, 0.3f).transform);
        leftHand.Add<CharacterBoneMarker>(new { role = CharacterBoneMarker.BoneRole.LeftHandGrip });
        var aimTarget = Obj("AimTarget", model.transform).At(0f, 1.4f, 10f);
        aimTarget.Add<CharacterBoneMarker>(new { role = CharacterBoneMarker.BoneRole.AimTarget });
        var hurtBox = Obj("HurtBox", visual.transform).Layer("PlayerCombat");
        hurtBox.tag = "PlayerCombat";
        hurtBox.Add<CapsuleCollider>(new { isTrigger = true, center = new Vector3(0f, 1f, 0f), radius = 0.45f, height = 2f });
        hurtBox.Add<CombatColliderOwner>();

        var smoother = body.Add<LocalVisualSmoother>();
        body.Add<AudioSource>();
        var voice = body.Add<CharacterAudioPlayer>();
        var arcade = body.Add<PrototypeArcadeController>(new
        {
            animator,
            characterModel = mesh.transform,
            visualSmoother = smoother,
            characterAudio = voice,
            weaponSocket = weaponSocket.transform,
            leftHandGrip = leftHand.transform,
            aimTargetPoint = aimTarget.transform,
            globalAnimConfig = ScriptableObject.CreateInstance<GlobalAnimationConfig>(),
            EffectsAnchor = effectsAnchor,
            WorldUIAnchor = worldUIAnchor,
            groundMask = (LayerMask)LayerMask.GetMask("Default", "Environment", "Ground", "Wall"),
            wallMask = (LayerMask)LayerMask.GetMask("Environment", "Wall"),
            aimRaycastMask = (LayerMask)LayerMask.GetMask("Default", "Environment", "Ground", "Wall", "PlayerCombat"),
            autoAttackScanMask = (LayerMask)LayerMask.GetMask("PlayerCombat"),
            allWeapons = new List<WeaponConfig> { Sword(), Pistol() },
        });
        Art(arcade);
        Set(smoother, new { visualRoot = visual.transform, meshSocket = socket.transform, arcade });

        var worldUI = WorldUIPrefab();
        var hud = LocalHudPrefab();
        body.Add<PlayerUIPresenter>(new { worldUIPrefab = worldUI, localHudPrefab = hud, uiAnchor = worldUIAnchor.transform });

        var rig = Obj("CameraRig", root.transform);
        rig.Add<CameraRigFollower>(new { target = body.transform });
        var camera = Obj("PlayerCamera", root.transform, typeof(Camera), typeof(AudioListener)).At(0f, 2f, -4f);
        camera.tag = "MainCamera";
        camera.Add<ThirdPersonFollowCamera>(new { targetPivot = rig.transform });

        Set(npc, new { cameraPivot = rig.transform, playerWorldUIPrefab = worldUI, uiAnchor = worldUIAnchor.transform, localHudPrefab = hud });
    });

    /// <summary>Weapon 0: a sword (melee; its hit comes from the clip's OnMeleeHitFrame event).</summary>
    static WeaponConfig Sword()
    {
        var sword = Engine.Prefab("SwordModel", r =>
        {
            var trail = r.Add<SimpleTrail>();
            Set(trail, new { basePoint = Obj("TrailBase", r.transform).transform, tipPoint = Obj("TrailTip", r.transform).At(0f, 1f, 0f).transform });
        });
        var w = Art(ScriptableObject.CreateInstance<WeaponConfig>());
        w.name = "Sword";
        Set(w, new { weaponIndex = 0, weaponName = "Sword", isMelee = true, damage = 10, fireRate = 0.5f, range = 2f, meleeRadius = 1.5f, weaponAnimType = 1, heldModelPrefab = sword });
        return w;
    }

    /// <summary>Weapon 1: a pistol (ranged, 12 rounds, reload).</summary>
    static WeaponConfig Pistol()
    {
        var pistol = Engine.Prefab("PistolModel", r => Obj("AttackOrigin", r.transform).At(0f, 0.1f, 0.3f));
        var w = Art(ScriptableObject.CreateInstance<WeaponConfig>());
        w.name = "Pistol";
        Set(w, new { weaponIndex = 1, weaponName = "Pistol", isMelee = false, hasAmmo = true, maxAmmo = 12, damage = 8, fireRate = 0.25f, range = 50f, reloadTime = 1.5f, weaponAnimType = 2, heldModelPrefab = pistol });
        return w;
    }

    /// <summary>The overhead UI every player shows: name, HP bar, damage, defence, emote bubble; turned to the camera and scaled with distance.</summary>
    static GameObject WorldUIPrefab() => Engine.Prefab("PlayerWorldUI", r =>
    {
        r.AddComponent<RectTransform>();
        r.Add<Canvas>();
        r.Add<BillboardToCamera>();
        var panel = Ui("WorldPanel", r.transform);
        panel.Add<ScaleWithDistance>();
        var emote = Ui("EmoteRoot", panel.transform);
        r.Add<PlayerWorldUI>(new
        {
            hpBar = Slide("WorldHpBar", panel.transform, 0f, 1f, 1f),
            hpBarText = Text("WorldHpText", panel.transform),
            nameText = Text("WorldNameText", panel.transform),
            damageText = Text("WorldDamageText", panel.transform),
            defenseText = Text("WorldDefenseText", panel.transform),
            emoteRoot = emote,
            emoteIcon = Ui("EmoteIcon", emote.transform, typeof(Image)).GetComponent<Image>(),
            bubbleText = Text("BubbleText", emote.transform),
        });
        emote.SetActive(false);
    });

    /// <summary>
    /// The owner's HUD canvas: stats, crosshair, the action buttons, the announcer, and the in-game
    /// panels that belong to the local player: chat with its action-log tab, the name context menu,
    /// the emote buttons and the scoreboard with the player list.
    /// </summary>
    static GameObject LocalHudPrefab() => Engine.Prefab("LocalHud", r =>
    {
        r.AddComponent<RectTransform>();
        r.Add<Canvas>();
        var bridge = r.Add<UIButtonBridge>();
        var t = r.transform;

        var context = Ui("ChatContextMenu", t).Add<ChatContextMenu>();
        var contextPanel = Ui("ContextPanel", context.transform, typeof(Image));
        Set(context, new
        {
            panelRoot = contextPanel,
            titleText = Text("ContextTitle", contextPanel.transform),
            whisperButton = Btn("ContextWhisperButton", contextPanel.transform, context.OnWhisperClicked),
            ignoreButton = Btn("ContextIgnoreButton", contextPanel.transform, context.OnIgnoreClicked),
            kickButton = Btn("ContextKickButton", contextPanel.transform),
            banButton = Btn("ContextBanButton", contextPanel.transform),
        });
        context.ignoreButtonText = Text("ContextIgnoreText", context.ignoreButton.transform, "Ignore");
        Btn("ContextCloseButton", contextPanel.transform, context.Close);

        var hud = r.Add<LocalHudController>();
        var sprint = Btn("SprintButton", t, bridge.TriggerSprint);
        var autoAttack = Btn("AutoAttackButton", t, bridge.ToggleAutoAttack);
        var announcer = Ui("Announcer", t).Add<CanvasGroup>();
        Set(hud, new
        {
            hpText = Text("HpText", t),
            damageText = Text("DamageText", t),
            defenseText = Text("DefenseText", t),
            debugText = Text("DebugText", t),
            ammoText = Text("AmmoText", t),
            RoomName = Text("RoomNameText", t),
            aimTargetOverlay = (RectTransform)Ui("AimTarget", t, typeof(Image)).At(960f, 540f, 0f).transform, // the screen centre
            hpBar = Slide("HpBar", t, 0f, 1f, 1f),
            WepSwitchButton = Btn("WeaponSwitchButton", t),
            HealButton = Btn("HealButton", t),
            ReloadButton = Btn("ReloadButton", t),
            JumpButton = Btn("JumpButton", t),
            DashButton = Btn("DashButton", t),
            AttackButton = Btn("AttackButton", t),
            SprintButton = sprint,
            CameraToggleButton = Btn("CameraToggleButton", t),
            contextMenu = context,
            UnstuckButton = Btn("UnstuckButton", t),
            sprintButtonOutline = Ui("SprintOutline", sprint.transform, typeof(Image)).GetComponent<Image>(),
            AutoAttackButton = autoAttack,
            AutoAttackButtonOutline = Ui("AutoAttackOutline", autoAttack.transform, typeof(Image)).GetComponent<Image>(),
            announcerText = Text("AnnouncerText", announcer.transform),
            announcerGroup = announcer,
        });
        Btn("BackToMenuButton", t, hud.OnBackToMenuClicked);

        // Chat: open / close buttons, the chat and action-log tabs, the input and the whisper bar.
        var messagePrefab = MessagePrefab();
        var chat = Ui("Chat", t).Add<ChatUI>();
        var chatPanel = Ui("ChatPanel", chat.transform).Add<CanvasGroup>();
        var logPanel = Ui("ActionLogPanel", chat.transform).Add<CanvasGroup>();
        var chatScroll = Ui("ChatScroll", chatPanel.transform).Add<ScrollRect>();
        var logScroll = Ui("ActionLogScroll", logPanel.transform).Add<ScrollRect>();
        var input = Field("ChatInput", chatPanel.transform);
        input.onSubmit.AddPersistentListener(chat.OnSendClicked);
        Btn("SendButton", chatPanel.transform, chat.OnSendClicked);
        var whisperBar = Ui("WhisperBar", chatPanel.transform);
        Btn("ExitWhisperButton", whisperBar.transform, chat.ExitWhisperMode);
        Set(chat, new
        {
            actionLogPanel = logPanel.gameObject,
            chatPanel = chatPanel.gameObject,
            content = Ui("ChatContent", chatScroll.transform).transform,
            messagePrefab,
            input,
            scrollRect = chatScroll,
            chatOpenButton = Btn("ChatOpenButton", t, chat.OpenInterface).gameObject,
            chatCloseButton = Btn("ChatCloseButton", t, chat.CloseInterface).gameObject,
            ActionLogButton = Btn("ActionLogTabButton", chat.transform, chat.SwitchToActionLog).gameObject,
            ChatLogButton = Btn("ChatTabButton", chat.transform, chat.SwitchToChat).gameObject,
            whisperBar,
            whisperLabel = Text("WhisperLabel", whisperBar.transform),
        });
        chat.chatCloseButton.SetActive(false);
        whisperBar.SetActive(false);
        foreach (var panel in new[] { chatPanel, logPanel }) { panel.alpha = 0f; panel.interactable = false; panel.blocksRaycasts = false; }
        logPanel.gameObject.Add<ActionLogManager>(new { contentParent = Ui("ActionLogContent", logScroll.transform).transform, entryPrefab = messagePrefab, scrollRect = logScroll });

        // Emotes: the toggle button and five slot buttons with a label each.
        var emotes = Ui("EmoteHUD", t).Add<EmoteHUD>();
        var emotePanel = Ui("EmotePanel", emotes.transform);
        var slots = new Button[5];
        for (int i = 0; i < slots.Length; i++)
        {
            slots[i] = Btn("EmoteSlotButton" + i, emotePanel.transform);
            Text("EmoteSlotLabel" + i, slots[i].transform);
        }
        Set(emotes, new { emotePanel, hudButtons = slots });
        Btn("EmoteButton", t, emotes.ToggleEmotePanel);

        // Scoreboard: its panel holds the player list.
        var board = Ui("Scoreboard", t).Add<ScoreboardUI>();
        var boardPanel = Ui("ScoreboardPanel", board.transform, typeof(Image)).Add<CanvasGroup>();
        board.scoreboardPanel = boardPanel;
        Btn("ScoreboardButton", t, board.ToggleScoreboard);
        var list = Ui("PlayerList", boardPanel.transform);
        list.Add<PlayerListManager>(new { listParent = Ui("PlayerListContent", list.transform).transform, playerItemPrefab = PlayerRowPrefab() });
    });

    /// <summary>A chat / action-log line: a clickable name and the message text (its &lt;link&gt; names open the context menu).</summary>
    static ChatMessageItem MessagePrefab()
    {
        var name = Engine.Prefab("PlayerNameButton", r =>
        {
            r.AddComponent<RectTransform>();
            r.Add<Image>();
            var button = r.Add<Button>();
            r.Add<PlayerNameClickable>(new { button, label = Text("NameLabel", r.transform) });
        });
        var item = Engine.Prefab("ChatMessage", r =>
        {
            r.AddComponent<RectTransform>();
            var text = Text("MessageText", r.transform);
            text.gameObject.Add<TextLinkHandler>();
            r.Add<ChatMessageItem>(new { nameContainer = Ui("NameContainer", r.transform).transform, messageText = text, nameButtonPrefab = name.GetComponent<PlayerNameClickable>() });
        });
        return item.GetComponent<ChatMessageItem>();
    }

    /// <summary>A player-list row: name (opens the whisper / ignore submenu), HP, level, kills, deaths, score.</summary>
    static GameObject PlayerRowPrefab() => Engine.Prefab("PlayerRow", r =>
    {
        r.AddComponent<RectTransform>();
        r.Add<Image>();
        r.Add<Button>();
        var submenu = Ui("RowSubmenu", r.transform, typeof(Image));
        var ignore = Btn("RowIgnoreButton", submenu.transform);
        r.Add<PlayerListEntryController>(new
        {
            nameText = Text("RowNameText", r.transform),
            hpText = Text("RowHpText", r.transform),
            levelText = Text("RowLevelText", r.transform),
            avatarImage = Ui("RowAvatar", r.transform, typeof(Image)).GetComponent<Image>(),
            killsText = Text("RowKillsText", r.transform),
            deathsText = Text("RowDeathsText", r.transform),
            scoreText = Text("RowScoreText", r.transform),
            submenuRoot = submenu,
            whisperButton = Btn("RowWhisperButton", submenu.transform),
            ignoreButton = ignore,
            closeButton = Btn("RowCloseButton", submenu.transform),
            ignoreButtonText = Text("RowIgnoreText", ignore.transform, "Ignore"),
            nameButton = Btn("RowNameButton", r.transform),
        });
    });
}
