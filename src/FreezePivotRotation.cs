/*
 * Resets local rotation every LateUpdate, so only the parent's rotation applies.
 */
using UnityEngine;

public class FreezePivotRotation : MonoBehaviour
{
    private void LateUpdate()
    {

        transform.localRotation = Quaternion.identity;
    }
}
