/*
 * Moves each assigned UI layer around the position it had in Awake. The vertical offset is a sine
 * of the layer's amplitude, and an optional horizontal cosine offset at 45% of that amplitude
 * turns the path into a flattened ellipse. Time accumulates unscaled, so the motion continues
 * while timeScale is zero, and disabling the component freezes the layers where they are.
 */
using UnityEngine;

/// <summary>
/// Applies independent oscillating movement (breathing/parallax) to UI layers in the main menu.
/// Each layer has its own amplitude, period, and phase offset.
/// </summary>
public class MainMenuParallaxController : MonoBehaviour
{
    [System.Serializable]
    public class ParallaxLayer
    {
        public RectTransform rectTransform;

        public float amplitude = 10f;

        public float period = 5f;

        public float phaseOffset = 0f;

        public bool driftHorizontal = true;

        [HideInInspector]
        public Vector2 basePosition;
    }

    [Header("Layers — back to front")]
    public ParallaxLayer layerGalaxy;
    public ParallaxLayer layerFarStructures;
    public ParallaxLayer layerParticlesBehind;
    public ParallaxLayer layerSphere;
    public ParallaxLayer layerParticlesFront;
    public ParallaxLayer layerStructures;
    public ParallaxLayer layerLogo;
    public ParallaxLayer layerSparkle;

    private ParallaxLayer[] _all;
    private float _time;

    private void Awake()
    {
        _all = new[]
        {
            layerGalaxy, layerFarStructures, layerParticlesBehind,
            layerSphere,
            layerParticlesFront, layerStructures, layerLogo, layerSparkle
        };

        // Null layers or layers without a RectTransform are skipped here and in Update.
        foreach (var layer in _all)
            if (layer?.rectTransform != null)
                layer.basePosition = layer.rectTransform.anchoredPosition;
    }

    private void Update()
    {
        _time += Time.unscaledDeltaTime;

        foreach (var layer in _all)
        {
            if (layer?.rectTransform == null) continue;

            // The layer completes one full cycle every period seconds. Example: period 5, time
            // 1.25 s and phase 0 give t = π/2, so offsetY equals amplitude and offsetX is zero.
            float t      = (_time / layer.period) * Mathf.PI * 2f + layer.phaseOffset;
            float offsetY = Mathf.Sin(t) * layer.amplitude;
            float offsetX = layer.driftHorizontal
                ? Mathf.Cos(t) * (layer.amplitude * 0.45f)
                : 0f;

            layer.rectTransform.anchoredPosition =
                layer.basePosition + new Vector2(offsetX, offsetY);
        }
    }

    public void PauseParallax()  => enabled = false;
    public void ResumeParallax() => enabled = true;
}
