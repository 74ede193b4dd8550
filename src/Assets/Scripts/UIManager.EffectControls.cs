/*
 * Builds and keeps in step the inspector controls that set the selected shape's surface presets,
 * wander planes and vertex, edge and face effects. Preset buttons are made at runtime by cloning
 * an existing button. Labels are found by object name or by their text. Changes go to
 * geometryManager, and the UI is then refreshed from what geometryManager reports. Picker buttons
 * map array index to enum value, both when click handlers are bound and when the current mode is
 * highlighted. The desktop layout is one pass that stacks rows downward from a fixed y. Each
 * effect section keeps expand and collapse flags that are reset whenever that effect turns on or
 * off.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class UIManager : MonoBehaviour
{
    /// <summary>
    /// Creates the Smooth Shell preset button once, by cloning the continuous smooth button as a
    /// template. It does nothing if the button already exists or there is no template to copy. The
    /// clone is placed one row below the template, and every row below the template is pushed down
    /// by the same amount, so nothing overlaps.
    /// </summary>
    private void EnsureSmoothShellButton()
    {
        if (smoothShellPresetButton != null || continuousSmoothPresetButton == null)
        {
            return;
        }

        RectTransform templateRect = continuousSmoothPresetButton.transform as RectTransform;
        RectTransform parentRect = templateRect != null ? templateRect.parent as RectTransform : null;
        if (templateRect == null || parentRect == null)
        {
            return;
        }

        // Passing parentRect makes the clone a sibling of the template. The fixed name makes the
        // clone easy to find in the hierarchy.
        GameObject clone = Instantiate(continuousSmoothPresetButton.gameObject, parentRect);
        clone.name = "BtnSmoothShellPreset";
        smoothShellPresetButton = clone.GetComponent<Button>();
        if (smoothShellPresetButton == null)
        {
            return;
        }

        RectTransform cloneRect = clone.transform as RectTransform;
        if (cloneRect != null)
        {
            // Placing the clone directly after the template in sibling order keeps the hierarchy
            // order the same as the visual order.
            cloneRect.SetSiblingIndex(templateRect.GetSiblingIndex() + 1);
            cloneRect.anchorMin = templateRect.anchorMin;
            cloneRect.anchorMax = templateRect.anchorMax;
            cloneRect.pivot = templateRect.pivot;

            // One row step is the clone's height plus the section padding. For example, a
            // 40-unit-tall button with a padding of 6 gives a rowStep of 46, so the clone sits 46
            // units below the template.
            float rowStep = cloneRect.sizeDelta.y + SectionTopPadding;
            cloneRect.anchoredPosition = new Vector2(
                templateRect.anchoredPosition.x,
                templateRect.anchoredPosition.y - rowStep);

            // Anchored y falls as rows go down the panel. Children at or above the template's y
            // are skipped, including the template itself, and so is the new clone. Only rows that
            // were below the template move down by rowStep.
            for (int childIndex = 0; childIndex < parentRect.childCount; childIndex++)
            {
                RectTransform child = parentRect.GetChild(childIndex) as RectTransform;
                if (child == null || child == cloneRect || child.anchoredPosition.y >= templateRect.anchoredPosition.y)
                {
                    continue;
                }

                child.anchoredPosition = new Vector2(
                    child.anchoredPosition.x,
                    child.anchoredPosition.y - rowStep);
            }
        }

        SetButtonLabel(smoothShellPresetButton, "Smooth Shell");
    }

    /// <summary>
    /// The template is the first of these that exists: the prismatic point color button, then the
    /// Smooth Shell button, then the continuous smooth button. Unlike the Smooth Shell clone, this
    /// clone copies the template's position and size exactly and does not shift any neighbouring
    /// rows. Its final position comes from the desktop layout pass, which places
    /// spectralFilamentPresetButton.
    /// </summary>
    private void EnsureSpectralFilamentButton()
    {
        if (spectralFilamentPresetButton != null)
        {
            return;
        }

        Button sourceButton = prismaticPointColorPresetButton != null
            ? prismaticPointColorPresetButton
            : (smoothShellPresetButton != null ? smoothShellPresetButton : continuousSmoothPresetButton);
        RectTransform templateRect = sourceButton != null ? sourceButton.transform as RectTransform : null;
        RectTransform parentRect = templateRect != null ? templateRect.parent as RectTransform : null;
        if (templateRect == null || parentRect == null)
        {
            return;
        }

        GameObject clone = Instantiate(sourceButton.gameObject, parentRect);
        clone.name = "BtnSpectralFilamentPreset";
        spectralFilamentPresetButton = clone.GetComponent<Button>();
        if (spectralFilamentPresetButton == null)
        {
            return;
        }

        // A fresh event drops any serialized click listeners copied from the template, so clicking
        // the clone does not also run the template's preset.
        spectralFilamentPresetButton.onClick = new Button.ButtonClickedEvent();
        RectTransform cloneRect = clone.transform as RectTransform;
        if (cloneRect != null)
        {
            cloneRect.SetSiblingIndex(templateRect.GetSiblingIndex() + 1);
            cloneRect.anchorMin = templateRect.anchorMin;
            cloneRect.anchorMax = templateRect.anchorMax;
            cloneRect.pivot = templateRect.pivot;
            cloneRect.anchoredPosition = templateRect.anchoredPosition;
            cloneRect.sizeDelta = templateRect.sizeDelta;
        }

        SetButtonLabel(spectralFilamentPresetButton, "Spectral Filament");
    }

    /// <summary>
    /// Each reference is looked up only while its field is unset. The check uses `is null`, which
    /// skips Unity's overloaded null test, so a field holding a destroyed Text counts as set and is
    /// not looked up again.
    /// </summary>
    private void ResolveSmoothSurfaceControlReferences()
    {
        if (meshContinuityDialLabel is null)
        {
            meshContinuityDialLabel = ResolveNamedText("SldDuocylinderMeshContinuity_Label");
        }

        if (colorContinuityDialLabel is null)
        {
            colorContinuityDialLabel = ResolveNamedText("SldDuocylinderColorContinuity_Label");
        }

        if (smoothSurfaceGuidanceText is null)
        {
            smoothSurfaceGuidanceText = ResolveTextByContent(
                "Smooth or projected shapes. Use Mesh Resolution and Surface Color Smoothness");
        }
    }

    /// <summary>
    /// Reads capability flags and current values for the selected shape from geometryManager. Both
    /// continuity dials are made interactable only when mesh continuity is supported. Button labels
    /// gain an ": ON" suffix when the matching surface mode is on. The dial labels and the guidance
    /// paragraph are rewritten to fit what the shape supports.
    /// </summary>
    private void SyncSmoothSurfaceControlPresentation()
    {
        if (geometryManager == null)
        {
            return;
        }

        ResolveSmoothSurfaceControlReferences();

        bool supportsMeshContinuityControls = geometryManager.GetSelectedShapeSupportsMeshContinuityControls();
        bool supportsSmoothShell = geometryManager.GetSelectedShapeSupportsSmoothShellSurface();
        // Both continuity values are read even when the shape does not support them. They are only
        // shown in the supported branch of each label.
        float meshContinuity = geometryManager.GetSelectedShapeMeshContinuity();
        float colorContinuity = geometryManager.GetSelectedShapeColorContinuity();

        if (duocylinderMeshContinuityDial != null)
        {
            duocylinderMeshContinuityDial.interactable = supportsMeshContinuityControls;
        }

        if (duocylinderColorContinuityDial != null)
        {
            duocylinderColorContinuityDial.interactable = supportsMeshContinuityControls;
        }

        if (smoothShellPresetButton != null)
        {
            smoothShellPresetButton.interactable = supportsSmoothShell;
        }

        SetButtonLabel(
            continuousSmoothPresetButton,
            geometryManager.GetSelectedShapeSmoothContinuousSurface() ? "Smooth Surface: ON" : "Smooth Surface");
        SetButtonLabel(
            smoothShellPresetButton,
            geometryManager.GetSelectedShapeSmoothShellSurface() ? "Smooth Shell: ON" : "Smooth Shell");

        if (meshContinuityDialLabel != null)
        {
            // The "0.00" format rounds to two decimals. For example, 0.5 is shown as "Mesh
            // Resolution (0.50)".
            meshContinuityDialLabel.text = supportsMeshContinuityControls
                ? $"Mesh Resolution ({meshContinuity:0.00})"
                : "Mesh Resolution (Smooth Surface only)";
        }

        if (colorContinuityDialLabel != null)
        {
            colorContinuityDialLabel.text = supportsMeshContinuityControls
                ? $"Surface Color Smoothness ({colorContinuity:0.00})"
                : "Surface Color Smoothness (Smooth Surface only)";
        }

        if (smoothSurfaceGuidanceText != null)
        {
            // One of three texts is chosen. The first applies when both mesh continuity and smooth
            // shell are supported, the second when only mesh continuity is, and the third when
            // mesh continuity is not supported.
            smoothSurfaceGuidanceText.text = supportsMeshContinuityControls
                ? (supportsSmoothShell
                    ? "Rounded shapes: use Smooth Surface for the full manifold mesh or Smooth Shell for the validated shell renderer. Mesh Resolution controls geometric density; Surface Color Smoothness blends the surface color flow and reduces visible bands."
                    : "Rounded shapes: use Smooth Surface for the full manifold mesh. Smooth Shell is currently limited to the validated sphere-family renderer. Mesh Resolution controls geometric density; Surface Color Smoothness blends the surface color flow and reduces visible bands.")
                : "Rounded shapes expose Smooth Surface, Mesh Resolution, and Surface Color Smoothness when the selected shape supports smooth surface continuity.";
        }
    }

    /// <summary>
    /// GameObject.Find only returns active objects, so a label on an inactive object resolves to
    /// null. The result is also null when the object has no Text component.
    /// </summary>
    private Text ResolveNamedText(string gameObjectName)
    {
        var foundObject = GameObject.Find(gameObjectName);
        return foundObject != null ? foundObject.GetComponent<Text>() : null;
    }

    private Text ResolveTextByContent(string startsWith)
    {
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets. The first Text
        // whose content starts with the prefix wins, and the ordinal comparison is case-sensitive.
        Text[] allTexts = Resources.FindObjectsOfTypeAll<Text>();
        foreach (Text text in allTexts)
        {
            if (text == null || string.IsNullOrWhiteSpace(text.text))
            {
                continue;
            }

            if (text.text.StartsWith(startsWith, System.StringComparison.Ordinal))
            {
                return text;
            }
        }

        return null;
    }

    /// <summary>
    /// The handler writes the plane flag to geometryManager and then rereads every plane toggle, so
    /// the UI shows the state the geometry actually holds after the change.
    /// </summary>
    private void BindWanderPlaneToggle(Toggle toggle, RotationPlane4D plane, string fieldName)
    {
        BindToggle(toggle, enabled =>
        {
            geometryManager?.SetSelectionAutoRotateWanderPlaneEnabled(plane, enabled);
            SyncWanderPlaneTogglesFromGeometry();
        }, fieldName);
    }

    /// <summary>
    /// The grid is normalized before the geometryManager check, so layout still happens when there
    /// is no geometry. It is normalized again after the toggles are updated.
    /// </summary>
    private void SyncWanderPlaneTogglesFromGeometry()
    {
        NormalizeWanderPlaneGrid();
        if (geometryManager == null)
        {
            return;
        }

        bool wanderEnabled = geometryManager.GetSelectedShapeAutoRotateWander();
        if (autoRotateWanderToggle != null)
        {
            // SetIsOnWithoutNotify changes the toggle without firing its handler. This keeps a
            // sync from writing the value straight back to geometryManager.
            autoRotateWanderToggle.SetIsOnWithoutNotify(wanderEnabled);
        }

        SyncWanderPlaneToggle(wanderPlaneXYToggle, RotationPlane4D.XY, wanderEnabled);
        SyncWanderPlaneToggle(wanderPlaneXZToggle, RotationPlane4D.XZ, wanderEnabled);
        SyncWanderPlaneToggle(wanderPlaneXWToggle, RotationPlane4D.XW, wanderEnabled);
        SyncWanderPlaneToggle(wanderPlaneYZToggle, RotationPlane4D.YZ, wanderEnabled);
        SyncWanderPlaneToggle(wanderPlaneYWToggle, RotationPlane4D.YW, wanderEnabled);
        SyncWanderPlaneToggle(wanderPlaneZWToggle, RotationPlane4D.ZW, wanderEnabled);
        NormalizeWanderPlaneGrid();
    }

    /// <summary>
    /// This method does not check geometryManager itself; its only caller returns early when
    /// geometryManager is null. Plane toggles can be used only while wander is enabled.
    /// </summary>
    private void SyncWanderPlaneToggle(Toggle toggle, RotationPlane4D plane, bool wanderEnabled)
    {
        if (toggle == null)
        {
            return;
        }

        toggle.SetIsOnWithoutNotify(geometryManager.GetSelectedShapeAutoRotateWanderPlaneEnabled(plane));
        toggle.interactable = wanderEnabled;
    }

    /// <summary>
    /// Moves the vertex size, opacity, trail lifetime and edge thickness rows into the visual
    /// layers section, each directly under its toggle. If a required row or root is missing, it
    /// returns without setting the done flag, so the next call tries again. The opacity and trail
    /// rows are optional.
    /// </summary>
    private void ConfigureInlineVisualSizeControls()
    {
        if (inlineVisualSizeControlsConfigured)
        {
            return;
        }

        vertexToggleRow = vertexToggle != null ? vertexToggle.transform as RectTransform : null;
        edgeToggleRow = edgeToggle != null ? edgeToggle.transform as RectTransform : null;
        vertexSizeInlineRow = vertexSizeDial != null ? vertexSizeDial.transform.parent as RectTransform : null;
        vertexOpacityInlineRow = vertexOpacityDial != null ? vertexOpacityDial.transform.parent as RectTransform : null;
        vertexTrailLifetimeInlineRow = vertexTrailLifetimeDial != null ? vertexTrailLifetimeDial.transform.parent as RectTransform : null;
        edgeThicknessInlineRow = edgeThicknessDial != null ? edgeThicknessDial.transform.parent as RectTransform : null;
        visualLayersBodyRoot = vertexToggleRow != null ? vertexToggleRow.parent as RectTransform : null;
        sizeModesBodyRoot = vertexSizeInlineRow != null ? vertexSizeInlineRow.parent as RectTransform : null;

        if (visualLayersBodyRoot == null ||
            sizeModesBodyRoot == null ||
            vertexToggleRow == null ||
            edgeToggleRow == null ||
            vertexSizeInlineRow == null ||
            edgeThicknessInlineRow == null)
        {
            return;
        }

        CollectDirectChildren(visualLayersBodyRoot, visualSectionRows);
        CollectDirectChildren(
            sizeModesBodyRoot,
            sizeModesSectionRows,
            child => child == vertexSizeInlineRow ||
                     child == vertexOpacityInlineRow ||
                     child == vertexTrailLifetimeInlineRow ||
                     child == edgeThicknessInlineRow);

        // Passing false to SetParent keeps the rows' local layout values instead of their world
        // position, so they take their anchors and position relative to the new parent.
        vertexSizeInlineRow.SetParent(visualLayersBodyRoot, false);
        if (vertexOpacityInlineRow != null)
        {
            vertexOpacityInlineRow.SetParent(visualLayersBodyRoot, false);
        }
        if (vertexTrailLifetimeInlineRow != null)
        {
            vertexTrailLifetimeInlineRow.SetParent(visualLayersBodyRoot, false);
        }
        edgeThicknessInlineRow.SetParent(visualLayersBodyRoot, false);
        EnsureTopLeftAnchors(vertexSizeInlineRow);
        if (vertexOpacityInlineRow != null)
        {
            EnsureTopLeftAnchors(vertexOpacityInlineRow);
        }
        if (vertexTrailLifetimeInlineRow != null)
        {
            EnsureTopLeftAnchors(vertexTrailLifetimeInlineRow);
        }
        EnsureTopLeftAnchors(edgeThicknessInlineRow);

        // The resulting order is: vertex toggle, size, opacity, trail, and later edge toggle,
        // thickness. If opacity is missing, trail goes straight after size.
        InsertAfter(visualSectionRows, vertexToggleRow, vertexSizeInlineRow);
        if (vertexOpacityInlineRow != null)
        {
            InsertAfter(visualSectionRows, vertexSizeInlineRow, vertexOpacityInlineRow);
        }
        if (vertexTrailLifetimeInlineRow != null)
        {
            InsertAfter(visualSectionRows, vertexOpacityInlineRow != null ? vertexOpacityInlineRow : vertexSizeInlineRow, vertexTrailLifetimeInlineRow);
        }
        InsertAfter(visualSectionRows, edgeToggleRow, edgeThicknessInlineRow);

        // The flag is set only after every move succeeds, so the rows are never moved twice.
        inlineVisualSizeControlsConfigured = true;
    }

    /// <summary>
    /// The cycle and picker handlers all change the mode through geometryManager and then resync
    /// the dials. If geometryManager is null, only the resync runs.
    /// </summary>
    private void CycleEdgeVisibilityMode()
    {
        geometryManager?.CycleSelectionEdgeVisibilityMode();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleVertexEffectMode()
    {
        geometryManager?.CycleSelectionVertexEffectMode();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// Button index i is cast to the enum, so the array order must match the enum's value order. A
    /// null entry is skipped but still uses up its index, so later buttons keep their mapping.
    /// </summary>
    private void BindVertexEffectModeButtons()
    {
        if (vertexEffectModeButtons == null)
        {
            return;
        }

        for (int i = 0; i < vertexEffectModeButtons.Length; i++)
        {
            Button button = vertexEffectModeButtons[i];
            if (button == null)
            {
                continue;
            }

            // Mode is a new local on each pass of the loop, so each lambda captures its own value.
            // For example, button 2 always sets enum value 2.
            VertexEffectMode mode = (VertexEffectMode)i;
            button.onClick.AddListener(() => SetVertexEffectModeFromPicker(mode));
        }
    }

    private void SetVertexEffectModeFromPicker(VertexEffectMode mode)
    {
        geometryManager?.SetSelectionVertexEffectMode(mode);
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleEdgeEffectMode()
    {
        geometryManager?.CycleSelectionEdgeColorEffectMode();
        SyncShapeDialValuesFromGeometry();
    }

    private void BindEdgeEffectModeButtons()
    {
        if (edgeEffectModeButtons == null)
        {
            return;
        }

        for (int i = 0; i < edgeEffectModeButtons.Length; i++)
        {
            Button button = edgeEffectModeButtons[i];
            if (button == null)
            {
                continue;
            }

            EdgeColorEffectMode mode = (EdgeColorEffectMode)i;
            button.onClick.AddListener(() => SetEdgeEffectModeFromPicker(mode));
        }
    }

    private void SetEdgeEffectModeFromPicker(EdgeColorEffectMode mode)
    {
        geometryManager?.SetSelectionEdgeColorEffectMode(mode);
        SyncShapeDialValuesFromGeometry();
    }

    private void BindFaceEffectModeButtons()
    {
        if (faceEffectModeButtons == null)
        {
            return;
        }

        for (int i = 0; i < faceEffectModeButtons.Length; i++)
        {
            Button button = faceEffectModeButtons[i];
            if (button == null)
            {
                continue;
            }

            FaceColorEffectMode mode = (FaceColorEffectMode)i;
            button.onClick.AddListener(() => SetFaceEffectModeFromPicker(mode));
        }
    }

    private void SetFaceEffectModeFromPicker(FaceColorEffectMode mode)
    {
        geometryManager?.SetSelectionFaceColorEffectMode(mode);
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// The button whose index equals the current mode's integer value is marked as selected. The
    /// grid is normalized before the null checks, so layout runs even without geometry.
    /// </summary>
    private void SyncVertexEffectPickerButtons()
    {
        NormalizeEffectPickerGrid(vertexEffectModeButtons);
        if (vertexEffectModeButtons == null || geometryManager == null)
        {
            return;
        }

        VertexEffectMode currentMode = geometryManager.GetSelectedShapeVertexEffectMode();
        for (int i = 0; i < vertexEffectModeButtons.Length; i++)
        {
            SyncEffectPickerButton(
                vertexEffectModeButtons[i],
                GetVertexEffectPickerLabel((VertexEffectMode)i),
                i == (int)currentMode);
        }
    }

    private void SyncEdgeEffectPickerButtons()
    {
        NormalizeEffectPickerGrid(edgeEffectModeButtons);
        if (edgeEffectModeButtons == null || geometryManager == null)
        {
            return;
        }

        EdgeColorEffectMode currentMode = geometryManager.GetSelectedShapeEdgeColorEffectMode();
        for (int i = 0; i < edgeEffectModeButtons.Length; i++)
        {
            SyncEffectPickerButton(
                edgeEffectModeButtons[i],
                GetEdgeEffectPickerLabel((EdgeColorEffectMode)i),
                i == (int)currentMode);
        }
    }

    private void SyncFaceEffectPickerButtons()
    {
        NormalizeEffectPickerGrid(faceEffectModeButtons);
        if (faceEffectModeButtons == null || geometryManager == null)
        {
            return;
        }

        FaceColorEffectMode currentMode = geometryManager.GetSelectedShapeFaceColorEffectMode();
        for (int i = 0; i < faceEffectModeButtons.Length; i++)
        {
            SyncEffectPickerButton(
                faceEffectModeButtons[i],
                GetFaceEffectPickerLabel((FaceColorEffectMode)i),
                i == (int)currentMode);
        }
    }

    private void NormalizeAllEffectPickerGrids()
    {
        NormalizeWanderPlaneGrid();
        NormalizeEffectPickerGrid(vertexEffectModeButtons);
        NormalizeEffectPickerGrid(edgeEffectModeButtons);
        NormalizeEffectPickerGrid(faceEffectModeButtons);
    }

    /// <summary>
    /// Six plane toggles at three per row give two rows, with an 8-unit default gap and a 20-unit
    /// left margin.
    /// </summary>
    private void NormalizeWanderPlaneGrid()
    {
        NormalizeSelectableGrid(
            new Selectable[]
            {
                wanderPlaneXYToggle,
                wanderPlaneXZToggle,
                wanderPlaneXWToggle,
                wanderPlaneYZToggle,
                wanderPlaneYWToggle,
                wanderPlaneZWToggle
            },
            columns: 3,
            defaultGap: 8f,
            leftMargin: 20f);
    }

    private void ToggleDesktopVertexEffectSection()
    {
        ToggleDesktopEffectSection(
            IsDesktopVertexEffectActive(),
            ref desktopVertexEffectsExpandedWhileOff,
            ref desktopVertexEffectsUserCollapsed);
    }

    private void ToggleDesktopEdgeEffectSection()
    {
        ToggleDesktopEffectSection(
            IsDesktopEdgeEffectActive(),
            ref desktopEdgeEffectsExpandedWhileOff,
            ref desktopEdgeEffectsUserCollapsed);
    }

    private void ToggleDesktopFaceEffectSection()
    {
        ToggleDesktopEffectSection(
            IsDesktopFaceEffectActive(),
            ref desktopFaceEffectsExpandedWhileOff,
            ref desktopFaceEffectsUserCollapsed);
    }

    /// <summary>
    /// A header click flips a different flag depending on state. While the effect is active it
    /// flips userCollapsed; while it is off it flips expandedWhileOff. The whole section is then
    /// laid out again.
    /// </summary>
    private void ToggleDesktopEffectSection(bool active, ref bool expandedWhileOff, ref bool userCollapsed)
    {
        if (active)
        {
            userCollapsed = !userCollapsed;
        }
        else
        {
            expandedWhileOff = !expandedWhileOff;
        }

        ApplyDesktopEffectSubsectionLayout();
    }

    /// <summary>
    /// Without a geometryManager every effect counts as inactive, so all three sections use their
    /// off-state flags.
    /// </summary>
    private bool IsDesktopVertexEffectActive()
    {
        return geometryManager != null && geometryManager.GetSelectedShapeVertexEffectMode() != VertexEffectMode.Off;
    }

    private bool IsDesktopEdgeEffectActive()
    {
        return geometryManager != null && geometryManager.GetSelectedShapeEdgeColorEffectMode() != EdgeColorEffectMode.Off;
    }

    private bool IsDesktopFaceEffectActive()
    {
        return geometryManager != null && geometryManager.GetSelectedShapeFaceColorEffectMode() != FaceColorEffectMode.Off;
    }

    /// <summary>
    /// Activation changes are applied before any flag is read, so a section that just turned on or
    /// off is laid out in its default state. Starting at y = -58, each Place call lowers y by the
    /// rows it places. The final y then sets the section's height.
    /// </summary>
    private void ApplyDesktopEffectSubsectionLayout()
    {
        if (desktopInspectorVisualSectionRoot == null)
        {
            return;
        }

        bool vertexActive = IsDesktopVertexEffectActive();
        bool edgeActive = IsDesktopEdgeEffectActive();
        bool faceActive = IsDesktopFaceEffectActive();
        SyncDesktopEffectActivationTransitions(vertexActive, edgeActive, faceActive);

        float y = -58f;

        PlaceDesktopHeader(desktopInspectorVisibilityHeader, ref y);
        PlaceDesktopSelectable(numberingToggle, ref y);

        PlaceDesktopSelectable(vertexToggle, ref y);
        // A missing toggle counts as on, so the inline rows stay visible when there is no vertex
        // toggle to hide them.
        bool vertexVisible = vertexToggle == null || vertexToggle.isOn;
        PlaceDesktopRect(vertexSizeInlineRow, ref y, vertexVisible);
        PlaceDesktopRect(vertexOpacityInlineRow, ref y, vertexVisible);
        PlaceDesktopRect(vertexTrailLifetimeInlineRow, ref y, ShouldShowVertexTrailLifetimeControls());
        PlaceDesktopEffectSubsection(
            "Vertex Effects",
            geometryManager != null ? geometryManager.GetSelectedShapeVertexEffectLabel() : "Off",
            vertexActive,
            desktopVertexEffectsExpandedWhileOff,
            desktopVertexEffectsUserCollapsed,
            vertexEffectSectionHeaderButton,
            vertexEffectSectionHeaderLabel,
            vertexEffectCycleButton,
            vertexEffectModeButtons,
            ref y);

        PlaceDesktopSelectable(edgeToggle, ref y);
        bool edgeVisible = edgeToggle == null || edgeToggle.isOn;
        PlaceDesktopRect(edgeThicknessInlineRow, ref y, edgeVisible);
        PlaceDesktopSelectable(edgeVisibilityModeButton, ref y);
        PlaceDesktopEffectSubsection(
            "Edge Effects",
            geometryManager != null ? geometryManager.GetSelectedShapeEdgeColorEffectLabel() : "Off",
            edgeActive,
            desktopEdgeEffectsExpandedWhileOff,
            desktopEdgeEffectsUserCollapsed,
            edgeEffectSectionHeaderButton,
            edgeEffectSectionHeaderLabel,
            edgeEffectCycleButton,
            edgeEffectModeButtons,
            ref y);

        PlaceDesktopSelectable(faceToggle, ref y);
        PlaceDesktopEffectSubsection(
            "Face Effects",
            geometryManager != null ? geometryManager.GetSelectedShapeFaceColorEffectLabel() : "Off",
            faceActive,
            desktopFaceEffectsExpandedWhileOff,
            desktopFaceEffectsUserCollapsed,
            faceEffectSectionHeaderButton,
            faceEffectSectionHeaderLabel,
            faceEffectCycleButton,
            faceEffectModeButtons,
            ref y);

        PlaceDesktopHeader(desktopInspectorPresetsHeader, ref y);
        PlaceDesktopSelectable(shadingToggle, ref y);
        PlaceDesktopSelectable(psychedelicModeToggle, ref y);
        PlaceDesktopSelectable(edgePsychedelicPresetButton, ref y);
        PlaceDesktopSelectable(rainbowEdgePsychedelicPresetButton, ref y);
        PlaceDesktopSelectable(continuousSmoothPresetButton, ref y);
        PlaceDesktopSelectable(smoothShellPresetButton, ref y);
        PlaceDesktopSelectable(spectralFilamentPresetButton, ref y);
        PlaceDesktopSelectable(prismaticPointColorPresetButton, ref y);

        // The height is the stacked depth plus the padding. For example, if y ends at -400 the
        // height is 400 + SectionTopPadding. The 96 floor applies only when that sum is smaller.
        float height = Mathf.Max(96f, -y + SectionTopPadding);
        desktopInspectorVisualSectionRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        // Setting the LayoutElement's min and preferred heights makes parent layout groups use the
        // computed height. Without it they could resize the section.
        LayoutElement layout = desktopInspectorVisualSectionRoot.GetComponent<LayoutElement>();
        if (layout != null)
        {
            layout.minHeight = height;
            layout.preferredHeight = height;
        }

        ForceRefreshLayout(desktopInspectorVisualSectionRoot);
    }

    private void SyncDesktopEffectActivationTransitions(bool vertexActive, bool edgeActive, bool faceActive)
    {
        SyncDesktopEffectActivationTransition(
            vertexActive,
            ref desktopVertexEffectsWereActive,
            ref desktopVertexEffectsExpandedWhileOff,
            ref desktopVertexEffectsUserCollapsed);
        SyncDesktopEffectActivationTransition(
            edgeActive,
            ref desktopEdgeEffectsWereActive,
            ref desktopEdgeEffectsExpandedWhileOff,
            ref desktopEdgeEffectsUserCollapsed);
        SyncDesktopEffectActivationTransition(
            faceActive,
            ref desktopFaceEffectsWereActive,
            ref desktopFaceEffectsExpandedWhileOff,
            ref desktopFaceEffectsUserCollapsed);
    }

    /// <summary>
    /// Any change in activity, in either direction, clears both flags. After this, a newly active
    /// section shows expanded, and a newly off section shows collapsed. wasActive is updated on
    /// every call, so user choices last across layout passes until the activity changes.
    /// </summary>
    private static void SyncDesktopEffectActivationTransition(
        bool active,
        ref bool wasActive,
        ref bool expandedWhileOff,
        ref bool userCollapsed)
    {
        if (active && !wasActive)
        {
            expandedWhileOff = false;
            userCollapsed = false;
        }
        else if (!active && wasActive)
        {
            expandedWhileOff = false;
            userCollapsed = false;
        }

        wasActive = active;
    }

    private void PlaceDesktopEffectSubsection(
        string title,
        string activeLabel,
        bool active,
        bool expandedWhileOff,
        bool userCollapsed,
        Button headerButton,
        Text headerLabel,
        Button cycleButton,
        Button[] pickerButtons,
        ref float y)
    {
        // An active section is expanded unless the user collapsed it. An inactive section is
        // expanded only if the user opened it. For example, active with userCollapsed false gives
        // expanded.
        bool expanded = active ? !userCollapsed : expandedWhileOff;
        SyncDesktopEffectHeader(headerButton, headerLabel, title, activeLabel, active, expanded);
        // The header is placed even when the section is collapsed, so it can still be clicked to
        // expand.
        PlaceDesktopHeader(headerButton != null ? headerButton.transform as RectTransform : null, ref y);

        if (!expanded)
        {
            // When collapsed, the picker grid is normalized at the current y without moving y
            // forward, and the cycle button and picker buttons are hidden. Later rows therefore
            // move up into the space.
            NormalizeEffectPickerGrid(pickerButtons, y);
            SetDesktopSelectableVisible(cycleButton, false);
            SetDesktopPickerGridVisible(pickerButtons, false);
            return;
        }

        PlaceDesktopSelectable(cycleButton, ref y);
        PlaceDesktopPickerGrid(pickerButtons, ref y);
    }

    private void SyncDesktopEffectHeader(
        Button button,
        Text label,
        string title,
        string activeLabel,
        bool active,
        bool expanded)
    {
        // For example, an active, expanded section with label L reads "v Vertex Effects (L)", and
        // a collapsed inactive one reads "> Edge Effects (Off)".
        string state = active ? activeLabel : "Off";
        string marker = expanded ? "v" : ">";
        if (label != null)
        {
            label.text = $"{marker} {title} ({state})";
        }

        if (button == null)
        {
            return;
        }

        // Active headers use the accent color at 0.96 alpha, and inactive headers use the button
        // color at menu opacity. The pressed color is the normal color darkened by 0.22. The
        // disabled color is a darkened button color at 0.55 alpha.
        Color normalColor = active
            ? WithAlpha(menuAccentThemeColor, 0.96f)
            : WithAlpha(menuButtonThemeColor, menuOpacity);
        ColorBlock colors = button.colors;
        colors.normalColor = normalColor;
        colors.highlightedColor = active
            ? WithAlpha(Lighten(menuAccentThemeColor, 0.1f), 1f)
            : WithAlpha(Lighten(menuButtonThemeColor, 0.08f), 1f);
        colors.pressedColor = WithAlpha(Darken(normalColor, 0.22f), 1f);
        colors.selectedColor = normalColor;
        colors.disabledColor = WithAlpha(Darken(menuButtonThemeColor, 0.42f), 0.55f);
        button.colors = colors;

        // The `as` cast yields null when the target graphic is not an Image, so only Image headers
        // have their base color set directly.
        Image graphic = button.targetGraphic as Image;
        if (!(graphic is null))
        {
            graphic.color = normalColor;
        }
    }

    /// <summary>
    /// Every section header goes through this one call with the same fixed values and passes true
    /// for the flag that other rows use for visibility.
    /// </summary>
    private static void PlaceDesktopHeader(RectTransform rect, ref float y)
    {
        PlaceDesktopRect(rect, ref y, true, 20f, 46f, 4f);
    }
}
