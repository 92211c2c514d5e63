/*
 * Sets this object's scale from its distance to a camera every LateUpdate, in edit mode too. It
 * uses the assigned camera or Camera.main.
 */
using UnityEngine;
[ExecuteAlways]
public class ScaleWithDistance : MonoBehaviour
{
    public Camera targetCamera;
    public float baseScale = 0.02f;
    public float scalePerMeter = 0.01f;
    public float minScale = 0.005f;
    public float maxScale = 0.1f;
    public float smoothTime = 0.06f;

    private Vector3 velocity;
    public void SetTargetCamera(Camera cam)
    {
        targetCamera = cam;
    }
    private void LateUpdate()
    {
        // The assigned camera, else Camera.main.
        Camera cam = targetCamera != null ? targetCamera : Camera.main;
        if (cam == null) return;

        float dist = Vector3.Distance(transform.position, cam.transform.position);

        // For example, at 5 m: 0.02 + 5 × 0.01 = 0.07. At 20 m the result of 0.22 is clamped to
        // 0.1.
        float s = Mathf.Clamp(baseScale + dist * scalePerMeter, minScale, maxScale);

        // The velocity carries over between frames, so the scale eases toward its target instead
        // of jumping.
        transform.localScale = Vector3.SmoothDamp(transform.localScale, Vector3.one * s, ref velocity, smoothTime);
    }
}
