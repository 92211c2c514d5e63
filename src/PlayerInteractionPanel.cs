/*
 * Shows a player's name and HP: Initialize writes the current values from the given PlayerState,
 * then subscribes so later networked changes rewrite the text, and OnDestroy removes those
 * handlers.
 */
using TMPro;
using UnityEngine;

public class PlayerInteractionPanel : MonoBehaviour
{
    public TMP_Text nameText;
    public TMP_Text hpText;

    private PlayerState boundState;

    public void Initialize(PlayerState state)
    {
        boundState = state;

        nameText.text = boundState.PlayerName.Value.ToString();
        hpText.text = boundState.HP.Value.ToString();

        boundState.PlayerName.OnValueChanged += OnNameChanged;
        boundState.HP.OnValueChanged += OnHpChanged;
    }

    void OnNameChanged(Unity.Collections.FixedString32Bytes oldV, Unity.Collections.FixedString32Bytes newV)
    {
        nameText.text = newV.ToString();
    }

    void OnHpChanged(int oldV, int newV)
    {
        hpText.text = newV.ToString();
    }

    void OnDestroy()
    {
        // No handlers were added when Initialize was never called, so removal is skipped.
        if (boundState != null)
        {
            try { boundState.PlayerName.OnValueChanged -= OnNameChanged; } catch { }
            try { boundState.HP.OnValueChanged -= OnHpChanged; } catch { }
        }
    }
}
