using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pool of effects by name. SpawnEffect takes an inactive instance of the named prefab (or makes one),
/// places, parents and activates it, and takes it back (inactive, under this object) after its
/// lifetime. An instance its user deactivates earlier counts as returned.
/// </summary>
public class VFXManager : MonoBehaviour
{
    public static VFXManager Instance;

    [System.Serializable]
    public class EffectEntry
    {
        public string name;
        public GameObject prefab;
    }

    [SerializeField] private List<EffectEntry> effects = new List<EffectEntry>();

    private readonly Dictionary<string, List<GameObject>> pools = new Dictionary<string, List<GameObject>>();
    // Counts the spawns of each instance, so a lifetime that ran out for an earlier spawn does not
    // take back a reused instance.
    private readonly Dictionary<GameObject, int> spawnCounts = new Dictionary<GameObject, int>();

    private void Awake()
    {
        Instance = this;
    }

    public GameObject SpawnEffect(string name, Vector3 position, Quaternion rotation, float lifetime, Transform parent = null)
    {
        EffectEntry entry = effects.Find(e => e.name == name);
        if (entry == null || entry.prefab == null) return null;

        if (!pools.TryGetValue(name, out List<GameObject> pool))
        {
            pool = new List<GameObject>();
            pools[name] = pool;
        }

        // Instances destroyed with a parent they were attached to drop out of the pool.
        pool.RemoveAll(g => g == null);
        GameObject go = pool.Find(g => !g.activeSelf);
        if (go == null)
        {
            go = Instantiate(entry.prefab, transform);
            go.SetActive(false);
            pool.Add(go);
        }

        go.transform.SetParent(parent != null ? parent : transform);
        go.transform.SetPositionAndRotation(position, rotation);
        go.SetActive(true);

        spawnCounts.TryGetValue(go, out int count);
        spawnCounts[go] = ++count;
        StartCoroutine(ReturnAfter(go, count, lifetime));
        return go;
    }

    private IEnumerator ReturnAfter(GameObject go, int spawnCount, float lifetime)
    {
        yield return new WaitForSeconds(lifetime);
        if (go == null || spawnCounts[go] != spawnCount) yield break;
        go.SetActive(false);
        go.transform.SetParent(transform);
    }
}
