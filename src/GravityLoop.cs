using UnityEngine;
using System.Collections.Generic;

// ─────────────────────────────────────────────────────────────────────────────
// GravityLoop.cs  —  place as many control point Transforms as you like in the
// Scene view. They become spline control points (Catmull-Rom).
//
// ELLIPTICAL TUBE — independent radii per axis:
//
//   Inner zone (full push):
//     Tube Radius X / Tube Radius Y  — half-width / half-height of the tube.
//     Gravity is at maximum when the player is within this ellipse.
//
//   Falloff zone (linear fade between inner and outer):
//     Falloff Radius X / Falloff Radius Y  — half-width / half-height of the
//     fade-out boundary. Gravity fades from full to zero as you cross from
//     the inner zone to this boundary.
//
//   Gravity points away from the loop center, across the tube cross-section.
//
// SETUP:
//   1. Put this on an empty GameObject.
//   2. Transforms added to the controlPoints list become control points.
//   3. Reorder the list to change loop shape.
// ─────────────────────────────────────────────────────────────────────────────

public class GravityLoop : GravitySource
{
    [Header("Spline")]

    public List<Transform> controlPoints = new List<Transform>();
    public bool closedLoop = true;

    [Header("Tube Gravity")]

    public float gravity = 9.81f;

    [Tooltip("Pushes the first and last points outward along the loop's axle normal.")]
    public float endSpread = 0f;

    [Tooltip("Half-width of the tube cross-section (loop's local X axis).")]
    public float tubeRadiusX = 2f;
    [Tooltip("Half-height of the tube cross-section (loop's local Y axis).")]
    public float tubeRadiusY = 2f;

    [Tooltip("Half-width of the falloff zone.")]
    public float falloffRadiusX = 4f;
    [Tooltip("Half-height of the falloff zone.")]
    public float falloffRadiusY = 4f;

    // Cached spline points — built once on start instead of every frame.
    private bool _splineDirty = true;
    private Vector3[] _cachedSplinePoints;
    private int[] _cachedSplineSegments;
    private float[] _cachedSplineTs;
    // Farthest cached sample from the loop centre, so GetGravity's bound covers points placed freely.
    private float _splineReach;

    private void Start()
    {
        _splineDirty = true; // force initial build
        EnsureSplineCache();
    }

    private void EnsureSplineCache()
    {
        // Rebuilds only when flagged dirty or never built; nothing else in this class sets the
        // flag again, so control points moved after Start are not picked up.
        if (!_splineDirty && _cachedSplinePoints != null) return;
        // With fewer than two points the cache stays null and the closest-point search falls back
        // to the query position itself.
        if (controlPoints == null || controlPoints.Count < 2) return;

        // A closed loop adds a segment from the last point back to the first; an open curve has
        // one segment fewer than its points.
        int segments = closedLoop ? controlPoints.Count : controlPoints.Count - 1;
        // Example: 16 points, closed, 10 samples per segment gives 160 samples and 161 cached
        // entries, the last one repeating t = 1 of the final segment.
        int totalSamples = segments * samplesPerSegment;

        _cachedSplinePoints = new Vector3[totalSamples + 1];
        _cachedSplineSegments = new int[totalSamples + 1];
        _cachedSplineTs = new float[totalSamples + 1];

        for (int i = 0; i <= totalSamples; i++)
        {
            float globalT = (float)i / totalSamples;
            // The clamp keeps globalT = 1 on the last segment at t = 1 instead of indexing one
            // segment past the end.
            int seg = Mathf.Min((int)(globalT * segments), segments - 1);
            float t = globalT * segments - seg;
            _cachedSplinePoints[i] = CatmullRom(seg, t);
            _cachedSplineSegments[i] = seg;
            _cachedSplineTs[i] = t;
            _splineReach = Mathf.Max(_splineReach, Vector3.Distance(_cachedSplinePoints[i], transform.position + transform.rotation * loopOffset));
        }

        _splineDirty = false;
    }

    public override Vector3 GetGravity(Vector3 position)
    {
        if (controlPoints.Count < 2) return Vector3.zero;

        Vector3 loopCenter = transform.position + transform.rotation * loopOffset;
        float dist = Vector3.Distance(position, loopCenter);
        // This bound covers an oval of loopRadiusX by loopRadiusY around loopCenter and the spline
        // itself, so control points placed far outside that oval are not culled here.
        EnsureSplineCache();
        float maxRadius = Mathf.Max(loopRadiusX + loopRadiusY + Mathf.Max(falloffRadiusX, falloffRadiusY),
            _splineReach + Mathf.Max(falloffRadiusX, falloffRadiusY) * 1.5f);

        // Early exit if far from the loop's bounding sphere, no need to compute closest point yet.
        if (dist > maxRadius) return Vector3.zero;

        Vector3 closest = GetClosestPointOnSpline(position);
        float distToLine = Vector3.Distance(position, closest);
        // A cheap cutoff before the ellipse test; 1.5 times the larger falloff radius always
        // covers the ellipse, whose farthest point is that radius.
        if (distToLine > Mathf.Max(falloffRadiusX, falloffRadiusY) * 1.5f) return Vector3.zero;

        Vector3 tubeVec = position - closest;
        // Too close to the centreline to have a stable outward direction, so no force is given.
        if (tubeVec.magnitude < 0.05f) return Vector3.zero;

        // Local loop axes, normal defines axle direction, cross-section perp.
        Vector3 loopNormalWorld = transform.TransformDirection(loopNormal.normalized);
        if (loopNormalWorld.sqrMagnitude < 0.001f) loopNormalWorld = transform.forward;

        loopCenter = transform.position + transform.rotation * loopOffset;
        Vector3 residual = closest - loopCenter;
        // Removing the axle component leaves the in-plane direction from the loop centre to the
        // curve, which is the outward push direction.
        Vector3 loopCrossSection = (residual - Vector3.Project(residual, loopNormalWorld)).normalized;
        // Zero when the closest point lies on the axle through the centre; any perpendicular then
        // serves as the direction.
        if (loopCrossSection.sqrMagnitude < 0.001f)
        {
            // Fallback: cross product of normal with any non-parallel vector.
            loopCrossSection = Vector3.Cross(loopNormalWorld, transform.up).normalized;
            if (loopCrossSection.sqrMagnitude < 0.001f)
                loopCrossSection = Vector3.Cross(loopNormalWorld, transform.right).normalized;
        }

        // Local X is measured along the axle, local Y along the outward in-plane direction at the
        // closest point.
        float localX = Vector3.Dot(tubeVec, loopNormalWorld);
        float localY = Vector3.Dot(tubeVec, loopCrossSection);

        // Ellipse mask normalized against tube and falloff axes independently.
        float innerX = tubeRadiusX > 0.001f ? localX / tubeRadiusX : 0f;
        float innerY = tubeRadiusY > 0.001f ? localY / tubeRadiusY : 0f;
        float innerDist = Mathf.Sqrt(innerX * innerX + innerY * innerY);

        float outerX = falloffRadiusX > 0.001f ? localX / falloffRadiusX : 0f;
        float outerY = falloffRadiusY > 0.001f ? localY / falloffRadiusY : 0f;
        float outerDist = Mathf.Sqrt(outerX * outerX + outerY * outerY);

        // Outside falloff boundary — no gravity regardless of spline proximity.
        if (outerDist > 1.0f) return Vector3.zero;

        float g;
        // Example: tube radii 2 and falloff radii 4 put full gravity within 2 units, then a fade
        // out to 4.
        if (innerDist <= 1.0f)
        {
            // Inside main tube — full gravity.
            g = gravity;
        }
        else
        {
            // Falloff zone — fade from full at inner edge to 0 at outer edge.
            float t01 = 1.0f - outerDist;
            // outerDist / innerDist is the fixed ratio inner/outer along a ray; example 2/4 gives
            // range 0.5, and at 3 units t01 = 0.25, so g is half of full.
            float range = Mathf.Max(1.0f - outerDist / innerDist, 0.001f);
            g = gravity * (t01 / range);
        }
        // Guards against a negative strength if gravity is set below zero or the ratio goes out of
        // range.
        g = Mathf.Max(0f, g);
        
        // Direction is clean cross-section outward — no frame mixing.
        return g * loopCrossSection;
    }

    private Vector3 GetClosestPointOnSpline(Vector3 position)
    {
        EnsureSplineCache();
        if (_cachedSplinePoints == null || _cachedSplinePoints.Length < 2)
            return position;

        float minDist = float.MaxValue;
        Vector3 closest = position;
        int closestCacheIdx = 0;

        for (int i = 0; i < _cachedSplinePoints.Length; i++)
        {
            float d = (position - _cachedSplinePoints[i]).sqrMagnitude;
            if (d < minDist)
            {
                minDist = d;
                closest = _cachedSplinePoints[i];
                closestCacheIdx = i;
            }
        }

        minDist = Mathf.Sqrt(minDist);

        // 3-segment refinement (±1 around nearest coarse sample)
        int segments = closedLoop ? controlPoints.Count : controlPoints.Count - 1;
        int baseSeg = _cachedSplineSegments[closestCacheIdx];

        // Wraps neighbour segments; on an open curve this wrap also reaches the closing segment
        // that the cache never samples.
        int[] segsToCheck = { baseSeg, (baseSeg - 1 + segments) % segments, (baseSeg + 1) % segments };

        foreach (int si in segsToCheck)
        {
            float segLow = 0f, segHigh = 1f;
            // Eight halvings shrink the search interval to 1/256 of the segment, keeping the half
            // whose end is nearer.
            for (int it = 0; it < 8; it++)
            {
                float mid = (segLow + segHigh) * 0.5f;
                float d1 = Vector3.Distance(position, CatmullRom(si, segLow));
                float d2 = Vector3.Distance(position, CatmullRom(si, segHigh));
                if (d1 < d2) segHigh = mid; else segLow = mid;
            }
            Vector3 candidate = CatmullRom(si, (segLow + segHigh) * 0.5f);
            float candidateDist = Vector3.Distance(position, candidate);
            // A refined point replaces the coarse sample only if it is strictly nearer.
            if (candidateDist < minDist)
            {
                closest = candidate;
                minDist = candidateDist;
            }
        }

        return closest;
    }

    private Vector3 CatmullRom(int segmentIndex, float t)
    {
        int total = controlPoints.Count;
        // Indices wrap on a closed loop; on an open curve the end segments repeat their own end
        // point as the outer tangent instead of taking one from the opposite end.
        int p0i = closedLoop ? (segmentIndex - 1 + total) % total : Mathf.Max(segmentIndex - 1, 0);
        int p1i = segmentIndex % total;
        int p2i = (segmentIndex + 1) % total;
        int p3i = closedLoop ? (segmentIndex + 2) % total : Mathf.Min(segmentIndex + 2, total - 1);

        // A missing Transform collapses that segment to the world origin rather than throwing.
        if (controlPoints[p0i] == null || controlPoints[p1i] == null ||
            controlPoints[p2i] == null || controlPoints[p3i] == null)
            return Vector3.zero;

        Vector3 p0 = controlPoints[p0i].position;
        Vector3 p1 = controlPoints[p1i].position;
        Vector3 p2 = controlPoints[p2i].position;
        Vector3 p3 = controlPoints[p3i].position;

        float t2 = t * t;
        float t3 = t2 * t;
        // Uniform Catmull-Rom: t = 0 gives p1 and t = 1 gives p2.
        return 0.5f * (
            2f * p1
            + (-p0 + p2) * t
            + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
            + (-p0 + 3f * p1 - 3f * p2 + p3) * t3
        );
    }

    [Header("Oval Generator")]

    [Tooltip("Local offset from this GameObject's position.")]
    public Vector3 loopOffset = Vector3.zero;

    [Tooltip("Axis the loop faces — like the axle of a wheel. Forward = loop faces Z. Up = loop lies flat.")]
    public Vector3 loopNormal = Vector3.forward;
    [Tooltip("Half-width of the oval.")]
    public float loopRadiusX = 10f;
    [Tooltip("Half-height of the oval.")]
    public float loopRadiusY = 10f;
    [Range(4, 32)]
    public int generatedPointCount = 16;
    [Range(2, 40)]
    public int samplesPerSegment = 10;

    [Header("Gizmos")]
    public Color splineColor = Color.cyan;
    public Color previewColor = Color.yellow;
    public Color tubeColor = new Color(0f, 1f, 1f, 0.15f);
    public Color falloffColor = new Color(1f, 0.5f, 0f, 0.06f);
    public int gizmoTubeRings = 16;
    public int gizmoRingSegments = 12;


}
