/*
 * Positions, shows and hides the quick menu's inspector controls, and colors its toggle and picker
 * buttons to match the selected shape's state. ApplyInspectorConditionalControlVisibility is the
 * entry point. It folds the visibility flags into a hash, and only when that hash differs from the
 * last one does it lay out the object, visual and appearance sections. Each section layout walks a
 * running y offset from the top and advances it only past controls it shows, so hidden controls
 * take no space. Once the sections know their own heights, ReflowInspectorSectionStack stacks
 * every active section inside the scroll content and sizes that content, then the scroll position
 * is clamped to the new height. Each layout helper returns true when any rect changed, and callers
 * OR these results together.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

public partial class VrQuickMenuController : MonoBehaviour
{
    /// <summary>
    /// Applies the shared enabled/disabled look to one inspector button. A disabled button becomes
    /// non-interactable, with a muted background and muted label text. Either argument may be null,
    /// and that part is then skipped. The background color is also passed into the button's color
    /// block, so its hover and press tints start from the same base.
    /// </summary>
    private static void SetInspectorObjectControlButton(Button button, TextMeshProUGUI label, string text, bool enabled)
    {
        if (button != null)
        {
            button.interactable = enabled;
            Image image = button.GetComponent<Image>();
            if (image != null)
            {
                Color backgroundColor = enabled ? UiButton : UiButtonMuted;
                image.color = backgroundColor;
                ConfigureButtonColorBlock(button, backgroundColor, UiAccentBlue);
            }
        }
        if (label != null)
        {
            label.text = text;
            label.color = enabled ? UiTextPrimary : UiTextMuted;
        }
    }
    /// <summary>
    /// Refreshes one button per wander rotation plane. It pairs buttons, labels and
    /// InspectorWanderPlaneOrder by index and stops at the shorter of the button and order arrays.
    /// A plane whose wander flag is set on the selected shape gets an ": ON" label and the active
    /// background.
    /// </summary>
    private void UpdateInspectorWanderPlaneButtons(bool controlsEnabled)
    {
        for (int planeIndex = 0; planeIndex < inspectorWanderPlaneButtons.Length && planeIndex < InspectorWanderPlaneOrder.Length; planeIndex++)
        {
            Button button = inspectorWanderPlaneButtons[planeIndex];
            TextMeshProUGUI label = inspectorWanderPlaneLabels[planeIndex];
            RotationPlane4D plane = InspectorWanderPlaneOrder[planeIndex];
            // With no geometry manager, every plane reads as off.
            bool enabled = geometryManager != null && geometryManager.GetSelectedShapeAutoRotateWanderPlaneEnabled(plane);
            SetInspectorObjectControlButton(
                button,
                label,
                enabled ? plane + ": ON" : plane.ToString(),
                controlsEnabled);

            // The shared helper has already set the plain background, so the colors below
            // overwrite it to mark active planes. This block has to run after that call.
            if (button == null)
            {
                continue;
            }

            Image image = button.GetComponent<Image>();
            if (image != null)
            {
                // The disabled state wins over the active state. An enabled plane on a disabled
                // panel still shows the muted color.
                Color backgroundColor = controlsEnabled ? (enabled ? UiButtonActive : UiButton) : UiButtonMuted;
                image.color = backgroundColor;
                ConfigureButtonColorBlock(button, backgroundColor, enabled ? UiAccentBlueSoft : UiAccentBlue);
            }
        }
    }
    /// <summary>
    /// Marks the vertex effect that equals activeMode as selected. Only that button's label gets ":
    /// ON" plus selectionSuffix, and the others show just the picker name.
    /// ConfigureInspectorEffectPickerButton then replaces the base colors set by the shared helper
    /// with the selected or unselected colors.
    /// </summary>
    private void UpdateInspectorVertexEffectPickerButtons(bool controlsEnabled, VertexEffectMode activeMode, string selectionSuffix)
    {
        for (int index = 0; index < inspectorVertexEffectModeButtons.Length && index < InspectorVertexEffectOrder.Length; index++)
        {
            Button button = inspectorVertexEffectModeButtons[index];
            TextMeshProUGUI label = inspectorVertexEffectModeLabels[index];
            VertexEffectMode mode = InspectorVertexEffectOrder[index];
            bool selected = mode == activeMode;
            SetInspectorObjectControlButton(
                button,
                label,
                selected ? VertexEffectPickerLabel(mode) + ": ON" + selectionSuffix : VertexEffectPickerLabel(mode),
                controlsEnabled);
            ConfigureInspectorEffectPickerButton(button, controlsEnabled, selected);
        }
    }
    /// <summary>
    /// Works the same way as the vertex picker update, applied to the edge color effect buttons and
    /// InspectorEdgeEffectOrder.
    /// </summary>
    private void UpdateInspectorEdgeEffectPickerButtons(bool controlsEnabled, EdgeColorEffectMode activeMode, string selectionSuffix)
    {
        for (int index = 0; index < inspectorEdgeEffectModeButtons.Length && index < InspectorEdgeEffectOrder.Length; index++)
        {
            Button button = inspectorEdgeEffectModeButtons[index];
            TextMeshProUGUI label = inspectorEdgeEffectModeLabels[index];
            EdgeColorEffectMode mode = InspectorEdgeEffectOrder[index];
            bool selected = mode == activeMode;
            SetInspectorObjectControlButton(
                button,
                label,
                selected ? EdgeEffectPickerLabel(mode) + ": ON" + selectionSuffix : EdgeEffectPickerLabel(mode),
                controlsEnabled);
            ConfigureInspectorEffectPickerButton(button, controlsEnabled, selected);
        }
    }
    /// <summary>
    /// Works the same way as the vertex picker update, applied to the face color effect buttons and
    /// InspectorFaceEffectOrder.
    /// </summary>
    private void UpdateInspectorFaceEffectPickerButtons(bool controlsEnabled, FaceColorEffectMode activeMode, string selectionSuffix)
    {
        for (int index = 0; index < inspectorFaceEffectModeButtons.Length && index < InspectorFaceEffectOrder.Length; index++)
        {
            Button button = inspectorFaceEffectModeButtons[index];
            TextMeshProUGUI label = inspectorFaceEffectModeLabels[index];
            FaceColorEffectMode mode = InspectorFaceEffectOrder[index];
            bool selected = mode == activeMode;
            SetInspectorObjectControlButton(
                button,
                label,
                selected ? FaceEffectPickerLabel(mode) + ": ON" + selectionSuffix : FaceEffectPickerLabel(mode),
                controlsEnabled);
            ConfigureInspectorEffectPickerButton(button, controlsEnabled, selected);
        }
    }
    /// <summary>
    /// Sets picker background and tint colors after the shared helper has run. The muted color
    /// overrides selection, then the active color marks the selected entry. The selected button
    /// uses the soft accent for its highlight tint.
    /// </summary>
    private static void ConfigureInspectorEffectPickerButton(Button button, bool controlsEnabled, bool selected)
    {
        if (button == null)
        {
            return;
        }

        Image image = button.GetComponent<Image>();
        if (image == null)
        {
            return;
        }

        Color backgroundColor = controlsEnabled ? (selected ? UiButtonActive : UiButton) : UiButtonMuted;
        image.color = backgroundColor;
        ConfigureButtonColorBlock(button, backgroundColor, selected ? UiAccentBlueSoft : UiAccentBlue);
    }
    /// <summary>
    /// Re-lays out the inspector when the set of visible controls changes, and returns true if any
    /// rect moved or resized. A null content root or an unchanged hash returns false with no work
    /// done. Any new input that changes what a section shows must be folded into the hash.
    /// Otherwise a change in that input alone leaves the old layout in place.
    /// </summary>
    private bool ApplyInspectorConditionalControlVisibility(
        bool enabled,
        bool verticesVisible,
        bool edgesVisible,
        bool facesVisible,
        bool labelsVisible,
        bool autoRotateEnabled,
        bool autoRotateWanderEnabled,
        bool honeycombControlsVisible,
        bool polytopeSliceControlsVisible,
        bool colorCycleControlsVisible,
        bool edgeColorRotationControlsVisible)
    {
        bool changed = false;
        if (inspectorObjectControlsContent == null)
        {
            return false;
        }

        int layoutHash = ComputeInspectorConditionalLayoutHash(
            enabled,
            verticesVisible,
            edgesVisible,
            facesVisible,
            labelsVisible,
            autoRotateEnabled,
            autoRotateWanderEnabled,
            honeycombControlsVisible,
            polytopeSliceControlsVisible,
            colorCycleControlsVisible,
            edgeColorRotationControlsVisible);
        // The section layouts also read two values straight from the geometry manager: the face
        // effect mode, which gates ramp and palette buttons, and whether the vertex effect uses
        // trails. They are mixed in so that changes to them also trigger a re-layout.
        if (geometryManager != null)
        {
            layoutHash = unchecked((layoutHash * 31) + (int)geometryManager.GetSelectedShapeFaceColorEffectMode());
            layoutHash = unchecked((layoutHash * 31) + (geometryManager.GetSelectedShapeVertexEffectUsesTrails() ? 1 : 0));
        }

        if (layoutHash == lastInspectorConditionalLayoutHash)
        {
            return false;
        }

        // The hash is stored before the layout runs, so the same state is not laid out twice in a
        // row.
        lastInspectorConditionalLayoutHash = layoutHash;
        // Each call sits on the right of `|=`, a non-short-circuit OR, so every section is laid
        // out even after an earlier one reports a change.
        changed |= LayoutInspectorObjectSection(
            enabled,
            verticesVisible,
            edgesVisible,
            facesVisible,
            autoRotateEnabled,
            autoRotateWanderEnabled,
            honeycombControlsVisible,
            polytopeSliceControlsVisible);
        changed |= LayoutInspectorVisualSection(
            enabled,
            verticesVisible,
            edgesVisible,
            facesVisible,
            labelsVisible,
            colorCycleControlsVisible,
            edgeColorRotationControlsVisible);
        changed |= LayoutInspectorAppearanceSection(
            enabled,
            verticesVisible,
            edgesVisible,
            facesVisible,
            labelsVisible);
        // Sections must be sized before the reflow, because the stack reads each section's
        // sizeDelta.y to place the next one.
        changed |= ReflowInspectorSectionStack();
        ClampInspectorObjectControlsScrollPosition();
        return changed;
    }
    /// <summary>
    /// Combines the eleven flags into one int by the multiply-by-31-and-add pattern, starting from
    /// 17. For example, enabled alone true and all others false gives 17·31^11 + 31^10, wrapped to
    /// 32 bits. `unchecked` lets that overflow wrap instead of throwing in a checked build.
    /// </summary>
    private static int ComputeInspectorConditionalLayoutHash(
        bool enabled,
        bool verticesVisible,
        bool edgesVisible,
        bool facesVisible,
        bool labelsVisible,
        bool autoRotateEnabled,
        bool autoRotateWanderEnabled,
        bool honeycombControlsVisible,
        bool polytopeSliceControlsVisible,
        bool colorCycleControlsVisible,
        bool edgeColorRotationControlsVisible)
    {
        unchecked
        {
            int value = 17;
            value = (value * 31) + (enabled ? 1 : 0);
            value = (value * 31) + (verticesVisible ? 1 : 0);
            value = (value * 31) + (edgesVisible ? 1 : 0);
            value = (value * 31) + (facesVisible ? 1 : 0);
            value = (value * 31) + (labelsVisible ? 1 : 0);
            value = (value * 31) + (autoRotateEnabled ? 1 : 0);
            value = (value * 31) + (autoRotateWanderEnabled ? 1 : 0);
            value = (value * 31) + (honeycombControlsVisible ? 1 : 0);
            value = (value * 31) + (polytopeSliceControlsVisible ? 1 : 0);
            value = (value * 31) + (colorCycleControlsVisible ? 1 : 0);
            value = (value * 31) + (edgeColorRotationControlsVisible ? 1 : 0);
            return value;
        }
    }
    /// <summary>
    /// Lays out the object section from top to bottom and sets the section height to the final y
    /// plus 8, with a floor of 212. Buttons are 28 high on a 34 step, leaving a 6 gap. Slider cards
    /// advance 66 or 68. Each hidden control is still moved to the current y, but y does not
    /// advance, so the controls below close the gap.
    /// </summary>
    private bool LayoutInspectorObjectSection(
        bool enabled,
        bool verticesVisible,
        bool edgesVisible,
        bool facesVisible,
        bool autoRotateEnabled,
        bool autoRotateWanderEnabled,
        bool honeycombControlsVisible,
        bool polytopeSliceControlsVisible)
    {
        if (inspectorObjectSectionRoot == null)
        {
            return false;
        }

        ResolveInspectorColumnWidths(inspectorObjectSectionRoot, out float fullWidth, out float halfWidth, out float leftX, out float rightX);
        float gap = 8f;
        // Three wander-plane columns share the full width with two 8-unit gaps. A 370-wide section
        // gives (370 − 16) / 3 = 118 per button.
        float wanderButtonWidth = Mathf.Max(PanelHeaderFontSize, (fullWidth - (gap * 2f)) / 3f);
        float secondWanderColumnX = leftX + wanderButtonWidth + gap;
        float thirdWanderColumnX = leftX + ((wanderButtonWidth + gap) * 2f);
        bool changed = false;
        // Starts 34 below the section top, leaving room for the section header.
        float y = 34f;

        changed |= SetButtonRect(inspectorUndoButton, leftX, y, halfWidth, 28f, true);
        changed |= SetButtonRect(inspectorAddCopyButton, rightX, y, halfWidth, 28f, true);
        y += 34f;
        changed |= SetButtonRect(inspectorSelectAllButton, leftX, y, halfWidth, 28f, true);
        changed |= SetButtonRect(inspectorClearExtraButton, rightX, y, halfWidth, 28f, true);
        y += 34f;
        changed |= SetButtonRect(inspectorDeleteSelectionButton, leftX, y, halfWidth, 28f, true);
        changed |= SetButtonRect(inspectorDeleteAllButton, rightX, y, halfWidth, 28f, true);
        y += 34f;
        changed |= SetButtonRect(inspectorEnvironmentRecallButton, leftX, y, fullWidth, 28f, true);
        y += 34f;
        changed |= SetButtonRect(inspectorAmbientPinButton, leftX, y, halfWidth, 28f, true);
        changed |= SetButtonRect(inspectorAmbientUnpinButton, rightX, y, halfWidth, 28f, true);
        y += 34f;
        changed |= SetButtonRect(inspectorAmbientSaveLayoutButton, leftX, y, halfWidth, 28f, true);
        changed |= SetButtonRect(inspectorAmbientRestoreButton, rightX, y, halfWidth, 28f, true);
        y += 34f;
        changed |= SetButtonRect(inspectorEnvironmentPresetSaveButton, leftX, y, halfWidth, 28f, true);
        changed |= SetButtonRect(inspectorEnvironmentPresetRestoreButton, rightX, y, halfWidth, 28f, true);
        // This step is 42 instead of 34, which opens extra space between the environment buttons
        // and the auto-rotate group.
        y += 42f;
        changed |= SetButtonRect(inspectorAutoRotateButton, leftX, y, fullWidth, 28f, true);
        y += 34f;
        changed |= SetButtonRect(inspectorAutoRotateWanderButton, leftX, y, fullWidth, 28f, true);
        y += 34f;
        // The single speed slider appears only for plain auto-rotate. Wander mode replaces it with
        // its own min/max cards further down.
        changed |= SetTopLeftRect(inspectorAutoRotateSpeedCard, leftX, y, fullWidth, InspectorSliderCardHeight, enabled && autoRotateEnabled && !autoRotateWanderEnabled);
        if (enabled && autoRotateEnabled && !autoRotateWanderEnabled)
        {
            y += 68f;
        }

        bool showWanderControls = enabled && autoRotateWanderEnabled;
        // Places plane buttons in a three-column grid, left to right and then down. Index 4 gives
        // column 1, row 1, so it sits at secondWanderColumnX, 34 below the first row. Every plane
        // button is positioned on each pass, and showWanderControls decides whether they are
        // visible.
        for (int planeIndex = 0; planeIndex < inspectorWanderPlaneButtons.Length; planeIndex++)
        {
            int column = planeIndex % 3;
            int row = planeIndex / 3;
            float buttonX = column == 1 ? secondWanderColumnX : column == 0 ? leftX : thirdWanderColumnX;
            changed |= SetButtonRect(
                inspectorWanderPlaneButtons[planeIndex],
                buttonX,
                y + (row * 34f),
                wanderButtonWidth,
                28f,
                showWanderControls);
        }

        if (showWanderControls)
        {
            // Advances 72, which covers two button rows of 34 plus 4. A plane list longer than six
            // would overlap the cards below.
            y += 72f;
        }

        changed |= SetTopLeftRect(inspectorWanderMinSpeedCard, leftX, y, fullWidth, InspectorSliderCardHeight, showWanderControls);
        if (showWanderControls)
        {
            y += 66f;
        }

        changed |= SetTopLeftRect(inspectorWanderMaxSpeedCard, leftX, y, fullWidth, InspectorSliderCardHeight, showWanderControls);
        if (showWanderControls)
        {
            y += 66f;
        }

        changed |= SetTopLeftRect(inspectorWanderMinColorSpeedCard, leftX, y, fullWidth, InspectorSliderCardHeight, showWanderControls);
        if (showWanderControls)
        {
            y += 66f;
        }

        changed |= SetTopLeftRect(inspectorWanderMaxColorSpeedCard, leftX, y, fullWidth, InspectorSliderCardHeight, showWanderControls);
        if (showWanderControls)
        {
            y += 66f;
        }

        changed |= SetTopLeftRect(inspectorWanderMinTargetSecondsCard, leftX, y, fullWidth, InspectorSliderCardHeight, showWanderControls);
        if (showWanderControls)
        {
            y += 66f;
        }

        changed |= SetTopLeftRect(inspectorWanderMaxTargetSecondsCard, leftX, y, fullWidth, InspectorSliderCardHeight, showWanderControls);
        if (showWanderControls)
        {
            y += 68f;
        }

        changed |= SetTopLeftRect(inspectorShapeScaleCard, leftX, y, fullWidth, InspectorSliderCardHeight, enabled);
        if (enabled)
        {
            y += 68f;
        }

        changed |= SetTopLeftRect(inspectorVertexSizeCard, leftX, y, fullWidth, InspectorSliderCardHeight, enabled && verticesVisible);
        if (enabled && verticesVisible)
        {
            y += 68f;
        }

        changed |= SetTopLeftRect(inspectorVertexOpacityCard, leftX, y, fullWidth, InspectorSliderCardHeight, enabled && verticesVisible);
        if (enabled && verticesVisible)
        {
            y += 68f;
        }

        // The trail-lifetime card is shown only when the geometry manager reports that the
        // selected vertex effect uses trails. Without a manager it stays hidden.
        bool showVertexTrailLifetime = enabled &&
            verticesVisible &&
            geometryManager != null &&
            geometryManager.GetSelectedShapeVertexEffectUsesTrails();
        changed |= SetTopLeftRect(inspectorVertexTrailLifetimeCard, leftX, y, fullWidth, InspectorSliderCardHeight, showVertexTrailLifetime);
        if (showVertexTrailLifetime)
        {
            y += 68f;
        }

        // The honeycomb cards depend only on honeycombControlsVisible, not on enabled. The caller
        // decides when that flag applies.
        changed |= SetTopLeftRect(inspectorHoneycombExtentCard, leftX, y, fullWidth, InspectorSliderCardHeight, honeycombControlsVisible);
        if (honeycombControlsVisible)
        {
            y += 68f;
        }

        changed |= SetTopLeftRect(inspectorHoneycombSpacingCard, leftX, y, fullWidth, InspectorSliderCardHeight, honeycombControlsVisible);
        if (honeycombControlsVisible)
        {
            y += 68f;
        }

        changed |= SetButtonRect(inspectorPolytopeSliceSourceButton, leftX, y, fullWidth, 28f, polytopeSliceControlsVisible);
        if (polytopeSliceControlsVisible)
        {
            y += PanelHeaderFontSize;
        }

        // The continuity cards follow facesVisible alone.
        changed |= SetTopLeftRect(inspectorMeshContinuityCard, leftX, y, fullWidth, InspectorSliderCardHeight, facesVisible);
        if (facesVisible)
        {
            y += 68f;
        }

        changed |= SetTopLeftRect(inspectorColorContinuityCard, leftX, y, fullWidth, InspectorSliderCardHeight, facesVisible);
        if (facesVisible)
        {
            y += 68f;
        }

        // y + 8 adds bottom padding. The 212 floor keeps the section from collapsing when almost
        // everything is hidden.
        changed |= SetRectHeight(inspectorObjectSectionRoot, Mathf.Max(212f, y + 8f));
        return changed;
    }
    /// <summary>
    /// Lays out the visual section in the same top-down way. Here buttons are 30 high on a 38 step,
    /// and the final height is y + 4 with a floor of 182. Each effect picker grid advances y by its
    /// row count times 36, plus 8. Several controls depend on the selected shape's face effect
    /// mode, which the caller's hash also tracks.
    /// </summary>
    private bool LayoutInspectorVisualSection(
        bool enabled,
        bool verticesVisible,
        bool edgesVisible,
        bool facesVisible,
        bool labelsVisible,
        bool colorCycleControlsVisible,
        bool edgeColorRotationControlsVisible)
    {
        if (inspectorVisualSectionRoot == null)
        {
            return false;
        }

        ResolveInspectorColumnWidths(inspectorVisualSectionRoot, out float fullWidth, out float halfWidth, out float leftX, out float rightX);
        bool changed = false;
        float y = 34f;

        changed |= SetButtonRect(inspectorVerticesButton, leftX, y, halfWidth, 30f, true);
        changed |= SetButtonRect(inspectorEdgesButton, rightX, y, halfWidth, 30f, true);
        y += 38f;
        changed |= SetButtonRect(inspectorVertexEffectCycleButton, leftX, y, fullWidth, 30f, enabled && verticesVisible);
        if (enabled && verticesVisible)
        {
            y += 38f;
        }

        changed |= LayoutInspectorVertexEffectPickerButtons(
            leftX,
            y,
            fullWidth,
            30f,
            enabled && verticesVisible);
        if (enabled && verticesVisible)
        {
            // The grid has four columns, so nine modes take ceil(9 / 4) = 3 rows, and y moves by
            // 3·36 + 8 = 116.
            y += ResolveEffectPickerRowCount(InspectorVertexEffectOrder.Length) * 36f + 8f;
        }

        changed |= SetButtonRect(inspectorEdgeVisibilityModeButton, leftX, y, fullWidth, 30f, enabled && edgesVisible);
        if (enabled && edgesVisible)
        {
            y += 38f;
        }

        changed |= SetTopLeftRect(inspectorEdgeThicknessCard, leftX, y, fullWidth, InspectorSliderCardHeight, enabled && edgesVisible);
        if (enabled && edgesVisible)
        {
            y += 68f;
        }

        bool showEdgeColorEffectControls = enabled && edgesVisible;
        changed |= SetButtonRect(inspectorEdgeEffectCycleButton, leftX, y, fullWidth, 30f, showEdgeColorEffectControls);
        if (showEdgeColorEffectControls)
        {
            y += 38f;
        }

        changed |= LayoutInspectorEdgeEffectPickerButtons(
            leftX,
            y,
            fullWidth,
            30f,
            showEdgeColorEffectControls);
        if (showEdgeColorEffectControls)
        {
            y += ResolveEffectPickerRowCount(InspectorEdgeEffectOrder.Length) * 36f + 8f;
        }

        changed |= SetButtonRect(inspectorEdgePsychedelicPresetButton, leftX, y, halfWidth, 30f, false);
        changed |= SetButtonRect(inspectorRainbowEdgePresetButton, rightX, y, halfWidth, 30f, false);

        // When edge color rotation is visible, the color-cycle speed card sits here under the edge
        // controls. Otherwise the block near the end of this method places it instead.
        changed |= SetTopLeftRect(inspectorColorCycleSpeedCard, leftX, y, fullWidth, InspectorSliderCardHeight, edgeColorRotationControlsVisible);
        if (edgeColorRotationControlsVisible)
        {
            y += 68f;
        }

        changed |= SetButtonRect(inspectorFacesButton, leftX, y, halfWidth, 30f, true);
        changed |= SetButtonRect(inspectorLabelsButton, rightX, y, halfWidth, 30f, true);
        y += 38f;
        // The face mode and preset buttons are laid out only when a shape is enabled and its faces
        // are visible.
        bool facesEnabled = enabled && facesVisible;
        changed |= SetButtonRect(inspectorPsychModeButton, leftX, y, halfWidth, 30f, facesEnabled);
        changed |= SetButtonRect(inspectorOriginalPsychedelicPresetButton, rightX, y, halfWidth, 30f, facesEnabled);
        if (facesEnabled)
        {
            y += 38f;
        }

        bool showSmoothPresetButtons = enabled && facesVisible;
        changed |= SetButtonRect(inspectorContinuousSmoothPresetButton, leftX, y, halfWidth, 30f, showSmoothPresetButtons);
        changed |= SetButtonRect(inspectorPastelSmoothPresetButton, rightX, y, halfWidth, 30f, showSmoothPresetButtons);
        if (enabled && facesVisible)
        {
            y += 38f;
        }

        // The face preset grid and the ramp and palette controls below it follow enabled alone,
        // not facesVisible.
        bool showFacePresetGrid = enabled;
        changed |= SetButtonRect(inspectorSpectralFilamentPresetButton, leftX, y, fullWidth, 30f, showFacePresetGrid);
        if (showFacePresetGrid)
        {
            y += 38f;
        }

        changed |= SetButtonRect(inspectorPrismaticWashButton, leftX, y, halfWidth, 30f, showFacePresetGrid);
        changed |= SetButtonRect(inspectorFaceHueOrbitButton, rightX, y, halfWidth, 30f, showFacePresetGrid);
        if (showFacePresetGrid)
        {
            y += 38f;
        }

        changed |= SetButtonRect(inspectorFaceStrobeButton, leftX, y, fullWidth, 30f, showFacePresetGrid);
        if (showFacePresetGrid)
        {
            y += 38f;
        }
        changed |= SetButtonRect(inspectorFaceEffectCycleButton, leftX, y, fullWidth, 30f, showFacePresetGrid);
        if (showFacePresetGrid)
        {
            y += 38f;
        }

        changed |= LayoutInspectorFaceEffectPickerButtons(
            leftX,
            y,
            fullWidth,
            30f,
            showFacePresetGrid);
        if (showFacePresetGrid)
        {
            y += ResolveEffectPickerRowCount(InspectorFaceEffectOrder.Length) * 36f + 8f;
        }
        changed |= SetButtonRect(inspectorFaceRampButton, leftX, y, fullWidth, 30f, showFacePresetGrid);
        if (showFacePresetGrid)
        {
            y += 38f;
        }

        // The next-stop button appears only while the selected shape's face effect is ColorRamp.
        bool showColorRampControls = showFacePresetGrid &&
            geometryManager != null &&
            geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.ColorRamp;
        changed |= SetButtonRect(inspectorFaceRampNextStopButton, leftX, y, fullWidth, 30f, showColorRampControls);
        if (showColorRampControls)
        {
            y += 38f;
        }

        bool showFaceRampManageButtons = showFacePresetGrid;
        // Both flags are the same value here, so the add/remove pair shows either as two
        // half-width buttons or not at all. The helper advances y only when a row is shown.
        changed |= SetOptionalButtonPair(
            inspectorFaceRampAddButton,
            showFaceRampManageButtons,
            inspectorFaceRampRemoveButton,
            showFaceRampManageButtons,
            leftX,
            rightX,
            halfWidth,
            fullWidth,
            30f,
            ref y);
        bool showFacePaletteControls = showFacePresetGrid;
        changed |= SetButtonRect(inspectorFacePaletteButton, leftX, y, fullWidth, 30f, showFacePaletteControls);
        if (showFacePaletteControls)
        {
            y += 38f;
        }

        // The next-face button appears only while the selected shape's face effect is FacePalette.
        bool showPaletteSelectionButton = showFacePaletteControls &&
            geometryManager != null &&
            geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.FacePalette;
        changed |= SetButtonRect(inspectorFacePaletteNextFaceButton, leftX, y, fullWidth, 30f, showPaletteSelectionButton);
        if (showPaletteSelectionButton)
        {
            y += 38f;
        }

        bool showFacePaletteManageButtons = showFacePaletteControls;
        changed |= SetOptionalButtonPair(
            inspectorFacePaletteAddButton,
            showFacePaletteManageButtons,
            inspectorFacePaletteRemoveButton,
            showFacePaletteManageButtons,
            leftX,
            rightX,
            halfWidth,
            fullWidth,
            30f,
            ref y);

        // Here the color-cycle speed card gets its second possible spot, below the face palette
        // controls. This runs only when the edge rotation branch above did not claim it. Both
        // calls target the same card, so whichever runs last sets its final rect.
        if (!edgeColorRotationControlsVisible)
        {
            bool colorCycleEnabled = colorCycleControlsVisible;
            changed |= SetTopLeftRect(inspectorColorCycleSpeedCard, leftX, y, fullWidth, InspectorSliderCardHeight, colorCycleEnabled);
            if (colorCycleEnabled)
            {
                y += 68f;
            }
        }

        // Hide, Lock and Solo always show, so the section always ends with these two rows.
        changed |= SetButtonRect(inspectorHideButton, leftX, y, halfWidth, 30f, true);
        changed |= SetButtonRect(inspectorLockButton, rightX, y, halfWidth, 30f, true);
        y += 38f;
        changed |= SetButtonRect(inspectorSoloButton, leftX, y, fullWidth, 30f, true);
        y += 38f;

        y += 4f;
        changed |= SetRectHeight(inspectorVisualSectionRoot, Mathf.Max(182f, y));
        return changed;
    }
    /// <summary>
    /// Stacks one color card and one brightness card for each visible channel, in the order
    /// vertices, edges, faces, labels. When no channel is visible it shows a hint text instead. The
    /// title text is rebuilt from the same four flags.
    /// </summary>
    private bool LayoutInspectorAppearanceSection(
        bool enabled,
        bool verticesVisible,
        bool edgesVisible,
        bool facesVisible,
        bool labelsVisible)
    {
        if (inspectorAppearanceSectionRoot == null)
        {
            return false;
        }

        // This section only uses single-column cards, so the half width and right column are
        // discarded.
        ResolveInspectorColumnWidths(inspectorAppearanceSectionRoot, out float fullWidth, out float _, out float leftX, out float _);
        bool changed = false;
        float y = 34f;
        int activeChannelCount = 0;

        changed |= LayoutInspectorChannelCards(
            verticesVisible,
            inspectorVertexColorCard,
            inspectorVertexBrightnessCard,
            leftX,
            fullWidth,
            ref y,
            ref activeChannelCount);
        changed |= LayoutInspectorChannelCards(
            edgesVisible,
            inspectorEdgeColorCard,
            inspectorEdgeBrightnessCard,
            leftX,
            fullWidth,
            ref y,
            ref activeChannelCount);
        changed |= LayoutInspectorChannelCards(
            facesVisible,
            inspectorFaceColorCard,
            inspectorFaceBrightnessCard,
            leftX,
            fullWidth,
            ref y,
            ref activeChannelCount);
        changed |= LayoutInspectorChannelCards(
            labelsVisible,
            inspectorLabelColorCard,
            inspectorLabelBrightnessCard,
            leftX,
            fullWidth,
            ref y,
            ref activeChannelCount);

        bool showEmptyState = activeChannelCount == 0;
        if (inspectorAppearanceEmptyText != null)
        {
            // The hint depends on enabled. With no selection it asks the user to pick an object,
            // and otherwise it asks them to turn on a channel.
            inspectorAppearanceEmptyText.text = enabled
                ? "Enable vertices, edges, faces, or labels to edit their color controls."
                : "Select an object to edit color controls.";
            changed |= SetTopLeftTextRect(inspectorAppearanceEmptyText, leftX, 36f, fullWidth, 58f, showEmptyState);
        }

        // The channel helper adds a trailing group gap after every visible group, so the last gap
        // is removed here and added back in the height below. One visible channel gives y = 34 +
        // 254 = 288, and the height works out to 288. The empty state uses a fixed 102, which sits
        // below the 58-high hint text placed at 36.
        y = showEmptyState
            ? 102f
            : Mathf.Max(34f, y - InspectorChannelGroupGap);

        if (inspectorAppearanceSectionTitleText != null)
        {
            inspectorAppearanceSectionTitleText.text = BuildInspectorAppearanceTitle(
                verticesVisible,
                edgesVisible,
                facesVisible,
                labelsVisible);
        }

        // 116 is the smallest height the section can take.
        changed |= SetRectHeight(inspectorAppearanceSectionRoot, Mathf.Max(116f, y + InspectorChannelGroupGap));
        return changed;
    }
    /// <summary>
    /// Places a color card and its brightness card 8 below it, both shown or hidden by visible. A
    /// visible channel adds one to activeChannelCount and moves y down 254 for the next group. A
    /// hidden one leaves y alone, so the next visible group takes its place.
    /// </summary>
    private static bool LayoutInspectorChannelCards(
        bool visible,
        RectTransform colorCard,
        RectTransform brightnessCard,
        float leftX,
        float fullWidth,
        ref float y,
        ref int activeChannelCount)
    {
        bool changed = SetTopLeftRect(colorCard, leftX, y, fullWidth, InspectorColorCardHeight, visible);
        changed |= SetTopLeftRect(brightnessCard, leftX, y + InspectorColorCardHeight + 8f, fullWidth, InspectorSliderCardHeight, visible);

        if (visible)
        {
            activeChannelCount++;
            y += 254f;
        }

        return changed;
    }
    /// <summary>
    /// Stacks the inspector sections inside the scroll content in a fixed top-to-bottom order,
    /// starting at 8. It then sets the content height to at least the viewport height plus 4, so
    /// the content always fills the viewport.
    /// </summary>
    private bool ReflowInspectorSectionStack()
    {
        if (inspectorObjectControlsContent == null)
        {
            return false;
        }

        bool changed = false;
        float y = 8f;
        bool placedAny = false;
        changed |= PlaceInspectorSection(inspectorToolbarSectionRoot, ref y, ref placedAny);
        // Runs before the background section is placed, so the visibility it sets is already in
        // place when that section's active state and height are read.
        ApplyInspectorBackgroundControlsVisibility();
        changed |= PlaceInspectorSection(inspectorBackgroundSectionRoot, ref y, ref placedAny);
        changed |= PlaceInspectorSection(inspectorObjectSectionRoot, ref y, ref placedAny);
        changed |= PlaceInspectorSection(inspectorRotationSectionRoot, ref y, ref placedAny);
        changed |= PlaceInspectorSection(inspectorVisualSectionRoot, ref y, ref placedAny);
        changed |= PlaceInspectorSection(inspectorAppearanceSectionRoot, ref y, ref placedAny);
        changed |= PlaceInspectorSection(inspectorTextureSectionRoot, ref y, ref placedAny);
        changed |= PlaceInspectorSection(inspectorSystemSectionRoot, ref y, ref placedAny);

        // rect.height can read 1 or less before Unity has computed the layout. In that case
        // sizeDelta.y is used instead, and the result never goes below 1.
        float viewportHeight = inspectorObjectControlsViewport != null
            ? Mathf.Max(
                1f,
                inspectorObjectControlsViewport.rect.height > 1f
                    ? inspectorObjectControlsViewport.rect.height
                    : inspectorObjectControlsViewport.sizeDelta.y)
            : 1f;
        // With no section placed, the content height falls back to the viewport height.
        float contentHeight = placedAny ? y + 4f : viewportHeight + 4f;
        changed |= SetRectHeight(inspectorObjectControlsContent, Mathf.Max(viewportHeight + 4f, contentHeight));
        ClampInspectorObjectControlsScrollPosition();
        return changed;
    }
    /// <summary>
    /// Skips sections that are null, inactive, or not direct children of the scroll content, and
    /// leaves y unchanged for them. The gap goes only between placed sections. If the first section
    /// sits at 8 with height 200, the next goes at 208 + InspectorSectionGap.
    /// </summary>
    private bool PlaceInspectorSection(RectTransform section, ref float y, ref bool placedAny)
    {
        if (section == null || !section.gameObject.activeSelf || section.parent != inspectorObjectControlsContent)
        {
            return false;
        }

        if (placedAny)
        {
            y += InspectorSectionGap;
        }

        bool changed = SetTopCenteredPosition(section, y);
        // A negative height is treated as zero, so y never moves backwards.
        y += Mathf.Max(0f, section.sizeDelta.y);
        placedAny = true;
        return changed;
    }
    /// <summary>
    /// Keeps the scroll view inside the content's current bounds after a resize. It stops any
    /// inertial motion first, so momentum does not carry the view past the new limits. Content that
    /// fits within the viewport, with 0.5 of tolerance, is snapped back to the top.
    /// </summary>
    private void ClampInspectorObjectControlsScrollPosition()
    {
        if (inspectorObjectControlsScrollRect == null ||
            inspectorObjectControlsContent == null ||
            inspectorObjectControlsViewport == null)
        {
            return;
        }

        float contentHeight = Mathf.Max(
            1f,
            inspectorObjectControlsContent.rect.height > 1f
                ? inspectorObjectControlsContent.rect.height
                : inspectorObjectControlsContent.sizeDelta.y);
        float viewportHeight = Mathf.Max(
            1f,
            inspectorObjectControlsViewport.rect.height > 1f
                ? inspectorObjectControlsViewport.rect.height
                : inspectorObjectControlsViewport.sizeDelta.y);

        inspectorObjectControlsScrollRect.StopMovement();
        if (contentHeight <= viewportHeight + 0.5f)
        {
            // In a Unity ScrollRect, a vertical normalized position of 1 is the top of the
            // content.
            inspectorObjectControlsScrollRect.verticalNormalizedPosition = 1f;
            inspectorObjectControlsContent.anchoredPosition = Vector2.zero;
            return;
        }

        inspectorObjectControlsScrollRect.verticalNormalizedPosition =
            Mathf.Clamp01(inspectorObjectControlsScrollRect.verticalNormalizedPosition);
        // Content 900 high in a 600-high viewport lets the content's anchored y range from 0 to
        // 300. Any x offset is reset to 0.
        float maxScrollY = Mathf.Max(0f, contentHeight - viewportHeight);
        Vector2 clampedPosition = inspectorObjectControlsContent.anchoredPosition;
        clampedPosition.x = 0f;
        clampedPosition.y = Mathf.Clamp(clampedPosition.y, 0f, maxScrollY);
        inspectorObjectControlsContent.anchoredPosition = clampedPosition;
    }
    /// <summary>
    /// Derives the two-column grid used by every section. The section width is at least 390, and
    /// fullWidth is that width minus 20, with a floor of 120. halfWidth splits fullWidth around
    /// FeatureMenuHeaderScrollClearance, with a floor of 92, and the right column starts after the
    /// left one plus that gap. A 390-wide section gives fullWidth 370. A null section root uses
    /// 390.
    /// </summary>
    private static void ResolveInspectorColumnWidths(
        RectTransform sectionRoot,
        out float fullWidth,
        out float halfWidth,
        out float leftX,
        out float rightX)
    {
        float sectionWidth = sectionRoot != null
            ? Mathf.Max(390f, sectionRoot.sizeDelta.x)
            : 390f;
        fullWidth = Mathf.Max(120f, sectionWidth - 20f);
        float columnGap = FeatureMenuHeaderScrollClearance;
        halfWidth = Mathf.Max(92f, (fullWidth - columnGap) * 0.5f);
        leftX = InspectorSectionGap;
        rightX = leftX + halfWidth + columnGap;
    }
    /// <summary>
    /// An index outside the chip list returns false and changes nothing.
    /// </summary>
    private bool SetInspectorStatusChipRect(int index, float x, float y, float width, float height, bool active)
    {
        if (index < 0 || index >= inspectorStatusChipButtons.Count)
        {
            return false;
        }

        return SetButtonRect(inspectorStatusChipButtons[index], x, y, width, height, active);
    }
    /// <summary>
    /// Lays out two related buttons on one row. When both are shown they take half widths. When
    /// only one is shown, that button moves to leftX at full width and the other is hidden. y
    /// advances by rowHeight + 6 whenever at least one button is shown, and stays put when neither
    /// is.
    /// </summary>
    private static bool SetOptionalButtonPair(
        Button leftButton,
        bool showLeft,
        Button rightButton,
        bool showRight,
        float leftX,
        float rightX,
        float halfWidth,
        float fullWidth,
        float rowHeight,
        ref float y)
    {
        bool changed = false;
        if (showLeft && showRight)
        {
            changed |= SetButtonRect(leftButton, leftX, y, halfWidth, rowHeight, true);
            changed |= SetButtonRect(rightButton, rightX, y, halfWidth, rowHeight, true);
            y += rowHeight + 6f;
        }
        else if (showLeft)
        {
            changed |= SetButtonRect(leftButton, leftX, y, fullWidth, rowHeight, true);
            changed |= SetButtonRect(rightButton, rightX, y, halfWidth, rowHeight, false);
            y += rowHeight + 6f;
        }
        else if (showRight)
        {
            changed |= SetButtonRect(leftButton, leftX, y, halfWidth, rowHeight, false);
            changed |= SetButtonRect(rightButton, leftX, y, fullWidth, rowHeight, true);
            y += rowHeight + 6f;
        }
        else
        {
            changed |= SetButtonRect(leftButton, leftX, y, halfWidth, rowHeight, false);
            changed |= SetButtonRect(rightButton, rightX, y, halfWidth, rowHeight, false);
        }

        return changed;
    }
    /// <summary>
    /// Sets the vertex picker buttons on a fixed four-column grid. Three 6-unit gaps come out of
    /// the width, so 370 gives (370 − 18) / 4 = 88 per button. The column count 4 must stay in step
    /// with ResolveEffectPickerRowCount, which the caller uses to advance past the grid.
    /// </summary>
    private bool LayoutInspectorVertexEffectPickerButtons(
        float leftX,
        float y,
        float fullWidth,
        float rowHeight,
        bool active)
    {
        bool changed = false;
        float buttonWidth = (fullWidth - 18f) / 4f;
        for (int index = 0; index < inspectorVertexEffectModeButtons.Length && index < InspectorVertexEffectOrder.Length; index++)
        {
            changed |= SetEffectPickerButtonRect(
                inspectorVertexEffectModeButtons[index],
                leftX,
                y,
                buttonWidth,
                rowHeight,
                active,
                index,
                4,
                6f);
        }

        return changed;
    }
    /// <summary>
    /// Uses the same four-column grid as the vertex picker, for the edge effect buttons.
    /// </summary>
    private bool LayoutInspectorEdgeEffectPickerButtons(
        float leftX,
        float y,
        float fullWidth,
        float rowHeight,
        bool active)
    {
        bool changed = false;
        float buttonWidth = (fullWidth - 18f) / 4f;
        for (int index = 0; index < inspectorEdgeEffectModeButtons.Length && index < InspectorEdgeEffectOrder.Length; index++)
        {
            changed |= SetEffectPickerButtonRect(
                inspectorEdgeEffectModeButtons[index],
                leftX,
                y,
                buttonWidth,
                rowHeight,
                active,
                index,
                4,
                6f);
        }

        return changed;
    }
    /// <summary>
    /// Uses the same four-column grid as the vertex picker, for the face effect buttons.
    /// </summary>
    private bool LayoutInspectorFaceEffectPickerButtons(
        float leftX,
        float y,
        float fullWidth,
        float rowHeight,
        bool active)
    {
        bool changed = false;
        float buttonWidth = (fullWidth - 18f) / 4f;
        for (int index = 0; index < inspectorFaceEffectModeButtons.Length && index < InspectorFaceEffectOrder.Length; index++)
        {
            changed |= SetEffectPickerButtonRect(
                inspectorFaceEffectModeButtons[index],
                leftX,
                y,
                buttonWidth,
                rowHeight,
                active,
                index,
                4,
                6f);
        }

        return changed;
    }
    /// <summary>
    /// Turns a picker index into a grid cell, filling left to right and then down. With 4 columns
    /// and 88-wide buttons, index 5 lands in row 1, column 1, at x = leftX + 94 and y + 36, where
    /// the row step is rowHeight + 6.
    /// </summary>
    private static bool SetEffectPickerButtonRect(
        Button button,
        float leftX,
        float y,
        float buttonWidth,
        float rowHeight,
        bool active,
        int index,
        int columns,
        float columnGap)
    {
        int row = index / columns;
        int column = index % columns;
        float x = leftX + column * (buttonWidth + columnGap);
        float buttonY = y + row * (rowHeight + 6f);
        return SetButtonRect(button, x, buttonY, buttonWidth, rowHeight, active);
    }
    /// <summary>
    /// Rounds up so a partly filled last row still counts. Eight modes give 2 rows, and nine give
    /// 3.
    /// </summary>
    private static int ResolveEffectPickerRowCount(int count)
    {
        return Mathf.CeilToInt(count / 4f);
    }
    /// <summary>
    /// A null button returns false. Otherwise the button's transform is positioned as a
    /// RectTransform through SetTopLeftRect.
    /// </summary>
    private static bool SetButtonRect(Button button, float x, float y, float width, float height, bool active)
    {
        if (button == null)
        {
            return false;
        }

        return SetTopLeftRect(button.transform as RectTransform, x, y, width, height, active);
    }
}
