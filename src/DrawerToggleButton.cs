using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps its own isOpen, which can diverge from the drawer when the drawer drops a request made
/// mid-slide.
/// </summary>
[RequireComponent(typeof(Button))]
public class DrawerToggleButton : MonoBehaviour
{
    public DrawerController drawer;
    public bool startOpen = false;

    [Header("Chevron (optional)")]
    public RectTransform chevron;
    public float chevronOpenAngle = 180f;   // rotated when open
    public float chevronClosedAngle = 0f;   // rotated when closed

    private Button btn;
    private bool isOpen;
	
	private float lastClickTime;
	private const float CLICK_COOLDOWN = 0.35f;

    private void Awake()
    {
        btn = GetComponent<Button>();
        btn.onClick.AddListener(OnClicked);
        isOpen = startOpen;
    }
	
	private void OnDestroy()
	{
		if (btn != null)
			btn.onClick.RemoveListener(OnClicked);
	}

    private void OnClicked()
    {
		// Taps within 0.35 s of the last accepted one are ignored, in real time, so a pause does not stop them.
		if (Time.unscaledTime - lastClickTime < CLICK_COOLDOWN)
			return;

		lastClickTime = Time.unscaledTime;
        SetState(!isOpen);
    }

    // One place to set state, toggle drawer, chevron, AND sfx
    public void SetState(bool open)
    {
        isOpen = open;
        // The sound and chevron update even when the drawer is null or ignores the request.
        drawer?.Toggle(open);
        UpdateChevron();

        // Play SFX just once, for any path (tap, external call, etc.)
        if (isOpen)
            UISoundManager.Instance?.PlayPanelOpen();
        else
            UISoundManager.Instance?.PlayPanelClose();
    }

    // Optional public helpers
    public void Open() => SetState(true);
    public void Close() => SetState(false);
    public void Toggle() => SetState(!isOpen);

    private void UpdateChevron()
    {
        if (chevron == null) return;
        chevron.localEulerAngles = new Vector3(0, 0, isOpen ? chevronOpenAngle : chevronClosedAngle);
    }
}
