/*
 * Applies the VR menu's colour theme, background mode and drawer toggles. The first Image colours
 * found under the utility root and each optional canvas are stored in baseMenuGraphicColors.
 * ApplyMenuAppearanceTheme rebuilds every themed colour from those stored values, so applying it
 * again with the same settings gives the same result. ApplyBackgroundMode sends the background
 * settings to the first available of xrBootstrap, questRig or referenceCamera. Each drawer toggle
 * ignores repeats in the same frame or within 0.18 s of unscaled time, flips its state, refreshes
 * visibility and styling, and schedules a deferred geometry refresh. Whether the inspector is
 * collapsed decides where the action dock and its two toggle buttons are parented and placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using Oculus.Interaction.HandGrab;
using Oculus.Interaction.Input;

public partial class VrQuickMenuController : MonoBehaviour
{
    /// <summary>
    /// Uses the same set of roots as ApplyMenuTextBrightness: the utility root plus each canvas
    /// that exists. It can be called again later to pick up newly built images without disturbing
    /// colours already recorded.
    /// </summary>
    private void CollectBaseMenuGraphicColors()
    {
        CaptureBaseMenuGraphicColors(utilityRoot);

        if (featureMenuCanvas != null)
        {
            CaptureBaseMenuGraphicColors(featureMenuCanvas.transform);
        }
        if (shapeSelectorCanvas != null)
        {
            CaptureBaseMenuGraphicColors(shapeSelectorCanvas.transform);
        }
        if (shapeAutomationCanvas != null)
        {
            CaptureBaseMenuGraphicColors(shapeAutomationCanvas.transform);
        }
        if (mathLabCanvas != null)
        {
            CaptureBaseMenuGraphicColors(mathLabCanvas.transform);
        }
        if (systemCanvas != null)
        {
            CaptureBaseMenuGraphicColors(systemCanvas.transform);
        }
        if (coursePresetCanvas != null)
        {
            CaptureBaseMenuGraphicColors(coursePresetCanvas.transform);
        }
    }

    private void CaptureBaseMenuGraphicColors(Transform root)
    {
        if (root == null)
        {
            return;
        }

        // Passing true includes inactive children, so panels that are currently switched off still
        // get a base colour recorded.
        Image[] images = root.GetComponentsInChildren<Image>(true);
        for (int i = 0; i < images.Length; i++)
        {
            Image graphic = images[i];
            // Only the first colour seen for a graphic is stored. Theming overwrites
            // graphic.color, so capturing again would otherwise save an already tinted colour as
            // the base and compound the tint on every apply.
            if (graphic != null && !baseMenuGraphicColors.ContainsKey(graphic))
            {
                baseMenuGraphicColors[graphic] = graphic.color;
            }
        }
    }

    private void ApplyMenuAppearanceTheme()
    {
        // Each of the four role colours falls back to its fixed UI constant unless its matching
        // "customized" flag is set. Only then are the hue and gray sliders used.
        Color panel = inspectorMenuPanelColorCustomized
            ? EvaluateUiThemeColor(inspectorMenuHue, inspectorMenuGray)
            : UiPanelShell;
        Color button = inspectorMenuButtonColorCustomized
            ? EvaluateUiThemeColor(inspectorMenuButtonHue, inspectorMenuButtonGray)
            : UiButton;
        Color accent = inspectorMenuAccentColorCustomized
            ? EvaluateUiThemeColor(inspectorMenuAccentHue, inspectorMenuAccentGray)
            : UiAccentBlue;
        Color input = inspectorMenuInputColorCustomized
            ? EvaluateUiThemeColor(inspectorMenuInputHue, inspectorMenuInputGray)
            : UiCard;

        // Each colour is derived from the stored base value, not the current one, so changing
        // theme settings and applying again never stacks tints.
        foreach (KeyValuePair<Graphic, Color> entry in baseMenuGraphicColors)
        {
            Graphic graphic = entry.Key;
            // Entries for destroyed graphics stay in the dictionary. Unity's overloaded null check
            // makes them compare as null, so they are skipped.
            if (graphic == null)
            {
                continue;
            }

            graphic.color = ResolveMenuAppearanceColor(graphic, entry.Value, panel, button, accent, input);
        }

        // Text brightness is clamped to 0.55–1 on all three channels. For example, a brightness of
        // 0.3 gives mid-gray 0.55, so menu text never gets darker than that.
        Color textColor = new Color(
            Mathf.Clamp(inspectorMenuTextBrightness, 0.55f, 1f),
            Mathf.Clamp(inspectorMenuTextBrightness, 0.55f, 1f),
            Mathf.Clamp(inspectorMenuTextBrightness, 0.55f, 1f),
            1f);
        ApplyMenuTextBrightness(textColor);

        if (shapeSelectorOverlay != null)
        {
            // The overlay gets panel and button colours with alpha at least 0.35, a fully opaque
            // accent, and the background theme colour at alpha 0.62.
            shapeSelectorOverlay.ApplyMenuAppearanceTheme(
                UIManager.WithAlpha(panel, Mathf.Max(0.35f, inspectorMenuOpacity)),
                UIManager.WithAlpha(button, Mathf.Max(0.35f, inspectorMenuOpacity)),
                UIManager.WithAlpha(accent, 1f),
                textColor,
                UIManager.WithAlpha(EvaluateUiThemeColor(inspectorBackgroundHue, inspectorBackgroundGray), 0.62f));
        }

        // Only groups that are currently interactable get the new alpha. A group that is not
        // interactable keeps whatever alpha it already has.
        float opacity = Mathf.Clamp(inspectorMenuOpacity, 0.35f, 1f);
        if (utilityCanvasGroup != null && utilityCanvasGroup.interactable)
        {
            utilityCanvasGroup.alpha = opacity;
        }
        if (featureMenuGroup != null && featureMenuGroup.interactable)
        {
            featureMenuGroup.alpha = opacity;
        }
        if (shapeSelectorGroup != null && shapeSelectorGroup.interactable)
        {
            shapeSelectorGroup.alpha = opacity;
        }
        if (shapeAutomationGroup != null && shapeAutomationGroup.interactable)
        {
            shapeAutomationGroup.alpha = opacity;
        }
        if (mathLabCanvasGroup != null && mathLabCanvasGroup.interactable)
        {
            mathLabCanvasGroup.alpha = opacity;
        }
        if (systemCanvasGroup != null && systemCanvasGroup.interactable)
        {
            systemCanvasGroup.alpha = opacity;
        }
        if (coursePresetGroup != null && coursePresetGroup.interactable)
        {
            coursePresetGroup.alpha = opacity;
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins. For example, "SearchButton" is treated as an
    /// input rather than a button, and "Scrollbar Handle" gets the accent rather than the track
    /// blend. The base alpha is always kept.
    /// </summary>
    private Color ResolveMenuAppearanceColor(Graphic graphic, Color baseColor, Color panel, Color button, Color accent, Color input)
    {
        // Graphics with alpha at or below 0.01 are effectively invisible and are returned
        // unchanged.
        if (graphic == null || baseColor.a <= 0.01f)
        {
            return baseColor;
        }

        // Anything inside a colour wheel, or named Wheel or Swatch, keeps its exact colours so
        // pickers still show true colours.
        VrColorWheelControl colorWheel = graphic.GetComponentInParent<VrColorWheelControl>(true);
        if (colorWheel != null)
        {
            return baseColor;
        }

        string graphicName = graphic.gameObject.name;
        if (ContainsNameToken(graphicName, "Wheel", "Swatch"))
        {
            return baseColor;
        }

        if (IsMenuInputGraphic(graphic))
        {
            // Example: a base channel of 0.2 blended toward an input channel of 1.0 at 0.82 gives
            // 0.2 + 0.8 × 0.82 = 0.856.
            return UIManager.WithAlpha(Color.Lerp(baseColor, input, 0.82f), baseColor.a);
        }
        if (ContainsNameToken(graphicName, "Handle", "Fill", "Accent", "Selected", "Highlight", "GrabHalo"))
        {
            return UIManager.WithAlpha(Color.Lerp(baseColor, accent, 0.78f), baseColor.a);
        }
        // A graphic counts as a button if it has a Button itself, if any ancestor (including an
        // inactive one) has a Toggle, or if its name has a button-like token.
        if (graphic.GetComponent<Button>() != null || graphic.GetComponentInParent<Toggle>(true) != null || ContainsNameToken(graphicName, "Button", "Tab", "Key"))
        {
            return UIManager.WithAlpha(Color.Lerp(baseColor, button, 0.76f), baseColor.a);
        }
        if (ContainsNameToken(graphicName, "Scrollbar", "Track"))
        {
            return UIManager.WithAlpha(Color.Lerp(baseColor, panel, 0.46f), baseColor.a);
        }
        // Graphics that match nothing else move 66% of the way to the panel colour. Scrollbars and
        // tracks use a lighter 46% blend.
        return UIManager.WithAlpha(Color.Lerp(baseColor, panel, 0.66f), baseColor.a);
    }

    private void ApplyMenuTextBrightness(Color textColor)
    {
        ApplyMenuTextBrightness(utilityRoot, textColor);

        if (featureMenuCanvas != null)
        {
            ApplyMenuTextBrightness(featureMenuCanvas.transform, textColor);
        }
        if (shapeSelectorCanvas != null)
        {
            ApplyMenuTextBrightness(shapeSelectorCanvas.transform, textColor);
        }
        if (shapeAutomationCanvas != null)
        {
            ApplyMenuTextBrightness(shapeAutomationCanvas.transform, textColor);
        }
        if (mathLabCanvas != null)
        {
            ApplyMenuTextBrightness(mathLabCanvas.transform, textColor);
        }
        if (systemCanvas != null)
        {
            ApplyMenuTextBrightness(systemCanvas.transform, textColor);
        }
        if (coursePresetCanvas != null)
        {
            ApplyMenuTextBrightness(coursePresetCanvas.transform, textColor);
        }
    }

    /// <summary>
    /// TextMeshPro and legacy Text are handled in separate passes. Each keeps its own alpha and
    /// takes only the shared gray level.
    /// </summary>
    private static void ApplyMenuTextBrightness(Transform root, Color textColor)
    {
        if (root == null)
        {
            return;
        }

        TextMeshProUGUI[] tmpTexts = root.GetComponentsInChildren<TextMeshProUGUI>(true);
        for (int i = 0; i < tmpTexts.Length; i++)
        {
            TextMeshProUGUI graphic = tmpTexts[i];
            // Text whose current colour is clearly coloured keeps it; only neutral or near-white
            // text takes the brightness setting.
            if (graphic != null && !ShouldPreserveSemanticTextColor(graphic.color))
            {
                graphic.color = UIManager.WithAlpha(textColor, graphic.color.a);
            }
        }

        Text[] uiTexts = root.GetComponentsInChildren<Text>(true);
        for (int i = 0; i < uiTexts.Length; i++)
        {
            Text graphic = uiTexts[i];
            if (graphic != null && !ShouldPreserveSemanticTextColor(graphic.color))
            {
                graphic.color = UIManager.WithAlpha(textColor, graphic.color.a);
            }
        }
    }

    private static bool IsMenuInputGraphic(Graphic graphic)
    {
        if (graphic == null)
        {
            return false;
        }

        // A graphic is an input if it has a TMP_InputField, sits under one (inactive ancestors
        // included), or has Input or Search in its name.
        return graphic.GetComponent<TMP_InputField>() != null
            || graphic.GetComponentInParent<TMP_InputField>(true) != null
            || ContainsNameToken(graphic.gameObject.name, "Input", "Search");
    }

    private static bool ShouldPreserveSemanticTextColor(Color color)
    {
        // Text is kept when its channel spread is over 0.2 and its brightest channel is under
        // 0.98. Red (0.9, 0.2, 0.2) is kept. Gray (0.7, 0.7, 0.7) has zero spread and is
        // recoloured. Pure red (1, 0, 0) fails the max test and is recoloured.
        float maxChannel = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
        float minChannel = Mathf.Min(color.r, Mathf.Min(color.g, color.b));
        return maxChannel - minChannel > 0.2f && maxChannel < 0.98f;
    }

    /// <summary>
    /// Matches case-insensitive substrings, so "ScrollbarHandle" matches "handle". A null or empty
    /// name gives false, and null or empty tokens are skipped.
    /// </summary>
    private static bool ContainsNameToken(string value, params string[] tokens)
    {
        if (string.IsNullOrEmpty(value) || tokens == null)
        {
            return false;
        }

        for (int i = 0; i < tokens.Length; i++)
        {
            if (!string.IsNullOrEmpty(tokens[i]) && value.IndexOf(tokens[i], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    private void ApplyBackgroundMode()
    {
        // Passthrough is on whenever the solid background is off. In that case the background
        // alpha is forced to 0, not taken from the opacity setting.
        bool usePassthrough = !inspectorUsesSolidBackground;
        Color background = EvaluateUiThemeColor(inspectorBackgroundHue, inspectorBackgroundGray);
        background.a = inspectorUsesSolidBackground
            ? Mathf.Clamp01(inspectorBackgroundOpacity)
            : 0f;

        // Only the first available target is used, because each branch returns. The questRig path
        // receives only the passthrough flag, not the colour.
        if (xrBootstrap != null)
        {
            xrBootstrap.SetSolidBackgroundColor(background);
            xrBootstrap.SetPassthroughEnabled(usePassthrough);
            return;
        }

        if (questRig != null)
        {
            questRig.SetPassthroughEnabled(usePassthrough);
            return;
        }

        if (referenceCamera != null)
        {
            referenceCamera.clearFlags = CameraClearFlags.SolidColor;
            // The camera fallback clears to transparent black for passthrough, or to the
            // opaque-clamped theme colour otherwise.
            referenceCamera.backgroundColor = usePassthrough
                ? new Color(0f, 0f, 0f, 0f)
                : background;
        }
    }

    /// <summary>
    /// Grayscale 0 gives the pure HSV colour at saturation 0.9 and value 1. Grayscale 1 gives a
    /// halfway mix of a pale palette colour (saturation 0.18, value 0.82) and neutral gray 0.82.
    /// Hue wraps, so 1.25 acts as 0.25. Alpha is always 1.
    /// </summary>
    private static Color EvaluateUiThemeColor(float hue, float grayscale)
    {
        float normalizedGrayscale = Mathf.Clamp01(grayscale);
        float paletteSaturation = Mathf.Lerp(0.9f, 0.18f, normalizedGrayscale);
        float paletteValue = Mathf.Lerp(1f, 0.82f, normalizedGrayscale);
        Color palette = Color.HSVToRGB(
            Mathf.Repeat(hue, 1f),
            paletteSaturation,
            paletteValue);
        float neutralValue = Mathf.Lerp(0.16f, 0.82f, normalizedGrayscale);
        Color neutral = new Color(neutralValue, neutralValue, neutralValue, 1f);
        Color color = Color.Lerp(palette, neutral, normalizedGrayscale * 0.5f);
        color.a = 1f;
        return color;
    }

    private static Color TintUiColor(Color baseColor, Color theme)
    {
        if (baseColor.a <= 0.01f)
        {
            return baseColor;
        }

        float baseHue;
        float baseSaturation;
        float baseValue;
        Color.RGBToHSV(baseColor, out baseHue, out baseSaturation, out baseValue);

        float themeHue;
        float themeSaturation;
        float themeValue;
        Color.RGBToHSV(theme, out themeHue, out themeSaturation, out themeValue);

        // Near-white, low-saturation colours (value over 0.88, saturation under 0.18) are returned
        // untinted.
        if (baseValue > 0.88f && baseSaturation < 0.18f)
        {
            return baseColor;
        }

        // The tint strength rises with base saturation: 0.1 below the PanelHeaderOutlineWidth
        // constant, 0.18 below 0.36, and 0.28 otherwise. Very dark colours (value under 0.16) get
        // 55% of that. For example, 0.28 becomes 0.154.
        float tintAmount = baseSaturation < PanelHeaderOutlineWidth ? 0.1f : baseSaturation < 0.36f ? 0.18f : 0.28f;
        if (baseValue < 0.16f)
        {
            tintAmount *= 0.55f;
        }

        // LerpAngle moves the hue along the shorter arc, so red-to-magenta tints don't sweep
        // through green. Saturation and value are only ever raised toward the theme, never
        // lowered.
        float hue = Mathf.Repeat(Mathf.LerpAngle(baseHue * 360f, themeHue * 360f, tintAmount) / 360f, 1f);
        float saturation = Mathf.Lerp(baseSaturation, Mathf.Max(baseSaturation, themeSaturation * 0.65f), tintAmount);
        float value = Mathf.Lerp(baseValue, Mathf.Max(baseValue, themeValue * 0.58f), tintAmount * 0.45f);
        Color tinted = Color.HSVToRGB(hue, saturation, Mathf.Clamp01(value));
        // The HSV result is blended toward the base once more by the same amount, which keeps the
        // overall shift subtle. The original alpha is restored.
        tinted = Color.Lerp(baseColor, tinted, tintAmount);
        tinted.a = baseColor.a;
        return tinted;
    }

    private void ToggleControlsDrawer()
    {
        if (IsDuplicateControlsDrawerToggle())
        {
            return;
        }

        MarkControlsDrawerToggle();
        SetControlsDrawerExpanded(!controlsDrawerExpanded);
    }

    private bool IsDuplicateControlsDrawerToggle()
    {
        // A second call in the same frame counts as a duplicate. This covers several input paths
        // firing the same toggle at once.
        if (lastControlsDrawerToggleFrame == Time.frameCount)
        {
            return true;
        }

        // Calls within 0.18 s of unscaled time also count as duplicates, so time scale does not
        // affect this. A negative gap is not treated as a duplicate.
        return Time.unscaledTime - lastControlsDrawerToggleAt >= 0f
            && Time.unscaledTime - lastControlsDrawerToggleAt < 0.18f;
    }

    private void MarkControlsDrawerToggle()
    {
        lastControlsDrawerToggleFrame = Time.frameCount;
        lastControlsDrawerToggleAt = Time.unscaledTime;
    }

    /// <summary>
    /// State is set first, so the visibility and visual refreshes below read the new value.
    /// Geometry is then refreshed in a deferred step.
    /// </summary>
    private void SetControlsDrawerExpanded(bool expanded)
    {
        controlsDrawerExpanded = expanded;
        ApplyControlsDrawerVisibility();
        UpdateControlsDrawerToggleVisual();
        ScheduleDeferredMenuGeometryRefresh(true, 0f);
    }

    private void ApplyControlsDrawerVisibility()
    {
        // With no utility canvas group the menu counts as visible. Otherwise it must be both
        // interactable and blocking raycasts.
        bool menuVisible = utilityCanvasGroup == null || (utilityCanvasGroup.interactable && utilityCanvasGroup.blocksRaycasts);
        if (controlsLegendRoot != null)
        {
            // The legend shows only when the menu is visible, the legend toggle is enabled and the
            // drawer is expanded. The dock follows menu visibility alone.
            controlsLegendRoot.gameObject.SetActive(menuVisible && showControlsLegendToggle && controlsDrawerExpanded);
        }
        if (menuActionDockRoot != null)
        {
            menuActionDockRoot.gameObject.SetActive(menuVisible);
        }

        if (controlsDrawerToggleButton != null)
        {
            controlsDrawerToggleButton.gameObject.SetActive(menuVisible && showControlsLegendToggle);
        }
    }

    private void UpdateControlsDrawerToggleVisual()
    {
        if (controlsDrawerToggleImage != null)
        {
            Color color = controlsDrawerExpanded ? UiModeTabSelected : UiButton;
            controlsDrawerToggleImage.color = color;
            ConfigureButtonColorBlock(controlsDrawerToggleButton, color, UiModeTabHover);
        }

        ApplyPanelSideTabStyle(controlsDrawerToggleButton, controlsDrawerExpanded);
        UpdateUnifiedMenuTitleBar();
    }

    private void ToggleInspectorDrawer()
    {
        if (IsDuplicateInspectorDrawerToggle())
        {
            return;
        }

        MarkInspectorDrawerToggle();
        // Flips the collapsed state. ApplyInspectorDrawerVisibility then re-runs the controls
        // drawer, bridge and border updates, because they all depend on this flag.
        inspectorDrawerCollapsed = !inspectorDrawerCollapsed;
        ApplyInspectorDrawerVisibility();
        ScheduleDeferredMenuGeometryRefresh(true, 0f);
    }

    private bool IsDuplicateInspectorDrawerToggle()
    {
        if (lastInspectorDrawerToggleFrame == Time.frameCount)
        {
            return true;
        }

        return Time.unscaledTime - lastInspectorDrawerToggleAt >= 0f
            && Time.unscaledTime - lastInspectorDrawerToggleAt < 0.18f;
    }

    private void MarkInspectorDrawerToggle()
    {
        lastInspectorDrawerToggleFrame = Time.frameCount;
        lastInspectorDrawerToggleAt = Time.unscaledTime;
    }

    private void ApplyInspectorDrawerVisibility()
    {
        bool menuVisible = utilityCanvasGroup == null || (utilityCanvasGroup.interactable && utilityCanvasGroup.blocksRaycasts);
        if (inspectorRoot != null)
        {
            inspectorRoot.gameObject.SetActive(menuVisible && !inspectorDrawerCollapsed);
        }

        if (inspectorDrawerToggleButton != null)
        {
            inspectorDrawerToggleButton.gameObject.SetActive(menuVisible);
        }

        if (inspectorDrawerToggleLabel != null)
        {
            inspectorDrawerToggleLabel.text = inspectorDrawerCollapsed ? "Show Panel" : "Hide Panel";
        }
        if (inspectorDrawerToggleImage != null)
        {
            // An expanded inspector uses the selected tab colour. A collapsed one uses the plain
            // button colour, matching the "Show Panel" label.
            Color color = inspectorDrawerCollapsed ? UiButton : UiModeTabSelected;
            inspectorDrawerToggleImage.color = color;
            ConfigureButtonColorBlock(inspectorDrawerToggleButton, color, UiModeTabHover);
        }

        ApplyControlsDrawerVisibility();
        UpdateControlsDrawerToggleVisual();
        ApplyPanelSideTabStyle(inspectorDrawerToggleButton, !inspectorDrawerCollapsed);
        ApplyPanelGrabBridgeVisibility();
        AlignPanelGrabBridgeBetweenMenus();
        EnsureMenuPanelBorders();
        UpdateUnifiedMenuTitleBar();
    }

    private void ApplyPanelGrabBridgeVisibility()
    {
        if (panelGrabBridgeRoot == null)
        {
            return;
        }

        bool menuVisible = utilityCanvasGroup == null || (utilityCanvasGroup.interactable && utilityCanvasGroup.blocksRaycasts);
        // The bridge needs the feature flag, a visible menu and an expanded inspector.
        // Presentation runs even when the bridge is hidden, because it also places the dock and
        // buttons.
        panelGrabBridgeRoot.gameObject.SetActive(showPanelGrabBridge && menuVisible && !inspectorDrawerCollapsed);
        ApplyPanelGrabBridgePresentation();
    }

    private void ApplyPanelGrabBridgePresentation()
    {
        if (panelGrabBridgeRoot == null)
        {
            return;
        }
        if (inspectorDrawerCollapsed)
        {
            ApplyCollapsedInspectorTogglePresentation();
            return;
        }

        // In the expanded layout, the dock is moved back under the utility root at a fixed 184×152
        // size, positioned at the controls toggle's anchored position.
        if (menuActionDockRoot != null && utilityRoot != null)
        {
            if (menuActionDockRoot.parent != utilityRoot)
            {
                menuActionDockRoot.SetParent(utilityRoot, false);
            }
            menuActionDockRoot.sizeDelta = new Vector2(184f, 152f);
            menuActionDockRoot.anchoredPosition = controlsDrawerToggleAnchoredPosition;
            menuActionDockRoot.gameObject.SetActive(true);
        }

        // SetAsLastSibling makes an element draw after its siblings. The order here is bridge,
        // then dock, then each button, which leaves the buttons on top.
        panelGrabBridgeRoot.SetAsLastSibling();
        Image bridgeImage = panelGrabBridgeRoot.GetComponent<Image>();
        if (bridgeImage != null)
        {
            bridgeImage.color = ResolvePanelGrabBridgeColor();
            bridgeImage.raycastTarget = true;
        }

        // The cast gives both branches of the conditional the same type. Without a dock, the
        // buttons sit directly under the utility root.
        Transform actionParent = menuActionDockRoot != null ? menuActionDockRoot : (Transform)utilityRoot;
        MoveButtonToParent(inspectorDrawerToggleButton, actionParent);
        // With a dock, the two buttons are stacked 34 units above and below its centre in dock
        // coordinates. Without one, the same offsets are added to the controls toggle's anchor.
        ConfigurePanelBridgeButton(
            inspectorDrawerToggleButton,
            menuActionDockRoot != null
                ? new Vector2(0f, -34f)
                : controlsDrawerToggleAnchoredPosition + new Vector2(0f, -34f),
            new Vector2(154f, InspectorSliderCardHeight));
        MoveButtonToParent(controlsDrawerToggleButton, actionParent);
        ConfigurePanelBridgeButton(
            controlsDrawerToggleButton,
            menuActionDockRoot != null
                ? new Vector2(0f, 34f)
                : controlsDrawerToggleAnchoredPosition + new Vector2(0f, 34f),
            new Vector2(154f, InspectorSliderCardHeight));
        ApplyPanelSideTabStyle(inspectorDrawerToggleButton, !inspectorDrawerCollapsed);
        ApplyPanelSideTabStyle(controlsDrawerToggleButton, controlsDrawerExpanded);
        if (menuActionDockRoot != null)
        {
            menuActionDockRoot.SetAsLastSibling();
        }
        if (inspectorDrawerToggleButton != null)
        {
            inspectorDrawerToggleButton.transform.SetAsLastSibling();
        }
        if (controlsDrawerToggleButton != null)
        {
            controlsDrawerToggleButton.transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Uses the same panel colour rule as the theme but without the menu opacity, so the bridge
    /// keeps the panel colour's own alpha.
    /// </summary>
    private Color ResolvePanelGrabBridgeColor()
    {
        Color panel = inspectorMenuPanelColorCustomized
            ? EvaluateUiThemeColor(inspectorMenuHue, inspectorMenuGray)
            : UiPanelShell;
        return UIManager.WithAlpha(panel, panel.a);
    }

    private void ApplyCollapsedInspectorTogglePresentation()
    {
        bool menuVisible = utilityCanvasGroup == null ||
            (utilityCanvasGroup.interactable && utilityCanvasGroup.blocksRaycasts);
        // When the menu is hidden, the dock and both toggles are switched off and nothing is
        // moved.
        if (!menuVisible)
        {
            if (menuActionDockRoot != null)
            {
                menuActionDockRoot.gameObject.SetActive(false);
            }
            if (inspectorDrawerToggleButton != null)
            {
                inspectorDrawerToggleButton.gameObject.SetActive(false);
            }
            if (controlsDrawerToggleButton != null)
            {
                controlsDrawerToggleButton.gameObject.SetActive(false);
            }
            return;
        }

        // The parent falls back from the utility root to the feature header, then to the feature
        // canvas. If none exists, nothing is changed.
        RectTransform actionParent = utilityRoot;
        if (actionParent == null)
        {
            actionParent = featureModeHeaderRoot != null
                ? featureModeHeaderRoot
                : featureMenuCanvas != null ? featureMenuCanvas.transform as RectTransform : null;
        }
        if (actionParent == null)
        {
            return;
        }

        if (menuActionDockRoot != null)
        {
            menuActionDockRoot.SetParent(actionParent, false);
            Vector2 dockSize = new Vector2(184f, 152f);
            menuActionDockRoot.sizeDelta = dockSize;
            menuActionDockRoot.anchoredPosition = ResolveCollapsedActionDockPosition(actionParent, dockSize);
            menuActionDockRoot.gameObject.SetActive(true);
            Image dockImage = menuActionDockRoot.GetComponent<Image>();
            if (dockImage != null)
            {
                dockImage.color = UIManager.WithAlpha(UiPanelRaised, 0.86f);
                dockImage.raycastTarget = true;
            }
            EnsureFloatingBorder(menuActionDockRoot, "MenuActionDockBorder", 0.55f);
        }

        Transform collapsedActionParent = menuActionDockRoot != null ? menuActionDockRoot : (Transform)actionParent;

        MoveButtonToParent(controlsDrawerToggleButton, collapsedActionParent);
        ConfigurePanelBridgeButton(
            controlsDrawerToggleButton,
            new Vector2(0f, 34f),
            new Vector2(154f, InspectorSliderCardHeight));
        ApplyPanelSideTabStyle(controlsDrawerToggleButton, controlsDrawerExpanded);
        if (controlsDrawerToggleButton != null)
        {
            // The controls toggle still respects showControlsLegendToggle. The inspector toggle
            // below is always activated while the menu is visible.
            controlsDrawerToggleButton.gameObject.SetActive(showControlsLegendToggle);
            controlsDrawerToggleButton.transform.SetAsLastSibling();
        }

        MoveButtonToParent(inspectorDrawerToggleButton, collapsedActionParent);
        ConfigurePanelBridgeButton(
            inspectorDrawerToggleButton,
            new Vector2(0f, -34f),
            new Vector2(154f, InspectorSliderCardHeight));
        // Passing false gives the inspector toggle the muted inactive style while the inspector is
        // collapsed.
        ApplyPanelSideTabStyle(inspectorDrawerToggleButton, false);
        if (inspectorDrawerToggleButton != null)
        {
            inspectorDrawerToggleButton.gameObject.SetActive(true);
            inspectorDrawerToggleButton.transform.SetAsLastSibling();
        }
        if (menuActionDockRoot != null)
        {
            menuActionDockRoot.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Places the dock just right of the feature menu frame, and falls back to the controls toggle
    /// position when the parent or frame is missing.
    /// </summary>
    private Vector2 ResolveCollapsedActionDockPosition(RectTransform parent, Vector2 dockSize)
    {
        RectTransform frame = ResolveFeatureMenuFrameRect();
        if (parent == null || frame == null)
        {
            return controlsDrawerToggleAnchoredPosition;
        }

        Vector3[] frameCorners = new Vector3[4];
        frame.GetWorldCorners(frameCorners);
        // GetWorldCorners returns bottom-left, top-left, top-right and bottom-right, so corners 2
        // and 3 form the right edge and their average is its midpoint.
        Vector3 worldRightMiddle = (frameCorners[2] + frameCorners[3]) * 0.5f;
        Vector3 localRightMiddle = parent.InverseTransformPoint(worldRightMiddle);
        float gap = Mathf.Max(0f, collapsedActionDockGapPixels);
        // Half the dock width plus the gap (negative gaps clamped to 0) are added. For example, a
        // frame edge at x = 300 with a 184-wide dock and a gap of 12 gives 300 + 92 + 12 = 404.
        // The y value is reused from the controls toggle.
        return new Vector2(
            localRightMiddle.x + dockSize.x * 0.5f + gap,
            controlsDrawerToggleAnchoredPosition.y);
    }

    private static void MoveButtonToParent(Button button, Transform parent)
    {
        if (button == null || parent == null || button.transform.parent == parent)
        {
            return;
        }

        // Passing false keeps the button's local layout values, not its world position, so the
        // anchored position set afterward is relative to the new parent.
        button.transform.SetParent(parent, false);
    }

    private static void ConfigurePanelBridgeButton(Button button, Vector2 anchoredPosition, Vector2 size)
    {
        if (button == null)
        {
            return;
        }

        // A button without a RectTransform is left unchanged.
        RectTransform rect = button.transform as RectTransform;
        if (rect == null)
        {
            return;
        }

        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;
    }

    private static void ApplyPanelSideTabStyle(Button button, bool active)
    {
        if (button == null)
        {
            return;
        }

        // Active tabs use the selected colour and inactive ones the muted button colour, for both
        // the image and the hover colour block.
        Color color = active ? UiModeTabSelected : UiButtonMuted;
        Image buttonImage = button.GetComponent<Image>();
        if (buttonImage != null)
        {
            buttonImage.color = color;
        }
        ConfigureButtonColorBlock(button, color, UiModeTabHover);
        ApplyBridgeButtonTextStyle(button);

        TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label == null)
        {
            return;
        }

        // The label font size is set from shared layout constants. The autosize minimum and
        // maximum are set too, so autosizing stays within that range.
        label.fontSize = FeatureMenuHeaderScrollClearance;
        label.fontSizeMin = InspectorChannelGroupGap;
        label.fontSizeMax = FeatureMenuHeaderScrollClearance;
        label.alignment = TextAlignmentOptions.Midline;
        label.outlineWidth = 0.055f;
    }
}
