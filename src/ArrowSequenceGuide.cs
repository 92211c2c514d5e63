using System.Collections.Generic;
using System.Collections;
using UnityEngine;

/// <summary>
/// Arrow sequence compass for directed hints (ghost timers, puzzle directions, NPC directions).
/// Lights up a ripple sequence of arrow-shaped Renderers pointing toward a target.
/// 
/// Setup:
///   1. Attach this script to a parent GameObject in your world (e.g. your compass/ghost puzzle parent).
///   2. Assign arrow Renderers in order — arrow 1 points toward arrow 2, arrow 2 toward arrow 3, etc.
///   3. The LAST arrow in the list is your target (e.g. the ghost's flee direction).
///   4. Call Activate() to start the ripple sequence.
///   5. Call Deactivate() to turn all arrows off.
///
/// What to model: flat diamond or chevron shapes, one per arrow, positioned along the path
/// you want to communicate. Keep them subtle — they sit in ambient light, not spotlighted.
/// </summary>
public class ArrowSequenceGuide : MonoBehaviour
{
    [Header("Arrows")]
    [Tooltip("Assign arrow Renderers in order — first arrow points toward second, etc.")]
    public List<Renderer> arrows = new List<Renderer>();

    [Header("Materials")]
    [Tooltip("Material used when an arrow is inactive. Emission should be off/dark.")]
    public Material materialOff;
    [Tooltip("Material used when an arrow is active. Emission should be enabled.")]
    public Material materialOn;

    [Header("Ripple Timing")]
    [Tooltip("Delay in seconds between each arrow lighting up in the sequence.")]
    public float rippleInterval = 0.18f;
    [Tooltip("How long the full sequence holds before looping again. 0 = no loop.")]
    public float loopInterval = 2.5f;
    [Tooltip("If true, the sequence loops automatically while active.")]
    public bool loopSequence = true;

    [Header("Bob Settings")]
    [Tooltip("Vertical bob amplitude in world units. Keep small for 3D — 0.06 to 0.12.")]
    public float bobAmplitude = 0.08f;
    [Tooltip("Horizontal drift amplitude. Set to 0 for a pure vertical bob.")]
    public float bobHorizontal = 0.03f;
    [Tooltip("Bob cycles per second.")]
    public float bobFrequency = 0.7f;
    [Tooltip("Each arrow gets a random phase so they breathe independently.")]
    public bool randomPhaseOffset = true;

    [Header("Scale Punch")]
    [Tooltip("Peak scale multiplier when an arrow first activates. 1.25 = a quick 25% pop.")]
    public float punchScale = 1.25f;
    [Tooltip("Duration of the scale punch animation in seconds.")]
    public float punchDuration = 0.2f;

    [Header("Emission Breathing")]
    [Tooltip("Minimum emission intensity on active arrows (the 'exhale').")]
    public float emissionMin = 0.4f;
    [Tooltip("Maximum emission intensity on active arrows (the 'inhale').")]
    public float emissionMax = 1.2f;
    [Tooltip("Breathing cycles per second. Keep close to bobFrequency for cohesion.")]
    public float breathFrequency = 0.7f;

    [Header("Auto Start")]
    [SerializeField] private bool autoActivateOnStart = false;

    private static readonly int EmissionColorID = Shader.PropertyToID("_EmissionColor");

    // Internal state
    private bool[] _active;
    /// <summary>
    /// Rest positions and scales from Awake; bob and punch are offsets from these.
    /// </summary>
    private Vector3[] _basePositions;
    private Vector3[] _baseScales;
    /// <summary>
    /// Offsets are in radians, 0 to 2π, added straight to the sine argument.
    /// </summary>
    private float[] _phaseOffsets;
    private MaterialPropertyBlock _mpb;
    private Coroutine _sequenceRoutine;
    private bool _isRunning;

    private void Start()
    {
        if (autoActivateOnStart)
            Activate();
    }

    private void Awake()
    {
        _mpb = new MaterialPropertyBlock();
        int count = arrows.Count;
        _active          = new bool[count];
        _basePositions   = new Vector3[count];
        _baseScales      = new Vector3[count];
        _phaseOffsets    = new float[count];

        for (int i = 0; i < count; i++)
        {
            if (arrows[i] == null) continue;
            _basePositions[i] = arrows[i].transform.localPosition;
            _baseScales[i]    = arrows[i].transform.localScale;
            _phaseOffsets[i]  = randomPhaseOffset ? Random.Range(0f, Mathf.PI * 2f) : 0f;
            arrows[i].sharedMaterial = materialOff;
            // Arrows stay active the whole time; only the material shows whether they are lit.
            arrows[i].gameObject.SetActive(true); // always on — material toggle drives visibility
        }
    }

    private void Update()
    {
        if (!_isRunning) return;

        for (int i = 0; i < arrows.Count; i++)
        {
            // Only lit arrows bob and breathe; unlit ones stay at their rest pose.
            if (arrows[i] == null || !_active[i]) continue;

            // ── Bob (vertical + horizontal drift) ──
            float bobPhase = Time.time * bobFrequency * Mathf.PI * 2f + _phaseOffsets[i];
            float vertOffset = Mathf.Sin(bobPhase) * bobAmplitude;
            // A quarter-cycle shift makes the drift a cosine, so the arrow traces an ellipse.
            float horizOffset = Mathf.Sin(bobPhase + Mathf.PI * 0.5f) * bobHorizontal;
            arrows[i].transform.localPosition = _basePositions[i] + new Vector3(horizOffset, vertOffset, 0f);

            // ── Emission breathing ──
            float breathPhase = Time.time * breathFrequency * Mathf.PI * 2f + _phaseOffsets[i];
            float t = (Mathf.Sin(breathPhase) + 1f) / 2f;
            float emissionIntensity = Mathf.Lerp(emissionMin, emissionMax, t);
            // Reads the shared On material's emission colour each frame, so materialOn must be
            // assigned and have _EmissionColor.
            Color baseEmissionColor = materialOn.GetColor(EmissionColorID);
            _mpb.SetColor(EmissionColorID, baseEmissionColor * emissionIntensity);
            arrows[i].SetPropertyBlock(_mpb);
        }
    }

    // ─────────────────────────────────────────────
    // Public API
    // ─────────────────────────────────────────────

    /// <summary>Starts the ripple sequence. Safe to call multiple times.</summary>
    public void Activate()
    {
        // A second Activate while running does nothing, so the ripple never restarts halfway.
        if (_isRunning) return;
        _isRunning = true;

        if (_sequenceRoutine != null) StopCoroutine(_sequenceRoutine);
        _sequenceRoutine = StartCoroutine(RunSequence());
    }

    /// <summary>Turns all arrows off and stops the ripple.</summary>
    public void Deactivate()
    {
        _isRunning = false;

        if (_sequenceRoutine != null)
        {
            StopCoroutine(_sequenceRoutine);
            _sequenceRoutine = null;
        }

        // Also undoes any scale punch still running; those coroutines stop once their arrow is
        // no longer active.
        for (int i = 0; i < arrows.Count; i++)
        {
            if (arrows[i] == null) continue;
            _active[i] = false;
            arrows[i].sharedMaterial = materialOff;
            arrows[i].transform.localPosition = _basePositions[i];
            arrows[i].transform.localScale = _baseScales[i];
            arrows[i].SetPropertyBlock(null);
        }
    }

    // ─────────────────────────────────────────────
    // Sequence coroutine
    // ─────────────────────────────────────────────

    private IEnumerator RunSequence()
    {
        while (_isRunning)
        {
            for (int i = 0; i < arrows.Count; i++)
            {
                if (!_isRunning) yield break;
                // A missing arrow takes one frame instead of rippleInterval, keeping the ripple
                // spacing for the others.
                if (arrows[i] == null) { yield return null; continue; }

                ActivateArrow(i);
                // Default 0.18 s: five arrows light up in about 0.9 seconds.
                yield return new WaitForSeconds(rippleInterval);
            }

            // With looping off, the arrows stay lit until Deactivate.
            if (!loopSequence) yield break;

            // Hold, then reset all and loop
            yield return new WaitForSeconds(loopInterval);
            for (int i = 0; i < arrows.Count; i++)
            {
                if (arrows[i] == null) continue;
                _active[i] = false;
                arrows[i].sharedMaterial = materialOff;
                arrows[i].SetPropertyBlock(null);
                arrows[i].transform.localPosition = _basePositions[i];
                arrows[i].transform.localScale    = _baseScales[i];
            }
            // A short dark pause so the restart reads as a new ripple.
            yield return new WaitForSeconds(0.15f);
        }
    }

    private void ActivateArrow(int index)
    {
        _active[index] = true;
        arrows[index].sharedMaterial = materialOn;

        // Scale punch on activation (also on the first arrow, lit before _sequenceRoutine is set)
        if (_isRunning)
            StartCoroutine(ScalePunch(index));
    }

    private IEnumerator ScalePunch(int index)
    {
        if (arrows[index] == null) yield break;
        // Punches from the stored rest scale, so overlapping punches cannot make it grow.
        Vector3 baseScale = _baseScales[index];
        Vector3 peak  = baseScale * punchScale;
        float half    = punchDuration / 2f;
        float elapsed = 0f;

        while (elapsed < half)
        {
            if (arrows[index] == null || !_active[index]) yield break;
            elapsed += Time.deltaTime;
            arrows[index].transform.localScale = Vector3.Lerp(baseScale, peak, elapsed / half);
            yield return null;
        }

        elapsed = 0f;
        while (elapsed < half)
        {
            if (arrows[index] == null || !_active[index]) yield break;
            elapsed += Time.deltaTime;
            arrows[index].transform.localScale = Vector3.Lerp(peak, baseScale, elapsed / half);
            yield return null;
        }

        if (arrows[index] != null)
            arrows[index].transform.localScale = baseScale;
    }
}
