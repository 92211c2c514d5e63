/*
 * Applies the character selection to the session, then opens the Play panel.
 */
using UnityEngine;

public class MainMenuController : MonoBehaviour
{
    [SerializeField] private CharacterSelectUI characterSelect;

    public void OnPlayClicked()
    {
        characterSelect?.ApplyToSession();
        MainMenuPanelManager.Instance?.OpenPlay();
    }
}
