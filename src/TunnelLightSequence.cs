using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Attach this to the empty tunnel-lights GameObject.
/// Drag every tunnel light Renderer into the List in order (first → last).
/// On activation, the lights play a one-by-one ripple sequence — each turns
/// on after the previous one — then all lights reset to off and the wave
/// repeats until deactivated.
/// </summary>
public class TunnelLightSequence : MonoBehaviour
{
    [Header("Lights")]
    [Tooltip("Assign tunnel light Renderers in order from entry to exit.")]
    public List<Renderer> lights = new List<Renderer>();

    [Header("Ripple Settings")]
    [Tooltip("Delay between each light activating (seconds). Lower = faster ripple.")]
    public float rippleInterval = 0.12f;

    [Tooltip("How long all lights stay ON before resetting. Creates a 'wave' feel.")]
    public float holdDuration = 0.8f;

    [Tooltip("How long the reset (off) phase lasts before next wave.")]
    public float resetDuration = 0.3f;

    [Tooltip("If true, reverses direction every other wave — creates a ping-pong effect.")]
    public bool pingPong = false;

    [Header("Proximity Speed-Up")]
    [Tooltip("Assign local player Transform to speed up ripple when player is inside tunnel.")]
    public Transform playerTransform;
    [Tooltip("Distance from tunnel centre at which ripple reaches maximum speed.")]
    public float proximityRadius = 8f;
    [Tooltip("Ripple interval when player is closest (minimum speed).")]
    public float rippleIntervalClose = 0.04f;

    [Header("Emission Breathing")]
    public float emissionMin = 0.3f;
    public float emissionMax = 1.4f;
    public float breathFrequency = 0.6f;
    public bool randomPhase = true;

    [Header("Materials")]
    public Material materialOff;
    public Material materialOn;

    [Header("Scale Punch")]
    public float punchScale = 1.2f;
    public float punchDuration = 0.15f;

    [Header("Auto Start")]
    public bool autoActivateOnStart = false;

    // Internal
    private Color[] _baseEmissionColors;
    private bool[] _active;
    private Vector3[] _baseScales;
    private float[] _phaseOffsets;

    private MaterialPropertyBlock _mpb;
    private static readonly int EmissionColorID = Shader.PropertyToID("_EmissionColor");
    private Coroutine _sequenceRoutine;
    private bool _isRunning = false;
    private bool _forward = true;

    void Awake()
    {
        if (lights.Count == 0)
        {
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
                lights.Add(r);
        }

        _mpb = new MaterialPropertyBlock();
        int count = lights.Count;
        _active = new bool[count];
        _baseScales = new Vector3[count];
        _phaseOffsets = new float[count];

        for (int i = 0; i < count; i++)
        {
            if (lights[i] == null) continue;
            _baseScales[i] = lights[i].transform.localScale;
            _phaseOffsets[i] = randomPhase ? UnityEngine.Random.Range(0f, Mathf.PI * 2f) : 0f;
            lights[i].sharedMaterial = materialOff;
        }

        _baseEmissionColors = new Color[count];
        for (int i = 0; i < count; i++)
        {
            if (lights[i] == null) continue;
            // Repeats the first loop, so the random phases end up as the second draw.
            _baseScales[i] = lights[i].transform.localScale;
            _phaseOffsets[i] = randomPhase ? UnityEngine.Random.Range(0f, Mathf.PI * 2f) : 0f;
            lights[i].sharedMaterial = materialOff;

            // Cache the original base emission color from materialOn before any MPB touches it.
            // This preserves whatever HDR hex is set in the inspector — never read from MPB.GetColor().
            _baseEmissionColors[i] = materialOn != null
                ? materialOn.GetColor(EmissionColorID)
                : Color.white;
        }
    }

    void Start()
    {
        if (autoActivateOnStart) Activate();
    }

    void Update()
    {
        if (!_isRunning) return;

        for (int i = 0; i < lights.Count; i++)
        {
            if (lights[i] == null || !_active[i]) continue;
            // Breathing runs only on lights already lit by the wave.
            float t = ((Mathf.Sin(Time.time * breathFrequency * Mathf.PI * 2f + _phaseOffsets[i])) + 1f) / 2f;
            float em = Mathf.Lerp(emissionMin, emissionMax, t);

            // Use _baseEmissionColors — the cached original HDR colour from materialOn —
            // as the multiplier base. Never read back from SetColor/GetColor (which would
            // misinterpret a Gamma-space value as an HDR multiplier and blow out the emission).
            _mpb.SetColor(EmissionColorID, _baseEmissionColors[i] * em);
            lights[i].SetPropertyBlock(_mpb);
        }
    }

    /// <summary>Start the repeating tunnel ripple.</summary>
    public void Activate()
    {
        if (_isRunning) return;
        _isRunning = true;
        if (_sequenceRoutine != null) StopCoroutine(_sequenceRoutine);
        _sequenceRoutine = StartCoroutine(RunSequence());
    }

    /// <summary>Deactivate the sequence immediately and reset all lights.</summary>
    public void Deactivate()
    {
        _isRunning = false;
        if (_sequenceRoutine != null) { StopCoroutine(_sequenceRoutine); _sequenceRoutine = null; }
        for (int i = 0; i < lights.Count; i++)
        {
            if (lights[i] == null) continue;
            _active[i] = false;
            lights[i].sharedMaterial = materialOff;
            lights[i].transform.localScale = _baseScales[i];
            lights[i].SetPropertyBlock(null);
        }
    }

    // ──────────────────────────────────────
    private System.Collections.IEnumerator RunSequence()
    {
        while (_isRunning)
        {
            // Build the order for this wave
            List<int> order = BuildOrder();

            // Ripple ON
            foreach (int idx in order)
            {
                if (!_isRunning) yield break;
                if (lights[idx] == null) continue;
                _active[idx] = true;
                lights[idx].sharedMaterial = materialOn;
                StartCoroutine(ScalePunch(idx));
                float interval = rippleInterval;
                if (playerTransform != null)
                {
                    float dist = Vector3.Distance(playerTransform.position, transform.position);
                    // Clamp keeps any player beyond proximityRadius at the base interval.
                    float speedT = 1f - Mathf.Clamp01(dist / proximityRadius);
                    interval = Mathf.Lerp(rippleInterval, rippleIntervalClose, speedT);
                }
                yield return new WaitForSeconds(interval);
            }

            // Hold all ON briefly
            yield return new WaitForSeconds(holdDuration);

            // Reset — turn all off together
            foreach (int idx in order)
            {
                if (lights[idx] == null) continue;
                _active[idx] = false;
                lights[idx].sharedMaterial = materialOff;
                lights[idx].transform.localScale = _baseScales[idx];
                lights[idx].SetPropertyBlock(null);
            }

            // Rest before next wave
            yield return new WaitForSeconds(resetDuration);

            // Flips after the rest so the reverse wave begins with the last-lit end.
            if (pingPong) _forward = !_forward;
        }
    }

    private List<int> BuildOrder()
    {
        List<int> order = new List<int>();
        if (_forward) { for (int i = 0; i < lights.Count; i++) order.Add(i); }
        else { for (int i = lights.Count - 1; i >= 0; i--) order.Add(i); }
        return order;
    }

    private System.Collections.IEnumerator ScalePunch(int index)
    {
        if (lights[index] == null) yield break;

        // base is the ORIGINAL scale cached at Awake as _baseScales[i]
        Vector3 baseS = _baseScales[index];
        Vector3 peak = baseS * punchScale;
        float half = punchDuration / 2f;
        float elapsed = 0f;

        // Punch UP
        while (elapsed < half)
        {
            if (lights[index] == null || !_active[index]) yield break;
            elapsed += Time.deltaTime;
            lights[index].transform.localScale = Vector3.Lerp(baseS, peak, elapsed / half);
            yield return null;
        }
        // Relax DOWN
        elapsed = 0f;
        while (elapsed < half)
        {
            if (lights[index] == null || !_active[index]) yield break;
            elapsed += Time.deltaTime;
            lights[index].transform.localScale = Vector3.Lerp(peak, baseS, elapsed / half);
            yield return null;
        }
        if (lights[index] != null) lights[index].transform.localScale = baseS;
    }
}
