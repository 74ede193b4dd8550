/*
 * Refreshes every inspector control in the VR quick menu from the current selection state. One
 * method reads each property of the selected shape from the geometry manager and derives flags
 * from them, such as which visual layers are drawn, which face or edge colour effect is active and
 * which shape-specific controls apply. It then pushes labels, interactable states and slider or
 * hue wheel values into the UI. Values are written with the no-notify setters while a suppression
 * flag is raised, so the refresh does not trigger the change handlers. After that pass,
 * conditional visibility is applied, a layout refresh is scheduled only if visibility changed, and
 * the ambient card is updated last.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using TMPro;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

public partial class VrQuickMenuController : MonoBehaviour
{
    /// <summary>
    /// Takes the selected object and the number of selected objects. A null object means nothing is
    /// selected, and a count above 1 adds a count suffix to many labels. Values are read fresh from
    /// the geometry manager on every call, so the method can be rerun at any time to bring the
    /// panel back in line with the scene. The status chips, sliders and system buttons are written
    /// directly from here.
    /// </summary>
    private void UpdateInspectorObjectControls(
        GameObject selected,
        int selectionCount)
    {
        // Without a geometry manager no object control can act, so the whole object controls root
        // is hidden. Every later step, including the system section, slider values and the ambient
        // card, is then skipped, and those controls keep whatever state the previous call left
        // them in.
        bool hasGeometryManager = geometryManager != null;
        if (inspectorObjectControlsRoot != null)
        {
            inspectorObjectControlsRoot.gameObject.SetActive(hasGeometryManager);
        }

        if (!hasGeometryManager)
        {
            return;
        }

        // A selection needs both a manager and a non-null object. Each per-shape getter below sits
        // behind this flag through short-circuit evaluation, so with nothing selected none of them
        // is called, and each flag falls back to false or a default mode.
        bool hasSelection = geometryManager != null && selected != null;
        // Appended to toggle labels when several objects are selected. For example, selectionCount
        // 3 gives " (3)", so the vertex button reads "Vertices: ON (3)". For a count of 0 or 1 the
        // suffix is empty and labels carry no count.
        string selectionSuffix = selectionCount > 1
            ? string.Format(" ({0})", selectionCount)
            : string.Empty;
        // With several objects selected, one value per property is shown next to the count suffix;
        // the code never shows a mixed state.
        bool verticesVisible = hasSelection && geometryManager.GetSelectedShapeVerticesVisible();
        bool edgesVisible = hasSelection && geometryManager.GetSelectedShapeEdgesVisible();
        // Falls back to All without a selection. This value is used only to build the edge
        // visibility status chip further down.
        EdgeVisibilityMode edgeVisibilityMode = hasSelection
            ? geometryManager.GetSelectedShapeEdgeVisibilityMode()
            : EdgeVisibilityMode.All;
        bool facesVisible = hasSelection && geometryManager.GetSelectedShapeFacesVisible();
        bool labelsVisible = hasSelection && geometryManager.GetSelectedShapeLabelsVisible();
        bool autoRotationEnabled = hasSelection && geometryManager.GetSelectedShapeAutoRotation();
        bool wanderEnabled = hasSelection && geometryManager.GetSelectedShapeAutoRotateWander();
        bool psychedelicEnabled = hasSelection && geometryManager.GetSelectedShapePsychedelicMode();
        bool smoothContinuousSurfaceEnabled = hasSelection && geometryManager.GetSelectedShapeSmoothContinuousSurface();
        // These support flags gate controls that only some shapes can use: the smooth surface
        // toggle, the honeycomb extent and spacing sliders, and the polytope slice source button.
        // Each flag already includes hasSelection.
        bool supportsSmoothContinuousSurface = hasSelection && geometryManager.GetSelectedShapeSupportsSmoothContinuousSurface();
        bool supportsHoneycombControls = hasSelection &&
                                         geometryManager.GetSelectedShapeSupportsHoneycombControls();
        bool supportsPolytopeSliceControls = hasSelection &&
                                             geometryManager.GetSelectedShapeSupportsPolytopeSliceControls();
        // The face colour effect is a single mode value. The per-effect flags below each compare
        // against it, so switching to a new mode turns the previous effect's button label to OFF
        // on the next refresh.
        FaceColorEffectMode faceColorEffectMode = hasSelection
            ? geometryManager.GetSelectedShapeFaceColorEffectMode()
            : FaceColorEffectMode.Off;
        bool faceHueOrbitEnabled = hasSelection && faceColorEffectMode == FaceColorEffectMode.HueOrbit;
        bool faceStrobeEnabled = hasSelection && faceColorEffectMode == FaceColorEffectMode.SolidStrobe;
        bool faceGradientEnabled = hasSelection && faceColorEffectMode == FaceColorEffectMode.PastelGradient;
        bool prismaticWashEnabled = hasSelection && faceColorEffectMode == FaceColorEffectMode.PrismaticWash;
        // Spectral filament has its own getter rather than being one of the face modes, so its ON
        // state is independent of the face effect mode.
        bool spectralFilamentEnabled = hasSelection && geometryManager.GetSelectedShapeSpectralFilamentPreset();
        bool faceRampEnabled = hasSelection && faceColorEffectMode == FaceColorEffectMode.ColorRamp;
        bool facePaletteEnabled = hasSelection && faceColorEffectMode == FaceColorEffectMode.FacePalette;
        // True for any face mode other than Off. Together with the colour cycle flag, it decides
        // whether the shared speed slider has any effect on faces.
        bool faceEffectEnabled = hasSelection && faceColorEffectMode != FaceColorEffectMode.Off;
        bool hiddenEnabled = hasSelection && geometryManager.GetSelectedShapeHidden();
        bool lockedEnabled = hasSelection && geometryManager.GetSelectedShapeLocked();
        bool soloedEnabled = hasSelection && geometryManager.GetSelectedShapeSoloed();

        // Read once and shared by the edge effect picker, the pulse and spectrum preset buttons
        // and the edge effect status chip. It falls back to Off with no selection.
        EdgeColorEffectMode edgeColorEffectMode = hasSelection
            ? geometryManager.GetSelectedShapeEdgeColorEffectMode()
            : EdgeColorEffectMode.Off;
        // An edge effect only counts toward the speed slider while edges are actually drawn. A
        // selected shape with edges hidden and edge mode SolidStrobe therefore leaves this flag
        // false.
        bool edgeStrobeEnabled = hasSelection && edgesVisible &&
                                 edgeColorEffectMode != EdgeColorEffectMode.Off;
        bool faceEffectUsesSpeedSlider = hasSelection && facesVisible &&
                                         (psychedelicEnabled || faceEffectEnabled);
        // The shared colour speed slider is active if either edges or faces consume it. Example:
        // edges hidden, faces visible, face mode HueOrbit gives false || true = active. Faces
        // hidden with only Color Cycle on, and no edge effect, gives inactive.
        bool colorSpeedSliderActive = edgeStrobeEnabled || faceEffectUsesSpeedSlider;

        // The title text is cleared and hidden on every refresh, so text written to it elsewhere
        // does not survive the next call.
        if (inspectorObjectControlsTitleText != null)
        {
            inspectorObjectControlsTitleText.text = string.Empty;
            inspectorObjectControlsTitleText.gameObject.SetActive(false);
        }

        // Each call passes a button, its label, the text to show and whether the button is
        // interactable. Undo is enabled only while the manager reports a layout change that can be
        // undone.
        SetInspectorObjectControlButton(
            inspectorUndoButton,
            inspectorUndoLabel,
            geometryManager != null && geometryManager.CanUndoLastObjectLayoutChange() ?
            $"Undo Edit" : "Undo Edit",
            geometryManager != null && geometryManager.CanUndoLastObjectLayoutChange());
        // Duplicate needs a selection.
        SetInspectorObjectControlButton(
            inspectorAddCopyButton,
            inspectorAddCopyLabel,
            hasSelection ? $"Duplicate" : "Duplicate",
            hasSelection);
        // Select All needs at least two loaded shapes. With a single shape loaded, this button and
        // Delete All below stay disabled.
        SetInspectorObjectControlButton(
            inspectorSelectAllButton,
            inspectorSelectAllLabel,
            geometryManager != null ? "Select All" : "Select All",
            geometryManager != null && geometryManager.GetLoadedShapeCount() > 1);
        // Clear Extra only makes sense with more than one object selected, so a single selection
        // disables it.
        SetInspectorObjectControlButton(
            inspectorClearExtraButton,
            inspectorClearExtraLabel,
            geometryManager != null ? "Clear Extra" : "Clear Extra",
            geometryManager != null && selectionCount > 1);
        // The label changes with the count: one selected object shows "Delete Object", two or more
        // show "Delete Selection", and no selection shows a disabled "Delete".
        SetInspectorObjectControlButton(
            inspectorDeleteSelectionButton,
            inspectorDeleteSelectionLabel,
            hasSelection
                ? selectionCount > 1 ? "Delete Selection" : "Delete Object"
                : "Delete",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorDeleteAllButton,
            inspectorDeleteAllLabel,
            geometryManager != null ? "Delete All" : "Delete All",
            geometryManager != null && geometryManager.GetLoadedShapeCount() > 1);
        // Environment state is read once here and reused by the recall, pin, save and preset
        // buttons that follow.
        bool environmentRecallEnabled = geometryManager != null &&
                                        geometryManager.GetAmbientModeEnabled();
        bool selectedShapeAmbientPinned = hasSelection &&
                                          geometryManager.GetSelectedShapeAmbientPinned();
        // Zero without a manager. With 4 loaded shapes, the save buttons read "Save Layout (4)"
        // and "Save Preset (4)". At zero, the count is dropped from both labels and both buttons
        // are disabled.
        int environmentObjectCount = geometryManager != null
            ? geometryManager.GetLoadedShapeCount()
            : 0;
        SetInspectorObjectControlButton(
            inspectorEnvironmentRecallButton,
            inspectorEnvironmentRecallLabel,
            environmentRecallEnabled ? "Environment Recall: ON" : "Environment Recall: OFF",
            geometryManager != null);
        // A pinned selection gets a confirming label; otherwise the button offers to pin. Both
        // wordings carry the selection count suffix, and the button is pressable whenever
        // something is selected.
        SetInspectorObjectControlButton(
            inspectorAmbientPinButton,
            inspectorAmbientPinLabel,
            hasSelection
                ? selectedShapeAmbientPinned ? $"Pinned for Recall{selectionSuffix}" : $"Pin Selected{selectionSuffix}"
                : "Pin Selected",
            hasSelection);
        // Unpin is interactable only while the selection reports itself pinned. An unpinned
        // selection still shows the text but cannot press it.
        SetInspectorObjectControlButton(
            inspectorAmbientUnpinButton,
            inspectorAmbientUnpinLabel,
            hasSelection ? $"Unpin Selected{selectionSuffix}" : "Unpin Selected",
            selectedShapeAmbientPinned);
        SetInspectorObjectControlButton(
            inspectorAmbientSaveLayoutButton,
            inspectorAmbientSaveLayoutLabel,
            environmentObjectCount > 0 ? $"Save Layout ({environmentObjectCount})" : "Save Layout",
            geometryManager != null && environmentObjectCount > 0);
        // Restore is enabled only when the manager holds a saved layout.
        SetInspectorObjectControlButton(
            inspectorAmbientRestoreButton,
            inspectorAmbientRestoreLabel,
            "Restore Layout",
            geometryManager != null && geometryManager.HasSavedAmbientLayout());
        SetInspectorObjectControlButton(
            inspectorEnvironmentPresetSaveButton,
            inspectorEnvironmentPresetSaveLabel,
            environmentObjectCount > 0 ? $"Save Preset ({environmentObjectCount})" : "Save Preset",
            geometryManager != null && environmentObjectCount > 0);
        // Preset restore needs at least one stored favourite environment.
        SetInspectorObjectControlButton(
            inspectorEnvironmentPresetRestoreButton,
            inspectorEnvironmentPresetRestoreLabel,
            geometryManager != null && geometryManager.GetFavoriteEnvironmentCount() > 0
                ? "Restore Preset"
                : "Restore Preset",
            geometryManager != null && geometryManager.GetFavoriteEnvironmentCount() > 0);

        // The count appears only for a multi-selection. Two selected objects give "Object (2
        // selected)"; one or none give "Object".
        if (inspectorObjectSectionTitleText != null)
        {
            inspectorObjectSectionTitleText.text = selectionCount > 1
                ? $"Object ({selectionCount} selected)"
                : "Object";
        }

        // Every rotation control, from the fold buttons to Reset 4D, shares this one gate.
        bool rotationControlsInteractive = hasSelection;
        if (inspectorRotationSectionTitleText != null)
        {
            inspectorRotationSectionTitleText.text = "Rotation";
        }

        // Both pair summaries come from helper builders and are rebuilt on every call, whether or
        // not anything is selected.
        if (inspectorRotationPairLabel != null)
        {
            inspectorRotationPairLabel.text =
                "3D Pair: " + Build3dRotatePairSummary() +
                "\n4D Pair: " + BuildRightStickFoldSummary();
        }

        // The fold buttons mark the active 4D rotation plane with a trailing asterisk. A shape
        // rotating in YW shows "XW", "YW *" and "ZW". The plane getter is reached only on the
        // hasSelection branch of the ternary.
        SetInspectorObjectControlButton(
            inspectorFoldXButton,
            inspectorFoldXLabel,
            hasSelection
                ? "XW" + (geometryManager.GetSelectedShapeWRotationPlane() == RotationPlane4D.XW ? " *" : string.Empty)
                : "XW",
            rotationControlsInteractive);
        SetInspectorObjectControlButton(
            inspectorFoldYButton,
            inspectorFoldYLabel,
            hasSelection
                ? "YW" + (geometryManager.GetSelectedShapeWRotationPlane() == RotationPlane4D.YW ? " *" : string.Empty)
                : "YW",
            rotationControlsInteractive);
        SetInspectorObjectControlButton(
            inspectorFoldZButton,
            inspectorFoldZLabel,
            hasSelection
                ? "ZW" + (geometryManager.GetSelectedShapeWRotationPlane() == RotationPlane4D.ZW ? " *" : string.Empty)
                : "ZW",
            rotationControlsInteractive);
        // Cycle Pair and Reset 4D carry fixed labels and depend only on the selection.
        SetInspectorObjectControlButton(
            inspectorFoldPairCycleButton,
            inspectorFoldPairCycleLabel,
            "Cycle Pair",
            rotationControlsInteractive);
        SetInspectorObjectControlButton(
            inspectorReset4dButton,
            inspectorReset4dLabel,
            "Reset 4D",
            rotationControlsInteractive);

        // The visual section title is fixed text.
        if (inspectorVisualSectionTitleText != null)
        {
            inspectorVisualSectionTitleText.text = "Visuals";
        }

        // The layer toggle buttons stay pressable whenever something is selected, so a hidden
        // layer can always be switched back on. Each label shows the current state plus the count
        // suffix.
        SetInspectorObjectControlButton(
            inspectorVerticesButton,
            inspectorVerticesLabel,
            hasSelection ? $"Vertices: {(verticesVisible ? "ON" : "OFF")}{selectionSuffix}" : "Vertices",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorEdgesButton,
            inspectorEdgesLabel,
            hasSelection ? $"Edges: {(edgesVisible ? "ON" : "OFF")}{selectionSuffix}" : "Edges",
            hasSelection);
        // Edge view mode only matters while edges are drawn. It is disabled when edges are off,
        // even with a selection.
        SetInspectorObjectControlButton(
            inspectorEdgeVisibilityModeButton,
            inspectorEdgeVisibilityModeLabel,
            hasSelection
                ? $"Edge View: {geometryManager.GetSelectedShapeEdgeVisibilityModeLabel()}"
                : "Edge View",
            hasSelection && edgesVisible);
        SetInspectorObjectControlButton(
            inspectorFacesButton,
            inspectorFacesLabel,
            hasSelection ? $"Faces: {(facesVisible ? "ON" : "OFF")}{selectionSuffix}" : "Faces",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorLabelsButton,
            inspectorLabelsLabel,
            hasSelection ? $"Labels: {(labelsVisible ? "ON" : "OFF")}{selectionSuffix}" : "Labels",
            hasSelection);
        // The auto-rotate and wander labels follow the same ON/OFF pattern as the layer toggles.
        SetInspectorObjectControlButton(
            inspectorAutoRotateButton,
            inspectorAutoRotateLabel,
            hasSelection ? $"Auto: {(autoRotationEnabled ? "ON" : "OFF")}{selectionSuffix}" : "Auto-Rotate",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorAutoRotateWanderButton,
            inspectorAutoRotateWanderLabel,
            hasSelection ? $"Wander: {(wanderEnabled ? "ON" : "OFF")}{selectionSuffix}" : "Wander Motion",
            hasSelection);
        // Wander plane buttons respond only while wander is on for the selection.
        UpdateInspectorWanderPlaneButtons(hasSelection && wanderEnabled);
        // Raised before any slider or wheel value is written, and every write up to the point
        // where it is cleared uses a no-notify setter. The early return above comes before this
        // line, so that path never leaves the flag set.
        suppressInspectorSliderCallbacks = true;
        if (inspectorAutoRotateSpeedSlider != null)
        {
            // The fixed speed slider is editable only with auto rotation on and wander off. With
            // wander on, the wander minimum and maximum sliders below are the enabled ones
            // instead.
            SetSliderCardInteractive(inspectorAutoRotateSpeedSlider, hasSelection && autoRotationEnabled && !wanderEnabled);
            // Without a selection, the slider shows a fallback of 1. Each slider below follows the
            // same pattern: the getter value with a selection, a fixed fallback without one.
            inspectorAutoRotateSpeedSlider.SetValueWithoutNotify(
                hasSelection ? geometryManager.GetSelectedShapeAutoRotateSpeed() : 1f);
        }

        if (inspectorWanderMinSpeedSlider != null)
        {
            // All six wander sliders share one gate, selection plus wander, so they enable and
            // disable together.
            SetSliderCardInteractive(inspectorWanderMinSpeedSlider, hasSelection && wanderEnabled);
            inspectorWanderMinSpeedSlider.SetValueWithoutNotify(
                hasSelection
                    ? geometryManager.GetSelectedShapeAutoRotateWanderMinSpeed()
                    : 0.18f);
        }

        if (inspectorWanderMaxSpeedSlider != null)
        {
            SetSliderCardInteractive(inspectorWanderMaxSpeedSlider, hasSelection && wanderEnabled);
            inspectorWanderMaxSpeedSlider.SetValueWithoutNotify(
                hasSelection
                    ? geometryManager.GetSelectedShapeAutoRotateWanderMaxSpeed()
                    : 3.35f);
        }

        if (inspectorWanderMinColorSpeedSlider != null)
        {
            SetSliderCardInteractive(inspectorWanderMinColorSpeedSlider, hasSelection && wanderEnabled);
            // Colour cycle speeds pass through GeometryManager.EvaluateWanderColorSpeedSliderValue
            // before being shown, so the slider position is a mapped value, not the raw speed. The
            // fallback speed is mapped the same way, so both branches land on the same slider
            // scale.
            inspectorWanderMinColorSpeedSlider.SetValueWithoutNotify(
                hasSelection
                    ? GeometryManager.EvaluateWanderColorSpeedSliderValue(
                        geometryManager.GetSelectedShapeAutoRotateWanderMinColorCycleSpeed())
                    : GeometryManager.EvaluateWanderColorSpeedSliderValue(0.15f));
        }

        if (inspectorWanderMaxColorSpeedSlider != null)
        {
            SetSliderCardInteractive(inspectorWanderMaxColorSpeedSlider, hasSelection && wanderEnabled);
            inspectorWanderMaxColorSpeedSlider.SetValueWithoutNotify(
                hasSelection
                    ? GeometryManager.EvaluateWanderColorSpeedSliderValue(
                        geometryManager.GetSelectedShapeAutoRotateWanderMaxColorCycleSpeed())
                    : GeometryManager.EvaluateWanderColorSpeedSliderValue(2f));
        }

        if (inspectorWanderMinTargetSecondsSlider != null)
        {
            SetSliderCardInteractive(inspectorWanderMinTargetSecondsSlider, hasSelection && wanderEnabled);
            inspectorWanderMinTargetSecondsSlider.SetValueWithoutNotify(
                hasSelection
                    ? geometryManager.GetSelectedShapeAutoRotateWanderMinTargetSeconds()
                    : 1.6f);
        }

        if (inspectorWanderMaxTargetSecondsSlider != null)
        {
            SetSliderCardInteractive(inspectorWanderMaxTargetSecondsSlider, hasSelection && wanderEnabled);
            inspectorWanderMaxTargetSecondsSlider.SetValueWithoutNotify(
                hasSelection
                    ? geometryManager.GetSelectedShapeAutoRotateWanderMaxTargetSeconds()
                    : 4.8f);
        }

        if (inspectorShapeScaleSlider != null)
        {
            SetSliderCardInteractive(inspectorShapeScaleSlider, hasSelection);
            inspectorShapeScaleSlider.SetValueWithoutNotify(
                hasSelection ? geometryManager.GetSelectedShapeScale() : 1f);
        }

        if (inspectorVertexSizeSlider != null)
        {
            // The vertex size and opacity sliders are editable only while vertices are drawn. They
            // still show the stored value when vertices are hidden.
            SetSliderCardInteractive(inspectorVertexSizeSlider, hasSelection && verticesVisible);
            inspectorVertexSizeSlider.SetValueWithoutNotify(
                hasSelection ? geometryManager.GetSelectedShapeVertexSizeMultiplier() : 1f);
        }

        if (inspectorVertexOpacitySlider != null)
        {
            SetSliderCardInteractive(inspectorVertexOpacitySlider, hasSelection && verticesVisible);
            inspectorVertexOpacitySlider.SetValueWithoutNotify(
                hasSelection ? geometryManager.GetSelectedShapeVertexOpacity() : 1f);
        }

        if (inspectorVertexTrailLifetimeSlider != null)
        {
            // Trail lifetime is editable only when vertices are drawn and the current vertex
            // effect uses trails. If either earlier condition fails, the trail getter is skipped
            // through short-circuit evaluation.
            bool vertexTrailLifetimeEnabled = hasSelection &&
                                              verticesVisible &&
                                              geometryManager.GetSelectedShapeVertexEffectUsesTrails();
            SetSliderCardInteractive(inspectorVertexTrailLifetimeSlider, vertexTrailLifetimeEnabled);
            inspectorVertexTrailLifetimeSlider.SetValueWithoutNotify(
                hasSelection
                    ? geometryManager.GetSelectedShapeVertexTrailLifetime()
                    : 0.24f);
        }

        if (inspectorEdgeThicknessSlider != null)
        {
            // Edge thickness follows edge visibility, in the same way the vertex sliders follow
            // vertex visibility.
            SetSliderCardInteractive(inspectorEdgeThicknessSlider, hasSelection && edgesVisible);
            inspectorEdgeThicknessSlider.SetValueWithoutNotify(
                hasSelection ? geometryManager.GetSelectedShapeEdgeThicknessMultiplier() : 1f);
        }

        if (inspectorHoneycombExtentSlider != null)
        {
            // Honeycomb sliders key off the support flag, which already includes hasSelection. An
            // unsupported shape sees a disabled slider at its fallback; the extent fallback is the
            // integer 1.
            SetSliderCardInteractive(inspectorHoneycombExtentSlider, supportsHoneycombControls);
            inspectorHoneycombExtentSlider.SetValueWithoutNotify(
                supportsHoneycombControls ? geometryManager.GetSelectedHoneycombExtent() : 1);
        }

        if (inspectorHoneycombSpacingSlider != null)
        {
            SetSliderCardInteractive(inspectorHoneycombSpacingSlider, supportsHoneycombControls);
            inspectorHoneycombSpacingSlider.SetValueWithoutNotify(
                supportsHoneycombControls ? geometryManager.GetSelectedHoneycombSpacing() : 1f);
        }

        // The slice source label names the current source only for shapes that support slicing;
        // otherwise it shows the generic text, disabled.
        SetInspectorObjectControlButton(
            inspectorPolytopeSliceSourceButton,
            inspectorPolytopeSliceSourceLabel,
            supportsPolytopeSliceControls
                ? $"Slice Source: {geometryManager.GetSelectedPolytopeSliceSourceLabel()}"
                : "Slice Source",
            supportsPolytopeSliceControls);

        if (inspectorMeshContinuitySlider != null)
        {
            // Both continuity sliders depend only on facesVisible, which already implies a
            // selection, so the interactable state and the getter branch agree.
            SetSliderCardInteractive(inspectorMeshContinuitySlider, facesVisible);
            inspectorMeshContinuitySlider.SetValueWithoutNotify(
                hasSelection
                    ? geometryManager.GetSelectedShapeMeshContinuity()
                    : 0.72f);
        }

        if (inspectorColorContinuitySlider != null)
        {
            SetSliderCardInteractive(inspectorColorContinuitySlider, facesVisible);
            inspectorColorContinuitySlider.SetValueWithoutNotify(
                hasSelection
                    ? geometryManager.GetSelectedShapeColorContinuity()
                    : 0.2f);
        }

        // Color Cycle and Original Colors are pressable with any selection, whatever layers are
        // visible.
        SetInspectorObjectControlButton(
            inspectorPsychModeButton,
            inspectorPsychModeLabel,
            hasSelection ? $"Color Cycle: {(psychedelicEnabled ? "ON" : "OFF")}{selectionSuffix}" : "Color Cycle",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorOriginalPsychedelicPresetButton,
            inspectorOriginalPsychedelicPresetLabel,
            "Original Colors",
            hasSelection);
        // Vertex effects can be cycled only while vertices are drawn.
        SetInspectorObjectControlButton(
            inspectorVertexEffectCycleButton,
            inspectorVertexEffectCycleLabel,
            hasSelection
                ? $"Vertex FX: {geometryManager.GetSelectedShapeVertexEffectLabel()}{selectionSuffix}"
                : "Vertex FX",
            hasSelection && verticesVisible);
        // The picker buttons get the same gate and the same current mode as the cycle button, plus
        // the suffix, so the picker and the cycle label stay in step. Off is passed when nothing
        // is selected.
        UpdateInspectorVertexEffectPickerButtons(
            hasSelection && verticesVisible,
            hasSelection ? geometryManager.GetSelectedShapeVertexEffectMode() : VertexEffectMode.Off,
            selectionSuffix);
        // The edge effect cycle button and picker mirror the vertex pair, but are gated on edge
        // visibility.
        SetInspectorObjectControlButton(
            inspectorEdgeEffectCycleButton,
            inspectorEdgeEffectCycleLabel,
            hasSelection
                ? $"Edge FX: {geometryManager.GetSelectedShapeEdgeColorEffectLabel()}{selectionSuffix}"
                : "Edge FX",
            hasSelection && edgesVisible);
        UpdateInspectorEdgeEffectPickerButtons(
            hasSelection && edgesVisible,
            edgeColorEffectMode,
            selectionSuffix);
        // Each edge preset button reads ON only when the edge mode matches its own effect. For
        // example, mode RainbowEdges makes Spectrum Edges read "Spectrum Edges: ON" while Pulse
        // Edges shows its plain label. Both buttons are disabled while edges are hidden.
        SetInspectorObjectControlButton(
            inspectorEdgePsychedelicPresetButton,
            inspectorEdgePsychedelicPresetLabel,
            hasSelection && edgeColorEffectMode == EdgeColorEffectMode.SolidStrobe
                ? $"Pulse Edges: ON{selectionSuffix}"
                : "Pulse Edges",
            hasSelection && edgesVisible);
        SetInspectorObjectControlButton(
            inspectorRainbowEdgePresetButton,
            inspectorRainbowEdgePresetLabel,
            hasSelection && edgeColorEffectMode == EdgeColorEffectMode.RainbowEdges
                ? $"Spectrum Edges: ON{selectionSuffix}"
                : "Spectrum Edges",
            hasSelection && edgesVisible);
        // Smooth surface is interactable only for shapes that support it. A selected shape without
        // support shows "Smooth: N/A", disabled, and no selection shows the generic label.
        SetInspectorObjectControlButton(
            inspectorContinuousSmoothPresetButton,
            inspectorContinuousSmoothPresetLabel,
            hasSelection
                ? supportsSmoothContinuousSurface
                    ? $"Smooth: {(smoothContinuousSurfaceEnabled ? "ON" : "OFF")}{selectionSuffix}"
                    : "Smooth: N/A"
                : "Smooth Surface",
            supportsSmoothContinuousSurface);
        // Pastel Glass reflects the PastelGradient face mode. With no selection it falls back to a
        // different wording.
        SetInspectorObjectControlButton(
            inspectorPastelSmoothPresetButton,
            inspectorPastelSmoothPresetLabel,
            hasSelection ? $"Pastel Glass: {(faceGradientEnabled ? "ON" : "OFF")}{selectionSuffix}" : "Pastel Color",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorSpectralFilamentPresetButton,
            inspectorSpectralFilamentPresetLabel,
            hasSelection ? $"Spectral Filament: {(spectralFilamentEnabled ? "ON" : "OFF")}{selectionSuffix}" : "Spectral Filament",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorPrismaticWashButton,
            inspectorPrismaticWashLabel,
            hasSelection ? $"Prismatic Colors: {(prismaticWashEnabled ? "ON" : "OFF")}{selectionSuffix}" : "Prismatic Colors",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorFaceHueOrbitButton,
            inspectorFaceHueOrbitLabel,
            hasSelection ? $"Face Orbit: {(faceHueOrbitEnabled ? "ON" : "OFF")}{selectionSuffix}" : "Face Orbit",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorFaceStrobeButton,
            inspectorFaceStrobeLabel,
            hasSelection ? $"Face Strobe: {(faceStrobeEnabled ? "ON" : "OFF")}{selectionSuffix}" : "Face Strobe",
            hasSelection);
        // The face effect cycle and picker need only a selection, not visible faces, unlike the
        // vertex and edge equivalents.
        SetInspectorObjectControlButton(
            inspectorFaceEffectCycleButton,
            inspectorFaceEffectCycleLabel,
            hasSelection
                ? $"Face FX: {geometryManager.GetSelectedShapeFaceColorEffectLabel()}{selectionSuffix}"
                : "Face FX",
            hasSelection);
        UpdateInspectorFaceEffectPickerButtons(
            hasSelection,
            faceColorEffectMode,
            selectionSuffix);
        // Without a selection, the palette and ramp counts fall back to 1 and the active indices
        // to 0, which keeps the slot and stop counters well formed.
        int facePaletteFaceCount = hasSelection ? geometryManager.GetSelectedFacePaletteFaceCount() : 1;
        int facePaletteActiveFaceIndex = hasSelection ? geometryManager.GetSelectedFacePaletteActiveFaceIndex() : 0;
        int faceRampStopCount = hasSelection ? geometryManager.GetSelectedFaceRampStopCount() : 1;
        int faceRampActiveStopIndex = hasSelection ? geometryManager.GetSelectedFaceRampActiveStopIndex() : 0;
        SetInspectorObjectControlButton(
            inspectorFaceRampButton,
            inspectorFaceRampLabel,
            hasSelection ? $"Face Gradient: {(faceRampEnabled ? "ON" : "OFF")}{selectionSuffix}" : "Face Gradient",
            hasSelection);
        // The counter is one-based. Active index 2 of 5 stops reads "Edit Stop 3/5", and Mathf.Max
        // keeps the denominator at least 1 if the count comes back as 0. Stepping through stops
        // needs gradient mode on.
        SetInspectorObjectControlButton(
            inspectorFaceRampNextStopButton,
            inspectorFaceRampNextStopLabel,
            hasSelection
                ? $"Edit Stop {faceRampActiveStopIndex + 1}/{Mathf.Max(1, faceRampStopCount)}"
                : "Edit Gradient Stop",
            hasSelection && faceRampEnabled);
        // Adding is capped at 250 stops. At 249 the label reads "Add Stop (249/250)" and is
        // enabled; at 250 it becomes "Max 250" and is disabled. Unlike stepping and removing,
        // adding does not require gradient mode to be on.
        SetInspectorObjectControlButton(
            inspectorFaceRampAddButton,
            inspectorFaceRampAddLabel,
            faceRampStopCount >= 250
                ? $"Max {250}"
                : $"Add Stop ({faceRampStopCount}/{250})",
            hasSelection && faceRampStopCount < 250);
        // Removing needs gradient mode on and more than one stop, so the last remaining stop can
        // never be removed from here.
        SetInspectorObjectControlButton(
            inspectorFaceRampRemoveButton,
            inspectorFaceRampRemoveLabel,
            "Remove Stop",
            hasSelection && faceRampEnabled && faceRampStopCount > 1);
        SetInspectorObjectControlButton(
            inspectorFacePaletteButton,
            inspectorFacePaletteLabel,
            hasSelection ? $"Face Slots: {(facePaletteEnabled ? "ON" : "OFF")}{selectionSuffix}" : "Face Color Slots",
            hasSelection);
        // Face slot counters follow the same one-based format as gradient stops. Index 0 of 4
        // slots reads "Edit Slot 1/4".
        SetInspectorObjectControlButton(
            inspectorFacePaletteNextFaceButton,
            inspectorFacePaletteNextFaceLabel,
            hasSelection
                ? $"Edit Slot {facePaletteActiveFaceIndex + 1}/{Mathf.Max(1, facePaletteFaceCount)}"
                : "Edit Face Slot",
            hasSelection && facePaletteEnabled);
        // Slots share the same cap of 250 and the same rule of not requiring the mode to add.
        SetInspectorObjectControlButton(
            inspectorFacePaletteAddButton,
            inspectorFacePaletteAddLabel,
            facePaletteFaceCount >= 250
                ? $"Max {250}"
                : $"Add Slot ({facePaletteFaceCount}/{250})",
            hasSelection && facePaletteFaceCount < 250);
        // As with stops, the last slot cannot be removed, and removal needs face slot mode on.
        SetInspectorObjectControlButton(
            inspectorFacePaletteRemoveButton,
            inspectorFacePaletteRemoveLabel,
            "Remove Slot",
            hasSelection && facePaletteEnabled && facePaletteFaceCount > 1);
        // The speed label text is rebuilt from which consumers are active, edges, faces or both.
        // The slider is interactable under the combined flag computed earlier and shows a fallback
        // of 1 without a selection.
        if (inspectorColorCycleSpeedSlider != null)
        {
            if (inspectorColorCycleSpeedLabel != null)
            {
                inspectorColorCycleSpeedLabel.text = BuildInspectorColorCycleSpeedLabel(edgeStrobeEnabled, faceEffectUsesSpeedSlider);
            }

            SetSliderCardInteractive(inspectorColorCycleSpeedSlider, colorSpeedSliderActive);
            inspectorColorCycleSpeedSlider.SetValueWithoutNotify(
                hasSelection ? geometryManager.GetSelectedShapeColorCycleSpeedMultiplier() : 1f);
        }

        // Hide and lock are pressable with any selection, so a hidden or locked object can always
        // be restored from here.
        SetInspectorObjectControlButton(
            inspectorHideButton,
            inspectorHideLabel,
            hasSelection ? $"Hide: {(hiddenEnabled ? "ON" : "OFF")}{selectionSuffix}" : "Hide",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorLockButton,
            inspectorLockLabel,
            hasSelection ? $"Lock: {(lockedEnabled ? "ON" : "OFF")}{selectionSuffix}" : "Lock",
            hasSelection);
        // The Solo label leaves out the count suffix, unlike the hide and lock labels above.
        SetInspectorObjectControlButton(
            inspectorSoloButton,
            inspectorSoloLabel,
            hasSelection ? $"Solo: {(soloedEnabled ? "ON" : "OFF")}" : "Solo",
            hasSelection);

        // The edge effect label is fetched again here for the status chip. Without a selection it
        // reads "Edge FX: Off".
        string edgeFxStatus = hasSelection
            ? $"Edge FX: {geometryManager.GetSelectedShapeEdgeColorEffectLabel()}"
            : "Edge FX: Off";
        // Status chips are addressed by fixed index, 0 through 10. Each gets its text and a flag
        // that, for simple toggles, is the shown state itself. Every flag is false without a
        // selection.
        SetInspectorStatusChip(0, $"Vertices: {(verticesVisible ? "On" : "Off")}", verticesVisible);
        SetInspectorStatusChip(1, $"Edges: {(edgesVisible ? "On" : "Off")}", edgesVisible);
        // Chip 2 is flagged only while edges are drawn, because the edge view mode has no visible
        // effect otherwise.
        SetInspectorStatusChip(2, BuildEdgeVisibilityStatusChip(edgeVisibilityMode), hasSelection && edgesVisible);
        SetInspectorStatusChip(3, $"Faces: {(facesVisible ? "On" : "Off")}", facesVisible);
        SetInspectorStatusChip(4, $"Labels: {(labelsVisible ? "On" : "Off")}", labelsVisible);
        SetInspectorStatusChip(5, $"Auto: {(autoRotationEnabled ? "On" : "Off")}", autoRotationEnabled);
        SetInspectorStatusChip(6, $"Cycle: {(psychedelicEnabled ? "On" : "Off")}", psychedelicEnabled);
        SetInspectorStatusChip(7, edgeFxStatus, hasSelection && edgeColorEffectMode != EdgeColorEffectMode.Off);
        SetInspectorStatusChip(8, $"Solo: {(soloedEnabled ? "On" : "Off")}", soloedEnabled);
        SetInspectorStatusChip(9, $"Hidden: {(hiddenEnabled ? "On" : "Off")}", hiddenEnabled);
        SetInspectorStatusChip(10, $"Locked: {(lockedEnabled ? "On" : "Off")}", lockedEnabled);

        if (inspectorAppearanceSectionTitleText != null)
        {
            // The appearance section title is built from the four layer visibility flags.
            inspectorAppearanceSectionTitleText.text = BuildInspectorAppearanceTitle(
                verticesVisible,
                edgesVisible,
                facesVisible,
                labelsVisible);
        }

        if (inspectorTextureSectionTitleText != null)
        {
            inspectorTextureSectionTitleText.text = "Surface Texture";
        }

        if (inspectorTextureCurrentLabel != null)
        {
            // The texture index is zero-based and shown one-based over the choice count. For
            // example, index 0 with 6 choices reads "1/6". Mathf.Max keeps the denominator at
            // least 1.
            string textureLabel = hasSelection ? geometryManager.GetSelectedSurfaceTextureLabel() : "Default";
            int textureIndex = hasSelection ? geometryManager.GetSelectedSurfaceTextureIndex() : 0;
            int textureCount = geometryManager != null ? geometryManager.GetSurfaceTextureChoiceCount() : 1;

            inspectorTextureCurrentLabel.text = $"Texture: {textureLabel}\n{textureIndex + 1}/{Mathf.Max(1, textureCount)} presets/custom";
        }

        if (inspectorTextureFolderLabel != null)
        {
            string folderSummary = geometryManager != null
                ? geometryManager.GetSurfaceTextureFolderSummary()
                : string.Empty;

            // A blank or whitespace-only summary falls back to a fixed folder hint. Otherwise the
            // summary is shown on its own lines after the heading.
            inspectorTextureFolderLabel.text = string.IsNullOrWhiteSpace(folderSummary)
                ? "Folders: Documents/4DShapesTextures"
                : "Folders:\n" + folderSummary;
        }

        // The texture choice list is rebuilt with the selection flag before the navigation buttons
        // below are set.
        RefreshInspectorTextureChoiceList(hasSelection);

        SetInspectorObjectControlButton(
            inspectorTexturePreviousButton,
            inspectorTexturePreviousLabel,
            "Prev Texture",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorTextureNextButton,
            inspectorTextureNextLabel,
            "Next Texture",
            hasSelection);
        // An index above 0 means a non-default texture is applied, so the button offers "Use
        // Default". At index 0 it just reads "Default", but stays pressable with any selection.
        SetInspectorObjectControlButton(
            inspectorTextureClearButton,
            inspectorTextureClearLabel,
            hasSelection && geometryManager.GetSelectedSurfaceTextureIndex() > 0 ? "Use Default" : "Default",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorTextureRefreshButton,
            inspectorTextureRefreshLabel,
            "Refresh Library",
            geometryManager != null);
        // The material preset buttons need a selection and keep fixed labels.
        SetInspectorObjectControlButton(
            inspectorTextureSilverButton,
            inspectorTextureSilverLabel,
            "Silver",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorTextureGoldButton,
            inspectorTextureGoldLabel,
            "Gold",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorTextureWoodButton,
            inspectorTextureWoodLabel,
            "Wood",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorTextureContourButton,
            inspectorTextureContourLabel,
            "Shiny Contour",
            hasSelection);
        SetInspectorObjectControlButton(
            inspectorTextureNeonGridButton,
            inspectorTextureNeonGridLabel,
            "Neon Grid",
            hasSelection);
        // The getter is called again here, so this label matches the spectral filament flag read
        // near the top of the method.
        SetInspectorObjectControlButton(
            inspectorTextureSpectralFilamentButton,
            inspectorTextureSpectralFilamentLabel,
            hasSelection && geometryManager.GetSelectedShapeSpectralFilamentPreset()
                ? "Spectral: ON"
                : "Spectral",
            hasSelection);
        // The import controls depend only on the manager, not the selection, so they stay usable
        // with nothing selected.
        SetInspectorObjectControlButton(
            inspectorTextureImportLatestButton,
            inspectorTextureImportLatestLabel,
            "Import Latest Texture Set",
            geometryManager != null);

        if (inspectorTextureUrlInput != null)
        {
            inspectorTextureUrlInput.interactable = geometryManager != null;
        }

        SetInspectorObjectControlButton(
            inspectorTextureImportUrlButton,
            inspectorTextureImportUrlLabel,
            "Import Texture URL",
            geometryManager != null);

        if (inspectorSystemSectionTitleText != null)
        {
            inspectorSystemSectionTitleText.text = "System";
        }

        // The system section repeats the Environment Recall toggle, using the same label logic as
        // the object section button, so both always read the same.
        SetInspectorObjectControlButton(
            inspectorAmbientModeButton,
            inspectorAmbientModeLabel,
            geometryManager != null && geometryManager.GetAmbientModeEnabled()
                ? "Environment Recall: ON"
                : "Environment Recall: OFF",
            geometryManager != null);
        // This save button is gated by the pinned shape count, while the object-section save
        // button above is gated by the loaded shape count. The two can differ in interactable
        // state.
        SetInspectorObjectControlButton(
            inspectorAmbientSaveButton,
            inspectorAmbientSaveLabel,
            "Save Layout",
            geometryManager != null && geometryManager.GetAmbientPinnedShapeCount() > 0);
        // Clear Saved is interactable only while a saved ambient layout exists.
        SetInspectorObjectControlButton(
            inspectorAmbientClearButton,
            inspectorAmbientClearLabel,
            geometryManager != null && geometryManager.HasSavedAmbientLayout() ? "Clear Saved" : "Clear Saved",
            geometryManager != null && geometryManager.HasSavedAmbientLayout());
        // The controller rays label and interactable state both depend on the rig reference; the
        // label reports the rig's current ray visibility.
        SetInspectorObjectControlButton(
            inspectorSystemControllerRaysButton,
            inspectorSystemControllerRaysLabel,
            questRig != null && questRig.AreControllerPointerRaysVisible()
                ? "Controller Rays: ON"
                : "Controller Rays: OFF",
            questRig != null);

        if (inspectorBackgroundModeLabel != null)
        {
            // The label follows the stored background flag, not any live query, so it shows
            // whatever mode was last recorded on this controller.
            inspectorBackgroundModeLabel.text = inspectorUsesSolidBackground
                ? "Background: Solid"
                : "Background: Passthrough";
        }

        if (inspectorBackgroundModeButton != null)
        {
            // Interactable when any one of the three references is assigned.
            inspectorBackgroundModeButton.interactable =
                xrBootstrap != null || questRig != null || referenceCamera != null;
        }

        ApplyInspectorBackgroundControlsVisibility();

        // The colour cards for each layer are interactable only while that layer is drawn for a
        // selection. The hue wheels themselves are always set active, so only their interactivity
        // changes.
        bool vertexColorEnabled = hasSelection && verticesVisible;
        bool edgeColorEnabled = hasSelection && edgesVisible;
        bool faceColorEnabled = hasSelection && facesVisible;
        bool labelColorEnabled = hasSelection && labelsVisible;

        if (inspectorVertexHueWheel != null)
        {
            inspectorVertexHueWheel.gameObject.SetActive(true);
            // Without a selection, each wheel and grayscale slider shows a fixed fallback value
            // rather than clearing.
            inspectorVertexHueWheel.SetHueWithoutNotify(
                hasSelection ? geometryManager.GetSelectedShapeVertexHue() : 0.08f);
            SetColorWheelCardInteractive(inspectorVertexHueWheel, vertexColorEnabled);
        }

        if (inspectorVertexGraySlider != null)
        {
            SetSliderCardInteractive(inspectorVertexGraySlider, vertexColorEnabled);
            inspectorVertexGraySlider.SetValueWithoutNotify(
                hasSelection ? geometryManager.GetSelectedShapeVertexGrayscale() : 0.04f);
        }

        if (inspectorEdgeHueWheel != null)
        {
            inspectorEdgeHueWheel.gameObject.SetActive(true);
            inspectorEdgeHueWheel.SetHueWithoutNotify(
                hasSelection ? geometryManager.GetSelectedShapeEdgeHue() : 0.58f);
            SetColorWheelCardInteractive(inspectorEdgeHueWheel, edgeColorEnabled);
        }

        if (inspectorEdgeGraySlider != null)
        {
            SetSliderCardInteractive(inspectorEdgeGraySlider, edgeColorEnabled);
            inspectorEdgeGraySlider.SetValueWithoutNotify(
                hasSelection ? geometryManager.GetSelectedShapeEdgeGrayscale() : 0.08f);
        }

        if (inspectorFaceHueWheel != null)
        {
            inspectorFaceHueWheel.gameObject.SetActive(true);
            // Picks the face hue source by priority: the active slot hue when face slots are on,
            // otherwise the active gradient stop hue when the gradient is on, otherwise the
            // shape's single face hue. A fixed fallback is used without a selection.
            float faceHueValue = hasSelection && facePaletteEnabled
                ? geometryManager.GetSelectedFacePaletteActiveFaceHue()
                : hasSelection && faceRampEnabled
                    ? geometryManager.GetSelectedFaceRampActiveStopHue()
                    : hasSelection
                        ? geometryManager.GetSelectedShapeFaceHue()
                        : 0.73f;
            inspectorFaceHueWheel.SetHueWithoutNotify(faceHueValue);

            if (inspectorFaceHueWheelLabel != null)
            {
                // Names what the wheel currently edits, using the same priority and one-based
                // counters. Slot index 0 of 4 reads "Face Slot 1/4", and stop index 1 of 3 reads
                // "Gradient Stop 2/3".
                inspectorFaceHueWheelLabel.text = hasSelection && facePaletteEnabled
                    ? $"Face Slot {facePaletteActiveFaceIndex + 1}/{Mathf.Max(1, facePaletteFaceCount)}"
                    : hasSelection && faceRampEnabled
                        ? $"Gradient Stop {faceRampActiveStopIndex + 1}/{Mathf.Max(1, faceRampStopCount)}"
                        : "Face Color";
            }

            SetColorWheelCardInteractive(inspectorFaceHueWheel, faceColorEnabled);
        }

        if (inspectorFaceGraySlider != null)
        {
            SetSliderCardInteractive(inspectorFaceGraySlider, faceColorEnabled);
            // The grayscale value follows the same priority as the face hue, so the wheel and
            // slider always edit the same slot, stop or shape colour.
            float faceGrayValue = hasSelection && facePaletteEnabled
                ? geometryManager.GetSelectedFacePaletteActiveFaceGrayscale()
                : hasSelection && faceRampEnabled
                    ? geometryManager.GetSelectedFaceRampActiveStopGrayscale()
                    : hasSelection
                        ? geometryManager.GetSelectedShapeFaceGrayscale()
                        : 0.18f;
            inspectorFaceGraySlider.SetValueWithoutNotify(faceGrayValue);
        }

        if (inspectorLabelHueWheel != null)
        {
            inspectorLabelHueWheel.gameObject.SetActive(true);
            inspectorLabelHueWheel.SetHueWithoutNotify(
                hasSelection ? geometryManager.GetSelectedShapeLabelHue() : PanelHeaderOutlineWidth);
            SetColorWheelCardInteractive(inspectorLabelHueWheel, labelColorEnabled);
        }

        if (inspectorLabelGraySlider != null)
        {
            SetSliderCardInteractive(inspectorLabelGraySlider, labelColorEnabled);
            inspectorLabelGraySlider.SetValueWithoutNotify(
                hasSelection ? geometryManager.GetSelectedShapeLabelGrayscale() : 0.9f);
        }

        if (inspectorBackgroundHueWheel != null)
        {
            // The background colour controls are shown and interactive only in solid background
            // mode. Their values come from this controller's stored fields, not the geometry
            // manager.
            SetColorWheelCardVisible(inspectorBackgroundHueWheel, inspectorUsesSolidBackground);
            inspectorBackgroundHueWheel.SetHueWithoutNotify(inspectorBackgroundHue);
            SetColorWheelCardInteractive(inspectorBackgroundHueWheel, inspectorUsesSolidBackground);
        }

        if (inspectorBackgroundGraySlider != null)
        {
            SetSliderCardVisible(inspectorBackgroundGraySlider, inspectorUsesSolidBackground);
            SetSliderCardInteractive(inspectorBackgroundGraySlider, inspectorUsesSolidBackground);
            inspectorBackgroundGraySlider.SetValueWithoutNotify(inspectorBackgroundOpacity);
        }

        if (inspectorMenuHueWheel != null)
        {
            // The menu theme colours are read from controller fields and are always editable,
            // independent of the selection and the manager.
            inspectorMenuHueWheel.SetHueWithoutNotify(inspectorMenuHue);
            SetColorWheelCardInteractive(inspectorMenuHueWheel, true);
        }

        if (inspectorMenuGraySlider != null)
        {
            SetSliderCardInteractive(inspectorMenuGraySlider, true);
            inspectorMenuGraySlider.SetValueWithoutNotify(inspectorMenuGray);
        }

        if (inspectorMenuButtonHueWheel != null)
        {
            inspectorMenuButtonHueWheel.SetHueWithoutNotify(inspectorMenuButtonHue);
            SetColorWheelCardInteractive(inspectorMenuButtonHueWheel, true);
        }

        if (inspectorMenuButtonGraySlider != null)
        {
            SetSliderCardInteractive(inspectorMenuButtonGraySlider, true);
            inspectorMenuButtonGraySlider.SetValueWithoutNotify(inspectorMenuButtonGray);
        }

        if (inspectorMenuAccentHueWheel != null)
        {
            inspectorMenuAccentHueWheel.SetHueWithoutNotify(inspectorMenuAccentHue);
            SetColorWheelCardInteractive(inspectorMenuAccentHueWheel, true);
        }

        if (inspectorMenuAccentGraySlider != null)
        {
            SetSliderCardInteractive(inspectorMenuAccentGraySlider, true);
            inspectorMenuAccentGraySlider.SetValueWithoutNotify(inspectorMenuAccentGray);
        }

        if (inspectorMenuInputHueWheel != null)
        {
            inspectorMenuInputHueWheel.SetHueWithoutNotify(inspectorMenuInputHue);
            SetColorWheelCardInteractive(inspectorMenuInputHueWheel, true);
        }

        if (inspectorMenuInputGraySlider != null)
        {
            SetSliderCardInteractive(inspectorMenuInputGraySlider, true);
            inspectorMenuInputGraySlider.SetValueWithoutNotify(inspectorMenuInputGray);
        }

        if (inspectorMenuOpacitySlider != null)
        {
            SetSliderCardInteractive(inspectorMenuOpacitySlider, true);
            inspectorMenuOpacitySlider.SetValueWithoutNotify(inspectorMenuOpacity);
        }

        if (inspectorMenuTextBrightnessSlider != null)
        {
            SetSliderCardInteractive(inspectorMenuTextBrightnessSlider, true);
            inspectorMenuTextBrightnessSlider.SetValueWithoutNotify(inspectorMenuTextBrightness);
        }

        if (inspectorSystemRecenterButton != null)
        {
            // These system actions are always interactable on every refresh.
            inspectorSystemRecenterButton.interactable = true;
        }

        if (inspectorSystemResetPoseButton != null)
        {
            inspectorSystemResetPoseButton.interactable = true;
        }

        if (inspectorSystemResetMenuButton != null)
        {
            inspectorSystemResetMenuButton.interactable = true;
        }

        if (inspectorSystemControlsButton != null)
        {
            inspectorSystemControlsButton.interactable = true;
        }

        if (inspectorSystemControllerRaysButton != null)
        {
            inspectorSystemControllerRaysButton.interactable = questRig != null;
        }

        if (inspectorSystemSnapshotButton != null)
        {
            inspectorSystemSnapshotButton.interactable = true;
        }

        if (inspectorSystemSnapshotLabel != null)
        {
            inspectorSystemSnapshotLabel.text = "Snapshot";
        }

        // Log sending counts as configured only when the action is enabled and the endpoint passes
        // the configured-endpoint check. If it does not, the label reads "Reports Path", but the
        // button stays pressable unless a send is already running.
        bool hasRuntimeLogUploadEndpoint = enableRuntimeLogSendAction &&
                                           RuntimeBreadcrumbUpload.IsConfiguredEndpoint(
                                               runtimeLogUploadEndpoint);
        if (inspectorSystemSendLogButton != null)
        {
            inspectorSystemSendLogButton.interactable = !runtimeLogSendInProgress;
        }

        if (inspectorSystemSendLogLabel != null)
        {
            inspectorSystemSendLogLabel.text = runtimeLogSendInProgress
                ? "Sending..."
                : hasRuntimeLogUploadEndpoint
                    ? "Send Log"
                    : "Reports Path";
        }

        // A bug report counts as in progress if either this controller's own flag or the
        // diagnostics reporter's flag says so. When the reporter is absent, only the local flag
        // counts.
        bool bugReportUploadInProgress = bugReportSendInProgress ||
                                        (runtimeDiagnosticsReporter != null &&
                                         runtimeDiagnosticsReporter.BugReportUploadInProgress);
        if (inspectorSystemBugReportButton != null)
        {
            inspectorSystemBugReportButton.interactable = !bugReportUploadInProgress;
        }

        if (inspectorSystemBugReportLabel != null)
        {
            inspectorSystemBugReportLabel.text = bugReportUploadInProgress
                ? "Reporting..."
                : "Save + Send Bug";
        }

        if (inspectorSystemCheckUpdatesButton != null)
        {
            // A non-null update check coroutine marks a check in progress, which disables the
            // button and switches the label to "Checking...".
            inspectorSystemCheckUpdatesButton.interactable = updateCheckCoroutine == null;
        }

        if (inspectorSystemCheckUpdatesLabel != null)
        {
            inspectorSystemCheckUpdatesLabel.text = updateCheckCoroutine == null
                ? "Check Updates"
                : "Checking...";
        }

        if (inspectorSystemDownloadUpdateButton != null)
        {
            // The download button and the status text both derive from the update service's last
            // stored result, so they reflect the most recent completed check.
            inspectorSystemDownloadUpdateButton.interactable =
                SelbeDexUpdateService.CanOpenDirectDownload(SelbeDexUpdateService.LastResult);
        }

        if (inspectorSystemDownloadUpdateLabel != null)
        {
            inspectorSystemDownloadUpdateLabel.text = "Download";
        }

        if (inspectorSystemUpdateStatusLabel != null)
        {
            inspectorSystemUpdateStatusLabel.text =
                SelbeDexUpdateService.BuildShortStatus(SelbeDexUpdateService.LastResult);
        }

        if (inspectorSystemExitButton != null)
        {
            inspectorSystemExitButton.interactable = true;
        }

        // Lowered once every no-notify write is done, so callbacks triggered by the visibility
        // pass or by later user input run normally.
        suppressInspectorSliderCallbacks = false;
        bool requestMenuGeometryRefreshAfterVisibilityChange = false;
        // Passes the flags computed above. Its boolean result is true when the visibility pass
        // reports a change, and only then is a menu geometry refresh scheduled, rather than on
        // every refresh.
        if (ApplyInspectorConditionalControlVisibility(
            hasSelection,
            verticesVisible,
            edgesVisible,
            facesVisible,
            labelsVisible,
            autoRotationEnabled,
            wanderEnabled,
            supportsHoneycombControls,
            supportsPolytopeSliceControls,
            colorSpeedSliderActive,
            edgeStrobeEnabled))
        {
            requestMenuGeometryRefreshAfterVisibilityChange = true;
        }
        if (requestMenuGeometryRefreshAfterVisibilityChange)
        {
            // Reached only when visibility changed during this call.
            ScheduleDeferredMenuGeometryRefresh(true, 0f);
        }
        // The ambient card is updated last, on every call that gets past the manager check at the
        // top.
        UpdateAmbientCard();
    }
}
