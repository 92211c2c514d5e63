/*
 * Singleton that picks random spawn positions while avoiding the points chosen most recently, and
 * gives a random yaw for spawn rotation.
 */
using UnityEngine;
using System.Collections.Generic;

public class SpawnPointManager : MonoBehaviour
{
    public static SpawnPointManager Instance;

    [Header("Spawn Points — add child GameObjects here")]
    public List<Transform> spawnPoints = new List<Transform>();

    [Header("Settings")]
    public float minDistanceBetweenSpawns = 5f;

    private List<Transform> recentlyUsed = new List<Transform>();

    private void Awake()
    {
        // A second instance destroys its own GameObject, so the first one stays as Instance.
        if (Instance != null) { Destroy(gameObject); return; }
        Instance = this;
    }

    public Vector3 GetSpawnPosition()
    {
        // With no points configured, the origin is returned.
        if (spawnPoints.Count == 0) return Vector3.zero;

        // Filter out recently used points
        List<Transform> available = new List<Transform>(spawnPoints);
        available.RemoveAll(p => recentlyUsed.Contains(p));

        // If all filtered out, clear history and start fresh
        if (available.Count == 0)
        {
            recentlyUsed.Clear();
            available = new List<Transform>(spawnPoints);
        }

        Transform chosen = available[Random.Range(0, available.Count)];

        // Add to recently used, keep list small
        recentlyUsed.Add(chosen);
        // History holds up to half the points and at least one. With 6 points the last 3 picks are
        // excluded, which leaves 3 candidates; with 1 point the history is cleared on every call.
        int maxHistory = Mathf.Max(1, spawnPoints.Count / 2);
        if (recentlyUsed.Count > maxHistory)
            recentlyUsed.RemoveAt(0);

        return chosen.position;
    }

    public Quaternion GetSpawnRotation()
    {
        return Quaternion.Euler(0, Random.Range(0f, 360f), 0);
    }
}
