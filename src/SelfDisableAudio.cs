/*
 * Plays a given clip on the AudioSource already attached to this object.
 */
using UnityEngine;

public class SelfDisableAudio : MonoBehaviour
{
    public void Play(AudioClip clip)
    {
        var source = GetComponent<AudioSource>();
        source.clip = clip;
        source.Play();
    }
}
