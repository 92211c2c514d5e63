/*
 * Plays one-shot clips at world positions by reusing AudioSource child objects held in a queue.
 * Awake fills the queue with poolSize inactive 3D sources and publishes this component through the
 * static Instance. Play takes a source from the queue, or creates an extra one when the queue is
 * empty, then configures and starts it. A coroutine stops and deactivates the source once the
 * clip's playback time has passed, then queues it again, so the pool grows to match peak demand.
 */
using UnityEngine;
using System.Collections.Generic;

public class AudioPool : MonoBehaviour
{
    public static AudioPool Instance;
    [SerializeField] private int poolSize = 10;

    private Queue<AudioSource> pool = new Queue<AudioSource>();

    private void Awake()
    {
        // A later instance's Awake replaces this reference.
        Instance = this;

        for (int i = 0; i < poolSize; i++)
        {
            GameObject go = new GameObject("PooledAudioSource");
            go.transform.SetParent(transform);
            AudioSource src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f; // 3D sound
            src.rolloffMode = AudioRolloffMode.Linear;
            src.maxDistance = 50f;
            go.SetActive(false);
            pool.Enqueue(src);
        }
    }

    public void Play(AudioClip clip, Vector3 position, float volume = 1f, float pitch = 1f, bool is2D = false, bool forceOverride = false)
    {
        if (clip == null) return;

        // An extra source comes back to the queue when its clip ends, so it stays in the pool from
        // then on.
        AudioSource src = pool.Count > 0 ? pool.Dequeue() : CreateNewSource();
        src.gameObject.SetActive(true);
        src.transform.position = position;
        src.spatialBlend = is2D ? 0f : 1f;
        src.pitch = pitch;
        // A forced sound takes the top priority, so it is kept over the other pooled sounds when voices run out.
        src.priority = forceOverride ? 0 : 128;
        src.volume = volume;
        src.clip = clip;
        src.Play();

        // Playback time shrinks as pitch rises: a 2 s clip at pitch 2 returns after 1 s. Abs keeps
        // the delay positive for negative pitch.
        StartCoroutine(ReturnToPool(src, clip.length / Mathf.Abs(pitch)));
    }

    private AudioSource CreateNewSource()
    {
        GameObject go = new GameObject("PooledAudioSource_Extra");
        go.transform.SetParent(transform);
        AudioSource src = go.AddComponent<AudioSource>();
        src.rolloffMode = AudioRolloffMode.Linear;
        src.maxDistance = 50f;
        src.spatialBlend = 1f; // 3D sound
        return src;
    }

    private System.Collections.IEnumerator ReturnToPool(AudioSource src, float delay)
    {
        yield return new WaitForSeconds(delay);
        src.Stop();
        src.gameObject.SetActive(false);
        pool.Enqueue(src);
    }
}
