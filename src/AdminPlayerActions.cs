/*
 * Runs admin kick and ban requests on the server through RPCs that any client may call, each gated
 * by IsAdmin on the sender's client id. A kick sends a notice RPC to the target alone and
 * disconnects it half a second later, so the notice is sent before the connection drops. A ban
 * resolves a display name to a uid through FirebasePlayerService, bans that uid, then queues a
 * kick of the matching connected player onto the main thread. Both actions announce themselves to
 * every client through ActionLogNetworkRelay.
 */
using System.Collections;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Server-side admin actions: kicking a connected player and banning a player by display name.
/// </summary>
public class AdminPlayerActions : NetworkBehaviour
{
    public static AdminPlayerActions Instance { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    /// <summary>
    /// Everyone may invoke this RPC, so authority rests entirely on the IsAdmin check of the sender
    /// id.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void KickPlayerServerRpc(ulong targetClientId, RpcParams rpcParams = default)
    {
        ulong senderClientId = rpcParams.Receive.SenderClientId;
        if (!IsAdmin(senderClientId)) return;
        if (!NetworkManager.Singleton.ConnectedClients.ContainsKey(targetClientId)) return;

        // The Temp target is built for this single call and sends the notice only to the kicked
        // client.
        NotifyKickedClientRpc(RpcTarget.Single(targetClientId, RpcTargetUse.Temp));
        StartCoroutine(DisconnectAfterDelay(targetClientId, 0.5f));

        string adminName = GetDisplayName(senderClientId);
        string targetName = GetDisplayName(targetClientId);
        ActionLogNetworkRelay.Instance?.LogToAll(
            "<color=#FF8800>[Admin] " + adminName + " kicked " + targetName + ".</color>",
            ActionLogNetworkRelay.LogType.Combat);
    }

    [Rpc(SendTo.SpecifiedInParams)]
    private void NotifyKickedClientRpc(RpcParams rpcParams = default)
    {
        FindFirstObjectByType<LocalHudController>()?.ShowAnnouncement("You have been kicked by an admin.", "");
    }

    private IEnumerator DisconnectAfterDelay(ulong clientId, float delay)
    {
        yield return new WaitForSeconds(delay);
        NetworkManager.Singleton.DisconnectClient(clientId);
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void BanPlayerByNameServerRpc(FixedString64Bytes targetDisplayName, RpcParams rpcParams = default)
    {
        ulong senderClientId = rpcParams.Receive.SenderClientId;
        if (!IsAdmin(senderClientId)) return;

        string name = targetDisplayName.ToString();
        // Both Firebase callbacks end silently: on an unknown name (null uid) and on a failed ban,
        // no one is kicked or logged.
        FirebasePlayerService.Instance?.LookupUidByDisplayName(name, uid =>
        {
            if (uid == null) return;

            FirebasePlayerService.Instance.BanPlayer(uid, ok =>
            {
                if (!ok) return;
                // The display name and the admin's sender id are captured here for the deferred
                // kick, which sends RPCs and starts a coroutine.
                MainThreadDispatcher.Enqueue(() => KickByDisplayName(name, senderClientId));
            });
        });
    }

    private void KickByDisplayName(string displayName, ulong adminClientId)
    {
        // Only the first player whose synced name matches is kicked, because of the return below.
        // If no one online matches, the ban stays recorded but nothing is disconnected or logged.
        foreach (NetworkPlayerController player in NetworkPlayerController.AllPlayers)
        {
            if (player == null) continue;

            PlayerState state = player.GetComponent<PlayerState>();
            if (state == null) continue;
            if (state.PlayerName.Value.ToString() != displayName) continue;

            ulong clientId = player.OwnerClientId;
            NotifyBannedClientRpc(RpcTarget.Single(clientId, RpcTargetUse.Temp));
            StartCoroutine(DisconnectAfterDelay(clientId, 0.5f));

            string adminName = GetDisplayName(adminClientId);
            ActionLogNetworkRelay.Instance?.LogToAll(
                "<color=#FF0000>[Admin] " + adminName + " banned " + displayName + ".</color>",
                ActionLogNetworkRelay.LogType.Combat);
            return;
        }
    }

    [Rpc(SendTo.SpecifiedInParams)]
    private void NotifyBannedClientRpc(RpcParams rpcParams = default)
    {
        FindFirstObjectByType<LocalHudController>()?.ShowAnnouncement("You have been banned.", "");
    }

    private bool IsAdmin(ulong clientId)
    {
        // Client id 0 on a dedicated server is the server itself and is treated as admin; a host's
        // own client is id 0 too and must pass the Firebase check below.
        if (clientId == 0 && !IsHost) return true;

        // On a host, only the host's own client id is checked, against the local Firebase
        // account's admin flag. For example, a request from remote client 3 falls through to
        // false.
        if (IsServer && IsHost && clientId == NetworkManager.Singleton.LocalClientId)
            return FirebasePlayerService.Instance?.IsAdmin() ?? false;

        return false;
    }

    /// <summary>
    /// An unknown or disconnected id, or a missing controller, yields a fallback such as "Client
    /// 5".
    /// </summary>
    private string GetDisplayName(ulong clientId)
    {
        if (!NetworkManager.Singleton.ConnectedClients.TryGetValue(clientId, out NetworkClient client))
            return $"Client {clientId}";

        NetworkPlayerController controller = client.PlayerObject?.GetComponent<NetworkPlayerController>();
        return controller?.GetDisplayName() ?? $"Client {clientId}";
    }
}
