/*
 * Opens the chat context menu for the link ID of whatever TMP link a click hits, and ignores
 * clicks that miss a link or hit one with an empty ID.
 */
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;

[RequireComponent(typeof(TMP_Text))]
public class TextLinkHandler : MonoBehaviour, IPointerClickHandler
{
    private TMP_Text tmp;
    private void Awake() { tmp = GetComponent<TMP_Text>(); }

    public void OnPointerClick(PointerEventData eventData)
    {
        int linkIndex = TMP_TextUtilities.FindIntersectingLink(
            tmp, eventData.position, null);

        if (linkIndex < 0) return;

        string linkID = tmp.textInfo.linkInfo[linkIndex].GetLinkID();
        if (string.IsNullOrEmpty(linkID)) return;

        if (ChatContextMenu.Instance != null)
            ChatContextMenu.Instance.Show(linkID, eventData.position);
    }
}
