/*
 * Lays out and drives the desktop side of the UI. Stacked controls are placed top-down with a
 * shared y cursor. Effect-picker buttons are forced into fixed three-column grids that the parent
 * layout group does not control. Picker buttons are styled and get short labels for their effect
 * modes, and face-effect actions are forwarded to the geometry manager before the dials are
 * resynced. It also stacks section rows, focuses the Edit Objects panel, queues on-screen
 * messages, and attaches event listeners.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class UIManager : MonoBehaviour
{
    /// <summary>
    /// Places a control that is always visible. It uses a left margin of 20, a fallback height of
    /// 64 and a spacing of 6.
    /// </summary>
    private static void PlaceDesktopSelectable(Selectable selectable, ref float y)
    {
        PlaceDesktopSelectable(selectable, ref y, true);
    }

    private static void PlaceDesktopSelectable(Selectable selectable, ref float y, bool visible)
    {
        // A null selectable, or one without a RectTransform, gives a null rect. PlaceDesktopRect
        // then returns at once and leaves y unchanged.
        RectTransform rect = selectable != null ? selectable.transform as RectTransform : null;
        PlaceDesktopRect(rect, ref y, visible, 20f, 64f, 6f);
    }

    private static void SetDesktopSelectableVisible(Selectable selectable, bool visible)
    {
        RectTransform rect = selectable != null ? selectable.transform as RectTransform : null;
        if (rect != null)
        {
            rect.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// y is a cursor that moves down, so each visible rect makes it more negative. A hidden rect is
    /// deactivated and takes no space. Example: y = -10, sizeDelta.y = 0, so the height falls back
    /// to 64 and y becomes -10 - (64 + 6) = -80.
    /// </summary>
    private static void PlaceDesktopRect(RectTransform rect, ref float y, bool visible, float x = 20f, float fallbackHeight = 64f, float spacing = 6f)
    {
        if (rect == null)
        {
            return;
        }

        rect.gameObject.SetActive(visible);
        if (!visible)
        {
            return;
        }

        // With top-left anchors and pivot, anchoredPosition is measured from the parent's top-left
        // corner, so a negative y means further down.
        EnsureTopLeftAnchors(rect);
        rect.localRotation = Quaternion.identity;
        rect.localScale = Vector3.one;
        rect.anchoredPosition = new Vector2(x, y);
        // With point anchors, sizeDelta.y is the real height. A zero or negative height uses the
        // fallback so the next control never lands on top of this one.
        float height = rect.sizeDelta.y > 0f ? rect.sizeDelta.y : fallbackHeight;
        y -= height + spacing;
    }

    private void PlaceDesktopPickerGrid(Button[] buttons, ref float y, bool visible = true)
    {
        // Visibility is applied before the early return, so a hidden or empty grid still has its
        // buttons deactivated.
        SetDesktopPickerGridVisible(buttons, visible);
        // When there are no buttons or the first one is null, y does not move.
        if (!visible || buttons == null || buttons.Length == 0 || buttons[0] == null)
        {
            return;
        }

        // Lays out the grid with its first row at the current cursor, using the override so the
        // row is not raised to the topmost button's old position.
        NormalizeEffectPickerGrid(buttons, y);
        RectTransform firstRect = buttons[0].transform as RectTransform;
        // This is read after normalization, which sets every sizeDelta to the shared cell, so it
        // is the normalized cell height.
        float buttonHeight = firstRect != null && firstRect.sizeDelta.y > 0f ? firstRect.sizeDelta.y : 58f;
        // The 3 columns and 8 gap must match NormalizeEffectPickerGrid. Example: 7 buttons of
        // height 58 give 3 rows, so y drops by 3 * 66 + 8 = 206.
        int rows = Mathf.CeilToInt(buttons.Length / 3f);
        y -= rows * (buttonHeight + 8f) + 8f;
    }

    private static void SetDesktopPickerGridVisible(Button[] buttons, bool visible)
    {
        if (buttons == null)
        {
            return;
        }

        for (int i = 0; i < buttons.Length; i++)
        {
            if (buttons[i] != null)
            {
                buttons[i].gameObject.SetActive(visible);
            }
        }
    }

    /// <summary>
    /// Runs as a coroutine over three frames. Each frame re-normalizes the grids and then reapplies
    /// the subsection layout, so later layout passes cannot leave the buttons in list positions.
    /// </summary>
    private IEnumerator NormalizeEffectPickerGridsAfterLayout()
    {
        // Normalize after runtime styling and after a layout pass, otherwise
        // stale VerticalLayoutGroup rects can briefly show the replaced UI.
        for (int i = 0; i < 3; i++)
        {
            yield return null;
            NormalizeAllEffectPickerGrids();
            ApplyDesktopEffectSubsectionLayout();
        }

        // Forces a final canvas update so the last normalized positions are applied before the
        // next draw.
        Canvas.ForceUpdateCanvases();
    }

    /// <summary>
    /// Effect pickers use 3 columns, an 8-unit gap and a 20-unit left margin.
    /// </summary>
    private static void NormalizeEffectPickerGrid(Button[] buttons, float? originYOverride = null)
    {
        NormalizeSelectableGrid(buttons, 3, 8f, 20f, originYOverride);
    }

    /// <summary>
    /// Places the controls row by row in equal cells, sized from the first control. It falls back
    /// to 120x58 when that control has no size. The cell width is stretched to fill the parent
    /// between the margins. Example: parent width 400, margin 20, gap 8, 3 columns gives (400 - 40
    /// - 16) / 3 ≈ 114.67.
    /// </summary>
    private static void NormalizeSelectableGrid(Selectable[] controls, int columns, float defaultGap, float leftMargin, float? originYOverride = null)
    {
        // A null or empty array, a null first control or a non-positive column count does nothing.
        // The first control supplies both the cell size and the parent.
        if (controls == null || controls.Length == 0 || controls[0] == null || columns <= 0)
        {
            return;
        }

        RectTransform firstRect = controls[0].transform as RectTransform;
        if (firstRect == null)
        {
            return;
        }

        Vector2 cell = firstRect.sizeDelta;
        if (cell.x <= 0f)
        {
            cell.x = 120f;
        }
        if (cell.y <= 0f)
        {
            cell.y = 58f;
        }

        RectTransform parent = firstRect.parent as RectTransform;
        // The cell is widened only when the parent can hold a positive width. Otherwise the first
        // control's own width is kept.
        if (parent != null && parent.rect.width > leftMargin * 2f + defaultGap * (columns - 1))
        {
            cell.x = (parent.rect.width - leftMargin * 2f - defaultGap * (columns - 1)) / columns;
        }

        // A full-width reset stores the already-correct first-row Y. After
        // swapping one button into a smaller active column we must keep that row
        // instead of moving it upward to fill the removed column's old slot.
        float originY = originYOverride ?? firstRect.anchoredPosition.y;
        // Without an override, the grid starts at the highest row among the controls (the largest
        // y under top-left anchors). A control moved down therefore does not drag the whole grid
        // down.
        if (originYOverride == null)
        {
            for (int i = 1; i < controls.Length; i++)
            {
                if (controls[i] != null && controls[i].transform is RectTransform candidateRect)
                {
                    originY = Mathf.Max(originY, candidateRect.anchoredPosition.y);
                }
            }
        }
        // The gap is used both across and down, so rows and columns are spaced the same.
        float stepX = cell.x + defaultGap;
        float stepY = cell.y + defaultGap;

        for (int i = 0; i < controls.Length; i++)
        {
            if (controls[i] == null || !(controls[i].transform is RectTransform rect))
            {
                continue;
            }

            // Opting out of the parent layout group stops it from moving the buttons back into a
            // vertical list.
            IgnoreAutomaticLayout(rect);
            // Row-major order. Example: index 4 with 3 columns is row 1, column 1, placed at x =
            // 20 + stepX and y = originY - stepY.
            int row = i / columns;
            int column = i % columns;

            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;
            rect.anchoredPosition = new Vector2(leftMargin + column * stepX, originY - row * stepY);
            // Every control gets the same cell, so differently sized buttons line up.
            rect.sizeDelta = cell;
        }

        if (firstRect.parent is RectTransform layoutParent)
        {
            // Do not call LayoutRebuilder during the normalization loop. A layout
            // group can rebuild asynchronously and pull the button back into its
            // automatic vertical-list position before the next frame is drawn.
            LayoutRebuilder.MarkLayoutForRebuild(layoutParent);
        }
    }

    private static void IgnoreAutomaticLayout(RectTransform rect)
    {
        if (rect == null)
        {
            return;
        }

        // Reuses an existing LayoutElement, or adds one so the flag can be set.
        LayoutElement element = rect.GetComponent<LayoutElement>();
        if (element == null)
        {
            element = rect.gameObject.AddComponent<LayoutElement>();
        }
        element.ignoreLayout = true;
    }

    /// <summary>
    /// An active button gets ": ON" added to its label and a nearly opaque accent fill. An inactive
    /// one uses the theme button color at menuOpacity. The other ColorBlock states are derived from
    /// these colors.
    /// </summary>
    private void SyncEffectPickerButton(Button button, string label, bool active)
    {
        if (button == null)
        {
            return;
        }

        SetButtonLabel(button, active ? $"{label}: ON" : label);
        Color fill = active
            ? WithAlpha(menuAccentThemeColor, 0.98f)
            : WithAlpha(menuButtonThemeColor, menuOpacity);
        ColorBlock colors = button.colors;
        colors.normalColor = fill;
        colors.highlightedColor = active
            ? WithAlpha(Lighten(menuAccentThemeColor, 0.10f), 1f)
            : WithAlpha(Lighten(menuButtonThemeColor, 0.08f), 1f);
        // Pressed is a darker shade of the current fill, so it follows whichever state the button
        // is in.
        colors.pressedColor = WithAlpha(Darken(fill, 0.22f), 1f);
        colors.selectedColor = fill;
        // Disabled is derived from the base button color in every case, whether or not the button
        // is active.
        colors.disabledColor = WithAlpha(Darken(menuButtonThemeColor, 0.42f), 0.55f);
        button.colors = colors;
        // The image's own color is also set to the fill, not just the transition colors.
        if (button.targetGraphic is Image graphic)
        {
            graphic.color = fill;
        }
    }

    /// <summary>
    /// Returns short display labels for the picker. Modes not listed fall back to their enum name,
    /// so a new value still gets a label.
    /// </summary>
    private static string GetVertexEffectPickerLabel(VertexEffectMode mode)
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
    /// Display-only labels. Some differ from the enum names; for example, SolidStrobe edges show as
    /// "Pulse".
    /// </summary>
    private static string GetEdgeEffectPickerLabel(EdgeColorEffectMode mode)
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
    /// Face labels are separate from edge labels. The same enum name can read differently here; for
    /// example, SolidStrobe shows as "Strobe".
    /// </summary>
    private static string GetFaceEffectPickerLabel(FaceColorEffectMode mode)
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
    /// Like the other forwarding actions below, the null-conditional makes the edit a no-op without
    /// a geometry manager. The dials are still resynced from geometry.
    /// </summary>
    private void CycleFaceEffectMode()
    {
        geometryManager?.CycleSelectionFaceColorEffectMode();
        SyncShapeDialValuesFromGeometry();
    }

    private void TogglePrismaticPointColorPreset()
    {
        geometryManager?.TogglePrismaticPointColorPreset();
        SyncShapeDialValuesFromGeometry();
    }

    private void ToggleSpectralFilamentPreset()
    {
        geometryManager?.ApplySpectralFilamentPreset();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// Switches between ColorRamp and Off. Any other current mode, Off included, moves to
    /// ColorRamp. This method returns before resyncing when there is no geometry manager.
    /// </summary>
    private void ToggleFaceColorRamp()
    {
        if (geometryManager == null)
        {
            return;
        }

        FaceColorEffectMode nextMode = geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.ColorRamp
            ? FaceColorEffectMode.Off
            : FaceColorEffectMode.ColorRamp;
        geometryManager.SetSelectionFaceColorEffectMode(nextMode);
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleFaceRampStop()
    {
        geometryManager?.CycleSelectionFaceRampActiveStop();
        SyncShapeDialValuesFromGeometry();
    }

    private void AddFaceRampStop()
    {
        geometryManager?.AddSelectionFaceRampStop();
        SyncShapeDialValuesFromGeometry();
    }

    private void RemoveFaceRampStop()
    {
        geometryManager?.RemoveSelectionFaceRampStop();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// The same toggle as the ramp, but for FacePalette: it goes to Off only when FacePalette is
    /// already active.
    /// </summary>
    private void ToggleFacePalette()
    {
        if (geometryManager == null)
        {
            return;
        }

        FaceColorEffectMode nextMode = geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.FacePalette
            ? FaceColorEffectMode.Off
            : FaceColorEffectMode.FacePalette;
        geometryManager.SetSelectionFaceColorEffectMode(nextMode);
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleFacePaletteFace()
    {
        geometryManager?.CycleSelectionFacePaletteActiveFace();
        SyncShapeDialValuesFromGeometry();
    }

    private void AddFacePaletteColor()
    {
        geometryManager?.AddSelectionFacePaletteColor();
        SyncShapeDialValuesFromGeometry();
    }

    private void RemoveFacePaletteColor()
    {
        geometryManager?.RemoveSelectionFacePaletteColor();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// Prefers a TextMeshPro label and falls back to a legacy Text. Inactive children are searched
    /// as well. Only the first component found is updated.
    /// </summary>
    internal static void SetButtonLabel(Button button, string text)
    {
        if (button == null)
        {
            return;
        }

        TextMeshProUGUI tmpText = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (tmpText != null)
        {
            tmpText.text = text;
            return;
        }

        Text legacyText = button.GetComponentInChildren<Text>(true);
        if (legacyText != null)
        {
            legacyText.text = text;
        }
    }

    /// <summary>
    /// Does nothing until the inline controls are configured. Row visibility is set first, because
    /// LayoutSectionRows skips inactive rows and so closes their gaps. A missing toggle counts as
    /// on.
    /// </summary>
    private void RefreshInlineVisualSizeControlsLayout()
    {
        if (!inlineVisualSizeControlsConfigured)
        {
            return;
        }

        if (vertexSizeInlineRow != null)
        {
            vertexSizeInlineRow.gameObject.SetActive(vertexToggle == null || vertexToggle.isOn);
        }

        if (vertexOpacityInlineRow != null)
        {
            vertexOpacityInlineRow.gameObject.SetActive(vertexToggle == null || vertexToggle.isOn);
        }

        if (vertexTrailLifetimeInlineRow != null)
        {
            vertexTrailLifetimeInlineRow.gameObject.SetActive(ShouldShowVertexTrailLifetimeControls());
        }

        if (edgeThicknessInlineRow != null)
        {
            edgeThicknessInlineRow.gameObject.SetActive(edgeToggle == null || edgeToggle.isOn);
        }

        LayoutSectionRows(visualLayersBodyRoot, visualSectionRows);
        LayoutSectionRows(sizeModesBodyRoot, sizeModesSectionRows);
    }

    /// <summary>
    /// The trail lifetime row needs the vertex layer to be on and the selected shape's vertex
    /// effect to use trails. Without a geometry manager it is hidden.
    /// </summary>
    private bool ShouldShowVertexTrailLifetimeControls()
    {
        return (vertexToggle == null || vertexToggle.isOn)
            && geometryManager != null
            && geometryManager.GetSelectedShapeVertexEffectUsesTrails();
    }

    /// <summary>
    /// Clears destination first, so a null parent leaves it empty. Children keep their hierarchy
    /// order. Non-RectTransform children and those matched by exclude are skipped.
    /// </summary>
    private static void CollectDirectChildren(RectTransform parent, List<RectTransform> destination, System.Predicate<RectTransform> exclude = null)
    {
        destination.Clear();
        if (parent == null)
        {
            return;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            RectTransform child = parent.GetChild(i) as RectTransform;
            if (child == null)
            {
                continue;
            }

            if (exclude != null && exclude(child))
            {
                continue;
            }

            destination.Add(child);
        }
    }

    private static void InsertAfter(List<RectTransform> rows, RectTransform anchor, RectTransform row)
    {
        if (rows == null || row == null)
        {
            return;
        }

        // The row is removed first, so it is never listed twice. Example: [A, B, C] with C
        // inserted after A gives [A, C, B].
        rows.Remove(row);
        int anchorIndex = rows.IndexOf(anchor);
        // An anchor that is not in the list puts the row at the end.
        if (anchorIndex < 0)
        {
            rows.Add(row);
            return;
        }

        rows.Insert(anchorIndex + 1, row);
    }

    private static void EnsureTopLeftAnchors(RectTransform row)
    {
        if (row == null)
        {
            return;
        }

        row.anchorMin = new Vector2(0f, 1f);
        row.anchorMax = new Vector2(0f, 1f);
        row.pivot = new Vector2(0f, 1f);
    }

    /// <summary>
    /// Stacks active rows down from SectionTopPadding with 4-unit gaps and sizes the body to fit.
    /// Example: rows 30 and 40 high give currentY = P + 78 and a height of 2P + 74, where P is the
    /// padding. With no active rows the height is max(0, 2P - 4).
    /// </summary>
    private static void LayoutSectionRows(RectTransform bodyRoot, List<RectTransform> rows)
    {
        if (bodyRoot == null || rows == null)
        {
            return;
        }

        float currentY = SectionTopPadding;
        int activeIndex = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            RectTransform row = rows[i];
            if (row == null)
            {
                continue;
            }

            // Sibling order is set for inactive rows too, so the hierarchy always follows the list
            // order.
            row.SetSiblingIndex(activeIndex++);
            if (!row.gameObject.activeSelf)
            {
                continue;
            }

            EnsureTopLeftAnchors(row);
            Vector2 position = row.anchoredPosition;
            // Only y is set; each row keeps its own x offset.
            position.y = -currentY;
            row.anchoredPosition = position;
            currentY += Mathf.Max(0f, row.sizeDelta.y) + 4f;
        }

        float desiredHeight = Mathf.Max(0f, currentY - 4f + SectionTopPadding);
        // Updating the LayoutElement makes a parent layout group use the new height, not the old
        // one.
        LayoutElement layoutElement = bodyRoot.GetComponent<LayoutElement>();
        if (layoutElement != null)
        {
            layoutElement.minHeight = desiredHeight;
            layoutElement.preferredHeight = desiredHeight;
        }

        // Sets the rect directly as well, because the body may have no LayoutElement.
        bodyRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, desiredHeight);

        // Without an immediate rebuild Unity only asks for a deferred layout pass.
        ForceRefreshLayout(bodyRoot);
    }

    /// <summary>
    /// Rebuilds the origin and each RectTransform above it, so every container up the chain resizes
    /// to fit the new content height in the same frame.
    /// </summary>
    private static void ForceRefreshLayout(RectTransform origin)
    {
        if (origin == null)
        {
            return;
        }

        Canvas.ForceUpdateCanvases();
        RectTransform current = origin;
        while (current != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(current);
            current = current.parent as RectTransform;
        }
    }

    /// <summary>
    /// Falls back to a message when the panel cannot be focused, which happens on Android or when
    /// none of its components can be found. ShowMessage starts a coroutine, so outside play mode
    /// the text is only logged.
    /// </summary>
    public void OpenEditObjectsFromMainMenu()
    {
        if (TryFocusDesktopEditObjectsPanel())
        {
            return;
        }

        if (Application.isPlaying)
        {
            ShowMessage("Edit Objects is available in the object inspector.");
        }
        else
        {
            Debug.Log("Edit Objects is available in the object inspector.");
        }
    }

    /// <summary>
    /// Returns false on Android or when none of the three references resolve. Otherwise it makes
    /// the panel visible and interactive, opens the selection section and scrolls to the top.
    /// </summary>
    private bool TryFocusDesktopEditObjectsPanel()
    {
        if (!IsDesktopEditObjectsPanelAllowed())
        {
            return false;
        }

        ResolveDesktopEditObjectsPanelReferences();
        if (desktopEditObjectsPanelGroup == null && desktopEditObjectsAccordion == null && desktopEditObjectsScrollRect == null)
        {
            return false;
        }

        if (desktopEditObjectsPanelGroup != null)
        {
            desktopEditObjectsPanelGroup.alpha = 1f;
            desktopEditObjectsPanelGroup.interactable = true;
            desktopEditObjectsPanelGroup.blocksRaycasts = true;
        }

        if (desktopEditObjectsAccordion != null && desktopEditObjectsAccordion.sections != null)
        {
            // An exact, case-sensitive title match picks the section. If none matches, the first
            // section is opened.
            int objectSectionIndex = 0;
            for (int i = 0; i < desktopEditObjectsAccordion.sections.Count; i++)
            {
                SidebarAccordionController.Section section = desktopEditObjectsAccordion.sections[i];
                if (section != null && string.Equals(section.title, "Edit Objects: Selection", System.StringComparison.Ordinal))
                {
                    objectSectionIndex = i;
                    break;
                }
            }

            desktopEditObjectsAccordion.SetSectionExpanded(objectSectionIndex, true, true);
        }

        if (desktopEditObjectsScrollRect != null && desktopEditObjectsScrollRect.content != null)
        {
            // Rebuild the open section before scrolling; otherwise the content can
            // be measured at its pre-expanded height and land between subsections.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(desktopEditObjectsScrollRect.content);
            // Clearing the velocity keeps scroll inertia from moving the content away from the top
            // right after it is reset.
            desktopEditObjectsScrollRect.StopMovement();
            desktopEditObjectsScrollRect.velocity = Vector2.zero;
            desktopEditObjectsScrollRect.content.anchoredPosition = new Vector2(desktopEditObjectsScrollRect.content.anchoredPosition.x, 0f);
            // A normalized (0, 1), with vertical 1, is the top of the content.
            desktopEditObjectsScrollRect.normalizedPosition = new Vector2(0f, 1f);
            desktopEditObjectsScrollRect.verticalNormalizedPosition = 1f;
        }

        if (Application.isPlaying)
        {
            ShowMessage("Edit Objects panel focused.");
        }
        else
        {
            Debug.Log("Edit Objects panel focused.");
        }

        return true;
    }

    /// <summary>
    /// Searches only when a reference is missing and keeps the ones already assigned. All three
    /// come from one GameObject found by name. GameObject.Find ignores inactive objects, so a
    /// deactivated panel is not found here.
    /// </summary>
    private void ResolveDesktopEditObjectsPanelReferences()
    {
        if (desktopEditObjectsPanelGroup != null && desktopEditObjectsAccordion != null && desktopEditObjectsScrollRect != null)
        {
            return;
        }

        GameObject panel = GameObject.Find("DesktopEditObjectsPanelFrame");
        if (panel == null)
        {
            return;
        }

        if (desktopEditObjectsPanelGroup == null)
        {
            desktopEditObjectsPanelGroup = panel.GetComponent<CanvasGroup>();
        }

        if (desktopEditObjectsAccordion == null)
        {
            desktopEditObjectsAccordion = panel.GetComponent<SidebarAccordionController>();
        }

        if (desktopEditObjectsScrollRect == null)
        {
            desktopEditObjectsScrollRect = panel.GetComponent<ScrollRect>();
        }
    }

    /// <summary>
    /// On Android the panel is made transparent and non-interactive, and its object is deactivated.
    /// Everywhere else it is shown. This only applies when the CanvasGroup resolves.
    /// </summary>
    private void ConfigureDesktopEditObjectsPanelVisibility()
    {
        ResolveDesktopEditObjectsPanelReferences();
        bool allowed = IsDesktopEditObjectsPanelAllowed();
        if (desktopEditObjectsPanelGroup != null)
        {
            desktopEditObjectsPanelGroup.alpha = allowed ? 1f : 0f;
            desktopEditObjectsPanelGroup.interactable = allowed;
            desktopEditObjectsPanelGroup.blocksRaycasts = allowed;
            desktopEditObjectsPanelGroup.gameObject.SetActive(allowed);
        }
    }

    private static bool IsDesktopEditObjectsPanelAllowed()
    {
        return Application.platform != RuntimePlatform.Android;
    }

    /// <summary>
    /// Removes any shortcut button named exactly "BtnOpenEditObjectsFromMainMenu", whether it is
    /// the assigned field or found in the scene, and clears the field. An assigned button with any
    /// other name is kept, and the scene is not searched.
    /// </summary>
    private void EnsureMainMenuEditObjectsShortcut()
    {
        if (openEditObjectsFromMainMenuButton != null)
        {
            if (openEditObjectsFromMainMenuButton.gameObject != null &&
                string.Equals(openEditObjectsFromMainMenuButton.gameObject.name, "BtnOpenEditObjectsFromMainMenu", System.StringComparison.Ordinal))
            {
                DestroyShortcutArtifact(openEditObjectsFromMainMenuButton.gameObject);
                openEditObjectsFromMainMenuButton = null;
            }
            return;
        }

        GameObject existingShortcut = GameObject.Find("BtnOpenEditObjectsFromMainMenu");
        if (existingShortcut != null)
        {
            DestroyShortcutArtifact(existingShortcut);
            openEditObjectsFromMainMenuButton = null;
            return;
        }
        openEditObjectsFromMainMenuButton = null;
    }

    private static void DestroyShortcutArtifact(GameObject artifact)
    {
        if (artifact == null)
        {
            return;
        }

        // Destroy is deferred and needs play mode. In edit mode DestroyImmediate is used.
        if (Application.isPlaying)
        {
            Destroy(artifact);
        }
        else
        {
            DestroyImmediate(artifact);
        }
    }

    /// <summary>
    /// Tries the LegacyRuntime.ttf built-in, then Arial.ttf. An exception from a missing built-in
    /// counts as absent, and null is returned when both fail.
    /// </summary>
    private static Font ResolveRuntimeLegacyFont()
    {
        try
        {
            Font runtimeFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (runtimeFont != null)
            {
                return runtimeFont;
            }
        }
        catch (System.Exception)
        {
            // Fall through to Arial.
        }

        try
        {
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    public void ShowMessage(string message)
    {
        Debug.Log(message);
        // The message is always logged. It is queued for display only when there is a message text
        // to show it.
        if (messageText == null) return;

        messageQueue.Enqueue(message);
        // messageRoutine guards against a second coroutine. While it is set, new messages just
        // join the queue.
        if (messageRoutine == null)
        {
            messageRoutine = StartCoroutine(ProcessMessageQueue());
        }
    }

    /// <summary>
    /// Shows queued messages one at a time, each for messageDuration seconds. Messages added during
    /// a wait are picked up by the loop. The text is then hidden and the handle cleared, so the
    /// next ShowMessage starts a new coroutine.
    /// </summary>
    private IEnumerator ProcessMessageQueue()
    {
        while (messageQueue.Count > 0)
        {
            string text = messageQueue.Dequeue();
            messageText.gameObject.SetActive(true);
            messageText.text = text;
            yield return new WaitForSeconds(messageDuration);
        }

        if (messageText != null)
        {
            messageText.gameObject.SetActive(false);
        }

        messageRoutine = null;
    }

    /// <summary>
    /// These bind helpers log a warning naming the unassigned field and skip it. AddListener
    /// appends, so binding the same control twice adds the action twice.
    /// </summary>
    private void BindButton(Button button, UnityEngine.Events.UnityAction action, string fieldName)
    {
        if (button == null)
        {
            Debug.LogWarning($"UIManager: {fieldName} is not assigned.");
            return;
        }

        button.onClick.AddListener(action);
    }

    private void BindToggle(Toggle toggle, UnityEngine.Events.UnityAction<bool> action, string fieldName)
    {
        if (toggle == null)
        {
            Debug.LogWarning($"UIManager: {fieldName} is not assigned.");
            return;
        }

        toggle.onValueChanged.AddListener(action);
    }

    private void BindInput(TMP_InputField inputField, UnityEngine.Events.UnityAction<string> action, string fieldName)
    {
        if (inputField == null)
        {
            Debug.LogWarning($"UIManager: {fieldName} is not assigned.");
            return;
        }

        // onEndEdit fires when editing finishes, not on each keystroke.
        inputField.onEndEdit.AddListener(action);
    }

    private void BindSlider(Slider slider, UnityEngine.Events.UnityAction<float> action, string fieldName)
    {
        if (slider == null)
        {
            Debug.LogWarning($"UIManager: {fieldName} is not assigned.");
            return;
        }

        slider.onValueChanged.AddListener(action);
    }

    /// <summary>
    /// Follows the same null-check-and-warn pattern for the color picker's color-changed event.
    /// </summary>
    private void BindColorPicker(MenuColorPickerControl picker, UnityEngine.Events.UnityAction<Color> action, string fieldName)
    {
        if (picker == null)
        {
            Debug.LogWarning($"UIManager: {fieldName} is not assigned.");
            return;
        }

        picker.onColorChanged.AddListener(action);
    }
}
