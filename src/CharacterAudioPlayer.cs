/*
 * Plays a character's voice clips through the shared AudioPool, at the position of the arcade
 * controller passed to Initialize. Each call picks a random clip from the matching CharacterConfig
 * array. It also runs a looping 3D wind sound on this GameObject's AudioSource. Initialize must
 * run before any other method, since it sets the config, the arcade reference and the wind source
 * they read. Remote variants and the non-owner attack path first check the distance to the local
 * player's character and pass forceOverride false.
 */
using UnityEngine;

/// Fully client-side — every client plays the attacker's jump/attack voice through the AudioPool.
public class CharacterAudioPlayer : MonoBehaviour
{
    /// <summary>
    /// These volumes are passed straight to AudioPool.Play. The jump value is shared by single and
    /// double jumps, local and remote.
    /// </summary>
    [Header("Voice Volume")]
    public float jumpVoiceVolume   = 0.4f;
    public float attackVoiceVolume = 0.5f;
    public float dashVoiceVolume   = 0.5f;
    public float hitVoiceVolume    = 1.0f;
    public float deathVoiceVolume  = 1.0f;
    public float fallVoiceVolume   = 0.8f;

    private CharacterConfig config;
    private PrototypeArcadeController arcade;
    private AudioSource windSource;

    /// <summary>
    /// Reuses an existing AudioSource on this object or adds one, then sets it up as a looping,
    /// fully 3D source that does not start by itself.
    /// </summary>
    public void Initialize(CharacterConfig cfg, PrototypeArcadeController arc)
    {
        config  = cfg;
        arcade  = arc;
        windSource = GetComponent<AudioSource>();
        if (windSource == null)
            windSource = gameObject.AddComponent<AudioSource>();
        windSource.loop           = true;
        windSource.spatialBlend   = 1f;  // 3D
        windSource.volume         = 0.5f;
        windSource.playOnAwake    = false;
    }

    private AudioClip RandomClip(AudioClip[] clips)
    {
        // Null or empty arrays yield null, including when config is null, because callers pass
        // config?.array.
        if (clips == null || clips.Length == 0) return null;
        return clips[Random.Range(0, clips.Length)];
    }

    public void PlayJumpVoice()
    {
        // arcade is dereferenced without a check, so it must have been set by Initialize.
        AudioPool.Instance?.Play(RandomClip(config?.jumpVoices), arcade.transform.position, jumpVoiceVolume, 1f, forceOverride: true);
    }

    public void PlayDoubleJumpVoice()
    {
        AudioPool.Instance?.Play(RandomClip(config?.doubleJumpVoices), arcade.transform.position, jumpVoiceVolume, 1f, forceOverride: true);
    }

    public void PlayDashVoice()
    {
        AudioPool.Instance?.Play(RandomClip(config?.dashVoices), arcade.transform.position, dashVoiceVolume, 1f, forceOverride: true);
    }

    public void PlayFallVoice()
    {
        AudioPool.Instance?.Play(RandomClip(config?.fallVoices), arcade.transform.position, fallVoiceVolume, 1f, forceOverride: true);
    }

    public void PlayHitVoice()
    {
        // Hit and death voices pass forceOverride false even for the local character.
        AudioPool.Instance?.Play(RandomClip(config?.hitVoices), arcade.transform.position, hitVoiceVolume, 1f, forceOverride: false);
    }

    public void PlayDeathVoice()
    {
        AudioPool.Instance?.Play(RandomClip(config?.deathVoices), arcade.transform.position, deathVoiceVolume, 1f, forceOverride: false);
    }

    public void PlayAttackVoice()
    {
        AudioClip clip = RandomClip(config?.attackVoices);
        if (clip == null) return;
        // The owning client plays its own attack voice with no distance check.
        if (arcade.npc != null && arcade.npc.IsOwner)
            AudioPool.Instance?.Play(clip, arcade.transform.position, attackVoiceVolume, 1f, forceOverride: true);
        else
        {
            // Attacker's voice — local only comparison uses character transform, not prefab transform
            NetworkPlayerController localNPC = NetworkPlayerController.GetLocalOwner();
            if (localNPC == null) return;
            PrototypeArcadeController localArcade = localNPC.GetComponentInChildren<PrototypeArcadeController>();
            // Falls back to the network player's own transform when no arcade controller is found
            // under it.
            Vector3 localPos = localArcade != null ? localArcade.transform.position : localNPC.transform.position;
            // Attack voices reach 25 units, while remote jump voices reach 20.
            if (Vector3.Distance(arcade.transform.position, localPos) > 25f)
                return;
            AudioPool.Instance?.Play(clip, arcade.transform.position, attackVoiceVolume, 1f, forceOverride: false);
        }
    }

    public void PlayJumpVoiceRemote()
    {
        NetworkPlayerController localNpc = NetworkPlayerController.GetLocalOwner();
        if (localNpc == null) return;
        PrototypeArcadeController localArcade = localNpc.GetComponentInChildren<PrototypeArcadeController>();
        Vector3 localPos = localArcade != null ? localArcade.transform.position : localNpc.transform.position;
        if (Vector3.Distance(arcade.transform.position, localPos) > 20f)
            return;
        AudioPool.Instance?.Play(RandomClip(config?.jumpVoices), arcade.transform.position, jumpVoiceVolume, 1f, forceOverride: false);
    }

    public void PlayDoubleJumpVoiceRemote()
    {
        NetworkPlayerController localNpc = NetworkPlayerController.GetLocalOwner();
        if (localNpc == null) return;
        PrototypeArcadeController localArcade = localNpc.GetComponentInChildren<PrototypeArcadeController>();
        Vector3 localPos = localArcade != null ? localArcade.transform.position : localNpc.transform.position;
        if (Vector3.Distance(arcade.transform.position, localPos) > 20f)
            return;
        AudioPool.Instance?.Play(RandomClip(config?.doubleJumpVoices), arcade.transform.position, jumpVoiceVolume, 1f, forceOverride: false);
    }

    // ==================== WIND LOOP ====================

    public void StartWindLoop()
    {
        if (config?.windLoopClip == null || windSource == null) return;
        // Repeated calls while the same clip is already playing leave it running and don't restart
        // it.
        if (windSource.isPlaying && windSource.clip == config.windLoopClip) return;
        windSource.clip = config.windLoopClip;
        // Starts at a random point in the clip rather than at its beginning.
        windSource.time = Random.Range(0f, config.windLoopClip.length);
        windSource.Play();
    }

    public void StopWindLoop()
    {
        if (windSource != null && windSource.isPlaying)
            windSource.Stop();
    }
}
