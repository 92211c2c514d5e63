/*
 * Lets a collider report its NetworkPlayerController, caching the first one found: an explicit
 * SetOwner value, a parent controller, or a player whose visual root contains this transform.
 */
using UnityEngine;

/// <summary>
/// Tags a child collider (for example hurt/body sphere) so physical targeting can resolve the owning networked player.
/// </summary>
public class CombatColliderOwner : MonoBehaviour
{
    public NetworkPlayerController owner;

    private void Awake()
    {
        TryResolve();
    }

    public void SetOwner(NetworkPlayerController npc)
    {
        owner = npc;
    }

    public NetworkPlayerController GetOwner()
    {
        if (owner != null)
        {
            return owner;
        }

        // A failed lookup leaves owner null, so each later call searches again instead of
        // returning a cached miss.
        TryResolve();
        return owner;
    }

    private void TryResolve()
    {
        if (owner != null)
        {
            return;
        }

        var direct = GetComponentInParent<NetworkPlayerController>();
        if (direct != null)
        {
            owner = direct;
            return;
        }

        // Fallback for colliders outside the player hierarchy: takes the first player whose
        // LocalVisualSmoother.visualRoot contains this transform.
        foreach (NetworkPlayerController candidate in NetworkPlayerController.AllPlayers)
        {
            var controller = candidate.GetComponentInChildren<PrototypeArcadeController>();
            if (controller == null)
            {
                continue;
            }

            var visual = controller.GetComponent<LocalVisualSmoother>();
            if (visual?.visualRoot == null)
            {
                continue;
            }

            if (transform.IsChildOf(visual.visualRoot))
            {
                owner = candidate;
                return;
            }
        }
    }
}
