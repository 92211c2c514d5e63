/*
 * Resolves one gravity vector per position from a shared static list of registered sources.
 * Sources with positive priority compete and a single winner is returned, while all other sources
 * are added together and used only when no positive-priority source contributes. A static sprint
 * flag gates the sources that require it. The up-axis helpers derive "up" as the opposite of that
 * result.
 */
using System.Collections.Generic;
using UnityEngine;

public static class CustomGravity
{
    private static List<GravitySource> sources = new List<GravitySource>();
    public static bool playerIsSprinting = false;

    public static void Register(GravitySource source)
    {
        sources.Add(source);
    }

    public static void Unregister(GravitySource source)
    {
        sources.Remove(source);
    }

    public static int SourceCount => sources.Count;

    public static Vector3 GetGravity(Vector3 position)
    {
        int bestPriority = int.MinValue;
        Vector3 bestForce = Vector3.zero;
        float bestStrength = 0f;
        bool foundMax = false;
 
        Vector3 summedLow = Vector3.zero;
 
        for (int i = 0; i < sources.Count; i++)
        {
            GravitySource source = sources[i];
 
            // Skips sources marked requiresSprint unless playerIsSprinting is set; the flag is
            // read on every call, so a change takes effect on the next query.
            if (source.requiresSprint && !playerIsSprinting)
                continue;
 
            Vector3 force = source.GetGravity(position);
            // A zero force counts as no influence, so it can neither win the priority contest nor
            // add to the sum.
            if (force == Vector3.zero) continue;
 
            int p = source.priority;
            if (p > 0)
            {
                float strength = force.sqrMagnitude;
                bool winsByPriority = p > bestPriority;
                bool winsByStrength = p == bestPriority && strength > bestStrength;
 
                // Higher priority wins, and at equal priority the larger squared magnitude wins.
                // Example: two priority-2 forces of length 3 and 4 compare 9 against 16, so the
                // length-4 force is kept.
                if (!foundMax || winsByPriority || winsByStrength)
                {
                    bestPriority = p;
                    bestForce    = force;
                    bestStrength = strength;
                    foundMax     = true;
                }
            }
            else
            {
                summedLow += force;
            }
        }
 
        return foundMax ? bestForce : summedLow; // priority > 0 -> strongest such source wins, otherwise the rest are summed
    }

    public static Vector3 GetGravity(Vector3 position, out Vector3 upAxis)
    {
        Vector3 force = GetGravity(position);
        // With no gravity this falls back to world up instead of normalizing a zero vector.
        upAxis = force == Vector3.zero ? Vector3.up : -force.normalized;
        return force;
    }

    public static Vector3 GetUpAxis(Vector3 position)
    {
        Vector3 force = GetGravity(position);
        return force == Vector3.zero ? Vector3.up : -force.normalized;
    }
}
