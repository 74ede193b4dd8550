/*
 * Lets a UI area drive a Slider directly: pointer presses and drags set the value from the
 * pointer's position along the slider's rect, and move (arrow/axis) events step it. Every handler
 * first resolves the slider and its rect and checks that the slider can be edited. Two statics
 * shared by all instances record which surface holds the pointer and which pointer id it holds.
 * Almost every path calls UiInputGate.ConsumeCurrentFrame, and Update keeps calling it each frame
 * while this surface holds the capture.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The very low order makes this Update run before components with a later execution order in the
/// same frame.
/// </summary>
[DefaultExecutionOrder(-10000)]
public sealed class DesktopSliderInputSurface : MonoBehaviour,
    IPointerDownHandler,
    IDragHandler,
    IPointerUpHandler,
    IEndDragHandler,
    IMoveHandler,
    ISelectHandler,
    IDeselectHandler
{
    private static DesktopSliderInputSurface activeSurface;
    /// <summary>
    /// int.MinValue means no particular pointer, so a release from any pointer id is accepted.
    /// </summary>
    private static int activePointerId = int.MinValue;

    public Slider targetSlider;
    public RectTransform valueRect;
    public float keyboardStepPercent = 0.02f;
    public float fineKeyboardStepMultiplier = 0.25f;

    /// <summary>
    /// Reports capture only while the capturing surface is still active and enabled.
    /// </summary>
    public static bool HasActivePointerCapture =>
        activeSurface != null && activeSurface.isActiveAndEnabled;

    private void Awake()
    {
        ResolveReferences();
    }

    private void OnEnable()
    {
        ResolveReferences();
    }

    private void Update()
    {
        if (activeSurface == this)
        {
            UiInputGate.ConsumeCurrentFrame();
        }
    }

    private void OnDisable()
    {
        ReleasePointerCapture();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        ResolveReferences();
        if (!CanEditSlider())
        {
            return;
        }

        CapturePointer(eventData);
        EventSystem.current?.SetSelectedGameObject(gameObject, eventData);
        SetSliderFromPointer(eventData);
        ConsumePointer(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        ResolveReferences();
        if (!CanEditSlider())
        {
            return;
        }

        CapturePointer(eventData);
        SetSliderFromPointer(eventData);
        ConsumePointer(eventData);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // Only the owning surface releases, and only for the captured pointer or when no id was
        // recorded. The event is consumed either way.
        if (activeSurface == this && (activePointerId == int.MinValue || activePointerId == eventData.pointerId))
        {
            ReleasePointerCapture();
        }

        ConsumePointer(eventData);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (activeSurface == this && (activePointerId == int.MinValue || activePointerId == eventData.pointerId))
        {
            ReleasePointerCapture();
        }

        ConsumePointer(eventData);
    }

    public void OnMove(AxisEventData eventData)
    {
        ResolveReferences();
        if (!CanEditSlider())
        {
            return;
        }

        float direction = eventData.moveDir switch
        {
            MoveDirection.Right or MoveDirection.Up => 1f,
            MoveDirection.Left or MoveDirection.Down => -1f,
            _ => 0f
        };

        if (Mathf.Approximately(direction, 0f))
        {
            return;
        }

        float range = Mathf.Max(0f, targetSlider.maxValue - targetSlider.minValue);
        // Whole-number sliders step by 1. Otherwise, on a 0..10 slider with keyboardStepPercent
        // 0.02, the step is 0.2, and 0.05 while Shift is held with the default multiplier 0.25.
        float step = targetSlider.wholeNumbers
            ? 1f
            : Mathf.Max(range * Mathf.Max(0.001f, keyboardStepPercent), 0.0001f);

        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
        {
            step *= Mathf.Clamp(fineKeyboardStepMultiplier, 0.01f, 1f);
        }

        targetSlider.value = Mathf.Clamp(
            targetSlider.value + direction * step,
            targetSlider.minValue,
            targetSlider.maxValue);

        UiInputGate.ConsumeCurrentFrame();
        eventData.Use();
    }

    public void OnSelect(BaseEventData eventData)
    {
        ResolveReferences();
        UiInputGate.ConsumeCurrentFrame();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        ReleasePointerCapture();
    }

    private void ResolveReferences()
    {
        if (targetSlider == null)
        {
            // The search includes inactive children, so a slider that is hidden at Awake is still
            // found.
            targetSlider = GetComponentInChildren<Slider>(true);
        }

        if (valueRect == null && targetSlider != null)
        {
            valueRect = targetSlider.transform as RectTransform;
        }

        // Forcing the Image to be a raycast target lets this object receive the pointer events it
        // handles.
        Image image = GetComponent<Image>();
        if (image != null)
        {
            image.raycastTarget = true;
        }
    }

    private bool CanEditSlider()
    {
        return targetSlider != null &&
               targetSlider.IsActive() &&
               targetSlider.IsInteractable() &&
               valueRect != null;
    }

    private void SetSliderFromPointer(PointerEventData eventData)
    {
        Camera eventCamera = eventData.pressEventCamera ?? eventData.enterEventCamera;
        // If the screen point can't be mapped into the rect, the slider keeps its value.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(valueRect, eventData.position, eventCamera, out Vector2 localPoint))
        {
            return;
        }

        Rect rect = valueRect.rect;
        Slider.Direction direction = targetSlider.direction;
        bool vertical = direction == Slider.Direction.BottomToTop || direction == Slider.Direction.TopToBottom;
        // A rect with near-zero size gives 0, i.e. the start of the slider. Example: xMin -100,
        // width 200 and local x 50 give 0.75, which is 7.5 on a 0..10 slider.
        float normalized = vertical
            ? (rect.height > 0.001f ? Mathf.InverseLerp(rect.yMin, rect.yMax, localPoint.y) : 0f)
            : (rect.width > 0.001f ? Mathf.InverseLerp(rect.xMin, rect.xMax, localPoint.x) : 0f);

        // Reversed directions flip the fraction, so the 0.75 above becomes 0.25, giving 2.5.
        if (direction == Slider.Direction.RightToLeft || direction == Slider.Direction.TopToBottom)
        {
            normalized = 1f - normalized;
        }

        float value = Mathf.Lerp(targetSlider.minValue, targetSlider.maxValue, Mathf.Clamp01(normalized));
        targetSlider.value = value;
    }

    private void CapturePointer(PointerEventData eventData)
    {
        activeSurface = this;
        // Without event data no pointer id is recorded, so any pointer's release will end the
        // capture.
        activePointerId = eventData != null ? eventData.pointerId : int.MinValue;
        UiInputGate.ConsumeCurrentFrame();
    }

    private void ReleasePointerCapture()
    {
        // A surface that doesn't own the capture leaves it alone, so disabling or deselecting
        // another surface can't clear it.
        if (activeSurface != this)
        {
            return;
        }

        activeSurface = null;
        activePointerId = int.MinValue;
        UiInputGate.ConsumeCurrentFrame();
    }

    private static void ConsumePointer(BaseEventData eventData)
    {
        UiInputGate.ConsumeCurrentFrame();
        // Null event data is tolerated: the frame is still consumed.
        eventData?.Use();
    }
}
