using UnityEngine;
using System.Threading.Tasks;

/// <summary>
/// Builds dedicated server settings from command-line args or inspector defaults
/// and creates the server lobby once multiplayer services are ready.
/// </summary>
public class DedicatedServerStartup : MonoBehaviour
{
    [Header("Default Server Settings")]
    [SerializeField] private string  defaultRoomName  = "Official Server";
    [SerializeField] private int     defaultMaxPlayers = 20;
    [SerializeField] private int     defaultStartingHP = 100;
    [SerializeField] private float   defaultGravity    = -30f;
    [SerializeField] private float   defaultSpeedMulti = 1f;
    [SerializeField] private float   defaultJumpMulti  = 1f;

    void Awake()
    {
        if (!Application.isBatchMode) enabled = false;
    }

    void Start()
    {
        StartCoroutine(WaitAndStartServer());
    }

    private System.Collections.IEnumerator WaitAndStartServer()
    {
        // Wait until MultiplayerManager has authenticated with Unity Gaming Services
        yield return new WaitUntil(() =>
            MultiplayerManager.Instance != null &&
            MultiplayerManager.Instance.ServicesInitialized);

        // The returned Task is not awaited, so this coroutine ends while the lobby is still being
        // created.
        StartServerAsync();
    }

    private async Task StartServerAsync()
    {
        GameLaunchSettings settings = BuildSettingsFromArgs();
        // An exception from lobby creation is logged, which is all a dedicated server shows.
        try {
            // CreateLobbyAsServerAsync handles scene loading then lobby creation —
            // works correctly for server-only builds without a host client
            await MultiplayerManager.Instance.CreateLobbyAsServerAsync(settings);
        }
        catch (System.Exception e) { Debug.LogException(e); }
    }

    /// <summary>
    /// Reads command-line args (falls back to inspector defaults if not provided):
    ///   -roomName "Server Name"
    ///   -maxPlayers 16
    ///   -startingHP 100
    ///   -gravity -30
    ///   -speedMulti 1.0
    ///   -jumpMulti 1.0
    ///   -map 0
    ///   -password "Pass"
    /// </summary>
    GameLaunchSettings BuildSettingsFromArgs()
    {
        string[] args = System.Environment.GetCommandLineArgs();

        GameLaunchSettings s = new GameLaunchSettings
        {
            RoomName   = defaultRoomName,
            MaxPlayers = defaultMaxPlayers,
            StartingHP = defaultStartingHP,
            Gravity    = defaultGravity,
            SpeedMulti = defaultSpeedMulti,
            JumpMulti  = defaultJumpMulti,
            IsOfficial = true,   // Official server flag
            Password   = "",     // Official server is PUBLIC — always no password
        };

        for (int i = 0; i < args.Length; i++)
        {
            // Flag names are matched case-insensitively; values keep their case.
            switch (args[i].ToLower())
            {
                case "-roomname":
                    if (i + 1 < args.Length) s.RoomName = args[++i];
                    break;
                case "-maxplayers":
                    // The index advances past the value even when parsing fails, so a bad value is
                    // never read as a flag.
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int mp))
                        s.MaxPlayers = Mathf.Clamp(mp, 2, 50);
                    break;
                case "-startinghp":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int shp))
                        s.StartingHP = Mathf.Clamp(shp, 1, 99999);
                    break;
                case "-gravity":
                    // Floats are parsed with a decimal point, whatever the machine locale.
                    if (i + 1 < args.Length && float.TryParse(args[++i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float grav))
                        s.Gravity = grav;
                    break;
                case "-speedmulti":
                    if (i + 1 < args.Length && float.TryParse(args[++i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float sm))
                        s.SpeedMulti = sm;
                    break;
                case "-jumpmulti":
                    if (i + 1 < args.Length && float.TryParse(args[++i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float jm))
                        s.JumpMulti = jm;
                    break;
                case "-password":
                    if (i + 1 < args.Length) s.Password = args[++i];
                    break;
                case "-map":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int mi))
                        s.MapIndex = Mathf.Max(0, mi);
                    break;
            }
        }

        return s;
    }
}
