/*
 * A trigger volume that gives the entering player's PrototypeArcadeController (found on the
 * collider's parents) this zone's gravity vector, and sets it back to Vector3.down on exit.
 */
using UnityEngine;

public class GravityZone : MonoBehaviour
{
    [Header("Gravity Direction (normalized is fine)")]
    public Vector3 gravityVector = Vector3.down;

    private void OnTriggerEnter(Collider other)
    {
        var player = other.GetComponentInParent<PrototypeArcadeController>();
        if (player != null)
            player.SetCustomGravity(gravityVector);
    }

    private void OnTriggerExit(Collider other)
    {
        var player = other.GetComponentInParent<PrototypeArcadeController>();
        if (player != null)
            player.SetCustomGravity(Vector3.down);
    }
}
