/*
 * Routes the VR quick menu's inspector buttons, sliders and ambient card to the geometry manager,
 * controller rig, diagnostics reporter and update service, and redraws the panel through
 * UpdateInspectorPanel after each action. Most handlers return early when geometryManager is
 * missing or nothing is selected. Several fields act as guards:
 * suppressInspectorDestructiveActionsUntil blocks deletes for a time window, the suppress flags
 * stop slider callbacks while code writes slider values, and the coroutine and in-progress fields
 * let only one log send, bug report or update check run at a time. The texture list is rebuilt to
 * match the manager's choice count. The ambient card is bound to one pinned shape and follows it
 * each frame with smoothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class VrQuickMenuController : MonoBehaviour
{
    /// <summary>
    /// Deletes every selected shape when more than one is selected, otherwise only the current
    /// shape.
    /// </summary>
    private void HandleInspectorDeleteSelectionPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        // Presses are ignored until the unscaled clock passes
        // suppressInspectorDestructiveActionsUntil. Unscaled time keeps the window running even
        // when the time scale is zero.
        if (Time.unscaledTime < suppressInspectorDestructiveActionsUntil)
        {
            return;
        }

        // The undo snapshot must be taken before the delete. Taken afterwards, it would record the
        // layout with the shapes already gone.
        geometryManager.RecordObjectLayoutUndoState();
        if (geometryManager.GetSelectionCount() > 1)
        {
            geometryManager.DeleteSelectedShapes();
        }
        else
        {
            geometryManager.DeleteCurrentShape();
        }
        UpdateInspectorPanel();
    }

    /// <summary>
    /// A count of zero or less returns before the undo snapshot, so pressing this on an empty scene
    /// adds nothing to undo history.
    /// </summary>
    private void HandleInspectorDeleteAllPressed()
    {
        if (geometryManager == null || geometryManager.GetLoadedShapeCount() <= 0)
        {
            return;
        }

        if (Time.unscaledTime < suppressInspectorDestructiveActionsUntil)
        {
            return;
        }

        geometryManager.RecordObjectLayoutUndoState();
        geometryManager.DeleteAllShapes();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Passes the chosen plane and true to the manager for the current selection, then redraws.
    /// </summary>
    private void HandleInspectorFoldPlanePressed(RotationPlane4D plane)
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionWRotationPlane(plane, true);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Has no geometryManager guard. When a manual rotation controller is active, the cycle goes
    /// through it one step forward so its right-stick plane stays in step; otherwise
    /// CycleSelectedWPlane handles it.
    /// </summary>
    private void HandleInspectorFoldPairCyclePressed()
    {
        if (activeShapeManualRotationController != null)
        {
            activeShapeManualRotationController.CycleRightStick4dPlane(1);
        }
        else
        {
            CycleSelectedWPlane();
        }

        UpdateInspectorPanel();
    }

    private void HandleInspectorReset4dPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.ResetSelection4DRotation();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Keeps exactly one 32-unit-high button per texture choice on a 38-unit pitch, creating or
    /// destroying buttons as needed, then repositions and restyles every row. Example: 5 choices
    /// give a content height of max(viewport height, 5*38+8 = 198) and rows at y = -4, -42, -80,
    /// -118 and -156.
    /// </summary>
    private void RefreshInspectorTextureChoiceList(bool hasEditableSelection)
    {
        if (inspectorTextureListContent == null || inspectorTextureListViewport == null)
        {
            return;
        }

        // At least one row always exists. With no manager it is labelled "Default". The selected
        // index is clamped so an out-of-range value still highlights a valid row, e.g. index 9
        // with 5 choices highlights row 4.
        int choiceCount = geometryManager != null ? Mathf.Max(1, geometryManager.GetSurfaceTextureChoiceCount()) : 1;
        int selectedIndex = geometryManager != null ? Mathf.Clamp(geometryManager.GetSelectedSurfaceTextureIndex(), 0, choiceCount - 1) : 0;
        // The rect can report zero width before the first layout pass, so the width falls back to
        // sizeDelta. Row width never drops below 120.
        float viewportWidth = inspectorTextureListViewport.rect.width > 1f
            ? inspectorTextureListViewport.rect.width
            : inspectorTextureListViewport.sizeDelta.x;
        float rowWidth = Mathf.Max(120f, viewportWidth - InspectorChannelGroupGap);
        float contentHeight = Mathf.Max(inspectorTextureListViewport.sizeDelta.y, choiceCount * 38f + 8f);
        inspectorTextureListContent.sizeDelta = new Vector2(inspectorTextureListContent.sizeDelta.x, contentHeight);

        // Each new button takes the next index, and its click listener is bound to that index.
        while (inspectorTextureChoiceButtons.Count < choiceCount)
        {
            CreateInspectorTextureChoiceButton(inspectorTextureChoiceButtons.Count, rowWidth, 32f);
        }

        // Shrinks from the end so RemoveAt never shifts a row that is still to be visited. The
        // label list is trimmed in step but guarded, since it can be shorter than the button list.
        // Destroy is not allowed outside play mode, so the editor path uses DestroyImmediate.
        for (int rowIndex = inspectorTextureChoiceButtons.Count - 1; rowIndex >= choiceCount; rowIndex--)
        {
            Button oldButton = inspectorTextureChoiceButtons[rowIndex];
            inspectorTextureChoiceButtons.RemoveAt(rowIndex);
            if (rowIndex < inspectorTextureChoiceLabels.Count)
            {
                inspectorTextureChoiceLabels.RemoveAt(rowIndex);
            }
            if (oldButton != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(oldButton.gameObject);
                }
                else
                {
                    DestroyImmediate(oldButton.gameObject);
                }
            }
        }

        // Every row is resized and repositioned on each refresh, so rows built at an older
        // viewport width pick up the current one.
        for (int rowIndex = 0; rowIndex < inspectorTextureChoiceButtons.Count; rowIndex++)
        {
            Button button = inspectorTextureChoiceButtons[rowIndex];
            TextMeshProUGUI label = rowIndex < inspectorTextureChoiceLabels.Count ? inspectorTextureChoiceLabels[rowIndex] : null;
            if (button == null)
            {
                continue;
            }

            RectTransform buttonRect = button.transform as RectTransform;
            if (buttonRect != null)
            {
                buttonRect.sizeDelta = new Vector2(rowWidth, 32f);
                buttonRect.anchoredPosition = new Vector2(0f, -(4f + rowIndex * 38f));
            }

            // Row index doubles as the texture index, so the label comes from the same index the
            // click handler will apply.
            bool rowSelected = rowIndex == selectedIndex;
            string choiceLabel = geometryManager != null
                ? geometryManager.GetSurfaceTextureChoiceLabel(rowIndex)
                : "Default";
            if (label != null)
            {
                // The selected row is marked with a "* " prefix and an amber blend at weight 0.44.
                // All rows are muted and made non-interactable when there is no editable
                // selection.
                label.text = rowSelected ? "* " + choiceLabel : choiceLabel;
                label.color = hasEditableSelection ? UiTextPrimary : UiTextMuted;
            }

            Image image = button.GetComponent<Image>();
            if (image != null)
            {
                Color rowColor = rowSelected ? BlendUiColor(UiButton, UiAccentAmber, 0.44f) : UiButton;
                image.color = rowColor;
                ConfigureButtonColorBlock(button, rowColor, UiAccentAmber);
            }

            button.interactable = hasEditableSelection;
        }
    }

    /// <summary>
    /// Adds one row button under the list content and appends its button and label at the same
    /// index, keeping the two lists aligned. Returns without adding anything if the content root is
    /// missing, in which case the grow loop in the refresh never ends.
    /// </summary>
    private void CreateInspectorTextureChoiceButton(int index, float width, float height)
    {
        if (inspectorTextureListContent == null)
        {
            return;
        }

        // This starting position is replaced when RefreshInspectorTextureChoiceList lays out the
        // rows.
        Button button = CreateTopLeftTextButton(
            inspectorTextureListContent,
            $"InspectorTextureChoice{index:00}",
            "Texture",
            new Vector2(0f, 4f + index * (height + 6f)),
            new Vector2(width, height),
            13f);
        int capturedIndex = index;
        button.onClick.AddListener(() => HandleInspectorTextureChoicePressed(capturedIndex));
        inspectorTextureChoiceButtons.Add(button);
        // The label lookup includes inactive children, so a hidden text object is still found.
        inspectorTextureChoiceLabels.Add(button.GetComponentInChildren<TextMeshProUGUI>(true));
    }

    /// <summary>
    /// Applies a texture by its row index as bound at creation time, then redraws so the "* "
    /// marker moves.
    /// </summary>
    private void HandleInspectorTextureChoicePressed(int textureIndex)
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionSurfaceTextureByIndex(textureIndex);
        UpdateInspectorPanel();
    }

    private void HandleInspectorTexturePreviousPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SelectPreviousSurfaceTextureForSelection();
        UpdateInspectorPanel();
    }

    private void HandleInspectorTextureNextPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SelectNextSurfaceTextureForSelection();
        UpdateInspectorPanel();
    }

    private void HandleInspectorTextureClearPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.ClearSelectionSurfaceTexture();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Only needs the manager, not a selection, because it rescans the texture library rather than
    /// changing a shape. The redraw then resizes the choice list.
    /// </summary>
    private void HandleInspectorTextureRefreshPressed()
    {
        if (geometryManager == null)
        {
            return;
        }

        geometryManager.RefreshSurfaceTextureLibrary();
        UpdateInspectorPanel();
    }

    private void HandleInspectorTexturePresetPressed(string textureId)
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionSurfaceTextureById(textureId);
        UpdateInspectorPanel();
    }

    private void HandleInspectorSpectralFilamentPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.ApplySpectralFilamentPreset();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Needs no selection; the import changes the library, not a shape.
    /// </summary>
    private void HandleInspectorTextureImportLatestPressed()
    {
        if (geometryManager == null)
        {
            return;
        }

        geometryManager.ImportLatestSurfaceTextureSet();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Sends blank or whitespace-only input back to the user with a hint and starts nothing.
    /// </summary>
    private void HandleInspectorTextureImportUrlPressed()
    {
        if (geometryManager == null)
        {
            return;
        }

        string inputValue = inspectorTextureUrlInput != null ? inspectorTextureUrlInput.text : string.Empty;
        if (string.IsNullOrWhiteSpace(inputValue))
        {
            GameEventBus.PublishMessage("Paste a texture image or manifest URL first.");
            return;
        }

        // The import runs as a coroutine on this component and the URL is trimmed first. The panel
        // is redrawn right away, not when the import finishes.
        StartCoroutine(geometryManager.ImportSurfaceTextureSetFromUrl(inputValue.Trim()));
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Flips between solid background and passthrough, applies the new mode, then redraws.
    /// </summary>
    private void ToggleInspectorBackgroundMode()
    {
        inspectorUsesSolidBackground = !inspectorUsesSolidBackground;
        ApplyBackgroundMode();
        UpdateInspectorPanel();
    }

    private void ToggleInspectorBackgroundControls()
    {
        inspectorBackgroundControlsExpanded = !inspectorBackgroundControlsExpanded;
        ApplyInspectorBackgroundControlsVisibility();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Sizes the background section for the current mode even while it is collapsed, so expanding
    /// it later shows the right height.
    /// </summary>
    private void ApplyInspectorBackgroundControlsVisibility()
    {
        if (inspectorBackgroundSectionRoot != null)
        {
            float visibleSectionHeight = inspectorUsesSolidBackground
                ? InspectorBackgroundSolidSectionHeight
                : InspectorBackgroundPassthroughSectionHeight;
            SetRectHeight(inspectorBackgroundSectionRoot, visibleSectionHeight);
            inspectorBackgroundSectionRoot.gameObject.SetActive(inspectorBackgroundControlsExpanded);
        }

        // Only reveal the solid-color tuning cards when the menu color layer is
        // the actual in-scene sky. Passthrough mode keeps this panel compact.
        SetColorWheelCardVisible(inspectorBackgroundHueWheel, inspectorUsesSolidBackground);
        SetSliderCardVisible(inspectorBackgroundGraySlider, inspectorUsesSolidBackground);

        // The header text reflects only the expanded or collapsed state, not the solid or
        // passthrough mode.
        if (inspectorBackgroundControlsLabel != null)
        {
            inspectorBackgroundControlsLabel.text = inspectorBackgroundControlsExpanded
                ? "Passthrough: Open"
                : "Passthrough / Background";
        }
    }

    private void HandleInspectorSystemRecenterPressed()
    {
        RecenterPanel();
        UpdateInspectorPanel();
    }

    private void HandleInspectorSystemResetPosePressed()
    {
        TriggerResetPoseAction();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Sets every appearance field back to a fixed default, clears the four customized flags, and
    /// returns to passthrough with the drawer open.
    /// </summary>
    private void HandleInspectorSystemResetMenuPressed()
    {
        // A menu reset is a full appearance rollback, including opacity.
        inspectorMenuHue = 0.58f;
        inspectorMenuGray = 0.55f;
        inspectorMenuButtonHue = 0.58f;
        inspectorMenuButtonGray = 0.5f;
        inspectorMenuAccentHue = 0.58f;
        inspectorMenuAccentGray = 0.24f;
        inspectorMenuInputHue = 0.58f;
        inspectorMenuInputGray = 0.58f;
        inspectorMenuOpacity = 1f;
        inspectorMenuTextBrightness = 1f;
        inspectorBackgroundHue = 0.58f;
        inspectorBackgroundGray = PanelHeaderOutlineWidth;
        inspectorBackgroundOpacity = 1f;
        inspectorMenuPanelColorCustomized = false;
        inspectorMenuButtonColorCustomized = false;
        inspectorMenuAccentColorCustomized = false;
        inspectorMenuInputColorCustomized = false;
        inspectorUsesSolidBackground = false;
        inspectorDrawerCollapsed = false;

        // Theme, background and drawer visibility are applied before the panel is recentered and
        // redrawn, so the redraw reads the reset values.
        ApplyMenuAppearanceTheme();
        ApplyBackgroundMode();
        ApplyInspectorDrawerVisibility();
        RecenterPanel();
        RuntimeBreadcrumbLog.Write("menu", "Reset menu appearance to passthrough defaults.");
        UpdateInspectorPanel();
    }

    private void HandleInspectorSystemControlsPressed()
    {
        SetControlsDrawerExpanded(!controlsDrawerExpanded);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Returns without a redraw when no rig is assigned.
    /// </summary>
    private void HandleInspectorSystemControllerRaysPressed()
    {
        if (questRig == null)
        {
            return;
        }

        // Flips visibility based on the rig's current state. The log line reads the state back
        // after the set.
        questRig.SetControllerPointerRaysVisible(!questRig.AreControllerPointerRaysVisible());
        RuntimeBreadcrumbLog.Write("settings", $"controller-rays visible={questRig.AreControllerPointerRaysVisible()}");
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Starts verbose breadcrumb capture tagged "manual-snapshot" with a duration argument of 5,
    /// then writes a debug snapshot.
    /// </summary>
    private void HandleInspectorSystemSnapshotPressed()
    {
        RuntimeBreadcrumbLog.BeginVerboseCapture("manual-snapshot", 5f);
        WriteRuntimeDebugSnapshot("manual-snapshot", true, true);
        GameEventBus.PublishMessage("Diagnostics snapshot captured. Repro capture armed for 5 minutes.");
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Only one send at a time: presses during a send are ignored.
    /// </summary>
    private void HandleInspectorSystemSendLogPressed()
    {
        if (runtimeLogSendInProgress)
        {
            return;
        }

        // When sending is turned off or the endpoint is not configured, the report folder path is
        // copied instead and no upload is attempted.
        if (!enableRuntimeLogSendAction || !RuntimeBreadcrumbUpload.IsConfiguredEndpoint(runtimeLogUploadEndpoint))
        {
            CopyRuntimeReportFolderPathFromInspector();
            return;
        }

        // The snapshot is written before the log is read, so the uploaded text includes it.
        WriteRuntimeDebugSnapshot("manual-send", true, true);
        if (!RuntimeBreadcrumbUpload.TryReadLog(out string logPath, out string logText))
        {
            GameEventBus.PublishMessage("No runtime log found yet.");
            RuntimeBreadcrumbLog.Write("log-upload", "Send log requested but no runtime breadcrumb file was available.");
            UpdateInspectorPanel();
            return;
        }

        // Only one send coroutine is tracked. Any earlier one is stopped before the field is
        // overwritten.
        if (runtimeLogSendCoroutine != null)
        {
            StopCoroutine(runtimeLogSendCoroutine);
        }

        runtimeLogSendCoroutine = StartCoroutine(SendRuntimeLogCoroutine(logText, logPath, false));
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Without a diagnostics reporter, the user gets a message and a breadcrumb is logged. With
    /// one, the copy result's message is logged only on failure.
    /// </summary>
    private void CopyRuntimeReportFolderPathFromInspector()
    {
        if (runtimeDiagnosticsReporter == null)
        {
            GameEventBus.PublishMessage("Bug report folder is not configured in this build.");
            RuntimeBreadcrumbLog.Write("bug-report", "Report folder path requested but diagnostics reporter is not configured.");
            UpdateInspectorPanel();
            return;
        }

        runtimeDiagnosticsReporter.TryCopyReportFolderPath(out RuntimeDiagnosticsReportResult result, true);
        if (!result.success)
        {
            RuntimeBreadcrumbLog.Write("bug-report", result.message);
        }
        UpdateInspectorPanel();
    }

    /// <summary>
    /// With a diagnostics reporter, a structured report is submitted asynchronously. Without one, a
    /// local report is built from the breadcrumb log and uploaded only when sending is enabled.
    /// Presses are ignored while either path reports work in progress.
    /// </summary>
    private void HandleInspectorSystemBugReportPressed()
    {
        if (bugReportSendInProgress || (runtimeDiagnosticsReporter != null && runtimeDiagnosticsReporter.BugReportUploadInProgress))
        {
            return;
        }

        WriteRuntimeDebugSnapshot("manual-bug-report", true, true);
        if (runtimeDiagnosticsReporter != null)
        {
            // Set before submitting so a second press is rejected by the guard above until the
            // completion callback clears it.
            bugReportSendInProgress = true;
            RuntimeBreadcrumbLog.Write("bug-report", "Structured bug report requested from VR System.");
            runtimeDiagnosticsReporter.RecordBreadcrumb("bug-report", "requested", "User-requested runtime bug report from VR System.");
            runtimeDiagnosticsReporter.GenerateAndSubmitBugReportFromUi(result =>
            {
                bugReportSendInProgress = false;
                RuntimeBreadcrumbLog.Write("bug-report", $"VR structured bug report completed: {result.message}");
                UpdateInspectorPanel();
            });
            UpdateInspectorPanel();
            return;
        }

        // The read result is ignored, so TryCreate receives whatever values the out parameters
        // hold when no log was found.
        RuntimeBreadcrumbUpload.TryReadLog(out string legacyLogPath, out string legacyLogText);
        if (!RuntimeBugReport.TryCreate(string.Empty, legacyLogPath, legacyLogText, out string reportLogPath, out string reportPath))
        {
            GameEventBus.PublishMessage("Bug report could not be saved.");
            UpdateInspectorPanel();
            return;
        }

        GameEventBus.PublishMessage("Bug report saved: " + reportPath);
        RuntimeBreadcrumbLog.Write("bug-report", "Manual bug report requested from Edit Objects > System.");

        // The local report is saved and announced whether or not sending is enabled; only the
        // upload depends on enableRuntimeLogSendAction.
        if (!enableRuntimeLogSendAction)
        {
            UpdateInspectorPanel();
            return;
        }

        if (runtimeLogSendCoroutine != null)
        {
            StopCoroutine(runtimeLogSendCoroutine);
        }
        runtimeLogSendCoroutine = StartCoroutine(SendRuntimeLogCoroutine(reportLogPath, reportPath, true));
        UpdateInspectorPanel();
    }

    /// <summary>
    /// updateCheckCoroutine works as the in-progress flag. Presses are ignored while it is set, and
    /// the completion callback clears it so a later check can start.
    /// </summary>
    private void HandleInspectorSystemCheckUpdatesPressed()
    {
        if (updateCheckCoroutine != null)
        {
            return;
        }

        if (inspectorSystemUpdateStatusLabel != null)
        {
            inspectorSystemUpdateStatusLabel.text = "Checking updates...\nCurrent: " + Application.version;
        }

        // The label shows the interim "Checking" text with the current version until the callback
        // replaces it with the result message.
        updateCheckCoroutine = StartCoroutine(SelbeDexUpdateService.CheckForUpdates(result =>
        {
            updateCheckCoroutine = null;
            if (inspectorSystemUpdateStatusLabel != null)
            {
                inspectorSystemUpdateStatusLabel.text = result.message;
            }
            GameEventBus.PublishMessage(result.updateAvailable ? "Update available." : "Update check finished.");
            UpdateInspectorPanel();
        }));

        UpdateInspectorPanel();
    }

    /// <summary>
    /// Works from the last cached check result. The message depends on whether that result allows a
    /// direct download, so it can be called before any check has run.
    /// </summary>
    private void HandleInspectorSystemDownloadUpdatePressed()
    {
        SelbeDexUpdateService.OpenDownloadPage(SelbeDexUpdateService.LastResult);
        GameEventBus.PublishMessage(SelbeDexUpdateService.CanOpenDirectDownload(SelbeDexUpdateService.LastResult)
            ? "Opening 4D Shapes downloads."
            : "Updates are managed by this build's storefront.");
        UpdateInspectorPanel();
    }

    private void HandleInspectorSystemExitPressed()
    {
        GameEventBus.PublishMessage("Exiting application.");
        Application.Quit();
    }

    /// <summary>
    /// Toggles ambient mode on or off without needing a selection.
    /// </summary>
    private void HandleInspectorEnvironmentRecallPressed()
    {
        if (geometryManager == null)
        {
            return;
        }

        geometryManager.SetAmbientModeEnabled(!geometryManager.GetAmbientModeEnabled());
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Turns ambient mode on if it is off, then pins the current selection. The second argument
    /// true is passed through.
    /// </summary>
    private void HandleInspectorAmbientPinPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        if (!geometryManager.GetAmbientModeEnabled())
        {
            geometryManager.SetAmbientModeEnabled(true);
        }
        geometryManager.SetSelectionAmbientPinned(true, true);
        UpdateInspectorPanel();
    }

    private void HandleInspectorAmbientUnpinPressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionAmbientPinned(false, true);
        UpdateInspectorPanel();
    }

    private void HandleInspectorAmbientModePressed()
    {
        if (geometryManager == null)
        {
            return;
        }

        geometryManager.SetAmbientModeEnabled(!geometryManager.GetAmbientModeEnabled());
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Enables ambient mode first when it is off. The message depends on whether SaveAmbientLayout
    /// reports success.
    /// </summary>
    private void HandleInspectorAmbientSavePressed()
    {
        if (geometryManager == null)
        {
            return;
        }

        // Ambient mode must be active before saving so the captured layout is visible.
        if (!geometryManager.GetAmbientModeEnabled())
        {
            geometryManager.SetAmbientModeEnabled(true);
        }
        GameEventBus.PublishMessage(geometryManager.SaveAmbientLayout()
            ? "Saved environment layout."
            : "Add at least one object before saving an environment layout.");
        UpdateInspectorPanel();
    }

    private void HandleInspectorAmbientRestorePressed()
    {
        if (geometryManager == null)
        {
            return;
        }

        GameEventBus.PublishMessage(geometryManager.TryRestoreAmbientLayout(true)
            ? "Restored environment layout."
            : "No saved environment layout to restore.");
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Saves with an empty name argument and shows whatever message the manager returns, success or
    /// failure.
    /// </summary>
    private void HandleInspectorEnvironmentPresetSavePressed()
    {
        if (geometryManager == null)
        {
            return;
        }

        if (!geometryManager.GetAmbientModeEnabled())
        {
            geometryManager.SetAmbientModeEnabled(true);
        }

        geometryManager.TrySaveCurrentEnvironmentPreset(string.Empty, out string message);
        GameEventBus.PublishMessage(message);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Restores the next preset and shows the manager's message without checking the return value.
    /// </summary>
    private void HandleInspectorEnvironmentPresetRestorePressed()
    {
        if (geometryManager == null)
        {
            return;
        }

        geometryManager.TryRestoreNextEnvironmentPreset(out string message);
        GameEventBus.PublishMessage(message);
        UpdateInspectorPanel();
    }

    private void HandleInspectorAmbientClearPressed()
    {
        if (geometryManager == null)
        {
            return;
        }

        geometryManager.ClearAmbientLayout(true);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Every card button first reselects the card's bound shape, so it acts on that object even if
    /// the editor selection has moved. If reselection fails, nothing happens. The "Unpin" button
    /// passes false, releasing the pin.
    /// </summary>
    private void HandleAmbientCardPinPressed()
    {
        if (!TrySelectAmbientCardTarget())
        {
            return;
        }

        geometryManager.SetSelectionAmbientPinned(false, true);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Flips auto-rotation based on the reselected shape's current setting.
    /// </summary>
    private void HandleAmbientCardAutoRotatePressed()
    {
        if (!TrySelectAmbientCardTarget())
        {
            return;
        }

        geometryManager.SetSelectionAutoRotation(!geometryManager.GetSelectedShapeAutoRotation());
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Deletes the bound shape after reselecting it.
    /// </summary>
    private void HandleAmbientCardClosePressed()
    {
        if (!TrySelectAmbientCardTarget())
        {
            return;
        }

        geometryManager.DeleteCurrentShape();
        // Clearing the binding stops placement from following a destroyed object.
        ambientCardTargetShape = null;
        UpdateInspectorPanel();
    }

    /// <summary>
    /// False when there is no manager or no bound shape; otherwise the manager's reselect result,
    /// called with false as its second argument.
    /// </summary>
    private bool TrySelectAmbientCardTarget()
    {
        if (geometryManager == null || ambientCardTargetShape == null)
        {
            return false;
        }

        return geometryManager.TrySelectShapeFromSceneObject(ambientCardTargetShape, false);
    }

    /// <summary>
    /// The flag stays set while UpdateAmbientCard writes slider values, so those writes are not
    /// pushed back to the shape.
    /// </summary>
    private void OnAmbientOpacitySliderChanged(float value)
    {
        if (suppressAmbientCardCallbacks || !TrySelectAmbientCardTarget())
        {
            return;
        }

        geometryManager.SetSelectionAmbientOpacity(value);
        UpdateInspectorPanel();
    }

    private void OnAmbientAutoRotateSpeedSliderChanged(float value)
    {
        if (suppressAmbientCardCallbacks || !TrySelectAmbientCardTarget())
        {
            return;
        }

        geometryManager.SetSelectionAutoRotateSpeed(value);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Shows the card only when ambient mode is on and the current shape is pinned. In any other
    /// case it clears the binding and hides the card. When shown, it rebinds to the current
    /// selection and reloads every label and slider from that shape.
    /// </summary>
    private void UpdateAmbientCard()
    {
        if (ambientCanvasGroup == null || geometryManager == null)
        {
            return;
        }

        if (!geometryManager.GetAmbientModeEnabled())
        {
            ambientCardTargetShape = null;
            SetAmbientCardVisible(false);
            return;
        }

        GameObject selectedShape = geometryManager.GetCurrentShape();
        // Keep each object's settings owned by each object. Selecting a second
        // protected object must replace this singleton card, never copy one
        // object's opacity/spin speed into another object.
        if (selectedShape == null || !geometryManager.GetSelectedShapeAmbientPinned())
        {
            ambientCardTargetShape = null;
            SetAmbientCardVisible(false);
            return;
        }

        ambientCardTargetShape = selectedShape;
        // Ids above zero give a title such as "Ambient #3"; otherwise a generic title is used.
        int id = geometryManager.GetShapeRuntimeId(selectedShape);
        if (ambientCardTitleText != null)
        {
            ambientCardTitleText.text = id > 0 ? $"Ambient #{id}" : "Ambient Object";
        }

        if (ambientCardPinLabel != null)
        {
            ambientCardPinLabel.text = "Unpin";
        }

        if (ambientCardAutoRotateLabel != null)
        {
            ambientCardAutoRotateLabel.text = geometryManager.GetSelectedShapeAutoRotation() ? "Auto: ON" : "Auto: OFF";
        }

        if (ambientCardCloseLabel != null)
        {
            // Name the exact action so the card title's identifier is not the
            // only way to learn which environmental shape the card maintains.
            ambientCardCloseLabel.text = "Close Object";
        }

        // SetValueWithoutNotify together with the flag keeps syncing from calling the slider
        // change handlers.
        suppressAmbientCardCallbacks = true;
        if (ambientOpacitySlider != null)
        {
            ambientOpacitySlider.SetValueWithoutNotify(geometryManager.GetSelectedShapeAmbientOpacity());
        }
        if (ambientAutoRotateSpeedSlider != null)
        {
            ambientAutoRotateSpeedSlider.SetValueWithoutNotify(geometryManager.GetSelectedShapeAutoRotateSpeed());
        }
        suppressAmbientCardCallbacks = false;

        // The visible card can only maintain its own bound scene object,
        // whether or not the editor selection moved elsewhere.
        if (ambientCardPinButton != null)
        {
            ambientCardPinButton.interactable = true;
        }
        if (ambientCardAutoRotateButton != null)
        {
            ambientCardAutoRotateButton.interactable = true;
        }
        if (ambientCardCloseButton != null)
        {
            ambientCardCloseButton.interactable = true;
        }

        if (ambientOpacitySlider != null)
        {
            ambientOpacitySlider.interactable = true;
        }

        if (ambientAutoRotateSpeedSlider != null)
        {
            ambientAutoRotateSpeedSlider.interactable = true;
        }

        SetAmbientCardVisible(true);
    }

    /// <summary>
    /// Places the card beside its bound shape. Does nothing when the card is hidden, unbound, or
    /// has no root or camera.
    /// </summary>
    private void UpdateAmbientCardPlacement()
    {
        if (!IsAmbientCardVisible() || ambientRoot == null || ambientCardTargetShape == null || referenceCamera == null)
        {
            return;
        }

        // Anchor from the object's bounds so the card stays beside the object
        // while it moves or auto-rotates.
        Vector3 idealPosition = ResolveAmbientCardAnchorPosition(ambientCardTargetShape.transform);
        Quaternion idealRotation = ResolveReadableFacingRotation(idealPosition);
        // A root exactly at the origin counts as never placed and jumps straight to the ideal
        // pose.
        if (ambientRoot.position == Vector3.zero)
        {
            ambientRoot.SetPositionAndRotation(idealPosition, idealRotation);
            return;
        }

        // Frame-rate independent smoothing; the slerp prevents direction
        // changes from snapping the card around.
        float followWeight = 1f - Mathf.Exp(-Mathf.Max(1f, ambientCardFollowLerp) * Time.unscaledDeltaTime);
        ambientRoot.position = Vector3.Lerp(ambientRoot.position, idealPosition, followWeight);
        ambientRoot.rotation = Quaternion.Slerp(ambientRoot.rotation, idealRotation, followWeight);
    }

    /// <summary>
    /// Uses the centre of the union of all child renderer bounds, inactive ones included, and falls
    /// back to the target's pivot when it has none.
    /// </summary>
    private Vector3 ResolveAmbientCardAnchorPosition(Transform target)
    {
        Vector3 center = target != null ? target.position : Vector3.zero;
        if (target != null)
        {
            // The first valid bounds seed the union, because encapsulating into default bounds
            // would also include the world origin.
            Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);
            Bounds bounds = default;
            bool foundBounds = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                if (!foundBounds)
                {
                    bounds = renderer.bounds;
                    foundBounds = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            if (foundBounds)
            {
                center = bounds.center;
            }
        }

        // Offset along the camera's right vector, flattened to the horizontal
        // plane, and lift by the configured vertical offset.
        Vector3 worldRight = referenceCamera.transform.right;
        // Flattening removes pitch. If the camera is rolled so that right points almost straight
        // up, the flattened vector nearly vanishes and world X is used instead. The x offset is
        // applied along that axis and the y offset straight up.
        worldRight.y = 0f;
        if (worldRight.sqrMagnitude < 0.0001f)
        {
            worldRight = Vector3.right;
        }

        worldRight.Normalize();
        return center + worldRight * ambientCardAnchorOffset.x + Vector3.up * ambientCardAnchorOffset.y;
    }

    /// <summary>
    /// Hides the card through alpha, interactivity and raycast blocking rather than deactivating
    /// it, so its objects and references stay alive.
    /// </summary>
    private void SetAmbientCardVisible(bool visible)
    {
        if (ambientCanvasGroup == null)
        {
            return;
        }

        ambientCanvasGroup.alpha = visible ? 1f : 0f;
        ambientCanvasGroup.interactable = visible;
        ambientCanvasGroup.blocksRaycasts = visible;
    }

    /// <summary>
    /// Editing vertex color turns vertex display on first if it is hidden. The suppress flag skips
    /// changes caused by code updating the slider.
    /// </summary>
    private void OnInspectorVertexHueSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        if (!geometryManager.GetSelectedShapeVerticesVisible())
        {
            geometryManager.SetSelectionVerticesVisible(true);
        }
        geometryManager.SetSelectionVertexHue(value);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Same pattern as the hue slider: reveals vertices if hidden, then applies the grayscale value
    /// to the selection.
    /// </summary>
    private void OnInspectorVertexGraySliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        if (!geometryManager.GetSelectedShapeVerticesVisible())
        {
            geometryManager.SetSelectionVerticesVisible(true);
        }
        geometryManager.SetSelectionVertexGrayscale(value);
        UpdateInspectorPanel();
    }
}
