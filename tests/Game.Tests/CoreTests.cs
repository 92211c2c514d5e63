/*
 * Tests that build game components directly, act on them and check the results: SaveManager's
 * saved fields, the pull that CustomGravity sums from registered sources, spawn-point choice,
 * animated world effects and layer lookups. Several tests advance time with Frames before
 * asserting, so effects that run each frame have acted. Static state such as
 * CustomGravity.playerIsSprinting is put back wherever a test changes it.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

public class SaveManagerTests : World
{
    static SaveManager NewSaveManager() => new GameObject("SaveManager").AddComponent<SaveManager>();

    [Fact]
    public void FirstRunWritesDefaultsAndReadsThemBack()
    {
        var save = NewSaveManager();
        // Creating the manager alone must write a save file with defaults, so the file exists
        // before any setter is called.
        Assert.True(File.Exists(Path.Combine(DataPath, "player_save.json")));
        Assert.Equal("Player", save.Data.playerName);

        save.SetPlayerName("  Nova  ");
        save.SetCharacter("character_2");
        // Resetting the engine and setting the data path back to the same folder makes the second
        // manager load the file the first one wrote rather than fresh defaults.
        Engine.Reset();
        Application.persistentDataPath = DataPath;

        var again = NewSaveManager();
        // The spaces around the name given to SetPlayerName are expected to be trimmed before
        // saving.
        Assert.Equal("Nova", again.Data.playerName);
        Assert.Equal("character_2", again.Data.selectedCharacterId);
    }

    [Fact]
    public void AWonMatchCountsAsAWinNotAKill()
    {
        var save = NewSaveManager();
        // One won and one lost match: both count toward totalMatches, only the win toward
        // totalWins, and neither adds a kill.
        save.RecordMatch(true);
        save.RecordMatch(false);
        Assert.Equal(2, save.Data.totalMatches);
        Assert.Equal(0, save.Data.totalKills);
        Assert.Equal(1, save.Data.totalWins);
    }

    [Fact]
    public void BlankNameIsSavedAsPlayer()
    {
        var save = NewSaveManager();
        save.SetPlayerName("   ");
        Assert.Equal("Player", save.Data.playerName);
    }

    [Fact]
    public void OneLevelAtMostPerExperienceCall()
    {
        var save = NewSaveManager();
        // Each call may raise the level by one at most: 250 moves 2 to 3 and leaves 50 experience,
        // and 1000 moves 3 only to 4.
        save.AddExperience(100);
        Assert.Equal(2, save.Data.level);
        save.AddExperience(250);
        Assert.Equal(3, save.Data.level);
        Assert.Equal(50, save.Data.experience);
        save.AddExperience(1000);
        Assert.Equal(4, save.Data.level);
    }
}

public class GravityTests : World
{
    static T Source<T>(Vector3 position, int priority = 0, bool requiresSprint = false) where T : GravitySource
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.position = position;
        var s = go.AddComponent<T>();
        s.priority = priority;
        s.requiresSprint = requiresSprint;
        return s;
    }

    [Fact]
    public void SourcesRegisterThemselvesAndSum()
    {
        Source<GravitySphere>(new Vector3(0, 0, 0));
        Source<GravitySphere>(new Vector3(0, 26, 0));
        Assert.Equal(2, CustomGravity.SourceCount);
        // 13 above the first centre is 1 above its surface (a third of the pull, 10 down) and 13
        // below the second's centre, also 1 above its surface (10 up): the two cancel.
        Assert.Equal(Vector3.zero, CustomGravity.GetGravity(new Vector3(0, 13, 0)));
        // On the first surface its full pull; the second is past its falloff there.
        Assert.Equal(new Vector3(0, -30, 0), CustomGravity.GetGravity(new Vector3(0, 12, 0)));
    }

    [Fact]
    public void PrioritySourceOverridesAndSprintSourceCountsOnlyWhileSprinting()
    {
        var low = Source<GravitySphere>(Vector3.zero);
        // Centred at 24.5, this sphere is 12.5 from the test point at y 12; with priority 1 it
        // replaces the lower one's pull, but only while playerIsSprinting is true.
        var high = Source<GravitySphere>(new Vector3(0, 24.5f, 0), priority: 1, requiresSprint: true);
        var at = new Vector3(0, 12, 0);

        CustomGravity.playerIsSprinting = false;
        Assert.Equal(new Vector3(0, -30, 0), CustomGravity.GetGravity(at));
        CustomGravity.playerIsSprinting = true;
        Assert.True(CustomGravity.GetGravity(at).y > 0f);

        Object.DestroyImmediate(high.gameObject);
        Assert.Equal(1, CustomGravity.SourceCount);
        // playerIsSprinting is static and outlives the test, so it is set back to false for the
        // tests that follow.
        CustomGravity.playerIsSprinting = false;
    }

    [Fact]
    public void ALoopPullsBesideControlPointsPlacedBeyondItsOval()
    {
        // Control points on a circle of radius 30 about the loop's object; its oval radii keep their defaults.
        Engine.Build(() =>
        {
            var loop = Build.Obj("GravityLoop");
            var points = new List<Transform>();
            // Point i sits at angle i times 45 degrees, so point 2 is at (0, 30, 0), just above
            // the test position at y 29.
            for (int i = 0; i < 8; i++)
                points.Add(Build.Obj("LoopPoint" + i, loop.transform).At(30f * Mathf.Cos(i * Mathf.PI / 4f), 30f * Mathf.Sin(i * Mathf.PI / 4f), 0f).transform);
            loop.Add<GravityLoop>(new { controlPoints = points });
        });
        Frames(1);
        // A unit inside the tube at the top of the loop: pulled onto it.
        Assert.True(CustomGravity.GetGravity(new Vector3(0f, 29f, 0f)).y > 9f);
    }
}

public class SpawnPointTests : World
{
    [Fact]
    public void AvoidsThePointsItJustUsed()
    {
        var root = new GameObject("Spawns");
        var manager = root.AddComponent<SpawnPointManager>();
        for (int i = 0; i < 4; i++)
        {
            var p = new GameObject("Spawn" + i);
            p.transform.position = new Vector3(i * 10, 0, 0);
            manager.spawnPoints.Add(p.transform);
        }
        // Four points 10 apart on x; across 50 further calls no position may equal the one
        // returned just before it.
        var last = manager.GetSpawnPosition();
        for (int i = 0; i < 50; i++)
        {
            var next = manager.GetSpawnPosition();
            Assert.NotEqual(last, next);
            last = next;
        }
    }
}

public class WorldEffectTests : World
{
    [Fact]
    public void PortalRingSpinsAndBobsItsParts()
    {
        var ring = new GameObject("Ring");
        for (int i = 0; i < 4; i++) new GameObject("RingLight" + i).transform.SetParent(ring.transform);
        var spinner = ring.AddComponent<PortalRingSpinner>();
        spinner.Activate();
        Frames(30);
        // After 30 frames the ring must have turned, and child 1 must have moved off height zero,
        // which shows the bob.
        Assert.NotEqual(Quaternion.identity, ring.transform.rotation);
        var light = ring.transform.GetChild(1);
        Assert.NotEqual(0f, light.localPosition.y);
    }

    [Fact]
    public void AVerticalPortalRingTurnsAcrossItsAxisAndItsLightsKeepTheirMeshes()
    {
        var ring = new GameObject("Ring");
        var spinner = (PortalRingSpinner)null;
        Engine.Build(() =>
        {
            for (int i = 0; i < 4; i++)
                Build.Obj("Mesh", Build.Obj("RingLight" + i, ring.transform).transform, typeof(MeshRenderer)).At(0f, 0.5f, 0f);
            spinner = ring.Add<PortalRingSpinner>(new { spinAxis = Vector3.forward, autoActivateOnStart = true });
        });
        Frames(30);
        Assert.Equal(4, spinner.ringObjects.Count);
        foreach (Transform light in ring.transform)
        {
            // The mesh child keeps its local offset, so only the RingLight objects move, and a
            // light bobbing along the forward axis stays within bobAmplitude of the ring's z, with
            // 0.01 allowed for rounding.
            Assert.Equal(new Vector3(0f, 0.5f, 0f), light.GetChild(0).localPosition);
            Assert.True(Mathf.Abs(light.position.z - ring.transform.position.z) <= spinner.bobAmplitude + 0.01f);
        }
    }

    [Fact]
    public void AnAmbientZoneWithOnlyALightPulsesIt()
    {
        var zone = new GameObject("AmbientPulse");
        var light = (Light)null;
        Engine.Build(() =>
        {
            light = Build.Obj("PulseLight", zone.transform).Add<Light>();
            zone.Add<AmbientZonePulse>(new { sceneLights = new[] { light }, autoActivateOnStart = true });
        });
        Frames(60);
        // With no other parts in the zone, the light alone must have been driven to a positive
        // intensity after 60 frames.
        Assert.True(light.intensity > 0f);
    }
}

public class ProjectSettingsTests : World
{
    [Fact]
    public void ProjectLayersAreKnownByName()
    {
        Assert.Equal(7, LayerMask.NameToLayer("PlayerCombat"));
        // Player is layer 6 and PlayerCombat layer 7, so the mask is 64 + 128 = 192.
        Assert.Equal((1 << 6) | (1 << 7), LayerMask.GetMask("Player", "PlayerCombat"));
    }
}
