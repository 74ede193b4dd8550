/*
 * Builds and animates a five-step "first steps" guide panel inside the intro's modal root.
 * BuildContextGuideIfNeeded creates the panel, its texts, two joystick icons and a callout layer
 * (two lines, a pulsing circle and two outlined highlights) once, then hides it.
 * ApplyContextGuideStep fills in the texts and the menu state for one step. UpdateContextGuide,
 * driven by unscaled time, finds that step's on-screen targets on every call and animates the
 * callouts toward them. Scene references are looked up lazily by ResolveContextGuideReferences and
 * shared by all of these methods.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class SelbeDexStartupIntro : MonoBehaviour
{
    /// <summary>
    /// Runs only while the modal root exists. Panel size has a floor of 560 by 420. For
    /// contextGuideModalSize (500, 600) the panel is 560 by 600, halfHeight is 300 and contentWidth
    /// is max(420, 560 - 88) = 472. Vertical positions below are offsets from halfHeight, so they
    /// stay at the same distance from the top edge whatever the height.
    /// </summary>
    private void BuildContextGuideIfNeeded()
    {
        // If the flag is set but the root has since been destroyed, Unity's null check fails and
        // the whole panel is built again.
        if (contextGuideBuilt && contextGuideRoot != null) return;
        // Without a modal root nothing is created and the built flag stays false, so a later call
        // can try again.
        if (modalRoot == null) return;

        ResolveContextGuideReferences();

        Vector2 panelSize = new Vector2(Mathf.Max(560f, contextGuideModalSize.x), Mathf.Max(420f, contextGuideModalSize.y));
        float halfHeight = panelSize.y * 0.5f;
        float contentWidth = Mathf.Max(420f, panelSize.x - 88f);

        contextGuideRoot = CreateDemoImage(
            modalRoot,
            "ContextGuidePanel",
            Vector2.zero,
            panelSize,
            contextGuidePanelColor);
        contextGuidePanelImage = contextGuideRoot.GetComponent<Image>();
        if (contextGuidePanelImage != null)
        {
            // The panel image is excluded from UI raycasts, so it does not catch pointer hits
            // meant for controls underneath it.
            contextGuidePanelImage.raycastTarget = false;
            contextGuidePanelImage.color = contextGuidePanelColor;
        }

        // Thin accent bar 25 units below the top edge and 56 units narrower than the panel.
        // UpdateContextGuide later pulses its alpha.
        contextGuideAccentImage = CreateDemoImage(
            contextGuideRoot,
            "ContextGuideAccent",
            new Vector2(0f, halfHeight - 25f),
            new Vector2(panelSize.x - 56f, 4f),
            contextGuideAccentColor).GetComponent<Image>();

        CreateDemoText(
            contextGuideRoot,
            "ContextGuideEyebrow",
            new Vector2(0f, halfHeight - 68f),
            new Vector2(contentWidth, 28f),
            "FIRST STEPS",
            18,
            new Color(contextGuideSecondaryAccentColor.r, contextGuideSecondaryAccentColor.g, contextGuideSecondaryAccentColor.b, 0.9f),
            TextAlignmentOptions.Center);

        // ConfigureGuideText lets the title auto-size between 28 and 38 so that long step titles
        // still fit the 56-unit-high box.
        contextGuideTitleText = CreateDemoText(
            contextGuideRoot,
            "ContextGuideTitle",
            new Vector2(0f, halfHeight - 120f),
            new Vector2(contentWidth, 56f),
            contextGuideWelcomeTitle,
            36,
            new Color(0.96f, 0.99f, 0.97f, 0.98f),
            TextAlignmentOptions.Center);
        ConfigureGuideText(contextGuideTitleText, 36f, 28f, 38f, -2f);

        // Starts empty. ApplyContextGuideStep writes the body for each step.
        contextGuideBodyText = CreateDemoText(
            contextGuideRoot,
            "ContextGuideBody",
            new Vector2(0f, 48f),
            new Vector2(contentWidth - 24f, 142f),
            string.Empty,
            25,
            new Color(0.86f, 0.91f, 0.88f, 0.96f),
            TextAlignmentOptions.Center);
        ConfigureGuideText(contextGuideBodyText, 25f, 19f, 26f, -1f);

        // Translucent bubble holding both stick icons. ApplyContextGuideStep activates it only on
        // step 3.
        contextGuideJoystickRoot = CreateDemoImage(
            contextGuideRoot,
            "ContextGuideJoystickBubble",
            new Vector2(0f, -78f),
            new Vector2(388f, 126f),
            new Color(0.01f, 0.015f, 0.018f, 0.34f));

        // The stick transforms and their centre positions are returned through out parameters into
        // fields, so other methods can reach them later.
        BuildGuideJoystickIcon(contextGuideJoystickRoot, new Vector2(-92f, 0f), "L", out contextGuideLeftStick, out contextGuideLeftStickKnob, out contextGuideLeftStickBasePosition);
        BuildGuideJoystickIcon(contextGuideJoystickRoot, new Vector2(92f, 0f), "R", out contextGuideRightStick, out contextGuideRightStickKnob, out contextGuideRightStickBasePosition);

        // Created after the texts, and then moved below them in draw order by
        // PlaceContextGuideCalloutsBehindText.
        contextGuideCalloutLayer = CreateContextGuideCalloutLayer();
        // These endpoints are only initial values. UpdateContextGuide recomputes both lines on
        // every update.
        contextGuideLineA = CreateLine(contextGuideCalloutLayer, "ContextGuideLineA", new Vector2(-250f, 68f), new Vector2(-430f, 118f), 4.5f, contextGuideAccentColor);
        contextGuideLineB = CreateLine(contextGuideCalloutLayer, "ContextGuideLineB", new Vector2(220f, 28f), new Vector2(430f, 70f), 3.5f, contextGuideSecondaryAccentColor);
        contextGuideTargetPulse = CreateGuideCircle(contextGuideCalloutLayer, "ContextGuideTargetPulse", new Vector2(-430f, 118f), new Vector2(34f, 34f), new Color(contextGuideAccentColor.r, contextGuideAccentColor.g, contextGuideAccentColor.b, 0.22f));
        contextGuideHighlightA = CreateGuideHighlight(contextGuideCalloutLayer, "ContextGuideHighlightA", contextGuideAccentColor, out contextGuideHighlightAImage);
        contextGuideHighlightB = CreateGuideHighlight(contextGuideCalloutLayer, "ContextGuideHighlightB", contextGuideSecondaryAccentColor, out contextGuideHighlightBImage);

        // The step counter and the hint sit 34 units above the bottom edge, at the left and right
        // sides. Their text is replaced per step.
        contextGuideStepText = CreateDemoText(
            contextGuideRoot,
            "ContextGuideStep",
            new Vector2(-panelSize.x * 0.5f + 86f, -halfHeight + 34f),
            new Vector2(180f, 32f),
            "1 / 5",
            18,
            new Color(0.73f, 0.8f, 0.78f, 0.92f),
            TextAlignmentOptions.Left);
        ConfigureGuideText(contextGuideStepText, 18f, 14f, 18f, 0f);

        contextGuideHintText = CreateDemoText(
            contextGuideRoot,
            "ContextGuideHint",
            new Vector2(panelSize.x * 0.5f - 290f, -halfHeight + 34f),
            new Vector2(Mathf.Max(360f, panelSize.x - 260f), 34f),
            "Space / A: next    Esc or hold A+X: close",
            18,
            new Color(0.82f, 0.78f, 0.66f, 0.9f),
            TextAlignmentOptions.Right);
        ConfigureGuideText(contextGuideHintText, 18f, 14f, 18f, 0f);

        // The flag is set before hiding. Hiding also restores any starter shape the guide hid, and
        // deactivates the panel and the callout layer.
        contextGuideBuilt = true;
        SetContextGuideVisible(false);
    }

    /// <summary>
    /// Draws a 74-unit base disc and a 36-unit knob at the same centre. The knob is created second,
    /// so it renders on top. A "&lt;label&gt; stick" caption sits 48 units below.
    /// </summary>
    private void BuildGuideJoystickIcon(
        RectTransform parent,
        Vector2 center,
        string label,
        out RectTransform stickRoot,
        out RectTransform stickKnob,
        out Vector2 basePosition)
    {
        stickRoot = CreateGuideCircle(parent, "Joystick" + label + "Base", center, new Vector2(74f, 74f), new Color(0.1f, 0.14f, 0.15f, 0.94f));
        stickKnob = CreateGuideCircle(parent, "Joystick" + label + "Knob", center, new Vector2(36f, 36f), contextGuideAccentColor);
        basePosition = center;
        ConfigureGuideText(CreateDemoText(parent, "Joystick" + label + "Label", center + new Vector2(0f, -48f), new Vector2(90f, 24f), label + " stick", 16, new Color(0.88f, 0.94f, 0.91f, 0.94f), TextAlignmentOptions.Center), 16f, 12f, 16f, 0f);
    }

    /// <summary>
    /// The layer stretches over its whole parent: anchors run from 0 to 1 and the offsets are zero.
    /// Callout coordinates are therefore local to the panel rect, or to the modal root when there
    /// is no panel yet.
    /// </summary>
    private RectTransform CreateContextGuideCalloutLayer()
    {
        RectTransform layerParent = contextGuideRoot != null ? contextGuideRoot : modalRoot;
        if (layerParent == null) layerParent = modalRoot;

        GameObject layerObject = new GameObject("ContextGuideCalloutLayer");
        layerObject.transform.SetParent(layerParent, false);
        RectTransform layer = layerObject.AddComponent<RectTransform>();
        layer.anchorMin = Vector2.zero;
        layer.anchorMax = Vector2.one;
        layer.pivot = new Vector2(0.5f, 0.5f);
        layer.offsetMin = Vector2.zero;
        layer.offsetMax = Vector2.zero;
        // Draw order is set at creation, and set again each time the guide is shown.
        PlaceContextGuideCalloutsBehindText(layer);
        return layer;
    }

    /// <summary>
    /// Starts at zero size in the centre. The fill is the colour at 10% alpha, and an outline at
    /// 92% alpha, offset 3 right and 3 down, gives the visible border. Sizing and placement are
    /// left to UpdateGuideHighlight.
    /// </summary>
    private RectTransform CreateGuideHighlight(RectTransform parent, string name, Color color, out Image image)
    {
        RectTransform highlight = CreateDemoImage(parent, name, Vector2.zero, Vector2.zero, WithAlpha(color, 0.10f));
        image = highlight != null ? highlight.GetComponent<Image>() : null;
        if (image != null) image.raycastTarget = false;
        if (highlight != null)
        {
            Outline outline = highlight.gameObject.AddComponent<Outline>();
            outline.effectColor = WithAlpha(color, 0.92f);
            outline.effectDistance = new Vector2(3f, -3f);
        }
        return highlight;
    }

    /// <summary>
    /// Gives the image the shared generated disc sprite. preserveAspect keeps it round if the size
    /// is not square, and raycasts are turned off so it never blocks input.
    /// </summary>
    private static RectTransform CreateGuideCircle(RectTransform parent, string name, Vector2 anchoredPosition, Vector2 size, Color color)
    {
        RectTransform circle = CreateDemoImage(parent, name, anchoredPosition, size, color);
        Image image;
        if (circle != null && circle.TryGetComponent(out image))
        {
            image.sprite = ResolveGuideCircleSprite();
            image.preserveAspect = true;
            image.raycastTarget = false;
        }
        return circle;
    }

    /// <summary>
    /// Creates the disc once and caches it in a static field shared by every instance. Alpha is
    /// clamp01(31 - distance + 1). Pixels up to 31 from the centre (31.5, 31.5) are opaque, one at
    /// 31.5 is half transparent, and from 32 outward they are clear. This gives a one-pixel soft
    /// edge.
    /// </summary>
    private static Sprite ResolveGuideCircleSprite()
    {
        if (guideCircleSprite != null) return guideCircleSprite;

        Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        // HideAndDontSave keeps the generated texture out of the hierarchy and out of scene saves.
        texture.hideFlags = HideFlags.HideAndDontSave;
        Vector2 center = new Vector2(31.5f, 31.5f);
        float radius = 31f;
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center);
                float alpha = Mathf.Clamp01(radius - distance + 1f);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        // No mipmaps are rebuilt, and makeNoLongerReadable drops the CPU copy, so SetPixel can't
        // be used on this texture afterwards.
        texture.Apply(false, true);
        guideCircleSprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        guideCircleSprite.hideFlags = HideFlags.HideAndDontSave;
        return guideCircleSprite;
    }

    /// <summary>
    /// Auto-sizing starts at fontSize and may shrink or grow the text between the min and max
    /// sizes. Rich text must stay on because GuideTerm embeds color tags. A null text is ignored.
    /// </summary>
    private static void ConfigureGuideText(TMP_Text text, float fontSize, float minFontSize, float maxFontSize, float lineSpacing)
    {
        if (text == null) return;
        text.enableAutoSizing = true;
        text.richText = true;
        text.fontSize = fontSize;
        text.fontSizeMin = minFontSize;
        text.fontSizeMax = maxFontSize;
        text.characterSpacing = 0f;
        text.lineSpacing = lineSpacing;
        text.enableWordWrapping = true;
    }

    /// <summary>
    /// Showing raises the root canvas priority and moves the panel to the last sibling, so it draws
    /// above the other modal children. Hiding restores a starter shape the guide may have hidden.
    /// The callout layer is re-sorted behind the text on every show.
    /// </summary>
    private void SetContextGuideVisible(bool visible)
    {
        if (visible)
        {
            ApplyRootCanvasPriority();
        }
        else
        {
            RestoreContextGuideHiddenStarterShape();
        }

        if (contextGuideRoot != null)
        {
            contextGuideRoot.gameObject.SetActive(visible);
            if (visible) contextGuideRoot.SetAsLastSibling();
        }
        if (contextGuideCalloutLayer != null)
        {
            contextGuideCalloutLayer.gameObject.SetActive(visible);
            if (visible) PlaceContextGuideCalloutsBehindText();
        }
    }

    private void PlaceContextGuideCalloutsBehindText()
    {
        PlaceContextGuideCalloutsBehindText(contextGuideCalloutLayer);
    }

    /// <summary>
    /// When the layer is a child of the panel, it moves to one slot before the lowest text sibling.
    /// At build time the order is accent 0, eyebrow 1, title 2, body 3, joystick 4, layer 5; the
    /// minimum is the title at 2, so the layer goes to index 1. It then draws above the accent bar
    /// but below the eyebrow, the texts and the joystick bubble. If no text exists it goes to index
    /// 0. Under the modal root it becomes the first sibling.
    /// </summary>
    private void PlaceContextGuideCalloutsBehindText(RectTransform layer)
    {
        if (layer == null) return;

        if (contextGuideRoot != null && layer.parent == contextGuideRoot)
        {
            int firstVisualTextIndex = int.MaxValue;
            if (contextGuideTitleText != null) firstVisualTextIndex = Mathf.Min(firstVisualTextIndex, contextGuideTitleText.transform.GetSiblingIndex());
            if (contextGuideBodyText != null) firstVisualTextIndex = Mathf.Min(firstVisualTextIndex, contextGuideBodyText.transform.GetSiblingIndex());
            if (contextGuideStepText != null) firstVisualTextIndex = Mathf.Min(firstVisualTextIndex, contextGuideStepText.transform.GetSiblingIndex());
            if (contextGuideHintText != null) firstVisualTextIndex = Mathf.Min(firstVisualTextIndex, contextGuideHintText.transform.GetSiblingIndex());

            int targetIndex = firstVisualTextIndex == int.MaxValue ? 0 : Mathf.Max(0, firstVisualTextIndex - 1);
            layer.SetSiblingIndex(targetIndex);
            return;
        }

        layer.SetAsFirstSibling();
    }

    /// <summary>
    /// Clamps the step to 0..4, so 7 is treated as the final step: it takes the default case, shows
    /// "5 / 5" and the hint "finish". Steps 0 to 2 keep the starter shape hidden. Step 3 restores
    /// and loads it, and step 4 restores it. Steps 0 and 1 open category 0 with its first section
    /// expanded, step 4 opens it collapsed, and steps 2 and 3 leave the menu as it is.
    /// </summary>
    private void ApplyContextGuideStep(int stepIndex)
    {
        contextGuideStepIndex = Mathf.Clamp(stepIndex, 0, 4);
        ResolveContextGuideReferences();

        bool showJoysticks = contextGuideStepIndex == 3;
        if (contextGuideJoystickRoot != null) contextGuideJoystickRoot.gameObject.SetActive(showJoysticks);

        switch (contextGuideStepIndex)
        {
            case 0:
                HideContextGuideStarterShapeUntilTesseractStep();
                SelectGuideCategory(0, true);
                SetGuideText(
                    contextGuideWelcomeTitle,
                    "Use the " + GuideTerm("Shapes", contextGuideAccentColor) +
                    " panel to add higher-dimensional objects. Start in " + GuideTerm("Polytopes", contextGuideSecondaryAccentColor) +
                    ", where the tesseract and the other 4D solids live.");
                break;
            case 1:
                HideContextGuideStarterShapeUntilTesseractStep();
                SelectGuideCategory(0, true);
                SetGuideText(
                    "Open Sections",
                    "Press " + GuideTerm("A", contextGuideAccentColor) + " to open a menu section. Press " + GuideTerm("B", contextGuideSecondaryAccentColor) + " to close it when you want more room to see the shape.");
                break;
            case 2:
                HideContextGuideStarterShapeUntilTesseractStep();
                SetGuideText(
                    "Show Or Hide The Menu",
                    GuideTerm("Y", contextGuideAccentColor) + " closes and opens the main menu whenever you want clear space around the object.");
                break;
            case 3:
                RestoreContextGuideHiddenStarterShape();
                EnsureContextGuideStarterShapeLoaded();
                SetGuideText(
                    "Load And Explore",
                    "Open " + GuideTerm("Shapes", contextGuideAccentColor) +
                    " to load a " + GuideTerm("tesseract", contextGuideSecondaryAccentColor) +
                    " or any other object. Then use your " + GuideTerm("joysticks", contextGuideSecondaryAccentColor) + " to rotate it, and click the sticks to change dimension pairs.");
                break;
            default:
                RestoreContextGuideHiddenStarterShape();
                SelectGuideCategory(0, false);
                SetGuideText(
                    "Edit And Automate",
                    "Use " + GuideTerm("Edit Objects", contextGuideAccentColor) +
                    " for color, size, motion, textures, and variations. Try the " + GuideTerm("Automations beta", contextGuideSecondaryAccentColor) + " when you want shapes to move on their own.");
                break;
        }

        // The total of 5 matches the clamp range 0..4.
        if (contextGuideStepText != null) contextGuideStepText.text = string.Format("{0} / {1}", contextGuideStepIndex + 1, 5);
        if (contextGuideHintText != null)
        {
            contextGuideHintText.text = contextGuideStepIndex == 4
                ? "Space / A: finish    Esc or hold A+X: close"
                : "Space / A: next    Esc or hold A+X: close";
        }
    }

    private void SetGuideText(string title, string body)
    {
        if (contextGuideTitleText != null) contextGuideTitleText.text = title;
        if (contextGuideBodyText != null) contextGuideBodyText.text = body;
    }

    /// <summary>
    /// Wraps the text in a TextMeshPro color tag using only RGB, so the colour's alpha is dropped.
    /// Pure red gives "&lt;color=#FF0000&gt;Shapes&lt;/color&gt;".
    /// </summary>
    private static string GuideTerm(string text, Color color)
    {
        return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
    }

    /// <summary>
    /// The expand flag is set on the controller before SelectCategory runs, so it is in place
    /// during that selection. Nothing happens when no controller can be found.
    /// </summary>
    private void SelectGuideCategory(int index, bool expandFirstSection)
    {
        ResolveContextGuideReferences();
        if (categoryTabController == null) return;
        categoryTabController.expandFirstVisibleSectionOnSelect = expandFirstSection;
        categoryTabController.SelectCategory(index);
    }

    /// <summary>
    /// Clears the expand flag. SelectCategory(0) runs only if another tab is currently selected.
    /// </summary>
    private void RestoreContextGuideMenuDefault()
    {
        ResolveContextGuideReferences();
        if (categoryTabController == null) return;
        categoryTabController.expandFirstVisibleSectionOnSelect = false;
        if (categoryTabController.SelectedCategoryIndex != 0) categoryTabController.SelectCategory(0);
    }

    /// <summary>
    /// Selects the shape the geometry manager reports as current. Nothing happens if there is no
    /// manager or no shape.
    /// </summary>
    private void SelectCurrentShapeForGuide()
    {
        ResolveContextGuideReferences();
        if (geometryManager == null) return;
        GameObject shape = geometryManager.GetCurrentShape();
        if (shape != null) geometryManager.TrySelectShape(shape, false);
    }

    /// <summary>
    /// Fills only the references that are still null. The UI manager's own fields are preferred,
    /// and a scene-wide search that includes inactive objects is the fallback. Each reference that
    /// stays null costs another search on every call, and callers invoke this often.
    /// </summary>
    private void ResolveContextGuideReferences()
    {
        if (uiManager == null) uiManager = FindObjectOfType<UIManager>(true);
        if (categoryTabController == null && uiManager != null) categoryTabController = uiManager.categoryTabController;
        if (geometryManager == null && uiManager != null) geometryManager = uiManager.geometryManager;
        if (vrQuickMenu == null) vrQuickMenu = FindObjectOfType<VrQuickMenuController>(true);
        if (geometryManager == null) geometryManager = FindObjectOfType<GeometryManager>(true);
        if (categoryTabController == null) categoryTabController = FindObjectOfType<SidebarCategoryTabController>(true);
    }

    /// <summary>
    /// Needs an active guide and a built panel. pulse = t * 2.8, so pulseHalf cycles from 0 to 1
    /// about every 2.24 seconds. At t = 0, pulseHalf is 0.5, line A alpha is 0.59 and width 4.5,
    /// and line B alpha is 0.45. A and B run in opposite phase.
    /// </summary>
    private void UpdateContextGuide(float unscaledTime)
    {
        if (!contextGuideActive || contextGuideRoot == null) return;

        // For steps 0 to 2 the starter shape is hidden again on every update, not only when the
        // step changes.
        if (contextGuideStepIndex < 3) HideContextGuideStarterShapeUntilTesseractStep();

        ResolveContextGuideLineAnchors(
            contextGuideStepIndex,
            out Vector2 labelA,
            out Vector2 targetDefaultA,
            out Vector2 labelB,
            out Vector2 targetDefaultB,
            out Vector2 pulseDefault);

        // The default anchors are panel-local and are converted into callout-layer space. Resolved
        // target centres are used as callout-layer positions directly.
        Vector2 startA = PanelLocalToCalloutLocal(labelA);
        Vector2 startB = PanelLocalToCalloutLocal(labelB);
        Vector2 endA = PanelLocalToCalloutLocal(targetDefaultA);
        Vector2 endB = PanelLocalToCalloutLocal(targetDefaultB);
        Vector2 pulsePosition = PanelLocalToCalloutLocal(pulseDefault);
        ResolveContextGuideTargets(contextGuideStepIndex, out GuideTarget targetA, out GuideTarget targetB);
        // A valid first target replaces both the default end of line A and the pulse position.
        if (targetA.valid)
        {
            endA = targetA.center;
            pulsePosition = targetA.center;
        }
        if (targetB.valid) endB = targetB.center;
        float pulse = unscaledTime * 2.8f;
        float pulseHalf = 0.5f + Mathf.Sin(pulse) * 0.5f;
        float alphaA = Mathf.Lerp(0.26f, 0.92f, pulseHalf);
        float alphaB = Mathf.Lerp(0.16f, 0.74f, 1f - pulseHalf);
        // A small wobble of up to 6 units in x and 4 in y. Line A's start moves with 35% of it and
        // line B's start moves the opposite way with 24%.
        Vector2 drift = new Vector2(Mathf.Sin(pulse * 0.73f) * 6f, Mathf.Cos(pulse * 0.59f) * 4f);
        if (contextGuideLineA != null) contextGuideLineA.gameObject.SetActive(true);
        // Line A is always shown. Line B is shown only when a second target resolved, and steps 2
        // and 3 never set one.
        if (contextGuideLineB != null) contextGuideLineB.gameObject.SetActive(targetB.valid);
        UpdateLine(contextGuideLineA, startA + drift * 0.35f, endA, Mathf.Lerp(3f, 6f, pulseHalf));
        if (targetB.valid) UpdateLine(contextGuideLineB, startB - drift * 0.24f, endB, Mathf.Lerp(2f, 4.5f, 1f - pulseHalf));
        SetLineColor(contextGuideLineA, WithAlpha(contextGuideAccentColor, alphaA));
        SetLineColor(contextGuideLineB, WithAlpha(contextGuideSecondaryAccentColor, alphaB));

        // The circle scales between 0.86 and 1.24 and fades between 16% and 42% alpha, in step
        // with line A.
        if (contextGuideTargetPulse != null)
        {
            contextGuideTargetPulse.anchoredPosition = pulsePosition;
            float scale = Mathf.Lerp(0.86f, 1.24f, pulseHalf);
            contextGuideTargetPulse.localScale = new Vector3(scale, scale, 1f);
            Image pulseImage;
            if (contextGuideTargetPulse.TryGetComponent(out pulseImage)) pulseImage.color = WithAlpha(contextGuideAccentColor, Mathf.Lerp(0.16f, 0.42f, pulseHalf));
        }
        UpdateGuideHighlight(contextGuideHighlightA, contextGuideHighlightAImage, targetA, contextGuideAccentColor, pulseHalf);
        // Highlight B uses the inverted phase, so it brightens as A dims.
        UpdateGuideHighlight(contextGuideHighlightB, contextGuideHighlightBImage, targetB, contextGuideSecondaryAccentColor, 1f - pulseHalf);
        if (contextGuideAccentImage != null) contextGuideAccentImage.color = WithAlpha(contextGuideAccentColor, Mathf.Lerp(0.5f, 0.98f, pulseHalf));
        // The panel colour is reapplied on every update.
        if (contextGuidePanelImage != null) contextGuidePanelImage.color = contextGuidePanelColor;
        UpdateContextGuideJoysticks(unscaledTime);
    }

    /// <summary>
    /// Both targets default to None, so any lookup that fails leaves that callout on its default
    /// anchor. ForceUpdateCanvases makes layout positions current before the rects are read. Most
    /// lookups have a fallback: a section header falls back to a tab, a header object to the menu
    /// frame, an edit button to the automation toggle.
    /// </summary>
    private void ResolveContextGuideTargets(int stepIndex, out GuideTarget targetA, out GuideTarget targetB)
    {
        targetA = GuideTarget.None;
        targetB = GuideTarget.None;
        ResolveContextGuideReferences();
        Canvas.ForceUpdateCanvases();

        switch (stepIndex)
        {
            case 0:
                TryResolveRectTarget(ResolveCategoryTabRect(0), 12f, out targetA);
                if (!TryResolveRectTarget(ResolveSectionHeaderRect("Polytopes"), 14f, out targetB))
                    TryResolveRectTarget(uiManager != null && uiManager.tesseractButton != null ? uiManager.tesseractButton.transform as RectTransform : null, 12f, out targetB);
                break;
            case 1:
                if (!TryResolveRectTarget(ResolveSectionHeaderRect("Polytopes"), 14f, out targetA))
                    TryResolveRectTarget(ResolveCategoryTabRect(0), 12f, out targetA);
                TryResolveRectTarget(uiManager != null && uiManager.tesseractButton != null ? uiManager.tesseractButton.transform as RectTransform : null, 12f, out targetB);
                break;
            case 2:
                if (!TryResolveRectTarget(ResolveNamedRectTransform("FeatureModeHeader"), 10f, out targetA))
                    TryResolveRectTarget(ResolveNamedRectTransform("MenuPanelFrame"), 10f, out targetA);
                break;
            case 3:
                EnsureContextGuideStarterShapeLoaded();
                TryResolveCurrentShapeTarget(out targetA);
                break;
            default:
                TryResolveRectTarget(ResolveCategoryTabRect(1), 12f, out targetA);
                if (!TryResolveRectTarget(uiManager != null && uiManager.openEditObjectsFromMainMenuButton != null ? uiManager.openEditObjectsFromMainMenuButton.transform as RectTransform : null, 12f, out targetB))
                    TryResolveRectTarget(uiManager != null && uiManager.automationPanelToggleButton != null ? uiManager.automationPanelToggleButton.transform as RectTransform : null, 12f, out targetB);
                break;
        }
    }

    /// <summary>
    /// Returns null for a missing controller or tab list, an index out of range, or a tab without a
    /// button.
    /// </summary>
    private RectTransform ResolveCategoryTabRect(int index)
    {
        if (categoryTabController == null || categoryTabController.tabs == null || index < 0 || index >= categoryTabController.tabs.Count) return null;
        Button button = categoryTabController.tabs[index]?.button;
        return button != null ? button.transform as RectTransform : null;
    }

    /// <summary>
    /// Matches headers by a case-insensitive substring, so "Polytopes" also matches a title such as
    /// "4D Polytopes". Returns the first match whose header is active in the hierarchy and skips
    /// inactive ones.
    /// </summary>
    private RectTransform ResolveSectionHeaderRect(string title)
    {
        if (categoryTabController == null || categoryTabController.accordion == null || categoryTabController.accordion.sections == null) return null;
        for (int i = 0; i < categoryTabController.accordion.sections.Count; i++)
        {
            SidebarAccordionController.Section section = categoryTabController.accordion.sections[i];
            if (section == null || section.headerButton == null || string.IsNullOrEmpty(section.title) ||
                section.title.IndexOf(title, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            RectTransform rect = section.headerButton.transform as RectTransform;
            if (rect != null && rect.gameObject.activeInHierarchy) return rect;
        }
        return null;
    }

    /// <summary>
    /// Looks up an object by name through GameObject.Find, which only finds active objects. Returns
    /// null if the match has no RectTransform.
    /// </summary>
    private static RectTransform ResolveNamedRectTransform(string objectName)
    {
        if (string.IsNullOrEmpty(objectName)) return null;
        GameObject gameObject = GameObject.Find(objectName);
        return gameObject != null ? gameObject.transform as RectTransform : null;
    }

    /// <summary>
    /// Joins the bounds of every enabled renderer that is active in the hierarchy. Without any, it
    /// uses the shape's position. Returns false when the centre can't be converted into callout
    /// space.
    /// </summary>
    private bool TryResolveCurrentShapeTarget(out GuideTarget target)
    {
        target = GuideTarget.None;

        GameObject shape = geometryManager != null ? geometryManager.GetCurrentShape() : null;
        if (shape == null) return false;

        Bounds bounds = default;
        bool hasBounds = false;
        Renderer[] renderers = shape.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            if (!hasBounds)
            {
                bounds = renderer.bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        Vector3 center = hasBounds ? bounds.center : shape.transform.position;
        if (!TryWorldPointToCalloutLocal(center, ResolveCanvasForTransform(shape.transform), out Vector2 local)) return false;
        // The radius is 2.4 times the projected distance from the centre to the top of the bounds,
        // clamped to 58..180. A distance of 40 gives 96 and a distance of 20 gives 58. The default
        // is 76 when there are no bounds or the edge can't be converted.
        float radius = 76f;
        if (hasBounds)
        {
            // Half-height has a floor of 0.08, so a flat shape still has a measurable edge.
            Vector3 edge = center + Vector3.up * Mathf.Max(bounds.extents.y, 0.08f);
            if (TryWorldPointToCalloutLocal(edge, ResolveCanvasForTransform(shape.transform), out Vector2 edgeLocal))
                radius = Mathf.Clamp(Vector2.Distance(local, edgeLocal) * 2.4f, 58f, 180f);
        }

        // A square highlight of that radius at the projected centre.
        target = new GuideTarget
        {
            valid = true, center = local, size = new Vector2(radius, radius), highlight = true
        };
        return true;
    }
}
