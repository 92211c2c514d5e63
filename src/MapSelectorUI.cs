/*
 * Uses a whole-number slider to pick a map index and keeps a text label showing that map's display
 * name. Start sets the slider's range to the configured names, and every value change updates the
 * label.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MapSelectorUI : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Slider mapSlider;
    [SerializeField] private TextMeshProUGUI mapNameLabel;

    [SerializeField] private string[] mapDisplayNames = { "Map 1", "Map 2", "Map 3", "Map 4" };

    private void Start()
    {
        // With no slider or no names, the slider is left unconfigured and no listener is added.
        if (mapSlider == null || mapDisplayNames.Length == 0) return;

        mapSlider.wholeNumbers = true;
        mapSlider.minValue     = 0;
        // With the four default names, the slider runs from 0 to 3.
        mapSlider.maxValue     = mapDisplayNames.Length - 1;
        mapSlider.value        = 0;

        mapSlider.onValueChanged.AddListener(OnSliderChanged);
        UpdateLabel((int)mapSlider.value);
    }

    private void OnDestroy()
    {
        if (mapSlider != null)
            mapSlider.onValueChanged.RemoveListener(OnSliderChanged);
        }

    private void OnSliderChanged(float value)
    {
        UpdateLabel((int)value);
    }

    private void UpdateLabel(int index)
    {
        if (mapNameLabel == null) return;
            // Shows "Unknown" for any index outside the names array.
            mapNameLabel.text = (index >= 0 && index < mapDisplayNames.Length)
                                 ? mapDisplayNames[index]
                                 : "Unknown";
    }

    public int GetSelectedMapIndex()
    {
        return (int)mapSlider.value;
    }

    public void SetMapIndex(int index)
    {
        if (mapSlider != null)
            mapSlider.value = Mathf.Clamp(index, 0, mapDisplayNames.Length - 1);
        }
}
