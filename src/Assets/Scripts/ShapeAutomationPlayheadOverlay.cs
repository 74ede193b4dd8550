/*
 * Draws a vertical playhead line with immediate-mode GUI over a curve editor, following the panel
 * controller's preview clock. LateUpdate computes the screen rect and a visibility flag, and OnGUI
 * only draws from those cached fields. The position is found by folding raw time by loop mode,
 * normalizing by duration, then remapping into the loop window;
 * TryGetOverlayVisibleNormalizedPosition exposes that position to other callers.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class ShapeAutomationPlayheadOverlay : MonoBehaviour
{
    public ShapeAutomationPanelController panelController;
    public RectTransform curveEditorRect;
    public Color lineColor = new Color(1f, 1f, 1f, 1f);
    public float lineWidth = 1.25f;

    /// <summary>
    /// Four-corner buffer reused by GetWorldCorners to avoid allocating each frame; it is static,
    /// so all instances share it.
    /// </summary>
    private static readonly Vector3[] WorldCorners = new Vector3[4];
    private bool localClockRunning;
    private double localClockStartRealtime;
    private float localClockStartSeconds;
    private float stoppedRawSeconds;
    private bool overlayVisible;
    private Rect overlayRect;

    private void LateUpdate()
    {
        UpdateOverlayRect();
    }

    private void OnDisable()
    {
        // Clears visibility so a stale rect is not drawn after the component is enabled again.
        overlayVisible = false;
    }

    private void OnGUI()
    {
        if (!overlayVisible)
        {
            return;
        }

        // GUI.color is global state that tints the white texture, so it is restored to keep later
        // GUI drawing untinted.
        var previousColor = GUI.color;
        GUI.color = lineColor;
        GUI.DrawTexture(overlayRect, Texture2D.whiteTexture);
        GUI.color = previousColor;
    }

    /// <summary>
    /// Returns false with 0 when the controller has no preview clock; otherwise 0 is loop start and
    /// 1 is loop end, clamped outside the window.
    /// </summary>
    public bool TryGetOverlayVisibleNormalizedPosition(out float visibleNormalizedPosition)
    {
        visibleNormalizedPosition = 0f;
        if (!panelController.TryGetPreviewPlaybackClock(
            out _,
            out var rawSeconds,
            out var durationSeconds,
            out var loopStart,
            out var loopEnd,
            out var loopMode))
        {
            return false;
        }

        var sequenceSeconds = ResolveSequenceSeconds(rawSeconds, durationSeconds, loopMode);
        var normalizedSequenceTime = Mathf.Clamp01(sequenceSeconds / Mathf.Max(0.001f, durationSeconds));
        visibleNormalizedPosition = Mathf.Clamp01(Mathf.InverseLerp(loopStart, loopEnd, normalizedSequenceTime));
        return true;
    }

    private void UpdateOverlayRect()
    {
        if (panelController == null || curveEditorRect == null || !curveEditorRect.gameObject.activeInHierarchy)
        {
            overlayVisible = false;
            return;
        }

        if (!TryGetOverlayVisibleNormalizedPosition(out var visibleTime))
        {
            overlayVisible = false;
            return;
        }

        curveEditorRect.GetWorldCorners(WorldCorners);
        var camera = ResolveCanvasCamera(curveEditorRect);
        var bottomLeft = RectTransformUtility.WorldToScreenPoint(camera, WorldCorners[0]);
        var topRight = RectTransformUtility.WorldToScreenPoint(camera, WorldCorners[2]);
        // A zero-size or inverted projected rect hides the line instead of drawing a degenerate
        // rect.
        if (topRight.x <= bottomLeft.x || topRight.y <= bottomLeft.y)
        {
            overlayVisible = false;
            return;
        }

        var height = topRight.y - bottomLeft.y;
        var screenX = Mathf.Lerp(bottomLeft.x, topRight.x, visibleTime);
        var width = Mathf.Max(1f, lineWidth);
        // GUI rects have a top-left origin while screen points are bottom-left, so the top edge is
        // Screen.height minus topRight.y and the line is centered on screenX; for example, screen
        // height 1080 and topRight.y 900 give a top of 180.
        overlayRect = new Rect(screenX - width * 0.5f, Screen.height - topRight.y, width, height);
        overlayVisible = true;
    }

    private void SyncLocalClock()
    {
        var player = panelController != null ? panelController.automationPlayer : null;
        if (player != null && player.IsPlaying)
        {
            if (!localClockRunning)
            {
                localClockStartSeconds = Mathf.Max(0f, player.playbackTimeSeconds);
                localClockStartRealtime = Time.realtimeSinceStartupAsDouble;
                localClockRunning = true;
            }

            return;
        }

        if (localClockRunning)
        {
            stoppedRawSeconds = ResolveLocalRawSeconds();
        }
        else if (player != null)
        {
            stoppedRawSeconds = Mathf.Max(0f, player.playbackTimeSeconds);
        }

        localClockRunning = false;
    }

    private float ResolveLocalRawSeconds()
    {
        var elapsed = Mathf.Max(0f, (float)(Time.realtimeSinceStartupAsDouble - localClockStartRealtime));
        return localClockStartSeconds + elapsed;
    }

    private float ResolveStoppedRawSeconds()
    {
        var player = panelController != null ? panelController.automationPlayer : null;
        return player == null
            ? Mathf.Max(0f, stoppedRawSeconds)
            : Mathf.Max(0f, player.playbackTimeSeconds);
    }

    /// <summary>
    /// No canvas or a screen-space overlay canvas yields null, which WorldToScreenPoint treats as a
    /// direct screen mapping; other render modes use the canvas camera, falling back to
    /// Camera.main.
    /// </summary>
    private static Camera ResolveCanvasCamera(RectTransform rectTransform)
    {
        var canvas = rectTransform != null ? rectTransform.GetComponentInParent<Canvas>() : null;
        if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            return null;
        }

        return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
    }

    /// <summary>
    /// Loop wraps, PingPong bounces, and Hold and any other mode clamp into 0 to duration; the
    /// 0.001 floor keeps a zero duration from dividing by zero.
    /// </summary>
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
