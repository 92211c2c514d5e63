using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Debug helper that strips ALL calls from release builds at compile time.
///
/// [Conditional] tells the compiler to remove the ENTIRE method call (including
/// any string concatenation in the argument) when the condition symbol is not defined.
/// Normal C# if/else cannot strip call-site arguments like this.
///
/// Usage:
///   D.Log("[Score] Respawn reward granted");
///   D.Log("[Race] Started. Unranked=" + unranked);
///   D.Warn("[NPR] Boost disabled mid-race: flags cleared");
///   D.LogError("[Race] No start pad found");
///
/// Release values: UNITY_EDITOR = defined in editor, DEVELOPMENT_BUILD = dev builds only.
/// Plain Release build = neither → all D.* calls stripped, zero overhead.
/// </summary>
public static class D
{
    /// <summary>
    /// Several Conditional attributes combine with OR, so calls stay when either symbol is defined.
    /// </summary>
    [Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
    public static void Log(string msg) => UnityEngine.Debug.Log(msg);

    [Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
    public static void Warn(string msg) => UnityEngine.Debug.LogWarning(msg);

    [Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
    public static void LogError(string msg) => UnityEngine.Debug.LogError(msg);
}
