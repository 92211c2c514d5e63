/*
 * Shows a two-point line from origin to an end point for previewDuration seconds, scrolling its
 * texture while visible, then hides it and resets the scroll.
 */
using UnityEngine;

public class PlayerAttackLaserPreview : MonoBehaviour
{
    public LineRenderer lr;
    public float previewDuration = 1;

    private float timer;

    private void Awake()
    {
        if (lr == null) lr = GetComponent<LineRenderer>();
        if (lr != null) lr.enabled = false; // start hidden
    }

    private void Update()
    {
        if (lr == null) return;

        if (timer > 0)
        {
            timer -= Time.deltaTime;
            if (timer <= 0) DisableLaser();
        }

        // Scroll texture for animated energy beam
        if (lr.enabled)
        {
            // Shifts the texture offset 2.5 units per second in the negative direction, animating
            // the beam while it is enabled.
            lr.material.mainTextureOffset += new Vector2(Time.deltaTime * -2.5f, 0);
        }
    }

    public void ShowLaser(Vector3 origin, Vector3 endPoint)
    {
        if (lr != null)
        {
            lr.enabled = true;
            lr.positionCount = 2;
            lr.SetPosition(0, origin);
            lr.SetPosition(1, endPoint);
            // Calling again before expiry restarts the full duration rather than adding to it.
            timer = previewDuration;
        }

        // Debug ray
        Debug.DrawRay(origin, endPoint - origin, Color.red, previewDuration);
    }

    private void DisableLaser()
    {
        if (lr != null)
        {
            lr.enabled = false;
            lr.positionCount = 0;
            lr.material.mainTextureOffset = Vector2.zero; // reset scroll
        }
    }
}
