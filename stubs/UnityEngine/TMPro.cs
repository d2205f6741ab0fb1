// Stand-in for the TextMeshPro package: text graphics with a preferred size estimated from the
// text, the input field and the dropdown. Nothing is drawn; the state is what the scripts and the
// host read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro {
    /// <summary>
    /// Text on a canvas. The preferred size is an estimate: half the font size a character of the
    /// longest line wide and 1.2 times the font size a line high, rich-text tags left out; empty
    /// text has no size.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic {
        private static readonly Regex s_tags = new("<[^>]*>");

        [SerializeField] protected string m_text = "";
        [SerializeField] protected float m_fontSize = 36f;

        public virtual string text { get => m_text; set => m_text = value; }

        public float fontSize { get => m_fontSize; set => m_fontSize = value; }

        private string[] Lines() => string.IsNullOrEmpty(m_text) ? Array.Empty<string>() : s_tags.Replace(m_text, "").Split('\n');

        public float preferredWidth => Lines().Select(l => l.TrimEnd('\r').Length).DefaultIfEmpty(0).Max() * m_fontSize * 0.5f;

        public float preferredHeight => Lines().Length * m_fontSize * 1.2f;
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>
    /// onValueChanged fires whenever the text changes, also when a script sets it.
    /// </summary>
    public class TMP_InputField : Selectable {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected string m_Text = "";
        [SerializeField] private OnChangeEvent m_OnValueChanged = new();

        public OnChangeEvent onValueChanged => m_OnValueChanged;

        public string text {
            get => m_Text;
            set {
                if (m_Text == value) return;
                m_Text = value ?? "";
                m_OnValueChanged.Invoke(m_Text);
            }
        }
    }

    /// <summary>
    /// A list of options and the chosen index. Nothing opens on screen: Show and Hide only set
    /// IsExpanded.
    /// </summary>
    public class TMP_Dropdown : Selectable {
        [Serializable]
        public class OptionData {
            [SerializeField] private string m_Text;
            [SerializeField] private Sprite m_Image;

            public OptionData() { }

            public OptionData(string text) => m_Text = text;

            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private TMP_Text m_CaptionText;
        [SerializeField] private List<OptionData> m_Options = new();
        [SerializeField] private int m_Value;
        [SerializeField] private DropdownEvent m_OnValueChanged = new();
        private bool _expanded;

        /// <summary>
        /// Shows the chosen option's text, set by RefreshShownValue.
        /// </summary>
        public TMP_Text captionText { get => m_CaptionText; set => m_CaptionText = value; }

        public List<OptionData> options {
            get => m_Options;
            set { m_Options = value; RefreshShownValue(); }
        }

        public DropdownEvent onValueChanged => m_OnValueChanged;

        /// <summary>
        /// Setting it clamps to the options and fires onValueChanged, unless it is unchanged or
        /// there are no options.
        /// </summary>
        public int value {
            get => m_Value;
            set => SetValue(value, true);
        }

        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        private void SetValue(int input, bool sendCallback) {
            if (input == m_Value || m_Options.Count == 0) return;
            m_Value = Mathf.Clamp(input, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue() {
            if (m_CaptionText == null) return;
            var data = m_Options.Count > 0 && m_Value >= 0 ? m_Options[Mathf.Clamp(m_Value, 0, m_Options.Count - 1)] : null;
            m_CaptionText.text = data?.text ?? "";
        }

        public void AddOptions(List<OptionData> options) {
            m_Options.AddRange(options);
            RefreshShownValue();
        }

        public void ClearOptions() {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        public bool IsExpanded => _expanded;

        public void Show() {
            if (isActiveAndEnabled) _expanded = true;
        }

        public void Hide() => _expanded = false;

        private void OnDisable() => _expanded = false;
    }
}
