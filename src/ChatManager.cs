/*
 * Routes chat text between the local UI and the network relay and keeps a per-client ignore list.
 * SendChatMessage sorts outgoing text: /msg lines become private messages, other slash lines from
 * an admin go to ProcessAdminCommand, and the rest is sent as public chat, including slash lines
 * from non-admins. Incoming messages and whispers from ignored names are dropped before they reach
 * ChatUI. Admin commands call AdminPlayerActions or FirebasePlayerService. Results from Firebase
 * callbacks are queued on MainThreadDispatcher before they touch ChatUI.
 */
using System.Collections.Generic;
using UnityEngine;

public class ChatManager : MonoBehaviour
{
    public static ChatManager Instance { get; private set; }
    /// <summary>
    /// Names are matched exactly and case-sensitively. The set lives only in this component, so it
    /// is not shared with other clients.
    /// </summary>
    private HashSet<string> ignoredPlayers = new HashSet<string>();

    /// <summary>
    /// Each Awake overwrites Instance, so the component that woke most recently is the one others
    /// reach.
    /// </summary>
    private void Awake() => Instance = this;

    public void ToggleIgnore(string playerName)
    {
        if (ignoredPlayers.Contains(playerName))
        {
            ignoredPlayers.Remove(playerName);
            ChatUI.Instance?.AddMessage("System", "Unignored " + playerName + ".");
        }
        else
        {
            ignoredPlayers.Add(playerName);
            ChatUI.Instance?.AddMessage("System", "Ignored " + playerName + ".");
        }
    }

    public bool IsPlayerIgnored(string name) => ignoredPlayers.Contains(name);

    public void SendChatMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;

        // Whisper syntax is "/msg name: text"; without a colon the usage is shown and nothing is sent.
        if (message.StartsWith("/msg "))
        {
            // Example: "/msg Ann: hi there" leaves "Ann: hi there", which splits at the first
            // colon into target "Ann" and text "hi there". A name that contains a colon cannot be
            // addressed this way.
            string content = message.Substring(5);
            int delimiter = content.IndexOf(':');
            if (delimiter != -1)
            {
                string target = content.Substring(0, delimiter).Trim();
                string text = content.Substring(delimiter + 1).Trim();
                ChatNetworkRelay.Instance.SendPrivateMessageServerRpc(target, text);
                return;
            }
            ChatUI.Instance?.AddMessage("System", "Usage: /msg <name>: <message>");
            return;
        }

        if (message.StartsWith("/"))
        {
            bool isAdmin = FirebasePlayerService.Instance?.IsAdmin() ?? false;
            if (isAdmin)
            {
                ProcessAdminCommand(message);
                return;
            }
        }

        // Slash text from non-admins reaches this line and is sent as ordinary chat.
        ChatNetworkRelay.Instance.SendChatServerRpc(message);
    }

    public void SendWhisper(string targetName, string message)
    {
        // Unlike the /msg path, this path rejects a blank name or blank text before calling the
        // relay.
        if (string.IsNullOrWhiteSpace(targetName) || string.IsNullOrWhiteSpace(message)) return;
        ChatNetworkRelay.Instance.SendPrivateMessageServerRpc(targetName, message);
    }

    public void ReceiveMessage(string sender, string message)
    {
        // Ignoring works on receipt: messages from ignored senders still arrive but are not shown.
        if (ignoredPlayers.Contains(sender)) return;
        ChatUI.Instance?.AddMessage(sender, message);
    }

    public void ReceiveWhisper(string sender, string message)
    {
        if (ignoredPlayers.Contains(sender)) return;
        ChatUI.Instance?.AddWhisperMessage(sender, message);
    }

    public void BeginWhisper(string playerName)
    {
        ChatUI.Instance?.EnterWhisperMode(playerName);
    }

    // ── Admin Commands ────────────────────────────────────────────────

    private void ProcessAdminCommand(string input)
    {
        // Parse: /announce ..., /kick <name>, /ban <name>, /unban <name>
        string[] parts = input.Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries);
        // A split limit of 2 keeps everything after the first space as one argument, so "/kick Big
        // Bob" targets "Big Bob". Only the command word is lowercased.
        string cmd = parts[0].ToLower();
        string args = parts.Length > 1 ? parts[1].Trim() : "";

        switch (cmd)
        {
            case "/announce":
                if (string.IsNullOrEmpty(args)) { ChatUI.Instance?.AddMessage("System", "Usage: /announce <message>"); return; }
                // The result arrives off the main thread, so it reaches ChatUI through MainThreadDispatcher.
                FirebasePlayerService.Instance.PostAnnouncement(args, (ok) => MainThreadDispatcher.Enqueue(() =>
                {
                    if (ok) ChatUI.Instance?.AddMessage("System", "Announcement sent: " + args);
                    else ChatUI.Instance?.AddMessage("System", "Announcement failed.");
                }));
                break;

            case "/kick":
                if (string.IsNullOrEmpty(args)) { ChatUI.Instance?.AddMessage("System", "Usage: /kick <playerName>"); return; }
                KickPlayerByName(args);
                break;

            case "/ban":
                if (string.IsNullOrEmpty(args)) { ChatUI.Instance?.AddMessage("System", "Usage: /ban <playerName>"); return; }
                BanPlayerByName(args);
                break;

            case "/unban":
                if (string.IsNullOrEmpty(args)) { ChatUI.Instance?.AddMessage("System", "Usage: /unban <playerName>"); return; }
                UnbanPlayerByName(args);
                break;

            case "/adminhelp":
                ChatUI.Instance?.AddMessage("System", "Admin commands:");
                ChatUI.Instance?.AddMessage("System", "/announce <message> — broadcast to all");
                ChatUI.Instance?.AddMessage("System", "/kick <name> — kick player");
                ChatUI.Instance?.AddMessage("System", "/ban <name> — ban player");
                ChatUI.Instance?.AddMessage("System", "/unban <name> — unban player");
                break;

            default:
                ChatUI.Instance?.AddMessage("System", "Unknown command: " + cmd + ". Type /adminhelp for help.");
                break;
        }
    }

    private void KickPlayerByName(string playerName)
    {
        foreach (var player in NetworkPlayerController.AllPlayers)
        {
            if (player == null) continue;
            // The success message appears as soon as the RPC is issued, so it says nothing about
            // whether the server carried out the kick.
            if (player.GetDisplayName() != playerName) continue;

            AdminPlayerActions.Instance?.KickPlayerServerRpc(player.OwnerClientId);
            ChatUI.Instance?.AddMessage("System", "Kicked " + playerName + ".");
            return;
        }

        ChatUI.Instance?.AddMessage("System", "Player '" + playerName + "' not found.");
    }

    private void BanPlayerByName(string playerName)
    {
        Unity.Collections.FixedString64Bytes nameFixed = new Unity.Collections.FixedString64Bytes(playerName);
        AdminPlayerActions.Instance?.BanPlayerByNameServerRpc(nameFixed);
        // This also reports only that the request was sent. No player lookup happens, so an
        // unknown name gets no not-found message.
        ChatUI.Instance?.AddMessage("System", "Ban request sent for " + playerName + ".");
    }

    private void UnbanPlayerByName(string playerName)
    {
        // Look up UID by display name, then unban
        FirebasePlayerService.Instance?.LookupUidByDisplayName(playerName, (uid) =>
        {
            if (uid == null)
            {
                MainThreadDispatcher.Enqueue(() =>
                    ChatUI.Instance?.AddMessage("System", "No record found for '" + playerName + "'."));
                return;
            }

            FirebasePlayerService.Instance.UnbanPlayer(uid, (ok) =>
            {
                MainThreadDispatcher.Enqueue(() =>
                {
                    if (ok) ChatUI.Instance?.AddMessage("System", "Unbanned " + playerName + ".");
                    else ChatUI.Instance?.AddMessage("System", "Unban failed for " + playerName + ".");
                });
            });
        });
    }
}
