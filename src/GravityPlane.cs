using UnityEngine;

// ─────────────────────────────────────────────────────────────────────────────
// GravityPlane
//
// A flat gravity source with a defined range. The plane drives the effect;
// the range defines how far above it gravity applies.
//
// For a platform with range 'r' above it:
//   - Gravity is at full strength directly on the surface
//   - Fades to zero at exactly 'r' above it at any surface distance
//   - Beyond 'r' above the plane, no gravity from this source
//
// Non-uniform scale in X/Z resizes the pull boundary, not the range height.
// ─────────────────────────────────────────────────────────────────────────────

public class GravityPlane : GravitySource
{
    [SerializeField]
    private float gravity = 9.81f;

    [SerializeField]
    [Min(0f)]
    public float range = 40f;

    [SerializeField]
    [Range(0f, 0.5f)]
    [Tooltip("How much of each edge fades to zero (fraction of half-width/length). 0.15 recommended.")]
    public float edgeFalloffFraction = 0.15f;

    public override Vector3 GetGravity(Vector3 position)
    {
        // How far is position above the plane logically?
        float distanceAbove = Vector3.Dot(position - transform.position, transform.up);

        // Check: is position actually above (and not way below) the plane?
        if (distanceAbove < 0f || distanceAbove > range)
            return Vector3.zero;

        // Also check position is within the plane's horizontal footprint
        Vector3 localPos = transform.InverseTransformDirection(position - transform.position);
        // Footprint comes from lossyScale, so a unit plane scaled to 10 by 6 reaches 5 and 3 from
        // its centre.
        float halfW = transform.lossyScale.x * 0.5f;
        float halfZ = transform.lossyScale.z * 0.5f;

        // Outside the footprint there is no pull, even within range.
        if (Mathf.Abs(localPos.x) > halfW || Mathf.Abs(localPos.z) > halfZ)
            return Vector3.zero;

        // Linear height fade: with range 40, at 10 units up the strength is 0.75 of full.
        float g = gravity * (1f - distanceAbove / range);

        // Scale by edge proximity independently per axis
        if (edgeFalloffFraction > 0f)
        {
            // Example: half-width 5 and fraction 0.15 gives a 0.75-unit fade band on each side.
            float fadeW = halfW * edgeFalloffFraction;
            float fadeZ = halfZ * edgeFalloffFraction;
            // Zero at the edge, one once past the band; clamping keeps the inner area at full
            // strength.
            float fadeFactorX = Mathf.Clamp01((halfW - Mathf.Abs(localPos.x)) / fadeW);
            float fadeFactorZ = Mathf.Clamp01((halfZ - Mathf.Abs(localPos.z)) / fadeZ);
            // Smoothstep eases the band in and out, so its slope is flat at both ends.
            fadeFactorX = fadeFactorX * fadeFactorX * (3f - 2f * fadeFactorX);
            fadeFactorZ = fadeFactorZ * fadeFactorZ * (3f - 2f * fadeFactorZ);
            // Per-axis factors multiply, so corners fade by both at once.
            g *= fadeFactorX * fadeFactorZ;
        }

        // Always pulls against the plane's up axis, toward the surface.
        return -g * transform.up;
    }

    private void OnDrawGizmos()
    {
        Vector3 center = transform.position;
        Quaternion rot = transform.rotation;

        // Use the world scale, as GetGravity does, for the plane quad (never range)
        float w = transform.lossyScale.x;
        float z = transform.lossyScale.z;

        Gizmos.matrix = Matrix4x4.TRS(center, rot, Vector3.one);

        // Plane surface outline
        Gizmos.color = Color.red;
        Gizmos.DrawWireCube(Vector3.zero, new Vector3(w, 0.02f, z));

        // Range volume ghost
        Gizmos.color = new Color(1f, 1f, 0f, 0.06f);
        Gizmos.DrawCube(Vector3.up * range * 0.5f, new Vector3(w, range, z));

        // Range volume outline
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireCube(Vector3.up * range * 0.5f, new Vector3(w, range, z));

        // Edge falloff boundary
        if (edgeFalloffFraction > 0f)
        {
            float offsetW = w * 0.5f * edgeFalloffFraction;
            float offsetZ = z * 0.5f * edgeFalloffFraction;
            Gizmos.color = new Color(0f, 1f, 0.5f, 0.4f);
            // Marks where full strength begins, one fade band in from each edge.
            Gizmos.DrawWireCube(Vector3.up * range * 0.5f,
                new Vector3(w - offsetW * 2, range, z - offsetZ * 2));
        }

        Gizmos.matrix = Matrix4x4.identity;

        int cols = 3;
        int rows = 3;
        for (int i = 0; i < cols; i++)
        {
            for (int j = 0; j < rows; j++)
            {
                float x = ((float)i / (cols - 1) - 0.5f) * w * 0.7f;
                float z2 = ((float)j / (rows - 1) - 0.5f) * z * 0.7f;
                Vector3 samplePos = center + rot * new Vector3(x, range * 0.5f, z2);
                DrawArrow(samplePos, -transform.up, range * 0.3f, Color.cyan);
            }
        }
    }

    private static void DrawArrow(Vector3 origin, Vector3 direction, float length, Color color)
    {
        Gizmos.color = color;
        Vector3 tip = origin + direction.normalized * length;
        Gizmos.DrawLine(origin, tip);

        Vector3 perp = Vector3.Cross(direction, Vector3.up).normalized;
        // Falls back when the arrow points straight along world up, where the first cross product
        // vanishes.
        if (perp.sqrMagnitude < 0.01f) perp = Vector3.Cross(direction, Vector3.right).normalized;

        float headSize = length * 0.25f;
        Gizmos.DrawLine(tip, tip - direction.normalized * headSize + perp * headSize * 0.5f);
        Gizmos.DrawLine(tip, tip - direction.normalized * headSize - perp * headSize * 0.5f);
    }
}
