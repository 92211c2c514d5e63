using UnityEngine;
using TMPro;
using System.Collections;
using UnityEngine.UI;

public class ChatMessageItem : MonoBehaviour
{
    [Header("UI Assignments")]
    public Transform nameContainer; 
    public TextMeshProUGUI messageText;

    public PlayerNameClickable nameButtonPrefab; 

    [Tooltip("Extra pixel spacing between the name and the message")]
    public float textPadding = 5f;

    public void Setup(string displayName, string rawName, string message)
    {
        // Clear old clickable names
        foreach (Transform child in nameContainer) Destroy(child.gameObject);

        if (!string.IsNullOrEmpty(displayName) && nameButtonPrefab != null)
        {
            // 1. Snap the clickable name into the invisible RectTransform bounds
            PlayerNameClickable nameBtn = Instantiate(nameButtonPrefab, nameContainer);
            nameBtn.Bind(rawName, displayName);

            // 2. Recalculate the width of the container box instantly
            LayoutRebuilder.ForceRebuildLayoutImmediate(nameContainer as RectTransform);

            // 3. Get that exact width in points
            float nameWidth = (nameContainer as RectTransform).rect.width;

            // 4. Inject that pixel width plus padding directly into the <space> tag
            messageText.text = $"<space={(nameWidth + textPadding).ToString(System.Globalization.CultureInfo.InvariantCulture)}>: {EscapeRichText(message)}";
        }
        else
        {
            // A line without a sender is the game's own (the action log), whose colour and link tags must render.
            messageText.text = message;
        }

        // Force the vertical container size update
        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
        // Layout values are not final until the next frame, so the width is measured again after
        // one frame.
        StartCoroutine(LateRebuild());
    }

    // Breaks up '<' with a zero-width space so message text renders literally instead of as rich text tags
    private static string EscapeRichText(string text)
    {
        // A zero-width space after each '<' stops player text from forming tags while looking
        // unchanged.
        return string.IsNullOrEmpty(text) ? text : text.Replace("<", "<\u200B");
    }

    IEnumerator LateRebuild()
    {
        yield return null; // Wait for layout pass

        // This second rebuild catches any future resizing if the message 
        // wraps to a second line and needs slightly different space.
        if (nameContainer.childCount > 0)
        {
            float nameWidth = (nameContainer as RectTransform).rect.width;
            // This relies on the ": " prefix from Setup; the text is cut from the first colon
            // onward, which is the separator because escaped message text follows it.
            string originalMessage = messageText.text.Substring(messageText.text.IndexOf(':'));
            messageText.text = $"<space={nameWidth + textPadding}>{originalMessage}";
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(nameContainer as RectTransform);
        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
    }
}
