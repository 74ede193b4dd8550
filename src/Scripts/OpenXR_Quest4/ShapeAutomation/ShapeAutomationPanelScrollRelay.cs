/*
 * Passes wheel or stick scroll events to the panel controller, choosing the parameter browser or
 * the track-lane scroller by target. The scroll results are ignored.
 */
using UnityEngine.EventSystems;

public sealed class ShapeAutomationPanelScrollRelay : UnityEngine.MonoBehaviour, IScrollHandler
{
    public ShapeAutomationPanelController panelController;
    public ShapeAutomationPanelScrollTarget target;

    public void OnScroll(PointerEventData eventData)
    {
        if (eventData == null || panelController == null)
            return;

        switch (target)
        {
            case ShapeAutomationPanelScrollTarget.ParameterBrowser:
                panelController.TryScrollParameterBrowserFromScroll(eventData.scrollDelta, out _);
                break;
            case ShapeAutomationPanelScrollTarget.TrackList:
                panelController.TryScrollTrackLanesFromScroll(eventData.scrollDelta, out _);
                break;
        }

        // This runs whether or not the target matched a case, so a scroll over this object is
        // always consumed for the frame.
        UiInputGate.ConsumeCurrentFrame();
        eventData.Use();
    }
}
