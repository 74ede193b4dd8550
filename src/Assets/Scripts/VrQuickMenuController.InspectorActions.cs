/*
 * Holds the layout helpers, label builders and button handlers behind the VR quick menu's object
 * inspector. The static rect helpers move, resize or toggle RectTransforms and return whether
 * anything changed, ignoring differences within a small tolerance. The label builders turn
 * visibility flags and effect enums into display text. Nearly every handler first checks that
 * geometryManager exists and has a current shape, then makes one selection change on
 * geometryManager, then calls UpdateInspectorPanel so the panel shows the new state. Handlers that
 * change object layout record an undo state before the change, and the Open methods find their
 * overlay controllers on first use, publishing a message when none exists.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class VrQuickMenuController : MonoBehaviour
{
    /// <summary>
    /// A null text yields false; otherwise the result is whatever SetTopLeftRect reports for the
    /// text's rectTransform, so callers can tell whether a relayout actually touched anything.
    /// </summary>
    private static bool SetTopLeftTextRect(TextMeshProUGUI text, float x, float y, float width, float height, bool active)
    {
        return text != null && SetTopLeftRect(text.rectTransform, x, y, width, height, active);
    }

    /// <summary>
    /// The y argument is a downward distance and is stored negated, so x=10, y=40 gives
    /// anchoredPosition (10, -40). The returned flag is true when the active state, position or
    /// size was changed by this call.
    /// </summary>
    private static bool SetTopLeftRect(RectTransform rect, float x, float y, float width, float height, bool active)
    {
        if (rect == null)
        {
            return false;
        }

        // The active-state change counts toward the result even when position and size already
        // match.
        bool changed = SetRectActive(rect, active);
        Vector2 targetPosition = new Vector2(x, -y);
        Vector2 targetSize = new Vector2(width, height);
        // Squared distance is compared with 0.01, so offsets shorter than 0.1 units are ignored:
        // current (10, -40.05) against target (10, -40) gives 0.0025 and nothing is written. This
        // keeps repeated layout passes from rewriting values and reporting a change every time.
        if ((rect.anchoredPosition - targetPosition).sqrMagnitude > 0.01f)
        {
            rect.anchoredPosition = targetPosition;
            changed = true;
        }
        // Size uses the same 0.1-unit tolerance as position, and the two are checked
        // independently, so a call can change only one of them.
        if ((rect.sizeDelta - targetSize).sqrMagnitude > 0.01f)
        {
            rect.sizeDelta = targetSize;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Forces x to 0 and places the rect y units down; returns false when already within the
    /// 0.1-unit tolerance and true only after writing a new position.
    /// </summary>
    private static bool SetTopCenteredPosition(RectTransform rect, float y)
    {
        if (rect == null)
        {
            return false;
        }

        Vector2 target = new Vector2(0f, -y);
        if ((rect.anchoredPosition - target).sqrMagnitude <= 0.01f)
        {
            return false;
        }

        rect.anchoredPosition = target;
        return true;
    }

    /// <summary>
    /// Changes only the height and keeps the current width. The tolerance here is an absolute 0.01
    /// on height, tighter than the squared 0.01 used for vectors.
    /// </summary>
    private static bool SetRectHeight(RectTransform rect, float height)
    {
        if (rect == null || Mathf.Abs(rect.sizeDelta.y - height) <= 0.01f)
        {
            return false;
        }

        rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
        return true;
    }

    /// <summary>
    /// Compares against activeSelf, the object's own flag, so a rect under an inactive parent still
    /// counts as active if its own flag is set. Returns true only when the flag is actually
    /// flipped.
    /// </summary>
    private static bool SetRectActive(RectTransform rect, bool active)
    {
        if (rect == null || rect.gameObject.activeSelf == active)
        {
            return false;
        }

        rect.gameObject.SetActive(active);
        return true;
    }

    /// <summary>
    /// Parts are added in a fixed order regardless of call order: vertices and faces visible gives
    /// "Appearance (Vertices + Faces)", and all four off gives plain "Appearance".
    /// </summary>
    private static string BuildInspectorAppearanceTitle(
        bool verticesVisible,
        bool edgesVisible,
        bool facesVisible,
        bool labelsVisible)
    {
        // Capacity 4 matches the most parts the four flags can add.
        var activeParts = new List<string>(4);
        if (verticesVisible)
        {
            activeParts.Add("Vertices");
        }

        if (edgesVisible)
        {
            activeParts.Add("Edges");
        }

        if (facesVisible)
        {
            activeParts.Add("Faces");
        }

        if (labelsVisible)
        {
            activeParts.Add("Labels");
        }

        return activeParts.Count <= 0
            ? "Appearance"
            : "Appearance (" + string.Join(" + ", activeParts) + ")";
    }

    /// <summary>
    /// Both flags give the combined label, one flag gives its own label, and neither gives the
    /// generic rate label.
    /// </summary>
    private static string BuildInspectorColorCycleSpeedLabel(
        bool edgeColorRotationControlsVisible,
        bool faceColorRotationControlsVisible)
    {
        if (edgeColorRotationControlsVisible && faceColorRotationControlsVisible)
        {
            return "Edge + Face Color Speed";
        }

        if (edgeColorRotationControlsVisible)
        {
            return "Edge Color Speed";
        }

        if (faceColorRotationControlsVisible)
        {
            return "Face Color Speed";
        }

        return "Color Rotation Rate";
    }

    /// <summary>
    /// Only BackLayerOnly and FrontLayerOnly get their own text; every other mode value falls
    /// through to "All".
    /// </summary>
    private static string BuildEdgeVisibilityStatusChip(EdgeVisibilityMode mode)
    {
        switch (mode)
        {
            case EdgeVisibilityMode.BackLayerOnly:
                return "Edge View: Back";
            case EdgeVisibilityMode.FrontLayerOnly:
                return "Edge View: Front";
            default:
                return "Edge View: All";
        }
    }

    /// <summary>
    /// A null wheel returns before anything is touched. The card is found through
    /// ResolveColorWheelCard, and SetControlCardInteractive itself returns on a null card.
    /// </summary>
    private static void SetColorWheelCardInteractive(VrColorWheelControl wheel, bool interactive)
    {
        if (wheel == null)
        {
            return;
        }

        wheel.interactable = interactive;
        SetControlCardInteractive(ResolveColorWheelCard(wheel), interactive);
    }

    /// <summary>
    /// Shows or hides the card that holds the wheel rather than the wheel object; when no card is
    /// resolved, nothing happens.
    /// </summary>
    private static void SetColorWheelCardVisible(VrColorWheelControl wheel, bool visible)
    {
        RectTransform card = ResolveColorWheelCard(wheel);
        if (card != null)
        {
            card.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// The card dimmed here is the slider's direct parent; the cast yields null when that parent is
    /// not a RectTransform, and the card step is then skipped. EnforceFixedSliderVisualBounds runs
    /// on every interactivity change, not only on the first.
    /// </summary>
    private static void SetSliderCardInteractive(Slider slider, bool interactive)
    {
        if (slider == null)
        {
            return;
        }

        slider.interactable = interactive;
        EnforceFixedSliderVisualBounds(slider);
        SetControlCardInteractive(slider.transform.parent as RectTransform, interactive);
    }

    /// <summary>
    /// Visibility goes through ResolveSliderCard rather than the direct parent used by
    /// SetSliderCardInteractive.
    /// </summary>
    private static void SetSliderCardVisible(Slider slider, bool visible)
    {
        RectTransform card = ResolveSliderCard(slider);
        if (card != null)
        {
            card.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// A CanvasGroup is added on first use, so later calls reuse it. A disabled card is drawn at
    /// 0.42 alpha, and the group stops both interaction and raycasts for everything under the card,
    /// so its children ignore pointer input.
    /// </summary>
    private static void SetControlCardInteractive(RectTransform card, bool interactive)
    {
        if (card == null)
        {
            return;
        }

        CanvasGroup group = card.GetComponent<CanvasGroup>();
        if (group == null)
        {
            group = card.gameObject.AddComponent<CanvasGroup>();
        }

        group.alpha = interactive ? 1f : 0.42f;
        group.interactable = interactive;
        group.blocksRaycasts = interactive;
    }

    /// <summary>
    /// Only the label list bounds the index. The background and button lists are checked separately
    /// and may be shorter, in which case the missing parts are skipped.
    /// </summary>
    private void SetInspectorStatusChip(int index, string text, bool active)
    {
        if (index < 0 || index >= inspectorStatusChipLabels.Count)
        {
            return;
        }

        TextMeshProUGUI label = inspectorStatusChipLabels[index];
        Image background = index < inspectorStatusChipBackgrounds.Count ? inspectorStatusChipBackgrounds[index] : null;
        Button button = index < inspectorStatusChipButtons.Count ? inspectorStatusChipButtons[index] : null;
        if (label != null)
        {
            label.text = text;
        }

        if (background != null)
        {
            // An active chip blends the muted colour 62% toward the soft accent; an inactive chip
            // uses the plain muted colour.
            Color color = active
                ? BlendUiColor(UiButtonMuted, UiAccentBlueSoft, 0.62f)
                : UiButtonMuted;
            background.color = color;
            if (button != null)
            {
                // The button's colour block is rebuilt from the same colour, so its normal state
                // matches the background.
                ConfigureButtonColorBlock(button, color, UiAccentBlueSoft);
            }
        }

        // Button interactivity does not depend on the chip's active flag; it depends only on
        // whether a current shape exists.
        if (button != null)
        {
            button.interactable = geometryManager != null &&
                                  geometryManager.GetCurrentShape() != null;
        }
    }

    /// <summary>
    /// Scrolls the inspector so the section sits near the top of the viewport. Only direct children
    /// of the content can be scrolled to. For any other section, the system section root switches
    /// the feature panel category instead, and all other sections are ignored.
    /// </summary>
    private void ScrollInspectorToSection(RectTransform section)
    {
        if (inspectorObjectControlsScrollRect == null || section == null)
        {
            return;
        }

        if (section.parent != inspectorObjectControlsContent)
        {
            if (section == inspectorSystemSectionRoot)
            {
                SetActiveFeaturePanelCategory(FeaturePanelCategory.System);
            }

            return;
        }

        // Heights are floored at 1, so the later division never divides by zero.
        float contentHeight = Mathf.Max(1f, inspectorObjectControlsContent != null ? inspectorObjectControlsContent.rect.height : 1f);
        float viewportHeight = Mathf.Max(1f, inspectorObjectControlsViewport != null ? inspectorObjectControlsViewport.rect.height : 1f);
        // With content 1000 high and viewport 400, maxScroll is 600. When the content fits inside
        // the viewport the difference is zero or negative and is floored to 1, so any positive
        // offset clamps to the bottom.
        float maxScroll = Mathf.Max(1f, contentHeight - viewportHeight);
        // The section's distance from the top is its negated anchored y, minus an 8-unit margin. A
        // section at y=-308 gives offset 300, so 1 - 300/600 = 0.5, halfway. Because 1 means the
        // top in a ScrollRect, the fraction is subtracted from 1.
        float targetOffset = Mathf.Max(0f, (-section.anchoredPosition.y) - 8f);
        inspectorObjectControlsScrollRect.verticalNormalizedPosition = Mathf.Clamp01(1f - (targetOffset / maxScroll));
        // Colliders are refreshed after the scroll has moved the content.
        RefreshCanvasCollidersIfNeeded(true, false);
    }

    /// <summary>
    /// The overlay is found once, including inactive objects, and cached; the search runs again
    /// only while the field is still null. On failure a message is published and no refresh
    /// happens.
    /// </summary>
    private void OpenShapeCatalogOverlayFromInspector()
    {
        if (shapeSelectorOverlay == null)
        {
            shapeSelectorOverlay = FindFirstObjectByType<ShapeSelectorOverlayController>(FindObjectsInactive.Include);
        }

        if (shapeSelectorOverlay == null)
        {
            GameEventBus.PublishMessage("Shape catalog overlay is not configured.");
            return;
        }

        shapeSelectorOverlay.Open();
        RefreshCanvasCollidersIfNeeded(true, false);
        UpdateVisibilityState();
    }

    /// <summary>
    /// Opens the automation panel for the selection, then makes sure panelRoot is active, and only
    /// then refreshes colliders and visibility, so they cover the newly shown panel.
    /// </summary>
    private void OpenShapeAutomationPanelFromInspector()
    {
        if (shapeAutomationPanelController == null)
        {
            shapeAutomationPanelController = FindFirstObjectByType<ShapeAutomationPanelController>(FindObjectsInactive.Include);
        }

        if (shapeAutomationPanelController == null)
        {
            GameEventBus.PublishMessage("Automation panel is not configured.");
            return;
        }

        shapeAutomationPanelController.OpenForSelectedObject();
        if (panelRoot != null)
        {
            panelRoot.gameObject.SetActive(true);
        }
        RefreshCanvasCollidersIfNeeded(true, false);
        UpdateVisibilityState();
    }

    /// <summary>
    /// Shares the cached automation controller with OpenShapeAutomationPanelFromInspector but shows
    /// the assistant view, and publishes a confirmation only after the panel is shown.
    /// </summary>
    private void OpenShapeAutomationAssistantFromInspector()
    {
        if (shapeAutomationPanelController == null)
        {
            shapeAutomationPanelController = FindFirstObjectByType<ShapeAutomationPanelController>(FindObjectsInactive.Include);
        }

        if (shapeAutomationPanelController == null)
        {
            GameEventBus.PublishMessage("AI Assistant is not configured.");
            return;
        }

        shapeAutomationPanelController.ShowAiAssistantForEditObjects();
        if (panelRoot != null)
        {
            panelRoot.gameObject.SetActive(true);
        }

        GameEventBus.PublishMessage("AI Assistant opened for the selected object.");
        RefreshCanvasCollidersIfNeeded(true, false);
        UpdateVisibilityState();
    }

    /// <summary>
    /// Each toggle handler reads the selection's current flag, writes its negation, then refreshes
    /// the panel; with no manager or no current shape nothing changes and the panel is not
    /// refreshed.
    /// </summary>
    private void ToggleInspectorVerticesControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionVerticesVisible(!geometryManager.GetSelectedShapeVerticesVisible());
        UpdateInspectorPanel();
    }

    private void ToggleInspectorEdgesControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionEdgesVisible(!geometryManager.GetSelectedShapeEdgesVisible());
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Cycling is left entirely to geometryManager; the edge visibility chip text comes from
    /// BuildEdgeVisibilityStatusChip.
    /// </summary>
    private void CycleInspectorEdgeVisibilityModeControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.CycleSelectionEdgeVisibilityMode();
        UpdateInspectorPanel();
    }

    private void ToggleInspectorFacesControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionFacesVisible(!geometryManager.GetSelectedShapeFacesVisible());
        UpdateInspectorPanel();
    }

    private void ToggleInspectorLabelsControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionLabelsVisible(!geometryManager.GetSelectedShapeLabelsVisible());
        UpdateInspectorPanel();
    }

    private void ToggleInspectorAutoRotateControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionAutoRotation(!geometryManager.GetSelectedShapeAutoRotation());
        UpdateInspectorPanel();
    }

    private void ToggleInspectorAutoRotateWanderControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionAutoRotateWander(
            !geometryManager.GetSelectedShapeAutoRotateWander());
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Flips only the given plane's wander flag and leaves the other planes and the overall wander
    /// toggle unchanged.
    /// </summary>
    private void ToggleInspectorWanderPlane(RotationPlane4D plane)
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        bool current = geometryManager.GetSelectedShapeAutoRotateWanderPlaneEnabled(plane);
        geometryManager.SetSelectionAutoRotateWanderPlaneEnabled(plane, !current);
        UpdateInspectorPanel();
    }

    private void ToggleInspectorPsychModeControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionPsychedelicMode(!geometryManager.GetSelectedShapePsychedelicMode());
        UpdateInspectorPanel();
    }

    private void CycleInspectorEdgeEffectControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.CycleSelectionEdgeColorEffectMode();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// The Set handlers apply a mode chosen in a picker directly, while the Cycle handlers step
    /// through modes in whatever order geometryManager uses.
    /// </summary>
    private void SetInspectorEdgeEffectMode(EdgeColorEffectMode mode)
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionEdgeColorEffectMode(mode);
        UpdateInspectorPanel();
    }

    private void CycleInspectorVertexEffectControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.CycleSelectionVertexEffectMode();
        UpdateInspectorPanel();
    }

    private void SetInspectorVertexEffectMode(VertexEffectMode mode)
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionVertexEffectMode(mode);
        UpdateInspectorPanel();
    }

    private void CycleInspectorFaceEffectControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.CycleSelectionFaceColorEffectMode();
        UpdateInspectorPanel();
    }

    private void SetInspectorFaceEffectMode(FaceColorEffectMode mode)
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionFaceColorEffectMode(mode);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Clearing depends only on the edge mode being SolidStrobe. Any other mode, Off included,
    /// leads to ApplyEdgePsychedelicPreset.
    /// </summary>
    private void HandleInspectorEdgePsychedelicPresetPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        // Re-tap one of the matching edge presets to clear back to the restrained baseline.
        if (geometryManager.GetSelectedShapeEdgeColorEffectMode() ==
            EdgeColorEffectMode.SolidStrobe)
        {
            geometryManager.SetSelectionEdgeColorEffectMode(EdgeColorEffectMode.Off);
        }
        else
        {
            geometryManager.ApplyEdgePsychedelicPreset();
        }
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Tapping again clears to Off only while the mode is RainbowEdges; any other mode applies the
    /// rainbow preset.
    /// </summary>
    private void HandleInspectorRainbowEdgePresetPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        if (geometryManager.GetSelectedShapeEdgeColorEffectMode() ==
            EdgeColorEffectMode.RainbowEdges)
        {
            geometryManager.SetSelectionEdgeColorEffectMode(EdgeColorEffectMode.Off);
        }
        else
        {
            geometryManager.ApplyRainbowEdgePsychedelicPreset();
        }
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Unlisted values fall back to the enum name. Several labels differ from their names, such as
    /// BeaconBlink showing "Beacon" and ConstellationPins showing "Stars".
    /// </summary>
    private static string VertexEffectPickerLabel(VertexEffectMode mode)
    {
        switch (mode)
        {
            case VertexEffectMode.Off: return "Off";
            case VertexEffectMode.Glow: return "Glow";
            case VertexEffectMode.Pulse: return "Pulse";
            case VertexEffectMode.Spark: return "Spark";
            case VertexEffectMode.Halo: return "Halo";
            case VertexEffectMode.Orbit: return "Orbit";
            case VertexEffectMode.BeaconBlink: return "Beacon";
            case VertexEffectMode.Trail: return "Trail";
            case VertexEffectMode.CometParticles: return "Comet";
            case VertexEffectMode.Burst: return "Burst";
            case VertexEffectMode.ConstellationPins: return "Stars";
            default: return mode.ToString();
        }
    }

    /// <summary>
    /// SolidStrobe shows as "Pulse" and RainbowEdges as "Spectrum", so labels cannot be turned back
    /// into mode names by their text.
    /// </summary>
    private static string EdgeEffectPickerLabel(EdgeColorEffectMode mode)
    {
        switch (mode)
        {
            case EdgeColorEffectMode.Off: return "Off";
            case EdgeColorEffectMode.SolidStrobe: return "Pulse";
            case EdgeColorEffectMode.PrismaticStrobe: return "Prism";
            case EdgeColorEffectMode.RainbowEdges: return "Spectrum";
            case EdgeColorEffectMode.Electric: return "Electric";
            case EdgeColorEffectMode.Plasma: return "Plasma";
            case EdgeColorEffectMode.Fire: return "Fire";
            case EdgeColorEffectMode.FlowDashes: return "Dashes";
            case EdgeColorEffectMode.NeonTube: return "Neon Tube";
            case EdgeColorEffectMode.EnergyBeam: return "Beam";
            case EdgeColorEffectMode.LightningBranches: return "Lightning";
            case EdgeColorEffectMode.CometTrails: return "Comet";
            case EdgeColorEffectMode.DottedChase: return "Dots";
            case EdgeColorEffectMode.CircuitPulse: return "Circuit";
            case EdgeColorEffectMode.BraidedRope: return "Braid";
            case EdgeColorEffectMode.GlassFiber: return "Glass Fiber";
            case EdgeColorEffectMode.EmberSparks: return "Embers";
            case EdgeColorEffectMode.SpectralFilament: return "Filament";
            default: return mode.ToString();
        }
    }

    /// <summary>
    /// ColorRamp shows as "Gradient" and FacePalette as "Slots"; unlisted values show their enum
    /// name.
    /// </summary>
    private static string FaceEffectPickerLabel(FaceColorEffectMode mode)
    {
        switch (mode)
        {
            case FaceColorEffectMode.Off: return "Off";
            case FaceColorEffectMode.HueOrbit: return "Orbit";
            case FaceColorEffectMode.SolidStrobe: return "Strobe";
            case FaceColorEffectMode.PastelGradient: return "Pastel";
            case FaceColorEffectMode.PrismaticWash: return "Prismatic";
            case FaceColorEffectMode.ColorRamp: return "Gradient";
            case FaceColorEffectMode.FacePalette: return "Slots";
            case FaceColorEffectMode.Iridescent: return "Iridescent";
            case FaceColorEffectMode.ContourBands: return "Bands";
            case FaceColorEffectMode.HologramScanlines: return "Hologram";
            case FaceColorEffectMode.Heatmap: return "Heatmap";
            case FaceColorEffectMode.LiquidMetal: return "Metal";
            case FaceColorEffectMode.GlassGel: return "Glass";
            case FaceColorEffectMode.MoireRipple: return "Moire";
            case FaceColorEffectMode.StarfieldShimmer: return "Starfield";
            case FaceColorEffectMode.CellularVoronoi: return "Cells";
            case FaceColorEffectMode.CheckerGrid: return "Checker Grid";
            case FaceColorEffectMode.SpectralFilament: return "Filament";
            default: return mode.ToString();
        }
    }

    /// <summary>
    /// The preset handlers always apply their preset; unlike the edge preset handlers, tapping
    /// again does not clear anything.
    /// </summary>
    private void HandleInspectorContinuousSmoothPresetPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.ApplyContinuousSmoothPreset();
        UpdateInspectorPanel();
    }

    private void HandleInspectorOriginalPsychedelicPresetPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.ApplyOriginalPsychedelicFacePreset();
        UpdateInspectorPanel();
    }

    private void HandleInspectorPastelSmoothPresetPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.ApplyPastelSmoothFacePreset();
        UpdateInspectorPanel();
    }

    private void HandleInspectorSpectralFilamentPresetPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.ApplySpectralFilamentPreset();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// When the mode is already HueOrbit it goes to Off; any other mode, including a different
    /// active effect, is replaced by HueOrbit.
    /// </summary>
    private void ToggleInspectorFaceHueOrbitControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        FaceColorEffectMode next = geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.HueOrbit
            ? FaceColorEffectMode.Off
            : FaceColorEffectMode.HueOrbit;
        geometryManager.SetSelectionFaceColorEffectMode(next);
        UpdateInspectorPanel();
    }

    private void ToggleInspectorPrismaticWashControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        FaceColorEffectMode next = geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.PrismaticWash
            ? FaceColorEffectMode.Off
            : FaceColorEffectMode.PrismaticWash;
        geometryManager.SetSelectionFaceColorEffectMode(next);
        UpdateInspectorPanel();
    }

    private void ToggleInspectorFaceStrobeControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        FaceColorEffectMode next = geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.SolidStrobe
            ? FaceColorEffectMode.Off
            : FaceColorEffectMode.SolidStrobe;
        geometryManager.SetSelectionFaceColorEffectMode(next);
        UpdateInspectorPanel();
    }

    private void ToggleInspectorFaceRampControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        FaceColorEffectMode next = geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.ColorRamp
            ? FaceColorEffectMode.Off
            : FaceColorEffectMode.ColorRamp;
        geometryManager.SetSelectionFaceColorEffectMode(next);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// The ramp stop handlers do not check that the face mode is ColorRamp; they act on the
    /// selection's ramp whatever effect is showing.
    /// </summary>
    private void HandleInspectorFaceRampNextStopPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.CycleSelectionFaceRampActiveStop();
        UpdateInspectorPanel();
    }

    private void HandleInspectorFaceRampAddPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.AddSelectionFaceRampStop();
        UpdateInspectorPanel();
    }

    private void HandleInspectorFaceRampRemovePressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.RemoveSelectionFaceRampStop();
        UpdateInspectorPanel();
    }

    private void ToggleInspectorFacePaletteControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        FaceColorEffectMode next = geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.FacePalette
            ? FaceColorEffectMode.Off
            : FaceColorEffectMode.FacePalette;
        geometryManager.SetSelectionFaceColorEffectMode(next);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// As with the ramp, the palette handlers do not require the FacePalette mode to be active.
    /// </summary>
    private void HandleInspectorFacePaletteNextFacePressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.CycleSelectionFacePaletteActiveFace();
        UpdateInspectorPanel();
    }

    private void HandleInspectorFacePaletteAddPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.AddSelectionFacePaletteColor();
        UpdateInspectorPanel();
    }

    private void HandleInspectorFacePaletteRemovePressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.RemoveSelectionFacePaletteColor();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// The undo snapshot is taken before the change, so TryUndoLastObjectLayoutChange returns to
    /// the state before this toggle.
    /// </summary>
    private void ToggleInspectorHiddenControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.RecordObjectLayoutUndoState();
        geometryManager.SetSelectionHidden(!geometryManager.GetSelectedShapeHidden());
        UpdateInspectorPanel();
    }

    private void ToggleInspectorLockedControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.RecordObjectLayoutUndoState();
        geometryManager.SetSelectionLocked(!geometryManager.GetSelectedShapeLocked());
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Solo isolation is toggled by geometryManager itself; the handler only records undo state
    /// first and then refreshes.
    /// </summary>
    private void ToggleInspectorSoloControl()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.RecordObjectLayoutUndoState();
        geometryManager.ToggleSoloIsolationForSelection();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Undo needs only the manager, not a current shape. The result of
    /// TryUndoLastObjectLayoutChange is ignored, and the panel is refreshed either way.
    /// </summary>
    private void HandleInspectorUndoPressed()
    {
        if (geometryManager == null)
        {
            return;
        }

        geometryManager.TryUndoLastObjectLayoutChange();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// The snapshot comes before AddSelectedShapeCopy, so an undo returns to the layout without the
    /// copy.
    /// </summary>
    private void HandleInspectorAddCopyPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.RecordObjectLayoutUndoState();
        AddSelectedShapeCopy();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Select all and clear extra work without a current shape, and each records an undo state
    /// first.
    /// </summary>
    private void HandleInspectorSelectAllPressed()
    {
        if (geometryManager == null)
        {
            return;
        }

        geometryManager.RecordObjectLayoutUndoState();
        geometryManager.SelectAllShapes(true);
        UpdateInspectorPanel();
    }

    private void HandleInspectorClearExtraPressed()
    {
        if (geometryManager == null)
        {
            return;
        }

        geometryManager.RecordObjectLayoutUndoState();
        geometryManager.ClearExtraSelections(true);
        UpdateInspectorPanel();
    }
}
