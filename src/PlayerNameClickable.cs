/*
 * Shows a possibly shortened player name on a button; when the button is clicked, it opens the
 * chat context menu for the full name at the pointer.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.InputSystem;

public class PlayerNameClickable : MonoBehaviour
{
    [SerializeField] private Button button;
    [SerializeField] private TMP_Text label;

    // The real name is always what we pass to callbacks — never the displayed text
    private string realPlayerName;

    // Clamp how many characters fit on screen (adjust to your font size / panel width)
    private const int MAX_DISPLAY_CHARS = 18;

    public void Bind(string realName, string displayName)
    {
        realPlayerName = realName;

        // Truncate only for display
        string truncated = displayName.Length > MAX_DISPLAY_CHARS
            ? displayName.Substring(0, MAX_DISPLAY_CHARS) + "…"
            : displayName;

        label.text = truncated;

        // Clearing first stops a reused, re-bound item from firing the handler more than once.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(OnClicked);
    }

    public void OnClicked()
    {
        if (ChatContextMenu.Instance != null)
        {
            // With no mouse (a touch-only device) the menu opens at the tapped name.
            Vector2 mousePos = Mouse.current != null ? Mouse.current.position.ReadValue() : (Vector2)transform.position;
            // Pass the real name, not the displayed (potentially truncated) text
            ChatContextMenu.Instance.Show(realPlayerName, mousePos);
        }
    }
}
