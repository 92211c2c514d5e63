using UnityEngine;

/// <summary>
/// Base of every gravity field (sphere, plane, loop, spline). An enabled source registers itself
/// with CustomGravity, which sums or prioritises what the sources give at a point.
/// </summary>
public abstract class GravitySource : MonoBehaviour
{
    [Tooltip("Above zero, the strongest source of the highest priority overrides the summed others.")]
    public int priority = 0;

    [Tooltip("This source only counts while the player is sprinting.")]
    public bool requiresSprint = false;

    public virtual Vector3 GetGravity(Vector3 position)
    {
        return Vector3.zero;
    }

    private void OnEnable()
    {
        CustomGravity.Register(this);
    }

    private void OnDisable()
    {
        CustomGravity.Unregister(this);
    }
}
