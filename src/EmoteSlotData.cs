using UnityEngine;

// Attach to each slot GameObject in the Equipment panel.
// Stores which emote ID is currently equipped in this slot.
public class EmoteSlotData : MonoBehaviour
{
    /// <summary>
    /// An empty string means the slot holds nothing and is left out when the equipped list is
    /// saved.
    /// </summary>
    public string storedEmoteId;
}
