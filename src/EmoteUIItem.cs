using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Attach to each emote row prefab in the inventory list.
// Handles: drag-to-slot equipping + single-click preview on the character model.
public class EmoteUIItem : MonoBehaviour,
    IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
{
    public string emoteId;
    public Image myIcon;
    public TMP_Text nameLabel;

    /// <summary>
    /// Captured when a drag begins. OnEndDrag restores its alpha, the only channel the drag dims.
    /// </summary>
    private Color originalColor;

    public void Setup(string id)
    {
        emoteId = id;
        if (nameLabel != null)
            nameLabel.text = id;
    }

    /// <summary>
    /// The ghost starts with this row's id even without an icon, so the drop equips this row.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
        EmoteManager.EmoteData data = EmoteManager.Instance.GetData(emoteId);
        EmoteSelectionMenu.Instance.StartGhostDrag(emoteId, data.icon, data.displayColor, eventData.position);
        if (myIcon != null)
        {
            originalColor = myIcon.color;
            Color dim = originalColor;
            dim.a = 0.5f;
            myIcon.color = dim;
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (myIcon != null)
        {
            Color c = myIcon.color;
            c.a = originalColor.a;
            myIcon.color = c;
        }
        // Restore the row's look before the drop is resolved, so the row is undimmed even when the
        // drop misses every slot.
        EmoteSelectionMenu.Instance.EndGhostDrag(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        EmoteSelectionMenu.Instance.UpdateGhostDrag(eventData.position);
    }

    // Single click → trigger preview on the character model in the center panel
    public void OnPointerClick(PointerEventData eventData)
    {
        // The controller is searched for on every click, not cached. When none exists the click
        // does nothing.
        EmotePreviewController preview = Object.FindFirstObjectByType<EmotePreviewController>();
        preview?.PreviewEmote(emoteId);
    }
}
