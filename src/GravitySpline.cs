/*
 * Produces a gravity vector around a Catmull-Rom spline through controlPoints. GetGravity finds
 * the nearest sampled point on the curve and points the result from that point toward the queried
 * position. The strength depends on how far the position lies inside or beyond the tube radius.
 * The result is zero outside tubeRadius + gravityRadius, within 0.1 of the curve, or with fewer
 * than two points.
 */
using System.Collections.Generic;
using UnityEngine;

public class GravitySpline : GravitySource
{
    [Header("Spline Points")]
    public List<Transform> controlPoints = new();
    /// <summary>
    /// A closed loop adds a segment from the last point back to the first, giving count segments
    /// instead of count - 1.
    /// </summary>
    public bool closedLoop = true;

    [Header("Tube Settings")]
    public float tubeRadius = 1f;
    public float gravityRadius = 3f;
    public float gravity = 9.81f;

    [Header("Spline Quality")]
    [Range(2, 20)]
    public int samplesPerSegment = 10;

    [Header("Gizmos")]
    public bool showTube = true;
    public bool showArrows = true;
    public int arrowsPerSegment = 3;

    [Header("Debug")]
    public bool debugMode = true;
    public Transform debugTarget;

    private void Update()
    {
    }

    /// <summary>
    /// This is a brute-force search. With 5 points in a closed loop and 10 samples, each call
    /// evaluates 5 × 11 = 55 curve points.
    /// </summary>
    private Vector3 GetClosestPointOnSpline(Vector3 position)
    {
        float closestDistance = float.MaxValue;
        Vector3 closestPoint = position;

        int count = controlPoints.Count;
        if (count < 2)
            return position;

        int segments = closedLoop ? count : count - 1;
        for (int seg = 0; seg < segments; seg++)
        {
            int idxA = seg;
            int idxB = (seg + 1) % count;

            // A segment with an unassigned end point is skipped entirely.
            if (controlPoints[idxA] == null || controlPoints[idxB] == null)
                continue;

            // The bound i <= samplesPerSegment includes both t = 0 and t = 1, so each segment's
            // end points are sampled.
            for (int i = 0; i <= samplesPerSegment; i++)
            {
                float t = (float)i / samplesPerSegment;
                Vector3 point = CatmullRom(seg, t);
                
                float dist = Vector3.Distance(position, point);
                if (dist < closestDistance)
                {
                    closestDistance = dist;
                    closestPoint = point;
                }
            }
        }

        return closestPoint;
    }

    /// <summary>
    /// Neighbours wrap with modulo on a closed loop; on an open spline, and where a neighbour is
    /// unassigned, the segment's own end point stands in as its outer control point.
    /// </summary>
    private Vector3 CatmullRom(int segmentIndex, float t)
    {
        int count = controlPoints.Count;
        
        // Adding count before the modulo keeps index 0 from giving -1; with 5 points, segment 0
        // of a closed loop uses point 4 as p0.
        int i0 = closedLoop ? (segmentIndex - 1 + count) % count : Mathf.Max(segmentIndex - 1, 0);
        int i1 = segmentIndex % count;
        int i2 = (segmentIndex + 1) % count;
        // On an open spline the indices clamp instead of wrapping. With 5 points, segment 3 gets
        // i3 = min(5, 4) = 4, the same point as p2, and segment 0 gets i0 = 0, the same point as
        // p1.
        int i3 = closedLoop ? (segmentIndex + 2) % count : Mathf.Min(segmentIndex + 2, count - 1);

        if (controlPoints[i1] == null || controlPoints[i2] == null)
            return Vector3.zero;

        Vector3 p0 = controlPoints[i0] != null ? controlPoints[i0].position : controlPoints[i1].position;
        Vector3 p1 = controlPoints[i1].position;
        Vector3 p2 = controlPoints[i2].position;
        Vector3 p3 = controlPoints[i3] != null ? controlPoints[i3].position : controlPoints[i2].position;

        float t2 = t * t;
        float t3 = t2 * t;

        // This is the uniform Catmull-Rom form. At t = 0 it returns p1 and at t = 1 it returns p2,
        // so the curve passes through every control point.
        return 0.5f * (
            (2f * p1) +
            (-p0 + p2) * t +
            (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
            (-p0 + 3f * p1 - 3f * p2 + p3) * t3
        );
    }

    public override Vector3 GetGravity(Vector3 position)
    {
        if (controlPoints.Count < 2)
            return Vector3.zero;

        Vector3 closestPoint = GetClosestPointOnSpline(position);
        float distance = Vector3.Distance(position, closestPoint);

        float maxRadius = tubeRadius + gravityRadius;
        if (distance > maxRadius)
            return Vector3.zero;

        // Very close to the curve, position - closestPoint is too short to give a reliable
        // direction, so no force is applied there.
        if (distance < 0.1f)
            return Vector3.zero;

        float distanceBeyondTube = distance - tubeRadius;

        if (distanceBeyondTube > gravityRadius)
            return Vector3.zero;

        Vector3 direction = (position - closestPoint).normalized;

        if (direction == Vector3.zero)
            return Vector3.zero;

        float gravAccel = gravity;

        // With tubeRadius 1, gravityRadius 3 and gravity 9.81, a distance of 2.5 leaves 1.5 beyond
        // the tube and gives 9.81 × 0.5 = 4.905. Strength falls to 0 at distance 4.
        if (distanceBeyondTube > 0)
        {
            gravAccel *= 1f - (distanceBeyondTube / gravityRadius);
        }
        else
        {
            // Inside the tube, strength drops from full at the surface to half on the curve. At
            // distance 0.5, the factor is 1 - 0.5 × 0.5 = 0.75, giving 7.3575.
            gravAccel *= 1f - (Mathf.Abs(distanceBeyondTube) / tubeRadius) * 0.5f;
        }

        return direction * gravAccel;
    }

}
