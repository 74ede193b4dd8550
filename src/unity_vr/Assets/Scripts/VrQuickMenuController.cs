using System;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;
#if UNITY_XR_INTERACTION_TOOLKIT
using UnityEngine.XR.Interaction.Toolkit;
using XRBaseInteractor = UnityEngine.XR.Interaction.Toolkit.Interactors.XRBaseInteractor;
#endif
#if OCULUS_INTERACTION_AVAILABLE
using Oculus.Interaction;
#endif
#if OPENXR_AVAILABLE
using UnityEngine.XR.OpenXR;
#endif
#if ARFOUNDATION_AVAILABLE
using UnityEngine.XR.ARFoundation;
#endif

public partial class VrQuickMenuController : MonoBehaviour
{
    private static void UpdateBorderSegment(RectTransform parent, string name, Vector2 position, Vector2 size, Color color)
    {
        RectTransform borderRect = parent.Find(name) as RectTransform;
        if (borderRect == null)
        {
            return;
        }

        borderRect.anchorMin = new Vector2(0.5f, 0.5f);
        borderRect.anchorMax = new Vector2(0.5f, 0.5f);
        borderRect.pivot = new Vector2(0.5f, 0.5f);
        borderRect.anchoredPosition = position;
        borderRect.sizeDelta = size;
        Image image = borderRect.GetComponent<Image>();
        if (image != null)
        {
            image.color = color;
        }
    }

    private void SetActiveToolMode(GlobalToolMode mode)
    {
        if (worldMenusInitialized)
        {
            ClearPointerState(leftPointer);
            ClearPointerState(rightPointer);
            dragState.Clear();
        }

        activeToolMode = mode;
        ApplyModeLayout(true);
        ScheduleDeferredMenuGeometryRefresh(true, 0f);
        UpdateVisibilityState();
        PulsePointer(rightPointer, hoverPulseAmplitudeScale, hoverPulseDurationScale);
    }

    private void CycleActiveToolMode()
    {
        int currentIndex = Array.IndexOf(ToolModeOrder, activeToolMode);
        int nextIndex = currentIndex < 0 ? 0 : (currentIndex + 1) % ToolModeOrder.Length;
        SetActiveToolMode(ToolModeOrder[nextIndex]);
    }

    private void SetActiveFeaturePanelCategory(FeaturePanelCategory category)
    {
        if (category == FeaturePanelCategory.MathLab && !exposeMathLabPanel)
        {
            category = FeaturePanelCategory.System;
        }

        if (activeFeaturePanelCategory == category && worldMenusInitialized)
        {
            return;
        }

        if (worldMenusInitialized)
        {
            ClearPointerState(leftPointer);
            ClearPointerState(rightPointer);
            dragState.Clear();
        }

        activeFeaturePanelCategory = category;
        ApplyFeaturePanelCategoryLayout(true);
        ScheduleDeferredMenuGeometryRefresh(true, 0f);
        UpdateVisibilityState();
        UpdateControlsLegendPanel(true);
        PulsePointer(rightPointer, hoverPulseAmplitudeScale, hoverPulseDurationScale);
    }

    private void ApplyModeLayout(bool deferGeometryRefresh = false)
    {
        ApplyModeButtonVisual(buildModeButton, activeToolMode == GlobalToolMode.ShapeLibrary, buildModeTint);
        ApplyModeButtonVisual(editObjectsModeButton, activeToolMode == GlobalToolMode.EditObjects, editObjectsModeTint);
        ApplyModeButtonVisual(transformModeButton, activeToolMode == GlobalToolMode.Appearance, transformModeTint);
        ApplyModeButtonVisual(motionModeButton, activeToolMode == GlobalToolMode.Motion, motionModeTint);
        ApplyModeButtonVisual(analyzeModeButton, activeToolMode == GlobalToolMode.Workspace, analyzeModeTint);
        ApplyModeButtonVisual(exportModeButton, activeToolMode == GlobalToolMode.Export, exportModeTint);
        ApplyModeButtonVisual(settingsModeButton, activeToolMode == GlobalToolMode.Settings, settingsModeTint);
        UpdateModeContextStripText();
        ApplyFeaturePanelCategoryLayout(deferGeometryRefresh);
        if (deferGeometryRefresh)
        {
            ScheduleDeferredMenuGeometryRefresh(true, -1f);
        }
        else
        {
            AlignFeatureMenuFrameToCanvas();
            AlignPanelGrabBridgeBetweenMenus();
            EnsureMenuPanelBorders();
        }
        UpdateInspectorPanel();
        UpdateInteractionStateStrip(true);
        UpdateControlsLegendPanel(true);
    }

    private void ApplyFeaturePanelCategoryLayout(bool deferGeometryRefresh = false)
    {
        SetFeatureMenuVisible(mainMenuVisible);
        SetMathLabVisible(false);
        SetSystemVisible(false);
        ApplyFeatureSectionFilterForActiveMode(deferGeometryRefresh);
    }

    private Vector3 ResolveActiveFeatureCategoryCanvasOffset()
    {
        return featureCanvasLocalOffset;
    }

    private void ApplyModeButtonVisual(Button button, bool selected, Color tint)
    {
        if (button == null)
        {
            return;
        }

        Image image = button.GetComponent<Image>();
        if (image != null)
        {
            Color surface = selected ? UiModeTabSelected : UiButton;
            image.color = surface;
            ConfigureModeTabColorBlock(button, selected);
        }

        TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null)
        {
            label.color = UiTitleText;
            label.fontStyle = FontStyles.Bold;
            label.outlineColor = UiTitleOutline;
            label.outlineWidth = Mathf.Max(label.outlineWidth, selected ? 0.08f : 0.055f);
        }

        Text legacyLabel = button.GetComponentInChildren<Text>(true);
        if (legacyLabel != null)
        {
            legacyLabel.color = UiTitleText;
            legacyLabel.fontStyle = FontStyle.Bold;
        }
    }

    private static void ConfigureModeTabColorBlock(Button button, bool selected)
    {
        if (button == null)
        {
            return;
        }

        Color surface = selected ? UiModeTabSelected : UiButton;
        ColorBlock colors = button.colors;
        colors.normalColor = surface;
        colors.highlightedColor = UiModeTabHover;
        colors.pressedColor = BlendUiColor(surface, Color.black, 0.32f);
        colors.selectedColor = UiModeTabSelected;
        colors.disabledColor = UiButtonDisabled;
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.055f;
        button.colors = colors;
        button.transition = Selectable.Transition.ColorTint;
        button.navigation = new Navigation
        {
            mode = Navigation.Mode.None
        };
    }

    private void ApplyFeatureSectionFilterForActiveMode(bool deferLayoutRebuild = false)
    {
        if (featureMenuAccordion == null || featureMenuAccordion.sections == null)
        {
            return;
        }

        bool expandFirstVisibleSection = expandFirstVisibleSectionOnModeSelect && activeToolMode != GlobalToolMode.None;
        int firstVisibleSectionIndex = -1;
        bool hasVisibleExpandedSection = false;
        for (int i = 0; i < featureMenuAccordion.sections.Count; i++)
        {
            SidebarAccordionController.Section section = featureMenuAccordion.sections[i];
            if (section == null)
            {
                continue;
            }

            bool shouldShow = IsSectionVisibleForCurrentMenuState(section.title);
            SetSectionVisible(section, shouldShow);
            if (!shouldShow && section.expanded)
            {
                SetSectionExpandedVisualState(section, false);
            }
            if (shouldShow)
            {
                if (firstVisibleSectionIndex < 0)
                {
                    firstVisibleSectionIndex = i;
                }
                if (section.expanded)
                {
                    hasVisibleExpandedSection = true;
                }
            }
        }

        if (expandFirstVisibleSection && !hasVisibleExpandedSection && firstVisibleSectionIndex >= 0)
        {
            featureMenuAccordion.SetSectionExpanded(firstVisibleSectionIndex, true, false);
        }

        if (featureMenuAccordion.contentRoot != null)
        {
            if (deferLayoutRebuild)
            {
                LayoutRebuilder.MarkLayoutForRebuild(featureMenuAccordion.contentRoot);
            }
            else
            {
                Canvas.ForceUpdateCanvases();
                LayoutRebuilder.ForceRebuildLayoutImmediate(featureMenuAccordion.contentRoot);
            }
        }

        ResetFeatureMenuScrollToTop();
    }

    private void ResetFeatureMenuScrollToTop()
    {
        if (featureMenuAccordion == null || featureMenuAccordion.contentRoot == null || featureMenuCanvas == null)
        {
            return;
        }

        ScrollRect[] scrollRects = featureMenuCanvas.GetComponentsInChildren<ScrollRect>(true);
        for (int i = 0; i < scrollRects.Length; i++)
        {
            ScrollRect scrollRect = scrollRects[i];
            if (scrollRect == null || scrollRect.content != featureMenuAccordion.contentRoot)
            {
                continue;
            }

            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(featureMenuAccordion.contentRoot);
            scrollRect.StopMovement();
            scrollRect.velocity = Vector2.zero;
            scrollRect.content.anchoredPosition = new Vector2(scrollRect.content.anchoredPosition.x, 0f);
            scrollRect.normalizedPosition = new Vector2(0f, 1f);
            scrollRect.verticalNormalizedPosition = 1f;
            return;
        }
    }

    private static void SetSectionVisible(SidebarAccordionController.Section section, bool visible)
    {
        if (section == null)
        {
            return;
        }

        Transform groupTransform = section.headerButton != null ? section.headerButton.transform.parent : null;
        if (groupTransform != null)
        {
            groupTransform.gameObject.SetActive(visible);
        }
        if (section.headerButton != null)
        {
            section.headerButton.gameObject.SetActive(visible);
        }
        if (section.bodyRoot != null)
        {
            section.bodyRoot.gameObject.SetActive(visible && section.expanded);
        }
    }

    private static void SetSectionExpandedVisualState(SidebarAccordionController.Section section, bool expanded)
    {
        if (section == null)
        {
            return;
        }

        section.expanded = expanded;
        if (section.bodyRoot != null)
        {
            section.bodyRoot.gameObject.SetActive(expanded);
        }

        if (section.headerLabel != null)
        {
            string glyph = expanded ? "▼" : "▶";
            section.headerLabel.text = glyph + " " + section.title;
        }
    }

    private bool IsSectionVisibleForCurrentMenuState(string sectionTitle)
    {
        if (activeToolMode == GlobalToolMode.None)
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(sectionTitle))
        {
            return true;
        }

        if (ResolveFeaturePanelCategory(sectionTitle) == FeaturePanelCategory.MathLab && !exposeMathLabPanel)
        {
            return false;
        }
        if (activeToolMode == GlobalToolMode.EditObjects && ProductUiCopyContract.SectionBelongsToCategory(sectionTitle, "Edit Objects"))
        {
            return true;
        }

        SectionModeGroup group = ResolveSectionModeGroup(sectionTitle);
        if (group == SectionModeGroup.System)
        {
            return activeToolMode == GlobalToolMode.Settings;
        }

        switch (group)
        {
            case SectionModeGroup.ShapeLibrary:
                return activeToolMode == GlobalToolMode.ShapeLibrary;
            case SectionModeGroup.EditObjects:
                return activeToolMode == GlobalToolMode.EditObjects;
            case SectionModeGroup.Appearance:
                return activeToolMode == GlobalToolMode.Appearance;
            case SectionModeGroup.Motion:
                return activeToolMode == GlobalToolMode.Motion;
            case SectionModeGroup.Workspace:
                return activeToolMode == GlobalToolMode.Settings || activeToolMode == GlobalToolMode.Workspace;
            case SectionModeGroup.Export:
                return activeToolMode == GlobalToolMode.Settings || activeToolMode == GlobalToolMode.Export;
            case SectionModeGroup.Settings:
                return activeToolMode == GlobalToolMode.Settings;
            default:
                return true;
        }
    }

    private static FeaturePanelCategory ResolveFeaturePanelCategory(string sectionTitle)
    {
        string clean = StripGroupPrefix(sectionTitle);
        if (string.IsNullOrWhiteSpace(clean))
        {
            return FeaturePanelCategory.Objects;
        }

        string lower = clean.Trim().ToLowerInvariant();
        if (lower.Contains("math"))
        {
            return FeaturePanelCategory.MathLab;
        }
        if (lower.Contains("reset") ||
            lower.Contains("help"))
        {
            return FeaturePanelCategory.System;
        }

        return FeaturePanelCategory.Objects;
    }

    private void ApplySectionGroupingForModeUi()
    {
        if (sectionGroupingApplied || featureMenuAccordion == null || featureMenuAccordion.sections == null)
        {
            return;
        }

        sectionGroupingApplied = true;
    }

    private static string StripGroupPrefix(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }

        string trimmed = title.Trim();
        if (!trimmed.StartsWith("[", StringComparison.Ordinal))
        {
            return trimmed;
        }

        int prefixEnd = trimmed.IndexOf("] ", StringComparison.Ordinal);
        if (prefixEnd <= 0 || prefixEnd + 2 >= trimmed.Length)
        {
            return trimmed;
        }

        return trimmed.Substring(prefixEnd + 2).Trim();
    }

    private static SectionModeGroup ResolveSectionModeGroup(string sectionTitle)
    {
        if (string.IsNullOrWhiteSpace(sectionTitle))
        {
            return SectionModeGroup.System;
        }

        string clean = StripGroupPrefix(sectionTitle).Trim().ToLowerInvariant();
        if (clean.Contains("advanced geometry") || clean.Contains("imported geometry"))
        {
            return SectionModeGroup.ShapeLibrary;
        }
        if (clean.Contains("tesseract") || clean.Contains("shell"))
        {
            return SectionModeGroup.ShapeLibrary;
        }
        if (clean.Contains("tutorial") ||
            clean.Contains("guided") ||
            clean.Contains("tour") ||
            clean.Contains("first steps") ||
            clean.Contains("starter") ||
            clean.Contains("advanced") ||
            clean.Contains("license") ||
            clean.Contains("settings"))
        {
            return SectionModeGroup.Settings;
        }
        if (clean.Contains("curated") ||
            clean.Contains("core") ||
            clean.Contains("polytope") ||
            clean.Contains("polychoron") ||
            clean.Contains("polychora") ||
            clean.Contains("stellated") ||
            clean.Contains("star") ||
            clean.Contains("prismatic") ||
            clean.Contains("duoprism") ||
            clean.Contains("prism") ||
            clean.Contains("antiprism") ||
            clean.Contains("procedural") ||
            clean.Contains("generator") ||
            clean.Contains("honeycomb") ||
            clean.Contains("implicit") ||
            clean.Contains("sdf") ||
            clean.Contains("slice") ||
            clean.Contains("continuous") ||
            clean.Contains("curved") ||
            clean.Contains("solid") ||
            clean.Contains("exotic") ||
            clean.Contains("hyperrectangle") ||
            clean.Contains("ellipsoid") ||
            clean.Contains("sphere") ||
            clean.Contains("torus") ||
            clean.Contains("custom") ||
            clean.Contains("shape") ||
            clean.Contains("topological") ||
            clean.Contains("fiber"))
        {
            return SectionModeGroup.ShapeLibrary;
        }
        if (clean.Contains("automation") ||
            clean.Contains("favorite"))
        {
            return SectionModeGroup.EditObjects;
        }
        if (clean.Contains("appearance") ||
            clean.Contains("visual") ||
            clean.Contains("color") ||
            clean.Contains("texture"))
        {
            return SectionModeGroup.Appearance;
        }
        if (clean.Contains("motion") ||
            clean.Contains("detail") ||
            clean.Contains("size") ||
            clean.Contains("autorotate") ||
            clean.Contains("auto-rotate") ||
            clean.Contains("geometry"))
        {
            return SectionModeGroup.Motion;
        }
        if (clean.Contains("edit objects") ||
            clean.Contains("selection") ||
            clean.Contains("object") ||
            clean.Contains("demo"))
        {
            return SectionModeGroup.EditObjects;
        }
        if (clean.Contains("workspace") ||
            clean.Contains("placement"))
        {
            return SectionModeGroup.Workspace;
        }
        if (clean.Contains("export") ||
            clean.Contains("capture") ||
            clean.Contains("record"))
        {
            return SectionModeGroup.Export;
        }

        return SectionModeGroup.System;
    }

    private static string ResolveGroupTag(SectionModeGroup group)
    {
        switch (group)
        {
            case SectionModeGroup.ShapeLibrary:
                return "SHAPES";
            case SectionModeGroup.EditObjects:
                return "EDIT";
            case SectionModeGroup.Appearance:
                return "LOOK";
            case SectionModeGroup.Motion:
                return "MOTION";
            case SectionModeGroup.Workspace:
                return "SPACE";
            case SectionModeGroup.Export:
                return "EXPORT";
            case SectionModeGroup.Settings:
                return "SETTINGS";
            default:
                return "SYSTEM";
        }
    }

    private static Color ResolveGroupHeaderColor(SectionModeGroup group)
    {
        switch (group)
        {
            case SectionModeGroup.ShapeLibrary:
                return BlendUiColor(UiButtonMuted, UiAccentBlue, 0.62f);
            case SectionModeGroup.EditObjects:
                return BlendUiColor(UiButtonMuted, UiAccentBlueSoft, 0.62f);
            case SectionModeGroup.Appearance:
                return BlendUiColor(UiButtonMuted, UiAccentBlueSoft, 0.52f);
            case SectionModeGroup.Motion:
                return BlendUiColor(UiButtonMuted, UiAccentViolet, 0.62f);
            case SectionModeGroup.Workspace:
                return BlendUiColor(UiButtonMuted, UiAccentAmber, 0.62f);
            case SectionModeGroup.Export:
                return BlendUiColor(UiButtonMuted, UiAccentAmber, 0.52f);
            case SectionModeGroup.Settings:
                return BlendUiColor(UiButtonMuted, UiTextMuted, 0.52f);
            default:
                return UiButtonMuted;
        }
    }

    private void UpdateModeContextStripText()
    {
        if (contextStripText == null)
        {
            return;
        }

        contextStripText.text = activeToolMode switch
        {
            GlobalToolMode.None =>
                "Choose Shapes for geometry, or Settings for workspace, export, controls, licensing, diagnostics, and help.",
            GlobalToolMode.ShapeLibrary =>
                "Shapes: choose built-in, continuous, exotic, or custom shapes. Additive placement is the default.",
            GlobalToolMode.EditObjects =>
                "Edit Objects: select, duplicate, delete, hide, lock, solo, and manage loaded objects.",
            GlobalToolMode.Appearance =>
                "Appearance: faces, edges, vertices, color animation, colors, and textures.",
            GlobalToolMode.Motion =>
                "Motion: auto-rotate, rotation planes, sensitivity, size, mesh continuity, and color gradient.",
            GlobalToolMode.Workspace =>
                "Workspace: placement, catalog overlay, and multi-object workflow.",
            GlobalToolMode.Export =>
                "Export: transparent PNG stills and full automation PNG sequences for creator workflows.",
            GlobalToolMode.Settings =>
                "Settings: workspace, creator export, guided tour, starter shapes, projection, license, menu appearance, and system actions.",
            _ =>
                "Open the menu for shapes, object editing, settings, and license controls."
        };
    }

    private void UpdateControlsLegendPanel(bool force = false)
    {
        if (controlsLegendBodyText == null)
        {
            return;
        }

        if (!force && Time.unscaledTime < nextControlsLegendRefreshAt)
        {
            return;
        }
        nextControlsLegendRefreshAt = Time.unscaledTime + Mathf.Max(0.1f, controlsLegendRefreshIntervalSeconds);

        if (controlsLegendTitleText != null)
        {
            controlsLegendTitleText.text = ResolveControlsLegendTitle();
        }

        string summary = BuildControlsLegendSummary();
        if (!force && string.Equals(lastControlsLegendText, summary, StringComparison.Ordinal))
        {
            return;
        }

        controlsLegendBodyText.text = summary;
        lastControlsLegendText = summary;
    }

    private string BuildControlsLegendSummary()
    {
        StringBuilder sb = new StringBuilder(700);
        sb.Append("Panel: ").Append(ResolveToolModeDisplayName(activeToolMode)).Append('\n');
        sb.Append('\n');

        AppendCommonMenuSummary(sb);
        sb.Append('\n');

        switch (activeToolMode)
        {
            case GlobalToolMode.None:
                sb.Append("- Choose Shapes or Settings to show that panel\n");
                sb.Append("- Controls and Show/Hide Edit share the right-side utility dock\n");
                break;
            case GlobalToolMode.ShapeLibrary:
                AppendShapeCatalogControls(sb);
                break;
            case GlobalToolMode.EditObjects:
                AppendEditObjectsControls(sb);
                break;
            case GlobalToolMode.Appearance:
                AppendAppearanceControls(sb);
                break;
            case GlobalToolMode.Motion:
                AppendMotionControls(sb);
                break;
            case GlobalToolMode.Workspace:
                AppendWorkspaceObjectControls(sb);
                break;
            case GlobalToolMode.Export:
                AppendExportControls(sb);
                break;
            case GlobalToolMode.Settings:
                AppendSettingsControls(sb);
                break;
        }

        return sb.ToString().TrimEnd();
    }

    private static string ResolveToolModeDisplayName(GlobalToolMode mode)
    {
        switch (mode)
        {
            case GlobalToolMode.None:
                return "No Section";
            case GlobalToolMode.ShapeLibrary:
                return "Shapes";
            case GlobalToolMode.EditObjects:
                return "Edit Objects";
            case GlobalToolMode.Appearance:
                return "Appearance";
            case GlobalToolMode.Motion:
                return "Motion";
            case GlobalToolMode.Workspace:
                return "Workspace";
            case GlobalToolMode.Export:
                return "Export";
            case GlobalToolMode.Settings:
                return "Settings";
            default:
                return mode.ToString();
        }
    }

    private string ResolveControlsLegendTitle()
    {
        switch (activeToolMode)
        {
            case GlobalToolMode.None:
                return "Menu Controls";
            case GlobalToolMode.ShapeLibrary:
                return "Shapes Controls";
            case GlobalToolMode.EditObjects:
                return "Edit Objects Controls";
            case GlobalToolMode.Appearance:
                return "Appearance Controls";
            case GlobalToolMode.Motion:
                return "Motion Controls";
            case GlobalToolMode.Workspace:
                return "Workspace Controls";
            case GlobalToolMode.Export:
                return "Export Controls";
            case GlobalToolMode.Settings:
                return "Settings Controls";
            default:
                return "Menu Controls";
        }
    }

    private void AppendCommonMenuSummary(StringBuilder sb)
    {
        sb.Append("Menu Input\n");
        sb.Append("- ").Append(ResolveMenuToggleBindingSummary()).Append('\n');
        sb.Append("- Trigger: press highlighted buttons, sliders, and color wheels\n");
        sb.Append("- B: back/close; if the menu is hidden, B brings it back\n");
        sb.Append("- Left stick over menu: scroll the list\n");
        sb.Append("- Right stick over slider/color: adjust the value\n");
        sb.Append("- Stick clicks: cycle 3D rotation axes or 4D fold planes\n");
    }

    private void AppendShapeCatalogControls(StringBuilder sb)
    {
        sb.Append("Shapes\n");
        sb.Append("- Trigger a shape button: add that shape as a new object\n");
        sb.Append("- Additive Placement ON keeps existing objects\n");
        sb.Append("- Additive Placement is on by default; catalog picks add objects\n");
        sb.Append("- Imported Geometry pulls in the newest JSON/CSV/OBJ asset when needed\n");
        sb.Append("- Shape Catalog opens the full shipped shape list\n");
    }

    private void AppendEditObjectsControls(StringBuilder sb)
    {
        sb.Append("Edit Objects\n");
        sb.Append("- Trigger an object row: select it without deleting it\n");
        sb.Append("- Trigger an object in the room: select/grab, and resume held auto-rotate\n");
        sb.Append("- Selection: Single/Multi chooses one-object or batch edits\n");
        sb.Append("- Duplicate, Select All, Clear Extra, Delete, Lock, and Solo live in Edit Objects\n");
        sb.Append("- Show/Hide Edit lives in the right-side utility dock\n");
        sb.Append("- Toolbar tabs jump to Object, Motion, Visuals, Color, Texture, and System\n");
    }

    private void AppendAppearanceControls(StringBuilder sb)
    {
        sb.Append("Appearance\n");
        sb.Append("- Faces, edges, vertices: toggle per selected object\n");
        sb.Append("- Color wheels: trigger or right stick sets the hue\n");
        sb.Append("- Brightness and color cycle speed appear here when the related channel/effect is active\n");
        sb.Append("- Edge effects: spectrum or pulse\n");
        sb.Append("- Textures: choose presets or import a texture set per shape\n");
        sb.Append("- Presets apply to the selected object\n");
    }

    private void AppendMotionControls(StringBuilder sb)
    {
        sb.Append("Motion\n");
        sb.Append("- Auto-Rotate toggles per selected object\n");
        sb.Append("- Shape Size, Vertex Size, Edge Thickness, mesh continuity, and surface color gradient sit in Edit Objects\n");
        sb.Append("- Manual stick rotation stops Auto; turn Auto back on when you want it again\n");
        sb.Append("- Select All first when you intend to batch-edit every object\n");
        AppendStickSummary(sb);
    }

    private void AppendWorkspaceObjectControls(StringBuilder sb)
    {
        sb.Append("Object Selection\n");
        sb.Append("- ").Append(ResolveSelectionBindingSummary()).Append(": select object\n");
        sb.Append("- ").Append(ResolveGrabBindingSummary()).Append(": grab and move selected object\n");
        sb.Append("- ").Append(ResolveScaleBindingSummary()).Append('\n');
        sb.Append('\n');
        sb.Append("Rotation\n");
        AppendStickSummary(sb);
        sb.Append('\n');
        sb.Append("Workspace\n");
        AppendWorkspaceSummary(sb);
    }

    private void AppendExportControls(StringBuilder sb)
    {
        sb.Append("Export / Capture\n");
        sb.Append("- Capture Transparent PNG: one RGBA still, no app menu UI\n");
        sb.Append("- Export Animation Sequence: transparent frames plus manifest.json; automation clips render across their full duration\n");
        sb.Append("- Export Interchange Bundle: all selected-shape interchange files\n");
        sb.Append("- Export Mesh Formats: OBJ/MTL, STL, PLY, glTF/GLB, and USDA\n");
        sb.Append("- Export Math/Data Formats: CSV/JSON, Python/NumPy, MATLAB, and Wolfram files\n");
        sb.Append("- Export Vector/Physics Formats: SVG wire, VTK/VTP, and physics-friendly mesh files\n");
        sb.Append("- Open Export Folder shows where files were written\n");
    }

    private void AppendSettingsControls(StringBuilder sb)
    {
        sb.Append("Settings\n");
        sb.Append("- Workspace controls additive placement and the full shape catalog shortcut\n");
        sb.Append("- Creator Export captures Transparent PNG stills, Animation Sequence frames, and interchange bundles\n");
        sb.Append("- Guided Tour opens the in-headset walkthrough panel\n");
        sb.Append("- Starter Shapes is the quick-start shape area\n");
        sb.Append("- Projection and dimension controls are advanced settings\n");
        sb.Append("- Licensing shows test-token status and refresh actions\n");
        sb.Append("- Report Bug saves diagnostics and opens the configured support flow\n");
        sb.Append("- Menu Appearance controls panel color, tab color, search color, opacity, and text brightness\n");
    }

    private string ResolveSelectionBindingSummary()
    {
        if (objectManipulator != null && objectManipulator.allowTriggerForXrSelection)
        {
            return "A/X or upper trigger";
        }

        return "A/X";
    }
}
