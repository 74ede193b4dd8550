/*
 * Draws one automation track lane as a UI mesh made of a background, time ticks, a centre line,
 * the sampled curve and a square for each key. On every rebuild, the panel controller supplies the
 * track, its selected state and the clip duration through TryGetTrackLane, so the lane keeps no
 * copy of the track. Scroll input over the lane goes back to the controller. MarkDirty makes Unity
 * rerun OnPopulateMesh.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class ShapeAutomationTrackLaneView : Graphic, IScrollHandler
{
    public ShapeAutomationPanelController panelController;
    public int trackIndex;
    /// <summary>
    /// DrawCurve raises any value below 4 to 4.
    /// </summary>
    public int sampleCount = 32;
    public Color backgroundColor = new Color(0.035f, 0.055f, 0.09f, 0.08f);
    public Color selectedBackgroundColor = new Color(0f, 0.478f, 1f, 0.18f);
    public Color gridColor = new Color(0.24f, 0.34f, 0.46f, 0.24f);
    public Color curveColor = new Color(0f, 0.478f, 1f, 1f);
    public Color keyColor = new Color(1f, 0.82f, 0.26f, 1f);
    public float lineThickness = 2f;
    /// <summary>
    /// These are the minimum pixel spacings passed to the scrub-bar helpers when they pick the
    /// major tick step and decide whether half-second and quarter-second ticks fit.
    /// </summary>
    public float minimumMajorTickPixels = 24f;
    public float minimumHalfTickPixels = 12f;
    public float minimumQuarterTickPixels = 6f;

    public void MarkDirty()
    {
        SetVerticesDirty();
    }

    public void OnScroll(PointerEventData eventData)
    {
        if (eventData == null || panelController == null)
        {
            return;
        }

        string intentMessage;
        int unusedTrackIndex;
        // A vertical intent scrolls the lanes; anything else rescales the clip duration. Neither
        // out value is used.
        bool handled = ShapeAutomationPanelController.IsVerticalScrollIntent(eventData.scrollDelta)
            ? panelController.TryScrollTrackLanesFromScroll(eventData.scrollDelta, out unusedTrackIndex)
            : panelController.TryScaleClipDurationFromHorizontalScroll(eventData.scrollDelta, out intentMessage);
        // The scroll is consumed even when the controller did nothing; only a handled scroll
        // repaints the lane.
        UiInputGate.ConsumeCurrentFrame();
        eventData.Use();
        if (!handled)
        {
            return;
        }

        MarkDirty();
    }

    /// <summary>
    /// The mesh is rebuilt from scratch each time, and a lane 1 pixel or smaller gets none. Parts
    /// are added back to front: background, grid, curve, then keys.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect rect = rectTransform.rect;
        if (rect.width <= 1f || rect.height <= 1f)
        {
            return;
        }

        ShapeAutomationTrack track = null;
        bool isSelected = false;
        float durationSeconds = 0f;
        bool hasTrack = panelController != null &&
                        panelController.TryGetTrackLane(trackIndex, out track, out isSelected, out durationSeconds);

        Color background = hasTrack && isSelected ? selectedBackgroundColor : backgroundColor;
        if (background.a > 0.001f)
        {
            AddRect(vh, rect, background);
        }

        // With no track the duration is 0, which leaves only the centre line.
        DrawGrid(vh, rect, hasTrack ? durationSeconds : 0f);

        if (!hasTrack || track == null)
        {
            return;
        }

        DrawCurve(vh, rect, track);
        DrawKeys(vh, rect, track);
    }

    private void DrawGrid(VertexHelper vh, Rect rect, float durationSeconds)
    {
        if (durationSeconds > 0f)
        {
            DrawTimelineGrid(vh, rect, durationSeconds);
        }

        float middleY = Mathf.Lerp(rect.yMin, rect.yMax, 0.5f);
        AddLine(vh,
            new Vector2(rect.xMin, middleY),
            new Vector2(rect.xMax, middleY),
            1f,
            gridColor);

        if (durationSeconds <= 0f)
        {
            return;
        }

        // With lerp factor 0 this is the left edge, time 0, drawn brighter over the ticks.
        float x = Mathf.Lerp(rect.xMin, rect.xMax, 0f);
        AddLine(vh,
            new Vector2(x, rect.yMin),
            new Vector2(x, rect.yMax),
            1.5f,
            new Color(1f, 1f, 1f, 0.22f));
    }

    private void DrawTimelineGrid(VertexHelper vh, Rect rect, float durationSeconds)
    {
        // Flooring the duration at 1 ms keeps pixelsPerSecond finite; for example, 200 pixels over
        // 4 seconds gives 50.
        float safeDurationSeconds = Mathf.Max(0.001f, durationSeconds);
        float pixelsPerSecond = rect.width / safeDurationSeconds;
        float majorStepSeconds = ShapeAutomationCurveScrubBarView.ResolveTimelineMajorTickStepForWindow(
            pixelsPerSecond,
            minimumMajorTickPixels,
            safeDurationSeconds);

        // The alpha scales rank the series: with a grid alpha of 0.24, majors get 0.42, half ticks
        // 0.264 and quarter ticks 0.18.
        DrawTimelineTickSeries(vh, rect, safeDurationSeconds, majorStepSeconds, 0f, 1.2f, WithAlphaScale(gridColor, 1.75f));

        if (ShapeAutomationCurveScrubBarView.ShouldDrawTimelineSubticks(pixelsPerSecond,
                0.5f,
                minimumHalfTickPixels,
                majorStepSeconds))
        {
            DrawTimelineTickSeries(vh, rect, safeDurationSeconds, 0.5f, 1f, 0.9f, WithAlphaScale(gridColor, 1.1f));
        }

        if (ShapeAutomationCurveScrubBarView.ShouldDrawTimelineSubticks(pixelsPerSecond,
                0.25f,
                minimumQuarterTickPixels,
                majorStepSeconds))
        {
            DrawTimelineTickSeries(vh, rect, safeDurationSeconds, 0.25f, 0.5f, 0.65f, WithAlphaScale(gridColor, 0.75f));
        }
    }

    private void DrawTimelineTickSeries(VertexHelper vh,
                                        Rect rect,
                                        float durationSeconds,
                                        float stepSeconds,
                                        float skipMultiplesOfSeconds,
                                        float thickness,
                                        Color color)
    {
        // The 0.0001 tolerance lets a tick at exactly the end still draw despite float sums. A
        // time is skipped when its ratio to the skip value is near an integer. With step 0.25 and
        // skip 0.5, time 0.25 draws and 0.5 is skipped. A skip of 0, as the majors use, skips
        // nothing.
        for (float seconds = 0f; seconds <= durationSeconds + 0.0001f; seconds += stepSeconds)
        {
            if (skipMultiplesOfSeconds > stepSeconds &&
                Mathf.Abs((seconds / skipMultiplesOfSeconds) - Mathf.Round(seconds / skipMultiplesOfSeconds)) < 0.001f)
            {
                continue;
            }

            float x = Mathf.Lerp(rect.xMin, rect.xMax, Mathf.Clamp01(seconds / durationSeconds));
            AddLine(vh,
                new Vector2(x, rect.yMin + 2f),
                new Vector2(x, rect.yMax - 2f),
                thickness,
                color);
        }
    }

    private void DrawCurve(VertexHelper vh, Rect rect, ShapeAutomationTrack track)
    {
        // With 32 samples, time runs from 0 to 1 inclusive, giving 31 segments spaced 1/31 apart.
        int safeSampleCount = Mathf.Max(4, sampleCount);
        Vector2 previous = CurvePoint(rect, track, 0f);
        for (int i = 1; i < safeSampleCount; i++)
        {
            float normalizedTime = i / (safeSampleCount - 1f);
            Vector2 current = CurvePoint(rect, track, normalizedTime);
            AddLine(vh, previous, current, lineThickness, curveColor);
            previous = current;
        }
    }

    private void DrawKeys(VertexHelper vh, Rect rect, ShapeAutomationTrack track)
    {
        if (track.curve == null)
        {
            return;
        }

        for (int i = 0; i < track.curve.length; i++)
        {
            // Key times are taken as normalized time and clamped in ValuePoint, so a key outside
            // 0..1 sits on the edge.
            Keyframe key = track.curve.keys[i];
            Vector2 point = ValuePoint(rect, track, key.time, key.value);
            AddRect(vh, new Rect(point.x - 4f, point.y - 4f, 8f, 8f), keyColor);
        }
    }

    private Vector2 CurvePoint(Rect rect, ShapeAutomationTrack track, float normalizedTime)
    {
        // With no curve, or an empty one, the lane shows a straight ramp from minValue to
        // maxValue.
        float value = track.curve != null && track.curve.length > 0
            ? track.Evaluate(normalizedTime)
            : Mathf.Lerp(track.minValue, track.maxValue, normalizedTime);
        return ValuePoint(rect, track, normalizedTime, value);
    }

    private static Vector2 ValuePoint(Rect rect, ShapeAutomationTrack track, float normalizedTime, float value)
    {
        // Bounds are reordered, so a reversed range still maps upward, and equal bounds put values
        // on the centre line. For example, a range of 0 to 10 with value 2.5 on a 48-pixel lane
        // gives y = yMin + 4 + 0.25 × 40.
        float min = Mathf.Min(track.minValue, track.maxValue);
        float max = Mathf.Max(track.minValue, track.maxValue);
        float normalizedValue = Mathf.Approximately(min, max) ? 0.5f : Mathf.InverseLerp(min, max, value);
        float x = Mathf.Lerp(rect.xMin, rect.xMax, Mathf.Clamp01(normalizedTime));
        float y = Mathf.Lerp(rect.yMin + 4f, rect.yMax - 4f, Mathf.Clamp01(normalizedValue));
        return new Vector2(x, y);
    }

    private static void AddLine(VertexHelper vh, Vector2 a, Vector2 b, float thickness, Color color)
    {
        Vector2 delta = b - a;
        // Segments shorter than 0.01 pixels are dropped, since their direction cannot be
        // normalised.
        if (delta.sqrMagnitude <= 0.0001f)
        {
            return;
        }

        Vector2 direction = delta.normalized;
        Vector2 perpendicular = new Vector2(-direction.y, direction.x);
        // Each end is pushed half the thickness to either side, forming a quad made of two
        // triangles.
        perpendicular *= thickness * 0.5f;

        int start = vh.currentVertCount;
        vh.AddVert(a - perpendicular, color, Vector2.zero);
        vh.AddVert(a + perpendicular, color, Vector2.zero);
        vh.AddVert(b + perpendicular, color, Vector2.zero);
        vh.AddVert(b - perpendicular, color, Vector2.zero);
        vh.AddTriangle(start, start + 1, start + 2);
        vh.AddTriangle(start, start + 2, start + 3);
    }

    private static Color WithAlphaScale(Color color, float scale)
    {
        color.a = Mathf.Clamp01(color.a * scale);
        return color;
    }

    private static void AddRect(VertexHelper vh, Rect rect, Color color)
    {
        int start = vh.currentVertCount;
        vh.AddVert(new Vector2(rect.xMin, rect.yMin), color, Vector2.zero);
        vh.AddVert(new Vector2(rect.xMin, rect.yMax), color, Vector2.zero);
        vh.AddVert(new Vector2(rect.xMax, rect.yMax), color, Vector2.zero);
        vh.AddVert(new Vector2(rect.xMax, rect.yMin), color, Vector2.zero);
        vh.AddTriangle(start, start + 1, start + 2);
        vh.AddTriangle(start, start + 2, start + 3);
    }
}
