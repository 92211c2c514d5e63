/*
 * Mirrors one player document for Firestore conversion. Its defaults serve as the starting values
 * for a new player, and it adds a read-only play-time string.
 */
using Firebase.Firestore;

/// <summary>
/// Represents a player document stored in Firestore under /players/{uid}.
/// All fields use [FirestoreProperty] for automatic serialisation.
/// </summary>
[FirestoreData]
public class PlayerRecord
{
    [FirestoreProperty] public string googlePlayId { get; set; } = "";
    [FirestoreProperty] public string unityPlayerId { get; set; } = "";
    [FirestoreProperty] public string displayName { get; set; } = "Player";
    [FirestoreProperty] public long totalKills { get; set; } = 0;
    [FirestoreProperty] public long totalTimePlayed { get; set; } = 0;
    [FirestoreProperty] public Timestamp lastSeen { get; set; }
    [FirestoreProperty] public bool isBanned { get; set; } = false;
    [FirestoreProperty] public bool isAdmin { get; set; } = false;

    /// <summary>
    /// Formats totalTimePlayed (seconds) into H:MM:SS string.
    /// </summary>
    public string FormattedTimePlayed
    {
        get
        {
            // Integer division splits the seconds: 3725 gives 1 hour, 125 % 60... rather 125 / 60
            // = 2 minutes and 5 seconds, shown as 1:02:05; hours are not padded, so 360000 seconds
            // shows as 100:00:00.
            long hours = totalTimePlayed / 3600;
            long minutes = (totalTimePlayed % 3600) / 60;
            long seconds = totalTimePlayed % 60;
            return $"{hours}:{minutes:D2}:{seconds:D2}";
        }
    }
}
