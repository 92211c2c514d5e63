/*
 * Sends log lines from the server to every client over Netcode. On each client the line is handed
 * to ActionLogManager.RegisterMessage. LogToAll does nothing on non-server instances, and it drops
 * lines whose category flag is turned off. General lines are never filtered.
 */
using Unity.Netcode;
using UnityEngine;

public class ActionLogNetworkRelay : NetworkBehaviour
{
    public static ActionLogNetworkRelay Instance { get; private set; }

    public enum LogType { General, Connection, Combat, Pickup, Buff }

    [Header("Log Filters (Server Side)")]
    public bool logConnections = true;
    public bool logCombat = true;
    public bool logPickups = true;
    public bool logBuffs = true;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        base.OnDestroy();
    }

    // --- 負責發起日誌的伺服器端方法 ---
    public void LogToAll(string message, LogType type)
    {
        if (!IsServer)
        {
            return;
        }
        // A category the operator switched off in the inspector is not sent.
        if ((type == LogType.Connection && !logConnections) || (type == LogType.Combat && !logCombat) ||
            (type == LogType.Pickup && !logPickups) || (type == LogType.Buff && !logBuffs))
            return;

        LogToAllClientRpc(message);
    }

    // --- 客戶端接收與顯示日誌的方法 ---
    [ClientRpc]
    private void LogToAllClientRpc(string message)
    {
        // Going through RegisterMessage means a client whose manager has not started yet queues
        // the line instead of losing it.
        ActionLogManager.RegisterMessage(message);
    }

    // --- 格式化玩家名稱 ---
    public string FormatNameForLog(string playerName)
    {
        // For "Ann", this gives a gold-coloured rich-text link whose link id is also "Ann".
        return $"<link=\"{playerName}\"><color=#FFD700>{playerName}</color></link>";
    }
}
