/*
 * Measures real time spent in a gameplay session and passes it to
 * FirebasePlayerService.FlushTimePlayed when the session ends, the app pauses or quits, or the
 * local client disconnects. running marks whether time is being counted. hasFlushed stops one
 * stretch from being sent twice. inSession remembers an open session across a pause, so that
 * resuming starts a fresh count.
 */
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Tracks how long the local player has been in the current session
/// and flushes accumulated time to Firestore on quit, disconnect, or pause.
/// Persists across additive scene loads.
/// </summary>
public class SessionTimer : MonoBehaviour
{
    public static SessionTimer Instance { get; private set; }

    /// <summary>Seconds played in the current session so far.</summary>
    public float SessionSeconds
    {
        get
        {
            // Reads 0 after a flush, even while still in a session, until a resume or StartSession
            // restarts counting.
            if (!running) return 0f;
            return Time.realtimeSinceStartup - sessionStartTime;
        }
    }

    private float sessionStartTime;
    private bool running;
    private bool hasFlushed;
    private bool inSession;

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

    // ── NGO lifecycle ─────────────────────────────────────────────────────────

    private void OnEnable()
    {
        // Subscribes only if a NetworkManager exists when the component is enabled; otherwise
        // disconnects are not observed.
        if (NetworkManager.Singleton != null)
            NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;
    }

    private void OnDisable()
    {
        if (NetworkManager.Singleton != null)
            NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Call this when gameplay actually begins (first NetworkObject spawned).</summary>
    public void StartSession()
    {
        // realtimeSinceStartup is unscaled real time, so slow motion or a timeScale of zero does
        // not shrink the count.
        sessionStartTime = Time.realtimeSinceStartup;
        hasFlushed = false;
        running = true;
        inSession = true;
    }

    /// <summary>Call this when the player returns to menu or disconnects cleanly.</summary>
    public void EndSession()
    {
        inSession = false;
        FlushNow();
    }

    /// <summary>Flush session time to Firebase right now (also called on quit).</summary>
    public void FlushNow()
    {
        if (!running || hasFlushed) return;

        float sessionSeconds = Time.realtimeSinceStartup - sessionStartTime;
        // Both flags change before the send, so a second trigger, such as pause followed by quit,
        // sends nothing.
        running = false;
        hasFlushed = true;

        FirebasePlayerService.Instance?.FlushTimePlayed(sessionSeconds);
    }

    // ── Lifecycle triggers ────────────────────────────────────────────────────

    private void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            FlushNow();
        }
        else if (inSession)
        {
            // App resumed in a session – restart session timer
            hasFlushed = false;
            // Paused time was already flushed up to the pause, so only time after resume is
            // counted.
            sessionStartTime = Time.realtimeSinceStartup;
            running = true;
        }
    }

    private void OnApplicationQuit() => FlushNow();

    private void OnClientDisconnected(ulong clientId)
    {
        // The callback also fires for other clients when running as a server, so only the local
        // client's disconnect flushes.
        if (NetworkManager.Singleton != null && clientId == NetworkManager.Singleton.LocalClientId)
            FlushNow();
    }

    // ── Guardrail helpers ─────────────────────────────────────────────────────

    /// <summary>Returns true if this session has exceeded the given threshold in minutes.</summary>
    public bool HasExceededPlayTime(float thresholdMinutes)
        => SessionSeconds >= thresholdMinutes * 60f;

    /// <summary>Returns true if the local player's lifetime stats exceed the threshold.</summary>
    public bool LifetimeExceeds(float thresholdMinutes)
    {
        // Example: 90 minutes gives 5400 seconds. The total includes time already flushed this
        // run, because FlushTimePlayed adds to LocalRecord, but not the unflushed current session.
        long thresholdSeconds = (long)(thresholdMinutes * 60f);
        return (FirebasePlayerService.Instance?.LocalRecord?.totalTimePlayed ?? 0) >= thresholdSeconds;
    }
}
