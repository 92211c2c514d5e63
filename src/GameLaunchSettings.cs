/// <summary>
/// The rules and room a session starts with: filled by SoloPlayUI's sliders or by
/// DedicatedServerStartup's command-line flags, and handed to MultiplayerManager.
/// </summary>
[System.Serializable]
public class GameLaunchSettings
{
    public string RoomName = "Official Server";
    public int    MaxPlayers = 20;
    public int    StartingHP = 100;
    public float  Gravity = -30f;
    public float  SpeedMulti = 1f;
    public float  JumpMulti = 1f;
    public bool   IsOfficial;
    public string Password = "";
    public int    MapIndex;

    /// <summary>
    /// A fresh copy each time, so a caller may change it without touching the next one's.
    /// </summary>
    public static GameLaunchSettings Default => new GameLaunchSettings();
}
