/*
 * Watches one Firestore document and shows each newly timestamped, active announcement once,
 * either in the local HUD or in the action log. Awake keeps a single instance alive across scenes.
 * Start waits for the player service to be ready and then registers a snapshot listener. The
 * listener filters each snapshot against lastProcessed and queues the message to the dispatcher.
 * OnDestroy stops the listener.
 */
using UnityEngine;
using Firebase.Firestore;
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Subscribes to Firestore admin/announcement via a snapshot listener.
/// When a new active announcement appears, triggers ShowAnnouncementAdmin()
/// on the local HUD.
/// Lives on a DontDestroyOnLoad object so it works in main menu and game.
/// </summary>
public class AdminAnnouncementListener : MonoBehaviour
{
    public static AdminAnnouncementListener Instance { get; private set; }

    [SerializeField] private float displayDuration = 8f;

    private FirebaseFirestore db;
    private ListenerRegistration listenerReg;
    /// <summary>
    /// Only the listener callback writes this. A snapshot is shown only when its timestamp compares
    /// greater than this value, so a repeated snapshot of an unchanged document shows nothing
    /// again.
    /// </summary>
    private Timestamp lastProcessed;

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void Start()
    {
        StartCoroutine(WaitAndSubscribe());
    }

    private IEnumerator WaitAndSubscribe()
    {
        // Firestore is not touched until the player service reports IsReady, so db stays null
        // until then.
        yield return new WaitUntil(() =>
            FirebasePlayerService.Instance != null &&
            FirebasePlayerService.Instance.IsReady);

        db = FirebaseFirestore.DefaultInstance;
        Subscribe();
    }

    private void Subscribe()
    {
        DocumentReference docRef = db.Collection("admin").Document("announcement");

        listenerReg = docRef.Listen(snap =>
        {
            try
            {
                // Incomplete documents are skipped here, so GetValue below never asks for a
                // missing field.
                if (!snap.Exists) return;
                if (!snap.ContainsField("timestamp")) return;
                if (!snap.ContainsField("active")) return;
                if (!snap.ContainsField("message")) return;

                Timestamp ts = snap.GetValue<Timestamp>("timestamp");
                if (ts.CompareTo(lastProcessed) <= 0) return;

                bool active = snap.GetValue<bool>("active");
                if (!active) return;

                string message = snap.GetValue<string>("message");
                // This is set only after the active check, so an inactive snapshot does not
                // advance it. If the same timestamp later arrives with active true, it is still
                // shown.
                lastProcessed = ts;

                // ShowAnnouncement looks up scene objects, so it is queued to the dispatcher
                // instead of running inside the listener callback.
                MainThreadDispatcher.Enqueue(() => ShowAnnouncement(message));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("[Announcement] Listener error: " + e.Message);
            }
        });
    }

    private void ShowAnnouncement(string message)
    {
        // The HUD takes priority. Without one, the message becomes a red system line in the action
        // log, and with neither present it is dropped.
        var hud = UnityEngine.Object.FindFirstObjectByType<LocalHudController>();
        if (hud != null)
        {
            hud.ShowAnnouncementAdmin(message);
            return;
        }

        ActionLogManager.Instance?.AddLocalEntry(
            "<color=#FF4444>[SYSTEM] " + message + "</color>");
    }

    private void OnDestroy()
    {
        listenerReg?.Stop();
    }
}
