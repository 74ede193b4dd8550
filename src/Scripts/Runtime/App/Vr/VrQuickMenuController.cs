/*
 * Lays out and styles the menu panels for VR: the feature menu frame and its header, the grab
 * bridge between the feature menu and the inspector, and a single outline drawn around them all.
 * Panel rectangles are measured by converting their world corners into panelRoot's local space,
 * merged into one box, and turned back into pixel sizes by dividing by panelWorldScale. The grab
 * bridge is placed in the measured gap between the feature menu and the inspector, and on canvas
 * offsets and pixel sizes when the measurement fails. EnsureMenuPanelBorders removes the per-panel
 * outlines and draws the unified one, so any layout step that moves the panels should run before
 * it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit.UI;

public partial class VrQuickMenuController : MonoBehaviour
{
    /// <summary>
    /// Styles a button's label as a single bold line that shrinks between 16 and 18 points and
    /// truncates instead of wrapping. The label is searched including inactive children, so a
    /// hidden label is still styled; with no button or no label the method does nothing. Turning
    /// off raycastTarget lets clicks reach the button and not stop at the text.
    /// </summary>
    private static void ApplyBridgeButtonTextStyle(Button button)
    {
        if (button == null)
        {
            return;
        }

        TextMeshProUGUI text = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text == null)
        {
            return;
        }

        text.color = UiTextPrimary;
        text.faceColor = (Color32)Color.white;
        text.alpha = 1f;
        text.fontSize = 18f;
        text.fontSizeMin = 16f;
        text.fontSizeMax = 18f;
        text.enableAutoSizing = true;
        text.fontStyle = FontStyles.Bold;
        text.outlineColor = (Color32)UiTitleOutline;
        text.outlineWidth = 0.075f;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Truncate;
        text.raycastTarget = false;
    }

    /// <summary>
    /// On a canvas that is not world space and has a DesktopStackedMenuLayoutController, layout is
    /// handed to that controller with no left margin, and nothing else is done. In every other case
    /// the frame is pinned by its top-left corner and centred across the canvas: a 1200-pixel
    /// canvas and a 900-pixel frame give left = (1200 - 900) / 2 = 150, and a frame wider than the
    /// canvas is pinned at 0.
    /// </summary>
    private void AlignFeatureMenuFrameToCanvas()
    {
        RectTransform frame = ResolveFeatureMenuFrameRect();
        if (frame == null)
        {
            return;
        }

        if (featureMenuCanvas != null && featureMenuCanvas.renderMode != RenderMode.WorldSpace)
        {
            DesktopStackedMenuLayoutController stackedLayout = featureMenuCanvas.GetComponent<DesktopStackedMenuLayoutController>();
            if (stackedLayout != null)
            {
                stackedLayout.leftMargin = 0f;
                stackedLayout.ApplyLayout();
                return;
            }
        }
        float headerHeight = ResolveFeatureModeHeaderHeightPixels();
        float left = Mathf.Max(0f, (featureCanvasPixelSize.x - frame.sizeDelta.x) * 0.5f);
        frame.anchorMin = new Vector2(0f, 1f);
        frame.anchorMax = new Vector2(0f, 1f);
        frame.pivot = new Vector2(0f, 1f);
        // The runtime height is at least 720 pixels and at most the canvas height. The scroll area
        // is then pushed down by the header height so the header does not cover the content.
        float runtimeHeight = Mathf.Clamp(featureMenuRuntimePanelHeight, 720f, featureCanvasPixelSize.y);
        frame.sizeDelta = new Vector2(frame.sizeDelta.x, runtimeHeight);
        frame.anchoredPosition = new Vector2(left, 0f);
        AlignFeatureMenuScrollAreaBelowHeader(frame, headerHeight);
    }

    /// <summary>
    /// Runs only for a world-space canvas. It switches off the desktop layout and scaler components
    /// so they cannot move or resize the menu again, and hides desktop-only children such as the
    /// edit-objects frame and the resize handles.
    /// </summary>
    private void PrepareFeatureMenuForVrRuntime()
    {
        if (featureMenuCanvas == null || featureMenuCanvas.renderMode != RenderMode.WorldSpace)
        {
            return;
        }

        DesktopStackedMenuLayoutController stackedLayout = featureMenuCanvas.GetComponent<DesktopStackedMenuLayoutController>();
        if (stackedLayout != null)
        {
            stackedLayout.enabled = false;
        }

        DesktopFeatureMenuScaler featureScaler = featureMenuCanvas.GetComponent<DesktopFeatureMenuScaler>();
        if (featureScaler != null)
        {
            featureScaler.enabled = false;
        }

        DisableFeatureMenuChild("DesktopEditObjectsPanelFrame");
        DisableFeatureMenuChild("DesktopMenuSplitResizeHandle");
        DisableFeatureMenuChild("DesktopEditObjectsRightResizeHandle");
        DisableFeatureMenuChild("DesktopMenuRightResizeHandle");
    }

    /// <summary>
    /// Transform.Find with a plain name searches only direct children of the canvas, so deeper
    /// objects with this name are not hidden. An empty name or a missing child is ignored.
    /// </summary>
    private void DisableFeatureMenuChild(string childName)
    {
        if (featureMenuCanvas == null || string.IsNullOrEmpty(childName))
        {
            return;
        }

        Transform child = featureMenuCanvas.transform.Find(childName);
        if (child == null)
        {
            return;
        }

        child.gameObject.SetActive(false);
    }

    /// <summary>
    /// Moves the header to the last sibling so it draws above the frame. Its width and x position
    /// are matched to the frame, and its y is pinned to 0.
    /// </summary>
    private void NormalizeFeatureMenuHeaderPresentation()
    {
        if (featureModeHeaderRoot == null)
        {
            return;
        }

        featureModeHeaderRoot.SetAsLastSibling();
        RectTransform frame = ResolveFeatureMenuFrameRect();
        if (frame != null)
        {
            featureModeHeaderRoot.sizeDelta = new Vector2(frame.sizeDelta.x, featureModeHeaderRoot.sizeDelta.y);
            featureModeHeaderRoot.anchoredPosition = new Vector2(frame.anchoredPosition.x, 0f);
        }

        // The title may carry a legacy Text or a TextMeshProUGUI, and each one present is styled.
        // The legacy text may shrink to 82% of the header size, e.g. a 24-point header gives a
        // range of 20 to 24.
        Transform titleTransform = featureModeHeaderRoot.Find("FeatureMenuProductTitle");
        Text titleText = titleTransform != null ? titleTransform.GetComponent<Text>() : null;
        if (titleText != null)
        {
            titleText.color = UiTextPrimary;
            titleText.fontSize = Mathf.RoundToInt(PanelHeaderFontSize);
            titleText.resizeTextForBestFit = true;
            titleText.resizeTextMinSize = Mathf.RoundToInt(PanelHeaderFontSize * 0.82f);
            titleText.resizeTextMaxSize = Mathf.RoundToInt(PanelHeaderFontSize);
            titleText.alignment = TextAnchor.MiddleCenter;
        }

        TextMeshProUGUI titleLabel = titleTransform != null ? titleTransform.GetComponent<TextMeshProUGUI>() : null;
        if (titleLabel != null)
        {
            titleLabel.color = UiTitleText;
            titleLabel.fontSize = PanelHeaderFontSize;
            titleLabel.alignment = TextAlignmentOptions.Midline;
            titleLabel.textWrappingMode = TextWrappingModes.NoWrap;
            ApplyPanelHeaderTitleStyle(titleLabel);
            // Made the last sibling under its parent so the title draws above any other children
            // of the header.
            titleLabel.transform.SetAsLastSibling();
        }

        Transform subtitleTransform = featureModeHeaderRoot.Find("FeatureMenuPanelTitle");
        TextMeshProUGUI subtitleLabel = subtitleTransform != null ? subtitleTransform.GetComponent<TextMeshProUGUI>() : null;
        if (subtitleLabel != null)
        {
            ApplyPanelSubheaderTitleStyle(subtitleLabel, TextAlignmentOptions.MidlineLeft);
            subtitleLabel.textWrappingMode = TextWrappingModes.NoWrap;
            subtitleLabel.overflowMode = TextOverflowModes.Truncate;
            subtitleLabel.raycastTarget = false;
        }

        // The first four mode buttons get a minimum of 19 points and the last three get 20. These
        // are lower limits, so larger labels keep their size.
        NormalizeFeatureModeButtonPresentation(buildModeButton, 19f);
        NormalizeFeatureModeButtonPresentation(editObjectsModeButton, 19f);
        NormalizeFeatureModeButtonPresentation(transformModeButton, 19f);
        NormalizeFeatureModeButtonPresentation(motionModeButton, 19f);
        NormalizeFeatureModeButtonPresentation(analyzeModeButton, 20f);
        NormalizeFeatureModeButtonPresentation(exportModeButton, 20f);
        NormalizeFeatureModeButtonPresentation(settingsModeButton, 20f);

        // Re-raised last so the action dock stays on top of utilityRoot, and only when utilityRoot
        // is its direct parent.
        if (menuActionDockRoot != null && menuActionDockRoot.transform.parent == utilityRoot)
        {
            menuActionDockRoot.transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Every size is passed through Max, so a label can only grow, never shrink. For minimum 19 and
    /// a 16-point label: fontSize becomes 19, fontSizeMin becomes at least 15.58, and fontSizeMax
    /// is set after fontSize so it is never below the new size. Both label kinds are handled when
    /// present, and with no button the method does nothing.
    /// </summary>
    private static void NormalizeFeatureModeButtonPresentation(Button button, float minimumFontSize)
    {
        if (button == null)
        {
            return;
        }

        TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null)
        {
            label.color = UiTitleText;
            label.fontSize = Mathf.Max(label.fontSize, minimumFontSize);
            label.fontSizeMin = Mathf.Max(label.fontSizeMin, minimumFontSize * 0.82f);
            label.fontSizeMax = Mathf.Max(label.fontSizeMax, label.fontSize);
            label.enableAutoSizing = true;
            label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.Center;
            label.margin = new Vector4(4f, 2f, 4f, 4f);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Truncate;
            label.outlineColor = (Color32)UiTitleOutline;
            label.outlineWidth = Mathf.Max(label.outlineWidth, 0.055f);
            label.raycastTarget = false;
        }

        Text legacyLabel = button.GetComponentInChildren<Text>(true);
        if (legacyLabel != null)
        {
            legacyLabel.color = UiTitleText;
            legacyLabel.fontSize = Mathf.Max(legacyLabel.fontSize, Mathf.RoundToInt(minimumFontSize));
            legacyLabel.resizeTextForBestFit = true;
            // The legacy best-fit lower limit never goes below 10, even for small minimums.
            legacyLabel.resizeTextMinSize = Mathf.Max(10, Mathf.RoundToInt(minimumFontSize * 0.82f));
            legacyLabel.resizeTextMaxSize = Mathf.Max(legacyLabel.fontSize, Mathf.RoundToInt(minimumFontSize));
            legacyLabel.fontStyle = FontStyle.Bold;
            legacyLabel.alignment = TextAnchor.MiddleCenter;
            legacyLabel.raycastTarget = false;
        }
    }

    /// <summary>
    /// The top offset is capped so that 240 pixels of frame height are kept for the scroll area.
    /// The viewport fills the frame except for a 30-pixel strip on the right, where the scrollbar
    /// sits, and topOffset pixels at the top.
    /// </summary>
    private void AlignFeatureMenuScrollAreaBelowHeader(RectTransform frame, float topOffset)
    {
        if (frame == null)
        {
            return;
        }

        topOffset = Mathf.Clamp(topOffset, 0f, frame.sizeDelta.y - 240f);
        RectTransform viewport = frame.Find("MenuViewport") as RectTransform;
        if (viewport != null)
        {
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(0f, 0f);
            viewport.offsetMax = new Vector2(-30f, -topOffset);
        }

        RectTransform scrollbar = frame.Find("MenuScrollbar") as RectTransform;
        if (scrollbar != null)
        {
            // The scrollbar is a 20-pixel strip on the frame's right edge, 4 pixels in, whose
            // height is topOffset pixels shorter than the frame.
            scrollbar.anchorMin = new Vector2(1f, 0f);
            scrollbar.anchorMax = new Vector2(1f, 1f);
            scrollbar.pivot = new Vector2(1f, 1f);
            scrollbar.anchoredPosition = new Vector2(-4f, -topOffset * 0.5f);
            scrollbar.sizeDelta = new Vector2(20f, -topOffset);
        }
    }

    /// <summary>
    /// Returns 0 when the mode buttons are hidden or there is no header, so the scroll area then
    /// starts at the top. Otherwise it adds 8 pixels and the scroll clearance to the header height,
    /// with 220 as the upper limit. For example, a 60-pixel header gives 68 plus the clearance.
    /// </summary>
    private float ResolveFeatureModeHeaderHeightPixels()
    {
        if (featureModeHeaderRoot == null || !showModeSegmentButtons)
        {
            return 0f;
        }

        return Mathf.Clamp(featureModeHeaderRoot.sizeDelta.y + 8f + FeatureMenuHeaderScrollClearance, 0f, 220f);
    }

    /// <summary>
    /// Three cases, and each ends by refreshing the bridge look and the title bar. With the
    /// inspector drawer collapsed, the bridge is hidden. With no active inspector, the bridge goes
    /// back to its default size and position. Otherwise it is fitted into the measured gap, and if
    /// that measurement fails it is fitted from the canvas offsets.
    /// </summary>
    private void AlignPanelGrabBridgeBetweenMenus()
    {
        if (panelGrabBridgeRoot == null)
        {
            return;
        }

        if (inspectorDrawerCollapsed)
        {
            panelGrabBridgeRoot.gameObject.SetActive(false);
            ApplyPanelGrabBridgePresentation();
            UpdateUnifiedMenuTitleBar();
            return;
        }

        RectTransform activeInspectorRoot = inspectorRoot;
        if (activeInspectorRoot == null || !activeInspectorRoot.gameObject.activeInHierarchy)
        {
            panelGrabBridgeRoot.sizeDelta = panelGrabBridgePixelSize;
            panelGrabBridgeRoot.anchoredPosition = panelGrabBridgeAnchoredPosition;
            ApplyPanelGrabBridgePresentation();
            UpdateUnifiedMenuTitleBar();
            return;
        }

        RectTransform runtimeInspectorRoot = activeInspectorRoot != null
            ? activeInspectorRoot
            : (utilityCanvas != null ? utilityCanvas.GetComponent<RectTransform>() : null);
        // Both boxes are in panelRoot-local units, so the gap is divided by the scale to get
        // pixels. The 0.0006 floor keeps that division away from zero. Example: featureRight 0.30,
        // utilityLeft 0.34 and scale 0.001 give availableGap 40 pixels and a width of 44 before
        // clamping.
        if (TryGetPanelLocalBounds(ResolveFeatureMenuFrameRect(), out float featureLeft, out float featureRight, out float featureTop, out float featureBottom)
            && TryGetPanelLocalBounds(
                runtimeInspectorRoot,
                out float utilityLeft,
                out float utilityRight,
                out float utilityTop,
                out float utilityBottom))
        {
            float scale = Mathf.Max(0.0006f, panelWorldScale);
            float gapInsetPixels = 4f;
            float gapLeft = featureRight + gapInsetPixels;
            float gapRight = utilityLeft - gapInsetPixels;
            float gapCenterParent = (gapLeft + gapRight) * 0.5f;
            // The top is the lower of the two tops and the bottom is the higher of the two
            // bottoms, so the bridge spans only the height both panels share. It is never less
            // than 128 pixels tall.
            float clearTop = Mathf.Min(featureTop, utilityTop);
            float clearBottom = Mathf.Max(featureBottom, utilityBottom);
            float gapCenterY = (clearTop + clearBottom) * 0.5f;
            float availableGap = Mathf.Abs(utilityLeft - featureRight) / scale;
            float bridgeHeight = Mathf.Max(128f, Mathf.Abs(clearTop - clearBottom) / scale);
            // The centre is taken from panelRoot-local space into world space and then into the
            // bridge's own parent. This places it correctly even when the bridge does not have
            // panelRoot as its parent.
            Vector3 gapCenterWorld = panelRoot != null
                ? panelRoot.TransformPoint(new Vector3(gapCenterParent, gapCenterY, 0f))
                : panelGrabBridgeRoot.position;
            Vector3 bridgeLocalInSameParent = panelGrabBridgeRoot.parent != null
                ? panelGrabBridgeRoot.parent.InverseTransformPoint(gapCenterWorld)
                : panelGrabBridgeRoot.localPosition;
            panelGrabBridgeRoot.sizeDelta = new Vector2(
                Mathf.Clamp(availableGap + gapInsetPixels, PanelSubheaderFontSize, PanelHeaderHeight),
                bridgeHeight);
            panelGrabBridgeRoot.anchoredPosition = new Vector2(bridgeLocalInSameParent.x, bridgeLocalInSameParent.y);
            ApplyPanelGrabBridgePresentation();
            UpdateUnifiedMenuTitleBar();
            return;
        }

        // The fallback treats each canvas as centred on its local offset. Example: feature offset
        // -0.5, utility offset 0.5, both 800 pixels wide, scale 0.001. The edges are then -0.1 and
        // 0.1, the centre is 0, and the width is 0.2 / 0.001 + 8 = 208 before clamping.
        float fallbackScale = Mathf.Max(0.0006f, panelWorldScale);
        float fallbackLeft = featureCanvasLocalOffset.x + featureCanvasPixelSize.x * fallbackScale * 0.5f;
        float fallbackRight = utilityCanvasLocalOffset.x - utilityCanvasPixelSize.x * fallbackScale * 0.5f;
        float fallbackCenter = (fallbackLeft + fallbackRight) * 0.5f;
        float fallbackWidth = Mathf.Clamp(
            Mathf.Abs(fallbackRight - fallbackLeft) / fallbackScale + 8f,
            PanelSubheaderFontSize,
            PanelHeaderHeight);
        // The height is the shorter of the two canvases. The x position is measured from the
        // utility canvas offset and turned back into pixels: the example gives (0 - 0.5) / 0.001 =
        // -500.
        float fallbackHeight = Mathf.Min(featureCanvasPixelSize.y, utilityCanvasPixelSize.y);
        panelGrabBridgeRoot.sizeDelta = new Vector2(
            fallbackWidth,
            fallbackHeight);
        panelGrabBridgeRoot.anchoredPosition = new Vector2(
            (fallbackCenter - utilityCanvasLocalOffset.x) / fallbackScale,
            0f);
        ApplyPanelGrabBridgePresentation();
        UpdateUnifiedMenuTitleBar();
    }

    /// <summary>
    /// The frame is looked up as a direct child named MenuPanelFrame. The method returns null when
    /// there is no canvas or no such child, and every caller treats null as nothing to lay out or
    /// measure.
    /// </summary>
    private RectTransform ResolveFeatureMenuFrameRect()
    {
        if (featureMenuCanvas == null)
        {
            return null;
        }

        return featureMenuCanvas.transform.Find("MenuPanelFrame") as RectTransform;
    }

    /// <summary>
    /// Joins the frame box and the active header box into one box, and uses the header alone when
    /// the frame cannot be measured. It returns false only when neither can be measured.
    /// </summary>
    private bool TryGetFeatureMenuLocalBounds(out float left, out float right, out float top, out float bottom)
    {
        bool hasBounds = TryGetPanelLocalBounds(ResolveFeatureMenuFrameRect(), out left, out right, out top, out bottom);
        if (featureModeHeaderRoot != null
            && featureModeHeaderRoot.gameObject.activeInHierarchy
            && TryGetPanelLocalBounds(featureModeHeaderRoot, out float headerLeft, out float headerRight, out float headerTop, out float headerBottom))
        {
            if (!hasBounds)
            {
                left = headerLeft;
                right = headerRight;
                top = headerTop;
                bottom = headerBottom;
                return true;
            }

            left = Mathf.Min(left, headerLeft);
            right = Mathf.Max(right, headerRight);
            top = Mathf.Max(top, headerTop);
            bottom = Mathf.Min(bottom, headerBottom);
            hasBounds = true;
        }

        return hasBounds;
    }

    /// <summary>
    /// Converts all four world corners into panelRoot-local space and keeps the smallest and
    /// largest x and y. With y pointing up, top is the largest y. A rect with zero width or height
    /// returns false, and so does a missing rect or panelRoot, leaving all four outputs at 0.
    /// </summary>
    private bool TryGetPanelLocalBounds(RectTransform rect, out float left, out float right, out float top, out float bottom)
    {
        left = right = top = bottom = 0f;
        if (rect == null || panelRoot == null)
        {
            return false;
        }

        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        Vector3 firstLocal = panelRoot.InverseTransformPoint(corners[0]);
        left = right = firstLocal.x;
        top = bottom = firstLocal.y;
        for (int i = 1; i < corners.Length; i++)
        {
            Vector3 localCorner = panelRoot.InverseTransformPoint(corners[i]);
            left = Mathf.Min(left, localCorner.x);
            right = Mathf.Max(right, localCorner.x);
            top = Mathf.Max(top, localCorner.y);
            bottom = Mathf.Min(bottom, localCorner.y);
        }

        return right > left && top > bottom;
    }

    /// <summary>
    /// The separate per-panel outlines are removed before the single outline is built around all of
    /// them. Destroy only takes effect at the end of the frame, so the removed objects still exist
    /// until then.
    /// </summary>
    private void EnsureMenuPanelBorders()
    {
        RemoveFloatingBorder(ResolveFeatureMenuFrameRect(), "FeatureMenuFloatingBorder");
        RemoveFloatingBorder(inspectorRoot, "InspectorFloatingBorder");
        RemoveFloatingBorder(panelGrabBridgeRoot, "PanelGrabBridgeFloatingBorder");
        EnsureUnifiedMenuBorder();
        UpdateUnifiedMenuTitleBar();
    }

    /// <summary>
    /// Always hides the unified title bar if it exists. The bridge layout calls this at the end of
    /// each of its paths.
    /// </summary>
    private void UpdateUnifiedMenuTitleBar()
    {
        if (unifiedMenuTitleRoot != null)
        {
            unifiedMenuTitleRoot.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The bridge is counted only when the inspector is visible, so a bridge alone never widens the
    /// box. The inspector and the bridge are each added only when active.
    /// </summary>
    private bool TryResolveUnifiedMenuBounds(out float left, out float right, out float top, out float bottom)
    {
        bool hasBounds = TryGetFeatureMenuLocalBounds(out left, out right, out top, out bottom);
        RectTransform inspectorForBorder = ResolveInspectorRectForUnifiedBorder();
        hasBounds = IncludeVisiblePanelBounds(inspectorForBorder, ref left, ref right, ref top, ref bottom, hasBounds);
        if (inspectorForBorder != null)
        {
            hasBounds = IncludeVisiblePanelBounds(panelGrabBridgeRoot, ref left, ref right, ref top, ref bottom, hasBounds);
        }

        return hasBounds;
    }

    /// <summary>
    /// Widens the box given by reference to also cover the rect, or takes the rect's box as is when
    /// there is none yet. A hidden or unmeasurable rect leaves the box and the flag unchanged.
    /// </summary>
    private bool IncludeVisiblePanelBounds(RectTransform rect, ref float left, ref float right, ref float top, ref float bottom, bool hasBounds)
    {
        if (!TryGetVisiblePanelLocalBounds(rect, out float boundsLeft, out float boundsRight, out float boundsTop, out float boundsBottom))
        {
            return hasBounds;
        }

        if (!hasBounds)
        {
            left = boundsLeft;
            right = boundsRight;
            top = boundsTop;
            bottom = boundsBottom;
            return true;
        }

        left = Mathf.Min(left, boundsLeft);
        right = Mathf.Max(right, boundsRight);
        top = Mathf.Max(top, boundsTop);
        bottom = Mathf.Min(bottom, boundsBottom);
        return true;
    }

    /// <summary>
    /// Unites the feature menu, the visible inspector and, when both the inspector and the bridge
    /// are active, the bridge. The box's centre goes through world space into utilityRoot's local
    /// space, and its size is divided by the scale into pixels. Example: a box 0.9 by 0.6 at scale
    /// 0.001 gives a 900 by 600 pixel outline before the outset is added. When nothing can be
    /// measured, the existing outline is left unchanged.
    /// </summary>
    private void EnsureUnifiedMenuBorder()
    {
        if (utilityRoot == null || panelRoot == null)
        {
            return;
        }

        RectTransform inspectorForBorder = ResolveInspectorRectForUnifiedBorder();
        bool hasCombinedBounds = TryGetFeatureMenuLocalBounds(out float combinedLeft, out float combinedRight, out float combinedTop, out float combinedBottom);
        if (TryGetVisiblePanelLocalBounds(
            inspectorForBorder,
            out float utilityLeft,
            out float utilityRight,
            out float utilityTop,
            out float utilityBottom))
        {
            if (!hasCombinedBounds)
            {
                combinedLeft = utilityLeft;
                combinedRight = utilityRight;
                combinedTop = utilityTop;
                combinedBottom = utilityBottom;
                hasCombinedBounds = true;
            }
            else
            {
                combinedLeft = Mathf.Min(combinedLeft, utilityLeft);
                combinedRight = Mathf.Max(combinedRight, utilityRight);
                combinedTop = Mathf.Max(combinedTop, utilityTop);
                combinedBottom = Mathf.Min(combinedBottom, utilityBottom);
            }
        }

        if (ShouldIncludePanelGrabBridgeInUnifiedBorder()
            && TryGetPanelLocalBounds(panelGrabBridgeRoot, out float bridgeLeft, out float bridgeRight, out float bridgeTop, out float bridgeBottom))
        {
            if (!hasCombinedBounds)
            {
                combinedLeft = bridgeLeft;
                combinedRight = bridgeRight;
                combinedTop = bridgeTop;
                combinedBottom = bridgeBottom;
                hasCombinedBounds = true;
            }
            else
            {
                combinedLeft = Mathf.Min(combinedLeft, bridgeLeft);
                combinedRight = Mathf.Max(combinedRight, bridgeRight);
                combinedTop = Mathf.Max(combinedTop, bridgeTop);
                combinedBottom = Mathf.Min(combinedBottom, bridgeBottom);
            }
        }

        if (!hasCombinedBounds)
        {
            return;
        }

        float scale = Mathf.Max(0.0006f, panelWorldScale);
        Vector3 combinedCenterParent = new Vector3(
            (combinedLeft + combinedRight) * 0.5f,
            (combinedBottom + combinedTop) * 0.5f,
            0f);
        Vector3 combinedCenterWorld = panelRoot.TransformPoint(combinedCenterParent);
        Vector3 combinedCenterUtility = utilityRoot.InverseTransformPoint(combinedCenterWorld);
        Vector2 combinedSize = new Vector2(
            Mathf.Abs(combinedRight - combinedLeft) / scale,
            Mathf.Abs(combinedTop - combinedBottom) / scale);
        unifiedMenuBorderRoot = EnsureFloatingBorderRect(
            utilityRoot,
            "UnifiedMenuFloatingBorder",
            new Vector2(combinedCenterUtility.x, combinedCenterUtility.y),
            combinedSize);
    }

    /// <summary>
    /// True only when both the inspector and the bridge are active in the hierarchy.
    /// </summary>
    private bool ShouldIncludePanelGrabBridgeInUnifiedBorder()
    {
        return inspectorRoot != null && inspectorRoot.gameObject.activeInHierarchy
               && panelGrabBridgeRoot != null && panelGrabBridgeRoot.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Returns null when the inspector is inactive, so that callers leave it, and the bridge that
    /// depends on it, out of the unified box.
    /// </summary>
    private RectTransform ResolveInspectorRectForUnifiedBorder()
    {
        if (inspectorRoot != null && inspectorRoot.gameObject.activeInHierarchy)
        {
            return inspectorRoot;
        }

        return null;
    }

    /// <summary>
    /// Same as TryGetPanelLocalBounds, but first returns false for an inactive rect, so hidden
    /// panels never widen a box.
    /// </summary>
    private bool TryGetVisiblePanelLocalBounds(RectTransform rect, out float left, out float right, out float top, out float bottom)
    {
        left = right = top = bottom = 0f;
        if (rect == null || !rect.gameObject.activeInHierarchy)
        {
            return false;
        }

        return TryGetPanelLocalBounds(rect, out left, out right, out top, out bottom);
    }

    /// <summary>
    /// Finds the outline child by name or creates it with four edge segments, so calling this again
    /// reuses the same objects. It is sized to the target rect plus the outset on every side,
    /// centred, and made the last sibling so it draws on top. The thickness is at least 1 pixel,
    /// and the alpha multiplier is limited to 0..1.
    /// </summary>
    private void EnsureFloatingBorder(RectTransform target, string borderName, float alphaMultiplier = 1f)
    {
        if (target == null)
        {
            return;
        }

        RectTransform border = target.Find(borderName) as RectTransform;
        if (border == null)
        {
            GameObject borderObject = new GameObject(borderName, typeof(RectTransform));
            borderObject.transform.SetParent(target, false);
            border = borderObject.GetComponent<RectTransform>();
            CreateBorderSegment(border, "Top");
            CreateBorderSegment(border, "Bottom");
            CreateBorderSegment(border, "Left");
            CreateBorderSegment(border, "Right");
        }

        border.anchorMin = new Vector2(0.5f, 0.5f);
        border.anchorMax = new Vector2(0.5f, 0.5f);
        border.pivot = new Vector2(0.5f, 0.5f);
        float outset = Mathf.Max(0f, menuBorderOutsetPixels);
        float thickness = Mathf.Max(1f, menuBorderThicknessPixels);
        Vector2 panelSize = target.rect.size;
        border.sizeDelta = new Vector2(panelSize.x + outset * 2f, panelSize.y + outset * 2f);
        border.anchoredPosition = Vector2.zero;
        border.SetAsLastSibling();

        Color borderColor = menuBorderColor;
        borderColor.a *= Mathf.Clamp01(alphaMultiplier);
        // Each edge is centred on its side of the outline: top and bottom at plus and minus half
        // the height, left and right at plus and minus half the width. Each runs the full length
        // of that side.
        UpdateBorderSegment(border, "Top", new Vector2(0f, border.sizeDelta.y * 0.5f), new Vector2(border.sizeDelta.x, thickness), borderColor);
        UpdateBorderSegment(border, "Bottom", new Vector2(0f, -border.sizeDelta.y * 0.5f), new Vector2(border.sizeDelta.x, thickness), borderColor);
        UpdateBorderSegment(border, "Left", new Vector2(-border.sizeDelta.x * 0.5f, 0f), new Vector2(thickness, border.sizeDelta.y), borderColor);
        UpdateBorderSegment(border, "Right", new Vector2(border.sizeDelta.x * 0.5f, 0f), new Vector2(thickness, border.sizeDelta.y), borderColor);
    }

    /// <summary>
    /// Works like EnsureFloatingBorder, but takes an explicit position and size in the parent's
    /// space and not the target's own rect. Each side is at least 1 pixel before the outset is
    /// added. It returns the outline, or null when there is no parent.
    /// </summary>
    private RectTransform EnsureFloatingBorderRect(Transform parent, string borderName, Vector2 anchoredPosition, Vector2 targetSize, float alphaMultiplier = 1f)
    {
        if (parent == null)
        {
            return null;
        }

        RectTransform border = parent.Find(borderName) as RectTransform;
        if (border == null)
        {
            GameObject borderObject = new GameObject(borderName, typeof(RectTransform));
            borderObject.transform.SetParent(parent, false);
            border = borderObject.GetComponent<RectTransform>();
            CreateBorderSegment(border, "Top");
            CreateBorderSegment(border, "Bottom");
            CreateBorderSegment(border, "Left");
            CreateBorderSegment(border, "Right");
        }

        border.anchorMin = new Vector2(0.5f, 0.5f);
        border.anchorMax = new Vector2(0.5f, 0.5f);
        border.pivot = new Vector2(0.5f, 0.5f);
        float outset = Mathf.Max(0f, menuBorderOutsetPixels);
        float thickness = Mathf.Max(1f, menuBorderThicknessPixels);
        border.sizeDelta = new Vector2(Mathf.Max(1f, targetSize.x) + outset * 2f, Mathf.Max(1f, targetSize.y) + outset * 2f);
        border.anchoredPosition = anchoredPosition;
        border.SetAsLastSibling();

        Color borderColor = menuBorderColor;
        borderColor.a *= Mathf.Clamp01(alphaMultiplier);
        UpdateBorderSegment(border, "Top", new Vector2(0f, border.sizeDelta.y * 0.5f), new Vector2(border.sizeDelta.x, thickness), borderColor);
        UpdateBorderSegment(border, "Bottom", new Vector2(0f, -border.sizeDelta.y * 0.5f), new Vector2(border.sizeDelta.x, thickness), borderColor);
        UpdateBorderSegment(border, "Left", new Vector2(-border.sizeDelta.x * 0.5f, 0f), new Vector2(thickness, border.sizeDelta.y), borderColor);
        UpdateBorderSegment(border, "Right", new Vector2(border.sizeDelta.x * 0.5f, 0f), new Vector2(thickness, border.sizeDelta.y), borderColor);
        return border;
    }

    /// <summary>
    /// Destroys the named direct child of the target if there is one. A missing target, a blank
    /// name or no match does nothing.
    /// </summary>
    private static void RemoveFloatingBorder(RectTransform target, string borderName)
    {
        if (target == null || string.IsNullOrWhiteSpace(borderName))
        {
            return;
        }

        Transform border = target.Find(borderName);
        if (border != null)
        {
            UnityEngine.Object.Destroy(border.gameObject);
        }
    }

    /// <summary>
    /// Creates an edge as an Image with no size; UpdateBorderSegment then places and colours it.
    /// Turning off raycastTarget stops the outline from taking pointer events meant for the panels.
    /// </summary>
    private static void CreateBorderSegment(RectTransform parent, string name)
    {
        GameObject segmentObject = new GameObject(name, typeof(RectTransform), typeof(Image));
        segmentObject.transform.SetParent(parent, false);
        Image image = segmentObject.GetComponent<Image>();
        image.raycastTarget = false;
    }
}
