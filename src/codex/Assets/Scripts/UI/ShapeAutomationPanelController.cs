/*
 * Holds the panel's tuning fields, UI button lists and private editing state, plus the helpers
 * that keep the duration, time and value inputs, the timeline text and the zoomable curve view in
 * step with the current clip. Curve editing works in normalized time from 0 to 1, with values
 * mapped onto each track's min/max range. Segment edits change the tangents of two selected keys,
 * record an undo state, then swap in a new curve through ReplaceCurveKeys. Undo snapshots are
 * lists of cloned clips that RestoreClips puts back into the player. Nested serializable classes
 * describe AI command plans, chat request and response payloads, and a clipboard format for
 * copying curve lines between tracks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Oculus.Interaction.Input;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// The Min(1) attribute stops the inspector from entering a value below one.
    /// </summary>
    [SerializeField]
    [Min(1)]
    private int maxAutomationUndoSnapshots = 24;

    public KeyCode toggleKey = KeyCode.F5;
    public float minPanelScale = 0.72f;
    public float maxPanelScale = 1.55f;
    public float panelResizePixelsPerScale = 520f;
    /// <summary>
    /// Step size for the duration and curve-time nudge helpers. Both floor it at 0.001 s and use
    /// only the sign of the requested direction, so this value alone sets how far each nudge moves.
    /// </summary>
    public float clipEditStepSeconds = 0.25f;
    public float horizontalScrollTimeScaleSensitivity = 0.08f;
    public float minHorizontalScrollClipDurationSeconds = 0.05f;
    public float maxHorizontalScrollClipDurationSeconds = 300f;
    public List<Button> parameterPickerButtons = new List<Button>();
    public List<Button> parameterBrowserRowButtons = new List<Button>();
    public List<Button> trackLaneButtons = new List<Button>();
    public List<Button> trackLaneEnabledButtons = new List<Button>();
    public List<Button> trackLaneMuteButtons = new List<Button>();
    public List<Button> trackLaneSoloButtons = new List<Button>();
    public List<Button> trackLaneCopyButtons = new List<Button>();
    public List<Button> trackLanePasteButtons = new List<Button>();
    public List<Button> trackLaneDeleteButtons = new List<Button>();
    public List<Button> trackLaneTypeButtons = new List<Button>();
    public List<ShapeAutomationTrackLaneView> trackLaneViews = new List<ShapeAutomationTrackLaneView>();

    /// <summary>
    /// Shared buffer for building readout text. Any method that uses it must Clear it first, as
    /// UpdateTimelineDetail does, because earlier text would otherwise carry over.
    /// </summary>
    private readonly StringBuilder stringBuilder = new StringBuilder(512);
    private readonly List<ShapeAutomationParameterDefinition> availableParameters =
        new List<ShapeAutomationParameterDefinition>();
    private readonly List<ShapeAutomationParameterDefinition> browserParameters =
        new List<ShapeAutomationParameterDefinition>();
    private readonly HashSet<int> selectedTrackIndices = new HashSet<int>();
    /// <summary>
    /// Each entry is a full list of cloned clips. The top of the stack is the newest state, and
    /// TrimOldestAutomationUndoSnapshot removes entries from the bottom.
    /// </summary>
    private readonly Stack<List<ShapeAutomationClip>> automationUndoSnapshots =
        new Stack<List<ShapeAutomationClip>>();
    private Vector3 defaultLocalScale = Vector3.one;
    private Vector3 resizeStartLocalScale = Vector3.one;
    /// <summary>
    /// A value of -1 means nothing is selected. The curve key and segment indices below use the
    /// same convention and index into the selected track's curve.keys.
    /// </summary>
    private int selectedTrackIndex = -1;
    private int selectedCurveKeyIndex = -1;
    private int selectedCurveSegmentStartIndex = -1;
    private int selectedCurveSegmentEndIndex = -1;
    /// <summary>
    /// Together with curveViewStart this sets the visible part of the curve in normalized time.
    /// SetCurveViewWindow keeps the start at 0 or above, the end at 1 or below, and the span
    /// between 1e-5 and 1.
    /// </summary>
    private float curveViewEnd = 1f;
    private string parameterSearchQuery = string.Empty;
    private string parameterBrowserSearchQuery = string.Empty;
    private int selectedBrowserParameterIndex = -1;
    private int parameterBrowserGroupFilterIndex = -1;
    private int parameterBrowserValueKindFilterIndex = -1;
    private bool parameterCatalogExpanded = true;
    private int parameterBrowserRetargetTrackIndex = -1;
    private string aiVoiceBaseText = string.Empty;
    private string aiVoicePartialText = string.Empty;
    private string activeDirectTextInputLastText = string.Empty;
    private string aiAssistantSourceLabel = "Object Automation";
    private string aiAssistantSourceDetail =
        "Create or edit selected-object automation tracks, timing, curves, presets, and playback.";
    private bool aiVoiceAutoPlanEnabled = true;
    private bool aiResolvedApiKeysEnabled = true;
    private int pendingTargetChangeSelectionRuntimeId = -1;
    private int lastKeptTargetChangeSelectionRuntimeId = -1;

    /// <summary>
    /// SetTextWithoutNotify updates the field without firing its change listeners. Invariant
    /// culture always writes a dot as the decimal mark, and "0.###" keeps at most three decimals:
    /// 2.5 becomes "2.5", 1.23456 becomes "1.235", and 0 is raised to "0.001".
    /// </summary>
    private void SyncDurationInput(float durationSeconds)
    {
        if (durationInput == null)
        {
            return;
        }

        durationInput.SetTextWithoutNotify(
            Mathf.Max(0.001f, durationSeconds).ToString("0.###", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Converts a normalized time into seconds of the current duration before display. For example,
    /// 0.25 on an 8 s clip shows "2", and out-of-range input is clamped first, so 1.4 shows the
    /// full duration.
    /// </summary>
    private void SyncCurveTimeInputToSeconds(float normalizedTime)
    {
        if (curveTimeInput == null)
        {
            return;
        }

        float seconds = Mathf.Clamp01(normalizedTime) * ResolveCurrentDurationSeconds();
        curveTimeInput.SetTextWithoutNotify(
            seconds.ToString("0.###", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The time is shown in seconds, while the value is written as given, in the track's own units
    /// rather than 0 to 1.
    /// </summary>
    private void SyncCurveInputsFromNormalizedPoint(float normalizedTime, float value)
    {
        SyncCurveTimeInputToSeconds(normalizedTime);
        if (curveValueInput != null)
        {
            curveValueInput.SetTextWithoutNotify(
                value.ToString("0.###", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Tries to capture the selected object once when no clip exists. A true result means
    /// currentClip is non-null and has at least one track. On failure, reason holds a message the
    /// user can read.
    /// </summary>
    private bool TryRequireCurrentClip(out string reason)
    {
        if (currentClip == null)
        {
            CaptureSelectedObject();
        }

        if (currentClip == null)
        {
            reason = "Capture an object before editing the clip.";
            return false;
        }

        if (currentClip.tracks == null || currentClip.tracks.Count == 0)
        {
            reason = "Add a track before editing the clip.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Initializers give an empty summary and an empty command list, so a new plan never holds null
    /// collections.
    /// </summary>
    [Serializable]
    private sealed class AiShapeCommandPlan
    {
        public string summary = string.Empty;
        public List<AiShapeCommand> commands = new List<AiShapeCommand>();
    }

    /// <summary>
    /// One flat record carries the fields used by every command kind, and type tells which apply.
    /// The index and id fields default to -1, and the loop mode and curve preset default to "Loop"
    /// and "Sine".
    /// </summary>
    [Serializable]
    private sealed class AiShapeCommand
    {
        public string type = string.Empty;
        public bool boolValue = default;
        public float floatValue = default;
        public float minValue = default;
        public float maxValue = default;
        public float durationSeconds = default;
        public float timeSeconds = default;
        public float normalizedTime = default;
        public float keyValue = default;
        public float startSeconds = default;
        public int count = default;
        public string shapeType = string.Empty;
        public string selectionMode = string.Empty;
        public int objectRuntimeId = -1;
        public string property = string.Empty;
        public string value = string.Empty;
        public string parameterId = string.Empty;
        public int trackIndex = -1;
        public string loopMode = "Loop";
        public string curvePreset = "Sine";
        public string presetName = string.Empty;
        public string groupName = string.Empty;
        public string subgroupName = string.Empty;
    }

    /// <summary>
    /// The field names match the JSON keys of the chat-completions format: model, messages with
    /// role and content, and temperature, which defaults to a low 0.1.
    /// </summary>
    [Serializable]
    private sealed class AiChatCompletionRequest
    {
        public string model = default;
        public AiChatMessage[] messages = default;
        public float temperature = 0.1f;
    }

    [Serializable]
    private sealed class AiChatMessage
    {
        public string role = default;
        public string content = default;
    }

    /// <summary>
    /// A reply carries either choices, each holding a message, or an error with a message text.
    /// </summary>
    [Serializable]
    private sealed class AiChatCompletionResponse
    {
        public AiChatChoice[] choices = default;
        public AiChatError error = default;
    }

    [Serializable]
    private sealed class AiChatChoice
    {
        public AiChatMessage message = default;
    }

    [Serializable]
    private sealed class AiChatError
    {
        public string message = default;
    }

    /// <summary>
    /// Wraps several copied lines under a schema tag. HasLineData accepts the data only when the
    /// tag matches exactly and at least one line exists.
    /// </summary>
    [Serializable]
    private sealed class ShapeAutomationLineSetClipboard
    {
        public string schema = "4DShapes.ShapeAutomationLines";
        public int version = 1;
        public List<ShapeAutomationLineClipboard> lines = new List<ShapeAutomationLineClipboard>();

        public bool HasLineData()
        {
            return string.Equals(schema, "4DShapes.ShapeAutomationLines", StringComparison.Ordinal) &&
                   lines != null &&
                   lines.Count > 0;
        }

        /// <summary>
        /// Clamps the index instead of failing. With three lines, index 5 returns the last line and
        /// -2 returns the first. It returns null only when the list is null or empty.
        /// </summary>
        public ShapeAutomationLineClipboard GetLine(int index)
        {
            if (lines == null || lines.Count == 0)
            {
                return null;
            }

            int safeIndex = Mathf.Clamp(index, 0, lines.Count - 1);
            return lines[safeIndex];
        }
    }

    /// <summary>
    /// Stores one curve with its source parameter and range, its wrap modes as strings, and keys
    /// converted against the source range, so the line can later be rebuilt on a track with a
    /// different range.
    /// </summary>
    [Serializable]
    private sealed class ShapeAutomationLineClipboard
    {
        public string schema = "4DShapes.ShapeAutomationLine";
        public int version = 1;
        public string sourceParameterId;
        public float sourceMinValue;
        public float sourceMaxValue;
        public string preWrapMode;
        public string postWrapMode;
        public List<ShapeAutomationLineKeyframeClipboard> keys = new List<ShapeAutomationLineKeyframeClipboard>();

        public ShapeAutomationLineClipboard()
        {
        }

        /// <summary>
        /// Orders min and max so reversed ranges still give a positive span. The 0.0001 floor stops
        /// a flat range from producing a zero span. If the curve is null or empty, keys stays empty
        /// and the wrap strings stay null, so HasLineData reports no data.
        /// </summary>
        public ShapeAutomationLineClipboard(ShapeAutomationTrack track)
        {
            schema = "4DShapes.ShapeAutomationLine";
            version = 1;
            sourceParameterId = track.parameterId;
            sourceMinValue = track.minValue;
            sourceMaxValue = track.maxValue;

            float rangeMin = Mathf.Min(track.minValue, track.maxValue);
            float rangeMax = Mathf.Max(track.minValue, track.maxValue);
            float rangeSpan = Mathf.Max(0.0001f, rangeMax - rangeMin);
            if (track.curve != null && track.curve.length > 0)
            {
                preWrapMode = track.curve.preWrapMode.ToString();
                postWrapMode = track.curve.postWrapMode.ToString();
                Keyframe[] sourceKeys = track.curve.keys;
                for (int i = 0; i < sourceKeys.Length; i++)
                {
                    keys.Add(new ShapeAutomationLineKeyframeClipboard(sourceKeys[i], rangeMin, rangeSpan));
                }
            }
        }

        public bool HasLineData()
        {
            return string.Equals(schema, "4DShapes.ShapeAutomationLine", StringComparison.Ordinal) &&
                   keys != null &&
                   keys.Count > 0;
        }

        /// <summary>
        /// Rebuilds keys against the target's ordered range, or against 0 to 1 when the target is
        /// null. Null key entries are skipped. If no keys remain, the result is a straight ramp
        /// from rangeMin at time 0 to rangeMax at time 1.
        /// </summary>
        public AnimationCurve ToCurve(ShapeAutomationTrack targetTrack)
        {
            float rangeMin = targetTrack != null ? Mathf.Min(targetTrack.minValue, targetTrack.maxValue) : 0f;
            float rangeMax = targetTrack != null ? Mathf.Max(targetTrack.minValue, targetTrack.maxValue) : 1f;
            float rangeSpan = Mathf.Max(0.0001f, rangeMax - rangeMin);
            AnimationCurve result;
            if (keys != null && keys.Count > 0)
            {
                List<Keyframe> converted = new List<Keyframe>(keys.Count);
                for (int i = 0; i < keys.Count; i++)
                {
                    if (keys[i] != null)
                    {
                        converted.Add(keys[i].ToKeyframe(rangeMin, rangeSpan));
                    }
                }

                result = converted.Count > 0
                    ? new AnimationCurve(converted.ToArray())
                    : AnimationCurve.Linear(0f, rangeMin, 1f, rangeMax);
            }
            else
            {
                result = AnimationCurve.Linear(0f, rangeMin, 1f, rangeMax);
            }

            // Wrap modes are parsed case-insensitively. A blank or unknown name leaves the new
            // curve's own default wrap mode in place.
            WrapMode clipboardPreWrap;
            if (!string.IsNullOrWhiteSpace(preWrapMode) &&
                Enum.TryParse(preWrapMode, true, out clipboardPreWrap))
            {
                result.preWrapMode = clipboardPreWrap;
            }

            WrapMode clipboardPostWrap;
            if (!string.IsNullOrWhiteSpace(postWrapMode) &&
                Enum.TryParse(postWrapMode, true, out clipboardPostWrap))
            {
                result.postWrapMode = clipboardPostWrap;
            }

            return result;
        }
    }

    [Serializable]
    private sealed partial class ShapeAutomationLineKeyframeClipboard
    {
        public float time;
        public float value01;
        public float inTangent01;
        public float outTangent01;
        public float inWeight;
        public float outWeight;
        public string weightedMode;

        public ShapeAutomationLineKeyframeClipboard()
        {
        }
    }

    /// <summary>
    /// The ruler is refreshed first, even when the detail label is missing. The detail line lists
    /// key time, duration, preview position, the view window in seconds, the selected segment, and
    /// up to five key times: a seven-key curve shows five times followed by ", ...".
    /// </summary>
    private void UpdateTimelineDetail()
    {
        UpdateTimelineRulerText();

        if (timelineDetailText == null)
        {
            return;
        }

        if (!TryGetSelectedTrack(out ShapeAutomationTrack track) || track == null ||
            currentClip == null)
        {
            timelineDetailText.text =
                "Timeline: select a track, then set key time in seconds.";
            return;
        }

        float durationSeconds = ResolveCurrentDurationSeconds();
        float keyTimeSeconds = ReadKeyTimeSeconds();
        stringBuilder.Clear();
        stringBuilder.Append("Timeline: ");
        stringBuilder.Append(FormatSeconds(keyTimeSeconds));
        stringBuilder.Append(" / ");
        stringBuilder.Append(FormatSeconds(durationSeconds));
        stringBuilder.Append("  |  preview ");
        stringBuilder.Append(FormatSeconds(ResolveCurrentPreviewSequenceSeconds(durationSeconds)));

        // Clamps the stored window before it is shown. With a 4 s duration and a window of 0.25 to
        // 0.75, the text reads "view 1s-3s".
        NormalizeCurveViewWindow();
        stringBuilder.Append("  |  view ");
        stringBuilder.Append(FormatSeconds(curveViewStart * durationSeconds));
        stringBuilder.Append("-");
        stringBuilder.Append(FormatSeconds(curveViewEnd * durationSeconds));
        // Segment key times are read only after HasSelectedCurveSegment accepts the track, because
        // the two stored indices point straight into curve.keys.
        if (HasSelectedCurveSegment(track))
        {
            stringBuilder.Append("  |  segment ");
            stringBuilder.Append(
                FormatSeconds(track.curve.keys[selectedCurveSegmentStartIndex].time * durationSeconds));
            stringBuilder.Append("-");
            stringBuilder.Append(
                FormatSeconds(track.curve.keys[selectedCurveSegmentEndIndex].time * durationSeconds));
        }
        else
        {
            stringBuilder.Append("  |  click two dots to bend");
        }

        stringBuilder.Append("  |  sideways two-finger scroll stretches/squishes time");
        stringBuilder.Append("  |  keys ");
        if (track.curve == null || track.curve.length == 0)
        {
            stringBuilder.Append("none");
        }
        else
        {
            int visibleCount = Mathf.Min(track.curve.length, 5);
            for (int i = 0; i < visibleCount; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(", ");
                }

                stringBuilder.Append(FormatSeconds(track.curve.keys[i].time * durationSeconds));
            }

            if (track.curve.length > visibleCount)
            {
                stringBuilder.Append(", ...");
            }
        }

        timelineDetailText.text = stringBuilder.ToString();
    }

    /// <summary>
    /// Duration comes from the clip, floored at 0.001 s, or from the duration input when there is
    /// no clip. The ruler marks the start, middle and end of the view: a 10 s clip viewed from 0.2
    /// to 0.6 shows 2s, 4s and 6s.
    /// </summary>
    private void UpdateTimelineRulerText()
    {
        if (timelineRulerText == null)
        {
            return;
        }

        float durationSeconds = currentClip != null
            ? Mathf.Max(0.001f, currentClip.durationSeconds)
            : ReadDuration();
        NormalizeCurveViewWindow();
        float viewStartSeconds = curveViewStart * durationSeconds;
        float viewEndSeconds = curveViewEnd * durationSeconds;
        float viewMiddleSeconds = Mathf.Lerp(viewStartSeconds, viewEndSeconds, 0.5f);
        string loopMode = currentClip != null
            ? FormatLoopMode(currentClip.loopMode)
            : "Loop";
        // While the preview clock runs or the player is playing, the live transport time is shown.
        // Otherwise the stored preview sequence position is used, so the readout does not fall
        // behind playback.
        float previewSeconds = previewTransportVisualClockRunning ||
                               (automationPlayer != null && automationPlayer.IsPlaying)
            ? ResolveLiveTransportSeconds(durationSeconds)
            : ResolveCurrentPreviewSequenceSeconds(durationSeconds);
        timelineRulerText.text =
            "Timeline Ruler  |  " +
            FormatSeconds(viewStartSeconds) +
            "    " +
            FormatSeconds(viewMiddleSeconds) +
            "    " +
            FormatSeconds(viewEndSeconds) +
            "  |  Preview " +
            FormatSeconds(previewSeconds) +
            " / " +
            FormatSeconds(durationSeconds) +
            "  |  Duration " +
            FormatSeconds(durationSeconds) +
            "  |  " +
            loopMode;
    }

    /// <summary>
    /// The batch line is added only when multi-track selection is on and more than one track is
    /// selected. With a single selection, the text stays at three lines.
    /// </summary>
    private void UpdateSelectedTrackInspector(ShapeAutomationTrack track)
    {
        if (selectedTrackInspectorText == null)
        {
            return;
        }

        if (track == null)
        {
            selectedTrackInspectorText.text = "Selected Track: none";
            return;
        }

        int keyCount = track.curve != null ? track.curve.length : 0;
        int batchCount = SelectedTrackBatchCount();
        string batchLine = multiTrackSelectionEnabled && batchCount > 1
            ? string.Format("\nBatch: {0} tracks selected; Delete, Duplicate, Copy, Type, and Range apply to all selected tracks.", batchCount)
            : string.Empty;
        selectedTrackInspectorText.text =
            "Selected Track: " + FormatTrackDisplayName(track) + "\n" +
            track.parameterId + "\n" +
            string.Format("Range {0:0.###}-{1:0.###} | {2} dots | {3} | {4} | {5}",
                track.minValue,
                track.maxValue,
                keyCount,
                track.enabled ? "On" : "Off",
                track.muted ? "Muted" : "Audible",
                track.solo ? "Solo" : "Mix") +
            batchLine;
    }

    /// <summary>
    /// Invariant culture, at most three decimals, and an "s" suffix: 1.5 becomes "1.5s", 2 becomes
    /// "2s", and 0.12345 becomes "0.123s".
    /// </summary>
    private static string FormatSeconds(float value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture) + "s";
    }

    private static string FormatAutomationPreviewValue(float value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only PingPong gets a hyphenated label. Every other mode uses its enum name.
    /// </summary>
    private static string FormatLoopMode(ShapeAutomationLoopMode mode)
    {
        switch (mode)
        {
            case ShapeAutomationLoopMode.PingPong:
                return "Ping-Pong";
            default:
                return mode.ToString();
        }
    }

    /// <summary>
    /// Hit-tests the bend handle in view-relative units. The time difference is divided by the
    /// visible span, so the 0.12 radius stays the same on screen at any zoom. For example, with a
    /// span of 0.5, a handle at (0.4, 0.5) and a click at (0.43, 0.55): x = 0.06 and y = 0.05, and
    /// 0.0061 ≤ 0.0144, so it hits.
    /// </summary>
    private bool TryHitSelectedCurveSegmentHandle(ShapeAutomationTrack track, float normalizedTime, float normalizedValue)
    {
        if (track == null || !TryGetSelectedCurveSegmentHandle(out float handleTime, out float handleValue))
        {
            return false;
        }

        NormalizeCurveViewWindow();
        float viewSpan = Mathf.Max(1e-5f, curveViewEnd - curveViewStart);
        float rangeMin = Mathf.Min(track.minValue, track.maxValue);
        float rangeMax = Mathf.Max(track.minValue, track.maxValue);
        // A flat track range has no usable inverse lerp, so the handle is treated as sitting at
        // mid-height.
        float handleNormalizedValue = Mathf.Approximately(rangeMin, rangeMax)
            ? 0.5f
            : Mathf.InverseLerp(rangeMin, rangeMax, handleValue);
        float normalizedX = (normalizedTime - handleTime) / viewSpan;
        float normalizedY = Mathf.Clamp01(normalizedValue) - handleNormalizedValue;
        return normalizedX * normalizedX + normalizedY * normalizedY <= 0.120f * 0.120f;
    }

    /// <summary>
    /// Bends the curve by setting the start key's out tangent to chord + c and the end key's in
    /// tangent to chord − c. For unweighted Hermite keys the midpoint becomes linearMid +
    /// timeDelta·c/4, so c = 4(target − linearMid)/timeDelta lands it on the target. Keys (0.2, 0)
    /// and (0.6, 1) with target 0.8 give chord 2.5 and c = 3, so the tangents are 5.5 and −0.5.
    /// </summary>
    private bool ApplySelectedCurveSegmentMidValue(float targetValue, out string reason)
    {
        if (!TryGetSelectedTrack(out ShapeAutomationTrack track) || !HasSelectedCurveSegment(track))
        {
            reason = "Select two curve dots to bend the segment between them.";
            return false;
        }

        Keyframe[] currentKeys = track.curve.keys;
        Keyframe startKeyframe = currentKeys[selectedCurveSegmentStartIndex];
        Keyframe endKeyframe = currentKeys[selectedCurveSegmentEndIndex];
        float timeDelta = Mathf.Max(1e-5f, endKeyframe.time - startKeyframe.time);
        float rangeMin = Mathf.Min(track.minValue, track.maxValue);
        float rangeMax = Mathf.Max(track.minValue, track.maxValue);
        float clampedValue = Mathf.Clamp(targetValue, rangeMin, rangeMax);
        float linearMid = Mathf.Lerp(startKeyframe.value, endKeyframe.value, 0.5f);
        float chordSlope = (endKeyframe.value - startKeyframe.value) / timeDelta;
        float curvature = 4f * (clampedValue - linearMid) / timeDelta;
        // Caps the curvature at 16 times the larger of 1 and range/timeDelta. This keeps very
        // short segments from getting extreme tangents. In the example above, the cap is 40, so c
        // = 3 passes unchanged.
        float minSlope = -Mathf.Max(1f, Mathf.Abs(rangeMax - rangeMin) / timeDelta) * 16f;
        float maxSlope = -minSlope;
        curvature = Mathf.Clamp(curvature, minSlope, maxSlope);
        startKeyframe.outTangent = chordSlope + curvature;
        endKeyframe.inTangent = chordSlope - curvature;

        List<Keyframe> updatedKeys = new List<Keyframe>(currentKeys);
        updatedKeys[selectedCurveSegmentStartIndex] = startKeyframe;
        updatedKeys[selectedCurveSegmentEndIndex] = endKeyframe;
        // The undo state is recorded before ReplaceCurveKeys, so the snapshot holds the curve as
        // it was before the bend.
        RecordAutomationCurveUndoState();
        ReplaceCurveKeys(track, updatedKeys);
        SyncCurveInputsFromNormalizedPoint(
            Mathf.Lerp(startKeyframe.time, endKeyframe.time, 0.5f),
            clampedValue);
        reason = "Segment curvature adjusted.";
        UpdateReadout(reason);
        return true;
    }

    /// <summary>
    /// Setting both inner tangents to the chord slope makes the Hermite segment a straight line
    /// between the two keys. For example, keys (0, 2) and (0.5, 4) both get tangent 4. The outer
    /// tangents of the two keys are left alone.
    /// </summary>
    private bool ApplySelectedCurveSegmentLinear(out string reason)
    {
        if (!TryGetSelectedTrack(out ShapeAutomationTrack track) || !HasSelectedCurveSegment(track))
        {
            reason = "Select two curve dots to straighten the segment between them.";
            return false;
        }

        Keyframe[] currentKeys = track.curve.keys;
        Keyframe startKeyframe = currentKeys[selectedCurveSegmentStartIndex];
        Keyframe endKeyframe = currentKeys[selectedCurveSegmentEndIndex];
        float timeDelta = Mathf.Max(1e-5f, endKeyframe.time - startKeyframe.time);
        float chordSlope = (endKeyframe.value - startKeyframe.value) / timeDelta;
        startKeyframe.outTangent = chordSlope;
        endKeyframe.inTangent = chordSlope;

        List<Keyframe> updatedKeys = new List<Keyframe>(currentKeys);
        updatedKeys[selectedCurveSegmentStartIndex] = startKeyframe;
        updatedKeys[selectedCurveSegmentEndIndex] = endKeyframe;
        RecordAutomationCurveUndoState();
        ReplaceCurveKeys(track, updatedKeys);
        SyncCurveInputsFromNormalizedPoint(
            Mathf.Lerp(startKeyframe.time, endKeyframe.time, 0.5f),
            Mathf.Lerp(startKeyframe.value, endKeyframe.value, 0.5f));
        reason = "Segment straightened.";
        UpdateReadout(reason);
        return true;
    }

    /// <summary>
    /// A scale below 1 zooms in and above 1 zooms out. The span is clamped between 1e-5 and 1,
    /// centred on the focus, then moved back inside 0 to 1. For example, span 0.5, scale 0.5 and
    /// focus 0.9 ask for 0.775 to 1.025, which becomes 0.75 to 1.0.
    /// </summary>
    private void ZoomCurveView(float scale, string message)
    {
        NormalizeCurveViewWindow();
        float focus = ResolveCurveViewFocus();
        float nextSpan = Mathf.Clamp(
            (curveViewEnd - curveViewStart) * Mathf.Max(0.0001f, scale),
            1e-5f,
            1f);
        SetCurveViewWindow(focus - nextSpan * 0.5f, focus + nextSpan * 0.5f);
        UpdateReadout(message);
    }

    /// <summary>
    /// Focus order: the selected segment's midpoint, then the selected key, then the time input
    /// divided by the duration, clamped to 0 to 1.
    /// </summary>
    private float ResolveCurveViewFocus()
    {
        if (TryGetSelectedTrack(out ShapeAutomationTrack track) && track != null && track.curve != null)
        {
            if (HasSelectedCurveSegment(track))
            {
                return Mathf.Lerp(
                    track.curve.keys[selectedCurveSegmentStartIndex].time,
                    track.curve.keys[selectedCurveSegmentEndIndex].time,
                    0.5f);
            }

            if (selectedCurveKeyIndex >= 0 && selectedCurveKeyIndex < track.curve.length)
            {
                return track.curve.keys[selectedCurveKeyIndex].time;
            }
        }

        return Mathf.Clamp01(ReadKeyTimeSeconds() / ResolveCurrentDurationSeconds());
    }

    /// <summary>
    /// Re-applies the window rules to the stored start and end, which other code may have set to
    /// any value.
    /// </summary>
    private void NormalizeCurveViewWindow()
    {
        SetCurveViewWindow(curveViewStart, curveViewEnd);
    }

    /// <summary>
    /// The span is fixed first, then the start is clamped so that start + span never passes 1.
    /// Start −0.1 with end 0.3 becomes 0 to 0.4: the window moves but keeps its width. Reversed
    /// input shrinks to the minimum span of 1e-5.
    /// </summary>
    private void SetCurveViewWindow(float start, float end)
    {
        float span = Mathf.Clamp(end - start, 1e-5f, 1f);
        float clampedStart = Mathf.Clamp(start, 0f, 1f - span);
        curveViewStart = clampedStart;
        curveViewEnd = clampedStart + span;
    }

    /// <summary>
    /// Measures distance in normalized time and normalized value, unlike the view-relative handle
    /// test, and accepts a key only within 0.08. The out values still hold the nearest key when the
    /// result is false. On equal distances, the earlier key wins.
    /// </summary>
    private static bool TrySelectNearestCurveKey(
        ShapeAutomationTrack track,
        float normalizedTime,
        float normalizedValue,
        out int keyIndex,
        out float keyTime,
        out float keyValue)
    {
        keyIndex = -1;
        keyTime = 0f;
        keyValue = 0f;
        if (track == null || track.curve == null || track.curve.length == 0)
        {
            return false;
        }

        float rangeMin = Mathf.Min(track.minValue, track.maxValue);
        float rangeMax = Mathf.Max(track.minValue, track.maxValue);
        float clampedTime = Mathf.Clamp01(normalizedTime);
        float clampedValue = Mathf.Clamp01(normalizedValue);
        float bestDistance = float.PositiveInfinity;
        Keyframe[] keys = track.curve.keys;
        for (int i = 0; i < keys.Length; i++)
        {
            float candidateValue = Mathf.Approximately(rangeMin, rangeMax)
                ? 0.5f
                : Mathf.InverseLerp(rangeMin, rangeMax, keys[i].value);
            float timeDelta = keys[i].time - clampedTime;
            float valueDelta = candidateValue - clampedValue;
            float distance = timeDelta * timeDelta + valueDelta * valueDelta;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                keyIndex = i;
                keyTime = keys[i].time;
                keyValue = keys[i].value;
            }
        }

        return keyIndex >= 0 && bestDistance <= 0.080f * 0.080f;
    }

    /// <summary>
    /// Uses time only, with no distance limit. It returns -1 only when there are no keys, and the
    /// first key wins ties.
    /// </summary>
    private static int FindClosestKeyIndex(ShapeAutomationTrack track, float normalizedTime)
    {
        if (track == null || track.curve == null || track.curve.length == 0)
        {
            return -1;
        }

        float clampedTime = Mathf.Clamp01(normalizedTime);
        int bestIndex = 0;
        float bestDistance = Mathf.Abs(track.curve.keys[0].time - clampedTime);
        for (int i = 1; i < track.curve.length; i++)
        {
            float distance = Mathf.Abs(track.curve.keys[i].time - clampedTime);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// An empty key list resets the track to a straight min-to-max ramp. Otherwise the old curve's
    /// wrap modes carry over, or Clamp when the track had no curve.
    /// </summary>
    private static void ReplaceCurveKeys(ShapeAutomationTrack track, List<Keyframe> keys)
    {
        if (track == null)
        {
            return;
        }

        if (keys == null || keys.Count == 0)
        {
            track.curve = AnimationCurve.Linear(0f, track.minValue, 1f, track.maxValue);
            return;
        }

        AnimationCurve newCurve = new AnimationCurve(keys.ToArray());
        newCurve.preWrapMode = track.curve != null ? track.curve.preWrapMode : WrapMode.Clamp;
        newCurve.postWrapMode = track.curve != null ? track.curve.postWrapMode : WrapMode.Clamp;
        track.curve = newCurve;
    }

    /// <summary>
    /// Null source lists give an empty list, null entries are dropped, and every other clip is
    /// copied through its Clone method.
    /// </summary>
    private static List<ShapeAutomationClip> CloneClips(List<ShapeAutomationClip> source)
    {
        List<ShapeAutomationClip> snapshot = new List<ShapeAutomationClip>();
        if (source == null)
        {
            return snapshot;
        }

        for (int i = 0; i < source.Count; i++)
        {
            if (source[i] != null)
            {
                snapshot.Add(source[i].Clone());
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Puts the results of Clone into the player rather than the snapshot's own entries. The first
    /// clip becomes current, and any later clip whose id matches the previously active id replaces
    /// it. Track selection is clamped, and the curve selection is reset because old key indices may
    /// not fit the restored curves.
    /// </summary>
    private void RestoreClips(List<ShapeAutomationClip> snapshot)
    {
        if (automationPlayer == null || snapshot == null)
        {
            return;
        }

        string activeClipId = currentClip != null ? currentClip.clipId : string.Empty;
        automationPlayer.clips.Clear();
        currentClip = null;
        for (int i = 0; i < snapshot.Count; i++)
        {
            ShapeAutomationClip restoredClip = snapshot[i] != null ? snapshot[i].Clone() : null;
            if (restoredClip == null)
            {
                continue;
            }

            automationPlayer.clips.Add(restoredClip);
            if (currentClip == null ||
                string.Equals(restoredClip.clipId, activeClipId, StringComparison.Ordinal))
            {
                currentClip = restoredClip;
            }
        }

        selectedTrackIndex = HasTracks() ? Mathf.Clamp(selectedTrackIndex, 0, currentClip.tracks.Count - 1) : -1;
        ResetCurveSelection();
    }

    /// <summary>
    /// Stack.ToArray lists the newest entry first, so the last element is the oldest. Pushing back
    /// from the second-to-last element down rebuilds the stack without it. For example, pushes A,
    /// B, C give [C, B, A], and the rebuilt stack is B, C with C on top.
    /// </summary>
    private void TrimOldestAutomationUndoSnapshot()
    {
        if (automationUndoSnapshots.Count <= 0)
        {
            return;
        }

        List<ShapeAutomationClip>[] snapshots = automationUndoSnapshots.ToArray();
        automationUndoSnapshots.Clear();
        for (int snapshotIndex = snapshots.Length - 2; snapshotIndex >= 0; snapshotIndex--)
        {
            automationUndoSnapshots.Push(snapshots[snapshotIndex]);
        }
    }

    /// <summary>
    /// Changes only the input text, not the clip. Unity's Mathf.Sign returns 1 for zero, so a zero
    /// direction steps up. For example, 5 s with a 0.25 step and direction −3 gives 4.75 s, and the
    /// result never drops below 0.001 s.
    /// </summary>
    private void StepDurationInput(float direction)
    {
        float defaultDuration = currentClip != null ? currentClip.durationSeconds : 5f;
        float currentDuration = ReadDuration(defaultDuration);
        float nextDuration = Mathf.Max(
            0.001f,
            currentDuration + Mathf.Sign(direction) * Mathf.Max(0.001f, clipEditStepSeconds));
        SyncDurationInput(nextDuration);
        UpdateReadout("Duration input: " + FormatSeconds(nextDuration) + ".");
    }

    /// <summary>
    /// Half the duration is passed as the fallback when the field cannot be read. The result is
    /// clamped to 0 through the duration, so on a 4 s clip, 3.9 + 0.25 gives 4.
    /// </summary>
    private void StepCurveTimeInput(float direction)
    {
        float maxDurationSeconds = currentClip != null
            ? Mathf.Max(0.001f, currentClip.durationSeconds)
            : ReadDuration();
        float currentSeconds = ReadFloat(curveTimeInput, maxDurationSeconds * 0.5f);
        float nextSeconds = Mathf.Clamp(
            currentSeconds + Mathf.Sign(direction) * Mathf.Max(0.001f, clipEditStepSeconds),
            0f,
            maxDurationSeconds);
        if (curveTimeInput != null)
        {
            curveTimeInput.SetTextWithoutNotify(
                nextSeconds.ToString("0.###", CultureInfo.InvariantCulture));
        }

        UpdateReadout("Time input: " + FormatSeconds(nextSeconds) + ".");
    }

    /// <summary>
    /// Crops each track to the source range. A key at time 0 holds the curve's value at the range
    /// start, keys strictly inside the range are shifted by the range start, and an end key holds
    /// the value at the range end. Only track curves are rewritten here; clip.durationSeconds
    /// supplies the source length and is left as it is.
    /// </summary>
    private static void RemapClipKeysToRange(
        ShapeAutomationClip clip,
        float sourceStartSeconds,
        float sourceEndSeconds,
        float newDurationSeconds)
    {
        if (clip == null || clip.tracks == null)
        {
            return;
        }

        float sourceDurationSeconds = Mathf.Max(0.001f, clip.durationSeconds);
        float sourceRangeStartSeconds = Mathf.Clamp(sourceStartSeconds, 0f, sourceDurationSeconds);
        float sourceRangeEndSeconds = Mathf.Clamp(sourceEndSeconds, sourceRangeStartSeconds + 0.0001f, sourceDurationSeconds);
        float newDuration = Mathf.Max(0.001f, newDurationSeconds);
        // Scaling tangents by newDuration/sourceDuration keeps each slope per second unchanged.
        // For example, a 10 s source cropped to 4 s multiplies tangents by 0.4.
        float timeScale = newDuration / sourceDurationSeconds;

        for (int trackIndex = 0; trackIndex < clip.tracks.Count; trackIndex++)
        {
            ShapeAutomationTrack track = clip.tracks[trackIndex];
            if (track == null)
            {
                continue;
            }

            List<Keyframe> updatedKeys = new List<Keyframe>();
            // Evaluate is given the normalized position within the source duration. The boundary
            // keys use default tangents.
            float currentValueAtRangeStart = track.Evaluate(sourceRangeStartSeconds / sourceDurationSeconds);
            updatedKeys.Add(new Keyframe(0f, currentValueAtRangeStart));
            foreach (Keyframe sourceKeyframe in track.curve != null ? track.curve.keys : Array.Empty<Keyframe>())
            {
                float sourceKeyframeSeconds = sourceKeyframe.time * sourceDurationSeconds;
                // The 0.0001 s margin skips keys that sit on the range edges, because the boundary
                // keys added here already cover those times.
                if (sourceKeyframeSeconds <= sourceRangeStartSeconds + 0.0001f ||
                    sourceKeyframeSeconds >= sourceRangeEndSeconds - 0.0001f)
                {
                    continue;
                }

                // Offsets stay in seconds and are divided by the new duration, then clamped. For
                // example, source 10 s, range 2–6 s, new 4 s: a key at 4 s maps to 0.5. Offsets
                // longer than the new duration clamp to 1.
                float remappedTime = Mathf.Clamp01((sourceKeyframeSeconds - sourceRangeStartSeconds) / newDuration);
                Keyframe remappedKeyframe = new Keyframe(
                    remappedTime,
                    sourceKeyframe.value,
                    sourceKeyframe.inTangent * timeScale,
                    sourceKeyframe.outTangent * timeScale,
                    sourceKeyframe.inWeight,
                    sourceKeyframe.outWeight)
                {
                    weightedMode = sourceKeyframe.weightedMode
                };
                updatedKeys.Add(remappedKeyframe);
            }

            float sourceRangeDurationSeconds = Mathf.Max(0.001f, sourceRangeEndSeconds - sourceRangeStartSeconds);
            // The end key sits at the range length divided by the new duration. In the 2–6 s
            // example with a 4 s result it lands at 1, and it is skipped only when that time
            // rounds to about zero.
            float valueAtRangeEndTime = Mathf.Clamp01(sourceRangeDurationSeconds / newDuration);
            if (valueAtRangeEndTime > 0.0001f)
            {
                float currentValueAtRangeEnd = track.Evaluate(sourceRangeEndSeconds / sourceDurationSeconds);
                updatedKeys.Add(new Keyframe(valueAtRangeEndTime, currentValueAtRangeEnd));
            }

            // Sorting puts the boundary and interior keys in time order before the new curve is
            // built.
            updatedKeys.Sort((left, right) => left.time.CompareTo(right.time));
            ReplaceCurveKeys(track, updatedKeys);
        }
    }
}
