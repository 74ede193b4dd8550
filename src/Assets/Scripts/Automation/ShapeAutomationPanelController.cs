/*
 * Edits automation on the current clip and drives voice commands and AI-generated command plans
 * that change it. Most edits follow one order: resolve the focused track or the clip, validate the
 * input, call RecordAutomationUndoState before the first change, write keys through
 * ReplaceCurveKeys, then reset the selection and refresh the readout. Public "FromInput" methods
 * read UI fields and forward to Try methods that return a bool plus a reason string, which the
 * wrapper shows in the readout. Shared state includes currentClip, selectedTrackIndex,
 * selectedTrackIndices, selectedCurveKeyIndex, pendingAiPlan and aiRequestInFlight. AI generation
 * builds a plan either locally when there is no key or through a coroutine POST, stores it as
 * pending, and applies it only on request, restoring the clips if a command fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// Request payload turned into JSON by JsonUtility, which writes public fields under their own
    /// names, so model, messages and temperature become the chat-completions keys; renaming a field
    /// changes the JSON that is sent.
    /// </summary>
    [Serializable]
    private sealed class AiRequestBody
    {
        public string model;
        public AiMessage[] messages;
        public double temperature;
    }

    /// <summary>
    /// One chat message with a role such as system or user and its text; JsonUtility serializes the
    /// two fields, and the constructor only fills them.
    /// </summary>
    [Serializable]
    private sealed class AiMessage
    {
        public string role;
        public string content;

        public AiMessage(string role, string content)
        {
            this.role = role;
            this.content = content;
        }
    }

    /// <summary>
    /// Minimal shape of a chat-completions reply: JsonUtility fills only declared fields, so
    /// everything except choices[].message.content in the response body is ignored.
    /// </summary>
    [Serializable]
    private sealed class OpenAiChatResponse
    {
        public OpenAiChoice[] choices;
    }

    [Serializable]
    private sealed class OpenAiChoice
    {
        public OpenAiMessage message;
    }

    [Serializable]
    private sealed class OpenAiMessage
    {
        public string content;
    }

    /// <summary>
    /// Deletes either the whole multi-selection or the focused track. The batch path is tried
    /// first, and when it handles the delete its reason is shown and the single-track path is
    /// skipped. After a single delete the focus stays at the same index, clamped to the new last
    /// track, so deleting index 3 of 4 tracks focuses index 2; an emptied clip gets -1.
    /// </summary>
    public void DeleteSelectedTrack()
    {
        if (TryDeleteSelectedTrackBatch(out string batchReason))
        {
            UpdateReadout(batchReason);
            return;
        }

        if (!TryGetSelectedTrack(out ShapeAutomationTrack selectedTrack))
        {
            UpdateReadout("No focused track.");
            return;
        }

        // Captured before removal because the track leaves the list while the readout still needs
        // its id.
        string parameterId = selectedTrack.parameterId;
        // The undo snapshot is taken before the list changes so undo brings the deleted track
        // back.
        RecordAutomationUndoState();
        currentClip.tracks.RemoveAt(selectedTrackIndex);
        selectedTrackIndex = currentClip.tracks.Count == 0 ? -1 : Mathf.Clamp(selectedTrackIndex, 0, currentClip.tracks.Count - 1);
        ResetCurveSelection();
        EnsureSelectedTrackLaneVisible();
        UpdateTrackList();
        UpdateReadout("Track deleted: " + parameterId + ".");
    }

    /// <summary>
    /// Handles deletion only when multi-selection is on and more than one track is selected;
    /// otherwise it returns false with an empty reason and the caller falls back to single-track
    /// deletion.
    /// </summary>
    private bool TryDeleteSelectedTrackBatch(out string reason)
    {
        reason = string.Empty;
        List<int> selectedIndices = GetSelectedTrackBatchIndices();
        if (!multiTrackSelectionEnabled || selectedIndices.Count <= 1)
        {
            return false;
        }

        RecordAutomationUndoState();
        // Walks the index list backward so that, with indices in ascending order, each RemoveAt
        // leaves the positions still to be removed unchanged; forward removal of indices 1 and 3
        // would delete the old 1 and the old 4.
        for (int i = selectedIndices.Count - 1; i >= 0; i--)
        {
            currentClip.tracks.RemoveAt(selectedIndices[i]);
        }

        selectedTrackIndices.Clear();
        // Focus moves to the first entry of the removed list, clamped into the shrunken track
        // list, and the rebuilt multi-selection holds only that track.
        selectedTrackIndex = currentClip.tracks.Count == 0 ? -1 : Mathf.Clamp(selectedIndices[0], 0, currentClip.tracks.Count - 1);
        if (currentClip.tracks.Count > 0)
        {
            selectedTrackIndices.Add(selectedTrackIndex);
        }

        ResetCurveSelection();
        EnsureSelectedTrackLaneVisible();
        UpdateTrackList();
        reason = selectedIndices.Count + " selected tracks deleted.";
        return true;
    }

    public void ApplySelectedTrackRangeFromInputs()
    {
        float minValue = ReadFloat(minValueInput, 0f);
        float maxValue = ReadFloat(maxValueInput, 1f);
        if (TrySetSelectedTrackRange(minValue, maxValue, remapExistingKeys: true, out string reason))
        {
            UpdateReadout(reason);
        }
        else
        {
            UpdateReadout(reason);
        }
    }

    /// <summary>
    /// Sets the value range of the focused track. Inputs are ordered, so 5..1 becomes 1..5; an
    /// equal pair is refused, and a range approximately equal to the current one returns false with
    /// no undo entry. When remapping, each key keeps its relative position: old 0..1 to new 0..10
    /// turns a key at 0.25 into 2.5, and its tangents are multiplied by 10 so slopes keep their
    /// shape.
    /// </summary>
    public bool TrySetSelectedTrackRange(float minValue, float maxValue, bool remapExistingKeys, out string reason)
    {
        List<int> selectedIndices = GetSelectedTrackBatchIndices();
        // More than one selected track with multi-selection on goes to the batch version, which
        // has no unchanged-range check.
        if (multiTrackSelectionEnabled && selectedIndices.Count > 1)
        {
            return TrySetSelectedTrackRangeBatch(minValue, maxValue, remapExistingKeys, selectedIndices, out reason);
        }

        if (!TryGetSelectedTrack(out ShapeAutomationTrack selectedTrack))
        {
            reason = "No focused track.";
            return false;
        }

        float normalizedMin = Mathf.Min(minValue, maxValue);
        float normalizedMax = Mathf.Max(minValue, maxValue);
        if (Mathf.Approximately(normalizedMin, normalizedMax))
        {
            reason = "Track range needs two different values.";
            return false;
        }

        // Stored bounds may be reversed, so they are ordered before comparing and remapping.
        float oldMin = Mathf.Min(selectedTrack.minValue, selectedTrack.maxValue);
        float oldMax = Mathf.Max(selectedTrack.minValue, selectedTrack.maxValue);
        if (Mathf.Approximately(oldMin, normalizedMin) && Mathf.Approximately(oldMax, normalizedMax))
        {
            reason = string.Format("Track range already {0:0.###}..{1:0.###}.", normalizedMin, normalizedMax);
            return false;
        }

        RecordAutomationUndoState();
        if (remapExistingKeys && selectedTrack.curve != null && selectedTrack.curve.length > 0)
        {
            Keyframe[] keys = selectedTrack.curve.keys;
            List<Keyframe> remappedKeys = new List<Keyframe>(keys.Length);
            // Ratio of the new span to the old span; the 0.0001 floor keeps the divisor above
            // zero, and a zero-width old range leaves tangents unscaled.
            float valueScale = Mathf.Approximately(oldMin, oldMax)
                ? 1f
                : Mathf.Abs(normalizedMax - normalizedMin) / Mathf.Max(0.0001f, Mathf.Abs(oldMax - oldMin));
            for (int i = 0; i < keys.Length; i++)
            {
                Keyframe key = keys[i];
                // With a zero-width old range every key lands in the middle of the new range;
                // otherwise InverseLerp gives its 0..1 position, and Clamp01 pins keys outside the
                // old range to the nearest new bound.
                float normalized = Mathf.Approximately(oldMin, oldMax)
                    ? 0.5f
                    : Mathf.InverseLerp(oldMin, oldMax, key.value);
                key.value = Mathf.Lerp(normalizedMin, normalizedMax, Mathf.Clamp01(normalized));
                key.inTangent *= valueScale;
                key.outTangent *= valueScale;
                remappedKeys.Add(key);
            }

            selectedTrack.minValue = normalizedMin;
            selectedTrack.maxValue = normalizedMax;
            ReplaceCurveKeys(selectedTrack, remappedKeys);
        }
        else
        {
            selectedTrack.minValue = normalizedMin;
            selectedTrack.maxValue = normalizedMax;
        }

        // SetTextWithoutNotify writes the ordered, invariant-culture values back into the fields
        // without firing their change callbacks, so showing the result does not start another
        // edit.
        if (minValueInput != null)
        {
            minValueInput.SetTextWithoutNotify(normalizedMin.ToString("0.###", CultureInfo.InvariantCulture));
        }
        if (maxValueInput != null)
        {
            maxValueInput.SetTextWithoutNotify(normalizedMax.ToString("0.###", CultureInfo.InvariantCulture));
        }

        UpdateSelectedTrackInspector(selectedTrack);
        MarkTrackLaneViewsDirty();
        reason = string.Format("Track range set to {0:0.###}..{1:0.###}.", normalizedMin, normalizedMax);
        return true;
    }

    /// <summary>
    /// Applies one range to every listed track under a single undo entry. Each track with keys is
    /// remapped from its own ordered old range through RemapTrackValueRange, then gets the new
    /// bounds. Once the requested range is valid it always records undo and returns true, even when
    /// some tracks already had that range.
    /// </summary>
    private bool TrySetSelectedTrackRangeBatch(float minValue, float maxValue, bool remapExistingKeys, List<int> indices, out string reason)
    {
        if (indices == null || indices.Count == 0)
        {
            reason = "No selected tracks.";
            return false;
        }

        float normalizedMin = Mathf.Min(minValue, maxValue);
        float normalizedMax = Mathf.Max(minValue, maxValue);
        if (Mathf.Approximately(normalizedMin, normalizedMax))
        {
            reason = "Track range needs two different values.";
            return false;
        }

        RecordAutomationUndoState();
        for (int i = 0; i < indices.Count; i++)
        {
            ShapeAutomationTrack track = currentClip.tracks[indices[i]];
            float oldMin = Mathf.Min(track.minValue, track.maxValue);
            float oldMax = Mathf.Max(track.minValue, track.maxValue);
            if (remapExistingKeys && track.curve != null && track.curve.length > 0)
            {
                RemapTrackValueRange(track, oldMin, oldMax, normalizedMin, normalizedMax);
            }

            track.minValue = normalizedMin;
            track.maxValue = normalizedMax;
        }

        if (minValueInput != null)
        {
            minValueInput.SetTextWithoutNotify(normalizedMin.ToString("0.###", CultureInfo.InvariantCulture));
        }
        if (maxValueInput != null)
        {
            maxValueInput.SetTextWithoutNotify(normalizedMax.ToString("0.###", CultureInfo.InvariantCulture));
        }

        // The inspector shows the focused track, while the list is rebuilt so every edited row
        // shows its new range.
        UpdateSelectedTrackInspector(currentClip.tracks[selectedTrackIndex]);
        MarkTrackLaneViewsDirty();
        UpdateTrackList();
        reason = string.Format("{0} track ranges set to {1:0.###}..{2:0.###}.", indices.Count, normalizedMin, normalizedMax);
        return true;
    }

    public void AddCurveKeyFromInputs()
    {
        float timeSeconds = ReadKeyTimeSeconds();
        // The max-value field's reading, or 1 beneath it, is passed as the default for the value
        // field.
        float value = ReadFloat(curveValueInput, ReadFloat(maxValueInput, 1f));
        if (TryAddCurveKeyAtSeconds(timeSeconds, value, out string reason))
        {
            UpdateReadout(reason);
        }
        else
        {
            UpdateReadout(reason);
        }
    }

    /// <summary>
    /// Converts a time in seconds to the curve's 0..1 time before adding the key: on a 4-second
    /// clip, 1 second becomes 0.25, and 6 seconds is clamped to 4 and becomes 1. On success the
    /// time field is resynced and the reason gains the clamped time, giving for example "Curve key
    /// added at" followed by the formatted seconds.
    /// </summary>
    public bool TryAddCurveKeyAtSeconds(float timeSeconds, float value, out string reason)
    {
        if (!TryGetSelectedTrack(out _))
        {
            reason = "No focused track.";
            return false;
        }

        float currentDurationSeconds = ResolveCurrentDurationSeconds();
        float clippedSeconds = Mathf.Clamp(timeSeconds, 0f, currentDurationSeconds);
        float normalizedTime = Mathf.Clamp01(clippedSeconds / currentDurationSeconds);
        bool success = TryAddCurveKey(normalizedTime, value, out reason);
        if (success)
        {
            SyncCurveTimeInputToSeconds(normalizedTime);
            reason = reason.TrimEnd('.') + " at " + FormatSeconds(clippedSeconds) + ".";
        }

        return success;
    }

    /// <summary>
    /// Adds or overwrites a key on the focused track. Time is clamped to 0..1 and the value to the
    /// track's ordered range, and the first existing key within 0.001 of that time is replaced
    /// instead of duplicated, so two clicks at almost the same spot edit one key. The list is then
    /// sorted by time and the selection moves to the key nearest the new time.
    /// </summary>
    public bool TryAddCurveKey(float normalizedTime, float value, out string reason)
    {
        if (!TryGetSelectedTrack(out ShapeAutomationTrack selectedTrack))
        {
            reason = "No focused track.";
            return false;
        }

        float clippedTime = Mathf.Clamp01(normalizedTime);
        float clippedValue = Mathf.Clamp(value, Mathf.Min(selectedTrack.minValue, selectedTrack.maxValue), Mathf.Max(selectedTrack.minValue, selectedTrack.maxValue));
        // Works on a copy of the keys; a track without a curve starts from an empty list.
        List<Keyframe> keys = new List<Keyframe>(selectedTrack.curve != null ? selectedTrack.curve.keys : Array.Empty<Keyframe>());
        bool replaced = false;
        for (int i = 0; i < keys.Count; i++)
        {
            if (Mathf.Abs(keys[i].time - clippedTime) <= 0.001f)
            {
                // A replaced key is a fresh Keyframe, so its earlier tangents are dropped.
                keys[i] = new Keyframe(clippedTime, clippedValue);
                replaced = true;
                break;
            }
        }

        if (!replaced)
        {
            keys.Add(new Keyframe(clippedTime, clippedValue));
        }

        keys.Sort((left, right) => left.time.CompareTo(right.time));
        // When curveEditUndoSnapshotActive is set no new undo entry is recorded here, leaving one
        // earlier snapshot to cover a run of key edits.
        if (!curveEditUndoSnapshotActive)
        {
            RecordAutomationUndoState();
        }

        ReplaceCurveKeys(selectedTrack, keys);
        selectedCurveKeyIndex = FindClosestKeyIndex(selectedTrack, clippedTime);
        ClearCurveSegmentSelection();
        reason = replaced ? "Curve key updated." : "Curve key added.";
        return true;
    }

    public void EraseCurveKeyAtInputTime()
    {
        float timeSeconds = ReadKeyTimeSeconds();
        if (TryEraseCurveKeyAtSeconds(timeSeconds, out string reason))
        {
            UpdateReadout(reason);
        }
        else
        {
            UpdateReadout(reason);
        }
    }

    /// <summary>
    /// Same seconds-to-normalized conversion as adding a key; the reason gains "near" and the
    /// clamped time because the erased key is only the closest one.
    /// </summary>
    public bool TryEraseCurveKeyAtSeconds(float timeSeconds, out string reason)
    {
        if (!TryGetSelectedTrack(out _))
        {
            reason = "No focused track.";
            return false;
        }

        float currentDurationSeconds = ResolveCurrentDurationSeconds();
        float clippedSeconds = Mathf.Clamp(timeSeconds, 0f, currentDurationSeconds);
        float normalizedTime = Mathf.Clamp01(clippedSeconds / currentDurationSeconds);
        bool success = TryEraseCurveKey(normalizedTime, out reason);
        if (success)
        {
            SyncCurveTimeInputToSeconds(normalizedTime);
            reason = reason.TrimEnd('.') + " near " + FormatSeconds(clippedSeconds) + ".";
        }

        return success;
    }

    /// <summary>
    /// Removes the key nearest the given 0..1 time; there is no distance limit, so any time picks
    /// some key. A single-key curve is refused so the track keeps at least one key. Ties keep the
    /// earlier key because only a strictly smaller distance wins. The selection moves to the key
    /// now at the removed index or to the new last key, so removing index 2 of 3 keys selects index
    /// 1.
    /// </summary>
    public bool TryEraseCurveKey(float normalizedTime, out string reason)
    {
        if (!TryGetSelectedTrack(out ShapeAutomationTrack selectedTrack) || selectedTrack.curve == null || selectedTrack.curve.length == 0)
        {
            reason = "No focused curve key.";
            return false;
        }

        if (selectedTrack.curve.length <= 1)
        {
            reason = "Curve needs at least one key.";
            return false;
        }

        float clippedTime = Mathf.Clamp01(normalizedTime);
        List<Keyframe> keys = new List<Keyframe>(selectedTrack.curve.keys);
        int closestIndex = 0;
        float closestDistance = Mathf.Abs(keys[0].time - clippedTime);
        for (int i = 1; i < keys.Count; i++)
        {
            float distance = Mathf.Abs(keys[i].time - clippedTime);
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closestIndex = i;
            }
        }

        // Removal happens on a copy, so recording undo afterwards still captures the curve as it
        // was before the erase.
        keys.RemoveAt(closestIndex);
        RecordAutomationUndoState();
        ReplaceCurveKeys(selectedTrack, keys);
        selectedCurveKeyIndex = keys.Count == 0 ? -1 : Mathf.Clamp(closestIndex, 0, keys.Count - 1);
        ClearCurveSegmentSelection();
        reason = "Curve key erased.";
        return true;
    }

    /// <summary>
    /// Smooths every key's tangents with weight 0.5 on a new curve built from the source keys, then
    /// assigns that curve to the track; only tangents change, key times and values stay.
    /// </summary>
    public void SmoothSelectedCurve()
    {
        if (!TryGetSelectedTrack(out ShapeAutomationTrack selectedTrack) || selectedTrack.curve == null || selectedTrack.curve.length == 0)
        {
            UpdateReadout("No focused curve.");
            return;
        }

        AnimationCurve sourceCurve = selectedTrack.curve;
        AnimationCurve smoothedCurve = new AnimationCurve(sourceCurve.keys);
        for (int i = 0; i < smoothedCurve.length; i++)
        {
            smoothedCurve.SmoothTangents(i, 0.5f);
        }

        RecordAutomationUndoState();
        selectedTrack.curve = smoothedCurve;
        ResetCurveSelection();
        UpdateReadout("Curve smoothed.");
    }

    /// <summary>
    /// No random source is used: the track always gets six keys at fixed times that start and end
    /// at the middle of the range and swing to the max, the min, 72% and 25% of the range. With a
    /// 0..10 range the values are 5, 10, 0, 7.2, 2.5 and 5.
    /// </summary>
    public void RandomizeSelectedCurve()
    {
        if (!TryGetSelectedTrack(out ShapeAutomationTrack selectedTrack))
        {
            UpdateReadout("No focused track.");
            return;
        }

        float minFromTrack = Mathf.Min(selectedTrack.minValue, selectedTrack.maxValue);
        float maxFromTrack = Mathf.Max(selectedTrack.minValue, selectedTrack.maxValue);
        float midValue = Mathf.Lerp(minFromTrack, maxFromTrack, 0.5f);
        RecordAutomationUndoState();
        selectedTrack.curve = new AnimationCurve(
            new Keyframe(0f, midValue),
            new Keyframe(0.18f, maxFromTrack),
            new Keyframe(0.34f, minFromTrack),
            new Keyframe(0.53f, Mathf.Lerp(minFromTrack, maxFromTrack, 0.72f)),
            new Keyframe(0.76f, Mathf.Lerp(minFromTrack, maxFromTrack, 0.25f)),
            new Keyframe(1f, midValue));
        ResetCurveSelection();
        UpdateReadout("Curve randomized.");
    }

    /// <summary>
    /// Snaps each key value to the nearest quarter of the track range and keeps its time. With
    /// range 0..8 a key at 2.4 is 0.3 of the range, 0.3 times 4 rounds to 1, and the key becomes 2.
    /// Mathf.Round sends halves to the even number, so a key at exactly 0.125 of the range goes to
    /// 0. The new Keyframes drop the old tangents.
    /// </summary>
    public void QuantizeSelectedCurve()
    {
        if (!TryGetSelectedTrack(out ShapeAutomationTrack selectedTrack) || selectedTrack.curve == null || selectedTrack.curve.length == 0)
        {
            UpdateReadout("No focused curve.");
            return;
        }

        float minCurveValue = Mathf.Min(selectedTrack.minValue, selectedTrack.maxValue);
        float maxCurveValue = Mathf.Max(selectedTrack.minValue, selectedTrack.maxValue);
        List<Keyframe> keys = new List<Keyframe>(selectedTrack.curve.keys);
        for (int i = 0; i < keys.Count; i++)
        {
            // InverseLerp clamps, so keys outside the track range snap to its nearest bound.
            float normalized = Mathf.InverseLerp(minCurveValue, maxCurveValue, keys[i].value);
            float snapped = Mathf.Round(normalized * 4f) / 4f;
            keys[i] = new Keyframe(keys[i].time, Mathf.Lerp(minCurveValue, maxCurveValue, snapped));
        }

        RecordAutomationUndoState();
        ReplaceCurveKeys(selectedTrack, keys);
        ResetCurveSelection();
        UpdateReadout("Curve quantized.");
    }

    /// <summary>
    /// Stretches the curve so its lowest key sits at the track minimum and its highest at the track
    /// maximum, keeping times: keys 2, 4 and 6 with track range 0..1 become 0, 0.5 and 1. A flat
    /// curve has no span to stretch, so it is replaced by a straight ramp from the minimum at time
    /// 0 to the maximum at time 1.
    /// </summary>
    public void NormalizeSelectedCurve()
    {
        if (!TryGetSelectedTrack(out ShapeAutomationTrack selectedTrack) || selectedTrack.curve == null || selectedTrack.curve.length == 0)
        {
            UpdateReadout("No focused curve.");
            return;
        }

        Keyframe[] sourceKeys = selectedTrack.curve.keys;
        // Starting at the infinities lets the first key set both extremes.
        float sourceMin = float.PositiveInfinity;
        float sourceMax = float.NegativeInfinity;
        for (int i = 0; i < sourceKeys.Length; i++)
        {
            sourceMin = Mathf.Min(sourceMin, sourceKeys[i].value);
            sourceMax = Mathf.Max(sourceMax, sourceKeys[i].value);
        }

        float trackMin = Mathf.Min(selectedTrack.minValue, selectedTrack.maxValue);
        float trackMax = Mathf.Max(selectedTrack.minValue, selectedTrack.maxValue);
        if (Mathf.Approximately(sourceMin, sourceMax))
        {
            RecordAutomationUndoState();
            selectedTrack.curve = AnimationCurve.Linear(0f, trackMin, 1f, trackMax);
            ResetCurveSelection();
            UpdateReadout("Curve normalized.");
            return;
        }

        List<Keyframe> normalizedKeys = new List<Keyframe>(sourceKeys.Length);
        for (int i = 0; i < sourceKeys.Length; i++)
        {
            float normalized = Mathf.InverseLerp(sourceMin, sourceMax, sourceKeys[i].value);
            normalizedKeys.Add(new Keyframe(sourceKeys[i].time, Mathf.Lerp(trackMin, trackMax, normalized)));
        }

        RecordAutomationUndoState();
        ReplaceCurveKeys(selectedTrack, normalizedKeys);
        ResetCurveSelection();
        UpdateReadout("Curve normalized.");
    }

    /// <summary>
    /// Changes only durationSeconds; key times in this code are 0..1 fractions of the clip, so they
    /// scale with it, and a key at 0.5 moves from 2s to 3s when 4s becomes 6s.
    /// </summary>
    public void StretchClipToDurationFromInput()
    {
        if (!TryRequireCurrentClip(out string reason))
        {
            UpdateReadout(reason);
            return;
        }

        float targetDuration = ReadDuration(currentClip.durationSeconds);
        RecordAutomationUndoState();
        currentClip.durationSeconds = targetDuration;
        SyncDurationInput(targetDuration);
        ResetCurveSelection();
        UpdateReadout("Clip stretched to " + FormatSeconds(targetDuration) + ".");
    }

    /// <summary>
    /// Treats a mostly sideways scroll as a time stretch. The x movement must be finite, at least
    /// TouchpadScrollDeadZone, and larger than 0.85 of the vertical movement, so x=5, y=5 qualifies
    /// while x=4, y=5 passes through. The factor is exp(x times sensitivity) clamped to 0.25..4:
    /// x=10 with sensitivity 0.05 gives about 1.65, turning 2s into about 3.3s, and the result is
    /// clamped between the configured minimum and maximum durations.
    /// </summary>
    public bool TryScaleClipDurationFromHorizontalScroll(Vector2 scrollDelta, out string reason)
    {
        reason = string.Empty;
        float horizontalMagnitude = scrollDelta.x;
        float verticalMagnitude = scrollDelta.y;
        if (float.IsNaN(horizontalMagnitude) || float.IsInfinity(horizontalMagnitude) ||
            Mathf.Abs(horizontalMagnitude) < TouchpadScrollDeadZone ||
            Mathf.Abs(horizontalMagnitude) <= Mathf.Abs(verticalMagnitude) * 0.85f)
        {
            reason = "Vertical scroll passes through; sideways scroll stretches or squishes automation time.";
            return false;
        }

        if (!TryRequireCurrentClip(out reason))
        {
            return false;
        }

        float oldDuration = Mathf.Max(0.001f, currentClip.durationSeconds);
        // Sensitivity is clamped to 0.005..0.5 whatever the configured value, and the maximum
        // duration is raised to the minimum if set lower.
        float sensitivity = Mathf.Clamp(horizontalScrollTimeScaleSensitivity, 0.005f, 0.5f);
        float scale = Mathf.Clamp(Mathf.Exp(horizontalMagnitude * sensitivity), 0.25f, 4f);
        float minimumDuration = Mathf.Max(0.001f, minHorizontalScrollClipDurationSeconds);
        float maximumDuration = Mathf.Max(minimumDuration, maxHorizontalScrollClipDurationSeconds);
        float targetDuration = Mathf.Clamp(oldDuration * scale, minimumDuration, maximumDuration);
        // A change of 0.0001s or less, for example when already at a bound, returns false without
        // recording undo.
        if (Mathf.Abs(targetDuration - oldDuration) <= 0.0001f)
        {
            reason = "Clip duration already at " + FormatSeconds(oldDuration) + ".";
            return false;
        }

        RecordAutomationUndoState();
        currentClip.durationSeconds = targetDuration;
        SyncDurationInput(targetDuration);
        reason = horizontalMagnitude > 0f
            ? "Two-finger stretch: " + FormatSeconds(oldDuration) + " -> " + FormatSeconds(targetDuration) + "."
            : "Two-finger squish: " + FormatSeconds(oldDuration) + " -> " + FormatSeconds(targetDuration) + ".";
        UpdateReadout(reason);
        return true;
    }

    /// <summary>
    /// True when the vertical movement is finite, at least the dead zone, and not smaller than the
    /// horizontal one; a non-finite x counts as 0. Equal x and y count as vertical here, and the
    /// horizontal stretch test also accepts a 5,5 diagonal, so that input satisfies both.
    /// </summary>
    public static bool IsVerticalScrollIntent(Vector2 scrollDelta)
    {
        float verticalMagnitude = scrollDelta.y;
        if (float.IsNaN(verticalMagnitude) || float.IsInfinity(verticalMagnitude) || Mathf.Abs(verticalMagnitude) < TouchpadScrollDeadZone)
        {
            return false;
        }

        float horizontalMagnitude = scrollDelta.x;
        if (float.IsNaN(horizontalMagnitude) || float.IsInfinity(horizontalMagnitude))
        {
            horizontalMagnitude = 0f;
        }

        return Mathf.Abs(verticalMagnitude) >= Mathf.Abs(horizontalMagnitude);
    }

    /// <summary>
    /// Turns a scroll delta into a whole step count of at least 1: 0.3 gives 1 and 2.6 gives 3.
    /// </summary>
    private static int ResolveScrollStep(float delta)
    {
        return Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(delta)));
    }

    public void ExtendClipToDurationFromInput()
    {
        if (!TryRequireCurrentClip(out string reason))
        {
            UpdateReadout(reason);
            return;
        }

        float targetDuration = ReadDuration(currentClip.durationSeconds);
        // When the entered duration is not longer than the clip, the clip grows by
        // clipEditStepSeconds (at least 0.001s) instead, so pressing Extend with an unchanged
        // field still lengthens it.
        if (targetDuration <= currentClip.durationSeconds + 0.0001f)
        {
            targetDuration = currentClip.durationSeconds + Mathf.Max(0.001f, clipEditStepSeconds);
        }

        if (TryExtendClipPreservingSeconds(targetDuration, out reason))
        {
            UpdateReadout(reason);
        }
        else
        {
            UpdateReadout(reason);
        }
    }

    /// <summary>
    /// Keeps the part from the entered time to the end: on a 10s clip an entry of 3s crops 3..10
    /// into a 7s clip.
    /// </summary>
    public void TrimClipStartAtInputTime()
    {
        if (!TryRequireCurrentClip(out string reason))
        {
            UpdateReadout(reason);
            return;
        }

        float trimStartSeconds = ReadKeyTimeSecondsPreserveClip();
        if (TryCropClipToRangeSeconds(trimStartSeconds, currentClip.durationSeconds - trimStartSeconds, out reason))
        {
            UpdateReadout(reason);
        }
        else
        {
            UpdateReadout(reason);
        }
    }

    /// <summary>
    /// Keeps 0 up to the entered time: 6s on a 10s clip leaves a 6s clip.
    /// </summary>
    public void TrimClipEndAtInputTime()
    {
        if (!TryRequireCurrentClip(out string reason))
        {
            UpdateReadout(reason);
            return;
        }

        float trimEndSeconds = ReadKeyTimeSecondsPreserveClip();
        if (TryCropClipToRangeSeconds(0f, trimEndSeconds, out reason))
        {
            UpdateReadout(reason);
        }
        else
        {
            UpdateReadout(reason);
        }
    }

    /// <summary>
    /// Uses the time field as the window start and the duration field as its length, with the
    /// current clip length as the duration default; the crop clamps the window end to the clip.
    /// </summary>
    public void CropClipToInputRange()
    {
        if (!TryRequireCurrentClip(out string reason))
        {
            UpdateReadout(reason);
            return;
        }

        float cropStartSeconds = ReadKeyTimeSecondsPreserveClip();
        float cropDurationSeconds = ReadDuration(currentClip.durationSeconds);
        if (TryCropClipToRangeSeconds(cropStartSeconds, cropDurationSeconds, out reason))
        {
            UpdateReadout(reason);
        }
        else
        {
            UpdateReadout(reason);
        }
    }

    public void StepDurationDown()
    {
        StepDurationInput(-1f);
    }

    public void StepDurationUp()
    {
        StepDurationInput(1f);
    }

    public void StepCurveTimeDown()
    {
        StepCurveTimeInput(-1f);
    }

    public void StepCurveTimeUp()
    {
        StepCurveTimeInput(1f);
    }

    /// <summary>
    /// Lengthens the clip while reporting that key times in seconds stay put. Shorter or equal
    /// targets are refused with a hint to use Trim or Crop. Keys go through RemapClipKeysToRange
    /// with 0..oldDuration as the source span and newDuration as the target length before the
    /// duration itself changes.
    /// </summary>
    public bool TryExtendClipPreservingSeconds(float durationSeconds, out string reason)
    {
        if (!TryRequireCurrentClip(out reason))
        {
            return false;
        }

        float oldDuration = Mathf.Max(0.001f, currentClip.durationSeconds);
        float newDuration = Mathf.Max(0.001f, durationSeconds);
        if (newDuration <= oldDuration + 0.0001f)
        {
            reason = "Extend needs a duration longer than the current clip. Use Trim or Crop to shorten.";
            return false;
        }

        RecordAutomationUndoState();
        RemapClipKeysToRange(currentClip, 0f, oldDuration, newDuration);
        currentClip.durationSeconds = newDuration;
        SyncDurationInput(newDuration);
        ResetCurveSelection();
        reason = "Clip extended to " + FormatSeconds(newDuration) + " without moving existing key times.";
        return true;
    }

    /// <summary>
    /// Cuts the clip to a window in seconds that becomes the whole clip. The start is clamped into
    /// the clip and the end to start plus duration, capped at the clip length: a 10s clip with
    /// start 2 and duration 5 keeps 2..7 as a 5s clip, while start 8 and duration 5 keeps 8..10 as
    /// 2s. Windows of 0.0001s or less are refused before any undo entry.
    /// </summary>
    public bool TryCropClipToRangeSeconds(float startSeconds, float durationSeconds, out string reason)
    {
        if (!TryRequireCurrentClip(out reason))
        {
            return false;
        }

        float oldDuration = Mathf.Max(0.001f, currentClip.durationSeconds);
        float oldStart = Mathf.Clamp(startSeconds, 0f, oldDuration);
        float requestedDuration = Mathf.Max(0.001f, durationSeconds);
        float oldEnd = Mathf.Clamp(oldStart + requestedDuration, 0f, oldDuration);
        if (oldEnd <= oldStart + 0.0001f)
        {
            reason = "Crop range is too short.";
            return false;
        }

        RecordAutomationUndoState();
        float newDuration = Mathf.Max(0.001f, oldEnd - oldStart);
        RemapClipKeysToRange(currentClip, oldStart, oldEnd, newDuration);
        currentClip.durationSeconds = newDuration;
        SyncDurationInput(newDuration);
        // The old window start becomes time 0 of the new clip, so the time field resets to 0.
        SyncCurveTimeInputToSeconds(0f);
        ResetCurveSelection();
        // A window starting at 0 is reported as a trim, any other as a crop.
        if (Mathf.Approximately(oldStart, 0f))
        {
            reason = "Clip trimmed to " + FormatSeconds(newDuration) + ".";
        }
        else
        {
            reason = "Clip cropped from " + FormatSeconds(oldStart) + " to " + FormatSeconds(oldEnd) + ".";
        }

        return true;
    }

    public void PreviewVoiceCommandFromInput()
    {
        if (TryReadVoiceCommandInput(out ShapeAutomationVoiceCommand command, out string reason))
        {
            UpdateReadout("Voice command ready: " + command.action + ".");
        }
        else
        {
            UpdateReadout(reason);
        }
    }

    public void ApplyVoiceCommandFromInput()
    {
        if (!TryReadVoiceCommandInput(out ShapeAutomationVoiceCommand command, out string reason))
        {
            UpdateReadout(reason);
            return;
        }

        if (TryApplyVoiceCommand(command, out reason))
        {
            UpdateReadout(reason);
        }
        else
        {
            UpdateReadout(reason);
        }
    }

    /// <summary>
    /// Applies one validated voice command. The actions play, pause and stop, compared ignoring
    /// case, drive the transport and leave tracks alone. Any other action adds a track whose target
    /// is the command's objectRuntimeId only when target is object_runtime, and otherwise the
    /// current edit target. If adding the track fails, clips are restored from the snapshot; on
    /// success the current clip takes the command's loop mode.
    /// </summary>
    public bool TryApplyVoiceCommand(ShapeAutomationVoiceCommand command, out string reason)
    {
        if (command == null)
        {
            reason = "Voice automation command is required.";
            return false;
        }

        if (!command.TryValidate(out reason))
        {
            return false;
        }

        if (automationPlayer == null)
        {
            reason = "Automation player unavailable.";
            return false;
        }

        // Snapshot of every clip, taken before any change so a failed track add can be rolled
        // back.
        List<ShapeAutomationClip> oldClips = CloneClips(automationPlayer.clips);
        if (string.Equals(command.action, "play", StringComparison.OrdinalIgnoreCase))
        {
            Play();
            reason = "Voice command applied: play.";
            return true;
        }

        if (string.Equals(command.action, "pause", StringComparison.OrdinalIgnoreCase))
        {
            Pause();
            reason = "Voice command applied: pause.";
            return true;
        }

        if (string.Equals(command.action, "stop", StringComparison.OrdinalIgnoreCase))
        {
            Stop();
            reason = "Voice command applied: stop.";
            return true;
        }

        int targetRuntimeId = string.Equals(command.target, "object_runtime", StringComparison.OrdinalIgnoreCase)
            ? command.objectRuntimeId
            : ResolveAutomationEditTargetRuntimeId();
        if (!TryAddTrackForTarget(
            targetRuntimeId,
            command.parameterId,
            command.minValue,
            command.maxValue,
            command.durationSeconds,
            command.curvePreset,
            out reason))
        {
            RestoreClips(oldClips);
            return false;
        }

        if (currentClip != null)
        {
            currentClip.loopMode = command.loopMode;
        }

        reason = "Voice command applied: " + command.parameterId + ".";
        return true;
    }

    /// <summary>
    /// Starts plan generation from the prompt field; only one request runs at a time and settings
    /// are saved first. With no key, even after trying the key resolver, a local matcher builds and
    /// validates a plan without any network call. With a key, endpoint and model must both be set,
    /// and the request runs as a coroutine.
    /// </summary>
    public void GenerateAiCommandPlanFromInput()
    {
        if (aiRequestInFlight)
        {
            UpdateReadout("AI command request already running.");
            return;
        }

        string prompt = aiPromptInput != null ? aiPromptInput.text : string.Empty;
        if (string.IsNullOrWhiteSpace(prompt))
        {
            UpdateReadout("Type an AI edit or automation request first.");
            UpdateAiPromptHelp("Prompt empty. Type or dictate a command before generating a plan.");
            return;
        }

        SaveAiSettings();

        string apiKey = aiApiKeyInput != null ? aiApiKeyInput.text.Trim() : string.Empty;
        // An empty key field is filled from the key resolver when resolved keys are enabled, and
        // the found key is written into the field without firing change events.
        if (aiResolvedApiKeysEnabled && string.IsNullOrWhiteSpace(apiKey) &&
            SelbeDexAiKeyResolver.TryResolveApiKey(out string resolvedApiKey, out string keySource, null, "saved app preference"))
        {
            apiKey = resolvedApiKey;
            if (aiApiKeyInput != null)
            {
                aiApiKeyInput.SetTextWithoutNotify(resolvedApiKey);
            }

            UpdateReadout("Loaded AI key from " + keySource + ".");
        }

        string endpoint = ResolveAiEndpoint();
        string model = ResolveAiModel();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            if (TryBuildLocalAiPlan(prompt, out AiShapeCommandPlan localPlan, out string localReason))
            {
                if (!TryValidateAiPlan(localPlan, out string validationReason))
                {
                    UpdateReadout(validationReason);
                    return;
                }

                pendingAiPlan = localPlan;
                UpdateAiPlanPreview(localPlan, "Local no-key plan ready.");
                UpdateAiPromptHelp("Plan preview ready. Review it, then press Apply Plan to run it.");
                return;
            }

            UpdateReadout(localReason + " Paste an OpenRouter/OpenAI-compatible API key to use the LLM planner.");
            UpdateAiPromptHelp("No local plan matched. Paste an API key in Key Settings or rewrite the prompt more directly.");
            return;
        }

        if (string.IsNullOrWhiteSpace(endpoint) || string.IsNullOrWhiteSpace(model))
        {
            UpdateReadout("AI endpoint and model are required.");
            return;
        }

        StartCoroutine(RequestAiCommandPlan(prompt, endpoint, model, apiKey));
    }

    /// <summary>
    /// Sends the prompt as a chat-completions POST and turns the reply into the pending plan.
    /// aiRequestInFlight is set at the start and cleared on every exit path, including failures, so
    /// a later Generate is accepted. pendingAiPlan is cleared first, so an earlier plan cannot be
    /// applied while the request is running.
    /// </summary>
    private IEnumerator RequestAiCommandPlan(string userPrompt, string endpoint, string model, string apiKey)
    {
        aiRequestInFlight = true;
        pendingAiPlan = null;
        UpdateReadout("Generating AI command plan...");

        string normalizedEndpoint = NormalizeChatCompletionsEndpoint(endpoint);
        AiRequestBody requestBody = new AiRequestBody
        {
            model = model,
            temperature = 0.1,
            messages = new[]
            {
                new AiMessage("system", BuildAiSystemPrompt()),
                new AiMessage("user", BuildAiUserPrompt(userPrompt))
            }
        };

        string requestJson = JsonUtility.ToJson(requestBody);
        // The key is masked with '*' before logging; endpoint, model and prompt are logged as
        // given.
        Debug.Log("AI generation request" +
                  "\nendpoint: " + normalizedEndpoint +
                  "\nmodel: " + model +
                  "\napiKey: " + SelbeDexAiKeyResolver.MaskSecret(apiKey, '*') +
                  "\nprompt: " + (userPrompt ?? string.Empty), this);

        using UnityWebRequest request = new UnityWebRequest(normalizedEndpoint, UnityWebRequest.kHttpVerbPOST);
        byte[] body = System.Text.Encoding.UTF8.GetBytes(requestJson);
        request.uploadHandler = new UploadHandlerRaw(body);
        request.downloadHandler = new DownloadHandlerBuffer();
        // JSON body with a bearer-token Authorization header and a title header naming the app.
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Authorization", "Bearer " + apiKey);
        request.SetRequestHeader("X-Title", "Four-Dimensional Shapes Unity");

        // Yields until the request finishes; the lines below run on a later frame.
        yield return request.SendWebRequest();

        string responseText = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
        Debug.Log("AI generation response" +
                  "\nresult: " + request.result +
                  "\ncode: " + request.responseCode +
                  "\nerror: " + (request.error ?? string.Empty) +
                  "\nbody: " + responseText, this);
        // Any non-success result, including HTTP errors, stops here and logs the response body.
        if (request.result != UnityWebRequest.Result.Success)
        {
            aiRequestInFlight = false;
            UpdateReadout("AI request failed: " + request.error);
            UpdateAiPromptHelp("AI request failed: " + request.error);
            Debug.LogWarning("AI command generation failed: " + request.error + "\n" + responseText);
            yield break;
        }

        // Only the first choice's message content is used; a missing response, choice or message
        // yields an empty string, which is still handed to the parser.
        OpenAiChatResponse response = JsonUtility.FromJson<OpenAiChatResponse>(responseText);
        string content = response != null && response.choices != null && response.choices.Length > 0 && response.choices[0].message != null
            ? response.choices[0].message.content
            : string.Empty;
        if (!TryParseAiCommandPlan(content, out AiShapeCommandPlan plan, out string parseReason))
        {
            aiRequestInFlight = false;
            UpdateReadout("AI plan was not valid: " + parseReason);
            UpdateAiPromptHelp("AI plan was not valid: " + parseReason);
            Debug.LogWarning("AI command plan parse failed: " + parseReason + "\nContent:\n" + content);
            yield break;
        }

        // A parsed plan goes through the same validation as local plans before being stored.
        if (!TryValidateAiPlan(plan, out string planValidationReason))
        {
            aiRequestInFlight = false;
            UpdateReadout("AI plan blocked: " + planValidationReason);
            UpdateAiPromptHelp("AI plan blocked: " + planValidationReason);
            Debug.LogWarning("AI command plan blocked: " + planValidationReason + "\nContent:\n" + content);
            yield break;
        }

        pendingAiPlan = plan;
        aiRequestInFlight = false;
        UpdateAiPlanPreview(plan, "AI plan ready from " + model + ".");
        UpdateAiPromptHelp("Plan preview ready. Review it, then press Apply Plan to run it.");
    }

    /// <summary>
    /// Runs the pending plan; it is not cleared after applying, so pressing Apply again runs the
    /// same commands again.
    /// </summary>
    public void ApplyPendingAiCommandPlan()
    {
        if (pendingAiPlan == null || pendingAiPlan.commands == null || pendingAiPlan.commands.Count == 0)
        {
            UpdateReadout("Generate an AI plan before applying.");
            UpdateAiPromptHelp("No plan is ready. Generate Plan first.");
            return;
        }

        if (TryApplyAiCommandPlan(pendingAiPlan, out string reason))
        {
            UpdateReadout(reason);
            UpdateAiPromptHelp("Plan applied. Type or dictate another command, or use Undo Change if the result is wrong.");
        }
        else
        {
            UpdateReadout(reason);
            UpdateAiPromptHelp("Plan was not applied. Review the preview and status message before trying again.");
        }
    }

    private bool TryApplyAiCommandPlan(AiShapeCommandPlan plan, out string reason)
    {
        return TryApplyAiCommandPlan(plan, null, out reason);
    }

    /// <summary>
    /// Runs the commands in order, first looking up a missing geometry manager or automation player
    /// in the scene. Null entries are skipped and not counted. After each successful command the
    /// optional callback gets the normalized command type and its label; a failing command or a
    /// callback returning false restores the automation clips from the snapshot and reports the
    /// 1-based command number.
    /// </summary>
    private bool TryApplyAiCommandPlan(AiShapeCommandPlan plan, Func<string, string, bool> commandAppliedCallback, out string reason)
    {
        if (plan == null || plan.commands == null || plan.commands.Count == 0)
        {
            reason = "AI plan has no commands.";
            return false;
        }

        if (geometryManager == null)
        {
            geometryManager = FindAnyObjectByType<GeometryManager>();
        }

        if (automationPlayer == null)
        {
            automationPlayer = FindAnyObjectByType<ShapeAutomationPlayer>();
        }

        // Without an automation player the snapshot is an empty list.
        List<ShapeAutomationClip> oldClips = automationPlayer != null ? CloneClips(automationPlayer.clips) : new List<ShapeAutomationClip>();
        int appliedCount = 0;
        for (int i = 0; i < plan.commands.Count; i++)
        {
            AiShapeCommand command = plan.commands[i];
            if (command == null)
            {
                continue;
            }

            if (!TryApplyAiCommand(command, out reason))
            {
                RestoreClips(oldClips);
                reason = "AI plan stopped at command " + (i + 1) + ": " + reason;
                return false;
            }

            if (commandAppliedCallback != null && !commandAppliedCallback(NormalizeToken(command.type), ResolveAiCommandLabel(command)))
            {
                RestoreClips(oldClips);
                reason = "AI plan stopped after command " + (i + 1) + ": editor smoke callback failed for " + command.type + ".";
                return false;
            }

            appliedCount++;
        }

        // Pluralizes the count: "1 command", "2 commands".
        reason = "AI plan applied: " + appliedCount + " command" + (appliedCount == 1 ? string.Empty : "s") + ". Undo is available for object edits and automation changes.";
        return true;
    }
}
