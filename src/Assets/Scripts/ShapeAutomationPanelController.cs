/*
 * Applies AI shape commands to the scene, the selection and the automation clip that this panel
 * drives. TryApplyAiCommand normalizes the command type and passes the command to a TryApplyAi
 * handler, which reports the outcome through its bool return and a readable message in the reason
 * out parameter. Shape, selection and property handlers work through geometryManager. Most of them
 * record an object layout undo state before changing anything, then call CaptureSelectedObject so
 * the panel's notion of the selected object matches the manager's. Track handlers work on
 * currentClip and its tracks, and clear the curve key selection after editing.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IPointerUpHandler
{
    /// <summary>
    /// Central dispatcher for AI commands. The type is normalized once and matched against groups
    /// of aliases, so several spellings reach the same handler. A type with no matching alias falls
    /// to the default branch and fails. Every branch assigns reason, so the caller always gets a
    /// message alongside the bool.
    /// </summary>
    private bool TryApplyAiCommand(AiShapeCommand command, out string reason)
    {
        // The case labels are lowercase and come in forms with and without underscores, for
        // example "select_next" and "selectnext", so NormalizeToken must produce one of these
        // forms for a command to match.
        string normalizedType = NormalizeToken(command.type);
        switch (normalizedType)
        {
            case "create_shape":
            case "createshape":
                // Create and replace share one handler and differ only in the replaceCurrent flag:
                // false adds a new object, true swaps out the current one.
                return TryApplyAiCreateShape(command, false, out reason);
            case "replace_shape":
            case "replaceshape":
                return TryApplyAiCreateShape(command, true, out reason);
            case "select_shape":
            case "selectshape":
            case "select":
                return TryApplyAiSelectShape(command, out reason);
            case "select_next":
            case "selectnext":
                // Next, previous, select-all and clear-extra-selections read nothing from the
                // command, so any extra fields sent with them are ignored.
                return TryApplyAiSelectNextShape(out reason);
            case "select_previous":
            case "selectprevious":
            case "select_prev":
            case "selectprev":
                return TryApplyAiSelectPreviousShape(out reason);
            case "select_all":
            case "selectall":
                return TryApplyAiSelectAllShapes(out reason);
            case "clear_extra_selections":
            case "clearextraselections":
            case "select_current_only":
            case "selectcurrentonly":
                return TryApplyAiClearExtraSelections(out reason);
            case "delete_selected":
            case "deleteselected":
            case "delete":
                return TryApplyAiDeleteSelected(out reason);
            case "delete_all":
            case "deleteall":
                return TryApplyAiDeleteAll(out reason);
            case "duplicate_selected":
            case "duplicateselected":
            case "duplicate":
                return TryApplyAiDuplicateSelected(out reason);
            case "setproperty":
            case "set_property":
            case "edit":
            {
                return TryApplyAiSetProperty(command, out reason);
            }
            case "cycle_property":
            case "cycleproperty":
            {
                return TryApplyAiCycleProperty(command, out reason);
            }
            case "createtrack":
            case "create_track":
            case "addtrack":
            case "add_track":
            case "automate":
            {
                return TryApplyAiCreateTrack(command, out reason);
            }
            case "edittrack":
            case "edit_track":
            case "update_track":
            case "updatetrack":
            {
                return TryApplyAiEditTrack(command, out reason);
            }
            case "deletetrack":
            case "delete_track":
            case "remove_track":
            case "removetrack":
            {
                return TryApplyAiDeleteTrack(command, out reason);
            }
            case "setcurvekey":
            case "set_curve_key":
            case "add_curve_key":
            case "addcurvekey":
            {
                return TryApplyAiSetCurveKey(command, out reason);
            }
            case "erasecurvekey":
            case "erase_curve_key":
            case "delete_curve_key":
            case "deletecurvekey":
            {
                return TryApplyAiEraseCurveKey(command, out reason);
            }
            case "set_clip_duration":
            case "setclipduration":
            case "stretch_clip":
            case "stretchclip":
            {
                return TryApplyAiSetClipDuration(command, out reason);
            }
            case "extend_clip":
            case "extendclip":
            {
                return TryApplyAiExtendClip(command, out reason);
            }
            case "crop_clip":
            case "cropclip":
            case "trim_clip":
            case "trimclip":
            {
                return TryApplyAiCropClip(command, out reason);
            }
            case "random_automation":
            case "randomautomation":
            case "generate_random_automation":
            case "generaterandomautomation":
            {
                return TryApplyAiRandomAutomation(command, out reason);
            }
            case "setloop":
            case "set_loop":
            {
                return TryApplyAiSetLoop(command, out reason);
            }
            case "play":
                // Play, pause and stop are handled inline and report success without checking
                // anything, because these calls return no status to inspect.
                Play();
                reason = "AI command applied: play.";
                return true;
            case "pause":
                Pause();
                reason = "AI command applied: pause.";
                return true;
            case "stop":
                Stop();
                reason = "AI command applied: stop.";
                return true;
            case "saveautomation":
            case "save_automation":
            {
                return TryApplyAiSaveAutomation(command, out reason);
            }
            case "loadautomation":
            case "load_automation":
            {
                return TryApplyAiLoadAutomation(command, out reason);
            }
            case "exportautomation":
            case "export_automation":
            {
                return TryApplyAiExportAutomation(out reason);
            }
            case "importlatestautomation":
            case "import_latest_automation":
            case "import_automation":
            case "importautomation":
            {
                return TryApplyAiImportLatestAutomation(out reason);
            }
            case "generatebugreport":
            case "generate_bug_report":
            case "bug_report":
            case "bugreport":
            {
                return TryApplyAiGenerateBugReport(out reason);
            }
            case "openreportfolder":
            case "open_report_folder":
            {
                return TryApplyAiOpenReportFolder(out reason);
            }
            case "copyreportpath":
            case "copy_report_path":
            case "copy_report_folder":
            case "copyreportfolder":
            {
                return TryApplyAiCopyReportPath(out reason);
            }
            case "render_video":
            case "rendervideo":
            case "make_video":
            case "makevideo":
            {
                // No call is made in this branch. It returns true with a message built from the
                // first non-blank label field, so presetName "intro" gives "Render video
                // requested: intro.".
                reason = "Render video requested: " + ResolveAiCommandLabel(command) + ".";
                return true;
            }
            case "saveshapepreset":
            case "save_shape_preset":
            case "save_shape":
            case "saveshape":
            {
                return TryApplyAiSaveShapePreset(command, out reason);
            }
            case "loadshapepreset":
            case "load_shape_preset":
            case "load_shape":
            case "loadshape":
            {
                return TryApplyAiLoadShapePreset(command, out reason);
            }
            case "replacewithshapepreset":
            case "replace_with_shape_preset":
            case "replace_shape_preset":
            case "replace_shape_with_preset":
            {
                return TryApplyAiReplaceWithShapePreset(command, out reason);
            }
            case "saveenvironment":
            case "save_environment":
            case "save_environment_preset":
            case "saveenvironmentpreset":
            {
                return TryApplyAiSaveEnvironment(command, out reason);
            }
            case "loadenvironment":
            case "load_environment":
            case "load_environment_preset":
            case "loadenvironmentpreset":
            {
                return TryApplyAiLoadEnvironment(command, out reason);
            }
            case "saveambientlayout":
            case "save_ambient_layout":
            {
                return TryApplyAiSaveAmbientLayout(out reason);
            }
            case "restoreambientlayout":
            case "restore_ambient_layout":
            {
                return TryApplyAiRestoreAmbientLayout(out reason);
            }
            case "clearambientlayout":
            case "clear_ambient_layout":
            {
                return TryApplyAiClearAmbientLayout(out reason);
            }
            default:
                // The raw command.type is echoed here rather than the normalized token, so the
                // message shows exactly what was sent.
                reason = "Unsupported AI command type: " + command.type;
                return false;
        }
    }

    /// <summary>
    /// Picks a display label from the command by trying fields in a fixed priority order:
    /// presetName, value, parameterId, property, shapeType, then type. The first field that is not
    /// null or whitespace wins and is trimmed. For example, presetName "  " with value " Spin "
    /// returns "Spin". A null command returns an empty string.
    /// </summary>
    private static string ResolveAiCommandLabel(AiShapeCommand command)
    {
        if (command == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(command.presetName))
        {
            return command.presetName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(command.value))
        {
            return command.value.Trim();
        }

        if (!string.IsNullOrWhiteSpace(command.parameterId))
        {
            return command.parameterId.Trim();
        }

        if (!string.IsNullOrWhiteSpace(command.property))
        {
            return command.property.Trim();
        }

        if (!string.IsNullOrWhiteSpace(command.shapeType))
        {
            return command.shapeType.Trim();
        }

        // Last resort: type is trimmed if present, otherwise an empty string is returned, so the
        // result is never null.
        return command.type != null ? command.type.Trim() : string.Empty;
    }

    /// <summary>
    /// Resolves a shape type from the command and either adds it as a new object or replaces the
    /// current object, depending on replaceCurrent. It fails without touching undo history when the
    /// catalog is missing or the type text is not recognized.
    /// </summary>
    private bool TryApplyAiCreateShape(AiShapeCommand command, bool replaceCurrent, out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Shape catalog unavailable.";
            return false;
        }

        // A non-blank shapeType takes precedence over value. A shapeType that is null or only
        // whitespace falls back to value, so {"value":"tesseract"} works as well as
        // {"shapeType":"tesseract"}.
        string selectorText = !string.IsNullOrWhiteSpace(command.shapeType) ? command.shapeType : command.value;

        if (!TryResolveShapeType(selectorText, out Shape4D.Shape4DType shapeType))
        {
            reason = "Unknown shape type: " + selectorText;
            return false;
        }

        // The undo snapshot is taken only after the type resolves and before the load, so undo
        // restores the layout as it was before this object appeared.
        geometryManager.RecordObjectLayoutUndoState();
        if (replaceCurrent)
        {
            geometryManager.LoadShapeReplacingCurrent(shapeType);
        }
        else
        {
            geometryManager.LoadShapeAsNewObject(shapeType);
        }

        // The new object becomes the sole selection, and CaptureSelectedObject then syncs the
        // panel to it before the message is built.
        geometryManager.ResetSelectionToCurrent(false);
        CaptureSelectedObject();
        reason = replaceCurrent
            ? "Replaced current shape with " + shapeType + "."
            : "Created " + shapeType + ".";
        return true;
    }

    /// <summary>
    /// Chooses between three kinds of selection. Runtime-id selection of a specific object is
    /// checked first. Next it handles the keywords all, next and previous, read from either
    /// selectionMode or value. Anything else resets the selection to the current object.
    /// </summary>
    private bool TryApplyAiSelectShape(AiShapeCommand command, out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Shape selection unavailable.";
            return false;
        }

        string mode = NormalizeToken(command.selectionMode);
        string value = NormalizeToken(command.value);

        // Runtime mode is entered either by a positive objectRuntimeId or by selectionMode
        // "runtime"/"object_runtime". In the second case the id may be supplied through value.
        if (command.objectRuntimeId > 0 || mode == "runtime" || mode == "object_runtime")
        {
            int runtimeId = command.objectRuntimeId;
            // The fallback parse uses the invariant culture and integer style, so value "12" gives
            // id 12. Value "-3" parses but is then rejected by the non-positive check below, as
            // are non-numeric text and a missing value.
            if (runtimeId <= 0 && int.TryParse(command.value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedRuntimeId))
            {
                runtimeId = parsedRuntimeId;
            }

            if (runtimeId <= 0)
            {
                reason = "select_shape runtime mode needs objectRuntimeId.";
                return false;
            }

            // A false lookup and a successful lookup that yields null are treated the same: the
            // object counts as not loaded.
            if (!geometryManager.TryGetAutomationTargetRoot(runtimeId, out GameObject targetObject) || targetObject == null)
            {
                reason = "Object " + runtimeId + " is not loaded.";
                return false;
            }

            if (!geometryManager.TrySelectShape(targetObject, true))
            {
                reason = "Object " + runtimeId + " could not be selected.";
                return false;
            }

            CaptureSelectedObject();
            reason = "Selected object " + runtimeId + ".";
            return true;
        }

        // The keywords are tested in the order all, next, previous, and either field can carry
        // them. With selectionMode "next" and value "all", the all branch runs first.
        if (mode == "all" || value == "all")
        {
            return TryApplyAiSelectAllShapes(out reason);
        }

        if (mode == "next" || value == "next")
        {
            return TryApplyAiSelectNextShape(out reason);
        }

        if (mode == "previous" || mode == "prev" || value == "previous" || value == "prev")
        {
            return TryApplyAiSelectPreviousShape(out reason);
        }

        // Fallthrough for any other or empty mode and value, including a plain "select" with no
        // fields. It reselects the current object with true rather than the false that the create
        // path passes.
        geometryManager.ResetSelectionToCurrent(true);
        CaptureSelectedObject();
        reason = "Selected the current object.";
        return true;
    }

    /// <summary>
    /// A missing manager and a false result from SelectNextShape give the same message. The panel
    /// capture runs only after a successful move.
    /// </summary>
    private bool TryApplyAiSelectNextShape(out string reason)
    {
        if (geometryManager == null || !geometryManager.SelectNextShape())
        {
            reason = "No next shape to select.";
            return false;
        }

        CaptureSelectedObject();
        reason = "Selected next shape.";
        return true;
    }

    private bool TryApplyAiSelectPreviousShape(out string reason)
    {
        if (geometryManager == null || !geometryManager.SelectPreviousShape())
        {
            reason = "No previous shape to select.";
            return false;
        }

        CaptureSelectedObject();
        reason = "Selected previous shape.";
        return true;
    }

    /// <summary>
    /// The message reports the selection size read after SelectAllShapes runs, for example
    /// "Selected all loaded shapes (4).".
    /// </summary>
    private bool TryApplyAiSelectAllShapes(out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Shape selection unavailable.";
            return false;
        }

        geometryManager.SelectAllShapes(true);
        reason = "Selected all loaded shapes (" + geometryManager.GetSelectionCount() + ").";
        return true;
    }

    private bool TryApplyAiClearExtraSelections(out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Shape selection unavailable.";
            return false;
        }

        geometryManager.ClearExtraSelections(true);
        CaptureSelectedObject();
        reason = "Cleared extra selections.";
        return true;
    }

    /// <summary>
    /// The undo snapshot is taken before the delete attempt. It is therefore recorded even when
    /// DeleteSelectedShapes returns false and the command fails.
    /// </summary>
    private bool TryApplyAiDeleteSelected(out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Shape deletion unavailable.";
            return false;
        }

        geometryManager.RecordObjectLayoutUndoState();
        if (!geometryManager.DeleteSelectedShapes())
        {
            reason = "No selected shape could be deleted.";
            return false;
        }

        CaptureSelectedObject();
        reason = "Deleted selected shape(s).";
        return true;
    }

    /// <summary>
    /// Removes every shape through the manager. On success it also drops the panel's clip and track
    /// state, which belonged to the objects just removed.
    /// </summary>
    private bool TryApplyAiDeleteAll(out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Shape deletion unavailable.";
            return false;
        }

        geometryManager.RecordObjectLayoutUndoState();
        if (!geometryManager.DeleteAllShapes())
        {
            reason = "No shapes could be deleted.";
            return false;
        }

        // The clip reference is cleared, the track index is set to -1 as the no-track value, and
        // the curve selection is reset. Later track or curve commands then start from an empty
        // state instead of one tied to deleted objects.
        currentClip = null;
        selectedTrackIndex = -1;
        ResetCurveSelection();
        reason = "Deleted all shapes.";
        return true;
    }

    /// <summary>
    /// Duplication passes only the selected object's Shape4DType to LoadShapeAsNewObject, so the
    /// copy is a freshly loaded shape of the same type. It fails when nothing is current or the
    /// manager cannot report a type for the current object.
    /// </summary>
    private bool TryApplyAiDuplicateSelected(out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Shape duplication unavailable.";
            return false;
        }

        GameObject selected = geometryManager.GetCurrentShape();
        if (selected == null || !geometryManager.TryGetShapeType(selected, out Shape4D.Shape4DType shapeType))
        {
            reason = "Select a shape before duplicating.";
            return false;
        }

        geometryManager.RecordObjectLayoutUndoState();
        geometryManager.LoadShapeAsNewObject(shapeType);
        geometryManager.ResetSelectionToCurrent(false);
        CaptureSelectedObject();
        reason = "Duplicated selected " + shapeType + ".";
        return true;
    }

    /// <summary>
    /// Sets one named property on the current selection. It needs at least one selected object and
    /// a property name that is not blank after NormalizePropertyName. Known names map to specific
    /// geometryManager setters. Other names are tried as automation parameter ids before the
    /// command is rejected.
    /// </summary>
    private bool TryApplyAiSetProperty(AiShapeCommand command, out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Object editor unavailable.";
            return false;
        }

        if (geometryManager.GetSelectionCount() <= 0)
        {
            reason = "Select an object before applying AI edits.";
            return false;
        }

        string property = NormalizePropertyName(command.property);
        if (string.IsNullOrWhiteSpace(property))
        {
            reason = "AI set_property command is missing a property.";
            return false;
        }

        // The undo state is recorded once, before the switch. It therefore exists even when a
        // later branch rejects the value or the property name is unsupported.
        geometryManager.RecordObjectLayoutUndoState();

        switch (property)
        {
            case "vertices.visible":
                // Visibility flags are read through ResolveAiBool with false as the second
                // argument. Color cycle, wander and the ambient pin and mode entries pass true
                // there instead.
                geometryManager.SetSelectionVerticesVisible(ResolveAiBool(command, false));
                reason = "Vertices visibility changed.";
                return true;
            case "edges.visible":
                geometryManager.SetSelectionEdgesVisible(ResolveAiBool(command, false));
                reason = "Edges visibility changed.";
                return true;
            case "faces.visible":
                geometryManager.SetSelectionFacesVisible(ResolveAiBool(command, false));
                reason = "Faces visibility changed.";
                return true;
            case "labels.visible":
                geometryManager.SetSelectionLabelsVisible(ResolveAiBool(command, false));
                reason = "Labels visibility changed.";
                return true;
            case "colorcycle.enabled":
            case "disco.enabled":
                geometryManager.SetSelectionPsychedelicMode(ResolveAiBool(command, true));
                reason = "Color cycle changed.";
                return true;
            case "autorotate.enabled":
            case "rotation.auto.enabled":
                geometryManager.SetSelectionAutoRotation(ResolveAiBool(command, false));
                reason = "Auto-rotate changed.";
                return true;
            case "wander.enabled":
            case "rotation.wander.enabled":
                geometryManager.SetSelectionAutoRotateWander(ResolveAiBool(command, true));
                reason = "Wander changed.";
                return true;
            case "smooth.surface":
            case "geometry.smoothsurface":
                // The smooth surface, smooth shell and spectral filament entries call preset
                // methods without reading the command value, which is why their messages say
                // "toggled" rather than reporting a value.
                geometryManager.ApplyContinuousSmoothPreset();
                reason = "Smooth surface toggled.";
                return true;
            case "smooth.shell":
            case "geometry.smoothshell":
                geometryManager.ApplySmoothShellPreset();
                reason = "Smooth shell toggled.";
                return true;
            case "spectral.filament":
            case "effects.spectralfilament":
            case "visual.spectralfilament":
                geometryManager.ApplySpectralFilamentPreset();
                reason = "Spectral Filament toggled.";
                return true;
            case "neon.grid":
            case "effects.neongrid":
            case "visual.neongrid":
                // Neon grid is applied through the texture id "neon_grid" rather than a preset
                // method, so it goes through the same texture path as the surface.texture
                // commands.
                geometryManager.SetSelectionSurfaceTextureById("neon_grid");
                reason = "Neon Grid surface texture applied.";
                return true;
            case "faces.effectmode":
                // The face, edge and vertex effect modes are resolved from value, with floatValue
                // also passed to the resolver. When resolution fails, the raw value is echoed and
                // nothing is set.
                if (!TryResolveFaceEffect(command.value, command.floatValue, out FaceColorEffectMode faceMode))
                {
                    reason = "Unsupported face effect: " + command.value;
                    return false;
                }

                geometryManager.SetSelectionFaceColorEffectMode(faceMode);
                reason = "Face effect changed to " + faceMode + ".";
                return true;
            case "edges.effectmode":
                if (!TryResolveEdgeEffect(command.value, command.floatValue, out EdgeColorEffectMode edgeMode))
                {
                    reason = "Unsupported edge effect: " + command.value;
                    return false;
                }

                geometryManager.SetSelectionEdgeColorEffectMode(edgeMode);
                reason = "Edge effect changed to " + edgeMode + ".";
                return true;
            case "vertices.effectmode":
                if (!TryResolveVertexEffect(command.value, command.floatValue, out VertexEffectMode vertexMode))
                {
                    reason = "Unsupported vertex effect: " + command.value;
                    return false;
                }

                geometryManager.SetSelectionVertexEffectMode(vertexMode);
                reason = "Vertex effect changed to " + vertexMode + ".";
                return true;
            case "face.opacity":
            case "faces.alpha":
                // Opacity is clamped to 0..1 and read with the selection's current face opacity as
                // the second argument, so 1.4 becomes 1 and -0.2 becomes 0.
                geometryManager.SetSelectionFaceOpacity(Mathf.Clamp01(ResolveAiFloat(command, geometryManager.GetSelectedShapeFaceOpacity())));
                reason = "Face opacity changed.";
                return true;
            case "face.hue":
            case "faces.hue":
                // The hue entries wrap with Mathf.Repeat instead of clamping, so 1.25 becomes 0.25
                // and -0.1 becomes 0.9, keeping hue on a circular 0..1 scale.
                geometryManager.SetSelectionFaceHue(Mathf.Repeat(ResolveAiFloat(command, geometryManager.GetSelectedShapeFaceHue()), 1f));
                reason = "Face hue changed.";
                return true;
            case "edge.hue":
            case "edges.hue":
                geometryManager.SetSelectionEdgeHue(Mathf.Repeat(ResolveAiFloat(command, geometryManager.GetSelectedShapeEdgeHue()), 1f));
                reason = "Edge hue changed.";
                return true;
            case "vertex.hue":
            case "vertices.hue":
                geometryManager.SetSelectionVertexHue(Mathf.Repeat(ResolveAiFloat(command, geometryManager.GetSelectedShapeVertexHue()), 1f));
                reason = "Vertex hue changed.";
                return true;
            case "vertex.size":
            case "vertices.size":
                // Vertex size has a floor of 0.05, so 0 or a negative value becomes 0.05 rather
                // than collapsing the vertices.
                geometryManager.SetSelectionVertexSizeMultiplier(Mathf.Max(0.05f, ResolveAiFloat(command, 1f)));
                reason = "Vertex size changed.";
                return true;
            case "vertex.traillifetime":
            case "vertices.traillifetime":
                // Trail lifetime is only kept non-negative and has no upper bound. The number 0.24
                // is passed as ResolveAiFloat's second argument.
                geometryManager.SetSelectionVertexTrailLifetime(Mathf.Max(0f, ResolveAiFloat(command, 0.24f)));
                reason = "Vertex trail lifetime changed.";
                return true;
            case "scale":
            case "transform.scale":
                // Scale has a floor of 0.1, so a request of 0.02 becomes 0.1.
                geometryManager.SetSelectionShapeScale(Mathf.Max(0.1f, ResolveAiFloat(command, 1f)));
                reason = "Shape scale changed.";
                return true;
            case "edgethickness":
            case "edges.thickness":
                // Edge thickness is clamped to 0.02..2.5, so 3 becomes 2.5 and 0 becomes 0.02.
                geometryManager.SetSelectionEdgeThicknessMultiplier(Mathf.Clamp(ResolveAiFloat(command, 1f), 0.02f, 2.5f));
                reason = "Edge thickness changed.";
                return true;
            case "effectspeed":
            case "effects.speed":
            case "edgeeffectspeed":
            case "edge.effectspeed":
            case "edges.effectspeed":
                // Every effect speed alias sets the same color cycle speed multiplier, clamped to
                // 0..4. Only the message differs: "edges.effectspeed" starts with "edge" and gets
                // the edge wording, while "effectspeed" and "effects.speed" get the generic one.
                geometryManager.SetSelectionColorCycleSpeedMultiplier(Mathf.Clamp(ResolveAiFloat(command, 1f), 0f, 4f));
                reason = property.StartsWith("edge", StringComparison.Ordinal) ? "Edge effect speed changed." : "Effect speed changed.";
                return true;
            case "hidden":
            case "transform.hidden":
                geometryManager.SetSelectionHidden(ResolveAiBool(command, false));
                reason = "Object hidden state changed.";
                return true;
            case "locked":
            case "transform.locked":
                geometryManager.SetSelectionLocked(ResolveAiBool(command, false));
                reason = "Object lock state changed.";
                return true;
            case "solo":
            case "selection.solo":
                // Solo ignores the command value and toggles isolation, so sending it twice
                // returns to the previous isolation state.
                geometryManager.ToggleSoloIsolationForSelection();
                reason = "Solo isolation toggled.";
                return true;
            case "ambient.pinned":
            case "environment.pinned":
                geometryManager.SetSelectionAmbientPinned(ResolveAiBool(command, true), true);
                reason = "Ambient pin state changed.";
                return true;
            case "ambient.opacity":
                geometryManager.SetSelectionAmbientOpacity(Mathf.Clamp01(ResolveAiFloat(command, geometryManager.GetSelectedShapeAmbientOpacity())));
                reason = "Ambient opacity changed.";
                return true;
            case "ambient.mode":
            case "environment.mode":
                geometryManager.SetAmbientModeEnabled(ResolveAiBool(command, true));
                reason = "Ambient mode changed.";
                return true;
            case "rotation.reset":
            case "rotation4d.reset":
                geometryManager.ResetSelection4DRotation();
                reason = "4D rotation reset.";
                return true;
            case "rotation.plane":
            case "rotation4d.plane":
            case "wplane":
                if (!TryResolveRotationPlane(command.value, command.floatValue, out RotationPlane4D plane))
                {
                    reason = "Unsupported rotation plane: " + command.value;
                    return false;
                }

                // The rotation plane is resolved like the effect modes, from value with floatValue
                // passed alongside. The setter receives true as its second argument.
                geometryManager.SetSelectionWRotationPlane(plane, true);
                reason = "4D plane changed to " + plane + ".";
                return true;
            case "edgemode":
            case "edges.visibilitymode":
                if (!TryResolveEdgeVisibilityMode(command.value, command.floatValue, out EdgeVisibilityMode visibilityMode))
                {
                    reason = "Unsupported edge visibility mode: " + command.value;
                    return false;
                }

                geometryManager.SetSelectionEdgeVisibilityMode(visibilityMode);
                reason = "Edge visibility changed to " + visibilityMode + ".";
                return true;
            case "faceramp.addstop":
            case "faces.ramp.addstop":
                // The face ramp and face palette entries add, remove or cycle through the manager
                // without reading a value. The hue and grayscale entries that follow act on
                // whichever stop or face is currently active.
                geometryManager.AddSelectionFaceRampStop();
                reason = "Face ramp stop added.";
                return true;
            case "faceramp.removestop":
            case "faces.ramp.removestop":
                geometryManager.RemoveSelectionFaceRampStop();
                reason = "Face ramp stop removed.";
                return true;
            case "faceramp.nextstop":
            case "faces.ramp.nextstop":
                geometryManager.CycleSelectionFaceRampActiveStop();
                reason = "Face ramp active stop changed.";
                return true;
            case "faceramp.hue":
            case "faces.ramp.hue":
                // The ramp stop hue wraps and the grayscale value is clamped to 0..1. Both read
                // the active stop's current value as ResolveAiFloat's second argument.
                geometryManager.SetSelectionFaceRampStopHue(Mathf.Repeat(ResolveAiFloat(command, geometryManager.GetSelectedFaceRampActiveStopHue()), 1f));
                reason = "Face ramp active stop hue changed.";
                return true;
            case "faceramp.grayscale":
            case "faces.ramp.grayscale":
                geometryManager.SetSelectionFaceRampStopGrayscale(Mathf.Clamp01(ResolveAiFloat(command, geometryManager.GetSelectedFaceRampActiveStopGrayscale())));
                reason = "Face ramp active stop grayscale changed.";
                return true;
            case "facepalette.addcolor":
            case "faces.palette.addcolor":
                geometryManager.AddSelectionFacePaletteColor();
                reason = "Face color slot added.";
                return true;
            case "facepalette.removecolor":
            case "faces.palette.removecolor":
                geometryManager.RemoveSelectionFacePaletteColor();
                reason = "Face color slot removed.";
                return true;
            case "facepalette.nextface":
            case "faces.palette.nextface":
                geometryManager.CycleSelectionFacePaletteActiveFace();
                reason = "Active face color slot changed.";
                return true;
            case "facepalette.hue":
            case "faces.palette.hue":
                geometryManager.SetSelectionFacePaletteActiveFaceHue(Mathf.Repeat(ResolveAiFloat(command, geometryManager.GetSelectedFacePaletteActiveFaceHue()), 1f));
                reason = "Active face color hue changed.";
                return true;
            case "facepalette.grayscale":
            case "faces.palette.grayscale":
                geometryManager.SetSelectionFacePaletteActiveFaceGrayscale(Mathf.Clamp01(ResolveAiFloat(command, geometryManager.GetSelectedFacePaletteActiveFaceGrayscale())));
                reason = "Active face color grayscale changed.";
                return true;
            case "meshcontinuity":
            case "geometry.meshcontinuity":
                // Mesh and color continuity are clamped to 0..1 and use the selection's current
                // continuity as the second argument to ResolveAiFloat.
                geometryManager.SetSelectionDuocylinderSurfaceContinuity(Mathf.Clamp01(ResolveAiFloat(command, geometryManager.GetSelectedShapeMeshContinuity())));
                reason = "Mesh continuity changed.";
                return true;
            case "colorcontinuity":
            case "geometry.colorcontinuity":
                geometryManager.SetSelectionDuocylinderColorContinuity(Mathf.Clamp01(ResolveAiFloat(command, geometryManager.GetSelectedShapeColorContinuity())));
                reason = "Color continuity changed.";
                return true;
            case "texture.next":
            case "surface.texture.next":
                geometryManager.SelectNextSurfaceTextureForSelection();
                reason = "Surface texture advanced.";
                return true;
            case "texture.previous":
            case "surface.texture.previous":
                geometryManager.SelectPreviousSurfaceTextureForSelection();
                reason = "Surface texture moved back.";
                return true;
            case "texture.clear":
            case "surface.texture.clear":
                // Clearing the texture selects index 0. The clear case is expressed as that slot.
                geometryManager.SetSelectionSurfaceTextureByIndex(0);
                reason = "Surface texture cleared.";
                return true;
            case "texture":
            case "texture.selection":
            case "surface.texture":
            case "surface.texture.selection":
                // These property names defer to the texture handler, which accepts a named token
                // or a numeric index.
                return TryApplyAiSurfaceTexture(command, out reason);
            default:
            {
                // Fallback: the raw property is tried as an automation parameter id and the value
                // is written directly to the selected object's runtime id. Because both calls
                // share the reason out parameter, a failure returns the message of whichever call
                // failed first.
                if (TryResolveAiAutomationParameterId(command.property, out string parameterId))
                {
                    int runtimeId = geometryManager.GetSelectedAutomationObjectRuntimeId();
                    if (!TryResolveAiCatalogValue(parameterId, command, out float value, out reason)
                        || !geometryManager.TryApplyAutomationValue(runtimeId, parameterId, value, out reason))
                    {
                        return false;
                    }

                    reason = parameterId + " changed.";
                    return true;
                }

                reason = "Unsupported AI property: " + command.property;
                return false;
            }
        }
    }

    /// <summary>
    /// Sets the selection's surface texture. A non-blank value is matched as a token and never
    /// falls back to the index, so an unknown token fails. Only when value is blank is floatValue
    /// rounded to an index, so 2.6 selects index 3. The message reads the resulting label back from
    /// the manager.
    /// </summary>
    private bool TryApplyAiSurfaceTexture(AiShapeCommand command, out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Object editor unavailable.";
            return false;
        }

        string textureToken = command.value;
        if (!string.IsNullOrWhiteSpace(textureToken))
        {
            if (geometryManager.SetSelectionSurfaceTextureByToken(textureToken))
            {
                reason = "Surface texture set to " + geometryManager.GetSelectedSurfaceTextureLabel() + ".";
                return true;
            }

            reason = "Unsupported surface texture: " + textureToken;
            return false;
        }

        geometryManager.SetSelectionSurfaceTextureByIndex(Mathf.RoundToInt(command.floatValue));
        reason = "Surface texture set to " + geometryManager.GetSelectedSurfaceTextureLabel() + ".";
        return true;
    }

    /// <summary>
    /// Steps an enumerated property of the selection to its next option instead of setting a value.
    /// It needs a selection and records undo before the switch. A blank or unknown property is not
    /// checked in advance, so it records undo and then fails in the default branch.
    /// </summary>
    private bool TryApplyAiCycleProperty(AiShapeCommand command, out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Object editor unavailable.";
            return false;
        }

        if (geometryManager.GetSelectionCount() <= 0)
        {
            reason = "Select an object before cycling properties.";
            return false;
        }

        string property = NormalizePropertyName(command.property);
        geometryManager.RecordObjectLayoutUndoState();

        switch (property)
        {
            case "faces.effectmode":
            case "faceeffect":
                geometryManager.CycleSelectionFaceColorEffectMode();
                reason = "Face effect cycled.";
                return true;
            case "edges.effectmode":
            case "edgeeffect":
                geometryManager.CycleSelectionEdgeColorEffectMode();
                reason = "Edge effect cycled.";
                return true;
            case "edges.visibilitymode":
            case "edgemode":
                geometryManager.CycleSelectionEdgeVisibilityMode();
                reason = "Edge visibility cycled.";
                return true;
            case "faceramp.stop":
            // Several aliases here, such as "faceramp.nextstop", overlap with set_property names
            // and call the same cycle methods, so either command type gives the same result.
            case "faces.ramp.stop":
            case "faceramp.nextstop":
                geometryManager.CycleSelectionFaceRampActiveStop();
                reason = "Face ramp active stop cycled.";
                return true;
            case "facepalette.face":
            case "faces.palette.face":
            case "facepalette.nextface":
                geometryManager.CycleSelectionFacePaletteActiveFace();
                reason = "Face palette active face cycled.";
                return true;
            case "texture.selection":
            case "surface.texture":
            case "texture":
                geometryManager.SelectNextSurfaceTextureForSelection();
                reason = "Surface texture cycled.";
                return true;
            default:
                reason = "Unsupported cycle_property target: " + command.property;
                return false;
        }
    }

    /// <summary>
    /// Adds an automation track for the selected object. The parameter id is resolved and looked up
    /// in the catalog, then the duration, the value range and the curve preset are settled before
    /// TryAddTrackForSelected creates the track. After that the clip's loop mode is updated and
    /// other tracks for the same parameter are disabled.
    /// </summary>
    private bool TryApplyAiCreateTrack(AiShapeCommand command, out string reason)
    {
        if (!TryResolveAiAutomationParameterId(command.parameterId, out string parameterId))
        {
            reason = "AI create_track command is missing parameterId.";
            return false;
        }

        if (!ShapeAutomationParameterCatalog.TryGet(parameterId, out ShapeAutomationParameterDefinition definition))
        {
            reason = "Unknown automation parameter: " + command.parameterId;
            return false;
        }

        // A positive durationSeconds is used as given. Zero or a negative value defers to
        // ReadDuration, called with 5.
        float duration = command.durationSeconds > 0f ? command.durationSeconds : ReadDuration(5f);
        float minValue = command.minValue;
        float maxValue = command.maxValue;
        // A range where both ends are approximately zero counts as unspecified and is replaced by
        // the catalog range, or by 0..1 for Bool parameters. A 0..0 range therefore cannot be
        // requested explicitly, while 0..10 is kept.
        if (Mathf.Approximately(minValue, 0f) && Mathf.Approximately(maxValue, 0f))
        {
            minValue = definition.minValue;
            maxValue = definition.maxValue;
            if (definition.valueKind == ShapeAutomationValueKind.Bool)
            {
                minValue = 0f;
                maxValue = 1f;
            }
        }

        // Both ends are coerced through the definition after defaulting, so requested values
        // outside the parameter's allowed range go through Coerce before the track is built.
        minValue = definition.Coerce(minValue);
        maxValue = definition.Coerce(maxValue);

        // Sine is passed as the second argument here. TryApplyAiEditTrack passes the current
        // selectedCurvePreset in the same position.
        ShapeAutomationCurvePreset preset = ResolveCurvePreset(command.curvePreset, ShapeAutomationCurvePreset.Sine);
        if (!TryAddTrackForSelected(parameterId, minValue, maxValue, duration, preset, out reason))
        {
            return false;
        }

        // These steps need currentClip, so they run only when it is set after the track is added.
        // The loop mode resolves against the clip's existing mode.
        if (currentClip != null)
        {
            currentClip.loopMode = ResolveLoopMode(command.loopMode, currentClip.loopMode);
            int disabledCount = DisableConflictingTracksForParameter(currentClip, parameterId);
            if (disabledCount > 0)
            {
                // The count of disabled tracks is appended to the message with pluralization, for
                // example " Disabled 1 conflicting track." or " Disabled 2 conflicting tracks.".
                reason = reason + " Disabled " + disabledCount + " conflicting track" + (disabledCount == 1 ? string.Empty : "s") + ".";
            }
        }

        return true;
    }

    /// <summary>
    /// Edits the track chosen by TryFocusAiTrack. It can change the range, pin a fixed value, set
    /// the clip duration, rebuild the curve from a preset, and set the enabled, muted or solo
    /// flags. The steps run in that order, so later ones see the range that earlier ones settled.
    /// </summary>
    private bool TryApplyAiEditTrack(AiShapeCommand command, out string reason)
    {
        if (!TryFocusAiTrack(command, out ShapeAutomationTrack track, out reason))
        {
            return false;
        }

        // Undo is recorded only after a track has been found, so a failed focus leaves undo
        // history unchanged.
        RecordAutomationUndoState();

        if (ShapeAutomationParameterCatalog.TryGet(track.parameterId, out ShapeAutomationParameterDefinition definition))
        {
            // As in create_track, a range of 0..0 means "leave the range alone". If either end is
            // non-zero, both are replaced and coerced, so min 0 with max 5 becomes 0..5.
            if (!Mathf.Approximately(command.minValue, 0f) || !Mathf.Approximately(command.maxValue, 0f))
            {
                track.minValue = definition.Coerce(command.minValue);
                track.maxValue = definition.Coerce(command.maxValue);
            }

            // A value that resolves through the catalog pins the track to that single value,
            // overriding any range set just above. The resolver's reason is discarded, so a value
            // that does not resolve just skips this step.
            if (!string.IsNullOrWhiteSpace(command.value)
                && TryResolveAiCatalogValue(track.parameterId, command, out float fixedValue, out _))
            {
                track.minValue = definition.Coerce(fixedValue);
                track.maxValue = definition.Coerce(fixedValue);
            }

            // This step runs only when the parameter was found in the catalog. It keeps minValue
            // at or below maxValue by swapping, so min 5 with max 2 becomes 2..5 before any preset
            // curve is built from the range.
            if (track.maxValue < track.minValue)
            {
                (track.minValue, track.maxValue) = (track.maxValue, track.minValue);
            }
        }

        // A positive duration changes the whole clip, not just this track. It has a floor of 0.001
        // seconds and is mirrored into the duration input field.
        if (command.durationSeconds > 0f && currentClip != null)
        {
            currentClip.durationSeconds = Mathf.Max(0.001f, command.durationSeconds);
            SyncDurationInput(currentClip.durationSeconds);
        }

        if (!string.IsNullOrWhiteSpace(command.curvePreset))
        {
            ShapeAutomationCurvePreset preset = ResolveCurvePreset(command.curvePreset, selectedCurvePreset);
            // Applying a preset replaces the track's curve with a new one spanning the final min
            // and max, so earlier hand-placed keys are not kept. The preset also becomes the
            // panel's selected preset.
            track.curve = ShapeAutomationTrack.CreatePresetCurve(preset, track.minValue, track.maxValue);
            selectedCurvePreset = preset;
        }

        // The value also doubles as a state keyword. Tokens that match none of the enable, mute or
        // solo words leave the track's flags unchanged.
        if (!string.IsNullOrWhiteSpace(command.value))
        {
            string valueToken = NormalizeToken(command.value);
            if (valueToken == "enabled" || valueToken == "enable" || valueToken == "on")
            {
                track.enabled = true;
            }
            else if (valueToken == "disabled" || valueToken == "disable" || valueToken == "off")
            {
                track.enabled = false;
            }
            else if (valueToken == "mute" || valueToken == "muted")
            {
                track.muted = true;
            }
            else if (valueToken == "unmute" || valueToken == "unmuted")
            {
                track.muted = false;
            }
            else if (valueToken == "solo")
            {
                track.solo = true;
            }
            else if (valueToken == "unsolo")
            {
                track.solo = false;
            }
        }

        // The curve selection is cleared after every edit because the curve may have been rebuilt
        // above, and a held key selection could then refer to keys that are gone.
        ResetCurveSelection();
        reason = "Track edited: " + track.parameterId + ".";
        return true;
    }
}
