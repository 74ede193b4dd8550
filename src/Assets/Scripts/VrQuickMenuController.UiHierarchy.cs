/*
 * Builds the VR utility panels under utilityRoot and connects the feature menu's header and
 * category buttons to this controller's handlers. BuildUtilityUiHierarchy creates each panel,
 * label and button in turn, stores them in fields that the controller's other methods read,
 * attaches click listeners, and then applies visibility, legend content and theme in a set order.
 * The binding methods find buttons by exact name anywhere under featureMenuCanvas, including
 * inactive ones. They clear old listeners before adding new ones, and they derive each group's
 * root from a found button's parent. HideLegacyFeatureHeaderButtons deactivates whole button
 * groups and nulls their fields. CreateFeatureModeHeaderFallback builds a header whose button
 * names match the ones the binding methods search for.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.XR;
using UnityEngine.XR.ARFoundation;

    public partial class VrQuickMenuController : MonoBehaviour
    {
        /// <summary>
        /// Creates the full utility UI in one pass. If utilityRoot is null it returns at once, so
        /// none of the fields below are assigned. Creation order matters because it sets sibling
        /// order, and sibling order decides draw order: later siblings render on top of earlier
        /// ones.
        /// </summary>
        private void BuildUtilityUiHierarchy()
        {
            if (utilityRoot == null)
            {
                return;
            }

            panelGrabBridgeRoot = CreatePanelRect(
                utilityRoot,
                "PanelGrabBridge",
                panelGrabBridgePixelSize,
                panelGrabBridgeAnchoredPosition,
                panelGrabBridgeColor);
            // Moving the grab bridge to the first sibling slot makes it draw behind every panel
            // created later under utilityRoot. Its Image is made a raycast target so pointer hits
            // register on it; the null check covers a panel built without an Image.
            panelGrabBridgeRoot.SetAsFirstSibling();
            Image bridgeImage = panelGrabBridgeRoot.GetComponent<Image>();
            if (bridgeImage != null)
            {
                bridgeImage.raycastTarget = true;
            }

            alwaysVisibleActionsRoot = CreatePanelRect(
                utilityRoot,
                "AlwaysVisibleActions",
                new Vector2(224f, 126f),
                new Vector2(-330f, 428f),
                UiPanelRaised);

            CreateLabel(
                alwaysVisibleActionsRoot,
                "AlwaysVisibleActionsTitle",
                "Menu / Diagnostics",
                new Vector2(0f, PanelHeaderFontSize),
                new Vector2(190f, 22f),
                TextAlignmentOptions.Capline,
                14.5f,
                UiTextSecondary);

            // The four actions form a 2x2 grid. The left column sits at x -54 and the right column
            // at x PanelHeaderHeight; the top row is at y 8 and the bottom row at y -30.
            alwaysVisibleRecenterButton = CreateTextButton(
                alwaysVisibleActionsRoot,
                "BtnRecenterPanel",
                "Recenter",
                new Vector2(-54f, 8f),
                new Vector2(100f, PanelHeaderFontSize));
            alwaysVisibleResetPoseButton = CreateTextButton(
                alwaysVisibleActionsRoot,
                "BtnResetPose",
                "Reset Pose",
                new Vector2(PanelHeaderHeight, 8f),
                new Vector2(100f, PanelHeaderFontSize));
            alwaysVisibleSnapshotButton = CreateTextButton(
                alwaysVisibleActionsRoot,
                "BtnSnapshot",
                "Snapshot",
                new Vector2(-54f, -30f),
                new Vector2(100f, 34f));
            alwaysVisibleSendLogButton = CreateTextButton(
                alwaysVisibleActionsRoot,
                "BtnSendLog",
                "Send Log",
                new Vector2(PanelHeaderHeight, -30f),
                new Vector2(100f, 34f));

            // Both pose actions also pulse the right pointer: Recenter uses the hover pulse scales
            // and Reset Pose uses the submit scales. Snapshot and Send Log reuse the inspector's
            // system handlers, so both places trigger the same behaviour.
            alwaysVisibleRecenterButton.onClick.AddListener(() =>
            {
                RecenterPanel();
                PulsePointer(rightPointer, hoverPulseAmplitudeScale, hoverPulseDurationScale);
            });

            alwaysVisibleResetPoseButton.onClick.AddListener(() =>
            {
                TriggerResetPoseAction();
                PulsePointer(rightPointer, submitPulseAmplitudeScale, submitPulseDurationScale);
            });

            alwaysVisibleSnapshotButton.onClick.AddListener(HandleInspectorSystemSnapshotPressed);
            alwaysVisibleSendLogButton.onClick.AddListener(HandleInspectorSystemSendLogPressed);

            contextStripRoot = CreatePanelRect(
                utilityRoot,
                "ContextStrip",
                new Vector2(690f, 70f),
                new Vector2(0f, -462f),
                UiPanelRaised);
            interactionStateText = CreateLabel(
                contextStripRoot,
                "InteractionState",
                "IDLE",
                new Vector2(-270f, 0f),
                new Vector2(170f, PanelHeaderFontSize),
                TextAlignmentOptions.CaplineLeft,
                22f,
                UiTextSecondary);
            contextStripText = CreateLabel(
                contextStripRoot,
                "ModeContext",
                string.Empty,
                new Vector2(34f, 0f),
                new Vector2(478f, 46f),
                TextAlignmentOptions.CaplineLeft,
                18f,
                UiTextSecondary);
            // The strip and its two labels are always created, even when showVrContextStrip is
            // false; the strip is only deactivated. This keeps interactionStateText and
            // contextStripText non-null for code that writes to them.
            contextStripRoot.gameObject.SetActive(showVrContextStrip);

            // The configured legend size is floored at 360x724. Body clamping uses these floored
            // sizes, so each clamp's upper bound (at least 328 and 614) never falls below its
            // lower bound (300 and 560). For example, a configured panel of (300, 800) becomes
            // (360, 800), and a configured body of (500, 700) then clamps to (328, 690).
            Vector2 legendPanelSize = new Vector2(
                Mathf.Max(360f, controlsLegendPanelPixelSize.x),
                Mathf.Max(724f, controlsLegendPanelPixelSize.y));
            Vector2 legendBodySize = new Vector2(
                Mathf.Clamp(controlsLegendBodyPixelSize.x, 300f, legendPanelSize.x - 32f),
                Mathf.Clamp(controlsLegendBodyPixelSize.y, 560f, legendPanelSize.y - 110f));
            controlsLegendRoot = CreatePanelRect(
                utilityRoot,
                "ControlsLegend",
                legendPanelSize,
                controlsLegendAnchoredPosition,
                UiPanelShell);
            // The title is centred half the panel height minus 42 above the middle, which places
            // it near the top edge. For a 724-high panel that is y 320.
            controlsLegendTitleText = CreateLabel(
                controlsLegendRoot,
                "ControlsLegendTitle",
                "Controls",
                new Vector2(0f, legendPanelSize.y * 0.5f - 42f),
                new Vector2(legendPanelSize.x - 44f, PanelHeaderHeight),
                TextAlignmentOptions.Capline,
                31f,
                UiTextPrimary);
            controlsLegendBodyText = CreateLabel(
                controlsLegendRoot,
                "ControlsLegendBody",
                string.Empty,
                new Vector2(0f, -6f),
                legendBodySize,
                TextAlignmentOptions.TopLeft,
                23f,
                UiTextPrimary);
            // Auto-sizing lets long legend text shrink from 23 down to 18 points before it
            // overflows the body rect. The -8 degree yaw that follows angles the whole legend
            // panel slightly around its vertical axis.
            controlsLegendBodyText.enableAutoSizing = true;
            controlsLegendBodyText.fontSizeMin = 18f;
            controlsLegendBodyText.fontSizeMax = 23f;
            controlsLegendRoot.localRotation = Quaternion.Euler(0f, -8f, 0f);

            // The dock uses the raised panel colour at 0.86 alpha and is made a raycast target.
            // Its two drawer toggles are stacked at y 34 and y -34.
            menuActionDockRoot = CreatePanelRect(
                utilityRoot,
                "MenuActionDock",
                new Vector2(184f, 152f),
                controlsDrawerToggleAnchoredPosition,
                UIManager.WithAlpha(UiPanelRaised, 0.86f));
            Image dockImage = menuActionDockRoot.GetComponent<Image>();
            if (dockImage != null)
            {
                dockImage.raycastTarget = true;
            }
            EnsureFloatingBorder(menuActionDockRoot, "MenuActionDockBorder", 0.55f);

            controlsDrawerToggleButton = CreateTextButton(
                menuActionDockRoot,
                "BtnControlsDrawerToggle",
                "Controls",
                new Vector2(0f, 34f),
                new Vector2(154f, InspectorSliderCardHeight));
            // The toggle's Image is kept in a field so the toggle visual can be restyled. The
            // label is forced to "Controls" in case CreateTextButton's label differs.
            controlsDrawerToggleImage = controlsDrawerToggleButton.GetComponent<Image>();
            TextMeshProUGUI controlsLabel = controlsDrawerToggleButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (controlsLabel != null)
            {
                controlsLabel.text = "Controls";
                controlsLabel.fontSize = FeatureMenuHeaderScrollClearance;
            }
            controlsDrawerToggleButton.onClick.AddListener(ToggleControlsDrawer);
            UpdateControlsDrawerToggleVisual();

            inspectorRoot = CreatePanelRect(
                utilityRoot,
                "ModeInspector",
                new Vector2(660f, 1156f),
                Vector2.zero,
                UiPanelShell);
            // This toggle is parented to the dock, not to inspectorRoot. Deactivating the
            // inspector panel therefore does not deactivate the button that shows it again.
            inspectorDrawerToggleButton = CreateTextButton(
                menuActionDockRoot,
                "BtnInspectorDrawerToggle",
                "Hide Panel",
                new Vector2(0f, -34f),
                new Vector2(154f, InspectorSliderCardHeight));
            inspectorDrawerToggleImage = inspectorDrawerToggleButton.GetComponent<Image>();
            inspectorDrawerToggleLabel = inspectorDrawerToggleButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (inspectorDrawerToggleLabel != null)
            {
                inspectorDrawerToggleLabel.fontSize = FeatureMenuHeaderScrollClearance;
            }
            inspectorDrawerToggleButton.onClick.AddListener(ToggleInspectorDrawer);
            ApplyPanelGrabBridgePresentation();
            inspectorTitleText = CreateLabel(
                inspectorRoot,
                "InspectorTitle",
                "Edit Objects",
                new Vector2(0f, ResolvePanelHeaderCenterY()),
                new Vector2(610f, PanelHeaderHeight),
                TextAlignmentOptions.Capline,
                PanelSubheaderFontSize,
                UiTitleText);
            ApplyPanelSubheaderTitleStyle(inspectorTitleText, TextAlignmentOptions.Capline);
            // Moving the dock to the end of utilityRoot's children draws it above every panel
            // created so far. The quick menu, created afterwards, still ends up after it. Within
            // the dock, the inspector toggle is moved last as well.
            menuActionDockRoot.SetAsLastSibling();
            inspectorDrawerToggleButton.transform.SetAsLastSibling();

            // The current-object and detail labels are created but start hidden. Their fields are
            // still assigned, so later code can fill and show them.
            inspectorCurrentObjectText = CreateLabel(
                inspectorRoot,
                "InspectorCurrentObject",
                "Current: none",
                new Vector2(0f, 506f),
                new Vector2(620f, 34f),
                TextAlignmentOptions.CaplineLeft,
                17f,
                UiTextSecondary);
            inspectorCurrentObjectText.gameObject.SetActive(false);

            inspectorDetailText = CreateLabel(
                inspectorRoot,
                "InspectorDetail",
                string.Empty,
                new Vector2(0f, 466f),
                new Vector2(604f, PanelSubheaderFontSize),
                TextAlignmentOptions.TopLeft,
                11f,
                UiTextMuted);
            inspectorDetailText.gameObject.SetActive(false);

            inspectorObjectListRoot = CreatePanelRect(
                inspectorRoot,
                "InspectorObjectList",
                new Vector2(620f, 220f),
                new Vector2(0f, 421f),
                UiPanelRaised);
            CreateLabel(
                inspectorObjectListRoot,
                "InspectorObjectListTitle",
                "Objects",
                new Vector2(-214f, 92f),
                new Vector2(160f, 36f),
                TextAlignmentOptions.CaplineLeft,
                26f,
                UiTextPrimary);
            inspectorObjectListSummaryText = CreateLabel(
                inspectorObjectListRoot,
                "InspectorObjectListSummary",
                string.Empty,
                new Vector2(82f, 92f),
                new Vector2(398f, 32f),
                TextAlignmentOptions.CaplineRight,
                18f,
                UiTextSecondary);
            // The summary stays on one line: it auto-sizes between 13 and 18 points, does not
            // wrap, and truncates anything that still does not fit.
            inspectorObjectListSummaryText.enableAutoSizing = true;
            inspectorObjectListSummaryText.fontSizeMin = 13f;
            inspectorObjectListSummaryText.fontSizeMax = 18f;
            inspectorObjectListSummaryText.textWrappingMode = TextWrappingModes.NoWrap;
            inspectorObjectListSummaryText.overflowMode = TextOverflowModes.Truncate;

            // Both lists are cleared first, so calling this method again does not leave stale rows
            // ahead of the new ones. The three Y values give three object rows per page. A label
            // is added even when it is null, which keeps inspectorObjectLabels index-aligned with
            // inspectorObjectButtons.
            inspectorObjectButtons.Clear();
            inspectorObjectLabels.Clear();
            float[] objectRowYValues = { 42f, -4f, -50f };
            for (int i = 0; i < objectRowYValues.Length; i++)
            {
                // The loop variable i is shared by every iteration of a C# for loop. Without this
                // copy, each row's lambda would see i's final value of 3 rather than its own 0, 1
                // or 2.
                int capturedIndex = i;
                Button objectButton = CreateTextButton(
                    inspectorObjectListRoot,
                    $"InspectorObjectRow{capturedIndex}",
                    string.Empty,
                    new Vector2(0f, objectRowYValues[i]),
                    new Vector2(570f, PanelHeaderFontSize));
                TextMeshProUGUI objectLabel = objectButton.GetComponentInChildren<TextMeshProUGUI>(true);
                if (objectLabel != null)
                {
                    objectLabel.fontSize = FeatureMenuHeaderScrollClearance;
                    objectLabel.overflowMode = TextOverflowModes.Truncate;
                }
                objectButton.onClick.AddListener(() => SelectInspectorObjectAtPageIndex(capturedIndex));
                inspectorObjectButtons.Add(objectButton);
                inspectorObjectLabels.Add(objectLabel);
            }

            inspectorObjectPrevPageButton = CreateTextButton(
                inspectorObjectListRoot,
                "InspectorObjectPrevPage",
                "Prev",
                new Vector2(-156f, -94f),
                new Vector2(132f, 28f));
            inspectorObjectNextPageButton = CreateTextButton(
                inspectorObjectListRoot,
                "InspectorObjectNextPage",
                "Next",
                new Vector2(156f, -94f),
                new Vector2(132f, 28f));
            inspectorObjectPageText = CreateLabel(
                inspectorObjectListRoot,
                "InspectorObjectPage",
                "0/0",
                new Vector2(0f, -94f),
                new Vector2(110f, PanelSubheaderFontSize),
                TextAlignmentOptions.Capline,
                InspectorChannelGroupGap,
                new Color(0.82f, 0.90f, 1f, 0.9f));

            // Prev and Next pass a signed step of -1 or +1 to StepInspectorObjectPage.
            inspectorObjectPrevPageButton.onClick.AddListener(() => StepInspectorObjectPage(-1));
            inspectorObjectNextPageButton.onClick.AddListener(() => StepInspectorObjectPage(1));

            inspectorSelectionModeButton = CreateTextButton(
                inspectorRoot,
                "InspectorSelectionModeButton",
                "Selection: Single",
                new Vector2(0f, 300f),
                new Vector2(620f, 38f));
            inspectorSelectionModeLabel = inspectorSelectionModeButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (inspectorSelectionModeLabel != null)
            {
                inspectorSelectionModeLabel.fontSize = 17f;
            }
            inspectorSelectionModeButton.onClick.AddListener(ToggleInspectorSelectionMode);

            inspectorObjectControlsRoot = CreatePanelRect(
                inspectorRoot,
                "InspectorObjectControls",
                new Vector2(620f, 824f),
                new Vector2(0f, -154f),
                UiPanelRaised);
            // Section building runs only after inspectorObjectControlsRoot has been assigned.
            BuildInspectorSectionHierarchy();
            // The three action buttons are stacked 62 units apart, at y -206, -268 and -330. Each
            // label is stored so its text can be changed, and all three buttons start hidden.
            inspectorPrimaryButton = CreateTextButton(
                inspectorRoot,
                "InspectorPrimaryButton",
                "Action A",
                new Vector2(0f, -206f),
                new Vector2(198f, 52f));
            inspectorSecondaryButton = CreateTextButton(
                inspectorRoot,
                "InspectorSecondaryButton",
                "Action B",
                new Vector2(0f, -268f),
                new Vector2(198f, 52f));
            inspectorTertiaryButton = CreateTextButton(
                inspectorRoot,
                "InspectorTertiaryButton",
                "Action C",
                new Vector2(0f, -330f),
                new Vector2(198f, 52f));
            inspectorPrimaryLabel = inspectorPrimaryButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSecondaryLabel = inspectorSecondaryButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorTertiaryLabel = inspectorTertiaryButton.GetComponentInChildren<TextMeshProUGUI>(true);

            inspectorPrimaryButton.onClick.AddListener(InvokeInspectorPrimaryAction);
            inspectorSecondaryButton.onClick.AddListener(InvokeInspectorSecondaryAction);
            inspectorTertiaryButton.onClick.AddListener(InvokeInspectorTertiaryAction);
            inspectorPrimaryButton.gameObject.SetActive(false);
            inspectorSecondaryButton.gameObject.SetActive(false);
            inspectorTertiaryButton.gameObject.SetActive(false);

            // The quick-hold menu starts hidden. Its buttons sit above, right and left of centre
            // and are kept only as locals, so only their listeners tie them to the controller.
            // Unlike the always-visible Recenter, this Recenter does not pulse the pointer.
            quickMenuRoot = CreatePanelRect(
                utilityRoot,
                "QuickHoldMenu",
                new Vector2(258f, 258f),
                Vector2.zero,
                UiPanelShell);
            quickMenuRoot.gameObject.SetActive(false);
            Button quickRecenterButton = CreateTextButton(quickMenuRoot, "QuickRecenter", "Recenter", new Vector2(0f, 84f), new Vector2(132f, 52f));
            Button quickResetPoseButton = CreateTextButton(quickMenuRoot, "QuickResetPose", "Reset Pose", new Vector2(84f, 0f), new Vector2(132f, 52f));
            Button quickCycleModeButton = CreateTextButton(quickMenuRoot, "QuickCycleMode", "Cycle Mode", new Vector2(-84f, 0f), new Vector2(132f, 52f));

            quickRecenterButton.onClick.AddListener(() => RecenterPanel());
            quickResetPoseButton.onClick.AddListener(TriggerResetPoseAction);
            quickCycleModeButton.onClick.AddListener(CycleActiveToolMode);
            // Final pass: drawer visibility, toggle visuals and the legend are refreshed first.
            // Base colours are then collected after every graphic above exists and before the
            // appearance theme and background mode are applied.
            ApplyControlsDrawerVisibility();
            UpdateControlsDrawerToggleVisual();
            ApplyInspectorDrawerVisibility();
            UpdateControlsLegendPanel(true);
            CollectBaseMenuGraphicColors();
            ApplyMenuAppearanceTheme();
            ApplyBackgroundMode();
        }

        /// <summary>
        /// Looks up the mode header buttons by name and binds their handlers. Build accepts
        /// "BtnVrModeShapeLibrary" first and falls back to "BtnVrModeBuild". The edit, transform,
        /// motion, analyze and export fields are assigned null here, and BindModeHeaderButton
        /// returns early for each of them.
        /// </summary>
        private void BindFeatureModeHeaderButtons()
        {
            if (featureMenuCanvas == null)
            {
                return;
            }

            Button buildButton = FindButtonInCanvas(featureMenuCanvas, "BtnVrModeShapeLibrary")
                ?? FindButtonInCanvas(featureMenuCanvas, "BtnVrModeBuild");
            Button editButton = null;
            Button transformOrMotionButton = null;
            Button motionButton = null;
            Button analyzeButton = null;
            Button exportButton = null;
            Button settingsButton = FindButtonInCanvas(featureMenuCanvas, "BtnVrModeSettings");

            buildModeButton = buildButton;
            editObjectsModeButton = editButton;
            transformModeButton = transformOrMotionButton;
            motionModeButton = motionButton;
            analyzeModeButton = analyzeButton;
            exportModeButton = exportButton;
            settingsModeButton = settingsButton;

            BindModeHeaderButton(buildModeButton, OnBuildModeHeaderPressed);
            BindModeHeaderButton(editObjectsModeButton, OnEditObjectsModeHeaderPressed);
            BindModeHeaderButton(transformModeButton, OnTransformModeHeaderPressed);
            BindModeHeaderButton(motionModeButton, OnMotionModeHeaderPressed);
            BindModeHeaderButton(analyzeModeButton, OnAnalyzeModeHeaderPressed);
            BindModeHeaderButton(exportModeButton, OnExportModeHeaderPressed);
            BindModeHeaderButton(settingsModeButton, OnSettingsModeHeaderPressed);

            // The header root becomes the parent of the first non-null button in this argument
            // order. With only Build and Settings found, Build's parent wins.
            featureModeHeaderRoot = ResolveModeHeaderRoot(
                buildModeButton,
                editObjectsModeButton,
                transformModeButton,
                motionModeButton,
                analyzeModeButton,
                exportModeButton,
                settingsModeButton);
            NormalizeFeatureMenuHeaderPresentation();
        }

        /// <summary>
        /// Scans the buttons in order and returns the parent of the first non-null button whose
        /// parent is a RectTransform. It returns null for a null array or when no button qualifies.
        /// </summary>
        private static RectTransform ResolveModeHeaderRoot(params Button[] buttons)
        {
            if (buttons == null)
            {
                return null;
            }

            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = buttons[i];
                if (button == null)
                {
                    continue;
                }

                RectTransform candidate = button.transform.parent as RectTransform;
                if (candidate != null)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Clears the button's runtime listeners before adding the action, so binding repeatedly
        /// leaves exactly one copy of this handler rather than a growing stack.
        /// </summary>
        private static void BindModeHeaderButton(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button == null)
            {
                return;
            }

            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(action);
        }

        /// <summary>
        /// Binds the Objects, Math Lab and System category buttons. Objects and System are
        /// required. Math Lab is required only when exposeMathLabPanel is true; if any required
        /// button is missing, no field changes.
        /// </summary>
        private void BindFeaturePanelCategoryButtons()
        {
            if (featureMenuCanvas == null)
            {
                return;
            }

            Button objectsButton = FindButtonInCanvas(featureMenuCanvas, "BtnVrPanelObjects");
            Button mathLabButton = FindButtonInCanvas(featureMenuCanvas, "BtnVrPanelMathLab");
            Button systemButton = FindButtonInCanvas(featureMenuCanvas, "BtnVrPanelSystem");

            if (objectsButton == null || systemButton == null || (exposeMathLabPanel && mathLabButton == null))
            {
                return;
            }

            featureObjectsButton = objectsButton;
            featureMathLabButton = mathLabButton;
            featureSystemButton = systemButton;

            // Each handler is removed before it is added, so rebinding never doubles a handler.
            // When Math Lab is not exposed, its button is deactivated and gets no listener.
            featureObjectsButton.onClick.RemoveListener(OnFeatureObjectsPanelPressed);
            if (featureMathLabButton != null)
            {
                featureMathLabButton.onClick.RemoveListener(OnFeatureMathLabPanelPressed);
                featureMathLabButton.gameObject.SetActive(exposeMathLabPanel);
            }
            featureSystemButton.onClick.RemoveListener(OnFeatureSystemPanelPressed);

            featureObjectsButton.onClick.AddListener(OnFeatureObjectsPanelPressed);
            if (featureMathLabButton != null && exposeMathLabPanel)
            {
                featureMathLabButton.onClick.AddListener(OnFeatureMathLabPanelPressed);
            }
            featureSystemButton.onClick.AddListener(OnFeatureSystemPanelPressed);

            // The category root is taken from the Objects button's parent, on the assumption that
            // the three buttons share one container.
            featurePanelCategoryRoot = featureObjectsButton.transform.parent as RectTransform;
        }

        /// <summary>
        /// Because each lookup includes inactive buttons, the groups are found even if they are
        /// already hidden. Deactivating a parent also hides every sibling button in that group.
        /// </summary>
        private void HideLegacyFeatureHeaderButtons()
        {
            if (featureMenuCanvas == null)
            {
                return;
            }

            HideButtonRoot("BtnVrModeBuild", ref buildModeButton, ref featureModeHeaderRoot);
            HideButtonRoot("BtnVrModeTransform", ref transformModeButton, ref featureModeHeaderRoot);
            HideButtonRoot("BtnVrModeAnalyze", ref analyzeModeButton, ref featureModeHeaderRoot);

            HideButtonRoot("BtnVrPanelObjects", ref featureObjectsButton, ref featurePanelCategoryRoot);
            HideButtonRoot("BtnVrPanelMathLab", ref featureMathLabButton, ref featurePanelCategoryRoot);
            HideButtonRoot("BtnVrPanelSystem", ref featureSystemButton, ref featurePanelCategoryRoot);
        }

        /// <summary>
        /// Deactivates the named button's parent and nulls both the button field and the shared
        /// root field. The root is nulled even when the parent is not a RectTransform. If the
        /// button is not found, both fields keep their current values.
        /// </summary>
        private void HideButtonRoot(string buttonName, ref Button buttonField, ref RectTransform rootField)
        {
            Button button = FindButtonInCanvas(featureMenuCanvas, buttonName);
            if (button == null)
            {
                return;
            }

            RectTransform parentRoot = button.transform.parent as RectTransform;
            if (parentRoot != null)
            {
                parentRoot.gameObject.SetActive(false);
            }

            buttonField = null;
            rootField = null;
        }

        /// <summary>
        /// Returns the first button whose GameObject name matches exactly, using case-sensitive
        /// ordinal comparison, in GetComponentsInChildren order with inactive objects included. A
        /// null canvas, or a name that is empty or whitespace, yields null. Each call collects
        /// every button under the canvas again.
        /// </summary>
        private static Button FindButtonInCanvas(Canvas canvas, string buttonName)
        {
            if (canvas == null || string.IsNullOrWhiteSpace(buttonName))
            {
                return null;
            }

            Button[] buttons = canvas.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = buttons[i];
                if (button != null && string.Equals(button.name, buttonName, StringComparison.Ordinal))
                {
                    return button;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a 660x154 header pinned by its top-left corner, 20 units in from the canvas's
        /// left edge. Its two mode buttons are named "BtnVrModeShapeLibrary" and
        /// "BtnVrModeSettings", which matches what BindFeatureModeHeaderButtons searches for. The
        /// header Image ignores raycasts, so only its buttons take pointer hits.
        /// </summary>
        private void CreateFeatureModeHeaderFallback()
        {
            if (featureMenuCanvas == null)
            {
                return;
            }

            RectTransform canvasRoot = featureMenuCanvas.GetComponent<RectTransform>();
            if (canvasRoot == null)
            {
                return;
            }

            RectTransform menuFrame = featureMenuCanvas.transform.Find("MenuPanelFrame") as RectTransform;
            GameObject headerObject = new GameObject("FeatureModeHeader", typeof(RectTransform), typeof(Image));
            headerObject.transform.SetParent(featureMenuCanvas.transform, false);

            featureModeHeaderRoot = headerObject.GetComponent<RectTransform>();
            featureModeHeaderRoot.anchorMin = new Vector2(0f, 1f);
            featureModeHeaderRoot.anchorMax = new Vector2(0f, 1f);
            featureModeHeaderRoot.pivot = new Vector2(0f, 1f);
            featureModeHeaderRoot.sizeDelta = new Vector2(660f, 154f);
            featureModeHeaderRoot.anchoredPosition = new Vector2(20f, 0f);

            Image headerImage = headerObject.GetComponent<Image>();
            headerImage.color = UiPanelShell;
            headerImage.raycastTarget = false;

            TextMeshProUGUI productTitleLabel = CreateTopLeftLabel(
                featureModeHeaderRoot,
                "FeatureMenuProductTitle",
                "4D Shapes",
                new Vector2(22f, 12f),
                new Vector2(616f, 48f),
                TextAlignmentOptions.Capline,
                PanelHeaderFontSize,
                UiTitleText);
            productTitleLabel.textWrappingMode = TextWrappingModes.NoWrap;
            productTitleLabel.overflowMode = TextOverflowModes.Truncate;
            ApplyPanelHeaderTitleStyle(productTitleLabel);
            productTitleLabel.transform.SetAsLastSibling();

            TextMeshProUGUI panelTitleLabel = CreateTopLeftLabel(
                featureModeHeaderRoot,
                "FeatureMenuPanelTitle",
                "Main Menu",
                new Vector2(PanelSubheaderFontSize, 66f),
                new Vector2(300f, 30f),
                TextAlignmentOptions.CaplineLeft,
                PanelSubheaderFontSize,
                UiTitleText);
            panelTitleLabel.textWrappingMode = TextWrappingModes.NoWrap;
            panelTitleLabel.overflowMode = TextOverflowModes.Truncate;
            panelTitleLabel.fontStyle = FontStyles.Bold;
            panelTitleLabel.outlineColor = UiTitleOutline;
            panelTitleLabel.outlineWidth = 0.085f;

            CreateHeaderModeButton(featureModeHeaderRoot, "BtnVrModeShapeLibrary", "Shapes", new Vector2(167f, -122f), new Vector2(286f, 44f), 20f);
            CreateHeaderModeButton(featureModeHeaderRoot, "BtnVrModeSettings", "Settings", new Vector2(469f, -122f), new Vector2(286f, 44f), 20f);

            // The product title is moved last again because the mode buttons were added after the
            // first move; doing so keeps the title drawn above them.
            productTitleLabel.transform.SetAsLastSibling();

            // The existing menu frame is shifted down by the header height of 154 and shortened by
            // the same amount, but never to less than 240. A 600-high frame becomes 446; a
            // 350-high frame becomes 240.
            if (menuFrame != null)
            {
                menuFrame.anchoredPosition = new Vector2(20f, -154f);
                menuFrame.sizeDelta = new Vector2(menuFrame.sizeDelta.x, Mathf.Max(240f, menuFrame.sizeDelta.y - 154f));
            }

            // Canvases are updated and the affected layouts rebuilt immediately, so the new header
            // and resized frame take effect without waiting for the next layout pass.
            Canvas.ForceUpdateCanvases();
            if (menuFrame != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(menuFrame);
            }
            if (canvasRoot != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(canvasRoot);
            }
        }
    }
