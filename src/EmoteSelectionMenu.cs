/*
 * Runs the emote loadout screen: a scrolling list of every emote plus a fixed row of equipped
 * slots. On Start the list is rebuilt from EmoteManager's catalogue and the slots are filled from
 * the saved equipped ids. Dragging an item moves a ghost icon with the pointer. On release a
 * raycast looks for an object on the UI_EmoteSlot layer, writes the dragged id into that slot and
 * saves all slots again. EmoteUIItem drives the three ghost-drag calls in order: start, update,
 * end.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class EmoteSelectionMenu : MonoBehaviour
{
    /// <summary>
    /// Each Awake overwrites this, so with several menus the last one to wake is the one items talk
    /// to.
    /// </summary>
    public static EmoteSelectionMenu Instance;

    [Header("Ghost Drag Settings")]
    public Image ghostIcon;
    private string currentDraggingId;

    [Header("Containers")]
    public Transform availableContent;
    public Transform[] equippedSlots;

    [Header("Prefabs")]
    public GameObject emoteItemPrefab;

    /// <summary>
    /// NameToLayer returns -1 if the layer is not defined, in which case no raycast hit ever
    /// matches a slot.
    /// </summary>
    private int slotLayer;

    void Awake()
    {
        Instance = this;
        slotLayer = LayerMask.NameToLayer("UI_EmoteSlot");

        if (ghostIcon != null)
            ghostIcon.gameObject.SetActive(false);
    }

    /// <summary>
    /// Runs after the Awake calls of objects loaded with the scene, so EmoteManager's catalogue is
    /// ready when PopulateAvailableList reads it.
    /// </summary>
    void Start()
    {
        PopulateAvailableList();
        RefreshSlotsFromSave();
    }

    // ── Panel ─────────────────────────────────────────────────────────────

    public void OpenEmotePanel()
    {
        MainMenuPanelManager.Instance?.OpenEmotes();
        RefreshSlotsFromSave();
    }

    public void CloseEmotePanel()
    {
        MainMenuPanelManager.Instance?.CloseEmotes();
    }

    // ── List population ───────────────────────────────────────────────────

    void PopulateAvailableList()
    {
        // Destroy takes effect at the end of the frame, so the old rows stay until then but are
        // never reused.
        foreach (Transform child in availableContent)
            Destroy(child.gameObject);

        foreach (string id in EmoteManager.Instance.GetAllIDs())
        {
            GameObject item   = Instantiate(emoteItemPrefab, availableContent);
            EmoteUIItem uiItem = item.GetComponent<EmoteUIItem>();
            uiItem.Setup(id);

            EmoteManager.EmoteData data = EmoteManager.Instance.GetData(id);
            if (uiItem.myIcon != null)
            {
                uiItem.myIcon.sprite = data.icon;
                uiItem.myIcon.color  = data.displayColor;
            }
        }
    }

    // ── Slot display — driven entirely by EmoteManager (SaveManager backed) ─

    void RefreshSlotsFromSave()
    {
        if (EmoteManager.Instance == null) return;

        List<string> equipped = EmoteManager.Instance.GetEquippedEmotes();

        // Slot i shows the i-th saved id; if three ids are saved and there are five slots, slots 3
        // and 4 are cleared and drawn dimmed.
        for (int i = 0; i < equippedSlots.Length; i++)
        {
            if (equippedSlots[i] == null) continue;

            EmoteSlotData slotData  = equippedSlots[i].GetComponent<EmoteSlotData>();
            Transform     iconTrans = equippedSlots[i].Find("EquippedIcon");
            if (iconTrans == null) continue;

            Image icon = iconTrans.GetComponent<Image>();

            if (i < equipped.Count)
            {
                string id = equipped[i];
                if (slotData != null) slotData.storedEmoteId = id;

                EmoteManager.EmoteData data = EmoteManager.Instance.GetData(id);
                icon.sprite = data.icon;
                icon.color  = data.displayColor;
            }
            else
            {
                if (slotData != null) slotData.storedEmoteId = "";
                // A dark 30% alpha marks the slot as empty while keeping whatever sprite it last
                // held.
                icon.color = new Color(0, 0, 0, 0.3f);
            }
        }
    }

    // ── Ghost drag ────────────────────────────────────────────────────────

    public void UpdateGhostDrag(Vector2 position)
    {
        ghostIcon.transform.position = position;
    }

    public void EndGhostDrag(PointerEventData eventData)
    {
        ghostIcon.gameObject.SetActive(false);

        var results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, results);

        // Releasing over empty space equips nothing, and the ghost is already hidden at this
        // point.
        if (results.Count == 0) return;

        foreach (RaycastResult hit in results)
        {
            // The first result on the slot layer wins, in the order EventSystem returns its
            // results.
            if (hit.gameObject.layer == slotLayer)
            {
                UpdateSlot(hit.gameObject.transform, currentDraggingId);
                return;
            }
        }
    }

    public void StartGhostDrag(string id, Sprite iconSprite, Color iconColor, Vector2 position)
    {
        // Stored before the null check, so the drop equips the right emote even when no ghost
        // image is set up.
        currentDraggingId = id;
        if (ghostIcon == null) return;

        ghostIcon.sprite          = iconSprite;
        ghostIcon.color           = iconColor;
        ghostIcon.transform.position = position;
        ghostIcon.gameObject.SetActive(true);
        // The ghost is kept from being reported as a raycast hit while it follows the pointer.
        ghostIcon.raycastTarget   = false;
    }

    void UpdateSlot(Transform hitTransform, string id)
    {
        // Searching parents lets a drop on any child of a slot, such as its icon, reach the slot
        // itself.
        EmoteSlotData slotData = hitTransform.GetComponentInParent<EmoteSlotData>();
        if (slotData == null) return;

        Transform     iconContainer = slotData.transform.Find("EquippedIcon");
        if (iconContainer == null) return;

        Image         targetIcon = iconContainer.GetComponent<Image>();
        slotData.storedEmoteId   = id;

        EmoteManager.EmoteData data = EmoteManager.Instance.GetData(id);
        targetIcon.sprite = data.icon;
        targetIcon.color  = data.displayColor;

        // Forces full opacity so a slot dimmed to 0.3 alpha when empty shows the new icon clearly,
        // whatever alpha the emote's colour has.
        Color c = targetIcon.color;
        c.a = 1f;
        targetIcon.color = c;

        SaveCurrentConfiguration();
    }

    /// <summary>
    /// Empty slots are skipped, so the saved list is compacted: if only the second slot holds Wave,
    /// ["Wave"] is saved, and the next refresh shows Wave in the first slot.
    /// </summary>
    public void SaveCurrentConfiguration()
    {
        var ids = new List<string>();
        foreach (Transform slot in equippedSlots)
        {
            if (slot == null) continue;
            EmoteSlotData data = slot.GetComponent<EmoteSlotData>();
            if (data != null && !string.IsNullOrEmpty(data.storedEmoteId))
                ids.Add(data.storedEmoteId);
        }
        EmoteManager.Instance.SaveEquippedEmotes(ids);
    }
}
