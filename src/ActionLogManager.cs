/*
 * Shows log lines as a capped, scrolling list in a UI panel, with one instance kept at a time.
 * Lines that arrive through the static RegisterMessage before any instance exists wait in a static
 * queue. Start then displays them in arrival order. After that, lines go straight to
 * AddLocalEntry. Each line becomes an instance of the entry prefab under the content parent and is
 * tracked in a queue, so the oldest one can be destroyed once there are too many.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ActionLogManager : MonoBehaviour
{
    public static ActionLogManager Instance { get; private set; }

    [Header("UI References")]
    public Transform contentParent;
    public ChatMessageItem entryPrefab;

    [SerializeField]
    private ScrollRect scrollRect;

    [Header("Settings")]
    public int maxEntries = 50;

    private readonly Queue<GameObject> currentEntries = new Queue<GameObject>();

    // 用於暫存所有在 Start 之前排隊的訊息
    private static readonly Queue<string> pendingMessages = new Queue<string>();

    private void Awake()
    {
        // A second copy destroys its own object and leaves the existing instance in place.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    private void Start()
    {
        // 處理所有在 Start 之前排隊的訊息
        while (pendingMessages.Count > 0)
        {
            AddLocalEntry(pendingMessages.Dequeue());
        }
    }

    private void OnDestroy()
    {
        // This compares against this object, so destroying a rejected duplicate does not clear the
        // live instance.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// 靜態方法，供 ActionLogNetworkRelay 呼叫。
    /// 如果 Manager 還沒準備好，先將訊息存起來。
    /// </summary>
    public static void RegisterMessage(string message)
    {
        if (Instance != null)
        {
            // 如果 Manager 準備好了，直接添加
            Instance.AddLocalEntry(message);
        }
        else
        {
            // 如果 Manager 還沒準備好，先排隊
            pendingMessages.Enqueue(message);
        }
    }

    public void AddLocalEntry(string text)
    {
        // Without both references the line is dropped rather than queued, including lines flushed
        // from Start.
        if (contentParent == null || entryPrefab == null)
        {
            return;
        }

        ChatMessageItem newLog = Instantiate(entryPrefab, contentParent);
        string messageContent = string.IsNullOrEmpty(text) ? "..." : text;

        newLog.Setup("", "", messageContent);

        currentEntries.Enqueue(newLog.gameObject);

        // With maxEntries at 50, adding the 51st entry destroys the first. Only one entry is
        // removed per call, so lowering maxEntries at runtime shrinks the list one entry at a
        // time.
        if (currentEntries.Count > maxEntries)
        {
            GameObject oldest = currentEntries.Dequeue();
            if (oldest != null)
            {
                Destroy(oldest);
            }
        }

        Canvas.ForceUpdateCanvases();
    }

    public void ScrollToBottom()
    {
        Canvas.ForceUpdateCanvases();
        if (scrollRect != null)
        {
            // 0 is the bottom of the scroll range.
            scrollRect.verticalNormalizedPosition = 0f;
        }
    }
}
