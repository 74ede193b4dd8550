/*
 * Connects menu controls to the geometry, graph, passthrough and custom-shape systems, and themes
 * the menu UI. Shape handlers forward each change to geometryManager and then re-read the dial
 * values so the controls match the geometry's state. Theme handlers store a clamped or opaque
 * value in shared fields and call ApplyMenuAppearanceTheme. That method walks named UI roots and
 * recolors images, buttons, sliders, inputs and texts by name and parent rules.
 * SyncMenuAppearanceControls writes the stored values back into the pickers and dials without
 * notification, so their change handlers do not run again.
 */
using System;
using System.Linq;
using Oculus.Interaction;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class UIManager : MonoBehaviour
{
    /// <summary>
    /// Each Cycle handler asks the geometry manager to step one Coxeter entry, then re-syncs the
    /// dials. With no geometryManager, only the sync runs.
    /// </summary>
    private void CycleGeneralCoxeterM01()
    {
        geometryManager?.CycleGeneralCoxeterM01();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleFiniteCoxeterM02()
    {
        geometryManager?.CycleFiniteCoxeterM02();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleFiniteCoxeterM03()
    {
        geometryManager?.CycleFiniteCoxeterM03();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleGeneralCoxeterM12()
    {
        geometryManager?.CycleGeneralCoxeterM12();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleFiniteCoxeterM13()
    {
        geometryManager?.CycleFiniteCoxeterM13();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleGeneralCoxeterM23()
    {
        geometryManager?.CycleGeneralCoxeterM23();
        SyncShapeDialValuesFromGeometry();
    }

    private void OnColorCycleSpeedDialChanged(float value)
    {
        geometryManager?.SetColorCycleSpeedMultiplier(value);
    }

    /// <summary>
    /// Blank or whitespace input and a missing geometry manager each stop with a message. Otherwise
    /// the import runs as a coroutine owned by this MonoBehaviour, so it spans frames and stops if
    /// this component is disabled or destroyed.
    /// </summary>
    private void ImportSurfaceTextureUrl()
    {
        var url = surfaceTextureUrlInput != null ? surfaceTextureUrlInput.text : string.Empty;
        if (string.IsNullOrWhiteSpace(url))
        {
            ShowMessage("Paste a direct image URL or texture manifest URL first.");
            return;
        }

        if (geometryManager == null)
        {
            ShowMessage("Texture library is not configured.");
            return;
        }

        // The URL is trimmed first, so pasted leading or trailing spaces are not sent.
        StartCoroutine(geometryManager.ImportSurfaceTextureSetFromUrl(url.Trim()));
    }

    private void OnVertexColorPickerChanged(Color color)
    {
        geometryManager?.SetSelectionVertexColor(color);
    }

    private void OnEdgeColorPickerChanged(Color color)
    {
        geometryManager?.SetSelectionEdgeColor(color);
    }

    /// <summary>
    /// The face picker's meaning depends on the selected shape's face effect mode. FacePalette
    /// recolors the active palette face, ColorRamp recolors the current ramp stop, and any other
    /// mode sets the plain face color.
    /// </summary>
    private void OnFaceColorPickerChanged(Color color)
    {
        if (geometryManager != null && geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.FacePalette)
        {
            geometryManager.SetSelectionFacePaletteActiveFaceColor(color);
            // Only the palette and ramp branches re-sync the dials; the plain face color path does
            // not.
            SyncShapeDialValuesFromGeometry();
            return;
        }

        if (geometryManager != null && geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.ColorRamp)
        {
            geometryManager.SetSelectionFaceRampStopColor(color);
            SyncShapeDialValuesFromGeometry();
            return;
        }

        geometryManager?.SetSelectionFaceColor(color);
    }

    private void OnMenuPanelColorPickerChanged(Color color)
    {
        // Opaque discards the picker's alpha. Menu transparency comes only from menuOpacity, which
        // WithAlpha applies when the theme is drawn.
        menuPanelThemeColor = Opaque(color);
        ApplyMenuAppearanceTheme();
    }

    private void OnMenuButtonColorPickerChanged(Color color)
    {
        menuButtonThemeColor = Opaque(color);
        ApplyMenuAppearanceTheme();
    }

    private void OnMenuAccentColorPickerChanged(Color color)
    {
        menuAccentThemeColor = Opaque(color);
        ApplyMenuAppearanceTheme();
    }

    private void OnMenuInputColorPickerChanged(Color color)
    {
        menuInputThemeColor = Opaque(color);
        ApplyMenuAppearanceTheme();
    }

    private void OnMenuBackgroundColorPickerChanged(Color color)
    {
        // The background color appears in two pickers (menu and Edit Objects), so
        // SyncMenuAppearanceControls runs to keep the other picker matching.
        menuBackgroundThemeColor = Opaque(color);
        SyncMenuAppearanceControls();
        ApplyMenuAppearanceTheme();
    }

    private void OnMenuOpacityDialChanged(float value)
    {
        // A dial value of 0.1 becomes 0.35, so themed panels never drop below 35% alpha. Values
        // above 1 become 1.
        menuOpacity = Mathf.Clamp(value, 0.35f, 1f);
        ApplyMenuAppearanceTheme();
    }

    private void OnMenuBackgroundOpacityDialChanged(float value)
    {
        // This opacity is also shown on two dials, the menu dial and the Edit Objects dial, so
        // both are re-synced.
        menuBackgroundOpacity = Mathf.Clamp01(value);
        SyncMenuAppearanceControls();
        ApplyMenuAppearanceTheme();
    }

    private void OnMenuTextBrightnessDialChanged(float value)
    {
        // Text brightness has a floor of 0.55 grey. MenuTextColor applies the same clamp again on
        // read.
        menuTextBrightness = Mathf.Clamp(value, 0.55f, 1f);
        ApplyMenuAppearanceTheme();
    }

    private void ToggleEditObjectsBackgroundControls()
    {
        editObjectsBackgroundControlsExpanded = !editObjectsBackgroundControlsExpanded;
        ApplyEditObjectsBackgroundControlsVisibility();
        ShowMessage(editObjectsBackgroundControlsExpanded
            ? "Edit Objects background controls opened."
            : "Edit Objects background controls collapsed.");
    }

    /// <summary>
    /// Visibility is recomputed from the current passthrough state. The section shows only when
    /// expanded. The color picker row and the opacity dial row show only when passthrough is off.
    /// The section height is chosen between the passthrough and solid constants.
    /// </summary>
    private void ApplyEditObjectsBackgroundControlsVisibility()
    {
        var passthroughEnabled = IsPassthroughEnabled();

        if (desktopInspectorBackgroundSectionRoot != null)
        {
            desktopInspectorBackgroundSectionRoot.gameObject.SetActive(editObjectsBackgroundControlsExpanded);
            // The height is set even while the section is collapsed, so it is already correct when
            // the section is reopened.
            SetDesktopBackgroundSectionHeight(passthroughEnabled
                ? DesktopBackgroundPassthroughSectionHeight
                : DesktopBackgroundSolidSectionHeight);
        }

        SetDesktopControlRowVisible(
            editObjectsBackgroundColorPicker != null ? editObjectsBackgroundColorPicker.transform as RectTransform : null,
            !passthroughEnabled);
        // For the dial, its parent RectTransform is the row being hidden, not the dial itself.
        SetDesktopControlRowVisible(
            editObjectsBackgroundOpacityDial != null ? editObjectsBackgroundOpacityDial.transform.parent as RectTransform : null,
            !passthroughEnabled);

        SetButtonLabel(
            editObjectsBackgroundControlsButton,
            editObjectsBackgroundControlsExpanded ? "Passthrough: Open" : "Passthrough / Background");

        if (desktopEditObjectsScrollRect != null && desktopEditObjectsScrollRect.content != null)
        {
            // The layout is rebuilt and canvases are updated immediately, so the scroll content's
            // size reflects rows shown or hidden in this same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(desktopEditObjectsScrollRect.content);
        }

        Canvas.ForceUpdateCanvases();
    }

    private void SetDesktopBackgroundSectionHeight(float height)
    {
        if (desktopInspectorBackgroundSectionRoot == null)
        {
            return;
        }

        // The height has a floor of 96: a request for 40 becomes 96. Both sizeDelta and the
        // LayoutElement's min and preferred heights are set, so a parent layout group reading
        // LayoutElement sizes uses the same height.
        var clampedHeight = Mathf.Max(96f, height);
        desktopInspectorBackgroundSectionRoot.sizeDelta = new Vector2(
            desktopInspectorBackgroundSectionRoot.sizeDelta.x,
            clampedHeight);

        var layout = desktopInspectorBackgroundSectionRoot.GetComponent<LayoutElement>();
        if (layout == null)
        {
            // A LayoutElement is added only when none exists; later calls reuse it.
            layout = desktopInspectorBackgroundSectionRoot.gameObject.AddComponent<LayoutElement>();
        }

        layout.minHeight = clampedHeight;
        layout.preferredHeight = clampedHeight;
    }

    private static void SetDesktopControlRowVisible(RectTransform row, bool visible)
    {
        if (row == null)
        {
            return;
        }
        row.gameObject.SetActive(visible);
    }

    private void ResetMenuAppearanceTheme()
    {
        menuPanelThemeColor = DefaultMenuPanelColor;
        menuButtonThemeColor = DefaultMenuButtonColor;
        menuAccentThemeColor = DefaultMenuAccentColor;
        menuInputThemeColor = DefaultMenuInputColor;
        menuBackgroundThemeColor = DefaultMenuBackgroundColor;
        menuOpacity = DefaultMenuOpacity;
        // After a reset, background opacity is 0, so the background tint is fully transparent, and
        // text brightness is full white.
        menuBackgroundOpacity = 0f;
        menuTextBrightness = 1f;
        SyncMenuAppearanceControls();
        ApplyMenuAppearanceTheme();
        ShowMessage("Menu colors reset.");
    }

    private void SyncMenuAppearanceControls()
    {
        // The WithoutNotify setters update the controls without firing their change handlers,
        // which would otherwise call back into the theme handlers. Null pickers are skipped.
        menuPanelColorPicker?.SetColorWithoutNotify(menuPanelThemeColor);
        menuButtonColorPicker?.SetColorWithoutNotify(menuButtonThemeColor);
        menuAccentColorPicker?.SetColorWithoutNotify(menuAccentThemeColor);
        menuInputColorPicker?.SetColorWithoutNotify(menuInputThemeColor);
        menuBackgroundColorPicker?.SetColorWithoutNotify(menuBackgroundThemeColor);
        // The Edit Objects picker and dial mirror the same background color and opacity fields as
        // the menu controls.
        editObjectsBackgroundColorPicker?.SetColorWithoutNotify(menuBackgroundThemeColor);

        if (menuOpacityDial != null)
        {
            menuOpacityDial.SetValueWithoutNotify(menuOpacity);
        }

        if (menuBackgroundOpacityDial != null)
        {
            menuBackgroundOpacityDial.SetValueWithoutNotify(menuBackgroundOpacity);
        }

        if (editObjectsBackgroundOpacityDial != null)
        {
            editObjectsBackgroundOpacityDial.SetValueWithoutNotify(menuBackgroundOpacity);
        }

        if (menuTextBrightnessDial != null)
        {
            menuTextBrightnessDial.SetValueWithoutNotify(menuTextBrightness);
        }
    }

    /// <summary>
    /// Named roots are themed first. The shape selector then receives its colors directly, followed
    /// by category tabs, the background tint and edge effect buttons. Finally, world menus are
    /// notified of the layout change.
    /// </summary>
    private void ApplyMenuAppearanceTheme()
    {
        ApplyMenuAppearanceToNamedRoot("FeatureMenu");
        ApplyMenuAppearanceToNamedRoot("ShapeAutomationPanel");
        ApplyMenuAppearanceToNamedRoot("SettingsPanel");
        ApplyMenuAppearanceToNamedRoot("CoursePresetPopout");
        ApplyMenuAppearanceToNamedRoot("ShapeSelectorOverlay");
        ApplyMenuAppearanceToShapeSelector();
        UpdateCategoryTabTheme();
        ApplyDesktopMenuBackgroundTint();
        SyncEdgeEffectPickerButtons();
        VrQuickMenuController.NotifyWorldMenuLayoutChanged();
    }

    private void ApplyMenuAppearanceToNamedRoot(string rootName)
    {
        // GameObject.Find returns only active objects. A root that is inactive now keeps its old
        // colors until a later apply runs while it is active.
        var root = GameObject.Find(rootName);
        if (root == null)
        {
            return;
        }

        ApplyMenuAppearanceToRoot(root.transform);
    }

    private void ApplyMenuAppearanceToRoot(Transform root)
    {
        if (root == null)
        {
            return;
        }

        // The passes run in a fixed order, and later passes overwrite earlier ones on shared
        // objects. Button and input passes replace image colors set in the image pass.
        // includeInactive is true, so hidden children are themed as well.
        var images = root.GetComponentsInChildren<Image>(true);
        for (var i = 0; i < images.Length; i++)
        {
            ApplyMenuAppearanceToImage(images[i]);
        }

        var buttons = root.GetComponentsInChildren<Button>(true);
        for (var i = 0; i < buttons.Length; i++)
        {
            ApplyMenuAppearanceToButton(buttons[i]);
        }

        var sliders = root.GetComponentsInChildren<Slider>(true);
        for (var i = 0; i < sliders.Length; i++)
        {
            ApplyMenuAppearanceToSlider(sliders[i]);
        }

        var inputs = root.GetComponentsInChildren<TMP_InputField>(true);
        for (var i = 0; i < inputs.Length; i++)
        {
            ApplyMenuAppearanceToInput(inputs[i]);
        }

        var texts = root.GetComponentsInChildren<Text>(true);
        for (var i = 0; i < texts.Length; i++)
        {
            ApplyMenuAppearanceToLegacyText(texts[i]);
        }

        var tmpTexts = root.GetComponentsInChildren<TMP_Text>(true);
        for (var i = 0; i < tmpTexts.Length; i++)
        {
            ApplyMenuAppearanceToTmpText(tmpTexts[i]);
        }
    }

    private void ApplyMenuAppearanceToImage(Image image)
    {
        if (image == null || ShouldSkipMenuThemeImage(image))
        {
            return;
        }

        // Input graphics get the input color before any name rule is checked.
        if (IsInputGraphic(image))
        {
            image.color = WithAlpha(menuInputThemeColor, menuOpacity);
            return;
        }

        // The name rules are checked in order and the first match wins, case-insensitively. For
        // example, "ScrollbarHandle" matches "Scrollbar" and gets the darkened track color, never
        // the accent color from the later "Handle" rule.
        var name = image.gameObject.name;
        if (string.Equals(name, "FeatureModeHeader", StringComparison.OrdinalIgnoreCase))
        {
            // The header always uses the default panel color, so a custom panel color does not
            // change it.
            image.color = WithAlpha(DefaultMenuPanelColor, menuOpacity);
        }
        else if (string.Equals(name, "DesktopMenuRightResizeHandle", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "DesktopEditObjectsRightResizeHandle", StringComparison.OrdinalIgnoreCase))
        {
            image.color = new Color(0.42f, 0.44f, 0.48f, 0.06f);
        }
        else if (string.Equals(name, "DesktopMenuSplitResizeHandle", StringComparison.OrdinalIgnoreCase))
        {
            image.color = new Color(0.46f, 0.48f, 0.52f, 0.10f);
        }
        else if (ContainsAny(name, "Scrollbar", "Track"))
        {
            // Darken by 0.20 scales each channel by 0.8: a panel channel of 0.5 becomes 0.4.
            image.color = WithAlpha(Darken(menuPanelThemeColor, 0.20f), menuOpacity);
        }
        else if (image.GetComponentInParent<Scrollbar>() != null)
        {
            // Parts of a Scrollbar that no name rule caught get a fixed semi-transparent grey.
            image.color = new Color(0.48f, 0.50f, 0.54f, 0.58f);
        }
        else if (ContainsAny(name, "Handle", "Fill", "Accent", "Selected"))
        {
            // Accent alpha is at least 0.92. With menuOpacity 0.5 the alpha is 0.92; with 1 it
            // stays 1.
            image.color = WithAlpha(menuAccentThemeColor, Mathf.Max(menuOpacity, 0.92f));
        }
        else if (image.GetComponent<Button>() != null || image.GetComponentInParent<Toggle>() != null)
        {
            // Images on a Button or under a Toggle get the button color; every remaining image
            // gets the panel color.
            image.color = WithAlpha(menuButtonThemeColor, menuOpacity);
        }
        else
        {
            image.color = WithAlpha(menuPanelThemeColor, menuOpacity);
        }
    }

    private void ApplyMenuAppearanceToButton(Button button)
    {
        // Buttons inside a color picker keep their own colors.
        if (button == null
            || button.GetComponentInParent<MenuColorPickerControl>(true) != null)
        {
            return;
        }

        var colors = button.colors;
        // Header buttons use fixed default colors whatever the theme, with the tab-selected color
        // for their selected state.
        if (IsFeatureModeHeaderButton(button))
        {
            colors.normalColor = WithAlpha(DefaultMenuButtonColor, menuOpacity);
            colors.highlightedColor = WithAlpha(Lighten(DefaultMenuButtonColor, 0.10f), 1f);
            colors.pressedColor = WithAlpha(Darken(DefaultMenuButtonColor, 0.24f), 1f);
            colors.selectedColor = WithAlpha(DefaultMenuTabSelectedColor, 1f);
            colors.disabledColor = WithAlpha(Darken(DefaultMenuButtonColor, 0.42f), 0.55f);
            // ColorBlock is a struct, so the edited copy takes effect only when assigned back to
            // the button.
            button.colors = colors;

            if (button.targetGraphic is Image targetImage && !ShouldSkipMenuThemeImage(targetImage))
            {
                targetImage.color = WithAlpha(DefaultMenuButtonColor, menuOpacity);
            }

            return;
        }

        colors.normalColor = WithAlpha(menuButtonThemeColor, menuOpacity);
        // Hover and press states are fully opaque even when normal is translucent. Lighten by 0.08
        // moves a 0.5 channel to 0.54; Darken by 0.24 takes it to 0.38.
        colors.highlightedColor = WithAlpha(Lighten(menuButtonThemeColor, 0.08f), 1f);
        colors.pressedColor = WithAlpha(Darken(menuButtonThemeColor, 0.24f), 1f);
        colors.selectedColor = WithAlpha(menuAccentThemeColor, 1f);
        colors.disabledColor = WithAlpha(Darken(menuButtonThemeColor, 0.42f), 0.55f);
        button.colors = colors;

        // Input graphics are skipped here, so the input color set in the image pass stays.
        if (button.targetGraphic is Image selfImage && !ShouldSkipMenuThemeImage(selfImage) && !IsInputGraphic(selfImage))
        {
            selfImage.color = WithAlpha(menuButtonThemeColor, menuOpacity);
        }
    }

    private void ApplyMenuAppearanceToSlider(Slider slider)
    {
        // Sliders inside a color picker are left as they are.
        if (slider == null
            || slider.GetComponentInParent<MenuColorPickerControl>(true) != null)
        {
            return;
        }

        if (slider.fillRect != null)
        {
            var fillImage = slider.fillRect.GetComponent<Image>();
            if (fillImage != null)
            {
                fillImage.color = WithAlpha(menuAccentThemeColor, 1f);
            }
        }

        if (slider.handleRect != null)
        {
            var handleImage = slider.handleRect.GetComponent<Image>();
            if (handleImage != null)
            {
                // The handle is the accent lightened by 0.18: a 0.5 channel becomes 0.59.
                handleImage.color = WithAlpha(Lighten(menuAccentThemeColor, 0.18f), 1f);
            }
        }
    }

    private void ApplyMenuAppearanceToInput(TMP_InputField input)
    {
        if (input == null)
        {
            return;
        }

        if (input.targetGraphic is Image image)
        {
            image.color = WithAlpha(menuInputThemeColor, menuOpacity);
        }

        // Entered text uses full alpha and the placeholder uses 0.58 alpha, at the same
        // brightness.
        var textColor = MenuTextColor(1f);
        if (input.textComponent != null)
        {
            input.textComponent.color = textColor;
        }

        if (input.placeholder != null)
        {
            input.placeholder.color = MenuTextColor(0.58f);
        }
    }

    private void ApplyMenuAppearanceToLegacyText(Text text)
    {
        // Text whose color is strongly saturated keeps its color; other text becomes the theme
        // grey at its existing alpha.
        if (text == null || ShouldPreserveSemanticTextColor(text.color))
        {
            return;
        }

        text.color = MenuTextColor(text.color.a);
    }

    private void ApplyMenuAppearanceToTmpText(TMP_Text text)
    {
        if (text == null || ShouldPreserveSemanticTextColor(text.color))
        {
            return;
        }

        text.color = MenuTextColor(text.color.a);
        // faceColor is a Color32, so its alpha runs from 0 to 255. Dividing by 255 maps it to the
        // 0 to 1 range that MenuTextColor expects.
        text.faceColor = MenuTextColor(text.faceColor.a / 255f);
    }

    private void ApplyMenuAppearanceToShapeSelector()
    {
        // The overlay is looked up once, including inactive objects, and cached for later calls.
        if (shapeSelectorOverlay == null)
        {
            shapeSelectorOverlay = FindObjectOfType<ShapeSelectorOverlayController>(true);
        }

        if (shapeSelectorOverlay == null)
        {
            return;
        }

        shapeSelectorOverlay.ApplyMenuAppearanceTheme(
            WithAlpha(menuPanelThemeColor, menuOpacity),
            WithAlpha(menuButtonThemeColor, menuOpacity),
            WithAlpha(menuAccentThemeColor, 1f),
            MenuTextColor(1f),
            WithAlpha(menuBackgroundThemeColor, menuBackgroundOpacity));
    }

    private void UpdateCategoryTabTheme()
    {
        if (categoryTabController == null)
        {
            // The tab controller is also found once, including inactive objects, and cached.
            categoryTabController = UnityEngine.Object.FindObjectOfType<SidebarCategoryTabController>(true);
        }

        if (categoryTabController == null)
        {
            return;
        }

        categoryTabController.normalBackgroundColor = WithAlpha(DefaultMenuButtonColor, menuOpacity);
        categoryTabController.highlightedBackgroundColor = WithAlpha(Lighten(DefaultMenuButtonColor, 0.10f), 1f);
        categoryTabController.selectedBackgroundColor = WithAlpha(DefaultMenuTabSelectedColor, 1f);
        categoryTabController.normalTextColor = MenuTextColor(1f);
        categoryTabController.selectedTextColor = MenuTextColor(1f);

        var selectedIndex = categoryTabController.SelectedCategoryIndex;
        // After the colors change, the current category is re-selected. A negative index means no
        // tab is selected, so nothing is re-selected.
        if (selectedIndex >= 0)
        {
            categoryTabController.SelectCategory(selectedIndex);
        }
    }

    private void ApplyDesktopMenuBackgroundTint()
    {
        var featureMenu = GameObject.Find("FeatureMenu");
        if (featureMenu == null)
        {
            return;
        }

        // The tint is taken from the cache first, then from an existing child named
        // MenuBackgroundTint, and is created only if neither exists. This stops duplicates from
        // being added on repeated applies.
        if (desktopMenuBackgroundTint == null)
        {
            var existing = featureMenu.transform.Find("MenuBackgroundTint");
            if (existing != null)
            {
                desktopMenuBackgroundTint = existing.GetComponent<Image>();
            }
        }

        if (desktopMenuBackgroundTint == null)
        {
            var go = new GameObject("MenuBackgroundTint");
            go.transform.SetParent(featureMenu.transform, false);
            var rect = go.AddComponent<RectTransform>();
            // The anchors and offsets stretch the tint to fill the whole FeatureMenu rect.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            desktopMenuBackgroundTint = go.AddComponent<Image>();
            // raycastTarget is off so the tint never catches pointer clicks meant for the
            // controls.
            desktopMenuBackgroundTint.raycastTarget = false;
        }

        desktopMenuBackgroundTint.color = WithAlpha(menuBackgroundThemeColor, menuBackgroundOpacity);
        // Moving the tint to the first sibling makes Unity UI draw it before, and so behind, every
        // other child.
        desktopMenuBackgroundTint.transform.SetAsFirstSibling();
    }

    /// <summary>
    /// An image is skipped when it lies inside a color picker but is not the picker's own object.
    /// Color wheel pointer surfaces and objects whose names contain Swatch, Wheel or
    /// KeyboardKeyHighlight are also skipped. A null image counts as skipped.
    /// </summary>
    private bool ShouldSkipMenuThemeImage(Image image)
    {
        if (image == null)
        {
            return true;
        }

        var picker = image.GetComponentInParent<MenuColorPickerControl>(true);
        if (picker != null && image.gameObject != picker.gameObject)
        {
            return true;
        }

        return image.GetComponent<MenuColorWheelPointerSurface>() != null
            || ContainsAny(image.gameObject.name, "Swatch", "Wheel", "KeyboardKeyHighlight");
    }

    private static bool IsInputGraphic(Image image)
    {
        if (image == null)
        {
            return false;
        }

        // An image counts as an input graphic if it is on an input field, under one (inactive
        // parents included), or its name starts with Input or Search, case-insensitively.
        return image.GetComponent<TMP_InputField>() != null
            || image.GetComponentInParent<TMP_InputField>(true) != null
            || StartsWithAny(image.gameObject.name, "Input", "Search");
    }

    private static bool IsFeatureModeHeaderButton(Button button)
    {
        if (button == null)
        {
            return false;
        }

        // A header button either has a name starting with BtnVrMode, or sits under the tab
        // controller with a direct parent named FeatureModeHeader.
        return StartsWithAny(button.gameObject.name, "BtnVrMode")
            || (button.GetComponentInParent<SidebarCategoryTabController>(true) != null
                && button.transform.parent != null
                && string.Equals(button.transform.parent.name, "FeatureModeHeader", StringComparison.OrdinalIgnoreCase));
    }

    private static bool ShouldPreserveSemanticTextColor(Color color)
    {
        // Saturation here is the max channel minus the min channel. Color is kept when saturation
        // exceeds 0.2 and the max channel is below 0.98. For example, (0.9, 0.3, 0.3) is kept,
        // while (1, 0.2, 0.2) and grey (0.8, 0.8, 0.8) are recolored.
        var maxChannel = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
        var minChannel = Mathf.Min(color.r, Mathf.Min(color.g, color.b));
        var saturation = maxChannel - minChannel;
        return saturation > 0.2f && maxChannel < 0.98f;
    }

    /// <summary>
    /// Menu text is a neutral grey: brightness 0.7 gives (0.7, 0.7, 0.7, alpha).
    /// </summary>
    private Color MenuTextColor(float alpha)
    {
        var brightness = Mathf.Clamp(menuTextBrightness, 0.55f, 1f);
        return new Color(brightness, brightness, brightness, alpha);
    }

    private static Color Opaque(Color color)
    {
        color.a = 1f;
        return color;
    }

    internal static Color WithAlpha(Color color, float alpha)
    {
        // The alpha is clamped: 1.3 becomes 1 and -0.2 becomes 0.
        color.a = Mathf.Clamp01(alpha);
        return color;
    }

    private static Color Darken(Color color, float amount)
    {
        var t = Mathf.Clamp01(amount);
        // Each RGB channel is scaled by 1 - amount, with amount clamped to the 0 to 1 range. Alpha
        // is unchanged.
        return new Color(color.r * (1f - t), color.g * (1f - t), color.b * (1f - t), color.a);
    }

    private static Color Lighten(Color color, float amount)
    {
        var t = Mathf.Clamp01(amount);
        // Each RGB channel is moved toward white by the clamped amount: 0.5 with an amount of 0.2
        // gives 0.6. Alpha is unchanged.
        return new Color(
            Mathf.Lerp(color.r, 1f, t),
            Mathf.Lerp(color.g, 1f, t),
            Mathf.Lerp(color.b, 1f, t),
            color.a);
    }

    private static bool ContainsAny(string value, params string[] needles)
    {
        // A null or empty value, or a null array, gives false. Empty needles are skipped, so they
        // never match.
        if (string.IsNullOrEmpty(value) || needles == null)
        {
            return false;
        }

        for (var i = 0; i < needles.Length; i++)
        {
            if (!string.IsNullOrEmpty(needles[i])
                && value.IndexOf(needles[i], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    private static bool StartsWithAny(string value, params string[] prefixes)
    {
        if (string.IsNullOrEmpty(value) || prefixes == null)
        {
            return false;
        }

        for (var i = 0; i < prefixes.Length; i++)
        {
            // Matching mirrors ContainsAny, but only at the start of the string and ignoring case.
            if (!string.IsNullOrEmpty(prefixes[i])
                && value.StartsWith(prefixes[i], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private void SetPassthroughEnabledFromUi(bool enabled)
    {
        // The request is recorded first, so IsPassthroughEnabled can fall back to it when neither
        // XR component exists.
        editObjectsPassthroughRequested = enabled;
        xrBootstrap?.SetPassthroughEnabled(enabled);
        questRig?.SetPassthroughEnabled(enabled);

        if (passthroughToggle != null)
        {
            // Both passthrough toggles are updated silently, so they agree without re-entering
            // this handler.
            passthroughToggle.SetIsOnWithoutNotify(enabled);
        }

        if (editObjectsPassthroughToggle != null)
        {
            editObjectsPassthroughToggle.SetIsOnWithoutNotify(enabled);
        }

        // Background controls are refreshed last, after the new state has been applied.
        ApplyEditObjectsBackgroundControlsVisibility();
    }

    private bool IsPassthroughEnabled()
    {
        // The passthrough state is read from the bootstrap first, then the rig, and finally the
        // last value the UI requested.
        if (xrBootstrap != null)
        {
            return xrBootstrap.IsPassthroughEnabled();
        }

        if (questRig != null)
        {
            return questRig.IsPassthroughEnabled();
        }

        return editObjectsPassthroughRequested;
    }

    private void OnFocusViewToggled(bool enabled)
    {
        focusViewController?.SetFocusView(enabled);
    }

    private void OnMultiShapeModeToggled(bool enabled)
    {
        if (geometryManager == null)
        {
            UnityEngine.Debug.LogWarning("UIManager: geometryManager is not assigned.");
            return;
        }

        geometryManager.SetMultiShapeMode(enabled);

        if (multiShapeModeToggle != null)
        {
            // The toggle shows the mode the geometry reports after the call, not the requested
            // value, so it matches the geometry even if the two differ.
            multiShapeModeToggle.SetIsOnWithoutNotify(geometryManager.IsMultiShapeModeEnabled());
        }

        SyncShapeDialValuesFromGeometry();
        VrQuickMenuController.NotifyWorldMenuLayoutChanged();
    }

    /// <summary>
    /// The button path passes the field's text through as it is, including blank text.
    /// </summary>
    private void ApplyGraphCustomExpressionFromInput()
    {
        if (graphCustomExpressionInput == null)
        {
            UnityEngine.Debug.LogWarning("UIManager: graphCustomExpressionInput is not assigned.");
            return;
        }

        graphWorkspaceController?.ApplyCustomFunctionExpression(graphCustomExpressionInput.text);
    }

    private void OnGraphCustomExpressionInputSubmitted(string expression)
    {
        // The submit path ignores blank or whitespace-only expressions.
        if (string.IsNullOrWhiteSpace(expression))
        {
            return;
        }

        graphWorkspaceController?.ApplyCustomFunctionExpression(expression);
    }

    private void ImportLatestCustomShape()
    {
        if (customShapeUploadLab == null)
        {
            ShowMessage("Custom shape upload lab is not configured.");
            return;
        }

        // Dials are re-synced and world menus notified only when the import reports success.
        if (customShapeUploadLab.ImportLatestShapeFile(false, true))
        {
            SyncShapeDialValuesFromGeometry();
            VrQuickMenuController.NotifyWorldMenuLayoutChanged();
        }
    }

    private void ReapplyLastCustomShape()
    {
        if (customShapeUploadLab == null)
        {
            ShowMessage("Custom shape upload lab is not configured.");
            return;
        }

        // As with import, the re-sync and layout notification run only when the reapply returns
        // true.
        if (customShapeUploadLab.ReapplyLastImportedShape())
        {
            SyncShapeDialValuesFromGeometry();
            VrQuickMenuController.NotifyWorldMenuLayoutChanged();
        }
    }

    private void OpenCustomShapeFolder()
    {
        if (customShapeUploadLab == null)
        {
            ShowMessage("Custom shape upload lab is not configured.");
            return;
        }

        customShapeUploadLab.OpenUploadFolderInFileBrowser(true);
    }
}
