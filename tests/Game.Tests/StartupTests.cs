using System.Collections.Generic;
using System.IO;
using Firebase.Auth;
using Firebase.Firestore;
using UnityEngine;
using Xunit;

/// <summary>Job 1: the menu's start-up services, through the menu scene.</summary>
public class StartupTests : World
{
    static DocumentSnapshot Record(string uid)
        => FirebaseFirestore.DefaultInstance.Collection("players").Document(uid).GetSnapshotAsync().Result;

    static string SignedInUid() => FirebaseAuth.DefaultInstance.SignInAnonymouslyAsync().Result.User.UserId;

    static void Seed(string uid, Dictionary<string, object> fields)
        => FirebaseFirestore.DefaultInstance.Collection("players").Document(uid).SetAsync(fields).Wait();

    [Fact]
    public void FirstRunCreatesTheRecordWithTheSavedNameAndBecomesReady()
    {
        File.WriteAllText(Path.Combine(DataPath, "player_save.json"), JsonUtility.ToJson(new PlayerSaveData { playerName = "Nova" }));
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => FirebasePlayerService.Instance.IsReady));
        Assert.True(Unity.Services.Authentication.AuthenticationService.Instance.IsSignedIn);

        var record = Record(FirebaseAuth.DefaultInstance.CurrentUser.UserId);
        Assert.True(record.Exists);
        Assert.Equal("Nova", record.GetValue<string>("displayName"));
    }

    [Fact]
    public void BannedRecordShowsTheBanScreenInsteadOfReady()
    {
        Seed(SignedInUid(), new Dictionary<string, object> { { "displayName", "Cheater" }, { "isBanned", true } });
        Load(Scenes.Menu);
        Frames(30);

        Assert.False(FirebasePlayerService.Instance.IsReady);
        var banScreen = (GameObject)Build.Get(BanManager.Instance, "banScreenRoot");
        Assert.True(banScreen.activeInHierarchy);
    }

    [Fact]
    public void KillsAndPlayTimeAddToTheRecord()
    {
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => FirebasePlayerService.Instance.IsReady));
        string uid = FirebaseAuth.DefaultInstance.CurrentUser.UserId;

        FirebasePlayerService.Instance.IncrementKill();
        FirebasePlayerService.Instance.IncrementKill();
        FirebasePlayerService.Instance.FlushTimePlayed(30.7f);

        Assert.True(RunUntil(() => Record(uid).GetValue<long>("totalKills") == 2 && Record(uid).GetValue<long>("totalTimePlayed") == 30));
    }

    [Fact]
    public void AdminBansAndUnbansByDisplayName()
    {
        Seed(SignedInUid(), new Dictionary<string, object> { { "displayName", "Mod" }, { "isAdmin", true } });
        Seed("rival-uid", new Dictionary<string, object> { { "displayName", "Rival" }, { "isBanned", false } });
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => FirebasePlayerService.Instance.IsReady));
        var service = FirebasePlayerService.Instance;

        service.LookupUidByDisplayName("Rival", uid => service.BanPlayer(uid));
        Assert.True(RunUntil(() => Record("rival-uid").GetValue<bool>("isBanned")));
        service.LookupUidByDisplayName("Rival", uid => service.UnbanPlayer(uid));
        Assert.True(RunUntil(() => !Record("rival-uid").GetValue<bool>("isBanned")));
    }

    [Fact]
    public void NonAdminCannotBan()
    {
        Seed("rival-uid", new Dictionary<string, object> { { "displayName", "Rival" }, { "isBanned", false } });
        Load(Scenes.Menu);
        Assert.True(RunUntil(() => FirebasePlayerService.Instance.IsReady));

        bool? result = null;
        FirebasePlayerService.Instance.BanPlayer("rival-uid", ok => result = ok);
        Assert.False(result);
        Assert.False(Record("rival-uid").GetValue<bool>("isBanned"));
    }
}

/// <summary>Jobs 7 and 8: what the menu's settings and emote loadout keep.</summary>
public class MenuSettingsTests : World
{
    void Restart()
    {
        Engine.Reset();
        Application.persistentDataPath = DataPath;
        Load(Scenes.Menu);
    }

    [Fact]
    public void MuteFlagsSurviveAFreshStart()
    {
        Load(Scenes.Menu);
        UISoundManager.Instance.SetMuteAll(true);
        UISoundManager.Instance.SetMuteUIIngame(true);
        Restart();
        Assert.True(UISoundManager.Instance.MuteAll);
        Assert.True(UISoundManager.Instance.MuteUIIngame);
    }

    [Fact]
    public void EquippedEmotesAreSavedAndReadBack()
    {
        Load(Scenes.Menu);
        var ids = EmoteManager.Instance.GetAllIDs().GetRange(0, 2);
        EmoteManager.Instance.SaveEquippedEmotes(ids);
        Assert.Equal(ids, SaveManager.Instance.Data.equippedEmotes);
        Assert.Equal(string.Join(",", ids), PlayerPrefs.GetString("EquippedEmotes"));
        Restart();
        Assert.Equal(ids, EmoteManager.Instance.GetEquippedEmotes());
    }
}

/// <summary>Job 17: the session's play time reaches the player's record when the app is paused.</summary>
public class SessionTimeTests : World
{
    [Fact]
    public void PlayTimeReachesTheRecordOnPause()
    {
        Host("Ana");
        Frames(600);

        Engine.SendToAll("OnApplicationPause", true);
        var record = FirebaseFirestore.DefaultInstance.Collection("players").Document(FirebaseAuth.DefaultInstance.CurrentUser.UserId);
        Assert.True(RunUntil(() => record.GetSnapshotAsync().Result.GetValue<long>("totalTimePlayed") >= 10));
        Assert.True(record.GetSnapshotAsync().Result.GetValue<long>("totalTimePlayed") <= 11);
    }
}
