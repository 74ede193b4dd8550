/*
 * Builds the canvases under panelRoot for the VR quick menu: an ambient-object card with pin,
 * auto-rotate, opacity and speed controls, and scrollable detached panels for Math Lab and System.
 * Each canvas starts hidden and non-interactive through its CanvasGroup, so other code must raise
 * alpha and enable interaction to show it. DetachFeatureCategoryPanels then moves matching section
 * bodies out of the feature accordion into those panels' content roots, drops the sections from
 * the accordion list, and calls LayoutDetachedPanels to stack the moved bodies and size the scroll
 * content. The content roots must exist before detaching, or nothing is moved.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class VrQuickMenuController : MonoBehaviour
{
    /// <summary>
    /// Builds the ambient card once; the null check on ambientCanvas makes repeat calls do nothing,
    /// so listeners are never added twice.
    /// </summary>
    private void EnsureAmbientCanvas()
    {
        if (ambientCanvas != null)
        {
            return;
        }

        GameObject canvasObject = new GameObject(
            "VrAmbientCanvas",
            typeof(RectTransform),
            typeof(Canvas),
            typeof(CanvasScaler),
            typeof(GraphicRaycaster),
            typeof(CanvasGroup)
        );
        canvasObject.transform.SetParent(panelRoot, false);
        ambientCanvas = canvasObject.GetComponent<Canvas>();
        ambientCanvasGroup = canvasObject.GetComponent<CanvasGroup>();
        ambientRoot = canvasObject.GetComponent<RectTransform>();

        // The card is invisible and ignores pointer input until other code raises the group's
        // alpha and flags.
        ambientCanvasGroup.alpha = 0f;
        ambientCanvasGroup.interactable = false;
        ambientCanvasGroup.blocksRaycasts = false;

        // Controls sit at top-left offsets inside the card: title at y = InspectorSectionGap, the
        // two buttons side by side at y = 42 (x = gap and 126), opacity slider at 84, speed slider
        // at 150, close button at 218.
        ambientCardRoot = CreatePanelRect(ambientRoot, "AmbientCardFrame", ambientCardPixelSize, Vector2.zero, UiPanelRaised);
        ambientCardTitleText = CreateTopLeftLabel(
            ambientCardRoot,
            "AmbientCardTitle",
            "Ambient Object",
            new Vector2(InspectorSectionGap, InspectorSectionGap),
            new Vector2(220f, 22f),
            TextAlignmentOptions.MidlineLeft,
            15f,
            UiTextPrimary);

        ambientCardPinButton = CreateTopLeftTextButton(
            ambientCardRoot,
            "AmbientCardPinButton",
            "Unpin",
            new Vector2(InspectorSectionGap, 42f),
            new Vector2(108f, 30f),
            13.5f);
        ambientCardAutoRotateButton = CreateTopLeftTextButton(
            ambientCardRoot,
            "AmbientCardAutoRotateButton",
            "Auto",
            new Vector2(126f, 42f),
            new Vector2(108f, 30f),
            13.5f);
        // Labels are looked up with includeInactive set to true, so they are found even if the
        // button's children are inactive, and their text can be changed later.
        ambientCardPinLabel = ambientCardPinButton.GetComponentInChildren<TextMeshProUGUI>(true);
        ambientCardAutoRotateLabel = ambientCardAutoRotateButton.GetComponentInChildren<TextMeshProUGUI>(true);

        ambientOpacitySlider = CreateTopLeftSliderCard(
            ambientCardRoot,
            "AmbientOpacitySlider",
            "Opacity",
            new Vector2(InspectorSectionGap, 84f),
            ambientCardMinOpacity,
            ambientCardMaxOpacity,
            1f,
            166f);

        // The speed slider's range starts at zero, so auto-rotate can be slowed to a stop.
        ambientAutoRotateSpeedSlider = CreateTopLeftSliderCard(
            ambientCardRoot,
            "AmbientAutoRotateSpeedSlider",
            "Auto-Rotate Speed",
            new Vector2(InspectorSectionGap, 150f),
            0f,
            ambientCardMaxAutoRotateSpeed,
            1f,
            166f);

        ambientCardCloseButton = CreateTopLeftTextButton(
            ambientCardRoot,
            "AmbientCardCloseButton",
            "Close Object",
            new Vector2(InspectorSectionGap, 218f),
            new Vector2(224f, 32f),
            13.5f);
        ambientCardCloseLabel = ambientCardCloseButton.GetComponentInChildren<TextMeshProUGUI>(true);

        // Listeners are wired only after every control exists, so no handler can fire against a
        // half-built card.
        ambientCardPinButton.onClick.AddListener(HandleAmbientCardPinPressed);
        ambientCardAutoRotateButton.onClick.AddListener(HandleAmbientCardAutoRotatePressed);
        ambientCardCloseButton.onClick.AddListener(HandleAmbientCardClosePressed);
        ambientOpacitySlider.onValueChanged.AddListener(OnAmbientOpacitySliderChanged);
        ambientAutoRotateSpeedSlider.onValueChanged.AddListener(OnAmbientAutoRotateSpeedSliderChanged);
    }

    /// <summary>
    /// The Math Lab canvas is built only when exposeMathLabPanel is set; when it is not, the
    /// references are cleared, but no objects are destroyed here. The System canvas is built
    /// whenever it is missing.
    /// </summary>
    private void EnsureDetachedPanelCanvases()
    {
        if (exposeMathLabPanel && mathLabCanvas == null)
        {
            CreateDetachedPanelCanvas(
                "VrMathLabCanvas",
                "Math Lab",
                UiPanelShell,
                out mathLabCanvas,
                out mathLabCanvasGroup,
                out mathLabRoot,
                out mathLabViewport,
                out mathLabContentRoot);
        }
        else if (!exposeMathLabPanel)
        {
            mathLabCanvas = null;
            mathLabCanvasGroup = null;
            mathLabRoot = null;
            mathLabViewport = null;
            mathLabContentRoot = null;
            detachedMathLabBodyRoot = null;
        }

        if (systemCanvas == null)
        {
            CreateDetachedPanelCanvas(
                "VrSystemCanvas",
                "System",
                UiPanelShell,
                out systemCanvas,
                out systemCanvasGroup,
                out systemRoot,
                out systemViewport,
                out systemContentRoot);
        }
    }

    /// <summary>
    /// Builds the hierarchy canvas, frame, title, masked viewport, content, and a scrollbar on the
    /// frame, then adds a ScrollRect to the frame. For a 600 by 800 panel size, the viewport is 544
    /// by 688, the content starts 526 by 848, and the title is centered 364 above the frame's
    /// middle.
    /// </summary>
    private void CreateDetachedPanelCanvas(
        string objectName,
        string title,
        Color panelColor,
        out Canvas canvas,
        out CanvasGroup canvasGroup,
        out RectTransform root,
        out RectTransform viewport,
        out RectTransform contentRoot)
    {
        GameObject canvasObject = new GameObject(
            objectName,
            typeof(RectTransform),
            typeof(Canvas),
            typeof(CanvasScaler),
            typeof(GraphicRaycaster),
            typeof(CanvasGroup)
        );
        canvasObject.transform.SetParent(panelRoot, false);
        canvas = canvasObject.GetComponent<Canvas>();
        canvasGroup = canvasObject.GetComponent<CanvasGroup>();
        root = canvasObject.GetComponent<RectTransform>();
        // The panel is hidden and non-interactive until other code shows it.
        canvasGroup.alpha = 0f;
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;

        RectTransform frame = CreatePanelRect(root, "DetachedFrame", detachedPanelPixelSize, Vector2.zero, panelColor);
        CreateLabel(
            frame,
            "DetachedTitle",
            title,
            new Vector2(0f, detachedPanelPixelSize.y * 0.5f - 36f),
            new Vector2(detachedPanelPixelSize.x - 48f, 34f),
            TextAlignmentOptions.Midline,
            28f,
            UiTextPrimary);

        GameObject viewportObject = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
        viewportObject.transform.SetParent(frame, false);
        viewport = viewportObject.GetComponent<RectTransform>();
        viewport.anchorMin = new Vector2(0.5f, 0.5f);
        viewport.anchorMax = new Vector2(0.5f, 0.5f);
        viewport.pivot = new Vector2(0.5f, 0.5f);
        viewport.sizeDelta = new Vector2(detachedPanelPixelSize.x - 56f, detachedPanelPixelSize.y - 112f);
        // The viewport is shifted left and down to leave room for the title above and the
        // scrollbar on the right.
        viewport.anchoredPosition = new Vector2(-10f, -24f);
        Image viewportImage = viewportObject.GetComponent<Image>();
        viewportImage.color = UIManager.WithAlpha(UiCardSoft, 0.18f);
        // The tinted viewport image is a raycast target, so drags inside the panel reach the
        // ScrollRect even over empty space.
        viewportImage.raycastTarget = true;

        GameObject contentObject = new GameObject("Content", typeof(RectTransform));
        contentObject.transform.SetParent(viewport, false);
        contentRoot = contentObject.GetComponent<RectTransform>();
        // Content is anchored and pivoted at top center, so a larger height grows downward.
        // LayoutDetachedPanels later overwrites the height.
        contentRoot.anchorMin = new Vector2(0.5f, 1f);
        contentRoot.anchorMax = new Vector2(0.5f, 1f);
        contentRoot.pivot = new Vector2(0.5f, 1f);
        contentRoot.anchoredPosition = new Vector2(0f, -8f);
        // The starting height is 160 more than the viewport, so the panel can scroll before any
        // layout pass.
        contentRoot.sizeDelta = new Vector2(viewport.sizeDelta.x - 18f, viewport.sizeDelta.y + 160f);

        GameObject scrollbarObject = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        scrollbarObject.transform.SetParent(frame, false);
        RectTransform scrollbarRect = scrollbarObject.GetComponent<RectTransform>();
        scrollbarRect.anchorMin = new Vector2(1f, 0.5f);
        scrollbarRect.anchorMax = new Vector2(1f, 0.5f);
        scrollbarRect.pivot = new Vector2(1f, 0.5f);
        // The scrollbar matches the viewport's height and vertical offset of -24, so the two line
        // up.
        scrollbarRect.sizeDelta = new Vector2(FeatureMenuHeaderScrollClearance, viewport.sizeDelta.y);
        scrollbarRect.anchoredPosition = new Vector2(-10f, -24f);
        scrollbarObject.GetComponent<Image>().color = new Color(0.13f, 0.18f, 0.3f, 0.96f);
        Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
        scrollbar.direction = Scrollbar.Direction.BottomToTop;

        GameObject slidingAreaObject = new GameObject("Sliding Area", typeof(RectTransform));
        slidingAreaObject.transform.SetParent(scrollbarRect, false);
        RectTransform slidingAreaRect = slidingAreaObject.GetComponent<RectTransform>();
        slidingAreaRect.anchorMin = Vector2.zero;
        slidingAreaRect.anchorMax = Vector2.one;
        // The sliding area is inset by 2 pixels on each side inside the scrollbar.
        slidingAreaRect.offsetMin = new Vector2(2f, 2f);
        slidingAreaRect.offsetMax = new Vector2(-2f, -2f);

        GameObject handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
        handle.transform.SetParent(slidingAreaRect, false);
        RectTransform handleRect = handle.GetComponent<RectTransform>();
        handleRect.sizeDelta = new Vector2(12f, 82f);
        Image handleImage = handle.GetComponent<Image>();
        handleImage.color = new Color(0.72f, 0.9f, 1f, 1f);
        scrollbar.targetGraphic = handleImage;
        scrollbar.handleRect = handleRect;

        // The ScrollRect goes on the frame only after its viewport, content and scrollbar exist.
        // Scrolling is vertical and clamped, and the scrollbar hides when the content fits.
        ScrollRect scrollRect = frame.gameObject.AddComponent<ScrollRect>();
        scrollRect.viewport = viewport;
        scrollRect.content = contentRoot;
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        scrollRect.verticalScrollbar = scrollbar;
        scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
        scrollRect.verticalScrollbarSpacing = 8f;
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.scrollSensitivity = 28f;
    }

    /// <summary>
    /// Runs once, guarded by detachedPanelsConfigured. If the accordion or its list is missing it
    /// returns without setting the flag, so a later call can retry.
    /// </summary>
    private void DetachFeatureCategoryPanels()
    {
        if (detachedPanelsConfigured || featureMenuAccordion == null || featureMenuAccordion.sections == null)
        {
            return;
        }

        // When Math Lab is exposed its body moves to the detached panel; otherwise its sections
        // are hidden and dropped from the accordion.
        if (exposeMathLabPanel)
        {
            detachedMathLabBodyRoot = DetachSectionBody(FeaturePanelCategory.MathLab, mathLabContentRoot);
        }
        else
        {
            RemoveFeatureCategorySections(FeaturePanelCategory.MathLab);
        }
        detachedSystemResetBodyRoot = DetachSectionBody(FeaturePanelCategory.System, systemContentRoot);
        // The inspector's System section also moves into the System panel, where
        // LayoutDetachedPanels stacks it above the moved reset body.
        if (inspectorSystemSectionRoot != null && systemContentRoot != null)
        {
            inspectorSystemSectionRoot.SetParent(systemContentRoot, false);
        }
        LayoutDetachedPanels();
        // The flag is set even if no matching section was found, so a later call will not try
        // again.
        detachedPanelsConfigured = true;
    }

    /// <summary>
    /// Scans from the end so RemoveAt never shifts an index not yet visited. Only the last matching
    /// section is moved and removed; earlier matches stay. The header row is taken as the header
    /// button's parent and hidden. Returns the moved body, or null when nothing matches or the
    /// section has no body.
    /// </summary>
    private RectTransform DetachSectionBody(FeaturePanelCategory category, RectTransform destinationRoot)
    {
        if (featureMenuAccordion == null || featureMenuAccordion.sections == null || destinationRoot == null)
        {
            return null;
        }

        for (int i = featureMenuAccordion.sections.Count - 1; i >= 0; i--)
        {
            SidebarAccordionController.Section section = featureMenuAccordion.sections[i];
            if (section == null || ResolveFeaturePanelCategory(section.title) != category)
            {
                continue;
            }

            RectTransform headerRow = section.headerButton != null
                ? section.headerButton.transform.parent as RectTransform
                : null;
            RectTransform bodyRoot = section.bodyRoot;
            if (bodyRoot != null)
            {
                // Passing false keeps the body's local values; PositionDetachedBody resets
                // anchors, scale and rotation afterwards.
                bodyRoot.SetParent(destinationRoot, false);
                // The body is forced active even if the accordion had it collapsed.
                bodyRoot.gameObject.SetActive(true);
            }
            if (headerRow != null)
            {
                headerRow.gameObject.SetActive(false);
            }
            featureMenuAccordion.sections.RemoveAt(i);
            return bodyRoot;
        }

        return null;
    }

    /// <summary>
    /// Unlike DetachSectionBody, this removes every matching section, and it hides both header and
    /// body instead of moving the body.
    /// </summary>
    private void RemoveFeatureCategorySections(FeaturePanelCategory category)
    {
        if (featureMenuAccordion == null || featureMenuAccordion.sections == null)
        {
            return;
        }

        for (int i = featureMenuAccordion.sections.Count - 1; i >= 0; i--)
        {
            SidebarAccordionController.Section section = featureMenuAccordion.sections[i];
            if (section == null || ResolveFeaturePanelCategory(section.title) != category)
            {
                continue;
            }

            RectTransform headerRow = section.headerButton != null
                ? section.headerButton.transform.parent as RectTransform
                : null;
            if (headerRow != null)
            {
                headerRow.gameObject.SetActive(false);
            }
            if (section.bodyRoot != null)
            {
                section.bodyRoot.gameObject.SetActive(false);
            }
            featureMenuAccordion.sections.RemoveAt(i);
        }
    }

    /// <summary>
    /// Stacks moved bodies top-down and sets each content height from the running offset.
    /// </summary>
    private void LayoutDetachedPanels()
    {
        if (mathLabContentRoot != null)
        {
            // For Math Lab, a body 400 tall gives a content height of 80 + 400 + 28 = 508. The
            // body itself is placed at InspectorChannelGroupGap.
            float y = 80f;
            if (detachedMathLabBodyRoot != null)
            {
                PositionDetachedBody(detachedMathLabBodyRoot, InspectorChannelGroupGap);
                y += detachedMathLabBodyRoot.sizeDelta.y + 28f;
            }
            mathLabContentRoot.sizeDelta = new Vector2(mathLabContentRoot.sizeDelta.x, y);
        }

        if (systemContentRoot != null)
        {
            // For System, with a gap of 12 and an inspector section 300 tall, the reset body goes
            // at 12 + 300 + 18 = 330; a reset body 200 tall brings y to 554.
            float y = InspectorChannelGroupGap;
            if (inspectorSystemSectionRoot != null)
            {
                PositionDetachedBody(inspectorSystemSectionRoot, y);
                y += inspectorSystemSectionRoot.sizeDelta.y + 18f;
            }
            if (detachedSystemResetBodyRoot != null)
            {
                PositionDetachedBody(detachedSystemResetBodyRoot, y);
                y += detachedSystemResetBodyRoot.sizeDelta.y + 24f;
            }
            // The height is never less than the viewport's, so short content still fills the view
            // under clamped scrolling. Without a viewport, y alone is used.
            systemContentRoot.sizeDelta = new Vector2(
                systemContentRoot.sizeDelta.x,
                Mathf.Max(systemViewport != null ? systemViewport.sizeDelta.y : y, y));
        }

        // The inspector stack is reflowed only when its System section now lives in the System
        // panel.
        if (inspectorObjectControlsContent != null
            && inspectorSystemSectionRoot != null
            && inspectorSystemSectionRoot.parent == systemContentRoot)
        {
            ReflowInspectorSectionStack();
        }

        if (featureMenuAccordion != null && featureMenuAccordion.contentRoot != null)
        {
            // Canvases are updated first so the accordion rebuild sees the removed sections and
            // closes the gap they left.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(featureMenuAccordion.contentRoot);
        }
    }

    /// <summary>
    /// Pins a body to its parent's top center, y pixels down. Scale and rotation are reset so
    /// nothing carried over from the accordion skews it.
    /// </summary>
    private static void PositionDetachedBody(RectTransform body, float y)
    {
        if (body == null)
        {
            return;
        }

        body.anchorMin = new Vector2(0.5f, 1f);
        body.anchorMax = new Vector2(0.5f, 1f);
        body.pivot = new Vector2(0.5f, 1f);
        body.anchoredPosition = new Vector2(0f, -y);
        body.localScale = Vector3.one;
        body.localRotation = Quaternion.identity;
    }
}
