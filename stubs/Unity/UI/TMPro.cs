// Stand-in for the TextMesh Pro package (TMPro), not TextMesh Pro: text components hold their text and style
//; the input field keeps its text, caret, focus and events.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
        PreserveWhitespace = 2,
        PreserveWhitespaceNoWrap = 3
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3,
        ScrollRect = 4,
        Page = 5,
        Linked = 6
    }

    public abstract class TMP_Asset : ScriptableObject { }

    public class TMP_FontAsset : TMP_Asset
    {
        /// <summary>
        /// Returns an asset that carries only a name, with no atlas texture, material or glyph
        /// data, unlike TextMesh Pro, which builds a dynamic SDF atlas from the font.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null)
            {
                return null;
            }
            TMP_FontAsset asset = CreateInstance<TMP_FontAsset>();
            asset.name = font.name + " SDF";
            return asset;
        }
    }

    public class TMP_Settings : ScriptableObject
    {
        private static TMP_Settings s_Instance;

        [SerializeField] private TMP_FontAsset m_defaultFontAsset;

        /// <summary>
        /// Nothing here assigns s_Instance, so instance stays null, defaultFontAsset reads null and
        /// its setter does nothing; TextMesh Pro instead loads its settings asset from Resources on
        /// first access.
        /// </summary>
        public static TMP_Settings instance => s_Instance;

        public static TMP_FontAsset defaultFontAsset
        {
            get { return s_Instance != null ? s_Instance.m_defaultFontAsset : null; }
            set
            {
                if (s_Instance != null)
                {
                    s_Instance.m_defaultFontAsset = value;
                }
            }
        }

        public static TMP_Settings GetSettings()
        {
            return instance;
        }

        public static TMP_FontAsset GetFontAsset()
        {
            return defaultFontAsset;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_text = string.Empty;

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);

        public virtual string text
        {
            get { return m_text; }
            set
            {
                value = value ?? string.Empty;
                if (m_text != value)
                {
                    m_text = value;
                    // Only the dirty flag is set: this stub lays out no glyphs and builds no text
                    // mesh, unlike TextMesh Pro.
                    SetVerticesDirty();
                }
            }
        }

        public bool enableWordWrapping
        {
            get { return textWrappingMode == TextWrappingModes.Normal; }
            set { textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        }

        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            if (font == null)
            {
                font = TMP_Settings.defaultFontAsset;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public class SelectionEvent : UnityEvent<string> { }

        private string m_Text = string.Empty;
        private int m_Caret;
        private int m_Anchor;
        private int m_Focus;
        private int m_ActivatedFrame = -1;

        public TMP_Text textComponent;
        public Graphic placeholder;
        public RectTransform textViewport;
        /// <summary>
        /// Here contentType only masks Password text with asterisks; typed characters are not
        /// filtered or validated for the number, pin, name or email types as TextMesh Pro does.
        /// </summary>
        public ContentType contentType;
        public LineType lineType;
        public int characterLimit;
        public bool readOnly;
        public bool shouldHideMobileInput;
        public OnValidateInput onValidateInput;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();

        public bool isFocused { get; private set; }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public int caretPosition
        {
            get { return m_Caret; }
            set { m_Caret = ClampPosition(value); m_Anchor = m_Focus = m_Caret; }
        }

        public int selectionAnchorPosition
        {
            get { return m_Anchor; }
            set { m_Anchor = ClampPosition(value); }
        }

        public int selectionFocusPosition
        {
            get { return m_Focus; }
            set { m_Focus = ClampPosition(value); }
        }

        private int ClampPosition(int position)
        {
            return Mathf.Clamp(position, 0, m_Text.Length);
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        private void SetText(string value, bool sendCallback)
        {
            value = (value ?? string.Empty).Replace("\0", string.Empty);
            if (characterLimit > 0 && value.Length > characterLimit)
            {
                value = value.Substring(0, characterLimit);
            }
            if (m_Text == value)
            {
                return;
            }
            m_Text = value;
            m_Caret = ClampPosition(m_Caret);
            m_Anchor = ClampPosition(m_Anchor);
            m_Focus = ClampPosition(m_Focus);
            if (sendCallback)
            {
                onValueChanged.Invoke(m_Text);
            }
            ForceLabelUpdate();
        }

        public void ForceLabelUpdate()
        {
            if (textComponent != null)
            {
                textComponent.text = contentType == ContentType.Password ? new string('*', m_Text.Length) : m_Text;
            }
            if (placeholder != null)
            {
                placeholder.enabled = m_Text.Length == 0;
            }
        }

        public void MoveTextEnd(bool shift)
        {
            m_Focus = m_Caret = m_Text.Length;
            if (!shift)
            {
                m_Anchor = m_Caret;
            }
        }

        public void ReleaseSelection()
        {
            m_Anchor = m_Focus = m_Caret;
        }

        public void ActivateInputField()
        {
            if (isFocused || !IsActive() || !IsInteractable())
            {
                return;
            }
            // Focus takes effect at once in this stub, whereas TextMesh Pro defers activation to
            // the field's next update, so there isFocused is still false right after the call.
            isFocused = true;
            m_ActivatedFrame = Time.frameCount;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
            m_Anchor = 0;
            m_Focus = m_Caret = m_Text.Length;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            if (clearSelection)
            {
                ReleaseSelection();
            }
            onEndEdit.Invoke(m_Text);
        }

        // Keys typed this frame (Input.inputString) edit the focused field at its selection, as Unity's key events do;
        // a field activated this frame takes keys from its next update.
        private void LateUpdate()
        {
            if (!isFocused || readOnly || m_ActivatedFrame == Time.frameCount)
            {
                return;
            }
            foreach (char typed in Input.inputString)
            {
                if (!isFocused)
                {
                    break;
                }
                Type(typed);
            }
        }

        /// <summary>
        /// Only backspace and newline are treated as editing keys here; caret movement, Delete and
        /// clipboard shortcuts, which TextMesh Pro handles, are not.
        /// </summary>
        private void Type(char c)
        {
            int start = Mathf.Min(m_Anchor, m_Focus);
            int end = Mathf.Max(m_Anchor, m_Focus);
            if (c == '\b')
            {
                Replace(start == end && start > 0 ? start - 1 : start, end, string.Empty);
                return;
            }
            if (c == '\n' && lineType != LineType.MultiLineNewline)
            {
                onSubmit.Invoke(m_Text);
                DeactivateInputField();
                return;
            }
            if (onValidateInput != null)
            {
                c = onValidateInput(m_Text, start, c);
            }
            if (c != '\0' && (characterLimit <= 0 || m_Text.Length - (end - start) < characterLimit))
            {
                Replace(start, end, c.ToString());
            }
        }

        private void Replace(int start, int end, string insert)
        {
            string edited = m_Text.Remove(start, end - start).Insert(start, insert);
            SetText(edited, true);
            caretPosition = start + insert.Length;
        }

        /// <summary>
        /// Unlike TextMesh Pro, neither OnSelect nor OnDeselect here calls the Selectable base
        /// method.
        /// </summary>
        public override void OnSelect(BaseEventData eventData)
        {
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            onDeselect.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                ActivateInputField();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            ActivateInputField();
        }
    }
}
