/*
 * Drives the preview side of the automation panel. It works out transport time from either a
 * free-running visual clock or the automation player, then places the playhead on the curve view
 * with optional smoothing. While a capture is active, it tallies apply results for one object and
 * turns them into a status line. It also detects automation parameters that interfere through
 * shared conflict groups and can disable those tracks. It raises confirmation modals when a
 * conflict is pending or the selection moves away from the pinned automation target, and it binds
 * and toggles the panel's action menus.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IEventSystemHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// When the clock is stopped, the stored time is returned as is; when it is running, the
    /// realtime elapsed since the stored start is added. Elapsed time is clamped at zero, so a
    /// start stamp later than now never moves time backwards. Example: stored 2.0 s, started at
    /// realtime 100.0, now 101.5, gives 3.5 s.
    /// </summary>
    private float ResolveVisualTransportRawSeconds()
    {
        if (!previewTransportVisualClockRunning) return (float)previewTransportVisualTimeSeconds;
        double elapsed = Math.Max(0.0, Time.realtimeSinceStartupAsDouble - previewTransportVisualStartRealtime);
        return (float)(previewTransportVisualTimeSeconds + elapsed);
    }

    private float ResolveVisualTransportSeconds()
    {
        // The 0.001 s floor keeps later divisions by duration finite for clips with zero or
        // negative duration; with no clip loaded, the duration comes from ReadDuration instead.
        float dur = currentClip != null ? Mathf.Max(0.001f, currentClip.durationSeconds) : ReadDuration();
        return ResolveVisualTransportSeconds(dur);
    }

    private float ResolveVisualTransportSeconds(float duration)
    {
        // The visual clock's raw time is handed to ResolveSequenceSeconds together with the
        // duration, so visual and live times go through the same conversion.
        return ResolveSequenceSeconds(ResolveVisualTransportRawSeconds(), duration);
    }

    private float ResolveLiveTransportSeconds()
    {
        float dur = currentClip != null ? Mathf.Max(0.001f, currentClip.durationSeconds) : ReadDuration();
        return ResolveLiveTransportSeconds(dur);
    }

    private float ResolveLiveTransportSeconds(float duration)
    {
        // While the automation player reports that it is playing, its own playback time is
        // preferred over the visual clock.
        float raw = automationPlayer != null && automationPlayer.IsPlaying
            ? automationPlayer.GetPlaybackTimeSeconds()
            : ResolveVisualTransportRawSeconds();
        return ResolveSequenceSeconds(raw, duration);
    }

    private void UpdatePreviewTransportUi(bool updateInput = false, bool smoothPlayhead = false, float? overrideSeconds = null)
    {
        float dur = currentClip != null ? Mathf.Max(0.001f, currentClip.durationSeconds) : ReadDuration();
        // Either clock running counts as playing, so the visual clock alone can animate the
        // playhead.
        bool isPlaying = previewTransportVisualClockRunning || (automationPlayer != null && automationPlayer.IsPlaying);
        // An explicit override wins; otherwise live time is used during playback and
        // ResolveCurrentPreviewSequenceSeconds is used when stopped.
        float seconds = overrideSeconds ?? (isPlaying ? ResolveLiveTransportSeconds(dur) : ResolveCurrentPreviewSequenceSeconds(dur));
        // During playback the time field is rewritten only when the caller passes a time, so the
        // text is not replaced on every update.
        if (updateInput && (!isPlaying || overrideSeconds.HasValue))
            SyncPreviewTimeInput(seconds);
        UpdatePreviewPlayhead(seconds, smoothPlayhead);
        if (timelineScrubberView != null) timelineScrubberView.MarkDirty();
    }

    private void UpdatePreviewPlayhead(float seconds, bool smoothPlayhead = false)
    {
        if (previewPlayhead == null) return;

        ShapeAutomationPlayheadDriver playheadDriver;
        // An enabled playhead driver takes over placement entirely; this only refreshes it and
        // marks the curve editor dirty, skipping the anchor math below.
        if (previewPlayhead.TryGetComponent(out playheadDriver) && playheadDriver.enabled)
        {
            playheadDriver.Refresh();
            if (curveEditorView != null) curveEditorView.MarkDirty();
            return;
        }

        float dur = currentClip != null ? Mathf.Max(0.001f, currentClip.durationSeconds) : ReadDuration();
        // The view window is normalized first because curveViewStart and curveViewEnd are read
        // just below.
        NormalizeCurveViewWindow();
        // Example: 3 s of a 12 s clip gives 0.25; with a view of 0.2 to 0.4, InverseLerp gives
        // 0.25 across the view. Times outside the view are clamped so the playhead sits at an
        // edge.
        float normalizedSequenceTime = Mathf.Clamp01(seconds / Mathf.Max(0.001f, dur));
        float targetPosition = Mathf.Clamp01(Mathf.InverseLerp(curveViewStart, curveViewEnd, normalizedSequenceTime));
        float nextPosition;
        // The playhead snaps instead of easing on first placement, when smoothing is off, or when
        // the jump exceeds half the view, such as a seek or loop wrap, so it never sweeps visibly
        // across the view.
        if (!previewPlayheadPositionInitialized || !smoothPlayhead || Mathf.Abs(targetPosition - previewPlayheadVisiblePosition) > 0.5f)
        {
            previewPlayheadVisiblePosition = targetPosition;
            previewPlayheadPositionInitialized = true;
        }
        else
        {
            float deltaTime = Mathf.Max(0f, Time.unscaledDeltaTime);
            // The smoothing factor depends on frame time, so the easing speed does not change with
            // frame rate. At 60 fps (dt ≈ 0.0167) the factor is 1 − e^−0.467 ≈ 0.37, closing about
            // 37% of the remaining gap each frame.
            float smoothing = 1f - Mathf.Exp(-28f * deltaTime);
            previewPlayheadVisiblePosition = Mathf.Lerp(previewPlayheadVisiblePosition, targetPosition, smoothing);
        }
        nextPosition = previewPlayheadVisiblePosition;

        // Equal min and max anchor x values stretch the playhead over the full height at that
        // fraction; offsets of ±4 make it an 8-unit-wide bar centred on the position.
        float halfWidth = 4f;
        previewPlayhead.anchorMin = new Vector2(nextPosition, 0f);
        previewPlayhead.anchorMax = new Vector2(nextPosition, 1f);
        previewPlayhead.pivot = new Vector2(0.5f, 0.5f);
        previewPlayhead.offsetMin = new Vector2(-halfWidth, 0f);
        previewPlayhead.offsetMax = new Vector2(halfWidth, 0f);
        if (curveEditorView != null) curveEditorView.MarkDirty();
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse the same under every locale. Null, blank or unparseable
    /// text returns the fallback, including "1,5", because NumberStyles.Float does not allow
    /// thousands separators.
    /// </summary>
    private static float ReadFloat(TMP_InputField input, float fallback)
    {
        if (input == null || string.IsNullOrWhiteSpace(input.text))
        {
            return fallback;
        }

        float value;
        return float.TryParse(input.text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Each early failure sets its own reason. JsonUtility throws on malformed JSON, and that
    /// message is passed through; on success the reason comes from the command's own TryValidate.
    /// </summary>
    private bool TryReadVoiceCommandInput(out ShapeAutomationVoiceCommand command, out string reason)
    {
        command = null;
        if (voiceCommandInput == null || string.IsNullOrWhiteSpace(voiceCommandInput.text))
        {
            reason = "Voice command JSON is required.";
            return false;
        }

        try
        {
            command = JsonUtility.FromJson<ShapeAutomationVoiceCommand>(voiceCommandInput.text);
        }
        catch (Exception ex)
        {
            reason = "Voice command JSON is invalid: " + ex.Message;
            return false;
        }

        if (command == null)
        {
            reason = "Voice command JSON is invalid.";
            return false;
        }

        return command.TryValidate(out reason);
    }

    private void OnParameterApplied(ShapeAutomationApplyResult result)
    {
        // While capturing, every result is consumed without updating the readout, and only results
        // whose clip belongs to the captured object are counted. Outside a capture, only failures
        // reach the status text.
        if (previewApplyCaptureActive)
        {
            if (result.frameValue.clip != null && result.frameValue.clip.objectRuntimeId == previewApplyCaptureObjectRuntimeId)
            {
                previewApplyCaptureHasResult = true;
                previewLastApplyResult = result;
                if (result.applied)
                    previewAppliedCount++;
                else
                    previewFailedCount++;
            }
            return;
        }

        if (!result.applied)
        {
            UpdateReadout(result.reason);
        }
    }

    /// <summary>
    /// The counters and last result are reset before the flag is raised, so OnParameterApplied
    /// starts counting from zero for this object.
    /// </summary>
    private void BeginPreviewApplyCapture(int objectRuntimeId)
    {
        previewApplyCaptureObjectRuntimeId = objectRuntimeId;
        previewAppliedCount = 0;
        previewFailedCount = 0;
        previewApplyCaptureHasResult = false;
        previewLastApplyResult = default;
        previewApplyCaptureActive = true;
    }

    /// <summary>
    /// Outcomes are checked in priority order: any applied value, then any failure, then
    /// evaluated-but-unapplied values, then no tracks. A count of 1 drops the plural "s". The
    /// "latest" value is the most recent captured result.
    /// </summary>
    private string BuildPreviewApplyReadout(float seconds, int evaluatedCount)
    {
        string timeLabel = "Preview " + FormatSeconds(seconds);
        if (previewAppliedCount > 0 && previewApplyCaptureHasResult)
        {
            ShapeAutomationFrameValue value = previewLastApplyResult.frameValue;
            // A blank display name falls back to the definition id.
            string displayName = value.definition.displayName;
            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = value.definition.id;
            }

            return string.Format(
                "{0} applied {1} selected-object value{2}; latest {3}={4}.",
                timeLabel,
                previewAppliedCount,
                previewAppliedCount == 1 ? string.Empty : "s",
                displayName,
                FormatAutomationPreviewValue(value.value));
        }

        if (previewFailedCount > 0 && previewApplyCaptureHasResult)
        {
            string reason = string.IsNullOrWhiteSpace(previewLastApplyResult.reason)
                ? "automation value was rejected"
                : previewLastApplyResult.reason;
            return string.Format(
                "{0} failed to apply {1} selected-object value{2}: {3}",
                timeLabel,
                previewFailedCount,
                previewFailedCount == 1 ? string.Empty : "s",
                reason);
        }

        if (evaluatedCount > 0)
        {
            return string.Format(
                "{0} evaluated {1} value{2} but none applied to the selected object.",
                timeLabel,
                evaluatedCount,
                evaluatedCount == 1 ? string.Empty : "s");
        }

        return timeLabel + " found no active automation tracks for the selected object.";
    }

    /// <summary>
    /// After setting the status text, every panel section is refreshed; the transport refresh uses
    /// its defaults, so it does not sync the time input or smooth the playhead.
    /// </summary>
    private void UpdateReadout(string message)
    {
        if (statusText != null)
        {
            statusText.text = message;
        }

        UpdateParameterPicker();
        UpdateTrackList();
        if (curveEditorView != null) curveEditorView.MarkDirty();
        MarkTrackLaneViewsDirty();
        UpdateLoopModeButtons();
        UpdateCurveUtilityButtons();
        UpdateClipEditButtons();
        UpdateTimelineDetail();
        UpdatePreviewTransportUi();
        UpdateAutomationUndoButton();
        UpdateAiCommandButtons();
    }

    /// <summary>
    /// Returns true, with a message, only when the clip has another track whose parameter differs
    /// from the new one but shares its conflict group. Tracks with the same id are skipped here
    /// because they are the same parameter. The shared stringBuilder is cleared first and then read
    /// by string.Format.
    /// </summary>
    private bool ShouldConfirmAutomationConflict(int runtimeId, string parameterId, out string message)
    {
        message = string.Empty;
        ShapeAutomationClip clip = FindClip(runtimeId);
        if (clip == null || clip.tracks == null || clip.tracks.Count == 0)
        {
            return false;
        }

        string parameterLabel = FormatParameterLabel(parameterId);
        stringBuilder.Clear();
        for (int i = 0; i < clip.tracks.Count; i++)
        {
            ShapeAutomationTrack track = clip.tracks[i];
            // Example: a new "rotation.wander.enabled" against an existing "rotation.auto.enabled"
            // track; both map to "rotation-mode", so the existing track is listed.
            if (track == null
                || string.IsNullOrWhiteSpace(track.parameterId)
                || string.Equals(track.parameterId, parameterId, StringComparison.Ordinal)
                || !AutomationParametersConflict(track.parameterId, parameterId))
            {
                continue;
            }

            if (stringBuilder.Length > 0)
            {
                stringBuilder.Append(", ");
            }

            stringBuilder.Append(FormatParameterLabel(track.parameterId));
        }

        if (stringBuilder.Length == 0)
        {
            return false;
        }

        message = string.Format(
            "{0} interferes with existing automation: {1}. Continue? The newest action will take priority and conflicting tracks will be disabled. You can re-enable them later.",
            parameterLabel,
            stringBuilder);
        return true;
    }

    /// <summary>
    /// Same-id tracks stay enabled, and tracks that are already disabled are skipped, so the
    /// returned count covers only tracks switched off by this call. Blank ids never conflict, so
    /// those tracks are left alone.
    /// </summary>
    private int DisableConflictingTracksForParameter(ShapeAutomationClip clip, string parameterId)
    {
        if (clip == null || clip.tracks == null)
        {
            return 0;
        }

        int disabledCount = 0;
        for (int i = 0; i < clip.tracks.Count; i++)
        {
            ShapeAutomationTrack track = clip.tracks[i];
            if (track == null
                || string.Equals(track.parameterId, parameterId, StringComparison.Ordinal)
                || !AutomationParametersConflict(track.parameterId, parameterId)
                || !track.enabled)
            {
                continue;
            }

            track.enabled = false;
            disabledCount++;
        }

        return disabledCount;
    }

    /// <summary>
    /// Identical ids conflict; otherwise both ids must map to the same non-empty group, so ids
    /// missing from the table never conflict with anything.
    /// </summary>
    private static bool AutomationParametersConflict(string existingParameterId, string newParameterId)
    {
        if (string.IsNullOrWhiteSpace(existingParameterId)
            || string.IsNullOrWhiteSpace(newParameterId))
        {
            return false;
        }

        if (string.Equals(existingParameterId, newParameterId, StringComparison.Ordinal))
        {
            return true;
        }

        string existingGroup = ResolveAutomationConflictGroup(existingParameterId);
        string newGroup = ResolveAutomationConflictGroup(newParameterId);
        return !string.IsNullOrEmpty(existingGroup)
            && string.Equals(existingGroup, newGroup, StringComparison.Ordinal);
    }

    /// <summary>
    /// "rotation.auto.plane" and the wander plane ids belong to different groups, so they do not
    /// conflict with each other. "rotation.wander.planeMask" needs its own case because it lacks
    /// the "rotation.wander.plane." prefix that the default branch checks.
    /// </summary>
    private static string ResolveAutomationConflictGroup(string parameterId)
    {
        switch (parameterId)
        {
            case "rotation.auto.enabled":
            case "rotation.wander.enabled":
                return "rotation-mode";
            case "rotation.auto.plane":
                return "rotation-plane-source";
            case "rotation.wander.planeMask":
                return "wander-plane-source";
            case "geometry.smoothSurface":
            case "geometry.meshContinuity":
                return "surface-smoothing";
            case "edges.disco.enabled":
            case "edges.effectMode":
                return "edge-effect";
            case "effects.speed":
            case "edges.effectSpeed":
                return "effect-speed";
            case "faces.effectMode":
                return "face-effect";
            default:
                if (parameterId.StartsWith("rotation.wander.plane.", StringComparison.Ordinal))
                {
                    return "wander-plane-source";
                }

                return string.Empty;
        }
    }

    /// <summary>
    /// Ids missing from the catalog are shown raw.
    /// </summary>
    private static string FormatParameterLabel(string parameterId)
    {
        ShapeAutomationParameterDefinition definition;
        return ShapeAutomationParameterCatalog.TryGet(parameterId, out definition)
            ? definition.displayName
            : parameterId;
    }

    private void ShowConflictModal(string message)
    {
        if (conflictModalRoot != null)
        {
            conflictModalRoot.gameObject.SetActive(true);
        }

        if (conflictModalText != null)
        {
            conflictModalText.text = message;
        }

        UpdateConflictDontShowLabel();
    }

    private void HideConflictModal()
    {
        if (conflictModalRoot != null)
        {
            conflictModalRoot.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Guards run in order. The method returns early when the panel is hidden, the clip is
    /// unpinned, or nothing is selected. A selection back on the pinned target, or an invalid
    /// target shape, clears the pending prompt and hides the modal. An open conflict prompt, the
    /// same pending selection, suppression, or a selection the user chose to keep also returns
    /// early. Only after all of these is a new prompt recorded and shown.
    /// </summary>
    private void CheckAutomationTargetSelectionChange()
    {
        if (!IsVisible || geometryManager == null || currentClip == null)
        {
            return;
        }

        int pinnedRuntimeId = currentClip.objectRuntimeId;
        if (pinnedRuntimeId == -1)
        {
            return;
        }

        int selectedRuntimeId = geometryManager.GetSelectedAutomationObjectRuntimeId();
        if (selectedRuntimeId == -1)
        {
            return;
        }

        if (selectedRuntimeId == pinnedRuntimeId)
        {
            ClearPendingTargetChange();
            HideTargetChangeModal();
            return;
        }

        // Only success matters here; the shape type is discarded.
        Shape4D.Shape4DType unusedType;
        if (!geometryManager.TryGetAutomationTargetShape(pinnedRuntimeId, out unusedType)
            || !geometryManager.TryGetAutomationTargetShape(selectedRuntimeId, out unusedType))
        {
            ClearPendingTargetChange();
            HideTargetChangeModal();
            return;
        }

        if (pendingConflict)
        {
            return;
        }

        // Recording the pending id stops the same selection from reopening the modal on later
        // checks.
        if (pendingTargetChangeSelectionRuntimeId == selectedRuntimeId)
        {
            return;
        }

        if (suppressTargetChangeWarnings || selectedRuntimeId == lastKeptTargetChangeSelectionRuntimeId)
        {
            return;
        }

        pendingTargetChangeSelectionRuntimeId = selectedRuntimeId;
        ShowTargetChangeModal(BuildTargetChangeMessage(pinnedRuntimeId, selectedRuntimeId));
    }

    private string BuildTargetChangeMessage(int pinnedRuntimeId, int selectedRuntimeId)
    {
        string currentLabel = FormatAutomationObjectLabel(pinnedRuntimeId);
        string newLabel = FormatAutomationObjectLabel(selectedRuntimeId);
        return "Selection changed to " + newLabel + ". Object Automation is still editing "
            + currentLabel
            + ". Switch the automation target to the new selection, or keep editing the pinned target?";
    }

    /// <summary>
    /// The shape type is included when the manager can resolve it; −1 reads as "the selected
    /// object".
    /// </summary>
    private string FormatAutomationObjectLabel(int runtimeId)
    {
        Shape4D.Shape4DType type;
        if (geometryManager != null && runtimeId != -1 && geometryManager.TryGetAutomationTargetShape(runtimeId, out type))
        {
            return string.Format("object {0} ({1})", runtimeId, type);
        }

        return runtimeId == -1 ? "the selected object" : string.Format("object {0}", runtimeId);
    }

    private void ShowTargetChangeModal(string message)
    {
        if (targetChangeModalRoot != null)
        {
            targetChangeModalRoot.gameObject.SetActive(true);
        }

        if (targetChangeModalText != null)
        {
            targetChangeModalText.text = message;
        }

        UpdateTargetChangeDontShowLabel();
    }

    private void HideTargetChangeModal()
    {
        if (targetChangeModalRoot != null)
        {
            targetChangeModalRoot.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Passing false keeps the remembered kept selection, so the user is not asked again about the
    /// same object.
    /// </summary>
    private void ClearPendingTargetChange(bool clearLastKept = true)
    {
        pendingTargetChangeSelectionRuntimeId = -1;
        if (clearLastKept)
        {
            lastKeptTargetChangeSelectionRuntimeId = -1;
        }
    }

    /// <summary>
    /// The curve preset resets to the currently selected preset rather than to a fixed default.
    /// </summary>
    private void ClearPendingConflict()
    {
        pendingConflict = false;
        pendingConflictRuntimeId = -1;
        pendingConflictParameterId = string.Empty;
        pendingConflictMinValue = 0f;
        pendingConflictMaxValue = 0f;
        pendingConflictDurationSeconds = 0f;
        pendingConflictCurvePreset = selectedCurvePreset;
    }

    private void UpdateConflictDontShowLabel()
    {
        SetButtonLabel(conflictDontShowAgainButton, suppressConflictWarnings ? "[x] Do not show again" : "[ ] Do not show again");
    }

    private void UpdateTargetChangeDontShowLabel()
    {
        SetButtonLabel(targetChangeDontShowAgainButton, suppressTargetChangeWarnings ? "[x] Do not show again" : "[ ] Do not show again");
    }

    /// <summary>
    /// Most clip-edit and file actions close all menus after running; the preset, step and undo
    /// buttons leave the menus as they are.
    /// </summary>
    private void BindClipEditButtons()
    {
        BindButton(exportJsonCsvButton, () => { ExportJsonCsv(); HideAutomationActionMenus(); });
        BindButton(importLatestJsonCsvButton, () => { ImportLatestJsonCsv(); HideAutomationActionMenus(); });
        BindButton(welsatecTrailerPresetButton, ApplyWelsatecTrailerTransitionPreset);
        BindButton(stretchClipDurationButton, () => { StretchClipToDurationFromInput(); HideAutomationActionMenus(); });
        BindButton(extendClipDurationButton, () => { ExtendClipToDurationFromInput(); HideAutomationActionMenus(); });
        BindButton(trimClipStartButton, () => { TrimClipStartAtInputTime(); HideAutomationActionMenus(); });
        BindButton(trimClipEndButton, () => { TrimClipEndAtInputTime(); HideAutomationActionMenus(); });
        BindButton(cropClipRangeButton, () => { CropClipToInputRange(); HideAutomationActionMenus(); });
        BindButton(durationStepDownButton, StepDurationDown);
        BindButton(durationStepUpButton, StepDurationUp);
        BindButton(timeStepDownButton, StepCurveTimeDown);
        BindButton(timeStepUpButton, StepCurveTimeUp);
        BindButton(undoVoiceCommandButton, UndoLastAutomationChange);
    }

    /// <summary>
    /// The current state is read before all menus are hidden, so clicking an open menu closes it
    /// and clicking a closed one swaps to it. SetAsLastSibling draws the menu above its siblings.
    /// </summary>
    private void ToggleAutomationActionMenu(RectTransform menuRoot)
    {
        if (menuRoot == null)
        {
            return;
        }

        bool show = !menuRoot.gameObject.activeSelf;
        HideAutomationActionMenus();
        if (!show)
        {
            return;
        }

        menuRoot.SetAsLastSibling();
        menuRoot.gameObject.SetActive(true);
    }

    private void HideAutomationActionMenus()
    {
        SetAutomationActionMenuVisible(loopModeMenuRoot, false);
        SetAutomationActionMenuVisible(curvePresetMenuRoot, false);
        SetAutomationActionMenuVisible(lineToolsMenuRoot, false);
        SetAutomationActionMenuVisible(timelineViewMenuRoot, false);
        SetAutomationActionMenuVisible(curveToolsMenuRoot, false);
        SetAutomationActionMenuVisible(clipEditMenuRoot, false);
        SetAutomationActionMenuVisible(fileMenuRoot, false);
    }

    /// <summary>
    /// SetActive is called only when the state actually changes.
    /// </summary>
    private static void SetAutomationActionMenuVisible(RectTransform menuRoot, bool visible)
    {
        if (menuRoot != null && menuRoot.gameObject.activeSelf != visible)
        {
            menuRoot.gameObject.SetActive(visible);
        }
    }
}
