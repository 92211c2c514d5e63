// Stand-in for TextMeshPro (TMPro): plain working replacement so the game's scripts build and run
// outside Unity. Text is kept, not drawn. The <link="id">...</link> tags of a text are parsed into
// textInfo.linkInfo; since nothing is laid out, the link "under the pointer" is the one the host
// names with EventSystem.ClickLink. TMP_InputField keeps its text (cut to characterLimit) and the
// host ends an edit as the player would with Submit() (Enter) or EndEdit() (focus leaves).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        [SerializeField] string m_text = "";
        [System.NonSerialized] TMP_TextInfo parsed;

        public string text { get => m_text; set => m_text = value; }
        public float alpha { get { return color.a; } set { var c = color; c.a = value; color = c; } }

        /// <summary>The links of the current text, in order.</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                if (parsed == null || parsed.source != m_text) parsed = new TMP_TextInfo(m_text);
                return parsed;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_TextInfo
    {
        static readonly Regex LinkTag = new Regex("<link=(?:\"([^\"]*)\"|'([^']*)'|([^>]*))>");
        internal readonly string source;
        public TMP_LinkInfo[] linkInfo;

        internal TMP_TextInfo(string text)
        {
            source = text;
            var links = new List<TMP_LinkInfo>();
            if (text != null)
                foreach (Match m in LinkTag.Matches(text))
                {
                    string id = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                    links.Add(new TMP_LinkInfo(id));
                }
            linkInfo = links.ToArray();
        }
    }

    public struct TMP_LinkInfo
    {
        readonly string linkId;
        internal TMP_LinkInfo(string id) { linkId = id; }
        public string GetLinkID() => linkId;
    }

    public static class TMP_TextUtilities
    {
        // Set by EventSystem.ClickLink for the length of the click.
        internal static (TMP_Text text, string linkId) linkUnderPointer;

        /// <summary>
        /// The index in text.textInfo.linkInfo of the link under the pointer, or -1. Nothing is laid out,
        /// so position and camera are not used: the link is the one the host clicks with
        /// EventSystem.ClickLink(text, linkId).
        /// </summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (linkUnderPointer.text != text || linkUnderPointer.linkId == null) return -1;
            var links = text.textInfo.linkInfo;
            for (int i = 0; i < links.Length; i++)
                if (links[i].GetLinkID() == linkUnderPointer.linkId) return i;
            return -1;
        }
    }

    public class TMP_InputField : Selectable
    {
        [SerializeField] string m_Text = "";
        [SerializeField] int m_CharacterLimit;

        public UnityEvent<string> onEndEdit { get; set; } = new UnityEvent<string>();
        public UnityEvent<string> onSubmit { get; set; } = new UnityEvent<string>();

        /// <summary>As TMP: null becomes "", and a text longer than characterLimit (when above 0) is cut.</summary>
        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
                m_Text = value;
            }
        }

        public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = System.Math.Max(0, value); }

        /// <summary>Nothing has keyboard focus here, so this only stands for the call.</summary>
        public void ActivateInputField() { }

        /// <summary>Host call: the player presses Enter: onSubmit, then onEndEdit, with the text.</summary>
        public void Submit()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            onSubmit.Invoke(m_Text);
            onEndEdit.Invoke(m_Text);
        }

        /// <summary>Host call: the player leaves the field (clicks elsewhere): onEndEdit with the text.</summary>
        public void EndEdit()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            onEndEdit.Invoke(m_Text);
        }
    }

    /// <summary>
    /// As TMP: value is clamped to the options (from -1 when there is a placeholder) and does not
    /// move when there are no options. The host fills options and sets value.
    /// </summary>
    public class TMP_Dropdown : Selectable
    {
        [SerializeField] int m_Value;

        [System.Serializable]
        public class OptionData
        {
            public OptionData(string text) { }
        }

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public Graphic placeholder { get; set; }

        public int value
        {
            get => m_Value;
            set
            {
                if (value == m_Value || options.Count == 0) return;
                m_Value = Mathf.Clamp(value, placeholder != null ? -1 : 0, options.Count - 1);
            }
        }
    }
}
