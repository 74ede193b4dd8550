// Stand-in for Unity's UnityEngine.UI selectables (not Unity): values, clamping, events and their *WithoutNotify
// forms, clicks delivered through the EventSystems handlers. Colour transitions are not drawn.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
        public float fadeDuration;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    [Serializable]
    public struct Navigation
    {
        [Flags]
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
    }

    /// <summary>
    /// Unity's Selectable also handles pointer up, enter and exit and move events, and it tracks
    /// the hover and press state that drives its transitions. This stub implements only pointer
    /// down, select and deselect.
    /// </summary>
    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;

        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public bool interactable
        {
            get { return m_Interactable; }
            set
            {
                m_Interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
        }

        public Graphic targetGraphic
        {
            get { return m_TargetGraphic; }
            set { m_TargetGraphic = value; }
        }

        public Image image
        {
            get { return m_TargetGraphic as Image; }
            set { m_TargetGraphic = value; }
        }

        protected override void Awake()
        {
            if (m_TargetGraphic == null)
            {
                m_TargetGraphic = GetComponent<Graphic>();
            }
        }

        // Interactable unless switched off here or by an enclosing CanvasGroup (up to one that ignores its parents).
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
            {
                return false;
            }

            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !group.interactable)
                    {
                        return false;
                    }
                    if (group.enabled && group.ignoreParentGroups)
                    {
                        return true;
                    }
                }
            }
            return true;
        }

        public virtual void Select()
        {
            EventSystem system = EventSystem.current;
            if (system == null || system.alreadySelecting)
            {
                return;
            }
            system.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }
        }

        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get { return m_OnClick; }
            set { m_OnClick = value; }
        }

        private void Press()
        {
            if (IsActive() && IsInteractable())
            {
                m_OnClick.Invoke();
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Press();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] private bool m_IsOn;

        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get { return m_IsOn; }
            set { Set(value, true); }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            Set(value, false);
        }

        private void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value)
            {
                return;
            }
            // Unity's Toggle also fades its graphic in or out here and reports the change to its
            // ToggleGroup, even without notify. This stub only stores the value, so graphic is
            // never touched and there is no group.
            m_IsOn = value;
            if (sendCallback)
            {
                onValueChanged.Invoke(m_IsOn);
            }
        }

        private void InternalToggle()
        {
            if (IsActive() && IsInteractable())
            {
                isOn = !isOn;
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                InternalToggle();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            InternalToggle();
        }
    }

    /// <summary>
    /// Unity's Slider also takes pointer down, drag and move events to change the value. Here the
    /// value changes only through the value setters.
    /// </summary>
    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] protected float m_Value;
        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [SerializeField] private RectTransform m_FillRect;
        [SerializeField] private RectTransform m_HandleRect;

        public SliderEvent onValueChanged = new SliderEvent();

        public RectTransform fillRect { get { return m_FillRect; } set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get { return m_HandleRect; } set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get { return m_Direction; } set { m_Direction = value; UpdateVisuals(); } }

        public float minValue
        {
            get { return m_MinValue; }
            set { if (m_MinValue != value) { m_MinValue = value; Set(m_Value, true); UpdateVisuals(); } }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set { if (m_MaxValue != value) { m_MaxValue = value; Set(m_Value, true); UpdateVisuals(); } }
        }

        public bool wholeNumbers
        {
            get { return m_WholeNumbers; }
            set { if (m_WholeNumbers != value) { m_WholeNumbers = value; Set(m_Value, true); UpdateVisuals(); } }
        }

        public virtual float value
        {
            get { return m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; }
            set { Set(value, true); }
        }

        public float normalizedValue
        {
            get { return Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value); }
            set { this.value = Mathf.Lerp(minValue, maxValue, value); }
        }

        public virtual void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        protected virtual void Set(float input, bool sendCallback)
        {
            float newValue = Mathf.Clamp(input, minValue, maxValue);
            if (m_WholeNumbers)
            {
                newValue = Mathf.Round(newValue);
            }
            if (m_Value == newValue)
            {
                return;
            }
            m_Value = newValue;
            UpdateVisuals();
            if (sendCallback)
            {
                onValueChanged.Invoke(newValue);
            }
        }

        private void UpdateVisuals()
        {
            bool vertical = m_Direction == Direction.BottomToTop || m_Direction == Direction.TopToBottom;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float v = normalizedValue;
            // In Unity, a fill Image of Filled type gets its fillAmount set instead of anchors.
            // Here the anchors are always moved.
            if (m_FillRect != null)
            {
                float lo = reverse ? 1f - v : 0f;
                float hi = reverse ? 1f : v;
                m_FillRect.anchorMin = vertical ? new Vector2(0f, lo) : new Vector2(lo, 0f);
                m_FillRect.anchorMax = vertical ? new Vector2(1f, hi) : new Vector2(hi, 1f);
            }
            if (m_HandleRect != null)
            {
                float at = reverse ? 1f - v : v;
                m_HandleRect.anchorMin = vertical ? new Vector2(0f, at) : new Vector2(at, 0f);
                m_HandleRect.anchorMax = vertical ? new Vector2(1f, at) : new Vector2(at, 1f);
            }
        }
    }

    /// <summary>
    /// Unity's Scrollbar also moves its value by pointer drag, clicks on the track and move events.
    /// Here only the value setters change it.
    /// </summary>
    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [SerializeField] private float m_Value;
        [SerializeField] private float m_Size = 0.2f;
        [SerializeField] private int m_NumberOfSteps;

        public ScrollEvent onValueChanged = new ScrollEvent();

        public RectTransform handleRect { get { return m_HandleRect; } set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get { return m_Direction; } set { m_Direction = value; UpdateVisuals(); } }
        public float size { get { return m_Size; } set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public int numberOfSteps { get { return m_NumberOfSteps; } set { m_NumberOfSteps = value; Set(m_Value, true); } }

        public float value
        {
            get
            {
                float v = m_Value;
                if (m_NumberOfSteps > 1)
                {
                    v = Mathf.Round(v * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1);
                }
                return v;
            }
            set { Set(value, true); }
        }

        public virtual void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool sendCallback)
        {
            float previous = value;
            m_Value = Mathf.Clamp01(input);
            if (previous == value)
            {
                return;
            }
            UpdateVisuals();
            if (sendCallback)
            {
                onValueChanged.Invoke(value);
            }
        }

        private void UpdateVisuals()
        {
            if (m_HandleRect == null)
            {
                return;
            }
            bool vertical = m_Direction == Direction.BottomToTop || m_Direction == Direction.TopToBottom;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float movement = Mathf.Clamp01(value) * (1f - m_Size);
            float lo = reverse ? 1f - movement - m_Size : movement;
            float hi = reverse ? 1f - movement : movement + m_Size;
            m_HandleRect.anchorMin = vertical ? new Vector2(0f, lo) : new Vector2(lo, 0f);
            m_HandleRect.anchorMax = vertical ? new Vector2(1f, hi) : new Vector2(hi, 1f);
        }
    }

    /// <summary>
    /// Unity's ScrollRect drags, scrolls by wheel and runs elastic and inertial movement every
    /// frame. Here movementType, inertia, decelerationRate, scrollSensitivity and velocity are only
    /// stored. Content moves only through the normalized-position setters, and there is no
    /// horizontal scrollbar.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport
        }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Scrollbar m_VerticalScrollbar;

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public bool inertia = true;
        public float decelerationRate = 0.135f;
        public float scrollSensitivity = 1f;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public float verticalScrollbarSpacing;
        public Vector2 velocity;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();

        public Scrollbar verticalScrollbar
        {
            get { return m_VerticalScrollbar; }
            set
            {
                m_VerticalScrollbar?.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                m_VerticalScrollbar = value;
                m_VerticalScrollbar?.onValueChanged.AddListener(SetVerticalNormalizedPosition);
                UpdateScrollbar();
            }
        }

        private RectTransform viewRect => viewport != null ? viewport : transform as RectTransform;

        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set
            {
                SetNormalizedPosition(value.x, 0);
                SetNormalizedPosition(value.y, 1);
            }
        }

        public float horizontalNormalizedPosition
        {
            get { return GetNormalizedPosition(0); }
            set { SetNormalizedPosition(value, 0); }
        }

        public float verticalNormalizedPosition
        {
            get { return GetNormalizedPosition(1); }
            set { SetNormalizedPosition(value, 1); }
        }

        private void SetVerticalNormalizedPosition(float value)
        {
            SetNormalizedPosition(value, 1);
        }

        public void StopMovement()
        {
            velocity = Vector2.zero;
        }

        // Content and view bounds along one axis, both in the view's local space.
        private bool GetBounds(int axis, out float viewMin, out float viewSize, out float contentMin, out float contentSize)
        {
            viewMin = viewSize = contentMin = contentSize = 0f;
            RectTransform view = viewRect;
            if (content == null || view == null)
            {
                return false;
            }

            Rect viewLocal = view.rect;
            viewMin = axis == 0 ? viewLocal.xMin : viewLocal.yMin;
            viewSize = axis == 0 ? viewLocal.width : viewLocal.height;

            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            float min = float.MaxValue;
            float max = float.MinValue;
            foreach (Vector3 corner in corners)
            {
                Vector3 p = view.InverseTransformPoint(corner);
                float c = axis == 0 ? p.x : p.y;
                min = Mathf.Min(min, c);
                max = Mathf.Max(max, c);
            }
            contentMin = min;
            contentSize = max - min;
            return true;
        }

        private float GetNormalizedPosition(int axis)
        {
            if (!GetBounds(axis, out float viewMin, out float viewSize, out float contentMin, out float contentSize))
            {
                return 0f;
            }
            if (contentSize <= viewSize || Mathf.Approximately(contentSize, viewSize))
            {
                return viewMin > contentMin ? 1f : 0f;
            }
            return (viewMin - contentMin) / (contentSize - viewSize);
        }

        private void SetNormalizedPosition(float value, int axis)
        {
            if (!GetBounds(axis, out float viewMin, out float viewSize, out float contentMin, out float contentSize))
            {
                return;
            }
            float hiddenLength = contentSize - viewSize;
            float contentBoundsMinPosition = viewMin - value * hiddenLength;
            float delta = contentBoundsMinPosition - contentMin;
            if (Mathf.Abs(delta) <= 0.01f)
            {
                return;
            }
            Vector2 position = content.anchoredPosition;
            if (axis == 0)
            {
                position.x += delta;
            }
            else
            {
                position.y += delta;
            }
            content.anchoredPosition = position;
            velocity = Vector2.zero;
            UpdateScrollbar();
            // Unity raises onValueChanged from its per-frame update once it sees the content
            // moved. This stub raises it at once, inside the setter.
            onValueChanged.Invoke(normalizedPosition);
        }

        private void UpdateScrollbar()
        {
            if (m_VerticalScrollbar != null && GetBounds(1, out float _, out float viewSize, out float _, out float contentSize))
            {
                m_VerticalScrollbar.size = contentSize > 0f ? Mathf.Clamp01(viewSize / contentSize) : 1f;
                m_VerticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
            }
        }
    }

    /// <summary>
    /// Unity's InputField edits text from keyboard input with a caret, validation, character limit
    /// and content type. Here text changes only through the text setters.
    /// </summary>
    public class InputField : Selectable
    {
        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        private string m_Text = string.Empty;

        public Text textComponent;
        public Graphic placeholder;
        public LineType lineType;
        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        public bool isFocused { get; private set; }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        private void SetText(string value, bool sendCallback)
        {
            value = value ?? string.Empty;
            if (lineType == LineType.SingleLine)
            {
                value = value.Replace("\n", string.Empty).Replace("\t", string.Empty);
            }
            if (m_Text == value)
            {
                return;
            }
            m_Text = value;
            if (textComponent != null)
            {
                textComponent.text = m_Text;
            }
            if (placeholder != null)
            {
                placeholder.enabled = m_Text.Length == 0;
            }
            if (sendCallback)
            {
                onValueChanged.Invoke(m_Text);
            }
        }

        public void ActivateInputField()
        {
            if (IsActive() && IsInteractable())
            {
                // Unity's ActivateInputField only requests focus, and isFocused turns true on the
                // next update. Here it turns true at once.
                isFocused = true;
            }
        }

        public void DeactivateInputField()
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
        }
    }
}
