/*
 * Shows or hides a scoreboard panel by setting a CanvasGroup's alpha, interactability and raycast
 * blocking together, with isOpen tracking the state. Start hides it. Each public method sets
 * visibility and then plays the toggle sound when a UISoundManager exists.
 */
using UnityEngine;

public class ScoreboardUI : MonoBehaviour
{
    [Header("References")]
    public CanvasGroup scoreboardPanel;

    private bool isOpen = false;

    void Start()
    {
        SetVisible(false);
    }

    public void ToggleScoreboard()
    {
        SetVisible(!isOpen);
        // The sound plays even when the call leaves the visibility unchanged.
        UISoundManager.Instance?.PlayScoreboardToggle();
    }

    public void OpenScoreboard()
    {
        SetVisible(true);
        UISoundManager.Instance?.PlayScoreboardToggle();
    }
    
    public void CloseScoreboard()
    {
        SetVisible(false);
        UISoundManager.Instance?.PlayScoreboardToggle();
    }

    private void SetVisible(bool visible)
    {
        isOpen = visible;
        scoreboardPanel.alpha = visible ? 1f : 0f;
        scoreboardPanel.interactable = visible;
        scoreboardPanel.blocksRaycasts = visible;
    }
}
