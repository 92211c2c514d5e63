// =============================================================================
//  EnergyFluxParticleSystem.cs
//  Unity 6 (6000.x) — UI (Canvas) version
//  Two instances of this script are placed on the scene:
//    • EnergyFluxParticle_Back   (renderHalf = Back)  → Layer 2a
//    • EnergyFluxParticle_Front  (renderHalf = Front) → Layer 4a
//  The script uses eccentric elliptical orbits, making the particle travel
//  behind the sphere and then come back in front of it, so it clearly
//  "wraps around" the object.
// =============================================================================

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class EnergyFluxParticleSystem : MonoBehaviour
{
    public enum OrbitalHalf { Back, Front }

    [Header("Orbital Half")]
    [Tooltip("Back  -> Layer 2a (behind planet)\nFront -> Layer 4a (in front of planet)")]
    public OrbitalHalf renderHalf = OrbitalHalf.Back;

    [Header("Parent")]
    [Tooltip("The RectTransform that the parallax controller animates.")]
    public RectTransform spawnParent;

    [Header("Particle Texture")]
    public Texture2D particleTexture;

    [Header("Colors")]
    public Color colorPrimary = new Color(0.5f, 0.29f, 0.87f, 1f);
    public Color colorSecondary = new Color(0.25f, 0.78f, 0.35f, 1f);
    [Range(0f, 1f)]
    public float secondaryRatio = 0.35f;

    [Header("Orbit Base")]
    public Vector2 orbitCenter = Vector2.zero;
    public float orbitRadiusX = 180f; // Horizontal radius
    public float orbitRadiusY = 55f;  // Vertical radius (flatter = more "eccentric")
    public int orbitCount = 40;
    public float orbitMinSpeed = 0.06f;
    public float orbitMaxSpeed = 0.18f;
    [Range(2f, 100f)]
    public float particleSizeMin = 3f;   // Smaller base size
    [Range(4f, 200f)]
    public float particleSizeMax = 8f;   // Smaller max size

    [Header("Organic Movement")]
    [Tooltip("How much particles deviate from the perfect ellipse (creates a thick belt).")]
    public Vector2 radiusVariation = new Vector2(20f, 8f);
    [Tooltip("How much particles drift in and out as they orbit.")]
    public float wobbleAmount = 8f;
    [Tooltip("How fast the wobble oscillates.")]
    public float wobbleSpeed = 2f;
    [Tooltip("How fast the alpha transparency flickers/pulses.")]
    public float pulseSpeed = 4f;
    [Tooltip("Maximum rotation speed of the particle texture.")]
    public float spinSpeedMax = 90f;

    [Header("Depth Fade")]
    [Range(0f, 1f)]
    public float fadeAtExtreme = 0.08f;
    [Range(0f, 1f)]
    public float fadeAtCrossing = 0.55f;

    // Crossing threshold: the point where a particle switches between the back and front half.
    private const float CrossingThreshold = 0f;

    // Internal structure for each orbital particle
    private class OrbitalParticle
    {
        public RawImage image;
        public float angle;          // Current angle on the ellipse (radians)
        public float angularSpeed;   // How fast it orbits
        public float baseAlpha;      // Max opacity
        public float size;
        public Vector2 radiusOffset; // Random deviation from the perfect ellipse (organic belt)
        public float wobbleSeed;     // Random offset for wobble timing
        public float pulseSeed;      // Random offset for transparency pulsing
        public float currentRotation;
        public float spinSpeed;
    }

    private readonly List<OrbitalParticle> _particles = new List<OrbitalParticle>();

    // -------------------------------------------------------------------------
    private void Start()
    {
        if (spawnParent == null)
            spawnParent = GetComponent<RectTransform>();

        for (int i = 0; i < orbitCount; i++)
            CreateParticle(i);
    }

    // -------------------------------------------------------------------------
    private void Update()
    {
        // Unscaled time keeps the orbit moving while Time.timeScale is zero, so the menu stays
        // animated when the game is paused.
        float dt = Time.unscaledDeltaTime;
        float time = Time.unscaledTime;

        foreach (var p in _particles)
        {
            if (p.image == null) continue;

            // Advance orbit angle
            p.angle += p.angularSpeed * dt;

            float sinA = Mathf.Sin(p.angle);   // vertical ellipse position
            float cosA = Mathf.Cos(p.angle);   // horizontal ellipse position

            // -----------------------------------------------------------------
            //  Determine whether this particle belongs to the current layer.
            //
            //  sinA >= 0 -> orbit is in Front half
            //  sinA < 0  -> orbit is in Back  half
            //
            //  In Back mode    we only show when sinA < CrossingThreshold
            //  In Front mode   we only show when sinA >= CrossingThreshold
            // -----------------------------------------------------------------
            bool isInFrontHalf = sinA >= CrossingThreshold;

            // Both instances run the same orbit math on their own particles, and each shows only
            // its half. A particle disappears from this layer at the crossing rather than passing
            // to the other instance.
            bool belongsToCurrentLayer =
                (renderHalf == OrbitalHalf.Front) ? isInFrontHalf : !isInFrontHalf;

            // Hide particle if it doesn't belong to the current layer
            if (!belongsToCurrentLayer)
            {
                // Checking before the write avoids setting enabled again every frame, since each
                // change dirties the canvas.
                if (p.image.enabled)
                    p.image.enabled = false;
                continue;
            }
            else if (!p.image.enabled)
            {
                p.image.enabled = true;
            }

            // -----------------------------------------------------------------
            //  Ellipse position + organic wobble
            // -----------------------------------------------------------------
            float wobble = Mathf.Sin(time * wobbleSpeed + p.wobbleSeed) * wobbleAmount;

            // Radii are offset by each particle's unique level and the wobble.
            float rx = orbitRadiusX + p.radiusOffset.x + wobble;
            // Halving the vertical wobble keeps the belt flat. With wobbleAmount 8 the horizontal
            // radius swings by ±8 and the vertical by ±4.
            float ry = orbitRadiusY + p.radiusOffset.y + (wobble * 0.5f); // Vertical wobbles less

            float x = orbitCenter.x + cosA * rx;
            float y = orbitCenter.y + sinA * ry;

            p.image.rectTransform.anchoredPosition = new Vector2(x, y);

            // -----------------------------------------------------------------
            //  Depth fade: full at crossing, minimal at extreme top/bottom
            // -----------------------------------------------------------------
            float proximity = Mathf.Abs(sinA);
            // At the crossing (sinA 0) alpha is multiplied by fadeAtCrossing, 0.55 by default. At
            // the top or bottom (|sinA| 1) it drops to fadeAtExtreme, 0.08.
            float depthFade = Mathf.Lerp(fadeAtCrossing, fadeAtExtreme, proximity);

            // Organic alpha pulsing
            float alphaPulse = 1f + Mathf.Sin(time * pulseSpeed + p.pulseSeed) * 0.3f;

            // -----------------------------------------------------------------
            //  Visual size: graded by how close the particle is to the extreme
            // -----------------------------------------------------------------
            float zBlend = (renderHalf == OrbitalHalf.Front)
                ? Mathf.InverseLerp(0f, 1f, sinA)
                : Mathf.InverseLerp(0f, -1f, sinA);

            // Size shrinks to 60% at the crossing and reaches full size at the extreme of its own
            // half. A base size of 8 ends up between 4.8 and 8.
            float size = Mathf.Lerp(p.size * 0.6f, p.size, zBlend);
            p.image.rectTransform.sizeDelta = Vector2.one * size;

            // -----------------------------------------------------------------
            //  Organic rotation
            // -----------------------------------------------------------------
            p.currentRotation += p.spinSpeed * dt;
            p.image.rectTransform.localRotation = Quaternion.Euler(0, 0, p.currentRotation);

            // -----------------------------------------------------------------
            //  Opacity
            // -----------------------------------------------------------------
            Color c = p.image.color;
            // The pulse can push alpha up to 1.3 times baseAlpha times depthFade, so the clamp
            // keeps it inside 0 to 1.
            c.a = Mathf.Clamp01(p.baseAlpha * depthFade * alphaPulse);
            p.image.color = c;
        }
    }

    // -------------------------------------------------------------------------
    private void CreateParticle(int index)
    {
        GameObject go = new GameObject($"OrbitalParticle_{index}");
        go.transform.SetParent(spawnParent, false);

        RawImage img = go.AddComponent<RawImage>();
        // Particles are decorative, so they never catch clicks meant for the menu buttons behind
        // them.
        img.raycastTarget = false;

        if (particleTexture != null)
            img.texture = particleTexture;

        // Distribute particles evenly around the orbit at different starting angles.
        // Each gets a unique random speed and color.
        float startAngle = ((float)index / orbitCount) * Mathf.PI * 2f;

        var p = new OrbitalParticle
        {
            image = img,
            angle = startAngle,
            angularSpeed = Random.Range(orbitMinSpeed, orbitMaxSpeed) * (Random.value > 0.5f ? 1f : -1f),
            baseAlpha = Random.Range(0.55f, 1f),
            size = Random.Range(particleSizeMin, particleSizeMax),

            // Gives each particle its own unique shape (flat or thick, fixed for the whole orbit).
            radiusOffset = new Vector2(
                Random.Range(-radiusVariation.x, radiusVariation.x),
                Random.Range(-radiusVariation.y, radiusVariation.y)
            ),

            wobbleSeed = Random.Range(0f, 100f),
            pulseSeed = Random.Range(0f, 100f),
            currentRotation = Random.Range(0f, 360f),
            spinSpeed = Random.Range(-spinSpeedMax, spinSpeedMax)
        };

        // Color variation
        Color col = (Random.value < secondaryRatio) ? colorSecondary : colorPrimary;
        // Up to 12% blend toward white gives a slight tint variation within each of the two
        // colours.
        col = Color.Lerp(col, Color.white, Random.Range(0f, 0.12f));
        col.a = 1f;
        img.color = col;

        p.image.rectTransform.sizeDelta = Vector2.one * p.size;
        _particles.Add(p);
    }

    // -------------------------------------------------------------------------
    private void OnDestroy()
    {
        // The particles are children of spawnParent, not of this object, so they would outlive it
        // unless destroyed here.
        foreach (var p in _particles)
            if (p.image != null) Destroy(p.image.gameObject);
        _particles.Clear();
    }
}
