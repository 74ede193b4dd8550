/*
 * Draws a timeline scrub bar for the automation preview and turns clicks and drags on it into
 * seeks. The bar has a background, a rail, major, half and quarter second ticks, pooled
 * TextMeshPro time labels and a playhead. Every drawing and label pass reads the playback clock
 * from panelController. Pointer down and drag map the pointer's x to a fraction of the visible
 * window and ask the controller to seek there. LateUpdate rebuilds the labels and mesh every frame
 * while the clock is available. The view window, viewStart to viewEnd as fractions of the
 * duration, decides where each second lands in pixels.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The mesh is built entirely in OnPopulateMesh, and the pointer handlers make the whole bar a seek
/// surface.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class ShapeAutomationCurveScrubBarView : Graphic, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// When null, only the background lines are drawn, with no ticks or playhead, labels stay
    /// hidden and pointer events are only consumed.
    /// </summary>
    public ShapeAutomationPanelController panelController;
    public Color barColor = new Color(0.105f, 0.118f, 0.145f, 0.98f);
    public Color railColor = new Color(0.86f, 0.90f, 0.94f, 0.82f);
    public Color bottomEdgeColor = new Color(1f, 1f, 1f, 0.20f);
    public Color majorTickColor = new Color(0.92f, 0.95f, 0.98f, 0.95f);
    public Color halfTickColor = new Color(0.78f, 0.84f, 0.90f, 0.72f);
    public Color quarterTickColor = new Color(0.60f, 0.68f, 0.76f, 0.48f);
    public Color labelColor = new Color(0.86f, 0.91f, 0.96f, 0.92f);
    public Color headColor = new Color(0.92f, 0.95f, 0.98f, 1f);
    public Color headCenterLineColor = new Color(0.08f, 0.11f, 0.15f, 0.92f);
    /// <summary>
    /// OnPopulateMesh clamps this to at least 12 pixels and at most the bar width, falling back to
    /// 12 on bars narrower than that.
    /// </summary>
    public float playheadWidth = 34f;
    /// <summary>
    /// Minimum pixel gap between major ticks; it drives the major tick step and is the starting
    /// point for the label step.
    /// </summary>
    public float minimumMajorTickPixels = 24f;
    /// <summary>
    /// Half and quarter ticks appear only while the major step is 1 s and one subtick step covers
    /// at least this many pixels.
    /// </summary>
    public float minimumHalfTickPixels = 12f;
    public float minimumQuarterTickPixels = 6f;
    /// <summary>
    /// The label step climbs through NextLabelStep until labels are at least this far apart, unless
    /// the short-window shortcut picks 1 s.
    /// </summary>
    public float minimumLabelPixels = 64f;

    /// <summary>
    /// Label pool created on demand as children of this object; unused entries are deactivated,
    /// never destroyed.
    /// </summary>
    private readonly List<TMP_Text> tickLabels = new List<TMP_Text>();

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
        // Release only consumes the event; the last seek from down or drag stands.
        ConsumePointer(eventData);
    }

    private void LateUpdate()
    {
        // The clock's outputs are discarded; only whether a clock exists decides the per-frame
        // refresh that keeps the playhead moving during playback.
        if (panelController != null &&
            panelController.TryGetPreviewPlaybackClock(
                out _,
                out _,
                out _,
                out _,
                out _,
                out _))
        {
            RefreshTickLabels();
            SetVerticesDirty();
            return;
        }

        // The mesh is not marked dirty on this path, only the labels are hidden.
        HideTickLabels(0);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Builds labels right away so they do not wait for the first LateUpdate.
        RefreshTickLabels();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        HideTickLabels(0);
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect rect = rectTransform.rect;
        // vh was already cleared, so a rect of 1 pixel or less yields an empty mesh.
        if (rect.width <= 1f || rect.height <= 1f)
        {
            return;
        }

        AddRect(vh, rect, barColor);
        // A faint top highlight sits half a pixel inside so its 1-pixel thickness stays within the
        // rect.
        AddLine(vh, new Vector2(rect.xMin, rect.yMax - 0.5f), new Vector2(rect.xMax, rect.yMax - 0.5f), 1f, new Color(1f, 1f, 1f, 0.07f));

        // The rail sits 40% of the way up, and every tick rises from it toward the top.
        float railY = Mathf.Lerp(rect.yMin, rect.yMax, 0.4f);
        AddLine(vh, new Vector2(rect.xMin, railY), new Vector2(rect.xMax, railY), 2f, railColor);
        AddLine(vh, new Vector2(rect.xMin, rect.yMin), new Vector2(rect.xMax, rect.yMin), 1f, bottomEdgeColor);
        DrawTicks(vh, rect, railY);

        // The playhead is added last so it covers the ticks; without a clock it is skipped.
        if (!TryGetVisibleNormalizedPosition(out float normalized))
        {
            return;
        }

        // Example: 34 on a 300-pixel bar stays 34; on a 20-pixel bar it becomes 20; on an 8-pixel
        // bar it becomes 12.
        float headWidth = Mathf.Clamp(playheadWidth, 12f, Mathf.Max(12f, rect.width));
        float x = Mathf.Lerp(rect.xMin, rect.xMax, normalized);
        Rect headRect = new Rect(x - headWidth * 0.5f, rect.yMin, headWidth, rect.height);
        AddRect(vh, headRect, headColor);
        // A 2-pixel dark line centred on the head, inset 3 pixels at the top and the bottom.
        AddRect(vh, new Rect(x - 1f, headRect.yMin + 3f, 2f, Mathf.Max(1f, headRect.height - 6f)), headCenterLineColor);
    }

    private void DrawTicks(VertexHelper vh, Rect rect, float railY)
    {
        if (!TryGetTimelineWindow(out float durationSeconds, out float viewStart, out float viewEnd))
        {
            return;
        }

        // Example: a 60 s duration viewed from 0.25 to 0.5 is a 15 s window; on a 300-pixel bar
        // that gives 20 pixels per second.
        float visibleDurationSeconds = Mathf.Max(0.001f, (viewEnd - viewStart) * durationSeconds);
        float pixelsPerSecond = rect.width / visibleDurationSeconds;
        // Continuing the example, 15 s is over 12, so the minimum step is max(1, 24/20) = 1.2 s
        // and the ladder picks 2 s.
        float majorStep = ResolveMajorStepSeconds(pixelsPerSecond, visibleDurationSeconds);
        float startSeconds = viewStart * durationSeconds;
        float endSeconds = viewEnd * durationSeconds;
        // Major ticks run from the rail to 3 pixels below the top; a skip value of 0 disables
        // skipping.
        DrawTickSeries(
            vh,
            rect,
            startSeconds,
            endSeconds,
            durationSeconds,
            majorStep,
            0f,
            railY,
            rect.yMax - 3f,
            1.6f,
            majorTickColor);

        // Half ticks pass 1 as the skip value, so whole seconds, already drawn as majors, are not
        // drawn twice.
        if (ShouldDrawTimelineSubticks(
                pixelsPerSecond,
                0.5f,
                minimumHalfTickPixels,
                majorStep))
        {
            DrawTickSeries(
                vh,
                rect,
                startSeconds,
                endSeconds,
                durationSeconds,
                0.5f,
                1f,
                railY,
                Mathf.Lerp(rect.yMin, rect.yMax, 0.76f),
                1.15f,
                halfTickColor);
        }

        // Quarter ticks skip multiples of 0.5, leaving only the .25 and .75 positions, and are
        // shorter and thinner than half ticks.
        if (ShouldDrawTimelineSubticks(
                pixelsPerSecond,
                0.25f,
                minimumQuarterTickPixels,
                majorStep))
        {
            DrawTickSeries(
                vh,
                rect,
                startSeconds,
                endSeconds,
                durationSeconds,
                0.25f,
                0.5f,
                railY,
                Mathf.Lerp(rect.yMin, rect.yMax, 0.62f),
                0.85f,
                quarterTickColor);
        }
    }

    private void DrawTickSeries(
        VertexHelper vh,
        Rect rect,
        float startSeconds,
        float endSeconds,
        float durationSeconds,
        float stepSeconds,
        float skipMultiplesOfSeconds,
        float y0,
        float y1,
        float width,
        Color color)
    {
        // First multiple of the step at or after the start. The 0.0001 nudge keeps a start that
        // lies on a multiple from being pushed a step later by float error. Example: start 4, step
        // 2 gives ceil(1.99995) * 2 = 4.
        float firstSeconds = Mathf.Ceil((startSeconds - 0.0001f) / stepSeconds) * stepSeconds;
        // Seconds accumulate by repeated addition, and the end is included within the same
        // tolerance.
        for (float seconds = firstSeconds; seconds <= endSeconds + 0.0001f; seconds += stepSeconds)
        {
            if (seconds < -0.0001f || seconds > durationSeconds + 0.0001f)
            {
                continue;
            }
            // Skipping applies only when the skip value exceeds the step. Example with step 0.5
            // and skip 1: 2.0 gives a remainder of 0 and is skipped, while 2.5 gives 0.5 and is
            // drawn.
            if (skipMultiplesOfSeconds > stepSeconds &&
                Mathf.Abs(seconds / skipMultiplesOfSeconds - Mathf.Round(seconds / skipMultiplesOfSeconds)) < 0.001f)
            {
                continue;
            }

            float x = SecondsToLocalX(rect, seconds, durationSeconds);
            AddLine(vh, new Vector2(x, y0), new Vector2(x, y1), width, color);
        }
    }

    private void SeekFromPointer(PointerEventData eventData)
    {
        if (panelController == null || eventData == null)
        {
            return;
        }

        // If the pointer cannot be projected onto the rect's plane, no seek happens.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, eventData.pressEventCamera, out Vector2 localPoint))
        {
            return;
        }

        // The fraction is of the visible window, not the full duration; the seek's result is
        // ignored.
        float normalized = Mathf.InverseLerp(rectTransform.rect.xMin, rectTransform.rect.xMax, localPoint.x);
        panelController.TrySeekPreviewVisibleNormalized(Mathf.Clamp01(normalized), true, out _);
        // Labels and mesh update at once instead of waiting for LateUpdate.
        RefreshTickLabels();
        SetVerticesDirty();
    }

    private bool TryGetVisibleNormalizedPosition(out float visibleNormalizedPosition)
    {
        visibleNormalizedPosition = 0f;
        if (panelController == null ||
            !panelController.TryGetPreviewPlaybackClock(
                out bool playing,
                out float rawSeconds,
                out float durationSeconds,
                out float viewStart,
                out float viewEnd,
                out ShapeAutomationLoopMode loopMode))
        {
            return false;
        }

        // Raw clock time is folded into one pass of the sequence by loop mode, then divided by the
        // duration. Example: Loop, raw 25 s and duration 10 s give 5 s, which is 0.5.
        float durationNormalized = Mathf.Clamp01(ResolveSequenceSeconds(
                                                     rawSeconds,
                                                     durationSeconds,
                                                     loopMode) /
            Mathf.Max(0.001f, durationSeconds));
        // InverseLerp clamps, so a playhead outside the window pins to the nearer edge; with a
        // view of 0.25 to 0.75, 0.5 maps to 0.5.
        visibleNormalizedPosition = Mathf.Clamp01(Mathf.InverseLerp(viewStart, viewEnd, durationNormalized));
        return true;
    }

    private bool TryGetTimelineWindow(out float durationSeconds, out float viewStart, out float viewEnd)
    {
        durationSeconds = 0f;
        viewStart = 0f;
        viewEnd = 1f;
        if (panelController == null ||
            !panelController.TryGetPreviewPlaybackClock(
                out _,
                out _,
                out durationSeconds,
                out viewStart,
                out viewEnd,
                out _))
        {
            return false;
        }

        // Guards against a zero duration and out-of-range views. An empty or inverted window
        // returns false, so ticks are skipped and labels hidden.
        durationSeconds = Mathf.Max(0.001f, durationSeconds);
        viewStart = Mathf.Clamp01(viewStart);
        viewEnd = Mathf.Clamp01(viewEnd);
        return viewEnd > viewStart + 0.0001f;
    }

    private float ResolveMajorStepSeconds(float pixelsPerSecond, float visibleDurationSeconds)
    {
        return ResolveTimelineMajorTickStepForWindow(
            pixelsPerSecond,
            minimumMajorTickPixels,
            visibleDurationSeconds);
    }

    public static float ResolveTimelineMajorTickStepForWindow(
        float pixelsPerSecond,
        float minimumMajorTickPixels,
        float visibleDurationSeconds)
    {
        // Windows of 12 s or less with at least 12 pixels per second always get 1 s majors, even
        // below minimumMajorTickPixels. Example: 10 s on 150 pixels gives 15 pixels per second, so
        // 1 s.
        if (visibleDurationSeconds <= 12f + 0.0001f &&
            pixelsPerSecond >= 12f)
        {
            return 1f;
        }

        return ResolveTimelineMajorTickStepForPixels(
            pixelsPerSecond,
            minimumMajorTickPixels);
    }

    public static float ResolveTimelineMajorTickStepForPixels(
        float pixelsPerSecond,
        float minimumMajorTickPixels)
    {
        // Seconds needed for the minimum gap, never under 1; the first ladder entry at least that
        // large wins. Example: 2 pixels per second with a 24-pixel minimum gives 12 s, so 15 s.
        float minimumSeconds = Mathf.Max(1f, minimumMajorTickPixels / Mathf.Max(0.001f, pixelsPerSecond));
        float[] steps = { 1f, 2f, 5f, 10f, 15f, 30f, 60f, 120f };
        for (int i = 0; i < steps.Length; i++)
        {
            if (steps[i] >= minimumSeconds)
            {
                return steps[i];
            }
        }

        // Past 120 s, rounds up to a whole minute: a 150 s minimum gives 180 s.
        return Mathf.Ceil(minimumSeconds / 60f) * 60f;
    }

    public static bool ShouldDrawTimelineSubticks(
        float pixelsPerSecond,
        float stepSeconds,
        float minimumPixels,
        float majorStepSeconds)
    {
        // Needs 1 s majors, within tolerance, and enough pixels per subtick.
        return majorStepSeconds <= 1f + 0.0001f &&
               pixelsPerSecond * stepSeconds >= minimumPixels;
    }

    public static float ResolveTimelineLabelStepForPixels(
        float pixelsPerSecond,
        float minimumMajorTickPixels,
        float minimumLabelPixels)
    {
        float step = ResolveTimelineMajorTickStepForPixels(
            pixelsPerSecond,
            minimumMajorTickPixels);
        // Example: 20 pixels per second with a 2 s major gives 40 pixels, below 64, so the step
        // becomes 5 s, which is 100 pixels.
        while (pixelsPerSecond * step < minimumLabelPixels)
        {
            step = NextLabelStep(step);
        }

        return step;
    }

    public static float ResolveTimelineLabelStepForWindow(
        float pixelsPerSecond,
        float minimumMajorTickPixels,
        float minimumLabelPixels,
        float visibleDurationSeconds)
    {
        // Same short-window shortcut as the major ticks, but it needs 32 pixels per second.
        if (visibleDurationSeconds <= 12f + 0.0001f &&
            pixelsPerSecond >= 32f)
        {
            return 1f;
        }

        return ResolveTimelineLabelStepForPixels(
            pixelsPerSecond,
            minimumMajorTickPixels,
            minimumLabelPixels);
    }

    private void RefreshTickLabels()
    {
        Rect rect = rectTransform.rect;
        if (rect.width <= 1f ||
            !TryGetTimelineWindow(out float durationSeconds, out float viewStart, out float viewEnd))
        {
            HideTickLabels(0);
            return;
        }

        float visibleDurationSeconds = Mathf.Max(0.001f, (viewEnd - viewStart) * durationSeconds);
        float pixelsPerSecond = rect.width / visibleDurationSeconds;
        float labelStep = ResolveTimelineLabelStepForWindow(
            pixelsPerSecond,
            minimumMajorTickPixels,
            minimumLabelPixels,
            visibleDurationSeconds);
        float startSeconds = viewStart * durationSeconds;
        float endSeconds = viewEnd * durationSeconds;
        // Same start nudge as the tick series.
        float firstSeconds = Mathf.Ceil((startSeconds - 0.0001f) / labelStep) * labelStep;
        int visibleLabelCount = 0;
        // At most 32 labels per refresh; the running count is also the pool index.
        for (float seconds = firstSeconds;
             seconds <= endSeconds + 0.0001f && visibleLabelCount < 32;
             seconds += labelStep)
        {
            if (seconds < -0.0001f || seconds > durationSeconds + 0.0001f)
            {
                continue;
            }

            TMP_Text label = GetOrCreateTickLabel(visibleLabelCount++);
            label.gameObject.SetActive(true);
            label.text = FormatSecondsLabel(seconds);
            label.color = labelColor;
            // Labels anchor at the bar's bottom-left corner, so x is offset from rect.xMin. The
            // top-centre pivot hangs each label 2 pixels below the top edge.
            label.rectTransform.anchoredPosition = new Vector2(
                SecondsToLocalX(rect, seconds, durationSeconds) - rect.xMin,
                Mathf.Max(1f, rect.height - 2f));
        }

        // Deactivates leftover labels from an earlier refresh that showed more.
        HideTickLabels(visibleLabelCount);
    }

    private TMP_Text GetOrCreateTickLabel(int index)
    {
        // Grows the pool up to the index. Labels ignore raycasts, so clicks on them still reach
        // the bar.
        while (tickLabels.Count <= index)
        {
            GameObject labelObject = new GameObject(
                "AutomationCurveScrubBarTickLabel",
                typeof(RectTransform));
            labelObject.transform.SetParent(transform, false);
            TextMeshProUGUI label = labelObject.AddComponent<TextMeshProUGUI>();
            label.raycastTarget = false;
            label.fontSize = 9f;
            label.enableWordWrapping = false;
            label.alignment = TextAlignmentOptions.Top;
            RectTransform labelRect = label.rectTransform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.zero;
            labelRect.pivot = new Vector2(0.5f, 1f);
            labelRect.sizeDelta = new Vector2(42f, 12f);
            tickLabels.Add(label);
        }

        return tickLabels[index];
    }

    private void HideTickLabels(int firstHiddenIndex)
    {
        for (int i = firstHiddenIndex; i < tickLabels.Count; i++)
        {
            // Skips entries that compare equal to null, such as destroyed objects.
            if (tickLabels[i] != null)
            {
                tickLabels[i].gameObject.SetActive(false);
            }
        }
    }

    private static float NextLabelStep(float step)
    {
        // The ladder is 2, 5, 10, 15, 30 and 60, then doubling: 60, 120, 240.
        if (step < 2f)
        {
            return 2f;
        }
        if (step < 5f)
        {
            return 5f;
        }
        if (step < 10f)
        {
            return 10f;
        }
        if (step < 15f)
        {
            return 15f;
        }
        if (step < 30f)
        {
            return 30f;
        }
        if (step < 60f)
        {
            return 60f;
        }

        return step * 2f;
    }

    private static string FormatSecondsLabel(float seconds)
    {
        // Whole seconds print as integers such as "3s"; others get up to two decimals, such as
        // "2.5s".
        if (Mathf.Abs(seconds - Mathf.Round(seconds)) < 0.001f)
        {
            return $"{Mathf.RoundToInt(seconds)}s";
        }
        return $"{seconds:0.##}s";
    }

    private float SecondsToLocalX(Rect rect, float seconds, float durationSeconds)
    {
        // Rereads the window on every call; with no valid window every x falls on the left edge.
        if (!TryGetTimelineWindow(out float _, out float viewStart, out float viewEnd))
        {
            return rect.xMin;
        }
        // Example: a 60 s duration with a 0.25 to 0.5 window puts 20 s at 0.333 of the duration,
        // which is 0.333 of the bar width.
        float durationNormalized = Mathf.Clamp01(seconds / Mathf.Max(0.001f, durationSeconds));
        return Mathf.Lerp(rect.xMin, rect.xMax, Mathf.InverseLerp(viewStart, viewEnd, durationNormalized));
    }

    private static float ResolveSequenceSeconds(
        float rawSeconds,
        float durationSeconds,
        ShapeAutomationLoopMode loopMode)
    {
        float duration = Mathf.Max(0.001f, durationSeconds);
        // Negative raw times count as 0.
        float clampedRaw = Mathf.Max(0f, rawSeconds);
        switch (loopMode)
        {
            case ShapeAutomationLoopMode.Loop:
                // Loop wraps: 25 s in 10 s gives 5 s. PingPong folds back: 15 s gives 5 s. Hold
                // stops at the end.
                return Mathf.Repeat(clampedRaw, duration);
            case ShapeAutomationLoopMode.PingPong:
                return Mathf.PingPong(clampedRaw, duration);
            case ShapeAutomationLoopMode.Hold:
                return Mathf.Clamp(clampedRaw, 0f, duration);
            default:
                // Any other mode also clamps to the range 0 to duration.
                return clampedRaw >= duration ? duration : Mathf.Clamp(clampedRaw, 0f, duration);
        }
    }

    private static void ConsumePointer(PointerEventData eventData)
    {
        // The frame is marked consumed even when eventData is null.
        UiInputGate.ConsumeCurrentFrame();
        eventData?.Use();
    }

    private static void AddLine(VertexHelper vh, Vector2 a, Vector2 b, float thickness, Color color)
    {
        Vector2 delta = b - a;
        // Zero-length segments add no vertices.
        if (delta.sqrMagnitude <= 0.0001f)
        {
            return;
        }
        // Offsetting both ends by half the thickness along the perpendicular gives a quad around
        // the segment; indices are taken relative to the current vertex count.
        Vector2 normal = new Vector2(-delta.y, delta.x).normalized * (thickness * 0.5f);
        int index = vh.currentVertCount;
        vh.AddVert(a - normal, color, Vector2.zero);
        vh.AddVert(a + normal, color, Vector2.zero);
        vh.AddVert(b + normal, color, Vector2.zero);
        vh.AddVert(b - normal, color, Vector2.zero);
        vh.AddTriangle(index, index + 1, index + 2);
        vh.AddTriangle(index, index + 2, index + 3);
    }

    private static void AddRect(VertexHelper vh, Rect rect, Color color)
    {
        // Corners go bottom-left, top-left, top-right, bottom-right, split into two triangles.
        int index = vh.currentVertCount;
        vh.AddVert(new Vector2(rect.xMin, rect.yMin), color, Vector2.zero);
        vh.AddVert(new Vector2(rect.xMin, rect.yMax), color, Vector2.zero);
        vh.AddVert(new Vector2(rect.xMax, rect.yMax), color, Vector2.zero);
        vh.AddVert(new Vector2(rect.xMax, rect.yMin), color, Vector2.zero);
        vh.AddTriangle(index, index + 1, index + 2);
        vh.AddTriangle(index, index + 2, index + 3);
    }
}
