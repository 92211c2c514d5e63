/*
 * Lets any thread queue actions that then run on Unity's main thread, during Update of the single
 * surviving instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Dispatches actions queued from background threads onto Unity's main thread.
/// Persists across additive scene loads.
/// </summary>
public class MainThreadDispatcher : MonoBehaviour
{
    public static MainThreadDispatcher Instance { get; private set; }

    /// <summary>
    /// Static, so Enqueue works before an instance exists; queued actions simply wait for the first
    /// Update.
    /// </summary>
    private static readonly Queue<Action> _queue = new();
    private static readonly object _lock = new();

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public static void Enqueue(Action action)
    {
        if (action == null) return;
        lock (_lock) { _queue.Enqueue(action); }
    }

    private void Update()
    {
        lock (_lock)
        {
            while (_queue.Count > 0)
            {
                // Actions run while the lock is held, so other threads calling Enqueue wait until
                // the drain ends, and each exception is logged so that the rest of the queue still
                // runs.
                try { _queue.Dequeue()?.Invoke(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
