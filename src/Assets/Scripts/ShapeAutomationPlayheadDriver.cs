/*
 * Positions a playhead RectTransform every frame so it follows the panel controller's preview
 * playback clock. Refresh reads the clock, folds the raw time into the sequence by loop mode,
 * normalizes it against the duration, then remaps it into the loop window so that the window spans
 * the scrub area's width. It runs on enable and in LateUpdate, and does nothing until the
 * controller, both rects and a clock are available.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class ShapeAutomationPlayheadDriver : MonoBehaviour
{
    public ShapeAutomationPanelController panelController;
    public RectTransform playheadRect;
    public RectTransform scrubAreaRect;
    public float playheadWidth = 3f;

    private void OnEnable()
    {
        Refresh();
    }

    private void LateUpdate()
    {
        Refresh();
    }

    public void Refresh()
    {
        if (panelController == null)
        {
            return;
        }

        // With no playhead assigned, this object's own RectTransform is moved instead; the scrub
        // area likewise falls back to the playhead's parent.
        var driverRect = playheadRect != null ? playheadRect : transform as RectTransform;
        if (driverRect == null)
        {
            return;
        }

        var scrubRect = scrubAreaRect != null ? scrubAreaRect : driverRect.parent as RectTransform;
        if (scrubRect == null || scrubRect.rect.width <= 1f)
        {
            return;
        }

        if (!panelController.TryGetPreviewPlaybackClock(
            out var playing,
            out var rawSeconds,
            out var durationSeconds,
            out var loopStart,
            out var loopEnd,
            out var loopMode))
        {
            return;
        }

        var sequenceSeconds = ResolveSequenceSeconds(rawSeconds, durationSeconds, loopMode);
        var normalizedSequenceTime = Mathf.Clamp01(sequenceSeconds / Mathf.Max(0.001f, durationSeconds));
        // Example: duration 4 and raw 5 in Loop give 1 second, or 0.25 normalized; with a loop
        // window of 0 to 0.5 that maps to 0.5, halfway across the scrub area.
        var visibleTime = Mathf.Clamp01(Mathf.InverseLerp(loopStart, loopEnd, normalizedSequenceTime));

        driverRect.anchorMin = new Vector2(0f, 1f);
        driverRect.anchorMax = new Vector2(0f, 1f);
        driverRect.pivot = new Vector2(0.5f, 1f);
        driverRect.sizeDelta = new Vector2(Mathf.Max(1f, playheadWidth), Mathf.Max(1f, scrubRect.rect.height));
        var anchored = new Vector2(visibleTime * scrubRect.rect.width, 0f);
        // When the playhead is a sibling of the scrub area rather than its child, the scrub area's
        // offset is added so both share one coordinate frame.
        if (driverRect.parent != scrubRect && driverRect.parent == scrubRect.parent)
        {
            anchored += scrubRect.anchoredPosition;
        }

        driverRect.anchoredPosition = anchored;
        // Being the last sibling draws the playhead above the other children.
        driverRect.SetAsLastSibling();
    }

    private static float ResolveSequenceSeconds(float rawSeconds, float durationSeconds, ShapeAutomationLoopMode loopMode)
    {
        var safeDuration = Mathf.Max(0.001f, durationSeconds);
        var raw = Mathf.Max(0f, rawSeconds);
        return loopMode switch
        {
            ShapeAutomationLoopMode.Loop => Mathf.Repeat(raw, safeDuration),
            ShapeAutomationLoopMode.PingPong => Mathf.PingPong(raw, safeDuration),
            ShapeAutomationLoopMode.Hold => Mathf.Clamp(raw, 0f, safeDuration),
            _ => raw >= safeDuration ? safeDuration : Mathf.Clamp(raw, 0f, safeDuration)
        };
    }
}
