using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Draws a short-lived line from an attack origin, shown only on the owning client and hidden again
/// after visibleTime seconds.
/// </summary>
[RequireComponent(typeof(LineRenderer))]
public class AttackDebugRay : NetworkBehaviour
{
    public bool debugRay = true;           // Enable/disable debug ray
    public float rayLength = 10f;          // Max length of the ray
    public float visibleTime = 0.05f;      // How long the ray remains visible

    private LineRenderer lr;
    private float timer;

    private void Awake()
    {
        lr = GetComponent<LineRenderer>();
        lr.positionCount = 2;
        lr.startWidth = 0.03f;
        lr.endWidth = 0.03f;
        lr.enabled = false; // Start invisible
    }

    private void Update()
    {
        // The timer only counts down on the owner, matching ShowRay, which never starts it
        // elsewhere.
        if (!IsOwner) return; // Only draw for the local player

        if (timer > 0f)
        {
            timer -= Time.deltaTime;
            if (timer <= 0f) lr.enabled = false;
        }
    }

    public void ShowRay(Vector3 origin, Vector3 dir)
    {
        if (!debugRay || !IsOwner) return;

        lr.enabled = true;
        lr.SetPosition(0, origin);
        // The direction is normalized so the line is always rayLength long whatever the input
        // magnitude.
        lr.SetPosition(1, origin + dir.normalized * rayLength);

        timer = visibleTime;
    }
}
