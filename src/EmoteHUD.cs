/*
 * Fills up to hudButtons.Length emote buttons from the player's equipped emote ids, and turns a
 * click into a play request on the local player's PlayerEmoteController. Ids come from
 * EmoteManager when one exists. Otherwise they come from a comma-separated PlayerPrefs string,
 * with plain white placeholder data. Slots past the end of the list, or with empty ids, are
 * hidden. The panel closes after any emote is chosen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Unity.Netcode;

public class EmoteHUD : MonoBehaviour
{
    [Header("UI References")]
    public GameObject emotePanel;         // Main emote dropdown panel
    public Button[] hudButtons;           // 5 slots: Shout, Joy, Rage, Struggle, Cry

    private void Start()
    {
        // Ensure the panel starts closed
        if (emotePanel != null) emotePanel.SetActive(false);
        RefreshHUD();
    }

    public void ToggleEmotePanel()
    {
        if (emotePanel == null) return;

        bool opening = !emotePanel.activeSelf;
        emotePanel.SetActive(opening);

        if (opening)
        {
            UISoundManager.Instance?.PlayPanelOpen();
            RefreshHUD(); // Re-load equipped emotes every time we open
        }
        else
        {
            UISoundManager.Instance?.PlayPanelClose();
        }
    }

    // Called when returning from the lobby or equipping new emotes
    public void RefreshHUD()
    {
        // A missing singleton is looked up in the scene on each refresh, so the HUD still works
        // when Instance has not been set yet.
        if (EmoteManager.Instance == null)
            EmoteManager.Instance = FindFirstObjectByType<EmoteManager>();

        List<string> equipped = EmoteManager.Instance != null
            ? EmoteManager.Instance.GetEquippedEmotes()
            : new List<string>(PlayerPrefs.GetString("EquippedEmotes", "").Split(','));

        for (int i = 0; i < hudButtons.Length; i++)
        {
            // If the player has an emote equipped for this slot
            if (i < equipped.Count && !string.IsNullOrEmpty(equipped[i]))
            {
                // Declared inside the loop so that each listener captures its own slot's id rather
                // than a shared variable.
                string id = equipped[i];
                EmoteManager.EmoteData d = EmoteManager.Instance != null
                    ? EmoteManager.Instance.GetData(id)
                    : new EmoteManager.EmoteData { id = id, displayColor = Color.white };

                hudButtons[i].gameObject.SetActive(true);

                // Set button icon + color
                Image img = hudButtons[i].GetComponent<Image>();
                if (img != null) { img.sprite = d.icon; img.color = d.displayColor; }

                // Set button text label
                TMP_Text txt = hudButtons[i].GetComponentInChildren<TMP_Text>();
                if (txt != null) txt.text = d.id;

                // Wire up the click — remove old listeners first to avoid duplicates
                hudButtons[i].onClick.RemoveAllListeners();
                hudButtons[i].onClick.AddListener(() =>
                {
                    UISoundManager.Instance?.PlayButtonClick();
                    RequestEmote(id);
                    // Close panel after selecting an emote
                    emotePanel.SetActive(false);
                    UISoundManager.Instance?.PlayPanelClose();
                });
            }
            else
            {
                // No emote equipped for this slot — hide it
                hudButtons[i].gameObject.SetActive(false);
            }
        }
    }

    private void RequestEmote(string id)
    {
        // Walk up to the local player character and pass the request through
        NetworkObject ownerObj = NetworkManager.Singleton.LocalClient.PlayerObject;
        if (ownerObj != null)
        {
            PlayerEmoteController emoteCtrl = ownerObj.GetComponent<PlayerEmoteController>();
            if (emoteCtrl != null)
                emoteCtrl.TryPlayEmote(id);
        }
    }
}
