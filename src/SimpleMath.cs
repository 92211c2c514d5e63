/*
 * Samples points along one segment of a uniform Catmull-Rom spline, the part that runs from p1 to
 * p2, with p0 and p3 shaping the tangents at its ends. The private CatmullRom evaluates the cubic
 * at a single parameter t. Each public PointOnCurve_ method calls it at evenly spaced t = k/N for
 * k from 1 to N-1, writing the results to its out parameters in increasing t. The control points
 * pass by ref, so Vector3 structs are not copied per call, and they are only read, never written.
 */
using UnityEngine;
using System.Runtime.CompilerServices;



public static class SimpleMath
{
    /// <summary>
    /// Expects t in [0, 1]: at t = 0 the sum reduces to p1 and at t = 1 the coefficients of p0, p1
    /// and p3 cancel to zero, leaving p2, so the curve passes through both inner points. Values
    /// outside that range extrapolate beyond the segment.
    /// </summary>
    private static Vector3 CatmullRom(ref Vector3 p0, ref Vector3 p1, ref Vector3 p2, ref Vector3 p3, float t)
    {
        // Powers of t are computed once and reused across the four vector terms of the polynomial.
        float t2 = t * t;
        float t3 = t2 * t;
        // At t = 0.5 this works out to (-p0 + 9·p1 + 9·p2 - p3) / 16; for p0..p3 at x = 0, 1, 2, 3
        // that gives (0 + 9 + 18 - 3) / 16 = 1.5, the midpoint of evenly spaced points.
        return 0.5f * ((2.0f * p1) + (-p0 + p2) * t + (2.0f * p0 - 5.0f * p1 + 4 * p2 - p3) * t2 + (-p0 + 3.0f * p1 - 3.0f * p2 + p3) * t3);
    }

    /// <summary>
    /// Only the midpoint is produced; the segment ends are not emitted because they equal p1 and p2
    /// exactly.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void PointOnCurve_Half(ref Vector3 p0, ref Vector3 p1, ref Vector3 p2, ref Vector3 p3, out Vector3 out1)
    {
        out1 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.5f);
    }

    /// <summary>
    /// Thirds such as 1.0f / 3.0f cannot be represented exactly in float, so these samples sit a
    /// rounding error away from the true thirds.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void PointOnCurve_Thirds(ref Vector3 p0, ref Vector3 p1, ref Vector3 p2, ref Vector3 p3, out Vector3 out1, out Vector3 out2)
    {
        out1 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 1.0f / 3.0f);
        out2 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 2.0f / 3.0f);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void PointOnCurve_Fourths(ref Vector3 p0, ref Vector3 p1, ref Vector3 p2, ref Vector3 p3, out Vector3 out1, out Vector3 out2, out Vector3 out3)
    {
        out1 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.25f);
        out2 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.5f);
        out3 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.75f);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void PointOnCurve_Fifths(ref Vector3 p0, ref Vector3 p1, ref Vector3 p2, ref Vector3 p3, out Vector3 out1, out Vector3 out2, out Vector3 out3, out Vector3 out4)
    {
        out1 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.2f);
        out2 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.4f);
        out3 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.6f);
        out4 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.8f);
    }

    /// <summary>
    /// The sixths include t = 0.5, and 2.0f / 6.0f and 4.0f / 6.0f are the same fractions as the
    /// thirds, subject to float rounding.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void PointOnCurve_Sixths(ref Vector3 p0, ref Vector3 p1, ref Vector3 p2, ref Vector3 p3, out Vector3 out1, out Vector3 out2, out Vector3 out3, out Vector3 out4, out Vector3 out5)
    {
        out1 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 1.0f / 6.0f);
        out2 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 2.0f / 6.0f);
        out3 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.5f);
        out4 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 4.0f / 6.0f);
        out5 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 5.0f / 6.0f);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void PointOnCurve_Sevenths(ref Vector3 p0, ref Vector3 p1, ref Vector3 p2, ref Vector3 p3, out Vector3 out1, out Vector3 out2, out Vector3 out3, out Vector3 out4, out Vector3 out5, out Vector3 out6)
    {
        out1 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 1.0f / 7.0f);
        out2 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 2.0f / 7.0f);
        out3 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 3.0f / 7.0f);
        out4 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 4.0f / 7.0f);
        out5 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 5.0f / 7.0f);
        out6 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 6.0f / 7.0f);
    }

    /// <summary>
    /// Every other sample reuses the t values of PointOnCurve_Fourths (0.25, 0.5, 0.75), so those
    /// points line up with the coarser split.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void PointOnCurve_Eighths(ref Vector3 p0, ref Vector3 p1, ref Vector3 p2, ref Vector3 p3, out Vector3 out1, out Vector3 out2, out Vector3 out3, out Vector3 out4, out Vector3 out5, out Vector3 out6, out Vector3 out7)
    {
        out1 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 1.0f / 8.0f);
        out2 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.25f);
        out3 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 3.0f / 8.0f);
        out4 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.5f);
        out5 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 5.0f / 8.0f);
        out6 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.75f);
        out7 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 7.0f / 8.0f);
    }

    /// <summary>
    /// Every third sample falls at 3/9 and 6/9, which are the thirds of the segment.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void PointOnCurve_Nineths(ref Vector3 p0, ref Vector3 p1, ref Vector3 p2, ref Vector3 p3, out Vector3 out1, out Vector3 out2, out Vector3 out3, out Vector3 out4, out Vector3 out5, out Vector3 out6, out Vector3 out7, out Vector3 out8)
    {
        out1 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 1.0f / 9.0f);
        out2 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 2.0f / 9.0f);
        out3 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 3.0f / 9.0f);
        out4 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 4.0f / 9.0f);
        out5 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 5.0f / 9.0f);
        out6 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 6.0f / 9.0f);
        out7 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 7.0f / 9.0f);
        out8 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 8.0f / 9.0f);
    }

    /// <summary>
    /// Decimal steps like 0.1f are not exact in binary float, so samples are near, not exactly at,
    /// tenths; odd positions add the midpoints between the fifths.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void PointOnCurve_Tenths(ref Vector3 p0, ref Vector3 p1, ref Vector3 p2, ref Vector3 p3, out Vector3 out1, out Vector3 out2, out Vector3 out3, out Vector3 out4, out Vector3 out5, out Vector3 out6, out Vector3 out7, out Vector3 out8, out Vector3 out9)
    {
        out1 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.1f);
        out2 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.2f);
        out3 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.3f);
        out4 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.4f);
        out5 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.5f);
        out6 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.6f);
        out7 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.7f);
        out8 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.8f);
        out9 = CatmullRom(ref p0, ref p1, ref p2, ref p3, 0.9f);
    }
}
