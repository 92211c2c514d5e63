/*
 * On a button click, writes the selected indices of both dropdowns to a text field, or an error
 * when the placeholder dropdown has no selection.
 */
using UnityEngine;

namespace TMPro.Examples
{
    public class DropdownSample : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI text = null;
        [SerializeField] private TMP_Dropdown dropdownWithoutPlaceholder = null;
        [SerializeField] private TMP_Dropdown dropdownWithPlaceholder = null;

        public void OnButtonClick()
        {
            // A value of -1 means nothing is selected; with values 2 and 0 the text becomes
            // "Selected values:" then "2 - 0".
            text.text = dropdownWithPlaceholder.value > -1 ?
                "Selected values:\n" + dropdownWithoutPlaceholder.value + " - " + dropdownWithPlaceholder.value :
                    "Error: Please make a selection";
        }
    }
}
