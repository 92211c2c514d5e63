/*
 * Relays chat through the server. The local player's own relay calls a ServerRpc, and the server
 * names the sender from that client's PlayerState. It then fans the message out by ClientRpc to
 * ChatManager on the receiving clients. Global messages reach every client, while a whisper
 * reaches only the clients whose player name matches the target, plus the sender.
 */
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Client-to-server-to-all message routing for global chat.
/// The server resolves the player name from PlayerState — clients never self-report their name.
/// </summary>
public class ChatNetworkRelay : NetworkBehaviour
{
    public static ChatNetworkRelay Instance { get; private set; }

    public override void OnNetworkSpawn()
    {
        // Only the copy owned by the local client becomes Instance, so callers on this machine
        // reach the relay they may invoke, since both ServerRpcs require ownership.
        if (IsOwner && IsClient)
            Instance = this;
    }

    public override void OnNetworkDespawn()
    {
        // Guarded so that despawning another relay does not clear the local one.
        if (Instance == this) Instance = null;
    }

    [ServerRpc(RequireOwnership = true)]
    public void SendChatServerRpc(string message, ServerRpcParams rpcParams = default)
    {
        ulong senderClientId = rpcParams.Receive.SenderClientId;

        // Resolve canonical name from the server-owned PlayerState
        string resolvedName = ResolvePlayerName(senderClientId);

        BroadcastChatClientRpc(resolvedName, message);
    }

    [ClientRpc]
    private void BroadcastChatClientRpc(string sender, string message)
    {
        ChatManager.Instance?.ReceiveMessage(sender, message);
    }

    // =========================================================
    // WHISPER
    // =========================================================

    [ServerRpc(RequireOwnership = true)]
    public void SendPrivateMessageServerRpc(string targetName, string message, ServerRpcParams rpcParams = default)
    {
        ulong senderClientId = rpcParams.Receive.SenderClientId;
        string resolvedSender = ResolvePlayerName(senderClientId);

        // Find target by canonical name and send directly
        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            var ps = client.PlayerObject?.GetComponent<PlayerState>();
            if (ps == null) continue;

            // The sender also matches, so they get a copy of their own whisper. An unknown target
            // leaves the sender as the only recipient, and players sharing the target name all
            // receive it.
            if (ps.PlayerName.Value.ToString() == targetName || client.ClientId == senderClientId)
            {
                var clientRpcParams = new ClientRpcParams
                {
                    Send = new ClientRpcSendParams { TargetClientIds = new[] { client.ClientId } }
                };
                SendPrivateMessageClientRpc(resolvedSender, message, clientRpcParams);
            }
        }
    }

    [ClientRpc]
    private void SendPrivateMessageClientRpc(string sender, string message, ClientRpcParams rpcParams = default)
    {
        ChatManager.Instance?.ReceiveWhisper(sender, message);
    }

    private string ResolvePlayerName(ulong clientId)
    {
        if (NetworkManager.Singleton.ConnectedClients.TryGetValue(clientId, out var client))
        {
            var ps = client.PlayerObject.GetComponent<PlayerState>();
            if (ps != null)
                return ps.PlayerName.Value.ToString();
        }
        // Used when the id is not connected or has no PlayerState; for example, client 3 shows as
        // "Player 3".
        return $"Player {clientId}";
    }
}
