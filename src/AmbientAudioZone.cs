/*
 * Plays a looping, non-spatial clip whose volume follows the local player's distance from this
 * object. Awake adds and sets up its own silent AudioSource. Start looks for the arcade controller
 * under the player that this client owns and starts playback. Update keeps retrying that search
 * until it succeeds, then eases the volume toward a target based on distance each frame.
 */
using UnityEngine;

/// <summary>
/// Ambient loop that fades based on player distance, audio only.
/// Change maxVolume on this component to adjust.
/// </summary>
public class AmbientAudioZone : MonoBehaviour
{
    [Header("Audio")]
    public AudioClip ambientClip;
    [Range(0f, 1f)]
    public float maxVolume = 0.4f;
    public float fadeSpeed = 2f;

    [Header("Zone Shape")]
    public float innerRadius = 5f;
    public float outerRadius = 15f;

    [Header("Settings")]
    public bool playOnStart = true;
    public float pitch = 1f;

    AudioSource _source;
    Transform _player;
    float _targetVolume;

    void Awake()
    {
        _source = gameObject.AddComponent<AudioSource>();
        _source.clip = ambientClip;
        _source.loop = true;
        _source.spatialBlend = 0f;
        _source.volume = 0f;
        _source.pitch = pitch;
        _source.playOnAwake = false;
    }

    void Start()
    {
        FindLocalPlayer();
    
        if (playOnStart && ambientClip != null)
            _source.Play();
    }

    void FindLocalPlayer()
    {
        var players = FindObjectsByType<NetworkPlayerController>(FindObjectsSortMode.None);

        foreach (var p in players)
        {
            if (p.IsOwner || p.IsLocalPlayer)
            {
                var arcade = p.GetComponentInChildren<PrototypeArcadeController>();
                if (arcade != null)
                {
                    _player = arcade.transform;
                    break;
                }
            }
        }
    }


    void Update()
    {
        if (_player == null)
        {
            FindLocalPlayer();
            return;
        }

        float dist = Vector3.Distance(transform.position, _player.position);

        if (dist <= innerRadius)
            _targetVolume = maxVolume;
        else if (dist >= outerRadius)
            _targetVolume = 0f;
        else
            _targetVolume = Mathf.Lerp(0f, maxVolume, 1f - ((dist - innerRadius) / (outerRadius - innerRadius)));

        // Mathf.Lerp with fadeSpeed * deltaTime eases exponentially rather than over a fixed time:
        // at 2 and 60 fps each frame closes about 3.3% of the remaining gap.
        _source.volume = Mathf.Lerp(_source.volume, _targetVolume, fadeSpeed * Time.deltaTime);
    }
}
