/*
 * Turns pointer presses and drags on a scrub area into seeks of the panel controller's preview.
 * Each down or drag event converts the pointer to a 0 to 1 position across the area's width and
 * passes it to TrySeekPreviewVisibleNormalized, and every down, drag and up event is passed to
 * UiInputGate and marked used.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public sealed class ShapeAutomationTimelineScrubberView : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    public ShapeAutomationPanelController panelController;
    public RectTransform playheadRect;
    public RectTransform scrubAreaRect;
    private RectTransform RectTransform =>
        scrubAreaRect != null ? scrubAreaRect : transform as RectTransform;

    public void OnPointerDown(PointerEventData eventData)
    {
        ConsumePointer(eventData);
        SeekFromPointer(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        ConsumePointer(eventData);
        SeekFromPointer(eventData);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        ConsumePointer(eventData);
    }

    /// <summary>
    /// Seeks from code, reporting its own reason when there is no controller and otherwise passing
    /// back the controller's reason.
    /// </summary>
    public bool SeekVisibleNormalized(float visibleNormalizedTime, out string reason)
    {
        if (panelController == null)
        {
            reason = "Automation panel unavailable.";
            return false;
        }

        return panelController.TrySeekPreviewVisibleNormalized(visibleNormalizedTime, true, out reason);
    }

    public void MarkDirty()
    {
    }

    private void SeekFromPointer(PointerEventData eventData)
    {
        if (panelController == null || !TryReadPointer(eventData, out var visibleTime))
        {
            return;
        }

        panelController.TrySeekPreviewVisibleNormalized(visibleTime, true, out _);
    }

    private bool TryReadPointer(PointerEventData eventData, out float visibleNormalizedTime)
    {
        visibleNormalizedTime = 0f;
        var rect = RectTransform;
        if (eventData == null || rect == null)
        {
            return false;
        }

        // Fails when the screen point cannot be projected onto the rect's plane, in which case no
        // seek happens.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
            rect,
            eventData.position,
            eventData.pressEventCamera,
            out var localPoint))
        {
            return false;
        }

        // Example: a rect from -100 to 100 and a pointer at local x 50 give 0.75; points beyond
        // either edge clamp to 0 or 1.
        visibleNormalizedTime = Mathf.InverseLerp(rect.rect.xMin, rect.rect.xMax, localPoint.x);
        visibleNormalizedTime = Mathf.Clamp01(visibleNormalizedTime);
        return true;
    }

    private static void ConsumePointer(PointerEventData eventData)
    {
        UiInputGate.ConsumeCurrentFrame();
        eventData?.Use();
    }
}
