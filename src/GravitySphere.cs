using UnityEngine;

// ─────────────────────────────────────────────────────────────────────────────
// GravitySphere.cs
//
// A spherical gravity source. The center is this GameObject's transform position.
//
// ─── HOLLOW SPHERE ───────────────────────────────────────────────────────────
//
//  Surface A  (outerRadius)  — walkable outer sphere surface, like a planet.
//  Surface B  (innerRadius)  — walkable inner surface of a hollow sphere.
//
//  ┌─────────────────────────────────────────────────────────────────┐
//  │  BEYOND outerRadius + outerInfluenceRange → no gravity           │
//  │  AT / OUTSIDE outerRadius  → outerGravity pulls to center, full  │
//  │                              at the surface, fades to 0 over     │
//  │                              falloffDistance                     │
//  │  BETWEEN the two surfaces  → zero                                │
//  │  AT / INSIDE innerRadius   → innerGravity pushes to the inner    │
//  │                              wall, full at the wall, fades to 0  │
//  │                              over falloffDistance                │
//  │  DEEPER than innerInfluenceRange from the inner wall → no gravity│
//  └─────────────────────────────────────────────────────────────────┘
//
//  ── How each gravity type works ────────────────────────────────────
//  outerGravity  Pull magnitude when OUTSIDE the outer sphere. The character
//                walks on the outer wall and is held toward the center. Match to
//                NetworkGameRules.Gravity (e.g. 30) so the player stays grounded.
//
//  innerGravity  Push magnitude when INSIDE the hollow sphere. Push strongest at inner wall.
//                Beyond innerInfluenceRange, no push.
//
//  falloffDistance  How quickly gravity fades as the player leaves a surface.
//  innerInfluenceRange — beyond this distance from the inner wall, no push.
//  outerInfluenceRange — how far above the outer surface the pull reaches.

public class GravitySphere : GravitySource
{
    // ─────────────────────────────────────────────────────────────────────────
    // Inspector
    // ─────────────────────────────────────────────────────────────────────────

    [Header("Radii")]

    [Tooltip("Outer walkable surface radius (like a planet surface).")]
    [SerializeField, Min(0f)] private float outerRadius = 12f;

    [Tooltip("Inner walkable surface radius (hollow sphere interior wall).")]
    [SerializeField, Min(0f)] private float innerRadius = 8f;

    [Header("Influence Ranges")]

    [Tooltip("How far outside outerRadius the outer gravity field reaches. " +
             "Beyond this distance = no pull from this sphere.")]
    [SerializeField, Min(0f)] private float outerInfluenceRange = 8f;

    [Tooltip("How far from the inner wall toward the center the inner gravity reaches. " +
             "Set to innerRadius to fill the whole hollow interior.")]
    [SerializeField, Min(0f)] private float innerInfluenceRange = 6f;

    [Tooltip("Smooth fade distance at each surface edge. " +
             "Gravity is FULL at the surface and fades over this distance. " +
             "0 = hard cutoff.")]
    [SerializeField, Min(0f)] private float falloffDistance = 1.5f;

    [Header("Gravity Strengths — match your character's gravity magnitude!")]

    [Tooltip("Pull strength toward center (outside the sphere). " +
             "Should match NetworkGameRules.Gravity magnitude.")]
    [SerializeField] private float outerGravity = 30f;

    [Tooltip("Push strength toward inner wall (inside the hollow sphere). " +
             "Should match NetworkGameRules.Gravity magnitude.")]
    [SerializeField] private float innerGravity = 30f;

    // ─────────────────────────────────────────────────────────────────────────
    // Public surface data
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>Outer walkable surface radius.</summary>
    public float OuterRadius => outerRadius;

    /// <summary>Inner walkable surface radius.</summary>
    public float InnerRadius => innerRadius;

    // ─────────────────────────────────────────────────────────────────────────
    // Core gravity query
    // ─────────────────────────────────────────────────────────────────────────

    public override Vector3 GetGravity(Vector3 position)
    {
        Vector3 toCenter = transform.position - position;
        float distToCenter = toCenter.magnitude;

        // At the centre no direction exists, so no force is returned.
        if (distToCenter < 0.001f) return Vector3.zero;

        Vector3 dirToCenter = toCenter / distToCenter;
        Vector3 dirAwayFromCenter = -dirToCenter;

        // ── OUTSIDE outer surface (pull) ─────────────────────────────────

        if (distToCenter >= outerRadius)
        {
            float distOutsideOuterSurface = distToCenter - outerRadius;

            // Past the influence range the pull drops to zero; inside it, strength comes from the
            // fade alone.
            if (distOutsideOuterSurface > outerInfluenceRange)
                return Vector3.zero;

            // Gravity is FULL at the outer surface, fades to zero at
            // falloffDistance beyond it. The surface itself is strongest.
            float fadeRange = Mathf.Min(falloffDistance, outerInfluenceRange);
            // Example: falloff 1.5 gives half strength 0.75 above the surface and zero from 1.5 up
            // to the 8-unit cutoff.
            float strength = fadeRange > 0f
                ? 1f - Mathf.Clamp01(distOutsideOuterSurface / fadeRange)
                : 1f;

            return dirToCenter * (outerGravity * strength);
        }

        // ── INSIDE inner surface (push away from center) ─────────────────

        if (distToCenter <= innerRadius)
        {
            // Depth measured inward from the inner wall, zero at the wall itself.
            float distInsideInnerSurface = innerRadius - distToCenter;

            if (distInsideInnerSurface > innerInfluenceRange)
                return Vector3.zero;

            // Gravity is FULL at the inner wall surface, fades toward center.
            float fadeRange = Mathf.Min(falloffDistance, innerInfluenceRange);
            float strength = fadeRange > 0f
                ? 1f - Mathf.Clamp01(distInsideInnerSurface / fadeRange)
                : 1f;

            // The push points away from the centre, pressing the player onto the inner wall.
            return dirAwayFromCenter * (innerGravity * strength);
        }


        // ── Between the two surfaces — no gravity ────────────────────────
        return Vector3.zero;
    }
}
