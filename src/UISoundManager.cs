/*
 * Plays named UI and announcer clips through AudioPool and keeps two mute flags saved in
 * PlayerPrefs. Awake takes the singleton, destroying any duplicate, then loads the flags and
 * applies MuteAll to the global listener volume. MuteAll silences all audio through the listener
 * and also stops Play; MuteUIIngame only stops Play. Each setter saves both flags at once. The
 * Play shortcuts pass their clip at default volume, and PlayKillAnnouncer maps announcer messages
 * to clips.
 */
using UnityEngine;

public class UISoundManager : MonoBehaviour
{
    public static UISoundManager Instance { get; private set; }

    [Header("General")]
    public AudioClip buttonClick;
    public AudioClip panelOpen;
    public AudioClip panelClose;
    public AudioClip error;
    public AudioClip unstuck;

    [Header("Weapon")]
    public AudioClip weaponSwap;
    public AudioClip heal;
    public AudioClip reload;

    [Header("Chat")]
    public AudioClip chatOpen;
    public AudioClip chatClose;
    public AudioClip chatTabSwitch;
    public AudioClip chatSend;
    public AudioClip chatWhisper;
    public AudioClip chatIgnore;

    [Header("Scoreboard")]
    public AudioClip scoreboardToggle;

    [Header("Announcer")]
    public AudioClip killAnnouncer;
    public AudioClip doubleKill;
    public AudioClip multiKill;
    public AudioClip pentaKill;
    public AudioClip megaKill;

    [Range(0f, 1f)]
    public float defaultVolume = 0.7f;

    /// <summary>
    /// Each flag is stored as 1 for muted and 0 otherwise.
    /// </summary>
    private const string KEY_MUTE_ALL = "settings_muteAll";
    private const string KEY_MUTE_UI_INGAME = "settings_muteUIIngame";

    public bool MuteAll { get; private set; }
    public bool MuteUIIngame { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        LoadMuteSettings();
        // Applied after loading so a saved mute takes effect at startup, before any setter runs.
        ApplyMuteAll(MuteAll);
    }

    public void SetMuteAll(bool muted)
    {
        MuteAll = muted;
        ApplyMuteAll(muted);
        SaveMuteSettings();
    }

    public void SetMuteUIIngame(bool muted)
    {
        // AudioListener is left alone; this flag only blocks clips that go through Play.
        MuteUIIngame = muted;
        SaveMuteSettings();
    }

    public void Play(AudioClip clip, float volume = -1f)
    {
        if (clip == null) return;
        // Either flag blocks every Play call, so the in-game UI mute also silences announcer
        // clips.
        if (MuteAll || MuteUIIngame) return;

        // Play(clip) uses 0.7 by default, while Play(clip, 0) plays silently, because only
        // negative values fall back.
        float v = volume < 0f ? defaultVolume : volume;

        // Nothing plays when no AudioPool instance exists.
        AudioPool.Instance?.Play(
            clip,
            Vector3.zero,
            v,
            1f,
            true
        );
    }
    public void PlayButtonClick() => Play(buttonClick);
    public void PlayPanelOpen() => Play(panelOpen);
    public void PlayPanelClose() => Play(panelClose);
    public void PlayError() => Play(error);
    public void PlayWeaponSwap() => Play(weaponSwap);
    public void PlayHeal() => Play(heal);
    public void PlayReload() => Play(reload);
    public void PlayChatOpen() => Play(chatOpen);
    public void PlayChatClose() => Play(chatClose);
    public void PlayChatTabSwitch() => Play(chatTabSwitch);
    public void PlayChatSend() => Play(chatSend);
    public void PlayChatWhisper() => Play(chatWhisper);
    public void PlayChatIgnore() => Play(chatIgnore);
    public void PlayScoreboardToggle() => Play(scoreboardToggle);
    public void PlayUnstuck() => Play(unstuck);

    public void PlayKillAnnouncer(string message)
    {
        // Messages must match exactly, including case and the "!". If "Penta Kill!" has no
        // pentaKill clip, killAnnouncer plays instead, and so does any unknown message.
        AudioClip clip = message switch
        {
            "Double Kill!"  => doubleKill  ?? killAnnouncer,
            "Multi Kill!"   => multiKill   ?? killAnnouncer,
            "Penta Kill!"   => pentaKill   ?? killAnnouncer,
            "MEGA KILL!"    => megaKill    ?? killAnnouncer,
            _               => killAnnouncer
        };

        // Announcer clips ignore defaultVolume and always play at 1.
        Play(clip, 1f);
    }

    private static void ApplyMuteAll(bool muted)
    {
        // This sets the global listener, so it affects every sound in the scene, not just the UI.
        AudioListener.volume = muted ? 0f : 1f;
    }

    // ===== Persistence =====

    private void SaveMuteSettings()
    {
        PlayerPrefs.SetInt(KEY_MUTE_ALL, MuteAll ? 1 : 0);
        PlayerPrefs.SetInt(KEY_MUTE_UI_INGAME, MuteUIIngame ? 1 : 0);
        PlayerPrefs.Save();
    }

    private void LoadMuteSettings()
    {
        // Missing keys read as 0, so a first run starts unmuted.
        MuteAll = PlayerPrefs.GetInt(KEY_MUTE_ALL, 0) == 1;
        MuteUIIngame = PlayerPrefs.GetInt(KEY_MUTE_UI_INGAME, 0) == 1;
    }
}
