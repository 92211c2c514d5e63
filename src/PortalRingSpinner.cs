using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Attach this to the RingSpinner root GameObject.
/// Add every RingLight (and RingCore) child Transform to the List below.
/// This script animates them as an orbital ring around spinAxis.
///
/// Features:
///   Slow rotation around the ring axis with optional spin oscillation
///   Per-object vertical bob
///   Scale pulse as objects orbit
///   Emission breathing per object, phase-offset for a living feel
///   Activation ripple wave, objects pop on one by one
///   ReverseSpin() to flip rotation direction
/// </summary>
public class PortalRingSpinner : MonoBehaviour
{
    [Header("Ring Objects")]
    [Tooltip("Assign the Transforms of all objects in the ring.")]
    public List<Transform> ringObjects = new List<Transform>();

    [Tooltip("Radius of the ring in world units.")]
    public float radius = 2f;

    [Tooltip("Axis the ring spins around. Vector3.up for a flat ring, Vector3.forward for vertical.")]
    public Vector3 spinAxis = Vector3.up;

    [Header("Spin Settings")]
    [Tooltip("Degrees per second. Negative = counter-clockwise.")]
    public float spinSpeed = 45f;

    [Tooltip("How much the spin speed varies when oscillating.")]
    public float oscillateAmount = 20f;

    [Tooltip("How fast the oscillation cycles.")]
    public float oscillateFrequency = 0.4f;

    [Tooltip("If true, spin speed oscillates for an organic feel.")]
    public bool oscillateSpin = false;

    [Header("Bob / Orbit Tilt")]
    [Tooltip("Vertical bob amplitude — makes objects float up and down as they orbit.")]
    public float bobAmplitude = 0.15f;

    [Tooltip("Bob frequency in cycles per second.")]
    public float bobFrequency = 0.5f;

    [Tooltip("Each object gets a phase offset based on its position in the ring.")]
    public bool distributePhase = true;

    [Header("Scale Pulse")]
    [Tooltip("Objects scale between these values as they orbit.")]
    public float scaleMin = 0.85f;
    public float scaleMax = 1.15f;
    public float scalePulseFrequency = 0.6f;

    [Header("Emission Breathing")]
    public float emissionMin = 0.4f;
    public float emissionMax = 1.6f;
    public float breathFrequency = 0.5f;

    [Header("Materials")]
    public Material materialOff;
    public Material materialOn;

    [Header("Activation Wave")]
    [Tooltip("When Activate() is called, objects pop on one by one in a ripple.")]
    public float activationRippleInterval = 0.08f;

    [Tooltip("Scale punch when each object activates.")]
    public float punchScale = 1.4f;
    public float punchDuration = 0.2f;

    [Header("Auto Start")]
    public bool autoActivateOnStart = false;

    [Header("Auto Setup")]
    public bool autoPopulateFromChildren = true;
    public bool includeInactive = true;
    public bool overwriteList = true;

    // Internal state
    private float _currentAngle = 0f;
    private float[] _phaseOffsets;
    private Vector3[] _baseScales;
    private bool[] _active;
    private MaterialPropertyBlock _mpb;
    private static readonly int EmissionColorID = Shader.PropertyToID("_EmissionColor");
    private bool _isRunning = false;
    private Coroutine _activationRoutine;

    void Awake()
    {
        if (autoPopulateFromChildren)
        {
            // With overwriteList false, children are only appended to what the inspector already
            // holds, with duplicates skipped.
            if (overwriteList) ringObjects.Clear();
            foreach (Transform t in GetComponentsInChildren<Transform>(includeInactive))
            {
                // Only direct children orbit: GetComponentsInChildren includes the root itself, which
                // must not orbit itself, and nested meshes stay with their ring object.
                if (t.parent != this.transform) continue;
                if (overwriteList || !ringObjects.Contains(t)) ringObjects.Add(t);
            }
        }

        _mpb = new MaterialPropertyBlock();
        // The arrays are sized once here; growing ringObjects later makes indexes run past _active
        // and _baseScales.
        int count = ringObjects.Count;
        _phaseOffsets = new float[count];
        _baseScales = new Vector3[count];
        _active = new bool[count];

        // Evenly distribute objects around the ring at radius
        float angleStep = 360f / Mathf.Max(1, count);
        for (int i = 0; i < count; i++)
        {
            if (ringObjects[i] == null) continue;

            // Snap to ring position, in the plane across spinAxis, before capturing base scale
            float a = i * angleStep * Mathf.Deg2Rad;
            Vector3 ringPos = Quaternion.FromToRotation(Vector3.up, spinAxis) * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            ringObjects[i].localPosition = ringPos;

            // Captured before any pulse or punch touches the scale, so later scaling never
            // compounds.
            _baseScales[i] = ringObjects[i].localScale;
            _phaseOffsets[i] = distributePhase
                ? (float)i / count * Mathf.PI * 2f
                : UnityEngine.Random.Range(0f, Mathf.PI * 2f);

            Renderer r = ringObjects[i].GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = materialOff;
        }
    }

    void Start()
    {
        if (autoActivateOnStart) Activate();
    }

    void Update()
    {
        if (!_isRunning) return;

        // ── Spin root ──
        float speed = spinSpeed;
        if (oscillateSpin)
            speed += Mathf.Sin(Time.time * oscillateFrequency * Mathf.PI * 2f) * oscillateAmount;

        _currentAngle += speed * Time.deltaTime;
        // Absolute angle from the accumulated total rather than an incremental rotation, so no
        // drift builds up.
        transform.rotation = Quaternion.AngleAxis(_currentAngle, spinAxis.normalized);

        // ── Animate each ring object ──
        for (int i = 0; i < ringObjects.Count; i++)
        {
            if (ringObjects[i] == null || !_active[i]) continue;

            float phase = _phaseOffsets[i];

            // 1. Keep object on ring radius and apply vertical bob
            // Both turned from up onto spinAxis; the spin follows the rotation on the parent transform
            float y = Mathf.Sin(Time.time * bobFrequency * Mathf.PI * 2f + phase) * bobAmplitude;
            // Recomputed each frame from the index so the bob cannot push an object off its ring
            // slot.
            float angle = (float)i / ringObjects.Count * Mathf.PI * 2f;
            Vector3 ringPos = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            ringObjects[i].localPosition = Quaternion.FromToRotation(Vector3.up, spinAxis) * (ringPos + Vector3.up * y);

            // 2. Scale pulse
            float scaleT = (Mathf.Sin(Time.time * scalePulseFrequency * Mathf.PI * 2f + phase) + 1f) / 2f;
            float scale = Mathf.Lerp(scaleMin, scaleMax, scaleT);
            // Overwrites any ScalePunch scale in the same frame, so the punch can be visible only
            // where the coroutine runs after Update.
            ringObjects[i].localScale = _baseScales[i] * scale;

            // 3. Emission breathing
            Renderer r = ringObjects[i].GetComponent<Renderer>();
            if (r != null)
            {
                float breathT = (Mathf.Sin(Time.time * breathFrequency * Mathf.PI * 2f + phase) + 1f) / 2f;
                float em = Mathf.Lerp(emissionMin, emissionMax, breathT);
                // One shared block; each SetPropertyBlock copies its current values, so reusing it
                // per renderer is fine.
                _mpb.SetColor(EmissionColorID, Color.white * em);
                r.SetPropertyBlock(_mpb);
            }
        }
    }

    /// <summary>Activate the ring. Objects pop on one by one in a ripple.</summary>
    public void Activate()
    {
        // A second call while running does nothing; call Deactivate first to restart the ripple.
        if (_isRunning) return;
        _isRunning = true;
        if (_activationRoutine != null) StopCoroutine(_activationRoutine);
        _activationRoutine = StartCoroutine(ActivationRipple());
    }

    /// <summary>Deactivate immediately and reset all objects.</summary>
    public void Deactivate()
    {
        _isRunning = false;
        if (_activationRoutine != null) { StopCoroutine(_activationRoutine); _activationRoutine = null; }
        for (int i = 0; i < ringObjects.Count; i++)
        {
            if (ringObjects[i] == null) continue;
            _active[i] = false;
            ringObjects[i].localScale = _baseScales[i];
            Renderer r = ringObjects[i].GetComponent<Renderer>();
            // Null property block removes the breathing emission override.
            if (r != null) { r.sharedMaterial = materialOff; r.SetPropertyBlock(null); }
        }
    }

    public void ReverseSpin() => spinSpeed = -spinSpeed;
    public void SetSpinSpeed(float speed) => spinSpeed = speed;

    private System.Collections.IEnumerator ActivationRipple()
    {
        for (int i = 0; i < ringObjects.Count; i++)
        {
            // Checked before each pop so Deactivate halts the ripple between steps.
            if (!_isRunning) yield break;
            if (ringObjects[i] == null) continue;

            _active[i] = true;
            Renderer r = ringObjects[i].GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = materialOn;

            // Punches run as independent coroutines and survive the ripple's own StopCoroutine.
            StartCoroutine(ScalePunch(i));
            yield return new WaitForSeconds(activationRippleInterval);
        }
    }

    private System.Collections.IEnumerator ScalePunch(int index)
    {
        if (ringObjects[index] == null) yield break;
        Vector3 baseS = _baseScales[index];
        Vector3 peak  = baseS * punchScale;
        // Each half lasts punchDuration/2; at 0.2 that is 0.1 seconds up and 0.1 down.
        float half = punchDuration / 2f, e = 0f;

        while (e < half) { if (ringObjects[index] == null || !_active[index]) yield break; e += Time.deltaTime; ringObjects[index].localScale = Vector3.Lerp(baseS, peak, e / half); yield return null; }
        e = 0f;
        while (e < half) { if (ringObjects[index] == null || !_active[index]) yield break; e += Time.deltaTime; ringObjects[index].localScale = Vector3.Lerp(peak, baseS, e / half); yield return null; }
        // Snaps exactly to base, since the last step can overshoot past half.
        if (ringObjects[index] != null) ringObjects[index].localScale = baseS;
    }
}
