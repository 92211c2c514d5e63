using Unity.Netcode;
using UnityEngine;
using Unity.Collections;

/// <summary>
/// Script placed on the same GameObject as your Animator component.
/// Bridges Animation Events on the model to PrototypeArcadeController methods.
/// 
/// Unity propagates animation events through the GameObject hierarchy —
/// the clip is on your model root child, so the Animator (and its events)
/// live there, NOT on the PlayerRoot. This script handles that gap.
/// </summary>
public class AnimationEventBridge : MonoBehaviour
{
    /// <summary>
    /// Stays null until SetArcade is called; the null-conditional calls make events before that do
    /// nothing.
    /// </summary>
    private PrototypeArcadeController arcade;

    private void Awake()
    {
        // arcade stays null until SetArcade is called.
    }

    // ── Called by Animation Events ────────────────

    public void OnSwingStart()
    {
        // Animation Events call these by method name, so renaming one breaks the clip event that
        // uses it.
        arcade?.OnSwingStart();
    }

    public void OnSwingEnd()
    {
        arcade?.OnSwingEnd();
    }

    public void OnMeleeHitFrame()
    {
        arcade?.OnMeleeHitFrame();
    }

    // ── Late binding ──────────────────────────────
    // Sets the controller that animation events are forwarded to.
    public void SetArcade(PrototypeArcadeController arcadeController)
    {
        // Passing null turns forwarding off again.
        arcade = arcadeController;
    }
}
