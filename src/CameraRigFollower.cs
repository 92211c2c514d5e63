/*
 * Moves this rig to the target's position every LateUpdate. It jumps straight there when the
 * target belongs to a locally owned network player, and eases there with SmoothDamp for any other
 * target.
 */
using UnityEngine;

public class CameraRigFollower : MonoBehaviour
{
    public Transform target;

    [Header("Smoothing Settings")]
    public bool enableSmoothing = true;

    [Range(0f, 0.2f)]
    public float smoothTime = 0.05f;

    private Vector3 _currentVelocity;

    private bool IsLocalOwnerTarget()
    {
        // The search includes the target itself and its parents. A missing target or controller
        // counts as not owned.
        var npc = target ? target.GetComponentInParent<NetworkPlayerController>() : null;
        return npc && npc.IsOwner;
    }

    private void LateUpdate()
    {
        if (target == null) return;

        Vector3 targetPos = target.position;

        if (IsLocalOwnerTarget())
        {
            // Local owner: follow the target directly without smoothing.
            transform.position = targetPos;
            return;
        }

        // The time is scaled by 1.2, so the default 0.05 gives 0.06 seconds. The velocity carries
        // over between frames.
        transform.position = Vector3.SmoothDamp(
            transform.position,
            targetPos,
            ref _currentVelocity,
            smoothTime * 1.2f
        );
    }
}
