using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// Attach to a full-screen invisible Image on top of your lobby background.
/// The Graphic Raycaster will detect clicks on it, and this script will fire.
/// Rotates the Character_Root instead of the Avatar so your bone offsets
/// (weapon socket, left hand grip) stay perfectly intact.
public class CharacterPreviewRotator : MonoBehaviour, IDragHandler, IPointerDownHandler
{
    [Header("Target — the character GO in world space")]
    public Transform characterRoot;

    [Header("Settings")]
    public float rotationSpeed = 0.5f;

    private Vector2 lastDragPos;

    public void OnPointerDown(PointerEventData eventData)
    {
        // Record the starting position when you click/tap
        lastDragPos = eventData.position;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (characterRoot == null) return;

        // How far your mouse/finger moved horizontally since last frame
        float deltaX = eventData.position.x - lastDragPos.x;

        // Rotate the parent on the Y axis
        characterRoot.Rotate(Vector3.up, -deltaX * rotationSpeed, Space.World);

        // Update position for next frame
        lastDragPos = eventData.position;
    }
}
