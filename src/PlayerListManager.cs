/*
 * Keeps a UI list with one entry per PlayerState, and reuses inactive entry objects from a stack
 * instead of creating one each time. Awake takes the static Instance, destroying any duplicate,
 * and fills the pool. Start, and every client connection after a 0.2 second delay, call
 * RefreshAll, which unbinds every entry and then rebinds from NetworkPlayerController.AllPlayers.
 * Register takes an object from the pool, growing it when empty, and binds it; Unregister resets
 * it, unbinds it and parks it. Pooled objects sit inactive under this manager; bound ones sit
 * under listParent.
 */
using System.Collections.Generic;
using UnityEngine;

public class PlayerListManager : MonoBehaviour
{
    public static PlayerListManager Instance;

    [Header("Pooling")]
    [SerializeField] private int initialPoolSize = 8;

    [Header("UI")]
    [SerializeField] private Transform listParent;
    [SerializeField] private GameObject playerItemPrefab;

    /// <summary>
    /// Maps each registered state to its bound entry; a key exists only while its entry is shown,
    /// which is how Register rejects duplicates.
    /// </summary>
    private readonly Dictionary<PlayerState, PlayerListEntryController> items
        = new();

    /// <summary>
    /// Inactive entry objects ready for reuse; the last one returned is the first one reused.
    /// </summary>
    private readonly Stack<GameObject> pool = new();

    private void Awake()
    {
        // A second manager destroys its own GameObject and returns early, so it never fills a
        // pool.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // pre-instantiate a small pool (inactive)
        for (int i = 0; i < initialPoolSize; i++)
        {
            // With no prefab this yields null, ReturnToPool ignores it, and the pool stays empty.
            var go = CreateNewEntryInstance();
            ReturnToPool(go);
        }
    }

    private void Start()
    {
        RefreshAll();
    }

    private GameObject CreateNewEntryInstance()
    {
        // This null propagates: GetFromPool returns null and Register gives up without adding an
        // entry.
        if (playerItemPrefab == null) return null;

        // instantiate as child of listParent, keep inactive
        var go = Instantiate(playerItemPrefab, listParent);
        go.SetActive(false);
        return go;
    }

    private GameObject GetFromPool()
    {
        if (pool.Count > 0)
        {
            var go = pool.Pop();
            // Passing false for worldPositionStays lets the entry take the list's layout instead
            // of keeping its parked position.
            go.transform.SetParent(listParent, false);
            go.SetActive(true);
            return go;
        }

        // grow
        var newGo = CreateNewEntryInstance();
        if (newGo != null)
        {
            newGo.SetActive(true);
            return newGo;
        }
        return null;
    }

    private void ReturnToPool(GameObject go)
    {
        if (go == null) return;
        go.SetActive(false);
        // Parking under this manager instead of listParent takes hidden entries out of the list's
        // children.
        go.transform.SetParent(transform, false);
        pool.Push(go);
    }

    public void Register(PlayerState state)
    {
        if (state == null) return;
        // States whose role value prints as "SERVER" get no row.
        if (state.Role.Value.ToString() == "SERVER") return;
        if (items.ContainsKey(state)) return;

        var go = GetFromPool();
        if (go == null) return;

        var entry = go.GetComponent<PlayerListEntryController>();
        // An object without the controller is destroyed rather than pooled, so it is never handed
        // out again.
        if (entry == null)
        {
            Destroy(go);
            return;
        }

        entry.Bind(state);
        items[state] = entry;
    }

    public void Unregister(PlayerState state)
    {
        if (state == null) return;
        if (!items.TryGetValue(state, out var entry)) return;

        var go = entry.gameObject;
        // The entry is cleaned while still mapped; only then is the mapping dropped and the object
        // parked.
        entry.ResetForPool();
        entry.Unbind();
        items.Remove(state);

        ReturnToPool(go);
    }

    public void RefreshAll()
    {
        // clear current bindings
        foreach (var state in new List<PlayerState>(items.Keys))
            Unregister(state);

        // add current players
        foreach (var p in NetworkPlayerController.AllPlayers)
        {
            // Unity's bool conversion skips destroyed players that are still listed, as well as
            // nulls.
            if (!p) continue;

            var state = p.GetComponent<PlayerState>();
            if (state != null)
                Register(state);
        }
    }

    private void OnDestroy()
    {
        // Bound entries are destroyed outright rather than pooled, because the pool is emptied
        // next.
        foreach (var kv in items)
        {
            var entry = kv.Value;
            if (entry == null) continue;
            entry.Unbind();
            Destroy(entry.gameObject);
        }
        items.Clear();

        // cleanup pool
        while (pool.Count > 0)
        {
            var go = pool.Pop();
            if (go != null) Destroy(go);
        }

        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void OnEnable()
    {
        // The callback is hooked only if NetworkManager already exists when this component is
        // enabled.
        if (Unity.Netcode.NetworkManager.Singleton != null)
            Unity.Netcode.NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
    }

    private void OnDisable()
    {
        if (Unity.Netcode.NetworkManager.Singleton != null)
            Unity.Netcode.NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
    }

    private void OnClientConnected(ulong clientId)
    {
        // Each connection starts its own delayed refresh, so two quick connections cause two full
        // rebuilds.
        StartCoroutine(RefreshAfterDelay());
    }

    private System.Collections.IEnumerator RefreshAfterDelay()
    {
        yield return new WaitForSeconds(0.2f);
        RefreshAll();
    }
}
