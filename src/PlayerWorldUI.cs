/*
 * Fills a player's world-space panel with name, HP, damage and defense texts and a normalized HP
 * slider, and shows an emote bubble that hides itself. Each emote restarts a three-second hide
 * timer. Call SetMaxHP before SetHP, because SetHP divides by the stored maximum.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class PlayerWorldUI : MonoBehaviour
{
    [Header("HP Bar")]
    public Slider hpBar;
    public TextMeshProUGUI hpBarText;   

    public TextMeshProUGUI nameText;
    public TextMeshProUGUI damageText;
    public TextMeshProUGUI defenseText;

    [Header("Emote Settings")]
    public GameObject emoteRoot; // Master container for the bubble
    public Image emoteIcon;      // Holds the sprite asset reference
    public TextMeshProUGUI bubbleText; 
    
    private int maxHp = 100;


    public void DisplayEmote(string emoteId)
    {
        if (emoteRoot == null || EmoteManager.Instance == null) return;

        // Use the registry to fetch asset data
        var data = EmoteManager.Instance.GetData(emoteId);

        // Apply Sprite and Color
        emoteIcon.sprite = data.icon;
        emoteIcon.color = data.displayColor;

        // Apply Text if applicable
        if (bubbleText != null)
            bubbleText.text = data.emoteText;

        emoteRoot.SetActive(true);

        // Clear previous timer and set new 3-second lifespan
        CancelInvoke("HideEmote");
        // Invoke finds the method by its name string, so renaming HideEmote would leave the bubble
        // shown.
        Invoke("HideEmote", 3f);
    }

    private void HideEmote()
    {
        if (emoteRoot != null) emoteRoot.SetActive(false);
    }

    /// <summary>
    /// The maximum is not set here, so the bar uses maxHp as it stands: 100 unless SetMaxHP ran
    /// first.
    /// </summary>
    public void Initialize(string playerName, int hp, int dmg, int def)
    {
        SetName(playerName);
        SetHP(hp);
        SetDamage(dmg);
        SetDefense(def);
    }

    public void SetName(string playerName)
    {
        nameText.text = playerName;
    }

    public void SetMaxHP(int max)
    {
        maxHp = max;
        // The slider's maximum is fixed at 1 because SetHP writes a fraction, not raw HP.
        if (hpBar != null)
            hpBar.maxValue = 1f; // 👈 Normalize
    }


    public void SetHP(int hp)
    {
        // Max(1, maxHp) avoids dividing by zero; for example, 45 of 90 gives 0.5.
        float normalized = (float)hp / Mathf.Max(1, maxHp);

        if (hpBar != null)
            hpBar.value = normalized; // 👈 0 → 1

        if (hpBarText != null) 
            hpBarText.text = $"{hp}/{maxHp}";
    }


    public void SetDamage(int dmg)
    {
        damageText.text = $"DMG: {dmg}";
    } 

    public void SetDefense(int def)
    {
        defenseText.text = $"DEF: {def}";
    }
}
