using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Swing trail on a weapon model: while active it samples the blade's base and tip each LateUpdate
/// into a ribbon drawn by a LineRenderer (points run base, tip, base, tip... oldest first). End stops
/// sampling and lets the ribbon fade by dropping its oldest samples over fadeTime; it needs no other
/// component of the character.
/// </summary>
[RequireComponent(typeof(LineRenderer))]
public class SimpleTrail : MonoBehaviour
{
    public Transform basePoint;
    public Transform tipPoint;
    public int maxSamples = 12;
    public float fadeTime = 0.2f;

    public bool active { get; private set; }
    public bool dying { get; private set; }

    private LineRenderer line;
    private readonly List<Vector3> samples = new List<Vector3>();
    private float fadeTimer;
    private int fadeStartCount;

    private void Awake()
    {
        line = GetComponent<LineRenderer>();
        Clear();
    }

    // Only sets state; sampling starts with the next LateUpdate of an active object.
    public void Begin()
    {
        active = true;
        dying = false;
    }

    public void End()
    {
        if (!active) return;
        dying = true;
        fadeTimer = 0f;
        fadeStartCount = samples.Count / 2;
    }

    public void Clear()
    {
        samples.Clear();
        if (line != null) line.positionCount = 0;
    }

    private void LateUpdate()
    {
        if (!active) return;

        if (dying)
        {
            fadeTimer += Time.deltaTime;
            int keep = fadeTime > 0f ? Mathf.CeilToInt(fadeStartCount * (1f - fadeTimer / fadeTime)) : 0;
            while (samples.Count / 2 > Mathf.Max(keep, 0))
                samples.RemoveRange(0, 2);
            if (samples.Count == 0)
            {
                active = false;
                dying = false;
            }
        }
        else if (basePoint != null && tipPoint != null)
        {
            samples.Add(basePoint.position);
            samples.Add(tipPoint.position);
            while (samples.Count / 2 > maxSamples)
                samples.RemoveRange(0, 2);
        }

        if (line == null) return;
        line.positionCount = samples.Count;
        for (int i = 0; i < samples.Count; i++)
            line.SetPosition(i, samples[i]);
    }
}
