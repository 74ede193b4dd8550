/*
 * Part of the VR quick menu controller that turns live controller settings into help text, drives
 * the small interaction-state strip, and maintains the inspector's paged list of loaded objects.
 * The binding-summary helpers read flags from the object manipulator, the manual rotation
 * controller and the graph workspace interactor, and fall back to fixed text when one of them is
 * null. The inspector path starts at UpdateInspectorPanel, which refreshes the object list and
 * controls; the list code refills two reusable buffers from the geometry manager and shows three
 * objects per page. Paging and row selection change inspectorObjectListPage or the selection and
 * then call UpdateInspectorPanel again to redraw.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;
using TMPro;

public partial class VrQuickMenuController : MonoBehaviour
{
    /// <summary>
    /// Chooses the menu-toggle hint from allowLeftSecondaryToggleMenu, so the help text only
    /// mentions the Y button when that button can actually toggle the menu.
    /// </summary>
    string ResolveMenuToggleBindingSummary()
    {
        return allowLeftSecondaryToggleMenu
            ? "Left menu/Y: show or hide menu"
            : "Left menu: toggle menu";
    }
    /// <summary>
    /// Builds the grab hint from the manipulator's trigger and grip flags; with no manipulator, or
    /// with neither flag set, it falls back to "Upper trigger".
    /// </summary>
    string ResolveGrabBindingSummary()
    {
        if (objectManipulator == null)
        {
            return "Upper trigger";
        }

        bool triggerAllowed = objectManipulator.allowTriggerForXrGrab;
        bool gripAllowed = objectManipulator.allowGripForXrGrab;

        // Both inputs enabled is checked first so the combined label wins over the grip-only case
        // below.
        if (triggerAllowed && gripAllowed)
        {
            return "Upper trigger or lower grip";
        }

        if (gripAllowed)
        {
            return "Lower grip";
        }

        return "Upper trigger";
    }
    /// <summary>
    /// The scale hint is the same in every case except one: the stick-translation note is added
    /// only when a rotation controller exists and its translation lock is off.
    /// </summary>
    string ResolveScaleBindingSummary()
    {
        if (activeShapeManualRotationController == null)
        {
            return "Lower grips (L smaller, R larger)";
        }

        if (!activeShapeManualRotationController.lockXrTranslationUnlessGrabbed)
        {
            return "Lower grips (L smaller, R larger) + sticks can translate";
        }

        return "Lower grips (L smaller, R larger)";
    }
    /// <summary>
    /// Writes one bullet per stick binding into sb, each ending in a newline, using the rotation
    /// controller's current axes and fold planes so the help matches the live mapping.
    /// </summary>
    void AppendStickSummary(StringBuilder sb)
    {
        // With no rotation controller, a fixed default layout is written and the method returns
        // early.
        if (activeShapeManualRotationController == null)
        {
            sb.Append("- Left stick X: 3D rotate Y\n");
            sb.Append("- Left stick Y: 3D rotate X\n");
            sb.Append("- Left stick click: cycle 3D pair Y/X, Y/Z, Z/X\n");
            sb.Append("- Right stick X/Y: 4D folds X/Y\n");
            return;
        }

        // The 3D rotate stick is the left one when stick functions are swapped, otherwise the
        // right; see Build3dRotateStickLabel.
        string rotateLabel = Build3dRotateStickLabel();
        sb.Append("- ").Append(rotateLabel).Append(" X: 3D rotate ")
            .Append(ActiveShapeManualRotationController.DescribeSpatialAxis(activeShapeManualRotationController.xr3dRotateHorizontalAxis))
            .Append('\n');
        sb.Append("- ").Append(rotateLabel).Append(" Y: 3D rotate ")
            .Append(ActiveShapeManualRotationController.DescribeSpatialAxis(activeShapeManualRotationController.xr3dRotateVerticalAxis))
            .Append('\n');

        if (activeShapeManualRotationController.allowRotateStickClickToCycle3dPair)
        {
            sb.Append("- ").Append(rotateLabel).Append(" click: cycle 3D pair Y/X, Y/Z, Z/X\n");
        }

        // The right-stick 4D lines appear only when the vertical axis drives 4D rotation; the
        // horizontal 4D line is nested inside that check, so it is omitted whenever vertical 4D is
        // off, even if horizontal 4D is on.
        if (activeShapeManualRotationController.useRightStickVerticalFor4dRotation)
        {
            if (activeShapeManualRotationController.useRightStickHorizontalFor4dRotation)
            {
                // Each fold line shows the readable axis name followed by the raw plane enum in
                // parentheses.
                sb.Append("- Right stick X: 4D fold ")
                    .Append(DescribeFoldAxis(activeShapeManualRotationController.xrRightStickHorizontalPlane))
                    .Append(" (")
                    .Append(activeShapeManualRotationController.xrRightStickHorizontalPlane)
                    .Append(")\n");
            }
            sb.Append("- Right stick Y: 4D fold ")
                .Append(DescribeFoldAxis(activeShapeManualRotationController.xrRightStickVerticalPlane))
                .Append(" (")
                .Append(activeShapeManualRotationController.xrRightStickVerticalPlane)
                .Append(")\n");

            if (activeShapeManualRotationController.allowRightThumbstickClickToCycle4dFoldPair)
            {
                sb.Append("- Right stick click: cycle 4D fold pair X/Y, Y/Z, X/Z\n");
            }
        }

        // The yaw helper line is written only when all three hold: horizontal 4D is off,
        // horizontal yaw is on, and stick functions are swapped.
        if (!activeShapeManualRotationController.useRightStickHorizontalFor4dRotation &&
            activeShapeManualRotationController.useRightStickHorizontalForYawRotation &&
            activeShapeManualRotationController.swapXrStickFunctions)
        {
            sb.Append("- Right stick X: yaw helper\n");
        }

        sb.Append(activeShapeManualRotationController.lockXrTranslationUnlessGrabbed
            ? "- Free stick translation: off unless grabbed\n"
            : "- Free stick translation: enabled\n");
    }
    /// <summary>
    /// Writes workspace help bullets. Without the math lab panel, general menu hints are written;
    /// with it but no workspace interactor, hold hints without durations; otherwise hold hints with
    /// the interactor's configured durations.
    /// </summary>
    void AppendWorkspaceSummary(StringBuilder sb)
    {
        if (!exposeMathLabPanel)
        {
            sb.Append("- Left stick over menu: scroll\n");
            sb.Append("- Right stick over sliders/color wheels: adjust value\n");
            sb.Append("- Trigger on color wheel: set hue at hit point\n");
            sb.Append("- Shape Catalog: add new objects by default\n");
            sb.Append("- Additive Placement ON: add new room objects\n");
            return;
        }

        if (graphWorkspaceVrInteractor == null)
        {
            sb.Append("- Hold left grip: Manipulate/Edit toggle\n");
            sb.Append("- Hold right grip: pin workspace to view\n");
            sb.Append("- Function Edit: Right A/B cycle, hold trigger apply\n");
            return;
        }

        float mode = graphWorkspaceVrInteractor.modeToggleHoldSeconds;
        float apply = graphWorkspaceVrInteractor.applyCandidateHoldSeconds;
        float scan = graphWorkspaceVrInteractor.scanHoldSeconds;

        // The same modeToggleHoldSeconds value is shown for both the left-grip mode toggle and the
        // right-grip pin.
        sb.Append("- Hold left grip ").Append(FormatHold(mode)).Append(": Manipulate/Edit mode\n");
        sb.Append("- Hold right grip ").Append(FormatHold(mode)).Append(": pin workspace\n");
        sb.Append("- Function Edit: Right A/B cycle, hold trigger ").Append(FormatHold(apply)).Append(" apply\n");
        sb.Append("- Hold left secondary ").Append(FormatHold(scan)).Append(": scan equation\n");
    }
    /// <summary>
    /// Formats a hold duration with at most two decimals and a floor of 0.05 s: 0.5 gives "(0.5s)",
    /// 1.25 gives "(1.25s)", and 0 or a negative value gives "(0.05s)".
    /// </summary>
    static string FormatHold(float seconds)
    {
        return string.Format("({0:0.##}s)", Mathf.Max(0.05f, seconds));
    }
    /// <summary>
    /// Sets the state strip text and color from the first true case in priority order: quick menu
    /// open, drag active, either pointer focused, either pointer hovering, else idle.
    /// </summary>
    void UpdateInteractionStateStrip(bool force = false)
    {
        if (interactionStateText == null)
        {
            return;
        }

        string nextLabel;
        Color nextColor;
        // The quick menu case is tested first, so an open menu shows QUICK even while a drag or
        // hover is in progress.
        if (quickMenuRoot != null && quickMenuRoot.gameObject.activeSelf)
        {
            nextLabel = "QUICK ◆";
            nextColor = new Color(0.96f, 0.79f, 0.34f, 1f);
        }
        else if (dragState.IsActive)
        {
            nextLabel = "GRAB ■";
            nextColor = new Color(0.96f, 0.47f, 0.3f, 1f);
        }
        else if (leftPointer.focusedTarget != null || rightPointer.focusedTarget != null)
        {
            nextLabel = "ARMED ▲";
            nextColor = new Color(0.64f, 0.9f, 1f, 1f);
        }
        else if (leftPointer.hoveredTarget != null || rightPointer.hoveredTarget != null)
        {
            nextLabel = "HOVER ●";
            nextColor = new Color(0.59f, 0.84f, 1f, 1f);
        }
        else
        {
            nextLabel = "IDLE ○";
            nextColor = new Color(0.75f, 0.83f, 0.96f, 1f);
        }

        // Only the label is compared, not the color, so repeated calls with an unchanged state
        // skip the TMP text write; pass force to repaint anyway, for example after the text object
        // is rebuilt.
        if (!force && string.Equals(lastInteractionStateLabel, nextLabel, StringComparison.Ordinal))
        {
            return;
        }

        interactionStateText.text = nextLabel;
        interactionStateText.color = nextColor;
        lastInteractionStateLabel = nextLabel;
    }
    /// <summary>
    /// Redraws the inspector: fixed title, hidden current-object and detail texts, selection-mode
    /// button and label, the paged object list, then the object controls and the three action
    /// buttons.
    /// </summary>
    void UpdateInspectorPanel()
    {
        if (inspectorRoot == null)
        {
            return;
        }

        // A null geometry manager is treated as no current shape and zero selected, so the rest of
        // the panel still renders in an empty state.
        GameObject selected = geometryManager != null ? geometryManager.GetCurrentShape() : null;
        int loadedCount = geometryManager != null ? geometryManager.GetSelectionCount() : 0;

        if (inspectorTitleText != null)
        {
            inspectorTitleText.text = "Edit Objects";
            ApplyPanelSubheaderTitleStyle(inspectorTitleText, TextAlignmentOptions.Midline);
        }

        if (inspectorCurrentObjectText != null)
        {
            inspectorCurrentObjectText.text = string.Empty;
            inspectorCurrentObjectText.gameObject.SetActive(false);
        }

        if (inspectorDetailText != null)
        {
            inspectorDetailText.gameObject.SetActive(false);
        }

        if (inspectorSelectionModeButton != null)
        {
            inspectorSelectionModeButton.gameObject.SetActive(geometryManager != null);
            // The mode button is shown whenever a geometry manager exists but is clickable only
            // when at least one shape is loaded.
            inspectorSelectionModeButton.interactable = geometryManager != null && geometryManager.GetLoadedShapeCount() > 0;
        }

        if (inspectorSelectionModeLabel != null)
        {
            inspectorSelectionModeLabel.text = inspectorBatchSelectionEnabled
                ? "Selection: Multi"
                : "Selection: Single";
        }

        // The list is updated before the controls; the list refreshes the loaded and selected
        // shape buffers that the rest of this class reads.
        UpdateInspectorObjectList(selected);
        UpdateInspectorObjectControls(selected, loadedCount);

        if (selected == null || geometryManager == null)
        {
            // With no current shape or no geometry manager, all three action buttons are given an
            // empty label and a null action before the early return.
            SetInspectorAction(inspectorPrimaryButton, inspectorPrimaryLabel, string.Empty, null, ref inspectorPrimaryAction);
            SetInspectorAction(inspectorSecondaryButton, inspectorSecondaryLabel, string.Empty, null, ref inspectorSecondaryAction);
            SetInspectorAction(inspectorTertiaryButton, inspectorTertiaryLabel, string.Empty, null, ref inspectorTertiaryAction);
            UpdateInspectorObjectControls(selected, loadedCount);
            return;
        }

        SetInspectorAction(inspectorPrimaryButton, inspectorPrimaryLabel, string.Empty, null, ref inspectorPrimaryAction);
        SetInspectorAction(inspectorSecondaryButton, inspectorSecondaryLabel, string.Empty, null, ref inspectorSecondaryAction);
        SetInspectorAction(inspectorTertiaryButton, inspectorTertiaryLabel, string.Empty, null, ref inspectorTertiaryAction);
    }
    /// <summary>
    /// Builds a two- or three-line summary for the active tool mode; scopeLabel reads "3 selected"
    /// for a count of 3, and "selected object" for a count of 0 or 1.
    /// </summary>
    string BuildInspectorDetailSummary(int loadedCount, int selectionCount)
    {
        if (geometryManager == null)
        {
            // Without a geometry manager, and for any mode not listed in the switch, only the mode
            // name and loaded count are shown.
            return string.Format("Mode: {0}\nLoaded: {1}", activeToolMode, loadedCount);
        }

        string scopeLabel = selectionCount > 1
            ? string.Format("{0} selected", selectionCount)
            : "selected object";

        switch (activeToolMode)
        {
            case GlobalToolMode.ShapeLibrary:
                return string.Format(
                    "Segment: Shapes\nLoaded: {0} | Placement: additive\nScope: {1}. Catalog picks add new room-placed objects.",
                    loadedCount,
                    scopeLabel);
            case GlobalToolMode.EditObjects:
                return string.Format(
                    "Segment: Edit Objects\nLoaded: {0}\nScope: {1}. Selection, duplicate, delete, hide, lock, solo, and texture actions apply here.",
                    loadedCount,
                    scopeLabel);
            case GlobalToolMode.Appearance:
                return string.Format(
                    "Segment: Appearance\nLoaded: {0}\nScope: {1}. Faces, edges, vertices, color animation, and texture controls apply here.",
                    loadedCount,
                    scopeLabel);
            case GlobalToolMode.Motion:
                return string.Format(
                    "Segment: Motion\nLoaded: {0}\nScope: {1}. Auto-rotate, speed, mesh continuity, color gradient, and size apply here.",
                    loadedCount,
                    scopeLabel);
            case GlobalToolMode.Workspace:
                return string.Format(
                    "Segment: Workspace\nLoaded: {0}\nScope: {1}. Multi-object placement, focus, catalog overlay, and demo controls apply here.",
                    loadedCount,
                    scopeLabel);
            case GlobalToolMode.Export:
                return string.Format(
                    "Segment: Export\nLoaded: {0}\nScope: {1}. Transparent PNG, animation sequences, and selected-shape interchange bundles are available.",
                    loadedCount,
                    scopeLabel);
            case GlobalToolMode.Settings:
                return string.Format(
                    "Segment: Settings\nLoaded: {0}\nScope: {1}. Guided tour, license, projection, and system actions live here.",
                    loadedCount,
                    scopeLabel);
            default:
                return string.Format("Mode: {0}\nLoaded: {1}", activeToolMode, loadedCount);
        }
    }
    /// <summary>
    /// Maps each W-rotation plane to its spatial axis with the plane in parentheses, for example YW
    /// gives "Y (YW)"; any other plane prints its enum name.
    /// </summary>
    static string DescribeFoldDimension(RotationPlane4D plane)
    {
        switch (plane)
        {
            case RotationPlane4D.XW:
                return "X (XW)";
            case RotationPlane4D.YW:
                return "Y (YW)";
            case RotationPlane4D.ZW:
                return "Z (ZW)";
            default:
                return plane.ToString();
        }
    }
    /// <summary>
    /// Delegates to the rotation controller's static helper so fold names here match the ones it
    /// uses elsewhere.
    /// </summary>
    static string DescribeFoldAxis(RotationPlane4D plane)
    {
        return ActiveShapeManualRotationController.DescribeFoldAxis(plane);
    }
    /// <summary>
    /// Fills the three visible object rows for the current page, plus the summary, page counter and
    /// prev/next buttons, from freshly refreshed shape buffers.
    /// </summary>
    void UpdateInspectorObjectList(GameObject selected)
    {
        if (inspectorObjectListSummaryText == null)
        {
            return;
        }

        RefreshLoadedShapeBuffer();
        RefreshSelectedShapeBuffer();
        int total = loadedShapeBuffer.Count;
        // Finds the current shape's position in the loaded list, or -1 when nothing is current or
        // the shape is not in the list.
        int selectedIndex = selected != null ? loadedShapeBuffer.IndexOf(selected) : -1;
        int currentRuntimeId = geometryManager != null ? geometryManager.GetCurrentShapeRuntimeId() : -1;
        int selectedCount = selectedShapeBuffer.Count;
        // Must come after RefreshLoadedShapeBuffer, because CountLoadedObjectsWithLabels walks
        // loadedShapeBuffer.
        int labeledCount = CountLoadedObjectsWithLabels();
        int pageCount = GetInspectorObjectPageCount(total);

        // The page jumps to the current shape only when the current runtime id has changed since
        // the last refresh, so manual paging is not undone on every redraw; a current shape at
        // index 5 moves the list to page 1.
        if (selectedIndex >= 0 && currentRuntimeId != lastInspectorSelectedRuntimeId)
        {
            inspectorObjectListPage = selectedIndex / 3;
        }

        // The page is clamped after any jump so that removing shapes cannot leave the list past
        // its last page; with 4 shapes there are 2 pages and the page is kept in 0..1.
        inspectorObjectListPage = Mathf.Clamp(inspectorObjectListPage, 0, Mathf.Max(0, pageCount - 1));
        lastInspectorSelectedRuntimeId = currentRuntimeId;

        if (inspectorObjectListSummaryText != null)
        {
            inspectorObjectListSummaryText.text = total > 0
                ? string.Format("{0} total  |  Selected: {1}  |  Labeled: {2}", total, selectedCount, labeledCount)
                : "0 total";
        }

        if (inspectorObjectPageText != null)
        {
            // The counter is one-based; an empty list shows "0/0" even though the page count is 1.
            inspectorObjectPageText.text = total > 0
                ? string.Format("{0}/{1}", inspectorObjectListPage + 1, pageCount)
                : "0/0";
        }

        int firstVisibleIndex = inspectorObjectListPage * 3;

        // Each row button i shows shape firstVisibleIndex + i; rows past the end are hidden,
        // disabled and their labels cleared.
        for (int i = 0; i < inspectorObjectButtons.Count; i++)
        {
            Button rowButton = inspectorObjectButtons[i];
            // The labels list may be shorter than the buttons list, in which case the extra rows
            // get no label.
            TextMeshProUGUI rowLabel = i < inspectorObjectLabels.Count ? inspectorObjectLabels[i] : null;
            int shapeIndex = firstVisibleIndex + i;
            bool hasShape = shapeIndex >= 0 && shapeIndex < total;

            if (rowButton != null)
            {
                rowButton.gameObject.SetActive(hasShape);
                rowButton.interactable = hasShape;
            }

            if (!hasShape)
            {
                if (rowLabel != null)
                {
                    rowLabel.text = string.Empty;
                }
                continue;
            }

            GameObject shapeRoot = loadedShapeBuffer[shapeIndex];
            bool isSelected = geometryManager != null && geometryManager.IsShapeSelected(shapeRoot);
            bool isCurrent = shapeRoot == selected;

            if (rowLabel != null)
            {
                rowLabel.text = BuildInspectorObjectRowLabel(shapeRoot, isCurrent, isSelected);
            }

            ApplyInspectorObjectRowVisual(rowButton, isCurrent, isSelected);
        }

        if (inspectorObjectPrevPageButton != null)
        {
            inspectorObjectPrevPageButton.interactable = inspectorObjectListPage > 0;
        }

        if (inspectorObjectNextPageButton != null)
        {
            inspectorObjectNextPageButton.interactable = inspectorObjectListPage + 1 < pageCount;
        }
    }
    /// <summary>
    /// Clears before refilling, so the buffer stays empty when there is no geometry manager instead
    /// of keeping stale shapes.
    /// </summary>
    void RefreshLoadedShapeBuffer()
    {
        loadedShapeBuffer.Clear();
        geometryManager?.GetLoadedShapeRoots(loadedShapeBuffer);
    }
    void RefreshSelectedShapeBuffer()
    {
        selectedShapeBuffer.Clear();
        geometryManager?.GetSelectedShapeRoots(selectedShapeBuffer);
    }
    /// <summary>
    /// Three rows per page, with a minimum of one page: 0 shapes give 1, 3 give 1, 7 give ceil(7/3)
    /// = 3. Negative counts are treated as 0.
    /// </summary>
    int GetInspectorObjectPageCount(int loadedCount)
    {
        return Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0, loadedCount) / 3f));
    }
    /// <summary>
    /// Moves one page in the given direction, clamped to the valid range, and redraws; the buffer
    /// is refreshed first so the page count reflects the current loaded shapes.
    /// </summary>
    void StepInspectorObjectPage(int direction)
    {
        RefreshLoadedShapeBuffer();
        int pageCount = GetInspectorObjectPageCount(loadedShapeBuffer.Count);
        inspectorObjectListPage = Mathf.Clamp(inspectorObjectListPage + direction, 0, Mathf.Max(0, pageCount - 1));
        UpdateInspectorPanel();
    }
    /// <summary>
    /// Maps a row on the current page to a loaded shape, e.g. page 2, row 1 gives index 7, then
    /// toggles it in multi mode or selects it alone in single mode.
    /// </summary>
    void SelectInspectorObjectAtPageIndex(int pageIndex)
    {
        if (geometryManager == null)
        {
            return;
        }

        RefreshLoadedShapeBuffer();
        int index = inspectorObjectListPage * 3 + pageIndex;
        // Out-of-range indices, such as a row clicked on a partly filled last page, are ignored.
        if (index < 0 || index >= loadedShapeBuffer.Count)
        {
            return;
        }

        GameObject target = loadedShapeBuffer[index];
        if (inspectorBatchSelectionEnabled)
        {
            geometryManager.ToggleShapeSelection(target, true);
        }
        else
        {
            geometryManager.TrySelectShape(target, true);
        }
        // Uses unscaled time, so the 0.25 s window after a row selection is not affected by
        // Time.timeScale.
        suppressInspectorDestructiveActionsUntil = Time.unscaledTime + 0.25f;
        UpdateInspectorPanel();
        RefreshCanvasCollidersIfNeeded(true, false);
    }
    /// <summary>
    /// Row text is the current-shape marker, the runtime id (or "--" when the id is not positive),
    /// the display name and any status tags, e.g. "&gt; #12 Cube  SEL LOCK".
    /// </summary>
    string BuildInspectorObjectRowLabel(GameObject shapeRoot, bool isCurrent, bool isSelected)
    {
        if (shapeRoot == null || geometryManager == null)
        {
            return string.Empty;
        }

        int runtimeId = geometryManager.GetShapeRuntimeId(shapeRoot);
        string prefix = isCurrent ? "> " : "  ";
        string idLabel = runtimeId > 0 ? string.Format("#{0}", runtimeId) : "--";
        string stateTags = BuildInspectorObjectStatusTags(shapeRoot, isSelected);
        return prefix + idLabel + " " + ResolveShapeDisplayName(shapeRoot) + stateTags;
    }
    /// <summary>
    /// Counts from loadedShapeBuffer as it currently stands, so callers refresh that buffer first.
    /// </summary>
    int CountLoadedObjectsWithLabels()
    {
        if (geometryManager == null)
        {
            return 0;
        }

        int labeled = 0;
        for (int i = 0; i < loadedShapeBuffer.Count; i++)
        {
            if (loadedShapeBuffer[i] != null && geometryManager.IsShapeLabelsVisible(loadedShapeBuffer[i]))
            {
                labeled++;
            }
        }
        return labeled;
    }
    /// <summary>
    /// Tags are added in a fixed order SEL, LAB, HID, LOCK, SOLO, joined by single spaces and
    /// prefixed with two spaces; with no tags an empty string is returned.
    /// </summary>
    string BuildInspectorObjectStatusTags(GameObject shapeRoot, bool isSelected)
    {
        if (shapeRoot == null || geometryManager == null)
        {
            return string.Empty;
        }

        List<string> tags = new List<string>(5);
        if (isSelected)
        {
            tags.Add("SEL");
        }
        if (geometryManager.IsShapeLabelsVisible(shapeRoot))
        {
            tags.Add("LAB");
        }
        if (geometryManager.IsShapeHidden(shapeRoot))
        {
            tags.Add("HID");
        }
        if (geometryManager.IsShapeLocked(shapeRoot))
        {
            tags.Add("LOCK");
        }
        if (geometryManager.IsShapeSoloed(shapeRoot))
        {
            tags.Add("SOLO");
        }

        return tags.Count > 0 ? "  " + string.Join(" ", tags) : string.Empty;
    }
    /// <summary>
    /// Fill priority is current over selected over normal; a selected row that is not current uses
    /// BlendUiColor of UiButton and UiAccentBlue with 0.34, and the button's color block is rebuilt
    /// from that fill.
    /// </summary>
    void ApplyInspectorObjectRowVisual(Button button, bool isCurrent, bool isSelected)
    {
        if (button == null)
        {
            return;
        }

        Image image = button.GetComponent<Image>();
        if (image != null)
        {
            Color fill = isCurrent
                ? UiButtonActive
                : isSelected
                    ? BlendUiColor(UiButton, UiAccentBlue, 0.34f)
                    : UiButton;
            image.color = fill;
            ConfigureButtonColorBlock(button, fill, UiAccentBlue);
        }
    }
    /// <summary>
    /// The shape type from the geometry manager wins; otherwise the GameObject name is used with
    /// Unity's "(Clone)" suffix removed, so "Cube(Clone)" shows as "Cube", and a null or blank name
    /// shows "Object".
    /// </summary>
    string ResolveShapeDisplayName(GameObject shapeRoot)
    {
        Shape4D.Shape4DType shapeType;
        if (geometryManager != null && geometryManager.TryGetShapeType(shapeRoot, out shapeType))
        {
            return shapeType.ToString();
        }

        if (shapeRoot == null || string.IsNullOrWhiteSpace(shapeRoot.name))
        {
            return "Object";
        }

        return shapeRoot.name.Replace("(Clone)", string.Empty).Trim();
    }
    /// <summary>
    /// Loads the manager's currentShape again as an additional object, then redraws the inspector.
    /// </summary>
    void AddSelectedShapeCopy()
    {
        if (geometryManager == null)
        {
            return;
        }

        geometryManager.LoadShapeAsNewObject(geometryManager.currentShape);
        UpdateInspectorPanel();
    }
    /// <summary>
    /// When a rotation controller exists, it cycles its right-stick 4D plane instead; otherwise the
    /// selection's W plane steps XW to YW to ZW and back to XW.
    /// </summary>
    void CycleSelectedWPlane()
    {
        if (geometryManager == null)
        {
            return;
        }

        if (activeShapeManualRotationController != null)
        {
            activeShapeManualRotationController.CycleRightStick4dPlane(1);
            UpdateInspectorPanel();
            return;
        }

        RotationPlane4D current = geometryManager.GetSelectedShapeWRotationPlane();
        // Any plane other than XW or YW, including ZW, wraps to XW.
        RotationPlane4D next = current == RotationPlane4D.XW
            ? RotationPlane4D.YW
            : current == RotationPlane4D.YW
                ? RotationPlane4D.ZW
                : RotationPlane4D.XW;
        geometryManager.SetSelectionWRotationPlane(next, true);
        UpdateInspectorPanel();
    }
    /// <summary>
    /// Matches the mapping in AppendStickSummary: left stick when functions are swapped or there is
    /// no controller, right stick otherwise.
    /// </summary>
    string Build3dRotateStickLabel()
    {
        if (activeShapeManualRotationController == null)
        {
            return "Left stick";
        }

        return activeShapeManualRotationController.swapXrStickFunctions ? "Left stick" : "Right stick";
    }
    string Build3dRotatePairSummary()
    {
        if (activeShapeManualRotationController == null)
        {
            return "Y/X";
        }

        return activeShapeManualRotationController.Get3dRotatePairSummary();
    }
    /// <summary>
    /// Reports horizontal then vertical fold axes; without a controller, the XW/YW defaults are
    /// shown.
    /// </summary>
    string BuildRightStickFoldSummary()
    {
        if (activeShapeManualRotationController == null)
        {
            return DescribeFoldAxis(RotationPlane4D.XW) + "/" + DescribeFoldAxis(RotationPlane4D.YW);
        }

        return DescribeFoldAxis(activeShapeManualRotationController.xrRightStickHorizontalPlane)
            + "/"
            + DescribeFoldAxis(activeShapeManualRotationController.xrRightStickVerticalPlane);
    }
    /// <summary>
    /// Flips between single and multi selection, resets the selection to the current shape in
    /// either direction, and redraws the panel.
    /// </summary>
    void ToggleInspectorSelectionMode()
    {
        inspectorBatchSelectionEnabled = !inspectorBatchSelectionEnabled;
        if (!inspectorBatchSelectionEnabled)
        {
            geometryManager?.ResetSelectionToCurrent(true);
        }
        else
        {
            geometryManager?.ResetSelectionToCurrent(true);
        }

        UpdateInspectorPanel();
    }
}
