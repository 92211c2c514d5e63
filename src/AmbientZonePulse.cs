using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Ambient ORGANIC hint for zones and structures. Breathes emission brightness on assigned
/// Renderers, oscillates optional Unity Lights, and fades through a configurable color cycle.
/// Use this for terrain or outlines where you want a "living" ambient field hint that
/// feels connected to the world rather than decorative.
///
/// Setup:
///   1. Attach to your zone or structure root.
///   2. Background: drag all Renderers that should breathe into "Pulse Objects".
///   3. Optional standalone lanterns/torches: make them children of this object —
///      they get included automatically when "Pulse Objects" is left empty. If you prefer
///      that only lit objects pulse, select specific Renderers manually instead.
///   4. Optional extra lights: drop Unity Lights into "Scene Lights" to light nearby
///      terrain (e.g. a Point Light under a tall ring or a Spot light on a slope).
///   5. Color: pick two tones (e.g. cool blue + soft cyan for a cave). The pulse CROSSFADES
///      between them on a slow cycle so the ambient feeling shifts.
///   6. Set "Flicker" on to add torch/candle flicker on top.
///
/// Grouping: when two zones are nearby, keep each one's pulse frequency slightly off from
/// others (e.g. 0.3 vs 0.38 Hz) so they don't sync up — that creates a living, buzzing feeling.
/// </summary>
public class AmbientZonePulse : MonoBehaviour
{
    /// <summary>
    /// Left empty, Awake fills this with every child Renderer, inactive ones included.
    /// </summary>
    [Header("Objects")]
    [Tooltip("All Renderers that will pulse emission.")]
    public List<Renderer> pulseObjects = new List<Renderer>();

    [Header("Materials")]
    public Material materialOff;
    public Material materialOn;

    [Header("Pulse Settings")]
    [Tooltip("Minimum emission intensity — the quiet exhale.")]
    public float emissionMin = 0.1f;
    [Tooltip("Maximum emission intensity — the bright inhale.")]
    public float emissionMax = 1.8f;
    [Tooltip("Breathing cycles per second. 0.3 = very slow, 1.5 = agitated.")]
    public float breathFrequency = 0.35f;
    [Tooltip("Max random phase offset in seconds when groupSync is off.")]
    public float maxPhaseSpread = 3f;
    [Tooltip("If true, all objects breathe in perfect sync (one heartbeat). If false, each object has a random phase offset.")]
    public bool groupSync = false;

    [Header("Color Blend")]
    [Tooltip("First emission color tone (e.g. deep blue for a cave).")]
    public Color colorA = Color.white;
    [Tooltip("Second emission color tone (e.g. soft cyan). Blends with colorA over time.")]
    public Color colorB = new Color(0.3f, 0.8f, 1f, 1f);
    [Tooltip("How fast the color blends between A and B. 0 = no blend (stays colorA).")]
    public float colorBlendSpeed = 0.15f;

    [Header("Unity Lights (optional)")]
    [Tooltip("Assign Point/Spot lights to pulse their intensity in sync.")]
    public List<Light> sceneLights = new List<Light>();
    [Tooltip("Minimum light intensity.")]
    public float lightIntensityMin = 0.2f;
    [Tooltip("Maximum light intensity.")]
    public float lightIntensityMax = 1.5f;

    [Header("Flicker")]
    [Tooltip("Adds occasional random flicker on top of the smooth pulse. Good for torches/fire.")]
    public bool enableFlicker = false;
    [Tooltip("How strong the flicker is. 0.1 = subtle, 0.5 = dramatic.")]
    public float flickerStrength = 0.15f;
    [Tooltip("How fast the flicker changes.")]
    public float flickerSpeed = 12f;

    [Header("Activation Fade")]
    [Tooltip("Time in seconds to fade in when Activate() is called.")]
    public float fadeInDuration = 1.5f;
    [Tooltip("Time in seconds to fade out when Deactivate() is called.")]
    public float fadeOutDuration = 2f;

    [Header("Auto Start")]
    public bool autoActivateOnStart = false;

    // Internal
    private static readonly int EmissionColorID = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// One offset per pulse object, in seconds; the light loop reuses these by index.
    /// </summary>
    private float[] _phaseOffsets;
    private MaterialPropertyBlock _mpb;
    private bool _isRunning;
    /// <summary>
    /// Scales every emission and light value; 0 keeps the zone dark, 1 is the full pulse, and Flash
    /// can push it above 1.
    /// </summary>
    private float _masterIntensity;
    private float[] _baseLightIntensities;
    private Coroutine _fadeRoutine;
    private Coroutine _flashRoutine;

    // ─────────────────────────────────────────────
    // Lifecycle
    // ─────────────────────────────────────────────

    private void Awake()
    {
        // If no objects assigned, collect all child Renderers automatically
        if (pulseObjects.Count == 0)
        {
            // The true argument also gathers Renderers on inactive children.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                pulseObjects.Add(r);
        }

        _mpb = new MaterialPropertyBlock();
        int count = pulseObjects.Count;
        _phaseOffsets = new float[count];

        for (int i = 0; i < count; i++)
        {
            // Offsets are in seconds added to Time.time, so a 3 s spread at 0.35 Hz covers about
            // one full breath.
            _phaseOffsets[i] = groupSync ? 0f : Random.Range(0f, maxPhaseSpread);
            // Start with the off material applied until activation
            if (pulseObjects[i] != null)
                pulseObjects[i].sharedMaterial = materialOff;
        }

        // Cache base light intensities and set lights to 0 initially
        _baseLightIntensities = new float[sceneLights.Count];
        // Light intensities are stored here, but Update never reads them, so pulsing follows
        // lightIntensityMin and lightIntensityMax only.
        for (int i = 0; i < sceneLights.Count; i++)
        {
            if (sceneLights[i] != null)
            {
                _baseLightIntensities[i] = sceneLights[i].intensity;
                // Lights start dark so nothing glows before Activate.
                sceneLights[i].intensity = 0f;
            }
        }
    }

    private void Start()
    {
        if (autoActivateOnStart)
            Activate();
    }

    private void Update()
    {
        // Keeps updating after Deactivate until the fade-out brings the master intensity to zero.
        if (!_isRunning && _masterIntensity <= 0f) return;

        // ── Color blend value (slow cycle between A and B) ──
        float colorPhase = (Mathf.Sin(Time.time * colorBlendSpeed * Mathf.PI * 2f) + 1f) / 2f;
        Color displayColor = Color.Lerp(colorA, colorB, colorPhase);

        // ── Emission pulse per object ──
        for (int i = 0; i < pulseObjects.Count; i++)
        {
            if (pulseObjects[i] == null) continue;

            float phase = _phaseOffsets[i];
            // Same 0..1 mapping; at 0.35 Hz one inhale and exhale lasts about 2.9 seconds.
            float pulse = (Mathf.Sin((Time.time + phase) * breathFrequency * Mathf.PI * 2f) + 1f) / 2f;
            float intensity = Mathf.Lerp(emissionMin, emissionMax, pulse);

            if (enableFlicker)
            {
                // The index shifts the noise sample so each object flickers differently.
                float flicker = Mathf.PerlinNoise(Time.time * flickerSpeed + i * 0.3f, 0f);
                // Centres the noise on zero; with strength 0.15 the swing is about ±0.15 before
                // master scaling.
                intensity += (flicker - 0.5f) * flickerStrength * 2f;
            }

            intensity *= _masterIntensity;
            // Flicker can push intensity below zero, and negative emission is not wanted.
            intensity = Mathf.Max(0f, intensity);

            _mpb.SetColor(EmissionColorID, displayColor * intensity);
            pulseObjects[i].SetPropertyBlock(_mpb);
        }

        // ── Light pulse ──
        for (int i = 0; i < sceneLights.Count; i++)
        {
            if (sceneLights[i] == null) continue;

            // With more lights than pulse objects, the extra lights reuse the last object's
            // offset; with no pulse objects there is no offset to reuse.
            float phase = groupSync || _phaseOffsets.Length == 0 ? 0f : _phaseOffsets[Mathf.Min(i, _phaseOffsets.Length - 1)];
            float pulse = (Mathf.Sin((Time.time + phase) * breathFrequency * Mathf.PI * 2f) + 1f) / 2f;
            float target = Mathf.Lerp(lightIntensityMin, lightIntensityMax, pulse) * _masterIntensity;

            if (enableFlicker)
            {
                float flicker = Mathf.PerlinNoise(Time.time * flickerSpeed + i * 0.7f, 0.5f);
                // Light flicker is added after master scaling, so it still shows while fading in
                // or out, until the final clamp.
                target += (flicker - 0.5f) * flickerStrength * lightIntensityMax;
            }

            sceneLights[i].intensity = Mathf.Max(0f, target);
        }
    }

    // ─────────────────────────────────────────────
    // Public control
    // ─────────────────────────────────────────────

    /// <summary>Fades pulsing in over fadeInDuration seconds.</summary>
    public void Activate()
    {
        // A second Activate while running does nothing, and a fade already in progress is not
        // restarted.
        if (_isRunning) return;
        _isRunning = true;

        // Swap all renderers to the emissive material immediately — breathing is
        // controlled from here on via MaterialPropertyBlock (emission color × intensity).
        foreach (Renderer r in pulseObjects)
            if (r != null) r.sharedMaterial = materialOn;

        if (_fadeRoutine != null) StopCoroutine(_fadeRoutine);
        _fadeRoutine = StartCoroutine(FadeMaster(1f, fadeInDuration));
    }

    /// <summary>Fades pulsing out over fadeOutDuration seconds, then stops cleanly.</summary>
    public void Deactivate()
    {
        // Cleared at once so a later Activate can run again, even during the fade-out.
        _isRunning = false;

        if (_fadeRoutine != null) StopCoroutine(_fadeRoutine);
        // Stops any fade-in so the two coroutines never fight over the master intensity.
        _fadeRoutine = StartCoroutine(FadeOutAndReset());
    }

    /// <summary>Sets new colors and breath frequency at runtime without reactivating.</summary>
    public void SetMood(Color newColorA, Color newColorB, float newFrequency)
    {
        colorA = newColorA;
        colorB = newColorB;
        breathFrequency = newFrequency;
    }

    /// <summary>Momentary intensity burst — useful for proximity pulses or reveal events.</summary>
    public void Flash(float intensity = 3f, float duration = 0.15f)
    {
        // Not tracked in _fadeRoutine, so it can overlap a fade; when it ends it restores the
        // intensity it saw at its start, unless a fade-out completes first and stops it.
        _flashRoutine = StartCoroutine(FlashRoutine(intensity, duration));
    }

    // ─────────────────────────────────────────────
    // Coroutines
    // ─────────────────────────────────────────────

    private System.Collections.IEnumerator FadeMaster(float target, float duration)
    {
        float start = _masterIntensity;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // Elapsed can go past duration on the last frame; the assignment after the loop sets
            // the exact target.
            _masterIntensity = Mathf.Lerp(start, target, elapsed / duration);
            yield return null;
        }
        _masterIntensity = target;
    }

    private System.Collections.IEnumerator FadeOutAndReset()
    {
        // Materials and lights are reset only once the fade has fully reached zero. The fade runs
        // inside this routine, so stopping it (Activate) also stops the fade.
        yield return FadeMaster(0f, fadeOutDuration);
        // A flash still running would restore its starting intensity after the reset.
        if (_flashRoutine != null) StopCoroutine(_flashRoutine);

        foreach (Renderer r in pulseObjects)
        {
            if (r == null) continue;
            r.sharedMaterial = materialOff;
            // Passing null clears the emission override set through the property block.
            r.SetPropertyBlock(null);
        }

        foreach (Light l in sceneLights)
        {
            if (l != null) l.intensity = 0f;
        }
    }

    private System.Collections.IEnumerator FlashRoutine(float peakIntensity, float duration)
    {
        // Rise and fall each take half the duration; the default 0.15 s gives 0.075 s up and 0.075
        // s down.
        float half = duration / 2f;
        float elapsed = 0f;
        float baseIntensity = _masterIntensity;

        while (elapsed < half)
        {
            elapsed += Time.deltaTime;
            _masterIntensity = Mathf.Lerp(baseIntensity, peakIntensity, elapsed / half);
            yield return null;
        }

        elapsed = 0f;
        while (elapsed < half)
        {
            elapsed += Time.deltaTime;
            _masterIntensity = Mathf.Lerp(peakIntensity, baseIntensity, elapsed / half);
            yield return null;
        }

        // Puts back the starting value even if the last lerp step did not land on it exactly.
        _masterIntensity = baseIntensity;
    }
}
