/*
 * Turns this object to face along the view from the main camera every LateUpdate, in edit mode
 * too, and shows or hides its first child. Visibility compares how far the object and the camera
 * are from the linked sphere's centre. Rotation uses the local player's arcade controller up axis
 * when one is found, otherwise world up.
 */
using UnityEngine;
[ExecuteAlways]
public class BillboardToCamera : MonoBehaviour
{
    [Header("Sphere Culling")]
    public bool useSphereVisibility = false;
    public GravitySphere linkedSphere;

    public bool lockToGravityPlane = true;
    public float smoothTime = 0.06f;

    private bool ShouldBeVisible()
    {
        // With the check turned off or no sphere linked, the object stays visible.
        if (!useSphereVisibility || linkedSphere == null)
            return true;

        Camera cam = Camera.main;
        if (cam == null) return true;

        float tagDistToSphere = Vector3.Distance(transform.position, linkedSphere.transform.position);
        float camDistToSphere = Vector3.Distance(cam.transform.position, linkedSphere.transform.position);

        float outerRadius = linkedSphere.OuterRadius;
        float innerRadius = linkedSphere.InnerRadius;

        bool tagOutside = tagDistToSphere >= outerRadius;
        bool camOutside = camDistToSphere >= outerRadius;
        bool tagInside = tagDistToSphere <= innerRadius;
        bool camInside = camDistToSphere <= innerRadius;

        // Both must be on the same side. With outer 10 and inner 8, an object at 12 and a camera
        // at 9 hide it, because 9 is in neither range.
        if (tagOutside && camOutside)
            return true;

        if (tagInside && camInside)
            return true;

        return false;
    }

    private void LateUpdate()
    {
        bool shouldShow = ShouldBeVisible();

        // Only the first child is toggled. This object stays active, so LateUpdate keeps running
        // and can show the child again.
        if (transform.childCount > 0)
        {
            transform.GetChild(0).gameObject.SetActive(shouldShow);
        }

        if (!shouldShow) return;

        Camera cam = Camera.main;
        if (cam == null) return;

        Vector3 gravityAxis = Vector3.up;

        NetworkPlayerController localPlayer = NetworkPlayerController.GetLocalOwner();
        if (localPlayer != null)
        {
            PrototypeArcadeController arcade = localPlayer.GetComponentInChildren<PrototypeArcadeController>();
            if (arcade != null) gravityAxis = arcade.upAxis;
        }

        // This points from the camera to the object, so the forward axis faces the way the camera
        // looks.
        Vector3 desiredLookDirection = transform.position - cam.transform.position;

        if (lockToGravityPlane)
        {
            // Removing the part along the gravity axis keeps the billboard upright, so it only
            // turns around that axis.
            desiredLookDirection = Vector3.ProjectOnPlane(desiredLookDirection, gravityAxis);
        }

        // After projection this is near zero when the camera sits on the object's gravity axis,
        // and LookRotation cannot take a zero vector.
        if (desiredLookDirection.sqrMagnitude < 0.0001f) return;

        Quaternion targetRotation = Quaternion.LookRotation(desiredLookDirection, gravityAxis);

        if (smoothTime <= 0f)
        {
            transform.rotation = targetRotation;
        }
        else
        {
            // A larger smoothTime turns it faster. At 0.06 and 60 fps, each frame moves about 5.8%
            // of the remaining angle.
            transform.rotation = Quaternion.Lerp(
                transform.rotation,
                targetRotation,
                1f - Mathf.Exp(-smoothTime * Time.deltaTime * 60f)
            );
        }
    }
}
