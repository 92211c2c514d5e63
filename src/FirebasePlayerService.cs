/*
 * Signs the local player in to Firebase and keeps their Firestore player document in step with
 * play. Start runs a chain of coroutines: a dependency check, anonymous sign-in, loading or
 * creating the document under players/{uid}, refreshing the ban and admin flags, and then
 * FinishInit, which sets IsReady and raises both events. A step that fails ends the chain early
 * and leaves IsReady false. Every stats and save method returns without writing until IsReady is
 * true. Stats writes update LocalRecord at once and send Firestore increments in the background,
 * and the admin methods are gated on the cached isAdmin flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Firebase;
using Firebase.Auth;
using Firebase.Firestore;
using Unity.Netcode;
using Unity.Services.Authentication;
using UnityEngine;

/// <summary>
/// Singleton MonoBehaviour that manages the local player's Firebase identity and stats.
/// Attach to a persistent GameObject in the scene.
/// </summary>
public class FirebasePlayerService : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first instance; later duplicates destroy themselves, so this keeps
    /// pointing at the original across scene loads.
    /// </summary>
    public static FirebasePlayerService Instance { get; private set; }

    // ── Firebase state ────────────────────────────────────────────────────────
    private FirebaseFirestore db;
    /// <summary>
    /// db and auth are assigned only in InitSequence, after the dependency check reports Available.
    /// </summary>
    private FirebaseAuth auth;
    /// <summary>
    /// Assigned only after a successful sign-in; its UserId is the document id used for every read
    /// and write of the local player.
    /// </summary>
    private FirebaseUser currentUser;

    /// <summary>
    /// Document ids in this collection are Firebase user ids, so each signed-in user maps to
    /// exactly one player document.
    /// </summary>
    private const string PLAYERS_COLLECTION = "players";
    private const string ADMIN_COLLECTION = "admin";
    private const string BAN_DOCUMENT = "banned_players";

    /// <summary>
    /// Becomes true only in FinishInit, so it stays false after any failed init step and for a
    /// banned player.
    /// </summary>
    public bool IsReady { get; private set; }
    public PlayerRecord LocalRecord { get; private set; }

    /// <summary>
    /// OnReady fires before OnRecordLoaded, and both fire only from FinishInit; a subscriber added
    /// after init has finished misses them and must check IsReady.
    /// </summary>
    public event Action OnReady;
    public event Action<PlayerRecord> OnRecordLoaded;

    // ── Initialisation ────────────────────────────────────────────────────────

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

    private void Start()
    {
        StartCoroutine(InitSequence());
    }

    private IEnumerator InitSequence()
    {
        // 1. Wait for Firebase to be ready
        var depTask = FirebaseApp.CheckAndFixDependenciesAsync();
        // The SDK returns a Task, and polling IsCompleted once per frame lets the coroutine wait
        // without blocking the main thread; every WaitUntil below follows the same pattern.
        yield return new WaitUntil(() => depTask.IsCompleted);

        // Any status other than Available ends init here, so db and auth stay unassigned and
        // IsReady never becomes true.
        if (depTask.Result != DependencyStatus.Available)
        {
            yield break;
        }

        db = FirebaseFirestore.DefaultInstance;
        auth = FirebaseAuth.DefaultInstance;

        // 2. Sign in (currently Firebase anonymous)
        yield return StartCoroutine(AuthenticateWithGooglePlay());
    }

    /// <summary>
    /// Signs in through the Firebase anonymous path.
    /// </summary>
    private IEnumerator AuthenticateWithGooglePlay()
    {
        // Only delegates to the anonymous sign-in; the rest of init continues from inside
        // SignInAnonymously.
        yield return StartCoroutine(SignInAnonymously());
    }

    private IEnumerator SignInAnonymously()
    {
        var authTask = auth.SignInAnonymouslyAsync();
        yield return new WaitUntil(() => authTask.IsCompleted);

        // A failed sign-in leaves currentUser null, and every stats method checks for that before
        // writing.
        if (authTask.IsFaulted)
        {
            Debug.LogException(authTask.Exception);
            yield break;
        }

        currentUser = authTask.Result.User;

        // 3. Load or create the player record in Firestore
        yield return StartCoroutine(LoadOrCreateRecord());
    }

    private IEnumerator LoadOrCreateRecord()
    {
        string uid = currentUser.UserId;
        var docRef = db.Collection(PLAYERS_COLLECTION).Document(uid);

        var getTask = docRef.GetSnapshotAsync();
        yield return new WaitUntil(() => getTask.IsCompleted);

        // A failed read ends init with LocalRecord null and IsReady false.
        if (getTask.IsFaulted)
        {
            yield break;
        }

        var snapshot = getTask.Result;

        if (snapshot.Exists)
        {
            // ConvertTo fills PlayerRecord by matching its FirestoreProperty names to the
            // document's field names.
            LocalRecord = snapshot.ConvertTo<PlayerRecord>();
        }
        else
        {
            // First-time player – create record
            LocalRecord = new PlayerRecord
            {
                googlePlayId = GetGooglePlayId(),
                unityPlayerId = GetUnityPlayerId(),
                displayName = GetDisplayName(),
                totalKills = 0,
                totalTimePlayed = 0,
                lastSeen = Timestamp.GetCurrentTimestamp(),
                isBanned = false,
                isAdmin = false
            };

            var setTask = docRef.SetAsync(LocalRecord);
            yield return new WaitUntil(() => setTask.IsCompleted);

            // A failed create is only logged; LocalRecord keeps the new in-memory values and init
            // carries on to the ban check.
            if (setTask.IsFaulted)
            {
                Debug.LogException(setTask.Exception);
            }
        }

        // Check ban status
        yield return StartCoroutine(CheckBanStatus());
    }

    private IEnumerator CheckBanStatus()
    {
        // With no record there are no flags to check, so init finishes with LocalRecord null,
        // which IsAdmin treats as not an admin.
        if (LocalRecord == null)
        {
            FinishInit();
            yield break;
        }

        // Reads the document again so isBanned and isAdmin reflect what the server holds,
        // including changes made by admins. Only those two flags are copied, so local stats stay
        // as loaded, and on a failed read the cached flags are kept.
        string uid = currentUser.UserId;
        var docRef = db.Collection(PLAYERS_COLLECTION).Document(uid);

        var getTask = docRef.GetSnapshotAsync();
        yield return new WaitUntil(() => getTask.IsCompleted);

        if (!getTask.IsFaulted && getTask.Result.Exists)
        {
            var record = getTask.Result.ConvertTo<PlayerRecord>();
            LocalRecord.isBanned = record.isBanned;
            LocalRecord.isAdmin = record.isAdmin;
        }

        // For a banned player FinishInit never runs, so IsReady stays false and every kill, time
        // and save call is ignored for the rest of the run.
        if (LocalRecord.isBanned)
        {
            BanManager.Instance?.ShowBanScreen("");
            yield break;
        }

        FinishInit();
    }

    private void FinishInit()
    {
        // IsReady is set before the events fire so that handlers can call the public API straight
        // away.
        IsReady = true;
        OnReady?.Invoke();
        OnRecordLoaded?.Invoke(LocalRecord);
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Increment kills for the local player in Firestore.</summary>
    public void IncrementKill()
    {
        if (!IsReady || currentUser == null) return;

        // The local copy is bumped at once so readers of LocalRecord need not wait, while
        // Firestore receives FieldValue.Increment, which adds on the server instead of overwriting
        // the stored total with this client's value.
        if (LocalRecord != null)
            LocalRecord.totalKills++;

        var docRef = db.Collection(PLAYERS_COLLECTION).Document(currentUser.UserId);
        var updates = new Dictionary<string, object>
        {
            { "totalKills", FieldValue.Increment(1) },
            { "lastSeen", Timestamp.GetCurrentTimestamp() }
        };

        // Fire and forget: the caller is never told the outcome, and only a failure is logged.
        docRef.UpdateAsync(updates).ContinueWith(t =>
        {
            if (t.IsFaulted)
            {
                Debug.LogException(t.Exception);
            }
        });
    }

    /// <summary>Add session time (in seconds) to the local player's record.</summary>
    public void FlushTimePlayed(float sessionSeconds)
    {
        if (!IsReady || currentUser == null) return;

        // Negative input is clamped to zero and the cast truncates, so 125.9 seconds is stored as
        // 125.
        long seconds = (long)Mathf.Max(0f, sessionSeconds);

        if (LocalRecord != null)
            LocalRecord.totalTimePlayed += seconds;

        var docRef = db.Collection(PLAYERS_COLLECTION).Document(currentUser.UserId);
        var updates = new Dictionary<string, object>
        {
            { "totalTimePlayed", FieldValue.Increment(seconds) },
            { "lastSeen", Timestamp.GetCurrentTimestamp() }
        };

        docRef.UpdateAsync(updates).ContinueWith(t =>
        {
            if (t.IsFaulted)
            {
                Debug.LogException(t.Exception);
            }
        });
    }

    /// <summary>Merge the full local record into Firestore, except the ban and admin flags, which
    /// admins and the operator set and of which the local copy may be stale.</summary>
    public void SaveFullRecord()
    {
        if (!IsReady || currentUser == null || LocalRecord == null) return;

        LocalRecord.lastSeen = Timestamp.GetCurrentTimestamp();

        // Only the listed fields are written; a property added to PlayerRecord is saved here only
        // after its name is added to this list.
        db.Collection(PLAYERS_COLLECTION)
          .Document(currentUser.UserId)
          .SetAsync(LocalRecord, SetOptions.MergeFields("googlePlayId", "unityPlayerId", "displayName", "totalKills", "totalTimePlayed", "lastSeen"))
          .ContinueWith(t =>
          {
              if (t.IsFaulted)
              {
                  Debug.LogException(t.Exception);
              }
          });
    }

    // ── Admin helpers ─────────────────────────────────────────────────────────

    /// <summary>Returns true if current user has admin privileges.</summary>
    public bool IsAdmin() => LocalRecord?.isAdmin == true;

    /// <summary>Ban a player by their Firebase UID.</summary>
    public void BanPlayer(string targetUid, Action<bool> onComplete = null)
    {
        // Checks the cached flag from CheckBanStatus; a non-admin gets false synchronously and no
        // write is sent.
        if (!IsAdmin()) { onComplete?.Invoke(false); return; }

        var docRef = db.Collection(PLAYERS_COLLECTION).Document(targetUid);
        var updates = new Dictionary<string, object> { { "isBanned", true } };

        // The callback runs when the update completes and receives true unless it faulted;
        // updating a uid with no document counts as a fault.
        docRef.UpdateAsync(updates)
            .ContinueWith(t => onComplete?.Invoke(!t.IsFaulted));
    }

    /// <summary>Unban a player by their Firebase UID.</summary>
    public void UnbanPlayer(string targetUid, Action<bool> onComplete = null)
    {
        if (!IsAdmin()) { onComplete?.Invoke(false); return; }

        var docRef = db.Collection(PLAYERS_COLLECTION).Document(targetUid);
        var updates = new Dictionary<string, object> { { "isBanned", false } };

        docRef.UpdateAsync(updates)
            .ContinueWith(t => onComplete?.Invoke(!t.IsFaulted));
    }

    /// <summary>Find a player's Firebase UID by their display name.</summary>
    public void LookupUidByDisplayName(string displayName, Action<string> onResult)
    {
        // Limit(1) returns at most one match, so when several players share a name, only one id
        // comes back; null means a failed query or no match.
        db.Collection(PLAYERS_COLLECTION)
          .WhereEqualTo("displayName", displayName)
          .Limit(1)
          .GetSnapshotAsync()
          .ContinueWith(t =>
          {
              // IsFaulted is tested first, so Result is never read from a failed task.
              if (t.IsFaulted || t.Result.Count == 0)
              {
                  onResult?.Invoke(null);
                  return;
              }
              onResult?.Invoke(t.Result[0].Id);
          });
    }

    /// <summary>Post a server announcement visible to all players.</summary>
    public void PostAnnouncement(string message, Action<bool> onComplete = null)
    {
        if (!IsAdmin()) { onComplete?.Invoke(false); return; }

        // There is a single fixed document, and SetAsync without merge options replaces the whole
        // previous announcement on every post.
        var docRef = db.Collection(ADMIN_COLLECTION).Document("announcement");
        var data = new Dictionary<string, object>
        {
            { "message", message },
            { "timestamp", Timestamp.GetCurrentTimestamp() },
            { "active", true }
        };

        docRef.SetAsync(data)
              .ContinueWith(t => onComplete?.Invoke(!t.IsFaulted));
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private string GetGooglePlayId()
    {
        return "";
    }

    private string GetDisplayName()
    {
        return SaveManager.Instance != null ? SaveManager.Instance.Data.playerName : "Player";
    }

    private string GetUnityPlayerId()
    {
        // Any exception from the authentication service gives an empty id, so creating the record
        // still succeeds.
        try
        {
            return AuthenticationService.Instance?.PlayerId ?? "";
        }
        catch
        {
            return "";
        }
    }

    // ── App lifecycle ─────────────────────────────────────────────────────────

    private void OnApplicationPause(bool paused)
    {
        // SessionTimer also flushes on pause, and its hasFlushed guard turns the second call into
        // a no-op, so time is never counted twice.
        if (paused) SessionTimer.Instance?.FlushNow();
    }

    private void OnApplicationQuit()
    {
        SessionTimer.Instance?.FlushNow();
    }
}
