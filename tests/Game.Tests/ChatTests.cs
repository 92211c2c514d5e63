using System.Collections.Generic;
using System.Linq;
using System.Text;
using Firebase.Auth;
using Firebase.Firestore;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>Jobs 12 and 13: chat, whispers, ignore through the name menu, and an admin's announcement.</summary>
public class ChatTests : World
{
    ulong bob;

    void StartWithBob(bool admin = false)
    {
        if (admin)
        {
            string uid = FirebaseAuth.DefaultInstance.SignInAnonymouslyAsync().Result.User.UserId;
            FirebaseFirestore.DefaultInstance.Collection("players").Document(uid)
                .SetAsync(new Dictionary<string, object> { { "displayName", "Ana" }, { "isAdmin", true } }).Wait();
        }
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

        ChatContextMenu.Instance.Show("Bob", Vector2.zero);
        Click("ContextIgnoreButton", 0);
        BobSays("can you hear me");
        Assert.False(Shown(": can you hear me"));
        Say("still here");
        Assert.True(Shown(": still here"));
    }

    [Fact]
    public void AdminAnnouncementReachesTheHud()
    {
        StartWithBob(admin: true);
        Say("/announce Server restart soon");
        Assert.True(RunUntil(() => Commands.Find("AnnouncerText").GetComponent<TMP_Text>().text == "Server restart soon", 120));
    }
}
