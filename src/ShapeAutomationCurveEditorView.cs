/*
 * Draws an automation curve editor as a single UI mesh and turns pointer input into curve edits
 * made through a panel controller. A press maps the pointer into the graph area, converts it to a
 * normalized time inside the controller's current view window and a 0–1 value, and asks the
 * controller to begin an edit; the controller writes back a drag mode into the shared dragMode
 * field. Drags then adjust either a segment or the selected key depending on that mode, and
 * release clears the mode and ends the gesture. Scrolling asks the controller to rescale the clip
 * duration. Every rebuild redraws, back to front, the background, optional top scrub bar, timeline
 * grid, curve, selection highlights, keys, segment handle, playhead and scrub head, and LateUpdate
 * keeps requesting rebuilds while the playback clock needs animating.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class ShapeAutomationCurveEditorView :
    Graphic,
    IPointerDownHandler,
    IDragHandler,
    IPointerUpHandler,
    IScrollHandler
{
    /// <summary>
    /// Samples across the visible window; DrawCurve uses at least 4, and the selected-segment
    /// highlight uses half this with a floor of 6.
    /// </summary>
    public int sampleCount = 48;
    public Color backgroundColor = new Color(0.06f, 0.09f, 0.16f, 0.10f);
    public Color gridColor = new Color(0.22f, 0.34f, 0.48f, 0.26f);
    public Color curveColor = new Color(0.0f, 0.478f, 1.0f, 1f);
    public Color keyColor = new Color(1.0f, 0.82f, 0.26f, 1f);
    public Color selectedKeyColor = new Color(1.0f, 1.0f, 0.72f, 1f);
    public Color selectedSegmentColor = new Color(0.28f, 0.68f, 1.0f, 1f);
    public Color segmentHandleColor = new Color(1.0f, 0.46f, 0.18f, 1f);
    /// <summary>
    /// Gates the in-graph playhead, its per-frame repaint in LateUpdate and
    /// TryGetPreviewPlayheadLocalX, but not the scrub-bar head, which reads the clock directly.
    /// </summary>
    public bool drawPreviewPlayhead = true;
    public Color previewPlayheadShadowColor = new Color(0f, 0f, 0f, 0f);
    public Color previewPlayheadColor = new Color(0.95f, 0.96f, 0.98f, 1f);
    /// <summary>
    /// The shadow is drawn only when its alpha is above 0.001 and it is thicker than the playhead,
    /// so the default of 0 draws none.
    /// </summary>
    public float previewPlayheadShadowThickness;
    public float previewPlayheadThickness = 5.0f;
    public Color topScrubBarColor = new Color(0.16f, 0.18f, 0.22f, 0.98f);
    public Color topScrubBarRailColor = new Color(0.88f, 0.91f, 0.94f, 0.88f);
    public Color topScrubBarBottomEdgeColor = new Color(1f, 1f, 1f, 0.20f);
    public Color topScrubBarHeadColor = new Color(0.92f, 0.95f, 0.98f, 1f);
    public Color topScrubBarHeadCenterLineColor = new Color(0.08f, 0.11f, 0.15f, 0.92f);
    /// <summary>
    /// Height reserved at the top for the scrub bar; it is clamped so the graph keeps at least 24
    /// pixels, and 0 gives the graph the whole rect.
    /// </summary>
    public float topScrubBarHeight;
    public float lineThickness = 2.5f;
    /// <summary>
    /// Minimum pixel spacing for major, half-second and quarter-second time ticks; finer series are
    /// dropped when they would be denser than this.
    /// </summary>
    public float minimumMajorGridTickPixels = 24f;
    public float minimumHalfGridTickPixels = 12f;
    public float minimumQuarterGridTickPixels = 6f;

    /// <summary>
    /// Source of the selected track, selection indices, view window and playback clock, and the
    /// target of every edit; when null, input is ignored and only background and grid are drawn.
    /// </summary>
    public ShapeAutomationPanelController panelController;

    /// <summary>
    /// Set by the controller when an edit begins and reset by EndEdit; while None, drag events are
    /// ignored.
    /// </summary>
    private ShapeAutomationCurveDragMode dragMode = ShapeAutomationCurveDragMode.None;

    public void MarkDirty()
    {
        // Only flags the mesh; OnPopulateMesh runs on the next canvas rebuild.
        SetVerticesDirty();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // The event is consumed before mapping, so a press is claimed even when it cannot be
        // turned into a point.
        ConsumePointer(eventData);
        if (!TryReadPointer(eventData, out var normalizedTime, out var normalizedValue))
        {
            return;
        }

        // The controller's out value replaces dragMode whatever the call returns, and the boolean
        // result is not used here.
        BeginEditAtNormalizedPoint(normalizedTime, normalizedValue);
        MarkDirty();
    }

    public void OnDrag(PointerEventData eventData)
    {
        ConsumePointer(eventData);
        // Drags with no active gesture are consumed but change nothing.
        if (dragMode == ShapeAutomationCurveDragMode.None ||
            !TryReadPointer(eventData, out var normalizedTime, out var normalizedValue))
        {
            return;
        }

        DragEditAtNormalizedPoint(normalizedTime, normalizedValue);
        MarkDirty();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        ConsumePointer(eventData);
        // Runs even when no gesture began, so the controller is told the gesture ended on every
        // release.
        EndEdit();
    }

    public void OnScroll(PointerEventData eventData)
    {
        if (eventData == null || panelController == null)
        {
            return;
        }

        // The event is left unused and nothing is redrawn when the controller does not apply the
        // scroll.
        if (!panelController.TryScaleClipDurationFromHorizontalScroll(eventData.scrollDelta, out _))
        {
            return;
        }

        UiInputGate.ConsumeCurrentFrame();
        eventData.Use();
        MarkDirty();
    }

    private void LateUpdate()
    {
        if (panelController == null)
        {
            return;
        }

        // Only the playing flag is read here; position and window come later in
        // TryGetPreviewVisibleNormalizedPosition.
        var hasPlaybackClock = panelController.TryGetPreviewPlaybackClock(
            out var isPlaying,
            out _,
            out _,
            out _,
            out _,
            out _);

        // The scrub head tracks the clock position, so with a visible bar the mesh is rebuilt
        // every frame the clock exists, paused or not.
        if (topScrubBarHeight > 0.001f && hasPlaybackClock)
        {
            SetVerticesDirty();
        }

        // When an overlay component draws the playhead, or the playhead is off, there is nothing
        // more here that needs animating.
        if (!drawPreviewPlayhead || HasExternalPlayheadOverlay())
        {
            return;
        }

        // The in-graph playhead only moves during playback, so rebuilds are limited to that.
        if (hasPlaybackClock && isPlaying)
        {
            SetVerticesDirty();
        }
    }

    private bool HasExternalPlayheadOverlay()
    {
        // Looks on this GameObject only; a disabled overlay counts as absent, so this view draws
        // the playhead itself.
        var overlay = GetComponent<ShapeAutomationPlayheadOverlay>();
        return overlay != null && overlay.enabled;
    }

    private static void ConsumePointer(PointerEventData eventData)
    {
        UiInputGate.ConsumeCurrentFrame();
        eventData?.Use();
    }

    /// <summary>
    /// Entry point for callers that already hold a point in this rect's local space; unlike
    /// OnPointerDown it consumes no input, and it returns the controller's begin result.
    /// </summary>
    public bool BeginEditAtLocalPoint(Vector2 localPoint)
    {
        if (!TryReadLocalPoint(localPoint, out var normalizedTime, out var normalizedValue))
        {
            return false;
        }

        var result = BeginEditAtNormalizedPoint(normalizedTime, normalizedValue);
        MarkDirty();
        return result;
    }

    /// <summary>
    /// Same as OnDrag for a local point; returns false without contacting the controller when no
    /// gesture is active.
    /// </summary>
    public bool DragEditAtLocalPoint(Vector2 localPoint)
    {
        if (dragMode == ShapeAutomationCurveDragMode.None ||
            !TryReadLocalPoint(localPoint, out var normalizedTime, out var normalizedValue))
        {
            return false;
        }

        var result = DragEditAtNormalizedPoint(normalizedTime, normalizedValue);
        MarkDirty();
        return result;
    }

    public void EndEdit()
    {
        // Cleared before notifying the controller, so later drag calls are ignored even if the
        // controller is absent.
        dragMode = ShapeAutomationCurveDragMode.None;
        panelController?.EndCurveEditGesture();
    }

    private bool BeginEditAtNormalizedPoint(
        float normalizedTime,
        float normalizedValue)
    {
        if (panelController == null)
        {
            return false;
        }

        return panelController.TryBeginCurveEditFromNormalizedPoint(
            normalizedTime,
            normalizedValue,
            out dragMode,
            out _);
    }

    private bool DragEditAtNormalizedPoint(
        float normalizedTime,
        float normalizedValue)
    {
        if (panelController == null)
        {
            return false;
        }

        // Only SegmentCurve reshapes a segment; every other mode moves the selected key.
        return dragMode switch
        {
            ShapeAutomationCurveDragMode.SegmentCurve =>
                panelController.TryAdjustSelectedCurveSegmentFromNormalizedPoint(
                    normalizedTime,
                    normalizedValue,
                    out _),
            _ => panelController.TryMoveSelectedCurveKeyFromNormalizedPoint(
                normalizedTime,
                normalizedValue,
                out _),
        };
    }

    private bool TryReadPointer(
        PointerEventData eventData,
        out float normalizedTime,
        out float normalizedValue)
    {
        normalizedTime = 0f;
        normalizedValue = 0f;
        if (eventData == null)
        {
            return false;
        }

        // pressEventCamera is the camera of the original press, so drag positions are mapped with
        // the same camera as the press.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            rectTransform,
            eventData.position,
            eventData.pressEventCamera,
            out var localPoint);
        return TryReadLocalPoint(localPoint, out normalizedTime, out normalizedValue);
    }

    private bool TryReadLocalPoint(
        Vector2 localPoint,
        out float normalizedTime,
        out float normalizedValue)
    {
        normalizedTime = 0f;
        normalizedValue = 0f;
        if (panelController == null)
        {
            return false;
        }

        // Maps against the graph rect below the scrub bar, the same rect the curve is drawn in, so
        // clicks line up with what is shown.
        var rect = ResolveGraphRect(rectTransform.rect);
        panelController.GetCurveViewWindow(out var viewStart, out var viewEnd);
        var normalizedX = Mathf.InverseLerp(rect.xMin, rect.xMax, localPoint.x);
        // Example: graph x from 0 to 200 and a local x of 50 give 0.25; with a view of 0.2–0.6
        // that becomes time 0.3. Points left or right of the graph pin to the view edges.
        normalizedTime = Mathf.Lerp(viewStart, viewEnd, Mathf.Clamp01(normalizedX));
        // Value is 0 at the graph bottom and 1 at the top, clamped by InverseLerp; conversion to
        // track units is left to the controller.
        normalizedValue = Mathf.InverseLerp(rect.yMin, rect.yMax, localPoint.y);
        // Always true once a controller exists, even for points outside the rect.
        return true;
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        // The whole mesh is rebuilt from scratch; quads added later are drawn over earlier ones.
        vh.Clear();

        var rect = rectTransform.rect;
        // A nearly transparent background is skipped, adding no vertices.
        if (backgroundColor.a > 0.001f)
        {
            AddRect(vh, rect, backgroundColor);
        }

        var scrubBarRect = ResolveTopScrubBarRect(rect);
        DrawTopScrubBar(vh, scrubBarRect);

        var graphRect = ResolveGraphRect(rect);
        DrawGrid(vh, graphRect);
        // Without a selected track the grid, playhead and scrub head are still drawn so the
        // timeline stays readable.
        if (panelController == null ||
            !panelController.TryGetSelectedTrack(out var track) ||
            track == null)
        {
            DrawPreviewPlayhead(vh, graphRect);
            DrawTopScrubBarHead(vh, scrubBarRect);
            return;
        }

        // The selection indices may be out of range; each draw method below checks them against
        // the curve itself.
        panelController.GetCurveEditorSelection(
            out var selectedKey,
            out var segmentStartIndex,
            out var segmentEndIndex,
            out var viewStart,
            out var viewEnd);

        // Order matters: the segment highlight covers the curve, keys sit on the highlight, and
        // the handle, playhead and scrub head end up on top.
        DrawCurve(vh, graphRect, track);
        DrawSelectedSegment(
            vh,
            graphRect,
            track,
            segmentStartIndex,
            segmentEndIndex,
            viewStart,
            viewEnd);
        DrawKeys(
            vh,
            graphRect,
            track,
            selectedKey,
            segmentStartIndex,
            segmentEndIndex,
            viewStart,
            viewEnd);
        DrawSegmentHandle(
            vh,
            graphRect,
            track,
            segmentStartIndex,
            segmentEndIndex,
            viewStart,
            viewEnd);
        DrawPreviewPlayhead(vh, graphRect);
        DrawTopScrubBarHead(vh, scrubBarRect);
    }

    private Rect ResolveGraphRect(Rect rect)
    {
        // Example: rect height 100 and bar height 90 reserve 76, leaving 24; a rect 24 pixels tall
        // or shorter reserves nothing.
        var topReservedHeight = Mathf.Clamp(topScrubBarHeight, 0f, Mathf.Max(0f, rect.height - 24f));
        if (topReservedHeight <= 0.001f)
        {
            return rect;
        }

        // Only the top edge moves, so the graph keeps the full width and x positions match the
        // whole rect.
        rect.yMax -= topReservedHeight;
        return rect;
    }

    private Rect ResolveTopScrubBarRect(Rect rect)
    {
        var topReservedHeight = Mathf.Clamp(topScrubBarHeight, 0f, Mathf.Max(0f, rect.height - 24f));
        if (topReservedHeight <= 0.001f)
        {
            // A zero-height strip at the top lets DrawTopScrubBar and DrawTopScrubBarHead skip the
            // bar.
            return new Rect(rect.xMin, rect.yMax, rect.width, 0f);
        }

        return new Rect(rect.xMin, rect.yMax - topReservedHeight, rect.width, topReservedHeight);
    }

    private void DrawTopScrubBar(VertexHelper vh, Rect rect)
    {
        if (rect.height <= 0.001f)
        {
            return;
        }

        AddRect(vh, rect, topScrubBarColor);

        // Inset is 5% of the width capped at 14 pixels; a 200-pixel bar gets 10.
        var railInset = Mathf.Min(14f, rect.width * 0.05f);
        var railY = Mathf.Lerp(rect.yMin, rect.yMax, 0.52f);
        AddLine(
            vh,
            new Vector2(rect.xMin + railInset, railY),
            new Vector2(rect.xMax - railInset, railY),
            3f,
            topScrubBarRailColor);
        // A 1-pixel line on the bar's bottom edge separates it from the graph.
        AddLine(
            vh,
            new Vector2(rect.xMin, rect.yMin),
            new Vector2(rect.xMax, rect.yMin),
            1f,
            topScrubBarBottomEdgeColor);
    }

    private void DrawTopScrubBarHead(VertexHelper vh, Rect rect)
    {
        // Uses the clock's position within the view window, so the head appears even when
        // drawPreviewPlayhead is off.
        if (rect.height <= 0.001f || !TryGetPreviewVisibleNormalizedPosition(out var visibleNormalizedPosition))
        {
            return;
        }

        var centerX = Mathf.Lerp(rect.xMin, rect.xMax, visibleNormalizedPosition);
        // Head width is 8% of the bar clamped to 24–34 pixels: 300 wide gives 24, 400 gives 32.
        var headWidth = Mathf.Min(34f, Mathf.Max(24f, rect.width * 0.08f));
        var headRect = new Rect(
            centerX - headWidth * 0.5f,
            rect.yMin,
            headWidth,
            rect.height);
        AddRect(vh, headRect, topScrubBarHeadColor);
        // A 2-pixel centre line inset 3 pixels top and bottom, at least 1 pixel tall.
        AddRect(
            vh,
            new Rect(
                centerX - 1f,
                headRect.yMin + 3f,
                2f,
                Mathf.Max(1f, headRect.height - 6f)),
            topScrubBarHeadCenterLineColor);
    }

    private void DrawGrid(VertexHelper vh, Rect rect)
    {
        // Without a controller the grid assumes the full range over one second.
        var viewStart = 0f;
        var viewEnd = 1f;
        var durationSeconds = 1f;
        if (panelController != null)
        {
            panelController.GetCurveViewWindow(out viewStart, out viewEnd);
            durationSeconds = panelController.GetCurrentDurationSecondsForView();
        }

        DrawTimelineGrid(vh, rect, durationSeconds, viewStart, viewEnd);

        // Two horizontal lines split the value range into thirds.
        const int valueDivisions = 3;
        for (var i = 1; i < valueDivisions; i++)
        {
            var t = i / (float)valueDivisions;
            var y = Mathf.Lerp(rect.yMin, rect.yMax, t);
            AddLine(vh, new Vector2(rect.xMin, y), new Vector2(rect.xMax, y), 1f, gridColor);
        }

        // A brighter edge line marks that the view is zoomed and more timeline lies past the left
        // or right side.
        if (viewStart > 0.00001f)
        {
            AddLine(
                vh,
                new Vector2(rect.xMin, rect.yMin),
                new Vector2(rect.xMin, rect.yMax),
                2f,
                new Color(1f, 1f, 1f, 0.18f));
        }

        if (viewEnd < 0.99999f)
        {
            AddLine(
                vh,
                new Vector2(rect.xMax, rect.yMin),
                new Vector2(rect.xMax, rect.yMax),
                2f,
                new Color(1f, 1f, 1f, 0.18f));
        }
    }

    private void DrawTimelineGrid(
        VertexHelper vh,
        Rect rect,
        float durationSeconds,
        float viewStart,
        float viewEnd)
    {
        durationSeconds = Mathf.Max(0.001f, durationSeconds);
        viewStart = Mathf.Clamp01(viewStart);
        viewEnd = Mathf.Clamp01(viewEnd);
        // An empty or inverted window draws no time ticks; the value lines still appear.
        if (viewEnd <= viewStart + 0.0001f)
        {
            return;
        }

        // Example: 4-second duration and view 0.25–0.75 give a 2-second window; at 400 pixels wide
        // that is 200 pixels per second.
        var windowDurationSeconds = Mathf.Max(0.001f, (viewEnd - viewStart) * durationSeconds);
        var pixelsPerSecond = rect.width / windowDurationSeconds;
        // The major step comes from a static helper on the scrub bar view, given pixel density,
        // minimum major spacing and window length.
        var majorTickStepSeconds = ShapeAutomationCurveScrubBarView.ResolveTimelineMajorTickStepForWindow(
            pixelsPerSecond,
            minimumMajorGridTickPixels,
            windowDurationSeconds);
        var startSeconds = viewStart * durationSeconds;
        var endSeconds = viewEnd * durationSeconds;

        // Major ticks pass 0 as the skip multiple, so none of them are skipped.
        DrawTimelineGridTickSeries(
            vh,
            rect,
            startSeconds,
            endSeconds,
            durationSeconds,
            viewStart,
            viewEnd,
            majorTickStepSeconds,
            0f,
            1.2f,
            WithAlphaScale(gridColor, 1.75f));

        // Half-second ticks skip whole seconds and quarter ticks skip half seconds, so no position
        // is drawn twice within these two series.
        if (ShapeAutomationCurveScrubBarView.ShouldDrawTimelineSubticks(
            pixelsPerSecond,
            0.5f,
            minimumHalfGridTickPixels,
            majorTickStepSeconds))
        {
            DrawTimelineGridTickSeries(
                vh,
                rect,
                startSeconds,
                endSeconds,
                durationSeconds,
                viewStart,
                viewEnd,
                0.5f,
                1f,
                0.9f,
                WithAlphaScale(gridColor, 1.1f));
        }

        if (ShapeAutomationCurveScrubBarView.ShouldDrawTimelineSubticks(
            pixelsPerSecond,
            0.25f,
            minimumQuarterGridTickPixels,
            majorTickStepSeconds))
        {
            DrawTimelineGridTickSeries(
                vh,
                rect,
                startSeconds,
                endSeconds,
                durationSeconds,
                viewStart,
                viewEnd,
                0.25f,
                0.5f,
                0.65f,
                WithAlphaScale(gridColor, 0.75f));
        }
    }

    private void DrawTimelineGridTickSeries(
        VertexHelper vh,
        Rect rect,
        float startSeconds,
        float endSeconds,
        float durationSeconds,
        float viewStart,
        float viewEnd,
        float stepSeconds,
        float skipMultiplesOfSeconds,
        float thickness,
        Color color)
    {
        const float epsilon = 0.0001f;
        // First tick at or after the window start: start 1.3 with step 0.5 gives ceil(2.5998) ×
        // 0.5 = 1.5; epsilon keeps a tick lying exactly on the start.
        var tickSeconds = Mathf.Ceil((startSeconds - epsilon) / stepSeconds) * stepSeconds;
        while (tickSeconds <= endSeconds + epsilon)
        {
            // Ticks before 0 or past the clip duration are not drawn.
            if (tickSeconds >= -epsilon && tickSeconds <= durationSeconds + epsilon)
            {
                // Example: step 0.25, skip 0.5; tick 1.0 gives 2.0, a whole number, and is
                // skipped, while 0.75 gives 1.5 and is drawn. Only applies when the skip exceeds
                // the step.
                if (skipMultiplesOfSeconds > stepSeconds &&
                    Mathf.Abs((tickSeconds / skipMultiplesOfSeconds) -
                              Mathf.Round(tickSeconds / skipMultiplesOfSeconds)) < 0.001f)
                {
                    tickSeconds += stepSeconds;
                    continue;
                }

                // Seconds go back to a 0–1 clip position, then to a fraction of the visible
                // window, then to pixels.
                var tickNormalized = Mathf.Clamp01(tickSeconds / Mathf.Max(0.001f, durationSeconds));
                var x = Mathf.Lerp(
                    rect.xMin,
                    rect.xMax,
                    Mathf.InverseLerp(viewStart, viewEnd, tickNormalized));
                AddLine(
                    vh,
                    new Vector2(x, rect.yMin),
                    new Vector2(x, rect.yMax),
                    thickness,
                    color);
            }

            tickSeconds += stepSeconds;
        }
    }

    private void DrawCurve(VertexHelper vh, Rect rect, ShapeAutomationTrack track)
    {
        panelController.GetCurveViewWindow(out var viewStart, out var viewEnd);
        // At least 4 samples; 48 gives 47 line pieces from viewStart to viewEnd.
        var count = Mathf.Max(4, sampleCount);
        var previous = CurvePoint(rect, track, viewStart, viewStart, viewEnd);
        for (var i = 1; i < count; i++)
        {
            var t = Mathf.Lerp(viewStart, viewEnd, i / (count - 1f));
            var point = CurvePoint(rect, track, t, viewStart, viewEnd);
            AddLine(vh, previous, point, lineThickness, curveColor);
            previous = point;
        }
    }

    private void DrawSelectedSegment(
        VertexHelper vh,
        Rect rect,
        ShapeAutomationTrack track,
        int segmentStartIndex,
        int segmentEndIndex,
        float viewStart,
        float viewEnd)
    {
        // Needs a curve and an ordered start/end index pair inside it, or nothing is highlighted.
        if (track.curve == null ||
            segmentStartIndex < 0 ||
            segmentEndIndex <= segmentStartIndex ||
            segmentEndIndex >= track.curve.length)
        {
            return;
        }

        // The segment is clipped to the view; a segment wholly outside it leaves clippedEnd ≤
        // clippedStart and draws nothing.
        var clippedStart = Mathf.Max(track.curve.keys[segmentStartIndex].time, viewStart);
        var clippedEnd = Mathf.Min(track.curve.keys[segmentEndIndex].time, viewEnd);
        if (clippedEnd <= clippedStart)
        {
            return;
        }

        // With the default 48 this uses 24 samples, drawn 2 pixels thicker than the curve so it
        // shows around it.
        var count = Mathf.Max(6, sampleCount / 2);
        var previous = CurvePoint(rect, track, clippedStart, viewStart, viewEnd);
        for (var i = 1; i < count; i++)
        {
            var t = Mathf.Lerp(clippedStart, clippedEnd, i / (count - 1f));
            var point = CurvePoint(rect, track, t, viewStart, viewEnd);
            AddLine(vh, previous, point, lineThickness + 2f, selectedSegmentColor);
            previous = point;
        }
    }

    private void DrawKeys(
        VertexHelper vh,
        Rect rect,
        ShapeAutomationTrack track,
        int selectedKeyIndex,
        int segmentStartIndex,
        int segmentEndIndex,
        float viewStart,
        float viewEnd)
    {
        if (track.curve == null)
        {
            return;
        }

        for (var i = 0; i < track.curve.length; i++)
        {
            var key = track.curve.keys[i];
            // Keys outside the window are skipped rather than pinned to the edges.
            if (key.time < viewStart || key.time > viewEnd)
            {
                continue;
            }

            var point = ValuePoint(rect, track, key.time, key.value, viewStart, viewEnd);
            // Endpoints of the selected segment are highlighted like the selected key, as 14-pixel
            // rather than 10-pixel squares centred on the key.
            var selected = i == selectedKeyIndex || i == segmentStartIndex || i == segmentEndIndex;
            var size = selected ? 14f : 10f;
            AddRect(
                vh,
                new Rect(point.x - size * 0.5f, point.y - size * 0.5f, size, size),
                selected ? selectedKeyColor : keyColor);
        }
    }

    private void DrawSegmentHandle(
        VertexHelper vh,
        Rect rect,
        ShapeAutomationTrack track,
        int segmentStartIndex,
        int segmentEndIndex,
        float viewStart,
        float viewEnd)
    {
        // Drawn only for a valid segment whose handle the controller returns and whose time lies
        // in the view window.
        if (segmentStartIndex < 0 ||
            segmentEndIndex <= segmentStartIndex ||
            track.curve == null ||
            segmentEndIndex >= track.curve.length ||
            !panelController.TryGetSelectedCurveSegmentHandle(out var handleTime, out var handleValue) ||
            handleTime < viewStart ||
            handleTime > viewEnd)
        {
            return;
        }

        // A 16-pixel square crossed by 26-pixel horizontal and vertical bars.
        var point = ValuePoint(rect, track, handleTime, handleValue, viewStart, viewEnd);
        AddRect(
            vh,
            new Rect(point.x - 8f, point.y - 8f, 16f, 16f),
            segmentHandleColor);
        AddLine(
            vh,
            new Vector2(point.x - 13f, point.y),
            new Vector2(point.x + 13f, point.y),
            2.5f,
            segmentHandleColor);
        AddLine(
            vh,
            new Vector2(point.x, point.y - 13f),
            new Vector2(point.x, point.y + 13f),
            2.5f,
            segmentHandleColor);
    }

    private void DrawPreviewPlayhead(VertexHelper vh, Rect rect)
    {
        // An enabled overlay component owns the playhead, so none is drawn here.
        if (HasExternalPlayheadOverlay())
        {
            return;
        }

        if (!TryGetPreviewPlayheadLocalX(rect, out var x))
        {
            return;
        }

        // The shadow sits behind the playhead and only shows as a wider band.
        if (previewPlayheadShadowColor.a > 0.001f &&
            previewPlayheadShadowThickness > previewPlayheadThickness)
        {
            var shadowWidth = Mathf.Max(1f, previewPlayheadShadowThickness);
            AddRect(
                vh,
                new Rect(x - shadowWidth * 0.5f, rect.yMin, shadowWidth, rect.height),
                previewPlayheadShadowColor);
        }

        var headWidth = Mathf.Max(1f, previewPlayheadThickness);
        AddRect(
            vh,
            new Rect(-headWidth * 0.5f + x, rect.yMin, headWidth, rect.height),
            previewPlayheadColor);
    }

    public bool TryGetPreviewPlayheadLocalX(out float x)
    {
        // Uses the full rect; since the graph rect only gives up height, this x matches the drawn
        // playhead.
        return TryGetPreviewPlayheadLocalX(rectTransform.rect, out x);
    }

    private bool TryGetPreviewPlayheadLocalX(Rect rect, out float x)
    {
        // Left at xMin when the method returns false.
        x = rect.xMin;
        if (!drawPreviewPlayhead || !TryGetPreviewVisibleNormalizedPosition(out var visibleNormalizedPosition))
        {
            return false;
        }

        x = Mathf.Lerp(rect.xMin, rect.xMax, visibleNormalizedPosition);
        return true;
    }

    private bool TryGetPreviewVisibleNormalizedPosition(out float visibleNormalizedPosition)
    {
        visibleNormalizedPosition = 0f;
        if (panelController == null)
        {
            return false;
        }

        if (!panelController.TryGetPreviewPlaybackClock(
            out _,
            out var rawSeconds,
            out var durationSeconds,
            out var viewStart,
            out var viewEnd,
            out var loopMode))
        {
            return false;
        }

        // Example: raw 5 s, duration 2 s in Loop gives 1 s, so playback 0.5; with view 0.25–0.75
        // the visible position is 0.5. Positions outside the view pin to its edges.
        var sequenceSeconds = ResolveSequenceSeconds(rawSeconds, durationSeconds, loopMode);
        var normalizedPlayback = Mathf.Clamp01(sequenceSeconds / Mathf.Max(0.001f, durationSeconds));
        visibleNormalizedPosition = Mathf.Clamp01(Mathf.InverseLerp(viewStart, viewEnd, normalizedPlayback));
        return true;
    }

    private static float ResolveSequenceSeconds(
        float rawSeconds,
        float durationSeconds,
        ShapeAutomationLoopMode loopMode)
    {
        var duration = Mathf.Max(0.001f, durationSeconds);
        var raw = Mathf.Max(0f, rawSeconds);
        // Loop wraps, PingPong bounces (raw 3 over 2 gives 1), Hold stops at the duration; any
        // other mode also stops there.
        return loopMode switch
        {
            ShapeAutomationLoopMode.Loop => Mathf.Repeat(raw, duration),
            ShapeAutomationLoopMode.PingPong => Mathf.PingPong(raw, duration),
            ShapeAutomationLoopMode.Hold => Mathf.Clamp(raw, 0f, duration),
            _ => raw >= duration ? duration : Mathf.Clamp(raw, 0f, duration),
        };
    }

    private Vector2 CurvePoint(
        Rect rect,
        ShapeAutomationTrack track,
        float normalizedTime,
        float viewStart,
        float viewEnd)
    {
        // A null or empty curve is drawn as a straight ramp from minValue to maxValue.
        var value = track.curve != null && track.curve.length > 0
            ? track.Evaluate(normalizedTime)
            : Mathf.Lerp(track.minValue, track.maxValue, normalizedTime);
        return ValuePoint(rect, track, normalizedTime, value, viewStart, viewEnd);
    }

    private static Vector2 ValuePoint(
        Rect rect,
        ShapeAutomationTrack track,
        float normalizedTime,
        float value,
        float viewStart,
        float viewEnd)
    {
        // Sorting the limits lets a range with min above max still map; a zero-width range places
        // values mid-height.
        var min = Mathf.Min(track.minValue, track.maxValue);
        var max = Mathf.Max(track.minValue, track.maxValue);
        var normalizedValue = Mathf.Approximately(min, max)
            ? 0.5f
            : Mathf.InverseLerp(min, max, value);

        // Times are clamped to 0–1 and then to the view window, so out-of-window points pin to the
        // left or right edge; min maps to the bottom and max to the top.
        return new Vector2(
            Mathf.Lerp(rect.xMin, rect.xMax, Mathf.InverseLerp(viewStart, viewEnd, Mathf.Clamp01(normalizedTime))),
            Mathf.Lerp(rect.yMin, rect.yMax, Mathf.Clamp01(normalizedValue)));
    }

    private static void AddLine(
        VertexHelper vh,
        Vector2 a,
        Vector2 b,
        float thickness,
        Color color)
    {
        // Coincident or nearly coincident endpoints give no direction, and the line is skipped.
        var normal = (b - a).normalized;
        if (normal.sqrMagnitude <= 0.0001f)
        {
            return;
        }

        // The perpendicular offset puts half the thickness on each side; the starting index is
        // read before adding so both triangles refer to these four vertices.
        var widthOffset = new Vector2(-normal.y, normal.x) * (thickness * 0.5f);
        var index = vh.currentVertCount;
        vh.AddVert(a - widthOffset, color, Vector2.zero);
        vh.AddVert(a + widthOffset, color, Vector2.zero);
        vh.AddVert(b + widthOffset, color, Vector2.zero);
        vh.AddVert(b - widthOffset, color, Vector2.zero);
        vh.AddTriangle(index, index + 1, index + 2);
        vh.AddTriangle(index, index + 2, index + 3);
    }

    private static Color WithAlphaScale(Color color, float scale)
    {
        // Example: grid alpha 0.26 scaled by 1.75 gives 0.455; results above 1 are clamped.
        color.a = Mathf.Clamp01(color.a * scale);
        return color;
    }

    private static void AddRect(VertexHelper vh, Rect rect, Color color)
    {
        // Axis-aligned quad from four corners and two triangles, following the same indexing as
        // AddLine.
        var index = vh.currentVertCount;
        vh.AddVert(new Vector2(rect.xMin, rect.yMin), color, Vector2.zero);
        vh.AddVert(new Vector2(rect.xMin, rect.yMax), color, Vector2.zero);
        vh.AddVert(new Vector2(rect.xMax, rect.yMax), color, Vector2.zero);
        vh.AddVert(new Vector2(rect.xMax, rect.yMin), color, Vector2.zero);
        vh.AddTriangle(index, index + 1, index + 2);
        vh.AddTriangle(index, index + 2, index + 3);
    }
}
