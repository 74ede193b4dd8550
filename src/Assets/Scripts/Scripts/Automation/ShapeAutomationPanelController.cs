/*
 * Carries out AI-issued editing commands on the automation panel and the shape scene, with one
 * TryApply method per command that returns success plus a human-readable reason. Clip and track
 * commands first make sure a current clip exists, calling CaptureSelectedObject and checking once
 * more if none is loaded. Track commands go through TryFocusAiTrack, which changes
 * selectedTrackIndex and clears the curve selection before the edit runs. Most mutating commands
 * record automation or layout undo state before they change anything. The static resolvers at the
 * end turn loose text from a command, or a numeric fallback, into catalog parameter ids and enum
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// Deletes a track chosen by parameterId or index. TryFocusAiTrack writes the choice into
    /// selectedTrackIndex, and DeleteSelectedTrack then acts on that selection.
    /// </summary>
    private bool TryApplyAiDeleteTrack(AiShapeCommand command, out string reason)
    {
        if (!TryFocusAiTrack(command, out ShapeAutomationTrack track, out reason))
        {
            return false;
        }

        // The id is read before deletion so the message can still name the track once it has been
        // removed.
        string parameterId = track.parameterId;
        DeleteSelectedTrack();
        reason = $"Track deleted: {parameterId}.";
        return true;
    }

    /// <summary>
    /// Adds or moves a curve key on the focused track, placed either in absolute seconds or at a
    /// normalized 0..1 time.
    /// </summary>
    private bool TryApplyAiSetCurveKey(AiShapeCommand command, out string reason)
    {
        if (!TryFocusAiTrack(command, out ShapeAutomationTrack track, out reason))
        {
            return false;
        }

        // A keyValue near zero counts as absent, and the value then comes from ResolveAiFloat with
        // the midpoint of the track range as its default. For example, min 0 and max 10 gives 5.
        float value = !Mathf.Approximately(command.keyValue, 0f)
            ? command.keyValue
            : ResolveAiFloat(command, Mathf.Lerp(track.minValue, track.maxValue, 0.5f));

        // A positive timeSeconds takes precedence over normalizedTime and over any seconds written
        // in command.value.
        if (command.timeSeconds > 0f)
        {
            return TryAddCurveKeyAtSeconds(command.timeSeconds, value, out reason);
        }

        float normalizedTime = Mathf.Clamp01(command.normalizedTime);
        // When normalized time is zero and command.value parses as a number, that number is taken
        // as seconds and scaled by the clip length. For example, 2 in an 8 s clip gives 0.25,
        // while 12 clamps to 1. A zero duration gives 0.
        if (Mathf.Approximately(normalizedTime, 0f) &&
            !string.IsNullOrWhiteSpace(command.value) &&
            TryParseLooseNumber(command.value, out float parsedSeconds))
        {
            float duration = ResolveCurrentDurationSeconds();
            normalizedTime = duration > 0f ? Mathf.Clamp01(parsedSeconds / duration) : 0f;
        }

        return TryAddCurveKey(normalizedTime, value, out reason);
    }

    /// <summary>
    /// Removes a key from the focused track, using the same priority as setting a key: positive
    /// seconds first, otherwise a clamped normalized time.
    /// </summary>
    private bool TryApplyAiEraseCurveKey(AiShapeCommand command, out string reason)
    {
        // Only the focusing side effect is needed here, since the erase helpers work on the
        // selected track.
        if (!TryFocusAiTrack(command, out _, out reason))
        {
            return false;
        }

        if (command.timeSeconds > 0f)
        {
            return TryEraseCurveKeyAtSeconds(command.timeSeconds, out reason);
        }

        return TryEraseCurveKey(Mathf.Clamp01(command.normalizedTime), out reason);
    }

    /// <summary>
    /// Sets the clip length outright. Undo is recorded before the length is written, and afterwards
    /// the duration input is synced and the curve selection cleared.
    /// </summary>
    private bool TryApplyAiSetClipDuration(AiShapeCommand command, out string reason)
    {
        // If no clip is loaded, the current selection is captured and the check runs once more
        // before the command gives up.
        if (!TryRequireCurrentClip(out reason))
        {
            CaptureSelectedObject();
            if (!TryRequireCurrentClip(out reason))
            {
                return false;
            }
        }

        // A positive durationSeconds wins. Otherwise ResolveAiFloat is given the current length as
        // its default, so a command without a usable number keeps the clip unchanged.
        float duration = command.durationSeconds > 0f ? command.durationSeconds : ResolveAiFloat(command, currentClip.durationSeconds);
        RecordAutomationUndoState();
        // Clamped to a floor of 0.001 s, so a zero or negative request still leaves a positive
        // length. For example, -3 becomes 0.001.
        currentClip.durationSeconds = Mathf.Max(0.001f, duration);
        SyncDurationInput(currentClip.durationSeconds);
        ResetCurveSelection();
        reason = $"Clip duration set to {FormatSeconds(currentClip.durationSeconds)}.";
        return true;
    }

    /// <summary>
    /// Unlike setting the duration, this method records no undo itself. It resolves the target
    /// length in the same way and hands it to TryExtendClipPreservingSeconds.
    /// </summary>
    private bool TryApplyAiExtendClip(AiShapeCommand command, out string reason)
    {
        if (!TryRequireCurrentClip(out reason))
        {
            CaptureSelectedObject();
            if (!TryRequireCurrentClip(out reason))
            {
                return false;
            }
        }

        float duration = command.durationSeconds > 0f ? command.durationSeconds : ResolveAiFloat(command, currentClip.durationSeconds);
        return TryExtendClipPreservingSeconds(duration, out reason);
    }

    private bool TryApplyAiCropClip(AiShapeCommand command, out string reason)
    {
        if (!TryRequireCurrentClip(out reason))
        {
            CaptureSelectedObject();
            if (!TryRequireCurrentClip(out reason))
            {
                return false;
            }
        }

        // A negative start is raised to 0.
        float start = Mathf.Max(0f, command.startSeconds);
        // Without an explicit duration, the crop runs from start to the end of the clip, with a
        // floor of 0.001. For example, a 10 s clip cropped from 4 keeps 6 s, and a start of 12
        // yields 0.001.
        float duration = command.durationSeconds > 0f ? command.durationSeconds : Mathf.Max(0.001f, currentClip.durationSeconds - start);
        return TryCropClipToRangeSeconds(start, duration, out reason);
    }

    /// <summary>
    /// Replaces the target's clip with a generated random one, then adopts it as the panel's
    /// current clip.
    /// </summary>
    private bool TryApplyAiRandomAutomation(AiShapeCommand command, out string reason)
    {
        if (automationPlayer == null)
        {
            reason = "Automation player unavailable.";
            return false;
        }

        // The geometry manager is filled in from the automation player when it is missing, and it
        // stays cached in the field for later commands.
        if (geometryManager == null)
        {
            geometryManager = automationPlayer.geometryManager;
        }

        if (geometryManager == null)
        {
            reason = "Automation target unavailable.";
            return false;
        }

        int targetRuntimeId = ResolveAutomationEditTargetRuntimeId();
        // A nonzero count is reused as the random seed. Zero asks the generator for a seed tied to
        // the target runtime id.
        int seed = command.count != 0 ? command.count : RandomShapeAutomationGenerator.CreateSeed(targetRuntimeId);
        // An explicit positive duration wins. Otherwise ReadDuration is called with 5 as its
        // fallback argument.
        float duration = command.durationSeconds > 0f ? command.durationSeconds : ReadDuration(5f);
        // Undo is recorded before the generator runs, whether or not generation then succeeds.
        RecordAutomationUndoState();
        if (!RandomShapeAutomationGenerator.TryCreateRandomClip(
                automationPlayer,
                geometryManager,
                targetRuntimeId,
                seed,
                duration,
                replaceTargetClip: true,
                ResolveLoopMode(command.loopMode, ShapeAutomationLoopMode.Loop),
                out ShapeAutomationClip clip,
                out reason))
        {
            return false;
        }

        // After success, the first track is selected if the new clip has any, and the duration
        // input is brought in line with the generated length.
        currentClip = clip;
        selectedTrackIndex = HasTracks() ? 0 : -1;
        ResetCurveSelection();
        SyncDurationInput(clip.durationSeconds);
        return true;
    }

    /// <summary>
    /// ResolveLoopMode receives Loop as its default. This command reports success without any
    /// precondition checks.
    /// </summary>
    private bool TryApplyAiSetLoop(AiShapeCommand command, out string reason)
    {
        ShapeAutomationLoopMode loopMode = ResolveLoopMode(command.loopMode, ShapeAutomationLoopMode.Loop);
        SetLoopMode(loopMode);
        reason = $"Loop mode set to {FormatLoopMode(loopMode)}.";
        return true;
    }

    private bool TryApplyAiSaveAutomation(AiShapeCommand command, out string reason)
    {
        // The name comes first from the command, then from the preset-name input field, and
        // finally from a local-time HHmmss stamp, so the name is never blank.
        string presetName = !string.IsNullOrWhiteSpace(command.presetName)
            ? command.presetName
            : !string.IsNullOrWhiteSpace(automationPresetNameInput != null ? automationPresetNameInput.text : string.Empty)
                ? automationPresetNameInput.text
                : $"AI Automation {DateTime.Now:HHmmss}";
        // Blank group and subgroup fall back to Favorites and General.
        string groupName = !string.IsNullOrWhiteSpace(command.groupName) ? command.groupName : "Favorites";
        string subgroupName = !string.IsNullOrWhiteSpace(command.subgroupName) ? command.subgroupName : "General";
        SaveCurrentAutomationFavorite(presetName, groupName, subgroupName);
        reason = $"Automation saved as {presetName}.";
        return true;
    }

    /// <summary>
    /// Restores a saved automation favorite onto the edit target. The fields that are present
    /// choose between lookup by name, the next favorite in a folder, or the next favorite overall.
    /// </summary>
    private bool TryApplyAiLoadAutomation(AiShapeCommand command, out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Favorites unavailable: geometry manager not configured.";
            return false;
        }

        if (automationPlayer == null)
        {
            reason = "Automation player unavailable.";
            return false;
        }

        int targetRuntimeId = ResolveAutomationEditTargetRuntimeId();
        // Undo is recorded before any restore attempt, so a failed lookup still leaves an undo
        // entry.
        RecordAutomationUndoState();
        bool restored;
        // A preset name selects by full path. Group and subgroup are passed as given, even when
        // blank.
        if (!string.IsNullOrWhiteSpace(command.presetName))
        {
            restored = geometryManager.TryRestoreAutomationFavoriteByPath(
                automationPlayer,
                targetRuntimeId,
                command.groupName,
                command.subgroupName,
                command.presetName,
                out ShapeAutomationClip loadedByName,
                out reason);
            if (restored)
            {
                currentClip = loadedByName;
            }
        }
        else if (!string.IsNullOrWhiteSpace(command.groupName) || !string.IsNullOrWhiteSpace(command.subgroupName))
        {
            restored = geometryManager.TryRestoreNextAutomationFavoriteInFolder(
                automationPlayer,
                targetRuntimeId,
                command.groupName,
                command.subgroupName,
                out ShapeAutomationClip loadedFromFolder,
                out reason);
            if (restored)
            {
                currentClip = loadedFromFolder;
            }
        }
        else
        {
            restored = geometryManager.TryRestoreNextAutomationFavorite(automationPlayer, targetRuntimeId, out ShapeAutomationClip loadedNext, out reason);
            if (restored)
            {
                currentClip = loadedNext;
            }
        }

        if (!restored)
        {
            return false;
        }

        // A restored clip has the same selection and duration sync applied as a newly generated
        // one. The null check guards the duration sync if the restore produced no clip.
        selectedTrackIndex = HasTracks() ? 0 : -1;
        ResetCurveSelection();
        if (currentClip != null)
        {
            SyncDurationInput(currentClip.durationSeconds);
        }
        return true;
    }

    /// <summary>
    /// Both branches pass the export result message through, and the return value alone signals
    /// success.
    /// </summary>
    private bool TryApplyAiExportAutomation(out string reason)
    {
        if (TryExportJsonCsv(out ShapeAutomationExportResult result))
        {
            reason = result.message;
            return true;
        }

        reason = result.message;
        return false;
    }

    private bool TryApplyAiImportLatestAutomation(out string reason)
    {
        if (TryImportLatestJsonCsv(out ShapeAutomationImportResult result))
        {
            reason = result.message;
            return true;
        }

        reason = result.message;
        return false;
    }

    private bool TryApplyAiGenerateBugReport(out string reason)
    {
        // The reporter is looked up in the scene on every call instead of being cached.
        RuntimeDiagnosticsReporter reporter = FindAnyObjectByType<RuntimeDiagnosticsReporter>();
        if (reporter == null)
        {
            reason = "Runtime diagnostics reporter unavailable.";
            return false;
        }

        // The report completes through a callback. This method returns straight away, so reason
        // only confirms the request, and the readout is updated later when the callback supplies a
        // non-empty message.
        reporter.GenerateAndSubmitBugReportFromUi(result =>
        {
            if (result != null && !string.IsNullOrWhiteSpace(result.message))
            {
                UpdateReadout(result.message);
            }
        });
        reason = "Bug report generation requested.";
        return true;
    }

    private bool TryApplyAiOpenReportFolder(out string reason)
    {
        RuntimeDiagnosticsReporter reporter = FindAnyObjectByType<RuntimeDiagnosticsReporter>();
        if (reporter == null)
        {
            reason = "Runtime diagnostics reporter unavailable.";
            return false;
        }

        return reporter.TryOpenReportFolder(true, out reason);
    }

    private bool TryApplyAiCopyReportPath(out string reason)
    {
        RuntimeDiagnosticsReporter reporter = FindAnyObjectByType<RuntimeDiagnosticsReporter>();
        if (reporter == null)
        {
            reason = "Runtime diagnostics reporter unavailable.";
            return false;
        }

        // The result message is used as reason on both paths. The bool from
        // TryCopyReportFolderPath decides the return value.
        if (reporter.TryCopyReportFolderPath(out RuntimeDiagnosticsReportResult result, true))
        {
            reason = result.message;
            return true;
        }

        reason = result.message;
        return false;
    }

    private bool TryApplyAiSaveShapePreset(AiShapeCommand command, out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Shape favorites unavailable.";
            return false;
        }

        // The name is taken from presetName, then from value, and otherwise an empty string goes
        // to TrySaveSelectedShapeFavorite, which decides how to handle it.
        string presetName = !string.IsNullOrWhiteSpace(command.presetName)
            ? command.presetName
            : !string.IsNullOrWhiteSpace(command.value)
                ? command.value
                : string.Empty;
        return geometryManager.TrySaveSelectedShapeFavorite(presetName, out reason);
    }

    private bool TryApplyAiLoadShapePreset(AiShapeCommand command, out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Shape favorites unavailable.";
            return false;
        }

        // Layout undo is recorded before the restore. The lookup order is presetName, then value,
        // then the next favorite in sequence.
        geometryManager.RecordObjectLayoutUndoState();
        bool restored = !string.IsNullOrWhiteSpace(command.presetName)
            ? geometryManager.TryRestoreShapeFavoriteByName(command.presetName, out reason)
            : !string.IsNullOrWhiteSpace(command.value)
                ? geometryManager.TryRestoreShapeFavoriteByName(command.value, out reason)
                : geometryManager.TryRestoreNextShapeFavorite(out reason);
        if (restored)
        {
            // Recapturing the selection points the panel at the restored object and its
            // automation.
            CaptureSelectedObject();
        }

        return restored;
    }

    /// <summary>
    /// Swaps the scene for a named shape preset. Before the swap, the current shape is saved under
    /// a temporary favorite name.
    /// </summary>
    private bool TryApplyAiReplaceWithShapePreset(AiShapeCommand command, out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Shape favorites unavailable.";
            return false;
        }

        string presetName = !string.IsNullOrWhiteSpace(command.presetName)
            ? command.presetName
            : !string.IsNullOrWhiteSpace(command.value)
                ? command.value
                : string.Empty;
        if (string.IsNullOrWhiteSpace(presetName))
        {
            reason = "replace_with_shape_preset needs presetName.";
            return false;
        }

        geometryManager.RecordObjectLayoutUndoState();
        // The backup name embeds a UTC timestamp formatted with the invariant culture, so it does
        // not depend on the local culture.
        string backupName = "AI Temp Branch " + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

        bool hadShape = geometryManager.GetCurrentShape() != null;
        string backupReason = string.Empty;
        // The backup is attempted only when a current shape exists. Its result is ignored, and
        // only its reason text is kept for the final message.
        if (hadShape)
        {
            geometryManager.TrySaveSelectedShapeFavorite(backupName, out backupReason);
        }

        // A failed clear stops the command before the restore. By that point the backup has
        // already been saved.
        if (hadShape && !geometryManager.DeleteAllShapes())
        {
            reason = $"Could not clear the current scene before restoring {presetName}.";
            return false;
        }

        bool restored = geometryManager.TryRestoreShapeFavoriteByName(presetName, out reason);
        if (restored)
        {
            CaptureSelectedObject();
            // The backup message is put in front of the replacement message, so one reason reports
            // both steps.
            reason = string.IsNullOrWhiteSpace(backupReason)
                ? $"Replaced current shape with preset {presetName}."
                : $"{backupReason} Replaced current shape with preset {presetName}.";
        }

        return restored;
    }

    private bool TryApplyAiSaveEnvironment(AiShapeCommand command, out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Environment presets unavailable.";
            return false;
        }

        // Ambient mode is switched on before the save, and a preset with no name is stored as AI
        // Environment.
        geometryManager.SetAmbientModeEnabled(true);
        string presetName = !string.IsNullOrWhiteSpace(command.presetName)
            ? command.presetName
            : !string.IsNullOrWhiteSpace(command.value)
                ? command.value
                : "AI Environment";
        return geometryManager.TrySaveCurrentEnvironmentPreset(presetName, out reason);
    }

    private bool TryApplyAiLoadEnvironment(AiShapeCommand command, out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Environment presets unavailable.";
            return false;
        }

        // Layout undo is recorded first. A named lookup is used when presetName is present, and
        // otherwise the next preset in sequence is restored.
        geometryManager.RecordObjectLayoutUndoState();
        bool restored = !string.IsNullOrWhiteSpace(command.presetName)
            ? geometryManager.TryRestoreEnvironmentPresetByName(command.presetName, out reason)
            : geometryManager.TryRestoreNextEnvironmentPreset(out reason);
        if (restored)
        {
            CaptureSelectedObject();
        }

        return restored;
    }

    private bool TryApplyAiSaveAmbientLayout(out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Ambient layout unavailable.";
            return false;
        }

        // The failure message shows that SaveAmbientLayout returning false corresponds to there
        // being no pinned shapes.
        bool saved = geometryManager.SaveAmbientLayout();
        reason = saved ? "Ambient layout saved." : "No pinned shapes to save as an ambient layout.";
        return saved;
    }

    private bool TryApplyAiRestoreAmbientLayout(out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Ambient layout unavailable.";
            return false;
        }

        // The argument true is passed to TryRestoreAmbientLayout. On success the selection is
        // recaptured so the panel follows the restored objects.
        geometryManager.RecordObjectLayoutUndoState();
        bool restored = geometryManager.TryRestoreAmbientLayout(true);
        if (restored)
        {
            CaptureSelectedObject();
        }

        reason = restored ? "Ambient layout restored." : "No saved ambient layout found.";
        return restored;
    }

    private bool TryApplyAiClearAmbientLayout(out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Ambient layout unavailable.";
            return false;
        }

        // The command reports success even when there was nothing to clear, and only the reason
        // text tells the two outcomes apart.
        bool cleared = geometryManager.ClearAmbientLayout(true);
        reason = cleared ? "Ambient layout cleared." : "No saved ambient layout to clear.";
        return true;
    }

    /// <summary>
    /// Chooses the track that a command targets and makes it the panel selection. Every path that
    /// finds a track also resets the curve selection.
    /// </summary>
    private bool TryFocusAiTrack(AiShapeCommand command, out ShapeAutomationTrack track, out string reason)
    {
        track = null;
        if (currentClip == null)
        {
            CaptureSelectedObject();
        }

        if (currentClip == null || currentClip.tracks == null || currentClip.tracks.Count == 0)
        {
            reason = "No automation tracks are available on the selected object.";
            return false;
        }

        // A parameterId that resolves through the catalog is matched against track ids exactly. An
        // id that does not resolve is ignored, and selection falls through to the index path.
        if (!string.IsNullOrWhiteSpace(command.parameterId) &&
            TryResolveAiAutomationParameterId(command.parameterId, out string parameterId))
        {
            for (int i = 0; i < currentClip.tracks.Count; i++)
            {
                ShapeAutomationTrack candidate = currentClip.tracks[i];
                if (candidate == null ||
                    !string.Equals(candidate.parameterId, parameterId, StringComparison.Ordinal))
                {
                    continue;
                }

                selectedTrackIndex = i;
                ResetCurveSelection();
                track = candidate;
                reason = string.Empty;
                return true;
            }

            reason = $"No track exists for {parameterId}.";
            return false;
        }

        // A negative trackIndex means keep the current selection, and if that is also negative,
        // track 0 is used. For example, -1 and -1 gives 0.
        int trackIndex = command.trackIndex >= 0 ? command.trackIndex : selectedTrackIndex;
        if (trackIndex < 0)
        {
            trackIndex = 0;
        }

        if (trackIndex >= currentClip.tracks.Count)
        {
            reason = $"Track index {trackIndex} is out of range.";
            return false;
        }

        selectedTrackIndex = trackIndex;
        ResetCurveSelection();
        track = currentClip.tracks[selectedTrackIndex];
        // A null entry at a valid index fails. The selection has already moved to that index at
        // this point.
        reason = track != null ? string.Empty : "Focused track is empty.";
        return track != null;
    }

    /// <summary>
    /// Maps loose text to a catalog id. An exact id hit is tried first, then a case-insensitive
    /// comparison of normalized names against each definition's id and display name, where the
    /// first match in catalog order wins.
    /// </summary>
    private static bool TryResolveAiAutomationParameterId(string raw, out string parameterId)
    {
        parameterId = string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        string trimmed = raw.Trim();
        if (ShapeAutomationParameterCatalog.TryGet(trimmed, out ShapeAutomationParameterDefinition exact))
        {
            parameterId = trimmed;
            return true;
        }

        string normalized = NormalizePropertyName(trimmed);
        IReadOnlyList<ShapeAutomationParameterDefinition> definitions = ShapeAutomationParameterCatalog.All;
        for (int i = 0; i < definitions.Count; i++)
        {
            ShapeAutomationParameterDefinition definition = definitions[i];
            if (definition == null)
            {
                continue;
            }

            if (string.Equals(NormalizePropertyName(definition.id), normalized, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(NormalizePropertyName(definition.displayName), normalized, StringComparison.OrdinalIgnoreCase))
            {
                parameterId = definition.id;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Turns a command into the float that is stored for a catalog parameter. Unknown ids fail,
    /// bool parameters become 1 or 0 with false as the default, and enum parameters use their
    /// resolvers.
    /// </summary>
    private static bool TryResolveAiCatalogValue(string parameterId, AiShapeCommand command, out float value, out string reason)
    {
        value = 0f;
        reason = string.Empty;
        if (!ShapeAutomationParameterCatalog.TryGet(parameterId, out ShapeAutomationParameterDefinition definition))
        {
            reason = $"Unknown automation parameter: {parameterId}";
            return false;
        }

        if (definition.valueKind == ShapeAutomationValueKind.Bool)
        {
            value = ResolveAiBool(command, false) ? 1f : 0f;
            return true;
        }

        switch (parameterId)
        {
            case "faces.effectMode":
                if (!TryResolveFaceEffect(command.value, command.floatValue, out FaceColorEffectMode faceEffect))
                {
                    reason = $"Unsupported face effect: {command.value}";
                    return false;
                }

                value = (float)faceEffect;
                return true;
            case "edges.effectMode":
                if (!TryResolveEdgeEffect(command.value, command.floatValue, out EdgeColorEffectMode edgeEffect))
                {
                    reason = $"Unsupported edge effect: {command.value}";
                    return false;
                }

                value = (float)edgeEffect;
                return true;
            case "vertices.effectMode":
                if (!TryResolveVertexEffect(command.value, command.floatValue, out VertexEffectMode vertexEffect))
                {
                    reason = $"Unsupported vertex effect: {command.value}";
                    return false;
                }

                value = (float)vertexEffect;
                return true;
            case "rotation.auto.plane":
                if (!TryResolveRotationPlane(command.value, command.floatValue, out RotationPlane4D plane))
                {
                    reason = $"Unsupported rotation plane: {command.value}";
                    return false;
                }

                value = (float)plane;
                return true;
            case "edges.visibilityMode":
                if (!TryResolveEdgeVisibilityMode(command.value, command.floatValue, out EdgeVisibilityMode visibilityMode))
                {
                    reason = $"Unsupported edge visibility mode: {command.value}";
                    return false;
                }

                // The enum is cast to int and then widened to float on assignment, which gives the
                // same numeric result as the direct float casts above.
                value = (int)visibilityMode;
                return true;
            default:
                // Numeric parameters default to the catalog default value, and the definition's
                // Coerce is applied to the result.
                value = definition.Coerce(ResolveAiFloat(command, definition.defaultValue));
                return true;
        }
    }

    /// <summary>
    /// Enum.TryParse already accepts names without regard to case. The loop then also matches names
    /// after NormalizeToken with underscores stripped. On failure the result is Tesseract and false
    /// is returned.
    /// </summary>
    private static bool TryResolveShapeType(string raw, out Shape4D.Shape4DType shape)
    {
        if (Enum.TryParse(raw, ignoreCase: true, out shape))
        {
            return true;
        }

        string normalized = NormalizeToken(raw).Replace("_", string.Empty);
        foreach (string option in Enum.GetNames(typeof(Shape4D.Shape4DType)))
        {
            if (NormalizeToken(option).Replace("_", string.Empty) != normalized)
            {
                continue;
            }

            shape = (Shape4D.Shape4DType)Enum.Parse(typeof(Shape4D.Shape4DType), option);
            return true;
        }

        shape = Shape4D.Shape4DType.Tesseract;
        return false;
    }

    /// <summary>
    /// Tries a parse of the enum name, then the six lower-case axis-pair tokens, and finally rounds
    /// numericValue and clamps it to 0..5, so this method never reports failure. For example, 2.6
    /// gives 3 and 9 gives 5.
    /// </summary>
    private static bool TryResolveRotationPlane(string raw, float numericValue, out RotationPlane4D plane)
    {
        string normalized = NormalizeToken(raw);
        if (Enum.TryParse(raw, ignoreCase: true, out plane))
        {
            return true;
        }

        switch (normalized)
        {
            case "xy":
                plane = RotationPlane4D.XY;
                return true;
            case "xz":
                plane = RotationPlane4D.XZ;
                return true;
            case "xw":
                plane = RotationPlane4D.XW;
                return true;
            case "yz":
                plane = RotationPlane4D.YZ;
                return true;
            case "yw":
                plane = RotationPlane4D.YW;
                return true;
            case "zw":
                plane = RotationPlane4D.ZW;
                return true;
        }

        plane = (RotationPlane4D)Mathf.Clamp(Mathf.RoundToInt(numericValue), 0, 5);
        return true;
    }

    /// <summary>
    /// Accepts enum names and several front and back spellings. Anything else rounds numericValue
    /// and clamps it to 0..2, so 1.4 gives 1 and -2 gives 0, and false is never returned.
    /// </summary>
    private static bool TryResolveEdgeVisibilityMode(string raw, float numericValue, out EdgeVisibilityMode mode)
    {
        if (Enum.TryParse(raw, ignoreCase: true, out mode))
        {
            return true;
        }

        switch (NormalizeToken(raw))
        {
            case "all":
            case "full":
                mode = EdgeVisibilityMode.All;
                return true;
            case "front":
            case "frontonly":
            case "front_layer":
            case "frontlayer":
                mode = EdgeVisibilityMode.FrontLayerOnly;
                return true;
            case "back":
            case "backonly":
            case "back_layer":
            case "backlayer":
                mode = EdgeVisibilityMode.BackLayerOnly;
                return true;
        }

        mode = (EdgeVisibilityMode)Mathf.Clamp(Mathf.RoundToInt(numericValue), 0, 2);
        return true;
    }
}
