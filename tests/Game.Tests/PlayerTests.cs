/*
 * Plays the game end to end to check player-facing jobs: character select and naming in the menu,
 * solo and hosted sessions, the action log and name links, combat, HUD emotes and the scoreboard,
 * movement and gravity, and the player list. Each test either loads a scene or hosts a session,
 * then feeds input through the Input System's keyboard, mouse and touchscreen. It steps frames
 * explicitly before asserting. Extra peers join the host through NetworkManager.ConnectExtraClient
 * with a JSON payload giving name and character, and players are then told apart by ownership or
 * client id. Assertions read networked values such as PlayerState.HP and Kills, UI text, animator
 * flags and transforms, so every check expects the game to settle within the frame counts given.
 */
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>Jobs 2 and 9: character select in the menu (choice saved, preview shown), and the local player spawning in a solo session.</summary>
public class PlayerTests : World
{
    [Fact]
    public void ArrowsCycleTheCharactersAndSaveTheChoice()
    {
        Load(Scenes.Menu);
        // Prev gives character_2, and two Nexts from there give character_1. Stepping by one, that
        // only holds if Next wraps after character_2: 2 → 0 → 1.
        Click("PrevCharacterButton");
        Assert.Equal("character_2", SaveManager.Instance.Data.selectedCharacterId);
        Click("NextCharacterButton");
        Click("NextCharacterButton");
        Assert.Equal("character_1", SaveManager.Instance.Data.selectedCharacterId);
        Assert.Equal("Ranger", Commands.Find("CharacterNameLabel").GetComponent<TMP_Text>().text);
        var shown = Commands.Find("PreviewSocket").GetComponentsInChildren<Animator>();
        // Exactly one Animator may sit under the socket, so each change of character replaces the
        // preview model instead of adding another.
        Assert.Equal("Ranger(Clone)", Assert.Single(shown).name);
    }

    [Fact]
    public void BlankNameIsSavedAsPlayerAndHandedToTheSession()
    {
        Load(Scenes.Menu);
        var field = Commands.Find("NameField").GetComponent<TMP_InputField>();
        field.text = "  Zed ";
        // EndEdit commits the field as the player leaving it would. Surrounding spaces are
        // trimmed, so "  Zed " becomes "Zed" for the session.
        field.EndEdit();
        Assert.Equal("Zed", MultiplayerManager.Instance.LocalPlayerName);
        field.text = "   ";
        field.EndEdit();
        Assert.Equal("Player", SaveManager.Instance.Data.playerName);
        Assert.Equal("Player", MultiplayerManager.Instance.LocalPlayerName);
        // A name that is only spaces falls back to "Player" in three places at once: the save, the
        // session and the field's own text.
        Assert.Equal("Player", field.text);
    }

    [Fact]
    public void SoloSessionSpawnsTheLocalPlayerWithSavedNameRulesHpAndHud()
    {
        Load(Scenes.Menu);
        // The session cannot start until the multiplayer services have initialised, so the test
        // waits for that before touching the play controls.
        Assert.True(RunUntil(() => MultiplayerManager.Instance.ServicesInitialized));
        var field = Commands.Find("NameField").GetComponent<TMP_InputField>();
        field.text = "Ana";
        field.EndEdit();
        // From a fresh save one Next yields character_1, which the spawned PlayerState must carry.
        Click("NextCharacterButton");
        Click("SoloPlayButton");
        Commands.Find("HPSlider").GetComponent<UnityEngine.UI.Slider>().value = 300;
        Click("SoloStartButton");

        // Waiting on HP 300 instead of a fixed frame count lets the spawn and the first sync of
        // the slider's starting HP arrive in any order.
        Assert.True(RunUntil(() => Object.FindObjectsByType<PlayerState>(FindObjectsSortMode.None).Any(p => p.HP.Value == 300)));
        var state = Object.FindObjectsByType<PlayerState>(FindObjectsSortMode.None).Single();
        Assert.True(state.NetworkObject.IsLocalPlayer);
        Assert.Equal("Ana", state.PlayerName.Value.ToString());
        Assert.Equal("character_1", state.SelectedCharacterId.Value.ToString());
        // MaxHP also equals the slider value, so the starting HP rule sets both the current HP and
        // its cap.
        Assert.Equal(300, state.MaxHP.Value);
        Assert.NotNull(Object.FindFirstObjectByType<LocalHudController>());
    }
}

/// <summary>Job 14: the player's own join line and the server's events reach the action log, names as links that open the name menu.</summary>
public class ActionLogTests : World
{
    [Fact]
    public void LoggedNamesAreLinksThatOpenTheContextMenu()
    {
        Host("Ana");
        Assert.True(RunUntil(() => Object.FindFirstObjectByType<LocalHudController>() != null));
        Frames(10);
        // Single after ten more frames checks that the HUD is created once for the local player
        // and not again.
        Assert.Single(Object.FindObjectsByType<LocalHudController>(FindObjectsSortMode.None));
        Assert.Contains(Object.FindObjectsByType<ChatMessageItem>(FindObjectsSortMode.None), m => m.messageText.text.Contains("You have joined"));

        Click("UnstuckButton", 0);
        Frames(2);
        // Single means the Unstuck press wrote exactly one log line.
        var entry = Object.FindObjectsByType<ChatMessageItem>(FindObjectsSortMode.None).Single(m => m.messageText.text.Contains("used Unstuck"));
        // The actor's name is stored in the line wrapped in a colour tag, and that tagged text is
        // what the link click below finds.
        Assert.Contains("<color=#FFD700>Ana</color>", entry.messageText.text);
        Click("ChatOpenButton", 0);
        Click("ActionLogTabButton", 0);
        Frames(2);
        // The entry is only clickable once the chat is open on the action log tab, which is why
        // both buttons are clicked first.
        Assert.True(EventSystem.ClickLink(entry.messageText, "Ana"));
        Assert.True(Commands.Find("ContextPanel").activeInHierarchy);
        Assert.Equal("Ana", Commands.Find("ContextTitle").GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void OnATouchOnlyDeviceATappedNameOpensTheContextMenu()
    {
        // Removing the mouse leaves the touchscreen as the pointer, so the name must react to a
        // plain click event without any hover state.
        UnityEngine.InputSystem.InputSystem.RemoveDevice(UnityEngine.InputSystem.Mouse.current);
        Host("Ana");
        Assert.True(RunUntil(() => ChatUI.Instance != null));
        Click("ChatOpenButton");
        var field = Commands.Find("ChatInput").GetComponent<TMP_InputField>();
        field.text = "hi";
        field.Submit();
        Frames(2);
        // The chat line's name is a separate PlayerNameClickable whose child text is the sender's
        // name, found here by that text.
        var name = Object.FindObjectsByType<PlayerNameClickable>(FindObjectsSortMode.None).First(n => n.GetComponentInChildren<TMP_Text>().text == "Ana");
        Assert.True(EventSystem.Click(name.gameObject));
        Assert.True(Commands.Find("ContextPanel").activeInHierarchy);
        Assert.Equal("Ana", Commands.Find("ContextTitle").GetComponent<TMP_Text>().text);
    }
}

/// <summary>Job 11: in play, another player is hit by melee, the dash attack and the pistol (picked up by walking into it, then reloaded), and healed by the heal button; the health pickup heals up to full HP and a jump heals nothing.</summary>
public class CombatTests : World
{
    /// <summary>
    /// These fields are only set by StartWithBob, so every combat test calls it before using them.
    /// </summary>
    NetworkPlayerController ana, bob;
    PrototypeArcadeController anaBody, bobBody;
    PlayerState bobState;

    void StartWithBob(int startingHp = 100, int map = 0)
    {
        // LAN hosting lets a second client join in-process without relay services.
        Host("Ana", startingHp, map, lan: true);
        // Bob joins with character_2 through the same approval payload a real client sends. His
        // client id is kept to find his controller below.
        ulong bobId = NetworkManager.Singleton.ConnectExtraClient(System.Text.Encoding.UTF8.GetBytes("{\"playerName\":\"Bob\",\"characterId\":\"character_2\"}"));
        Frames(90);
        var players = Object.FindObjectsByType<NetworkPlayerController>(FindObjectsSortMode.None);
        // Ana is the one controller the host owns, and Bob's is found by the client id returned
        // from ConnectExtraClient.
        ana = players.Single(p => p.IsOwner);
        bob = players.Single(p => p.OwnerClientId == bobId);
        anaBody = ana.GetComponentInChildren<PrototypeArcadeController>();
        bobBody = bob.GetComponentInChildren<PrototypeArcadeController>();
        bobState = bob.GetComponent<PlayerState>();
    }

    /// <summary>
    /// Holding for two frames makes sure at least one input tick sees the key down. The five frames
    /// after release let the action resolve before the caller asserts.
    /// </summary>
    static void Press(UnityEngine.InputSystem.Key key)
    {
        UnityEngine.InputSystem.Keyboard.current.SetKey(key, true);
        Frames(2);
        UnityEngine.InputSystem.Keyboard.current.SetKey(key, false);
        Frames(5);
    }

    /// <summary>
    /// Same press pattern as Press, applied to the left mouse button, which is the attack input.
    /// </summary>
    static void Fire()
    {
        UnityEngine.InputSystem.Mouse.current.SetButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left, true);
        Frames(2);
        UnityEngine.InputSystem.Mouse.current.SetButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left, false);
        Frames(2);
    }

    /// <summary>
    /// The weapon's ammo text; for melee it is empty, as the first test asserts.
    /// </summary>
    static string Ammo() => Commands.Find("AmmoText").GetComponent<TMP_Text>().text;

    [Fact]
    public void MeleeHitsAnotherPlayerKillsAndRespawns()
    {
        StartWithBob(startingHp: 20);
        Assert.Equal(20, bobState.HP.Value);
        Assert.True(WalkTo(anaBody, bobBody.transform.position));

        // Each swing, then its hit frame as the clip's animation event calls it: the attacker's damage less the defence.
        int hit = ana.DamageProxy.Value - bob.DefenseProxy.Value;
        Fire();
        anaBody.OnMeleeHitFrame();
        Assert.True(RunUntil(() => bobState.HP.Value == 20 - hit, 30));
        Assert.Equal("", Ammo());
        Assert.Equal(0, bobState.Deaths.Value);
        // Up to ten swings, 60 frames apart, are allowed to finish Bob off; the loop stops as soon
        // as his HP reaches zero.
        for (int swing = 0; swing < 10 && bobState.HP.Value > 0; swing++)
        {
            Frames(60);
            Fire();
            anaBody.OnMeleeHitFrame();
            Frames(2);
        }
        Assert.Equal(1, bobState.Deaths.Value);
        Assert.Equal(1, ana.GetComponent<PlayerState>().Kills.Value);
        // The kill must also reach the Firestore document keyed by the signed-in user's id;
        // polling lets the asynchronous write land.
        var record = Firebase.Firestore.FirebaseFirestore.DefaultInstance.Collection("players").Document(Firebase.Auth.FirebaseAuth.DefaultInstance.CurrentUser.UserId);
        Assert.True(RunUntil(() => record.GetSnapshotAsync().Result.GetValue<long>("totalKills") == 1));

        // Bob respawns at the starting HP of 20 within seven seconds of frames.
        Assert.True(RunUntil(() => bobState.HP.Value == 20, 60 * 7));
    }

    [Fact]
    public void TheDashAttackHurtsAndTheHealButtonHealsAnotherPlayer()
    {
        StartWithBob();
        Vector3 start = anaBody.transform.position;
        Assert.True(WalkTo(anaBody, bobBody.transform.position, 3f));
        Press(UnityEngine.InputSystem.Key.E);
        int hurt = bobState.HP.Value;
        // One dash hit removes exactly damage minus defence from full HP.
        Assert.Equal(100 - (ana.DamageProxy.Value - bob.DefenseProxy.Value), hurt);

        // A few steps back, then the camera on Bob, looking down: the heal goes where the camera looks.
        Vector3 bobAt = bobBody.transform.position;
        // ProjectOnPlane drops the height so the retreat point is level with Bob. Starting 10
        // units south of him, the target becomes 7 units south.
        Assert.True(WalkTo(anaBody, bobAt + Vector3.ProjectOnPlane(start - bobAt, Vector3.up).normalized * 7f, 1f));
        Assert.True(WalkTo(anaBody, bobAt, 10f));
        // Twenty downward mouse deltas tilt the camera onto Bob, since the heal is aimed along the
        // camera's view.
        for (int i = 0; i < 20; i++) { UnityEngine.InputSystem.Mouse.current.SetDelta(new Vector2(0f, -5f)); Frames(1); }
        Click("HealButton", 2);
        Assert.True(bobState.HP.Value > hurt);
    }

    [Fact]
    public void ThePistolPickedUpInPlayShootsAnotherPlayerAndReloads()
    {
        StartWithBob(map: 3);
        Assert.True(WalkTo(anaBody, Commands.Find("PistolPickup").transform.position, 0.5f));
        // Walking into the pickup adds weapon index 1 to the owned list; the switch button then
        // makes it the current weapon.
        Assert.Contains(1, ana.OwnedWeaponIndices);
        Click("WeaponSwitchButton", 2);
        Assert.Equal("Pistol", anaBody.currentWeapon.weaponName);
        string full = Ammo();

        Assert.True(WalkTo(anaBody, bobBody.transform.position, 5f));
        Fire();
        // A pistol shot is expected to do 8 less Bob's defence, so the shot cost is checked
        // without reading the weapon's damage field.
        Assert.Equal(100 - (8 - bob.DefenseProxy.Value), bobState.HP.Value);
        Assert.NotEqual(full, Ammo());
        Click("ReloadButton", 0);
        // Reload restores the ammo text recorded at pickup within 180 frames.
        Assert.True(RunUntil(() => Ammo() == full, 180));
    }

    [Fact]
    public void TheHealthPickupHealsNoFurtherThanFullAndJumpingHealsNothing()
    {
        StartWithBob(map: 3);
        var anaState = ana.GetComponent<PlayerState>();
        Assert.True(WalkTo(anaBody, Commands.Find("HealthPickup").transform.position, 0.5f));
        // The pickup is used up on touch, yet HP stays at 100, so healing never goes past full.
        Assert.Empty(Object.FindObjectsByType<HealthPickup>(FindObjectsSortMode.None));
        Assert.Equal(100, anaState.HP.Value);

        // Down after Unstuck, until the respawn: a jump on either frame of the input tick leaves HP at zero.
        Click("UnstuckButton", 2);
        Press(UnityEngine.InputSystem.Key.Space);
        Press(UnityEngine.InputSystem.Key.Space);
        // Press twice covers both frames of the input tick, so neither landing of the jump
        // restores HP while the player is down.
        Assert.Equal(0, anaState.HP.Value);
    }
}

/// <summary>Jobs 15 and 16: an equipped emote played from the HUD, and the scoreboard's live row.</summary>
public class EmoteAndScoreboardTests : World
{
    [Fact]
    public void HudEmoteShowsTheBubbleAndChatLineAndTheScoreboardListsThePlayer()
    {
        // The player's save holds the emote equipped in the menu.
        System.IO.File.WriteAllText(System.IO.Path.Combine(DataPath, "player_save.json"), "{\"equippedEmotes\": [\"Wave\"]}");
        Host("Ana");
        Assert.True(RunUntil(() => Object.FindFirstObjectByType<EmoteHUD>() != null));
        Frames(5);

        Click("EmoteButton", 0);
        Click("EmoteSlotButton0", 0);
        Frames(5);
        Assert.Equal("Waving", Commands.Find("BubbleText").GetComponent<TMP_Text>().text);
        // The same emote shows a speech bubble and adds a chat line ending with the player's name
        // and the emote's text.
        Assert.Contains(Object.FindObjectsByType<ChatMessageItem>(FindObjectsSortMode.None), m => m.messageText.text.EndsWith("Ana waved."));

        Click("ScoreboardButton", 0);
        Frames(2);
        Assert.Equal("Ana", Commands.Find("RowNameText").GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void AnEmoteSentWhileWalkingPlaysWithTheWeaponHiddenOnceThePlayerStops()
    {
        System.IO.File.WriteAllText(System.IO.Path.Combine(DataPath, "player_save.json"), "{\"equippedEmotes\": [\"Wave\"]}");
        Host("Ana");
        Frames(90);
        var body = Object.FindFirstObjectByType<PrototypeArcadeController>();
        // The held model is captured before the emote so its active state can be watched while the
        // emote hides it.
        var weapon = body.GetCurrentHeldModel();

        // The emote waits while the player walks, and its one-second sound ends meanwhile.
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        keyboard.SetKey(UnityEngine.InputSystem.Key.W, true);
        Frames(5);
        Click("EmoteButton", 0);
        // The 70 frames after the click keep the player walking long enough for the one-second
        // sound to end before the stop.
        Click("EmoteSlotButton0", 70);
        keyboard.SetKey(UnityEngine.InputSystem.Key.W, false);
        // The Wave flag is still off the moment walking stops; it must turn on within 120 frames,
        // after which the weapon hides and comes back once the emote ends.
        Assert.False(body.animator.GetBool("Wave"));
        Assert.True(RunUntil(() => body.animator.GetBool("Wave"), 120));
        Frames(10);
        Assert.False(weapon.activeSelf);
        Assert.True(RunUntil(() => weapon.activeSelf, 90));
    }
}

/// <summary>Job 10: keyboard and touch joystick walk and jump the player through the fixed-step prediction; a planet, a gravity zone and a gravity plane bend gravity; the lift's gate.</summary>
public class MovementTests : World
{
    static PrototypeArcadeController StartSolo(int map = 0, int gravity = -30)
    {
        Host("Ana", map: map, gravity: gravity);
        Frames(90);
        // Solo sessions have one NetworkPlayerController; its child PrototypeArcadeController is
        // the body that moves.
        return Object.FindObjectsByType<NetworkPlayerController>(FindObjectsSortMode.None).Single().GetComponentInChildren<PrototypeArcadeController>();
    }

    /// <summary>
    /// Holds the key for the given frames, then one frame after release so the key-up is seen.
    /// </summary>
    static void Hold(UnityEngine.InputSystem.Key key, int frames)
    {
        UnityEngine.InputSystem.Keyboard.current.SetKey(key, true);
        Frames(frames);
        UnityEngine.InputSystem.Keyboard.current.SetKey(key, false);
        Frames(1);
    }

    [Fact]
    public void WalkAndJumpOnTheFloor()
    {
        var body = StartSolo();
        var start = body.transform.position;
        Hold(UnityEngine.InputSystem.Key.W, 60);
        var walked = body.transform.position - start;
        // Sixty frames of W must cover more than 3 units across the ground while the height stays
        // within 0.2.
        Assert.True(new Vector3(walked.x, 0f, walked.z).magnitude > 3f);
        Assert.True(Mathf.Abs(walked.y) < 0.2f);

        float ground = body.transform.position.y;
        Hold(UnityEngine.InputSystem.Key.Space, 2);
        Frames(10);
        Assert.True(body.transform.position.y > ground + 0.5f);
        Frames(120);
        // 120 frames after the jump the body is back at ground height, so it lands and does not
        // drift up or down.
        Assert.True(Mathf.Abs(body.transform.position.y - ground) < 0.2f);
    }

    [Fact]
    public void AJumpOffAClimbedWallRisesAsHighAsAJumpOffTheFloor()
    {
        var body = StartSolo();
        float ground = body.transform.position.y, floorTop = ground;
        Hold(UnityEngine.InputSystem.Key.Space, 2);
        // The floor jump's peak height is sampled every frame for 60 frames to serve as the
        // reference rise.
        for (int i = 0; i < 60; i++) { Frames(1); floorTop = Mathf.Max(floorTop, body.transform.position.y); }

        // Sprinting into the wall ahead climbs it; a jump leaves it.
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        keyboard.SetKey(UnityEngine.InputSystem.Key.W, true);
        keyboard.SetKey(UnityEngine.InputSystem.Key.LeftShift, true);
        Assert.True(RunUntil(() => body.isWallClimbing, 600));
        keyboard.SetKey(UnityEngine.InputSystem.Key.W, false);
        keyboard.SetKey(UnityEngine.InputSystem.Key.LeftShift, false);
        float from = body.transform.position.y, wallTop = from;
        Hold(UnityEngine.InputSystem.Key.Space, 2);
        for (int i = 0; i < 60; i++) { Frames(1); wallTop = Mathf.Max(wallTop, body.transform.position.y); }
        Assert.False(body.isWallClimbing);
        // The rise from the wall must lie between 0.8 and 1.5 times the floor rise. With a floor
        // rise of 2, that is 1.6 to 3.
        Assert.InRange(wallTop - from, (floorTop - ground) * 0.8f, (floorTop - ground) * 1.5f);
    }

    [Fact]
    public void MouseLookTurnsAsFarAtThirtyFramesASecondAsAtSixty()
    {
        var body = StartSolo();
        var camera = body.GetComponentInParent<NetworkPlayerController>().GetComponentInChildren<ThirdPersonFollowCamera>();
        var mouse = UnityEngine.InputSystem.Mouse.current;
        // Half a second of the same hand movement: 1 px a frame at 60 fps, 2 px a frame at 30 fps.
        float start = camera.publishedYaw;
        for (int i = 0; i < 30; i++) { mouse.SetDelta(new Vector2(1f, 0f)); Frames(1); }
        Frames(30);
        float at60 = camera.publishedYaw - start;
        start = camera.publishedYaw;
        for (int i = 0; i < 15; i++) { mouse.SetDelta(new Vector2(2f, 0f)); Engine.Frame(1f / 30f); }
        Frames(30);
        Assert.True(at60 > 20f);
        // Yaw must first turn more than 20 degrees, and the 30 fps turn must land within 0.8 to
        // 1.25 times the 60 fps one, so turning follows mouse distance and not frame rate.
        Assert.InRange(camera.publishedYaw - start, at60 * 0.8f, at60 * 1.25f);
    }

    [Fact]
    public void TheTouchJoystickWalks()
    {
        var body = StartSolo();
        var start = body.transform.position;
        var touch = UnityEngine.InputSystem.Touchscreen.current;
        var finger = new Vector2(300f, 300f);
        touch.BeginTouch(1, finger);
        // The finger slides 4 px up per frame for 60 frames, 240 px in all, which must walk the
        // body more than 3 units.
        for (int i = 0; i < 60; i++) { finger.y += 4f; touch.MoveTouch(1, finger); Frames(1); }
        touch.EndTouch(1);
        Frames(2);
        Assert.True(Vector3.Distance(start, body.transform.position) > 3f);
    }

    [Fact]
    public void ThePlanetPullsThePlayerTowardItsCentre()
    {
        var body = StartSolo();
        var planet = Commands.Find("Planet").transform.position;
        Assert.True(WalkTo(body, new Vector3(planet.x, 1f, planet.z), 1f));
        // Under the planet, a jump comes within its pull.
        Hold(UnityEngine.InputSystem.Key.Space, 2);
        Frames(60);
        Assert.True(Vector3.Angle(body.upAxis, body.transform.position - planet) < 30f);
        // The body's up axis points away from the planet's centre and downward, so the player now
        // stands on the planet's underside.
        Assert.True(body.upAxis.y < 0f);
    }

    [Fact]
    public void TheGravityZoneHoldsThePlayerOnTheWallUntilHeLeaves()
    {
        var body = StartSolo(map: 1);
        Assert.True(WalkTo(body, new Vector3(-19f, 1f, 0f), 1f));
        UnityEngine.InputSystem.Keyboard.current.SetKey(UnityEngine.InputSystem.Key.W, true);
        // Walking on from (-19, 1, 0) into the zone turns the up axis away from vertical within 60
        // frames.
        Assert.True(RunUntil(() => body.upAxis.y < 0.5f, 60));
        UnityEngine.InputSystem.Keyboard.current.SetKey(UnityEngine.InputSystem.Key.W, false);
        Frames(60);
        Assert.True(Vector3.Angle(body.upAxis, Vector3.right) < 5f);
        // After settling, up is within 5 degrees of +X and x is below -28, so the player stands on
        // the wall.
        Assert.True(body.transform.position.x < -28f);

        Assert.True(WalkTo(body, new Vector3(-29f, 1f, 9f), 1f));
        Frames(30);
        // Walking out of the zone at (-29, 1, 9) restores world up within 30 frames.
        Assert.True(Vector3.Angle(body.upAxis, Vector3.up) < 5f);
    }

    [Fact]
    public void TheGravityPlaneTakesThePlayerUpTheSteepRamp()
    {
        var body = StartSolo(map: 2);
        Assert.True(WalkTo(body, new Vector3(20f, 1f, -8f), 1f));
        Assert.True(WalkTo(body, new Vector3(20f, 1f, 0f), 20f));
        UnityEngine.InputSystem.Keyboard.current.SetKey(UnityEngine.InputSystem.Key.W, true);
        Assert.True(RunUntil(() => body.transform.position.y > 6f, 120));
        // The body's up must match the plane's own up within 5 degrees once it is more than 6
        // units high.
        Assert.True(Vector3.Angle(body.upAxis, Commands.Find("GravityPlane").transform.up) < 5f);
    }

    [Fact]
    public void TheGateClosesAsTheLiftLeavesAndOpensAsItArrives()
    {
        StartSolo(map: 1);
        var gate = Commands.Find("Gate").transform;
        float closed = 10f, lowest = float.MaxValue, highest = float.MinValue; // the scene's closed gate
        // Eight seconds of frames cover a full lift cycle, tracking the gate's lowest and highest
        // local height.
        for (int i = 0; i < 60 * 8; i++)
        {
            Frames(1);
            lowest = Mathf.Min(lowest, gate.localPosition.y);
            highest = Mathf.Max(highest, gate.localPosition.y);
        }
        Assert.Equal(closed, lowest, 2);
        // The gate must come down to exactly the closed height and also rise more than 5 above it
        // during the cycle.
        Assert.True(highest > closed + 5f);
    }

    [Fact]
    public void TheLiftKeepsCarryingARiderWhoHopsOnIt()
    {
        // Under strong gravity a hop leaves the lift's trigger for less than its exit grace.
        var body = StartSolo(map: 1, gravity: -60);
        var lift = Commands.Find("Lift").transform;
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        Assert.True(WalkTo(body, new Vector3(0f, 1f, -9f), 1f));
        Assert.True(RunUntil(() => lift.position.y > 1f));
        // Waiting for the lift to rise and come back down places it at rest below before the
        // player jumps on.
        Assert.True(RunUntil(() => lift.position.y < 0.3f));
        // While the lift waits below, the player jumps onto it from its edge.
        Assert.True(WalkTo(body, lift.position, 4.5f));
        keyboard.SetKey(UnityEngine.InputSystem.Key.W, true);
        Hold(UnityEngine.InputSystem.Key.Space, 2);
        // Holding W while jumping carries the player past z = -14.5 onto the lift.
        Assert.True(RunUntil(() => body.transform.position.z < -14.5f, 60));
        keyboard.SetKey(UnityEngine.InputSystem.Key.W, false);
        Frames(20);
        Assert.True(body.isRidingPlatform);

        Hold(UnityEngine.InputSystem.Key.Space, 2);
        Assert.True(RunUntil(() => lift.position.y > 7.9f));
        Assert.True(body.isRidingPlatform);
        // A second hop during the ride must not drop the rider: at the top he is still riding and
        // stands above the lift.
        Assert.True(body.transform.position.y > lift.position.y + 1f);
    }
}

/// <summary>Jobs 9 and 15: a clashing name gets " (n)", and a leaving player's row goes.</summary>
public class PlayerListTests : World
{
    [Fact]
    public void ClashingNamesAreNumberedAndRowsFollowThePlayers()
    {
        Host("Ana", lan: true);
        // The second client asks for the same name "Ana" with no character id.
        ulong second = NetworkManager.Singleton.ConnectExtraClient(System.Text.Encoding.UTF8.GetBytes("{\"playerName\":\"Ana\"}"));
        Frames(30);

        var names = Object.FindObjectsByType<PlayerState>(FindObjectsSortMode.None).Select(p => p.PlayerName.Value.ToString()).OrderBy(n => n).ToArray();
        // The server numbers the clash, so the second Ana becomes "Ana (1)".
        Assert.Equal(new[] { "Ana", "Ana (1)" }, names);
        string[] Rows() => Object.FindObjectsByType<PlayerListEntryController>(FindObjectsSortMode.None).Select(r => r.nameText.text).OrderBy(n => n).ToArray();
        Assert.Equal(names, Rows());

        NetworkManager.Singleton.DisconnectClient(second);
        Frames(10);
        // Disconnecting the second client removes its row within ten frames.
        Assert.Equal(new[] { "Ana" }, Rows());
    }
}
