/*
 * Builds two pieces of runtime UI under panelRoot, each on demand: the parameter-browser modal and
 * a bottom strip of clip-edit buttons. EnsureParameterBrowserModal stacks a title row, a search
 * and filter row, a quick-category row, a scrollable rows panel, a detail label and a footer in
 * creation order, binds their buttons, and then hides the modal. The row, rows-panel, label and
 * button helpers each create one piece and hand it back to the caller, which stores the pieces it
 * needs in the shared parameterBrowser fields. Category buttons reset the group filter, offset and
 * selection, then refresh the browser and its scroll position. EnsureRuntimeClipEditControls
 * creates the strip container once and then fills in only the button fields that are still empty.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// Returns early when panelRoot is null or the modal already exists, so repeated calls build it
    /// at most once. The VerticalLayoutGroup stacks children in sibling order, so the order of the
    /// Create calls below is the top-to-bottom order of the modal.
    /// </summary>
    private void EnsureParameterBrowserModal()
    {
        if (panelRoot == null || parameterBrowserModalRoot != null) return;

        var modalObject = new GameObject("AutomationParameterBrowserModal", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
        parameterBrowserModalRoot = modalObject.GetComponent<RectTransform>();
        parameterBrowserModalRoot.SetParent(panelRoot, false);
        // Both anchors and the pivot sit at the centre, so anchoredPosition (0, -8) puts the
        // modal's centre 8 units below panelRoot's centre, and sizeDelta is its absolute size of
        // 1220 by 648.
        parameterBrowserModalRoot.anchorMin = new Vector2(0.5f, 0.5f);
        parameterBrowserModalRoot.anchorMax = new Vector2(0.5f, 0.5f);
        parameterBrowserModalRoot.pivot = new Vector2(0.5f, 0.5f);
        parameterBrowserModalRoot.anchoredPosition = new Vector2(0f, -8f);
        parameterBrowserModalRoot.sizeDelta = new Vector2(1220f, 648f);

        var image = modalObject.GetComponent<Image>();
        // The background is nearly opaque and is a raycast target, so clicks on empty parts of the
        // modal hit this image rather than the panel behind it.
        image.color = new Color(0.018f, 0.026f, 0.04f, 0.985f);
        image.raycastTarget = true;

        var layout = modalObject.GetComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(14, 14, 12, 12);
        layout.spacing = 6f;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        // Rows are stretched to the full inner width but keep their preferred heights because
        // childForceExpandHeight is false, so spare height is not shared out among them.
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        // Title row: a bold heading, a summary label kept in a field so its text can be changed
        // later, and the Close button.
        var titleRow = CreateParameterBrowserRow(parameterBrowserModalRoot, "ParameterBrowserTitleRow", 38f);
        CreateParameterBrowserLabel(titleRow, "ParameterBrowserTitle", "Browse Automation Parameters", 560f, 22f, TextAlignmentOptions.Left, FontStyles.Bold);
        parameterBrowserSummaryText = CreateParameterBrowserLabel(titleRow, "ParameterBrowserSummary", "Search, filter, select a row, then add a track.", 470f, 14.5f, TextAlignmentOptions.Left);
        parameterBrowserCloseButton = CreateParameterBrowserButton(titleRow, "BtnParameterBrowserClose", "Close", 118f, 15f, 30f);

        var searchRow = CreateParameterBrowserRow(parameterBrowserModalRoot, "ParameterBrowserSearchRow", 44f);
        CreateParameterBrowserLabel(searchRow, "ParameterBrowserSearchLabel", "Search", 78f, 15f, TextAlignmentOptions.Center);
        parameterBrowserSearchInput = CreateRuntimeAiInput(searchRow, "InputParameterBrowserSearch", "Try edge, face opacity, YW, wander speed, honeycomb, effect...", string.Empty, 470f, false, 36f, false);
        BindParameterBrowserSearchInput();
        // Each filter label sits between a previous and a next button, and those buttons are bound
        // below with directions -1 and +1.
        parameterBrowserPreviousGroupButton = CreateParameterBrowserButton(searchRow, "BtnParameterBrowserPreviousGroup", "< Group", 82f, 13.5f, 30f);
        parameterBrowserGroupText = CreateParameterBrowserLabel(searchRow, "ParameterBrowserGroupFilter", "Group: All", 174f, 14f, TextAlignmentOptions.Center);
        parameterBrowserNextGroupButton = CreateParameterBrowserButton(searchRow, "BtnParameterBrowserNextGroup", "Group >", 82f, 13.5f, 30f);
        parameterBrowserPreviousKindButton = CreateParameterBrowserButton(searchRow, "BtnParameterBrowserPreviousKind", "< Kind", 72f, 13.5f, 30f);
        parameterBrowserKindText = CreateParameterBrowserLabel(searchRow, "ParameterBrowserKindFilter", "Kind: All", 126f, 14f, TextAlignmentOptions.Center);
        parameterBrowserNextKindButton = CreateParameterBrowserButton(searchRow, "BtnParameterBrowserNextKind", "Kind >", 72f, 13.5f, 30f);

        var quickRow = CreateParameterBrowserRow(parameterBrowserModalRoot, "ParameterBrowserQuickCategories", 34f);
        CreateParameterBrowserLabel(quickRow, "ParameterBrowserQuickLabel", "Common", 82f, 13f, TextAlignmentOptions.Center);
        // Passing null selects no group, which the category handler stores as filter index -1.
        CreateParameterBrowserCategoryButton(quickRow, "All", null);
        CreateParameterBrowserCategoryButton(quickRow, "Motion", ShapeAutomationParameterGroup.Rotation4D);
        CreateParameterBrowserCategoryButton(quickRow, "Faces", ShapeAutomationParameterGroup.Faces);
        CreateParameterBrowserCategoryButton(quickRow, "Edges", ShapeAutomationParameterGroup.Edges);
        CreateParameterBrowserCategoryButton(quickRow, "Vertices", ShapeAutomationParameterGroup.Vertices);
        CreateParameterBrowserCategoryButton(quickRow, "Geometry", ShapeAutomationParameterGroup.Geometry);
        CreateParameterBrowserCategoryButton(quickRow, "SDF", ShapeAutomationParameterGroup.SdfSlice);
        CreateParameterBrowserCategoryButton(quickRow, "Textures", ShapeAutomationParameterGroup.Textures);

        // Row buttons go under the scroll content that this call returns, not directly under the
        // modal root, so they scroll inside the clipped viewport.
        parameterBrowserRowsRoot = CreateParameterBrowserRowsPanel(parameterBrowserModalRoot);
        EnsureParameterBrowserRowButtonCount(8);

        parameterBrowserDetailText = CreateParameterBrowserLabel(parameterBrowserModalRoot, "ParameterBrowserDetail", "Select a row to see target, range, and behavior details.", 1158f, 14f, TextAlignmentOptions.TopLeft);
        // This relies on CreateRuntimeAiLabel attaching a LayoutElement; without one GetComponent
        // returns null and this line throws. The 70-unit height leaves room for several lines of
        // detail text.
        parameterBrowserDetailText.GetComponent<LayoutElement>().preferredHeight = 70f;

        var footer = CreateParameterBrowserRow(parameterBrowserModalRoot, "ParameterBrowserFooterRow", 42f);
        parameterBrowserPreviousPageButton = CreateParameterBrowserButton(footer, "BtnParameterBrowserPreviousPage", "Page <", 94f, 14f);
        parameterBrowserNextPageButton = CreateParameterBrowserButton(footer, "BtnParameterBrowserNextPage", "Page >", 94f, 14f);
        parameterBrowserAddButton = CreateParameterBrowserButton(footer, "BtnParameterBrowserAddSelectedTrack", "+ Add Selected Track", 190f, 14f);
        CreateParameterBrowserLabel(footer, "ParameterBrowserFooterHint", "Selected rows fill Parameter ID, Min, and Max. Add uses the same track path as the inspector.", 680f, 13.5f, TextAlignmentOptions.Left);

        // The page and filter-cycle buttons share one handler per action and differ only in the
        // direction they pass: -1 for previous and +1 for next.
        BindButtonOnce(parameterBrowserCloseButton, CloseParameterBrowser);
        BindButtonOnce(parameterBrowserAddButton, AddSelectedBrowserParameterTrack);
        BindButtonOnce(parameterBrowserPreviousPageButton, () => ScrollParameterBrowserPage(-1));
        BindButtonOnce(parameterBrowserNextPageButton, () => ScrollParameterBrowserPage(1));
        BindButtonOnce(parameterBrowserPreviousGroupButton, () => CycleParameterBrowserGroup(-1));
        BindButtonOnce(parameterBrowserNextGroupButton, () => CycleParameterBrowserGroup(1));
        BindButtonOnce(parameterBrowserPreviousKindButton, () => CycleParameterBrowserValueKind(-1));
        BindButtonOnce(parameterBrowserNextKindButton, () => CycleParameterBrowserValueKind(1));
        BindParameterBrowserSearchInput();
        // Building the modal leaves it hidden, so it appears only when something later makes it
        // visible.
        SetParameterBrowserVisible(false);
    }

    /// <summary>
    /// Setting minHeight equal to preferredHeight keeps the row at a fixed height inside the
    /// parent's vertical layout. Children keep their preferred widths and fill the full row height,
    /// centred in the row, with 5 units between them.
    /// </summary>
    private RectTransform CreateParameterBrowserRow(Transform parent, string name, float height)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
        var rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        var layoutElement = go.GetComponent<LayoutElement>();
        layoutElement.preferredHeight = height;
        layoutElement.minHeight = height;
        var layout = go.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = 5f;
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = true;
        return rect;
    }

    /// <summary>
    /// Builds a scroll object holding a viewport that holds the content, plus a scrollbar holding a
    /// sliding area that holds a handle. It wires them into the ScrollRect and returns the content,
    /// where rows are added.
    /// </summary>
    private RectTransform CreateParameterBrowserRowsPanel(Transform parent)
    {
        var scrollObject = new GameObject("ParameterBrowserScrollView", typeof(RectTransform), typeof(Image), typeof(ScrollRect), typeof(LayoutElement));
        scrollObject.transform.SetParent(parent, false);
        var image = scrollObject.GetComponent<Image>();
        image.color = new Color(0.028f, 0.04f, 0.06f, 0.98f);
        image.raycastTarget = true;
        var layoutElement = scrollObject.GetComponent<LayoutElement>();
        // The fixed 506-unit height makes this the tallest block in the modal; the rows scroll
        // inside it rather than growing the modal.
        layoutElement.preferredHeight = 506f;
        layoutElement.minHeight = 506f;

        parameterBrowserScrollRect = scrollObject.GetComponent<ScrollRect>();
        parameterBrowserScrollRect.horizontal = false;
        parameterBrowserScrollRect.vertical = true;
        // Clamped movement stops at the content's edges with no elastic overshoot. The low
        // decelerationRate of 0.18 makes inertial scrolling die out quickly, and a sensitivity of
        // 38 moves the content 38 units per wheel step.
        parameterBrowserScrollRect.movementType = ScrollRect.MovementType.Clamped;
        parameterBrowserScrollRect.inertia = true;
        parameterBrowserScrollRect.decelerationRate = 0.18f;
        parameterBrowserScrollRect.scrollSensitivity = 38f;

        var viewportObject = new GameObject("ParameterBrowserViewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
        parameterBrowserScrollViewport = viewportObject.GetComponent<RectTransform>();
        parameterBrowserScrollViewport.SetParent(scrollObject.transform, false);
        parameterBrowserScrollViewport.anchorMin = Vector2.zero;
        parameterBrowserScrollViewport.anchorMax = Vector2.one;
        parameterBrowserScrollViewport.offsetMin = new Vector2(0f, 0f);
        // offsetMax.x of -18 stops the viewport 18 units short of the right edge, which leaves a
        // gutter for the scrollbar, 4 to 16 units in from that edge.
        parameterBrowserScrollViewport.offsetMax = new Vector2(-18f, 0f);
        var viewportImage = viewportObject.GetComponent<Image>();
        // Alpha 0.001 makes the viewport practically invisible, but because it remains a raycast
        // target, drags and wheel input over empty space between rows still land on it.
        viewportImage.color = new Color(1f, 1f, 1f, 0.001f);
        viewportImage.raycastTarget = true;
        ConfigureScrollRelay(viewportObject, ShapeAutomationPanelScrollTarget.ParameterBrowser);

        var contentObject = new GameObject("ParameterBrowserScrollContent", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        parameterBrowserScrollContent = contentObject.GetComponent<RectTransform>();
        parameterBrowserScrollContent.SetParent(parameterBrowserScrollViewport, false);
        // With top-stretch anchors and a top pivot, the content hangs from the viewport's top edge
        // and grows downward. A zero sizeDelta makes its width match the viewport exactly.
        parameterBrowserScrollContent.anchorMin = new Vector2(0f, 1f);
        parameterBrowserScrollContent.anchorMax = new Vector2(1f, 1f);
        parameterBrowserScrollContent.pivot = new Vector2(0.5f, 1f);
        parameterBrowserScrollContent.anchoredPosition = Vector2.zero;
        parameterBrowserScrollContent.sizeDelta = Vector2.zero;

        var contentLayout = contentObject.GetComponent<VerticalLayoutGroup>();
        contentLayout.padding = new RectOffset(6, 6, 6, 6);
        contentLayout.spacing = 3f;
        contentLayout.childAlignment = TextAnchor.UpperCenter;
        contentLayout.childControlWidth = true;
        contentLayout.childControlHeight = true;
        contentLayout.childForceExpandWidth = true;
        contentLayout.childForceExpandHeight = false;
        ConfigureScrollRelay(contentObject, ShapeAutomationPanelScrollTarget.ParameterBrowser);
        var fitter = contentObject.GetComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        // Width stays anchor-driven, while height follows the layout's preferred height: the sum
        // of row heights, 3 units between rows and 12 units of padding. The ScrollRect scrolls
        // only when that total exceeds the viewport height.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var scrollbarObject = new GameObject("ParameterBrowserScrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        var scrollbarRect = scrollbarObject.GetComponent<RectTransform>();
        scrollbarRect.SetParent(scrollObject.transform, false);
        // With right-edge anchors, a right pivot and x of -4, the 12-unit-wide bar spans 4 to 16
        // units from the right. A sizeDelta.y of -12 on a full-height stretch makes it 12 units
        // shorter than the panel, leaving 6 units above and 6 below.
        scrollbarRect.anchorMin = new Vector2(1f, 0f);
        scrollbarRect.anchorMax = new Vector2(1f, 1f);
        scrollbarRect.pivot = new Vector2(1f, 0.5f);
        scrollbarRect.anchoredPosition = new Vector2(-4f, 0f);
        scrollbarRect.sizeDelta = new Vector2(12f, -12f);
        var scrollbarImage = scrollbarObject.GetComponent<Image>();
        scrollbarImage.color = new Color(0.04f, 0.055f, 0.075f, 0.92f);
        scrollbarImage.raycastTarget = true;

        var slidingArea = new GameObject("Sliding Area", typeof(RectTransform)).GetComponent<RectTransform>();
        slidingArea.SetParent(scrollbarRect, false);
        slidingArea.anchorMin = Vector2.zero;
        slidingArea.anchorMax = Vector2.one;
        // The 1-unit inset on every side keeps the handle just inside the scrollbar's background.
        slidingArea.offsetMin = new Vector2(1f, 1f);
        slidingArea.offsetMax = new Vector2(-1f, -1f);

        var handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image));
        var handleRect = handleObject.GetComponent<RectTransform>();
        handleRect.SetParent(slidingArea, false);
        handleRect.anchorMin = Vector2.zero;
        handleRect.anchorMax = Vector2.one;
        handleRect.offsetMin = Vector2.zero;
        handleRect.offsetMax = Vector2.zero;
        var handleImage = handleObject.GetComponent<Image>();
        handleImage.color = new Color(0.25f, 0.56f, 1f, 0.82f);
        handleImage.raycastTarget = true;

        var scrollbar = scrollbarObject.GetComponent<Scrollbar>();
        // BottomToTop matches the ScrollRect's vertical normalized position, where 1 is the top,
        // so the handle sits at the top when the list is scrolled to its start.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.targetGraphic = handleImage;
        scrollbar.handleRect = handleRect;
        parameterBrowserScrollRect.viewport = parameterBrowserScrollViewport;
        parameterBrowserScrollRect.content = parameterBrowserScrollContent;
        parameterBrowserScrollRect.verticalScrollbar = scrollbar;
        // Permanent visibility keeps the bar shown even when the content fits, so the 18-unit
        // viewport gutter is always occupied.
        parameterBrowserScrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        // The listener receives the normalized scroll position whenever the ScrollRect moves,
        // whether the user dragged it or code set its position.
        parameterBrowserScrollRect.onValueChanged.AddListener(OnParameterBrowserScrollPositionChanged);
        return parameterBrowserScrollContent;
    }

    /// <summary>
    /// Defers to CreateRuntimeAiLabel and then applies a font style, Normal by default.
    /// </summary>
    private TextMeshProUGUI CreateParameterBrowserLabel(Transform parent, string name, string text, float preferredWidth, float fontSize, TextAlignmentOptions alignment, FontStyles style = FontStyles.Normal)
    {
        var label = CreateRuntimeAiLabel(parent, name, text, preferredWidth, fontSize, alignment);
        label.fontStyle = style;
        return label;
    }

    /// <summary>
    /// Overrides the button's layout height by setting min and preferred height to the same value,
    /// then adjusts the label font.
    /// </summary>
    private Button CreateParameterBrowserButton(Transform parent, string name, string label, float preferredWidth, float fontSize, float preferredHeight = 30f)
    {
        var button = CreateRuntimeAiButton(parent, name, label, preferredWidth);
        var layoutElement = button.GetComponent<LayoutElement>();
        layoutElement.preferredHeight = preferredHeight;
        layoutElement.minHeight = preferredHeight;
        var text = button.GetComponentInChildren<TMP_Text>(true);
        // If the button has no TMP_Text child, the font settings are skipped and the button is
        // still returned.
        if (text != null)
        {
            text.fontSize = fontSize;
            // These bounds matter only when TMP auto-sizing is on: text may shrink to 9 but never
            // grow past the given size. For example, 12.5 gives a range of 9 to 12.5, and a size
            // of 8 gives 8 to 8.
            text.fontSizeMax = fontSize;
            text.fontSizeMin = Mathf.Min(9f, fontSize);
            text.alignment = TextAlignmentOptions.Center;
        }
        return button;
    }

    private void CreateParameterBrowserCategoryButton(Transform parent, string label, ShapeAutomationParameterGroup? group)
    {
        // Spaces are stripped from the label to form the object name, so "All" becomes
        // "BtnParameterBrowserCategoryAll".
        var button = CreateParameterBrowserButton(parent, "BtnParameterBrowserCategory" + label.Replace(" ", string.Empty), label, 94f, 12.5f, 28f);
        button.onClick.AddListener(() =>
        {
            // The group is stored as its enum's integer value, so the filter index uses the same
            // numbering as ShapeAutomationParameterGroup, and -1 means no group filter. The offset
            // and the selected row are cleared so a row picked under the old filter does not carry
            // over. The rows are rebuilt for the new filter before the view scrolls to the reset
            // offset.
            parameterBrowserGroupFilterIndex = group.HasValue ? (int)group.Value : -1;
            parameterBrowserOffset = 0;
            selectedBrowserParameterIndex = -1;
            UpdateParameterBrowser();
            ScrollParameterBrowserToCurrentOffset();
        });
    }

    /// <summary>
    /// Returns when panelRoot is null, or when all sixteen button fields are already set. Otherwise
    /// it creates the container if it is missing, then each missing button in turn.
    /// </summary>
    private void EnsureRuntimeClipEditControls()
    {
        if (panelRoot == null)
        {
            return;
        }

        if (exportJsonCsvButton != null && importLatestJsonCsvButton != null && welsatecTrailerPresetButton != null
            && stretchClipDurationButton != null && extendClipDurationButton != null && trimClipStartButton != null
            && trimClipEndButton != null && cropClipRangeButton != null && durationStepDownButton != null
            && durationStepUpButton != null && timeStepDownButton != null && timeStepUpButton != null
            && saveFavoriteButton != null && saveAsFavoriteButton != null && applyFavoriteButton != null
            && undoVoiceCommandButton != null)
        {
            return;
        }

        if (runtimeClipEditControlsRoot == null)
        {
            // The strip is centred on panelRoot's bottom edge with a bottom pivot, so it sits 14
            // units above that edge and measures 1308 by 42.
            var rootObject = new GameObject("RuntimeClipEditControls", typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup));
            runtimeClipEditControlsRoot = rootObject.GetComponent<RectTransform>();
            runtimeClipEditControlsRoot.SetParent(panelRoot, false);
            runtimeClipEditControlsRoot.anchorMin = new Vector2(0.5f, 0f);
            runtimeClipEditControlsRoot.anchorMax = new Vector2(0.5f, 0f);
            runtimeClipEditControlsRoot.pivot = new Vector2(0.5f, 0f);
            runtimeClipEditControlsRoot.anchoredPosition = new Vector2(0f, 14f);
            runtimeClipEditControlsRoot.sizeDelta = new Vector2(1308f, 42f);

            var rootImage = rootObject.GetComponent<Image>();
            rootImage.color = new Color(0.025f, 0.035f, 0.055f, 0.86f);
            rootImage.raycastTarget = true;

            var rootLayout = rootObject.GetComponent<HorizontalLayoutGroup>();
            // Buttons keep their preferred widths and fill the strip's height, with 4 units
            // between them, inside a 6-unit side padding and a 5-unit top and bottom padding.
            rootLayout.padding = new RectOffset(6, 6, 5, 5);
            rootLayout.spacing = 4f;
            rootLayout.childAlignment = TextAnchor.MiddleCenter;
            rootLayout.childControlWidth = true;
            rootLayout.childControlHeight = true;
            rootLayout.childForceExpandWidth = false;
            rootLayout.childForceExpandHeight = true;
        }

        // Each button is created only when its field is empty, so buttons assigned elsewhere are
        // kept. No click handlers are attached here for the duration, time, stretch, extend, trim,
        // crop, export, import or undo buttons.
        if (durationStepDownButton is null)
        {
            durationStepDownButton = CreateRuntimeClipEditButton("ClipEdit_DurationDown", "-Dur", 60f);
        }

        if (undoVoiceCommandButton is null)
        {
            undoVoiceCommandButton = CreateRuntimeClipEditButton("ClipEdit_UndoChange", "Undo", 76f);
        }

        if (durationStepUpButton is null)
        {
            durationStepUpButton = CreateRuntimeClipEditButton("ClipEdit_DurationUp", "+Dur", 60f);
        }

        if (timeStepDownButton is null)
        {
            timeStepDownButton = CreateRuntimeClipEditButton("ClipEdit_TimeDown", "-Time", 68f);
        }

        if (timeStepUpButton is null)
        {
            timeStepUpButton = CreateRuntimeClipEditButton("ClipEdit_TimeUp", "+Time", 68f);
        }

        if (stretchClipDurationButton is null)
        {
            stretchClipDurationButton = CreateRuntimeClipEditButton("ClipEdit_Stretch", "Stretch", 82f);
        }

        if (extendClipDurationButton is null)
        {
            extendClipDurationButton = CreateRuntimeClipEditButton("ClipEdit_Extend", "Add Time", 86f);
        }

        if (trimClipStartButton is null)
        {
            trimClipStartButton = CreateRuntimeClipEditButton("ClipEdit_TrimStart", "Trim Start", 96f);
        }

        if (trimClipEndButton is null)
        {
            trimClipEndButton = CreateRuntimeClipEditButton("ClipEdit_TrimEnd", "Trim End", 88f);
        }

        if (cropClipRangeButton is null)
        {
            cropClipRangeButton = CreateRuntimeClipEditButton("ClipEdit_Crop", "Crop", 70f);
        }

        if (exportJsonCsvButton is null)
        {
            exportJsonCsvButton = CreateRuntimeClipEditButton("ClipEdit_Export", "Export", 74f);
        }

        if (importLatestJsonCsvButton is null)
        {
            importLatestJsonCsvButton = CreateRuntimeClipEditButton("ClipEdit_Import", "Import", 74f);
        }

        // The flag is captured before creation so that a listener is added only to a button
        // created in this call. A button that was already assigned keeps its existing handlers,
        // and later calls add nothing because the field is then non-null.
        var addedWelsatecButton = welsatecTrailerPresetButton == null;
        if (welsatecTrailerPresetButton is null)
        {
            welsatecTrailerPresetButton = CreateRuntimeClipEditButton("ClipEdit_WelsatecTrailer", "Welsatec", 86f);
        }

        // All three flags are read before any of these buttons is created, so each flag reflects
        // that button's state on entry to the method.
        var addedSaveFavoriteButton = saveFavoriteButton == null;
        var addedSaveAsFavoriteButton = saveAsFavoriteButton == null;
        var addedApplyFavoriteButton = applyFavoriteButton == null;
        if (saveFavoriteButton is null)
        {
            saveFavoriteButton = CreateRuntimeClipEditButton("ClipEdit_SaveFavorite", "Save", 64f);
        }

        if (saveAsFavoriteButton is null)
        {
            saveAsFavoriteButton = CreateRuntimeClipEditButton("ClipEdit_SaveAsFavorite", "Save As", 78f);
        }

        if (applyFavoriteButton is null)
        {
            applyFavoriteButton = CreateRuntimeClipEditButton("ClipEdit_ApplyFavorite", "Apply", 64f);
        }

        if (addedWelsatecButton)
        {
            welsatecTrailerPresetButton.onClick.AddListener(ApplyWelsatecTrailerTransitionPreset);
        }

        if (addedSaveFavoriteButton)
        {
            saveFavoriteButton.onClick.AddListener(SaveCurrentAutomationFavorite);
        }

        if (addedSaveAsFavoriteButton)
        {
            saveAsFavoriteButton.onClick.AddListener(SaveCurrentAutomationFavoriteAs);
        }

        if (addedApplyFavoriteButton)
        {
            applyFavoriteButton.onClick.AddListener(ApplyNextAutomationFavorite);
        }
    }
}
