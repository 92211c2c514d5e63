/*
 * Tests run the menu and host scenes through the World harness and check what the game writes to
 * the Firestore document for the signed-in player in the "players" collection. StartupTests covers
 * creating the record on first run, loading it again after Restart, and keeping a ban.
 * SessionTimeTests checks that pausing the app saves only hosted session time to totalTimePlayed.
 * Setup is done by writing files under DataPath, sending engine messages and editing Firestore
 * directly, and then the test waits with RunUntil or Frames.
 */
using System.IO;
using Firebase.Auth;
using Firebase.Firestore;
using UnityEngine;
using Xunit;

/// <summary>Job 1: the menu's start-up services, through the menu scene.</summary>
public class StartupTests : World
{
    /// <summary>
    /// Each call blocks on a fresh snapshot, so polling inside RunUntil sees later writes.
    /// </summary>
    static DocumentSnapshot Record(string uid)
        => FirebaseFirestore.DefaultInstance.Collection("players").Document(uid).GetSnapshotAsync().Result;

    [Fact]
    public void FirstRunCreatesTheRecordWithTheSavedNameAndBecomesReady()
    {
        // The save file is written before the scene loads, so the service starts up with "Nova" as
        // the name to use for the new record.
        File.WriteAllText(Path.Combine(DataPath, "player_save.json"), JsonUtility.ToJson(new PlayerSaveData { playerName = "Nova" }));
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => FirebasePlayerService.Instance.IsReady));
        Assert.True(Unity.Services.Authentication.AuthenticationService.Instance.IsSignedIn);

        var record = Record(FirebaseAuth.DefaultInstance.CurrentUser.UserId);
        Assert.True(record.Exists);
        Assert.Equal("Nova", record.GetValue<string>("displayName"));
    }

    [Fact]
    public void TheRecordIsLoadedAgainInTheNextStartAndABannedOneShowsTheBanScreen()
    {
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => FirebasePlayerService.Instance.IsReady));
        string uid = FirebaseAuth.DefaultInstance.CurrentUser.UserId;
        // A new record starts as non-admin, so the edit below is the only thing that can make
        // IsAdmin true.
        Assert.False(FirebasePlayerService.Instance.IsAdmin());

        // Between runs the operator edits the saved record.
        string file = Path.Combine(DataPath, "firestore.json");
        // A plain text replace only matches the exact form "field": false with one space; if the
        // stored JSON is formatted another way nothing changes and the next assertion fails.
        void Edit(string field) => File.WriteAllText(file, File.ReadAllText(file).Replace($"\"{field}\": false", $"\"{field}\": true"));
        Edit("isAdmin");
        Restart();
        Assert.True(RunUntil(() => FirebasePlayerService.Instance.IsReady));
        // The same uid after Restart shows the session was restored, so the edited record is the
        // one read back.
        Assert.Equal(uid, FirebaseAuth.DefaultInstance.CurrentUser.UserId);
        Assert.True(FirebasePlayerService.Instance.IsAdmin());

        Edit("isBanned");
        Restart();
        Frames(30);
        // A banned start must never reach IsReady, so a fixed 30 frames are stepped instead of
        // waiting on a condition.
        Assert.False(FirebasePlayerService.Instance.IsReady);
        var banScreen = (GameObject)Build.Get(BanManager.Instance, "banScreenRoot");
        Assert.True(banScreen.activeInHierarchy);
    }

    [Fact]
    public void ATypedNameReachesTheRecord()
    {
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => FirebasePlayerService.Instance.IsReady));
        string uid = FirebaseAuth.DefaultInstance.CurrentUser.UserId;
        // Without a save file the record gets the default name "Player".
        Assert.Equal("Player", Record(uid).GetValue<string>("displayName"));
        var field = Commands.Find("NameField").GetComponent<TMPro.TMP_InputField>();
        field.text = "Nova";
        field.EndEdit();
        Assert.True(RunUntil(() => Record(uid).GetValue<string>("displayName") == "Nova"));
    }

    [Fact]
    public void ABanMadeWhileThePlayerIsOnlineSurvivesTheRecordsNextSave()
    {
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => FirebasePlayerService.Instance.IsReady));
        var record = FirebaseFirestore.DefaultInstance.Collection("players").Document(FirebaseAuth.DefaultInstance.CurrentUser.UserId);
        // An admin elsewhere bans this player, as BanPlayer writes it.
        record.UpdateAsync(new System.Collections.Generic.Dictionary<string, object> { { "isBanned", true } }).Wait();

        var field = Commands.Find("NameField").GetComponent<TMPro.TMP_InputField>();
        field.text = "Nova";
        field.EndEdit();
        Assert.True(RunUntil(() => record.GetSnapshotAsync().Result.GetValue<string>("displayName") == "Nova"));
        // The name save must merge into the record or reread it; writing the whole cached record
        // would reset isBanned to false.
        Assert.True(record.GetSnapshotAsync().Result.GetValue<bool>("isBanned"));
    }
}

/// <summary>Job 17: the net stats show the tick; the session's play time, and only it, reaches the player's record when the app is paused.</summary>
public class SessionTimeTests : World
{
    [Fact]
    public void PlayTimeReachesTheRecordOnPause()
    {
        Host("Ana");
        Frames(600);
        // A non-zero tick shows the hosted session actually advanced during the 600 frames.
        Assert.Contains(GUILayout.LabelsOf(Commands.Find("NetStatsDisplay")), line => line.StartsWith("Tick: ") && line != "Tick: 0");

        Engine.SendToAll("OnApplicationPause", true);
        var record = FirebaseFirestore.DefaultInstance.Collection("players").Document(FirebaseAuth.DefaultInstance.CurrentUser.UserId);
        Assert.True(RunUntil(() => record.GetSnapshotAsync().Result.GetValue<long>("totalTimePlayed") >= 10));
        // Together with the check above, 600 frames must count as 10 or 11 seconds, allowing for
        // one second of rounding.
        Assert.True(record.GetSnapshotAsync().Result.GetValue<long>("totalTimePlayed") <= 11);
    }

    [Fact]
    public void MenuTimeIsNotPlayTimeAndTheStatsDrawAsTheSessionStops()
    {
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => FirebasePlayerService.Instance.IsReady));
        var record = FirebaseFirestore.DefaultInstance.Collection("players").Document(FirebaseAuth.DefaultInstance.CurrentUser.UserId);
        long Played() => record.GetSnapshotAsync().Result.GetValue<long>("totalTimePlayed");
        void ResumeWaitAndPause()
        {
            Engine.SendToAll("OnApplicationPause", false);
            Frames(600);
            Engine.SendToAll("OnApplicationPause", true);
            Frames(10);
        }

        ResumeWaitAndPause();
        // Ten hundred frames in the menu with pause and resume must add nothing.
        Assert.Equal(0, Played());

        Host("Ana");
        Frames(300);
        var stats = Commands.Find("NetStatsDisplay");
        Click("BackToMenuButton", 10);
        // The session stopped a frame before the menu loaded: the stats were still drawn in full.
        Assert.Contains(GUILayout.LabelsOf(stats), line => line.StartsWith("Tick: "));
        long played = Played();
        Assert.True(played >= 5);
        ResumeWaitAndPause();
        // A second menu pause must not add the finished session's time again.
        Assert.Equal(played, Played());
    }
}
