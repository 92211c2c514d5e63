using System.Linq;
using System.Text;
using Firebase.Firestore;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>Jobs 12 and 13: chat, whispers, ignore through the name menu, and an admin's commands and the name menu's Kick (records as the operator saved them).</summary>
public class ChatTests : World
{
    ulong bob;

    void StartWithBob(bool admin = false)
    {
        // Rival played here before; the operator may have made Ana an admin.
        SavedRecords("ana-uid", $"'ana-uid': {{'displayName': 'Ana', 'isAdmin': {(admin ? "true" : "false")}}}, 'rival-uid': {{'displayName': 'Rival', 'isBanned': false}}");
        Host("Ana", lan: true);
        Assert.True(RunUntil(() => ChatNetworkRelay.Instance != null));
        bob = NetworkManager.Singleton.ConnectExtraClient(Encoding.UTF8.GetBytes("{\"playerName\":\"Bob\"}"));
        Frames(10);
        Click("ChatOpenButton");
    }

    static void Say(string text)
    {
        var field = Commands.Find("ChatInput").GetComponent<TMP_InputField>();
        field.text = text;
        field.Submit();
        Frames(2);
    }

    void BobSays(string text)
    {
        var relay = NetworkManager.Singleton.ConnectedClients[bob].PlayerObject.GetComponent<ChatNetworkRelay>();
        relay.SendChatServerRpc(text, new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = bob } });
        Frames(2);
    }

    /// <summary>The player clicks the name shown beside a chat line, which opens the name menu.</summary>
    static void ClickName(string name)
    {
        var shown = Object.FindObjectsByType<PlayerNameClickable>(FindObjectsSortMode.None).First(n => n.GetComponentInChildren<TMP_Text>().text == name);
        Assert.True(UnityEngine.EventSystems.EventSystem.Click(shown.gameObject));
        Frames(1);
    }

    static bool RivalBanned() => FirebaseFirestore.DefaultInstance.Collection("players").Document("rival-uid").GetSnapshotAsync().Result.GetValue<bool>("isBanned");

    static bool Shown(string text) => Object.FindObjectsByType<ChatMessageItem>(FindObjectsSortMode.None).Any(m => m.messageText.text.EndsWith(text));

    [Fact]
    public void PublicMessagesWhispersAndIgnore()
    {
        StartWithBob();
        Say("hello all");
        Assert.True(Shown(": hello all"));
        Say("/msg Bob: psst");
        Assert.True(Shown(": psst"));
        BobSays("hi Ana");
        Assert.True(Shown(": hi Ana"));

        ClickName("Bob");
        Click("ContextIgnoreButton", 0);
        BobSays("can you hear me");
        Assert.False(Shown(": can you hear me"));
        Say("still here");
        Assert.True(Shown(": still here"));

        // Not an admin: the command is plain chat.
        Say("/ban Rival");
        Assert.True(Shown(": /ban Rival"));
        Frames(10);
        Assert.False(RivalBanned());
    }

    [Fact]
    public void AdminCommandsAnnounceBanUnbanAndKick()
    {
        StartWithBob(admin: true);
        Say("/announce Server restart soon");
        Assert.True(RunUntil(() => Commands.Find("AnnouncerText").GetComponent<TMP_Text>().text == "Server restart soon", 120));
        Assert.True(RunUntil(() => Shown("Announcement sent: Server restart soon")));
        Say("/ban Rival");
        Assert.True(RunUntil(RivalBanned));
        Say("/unban Rival");
        Assert.True(RunUntil(() => !RivalBanned()));
        Say("/kick Bob");
        Assert.True(RunUntil(() => !NetworkManager.Singleton.ConnectedClients.ContainsKey(bob), 120));
    }

    [Fact]
    public void AdminKicksFromTheNameMenuAfterClosingItOnce()
    {
        StartWithBob(admin: true);
        BobSays("hi");
        ClickName("Bob");
        Click("ContextCloseButton", 0);
        ClickName("Bob");
        Click("ContextKickButton", 0);
        Assert.True(RunUntil(() => !NetworkManager.Singleton.ConnectedClients.ContainsKey(bob), 120));
    }
}
