/*
 * Maps UI rectangles and guide points into the callout layer's local space so guide highlights can
 * frame them, and animates those highlights and the guide's joystick knobs over unscaled time.
 * Screen position is the common ground: a world point is projected through its own canvas's
 * camera, then unprojected into the callout layer through that layer's camera. The text helpers
 * choose keyboard or controller wording and place the launch, controls-demo and safety text
 * blocks. The controls demo is built on demand, rebuilt when the input mode changes, and torn down
 * in a set order. Its tesseract preview is rendered offscreen into a RenderTexture, with
 * hand-drawn projected lines used when that preview is not ready.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class SelbeDexStartupIntro : MonoBehaviour
{
    /// <summary>
    /// Takes the axis-aligned bounds of the rect's corners in callout-layer space, so a rect that
    /// is rotated or sits on another canvas still gets a box that covers it. Returns false, with
    /// GuideTarget.None, when the rect is null or inactive in the hierarchy, when there is no
    /// callout layer, or when no corner can be converted.
    /// </summary>
    private bool TryResolveRectTarget(RectTransform rect, float padding, out GuideTarget target)
    {
        target = GuideTarget.None;
        if (rect == null || !rect.gameObject.activeInHierarchy || contextGuideCalloutLayer == null)
        {
            return false;
        }

        // GetWorldCorners fills a caller-supplied array and needs exactly four slots.
        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        // The rect's own canvas decides which camera projects its corners to the screen, so rects
        // on a canvas other than the callout layer's still line up.
        Canvas sourceCanvas = ResolveCanvasForTransform(rect);

        bool hasCorner = false;
        Vector2 min = Vector2.zero;
        Vector2 max = Vector2.zero;
        for (int i = 0; i < corners.Length; i++)
        {
            // A corner that fails to convert is skipped, and the box is built from the corners
            // that do convert.
            if (!TryWorldPointToCalloutLocal(corners[i], sourceCanvas, out Vector2 cornerLocal))
            {
                continue;
            }

            // The first converted corner seeds both min and max, so the Vector2.zero start values
            // never pull the box toward the origin.
            if (!hasCorner)
            {
                min = cornerLocal;
                max = cornerLocal;
                hasCorner = true;
                continue;
            }

            min = Vector2.Min(min, cornerLocal);
            max = Vector2.Max(max, cornerLocal);
        }

        if (!hasCorner)
        {
            return false;
        }

        // Padding is added on both sides and clamped so a negative value cannot shrink the box.
        // For example, corners spanning 100x40 with padding 6 give 112x52. The size is then
        // floored at 24 per axis, so a 10x10 rect with no padding becomes 24x24 around the same
        // center.
        Vector2 measuredSize = max - min + Vector2.one * Mathf.Max(0f, padding * 2f);
        target = new GuideTarget
        {
            valid = true,
            center = (min + max) * 0.5f,
            size = new Vector2(Mathf.Max(24f, measuredSize.x), Mathf.Max(24f, measuredSize.y)),
            highlight = true
        };
        return true;
    }

    /// <summary>
    /// Goes from contextGuideRoot's local space through world space into callout-layer space. It
    /// returns the input unchanged when the root is missing or the conversion fails, which treats
    /// both spaces as the same.
    /// </summary>
    private Vector2 PanelLocalToCalloutLocal(Vector2 panelLocal)
    {
        if (contextGuideRoot == null)
        {
            return panelLocal;
        }

        Vector3 world = contextGuideRoot.TransformPoint(panelLocal);
        // rootCanvas is passed as the source canvas, so the point is projected with that canvas's
        // camera.
        return TryWorldPointToCalloutLocal(world, rootCanvas, out Vector2 local) ? local : panelLocal;
    }

    /// <summary>
    /// Converts in two steps: world to screen through the source canvas's camera, then screen to
    /// callout-layer local through the callout canvas's camera. Each canvas can use a different
    /// render mode.
    /// </summary>
    private bool TryWorldPointToCalloutLocal(Vector3 worldPoint, Canvas sourceCanvas, out Vector2 local)
    {
        local = Vector2.zero;
        if (contextGuideCalloutLayer == null)
        {
            return false;
        }

        Camera sourceCamera = ResolveCanvasCamera(sourceCanvas);
        // rootCanvas takes priority. Otherwise the nearest parent canvas of the callout layer is
        // used.
        Canvas calloutCanvas = rootCanvas != null ? rootCanvas : contextGuideCalloutLayer.GetComponentInParent<Canvas>();
        Camera calloutCamera = ResolveCanvasCamera(calloutCanvas);
        // For overlay canvases the camera here is null, and RectTransformUtility then treats the
        // world position as screen pixels, which is how overlay canvases place their elements.
        Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(sourceCamera, worldPoint);
        // Returns false when the screen ray cannot hit the callout layer's plane, leaving local at
        // zero.
        return RectTransformUtility.ScreenPointToLocalPointInRectangle(
            contextGuideCalloutLayer,
            screenPoint,
            calloutCamera,
            out local);
    }

    /// <summary>
    /// includeInactive is true so a canvas is still found when the object or its parents are
    /// inactive.
    /// </summary>
    private Canvas ResolveCanvasForTransform(Component component)
    {
        return component != null ? component.GetComponentInParent<Canvas>(true) : null;
    }

    /// <summary>
    /// RectTransform derives from Transform, so a call with a RectTransform binds to this overload
    /// rather than the Component one.
    /// </summary>
    private Canvas ResolveCanvasForTransform(Transform transform)
    {
        return transform != null ? transform.GetComponentInParent<Canvas>(true) : null;
    }

    /// <summary>
    /// Overlay canvases return null because RectTransformUtility expects no camera for them. Camera
    /// and world-space canvases use their own worldCamera if set, then referenceCamera, then
    /// Camera.main. A missing canvas skips straight to those fallbacks.
    /// </summary>
    private Camera ResolveCanvasCamera(Canvas canvas)
    {
        if (canvas == null)
        {
            return referenceCamera != null ? referenceCamera : Camera.main;
        }

        if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            return null;
        }

        return canvas.worldCamera != null ? canvas.worldCamera : referenceCamera != null ? referenceCamera : Camera.main;
    }

    /// <summary>
    /// The highlight is shown only for a valid target that asks to be highlighted, and it is
    /// switched off otherwise. Pulse drives both scale (0.98 to 1.04) and alpha (0.06 to 0.18). For
    /// example, pulse 0.5 gives scale 1.01 and alpha 0.12. Lerp clamps its factor, so out-of-range
    /// pulses stay inside these bounds.
    /// </summary>
    private void UpdateGuideHighlight(RectTransform rect, Image image, GuideTarget target, Color color, float pulse)
    {
        if (rect == null)
        {
            return;
        }

        bool visible = target.valid && target.highlight;
        rect.gameObject.SetActive(visible);
        if (!visible)
        {
            return;
        }

        // The center and size come straight from the GuideTarget, which TryResolveRectTarget
        // expresses in callout-layer coordinates.
        rect.anchoredPosition = target.center;
        rect.sizeDelta = target.size;
        float scale = Mathf.Lerp(0.98f, 1.04f, pulse);
        rect.localScale = new Vector3(scale, scale, 1f);
        if (image != null)
        {
            image.color = WithAlpha(color, Mathf.Lerp(0.06f, 0.18f, pulse));
        }
    }

    /// <summary>
    /// Checks activeSelf, not activeInHierarchy, so the knobs keep animating while a parent is
    /// hidden.
    /// </summary>
    private void UpdateContextGuideJoysticks(float unscaledTime)
    {
        if (contextGuideJoystickRoot == null || !contextGuideJoystickRoot.gameObject.activeSelf)
        {
            return;
        }

        // Each axis uses its own frequency and phase, so the left and right knobs trace different
        // looping paths instead of moving in step.
        float leftA = Mathf.Sin(unscaledTime * 3.4f);
        float leftB = Mathf.Cos(unscaledTime * 2.6f);
        float rightA = Mathf.Sin(unscaledTime * 2.7f + 1.1f);
        float rightB = Mathf.Cos(unscaledTime * 3.2f + 0.7f);

        if (contextGuideLeftStickKnob != null)
        {
            // The offset is at most 15 by 12 units for the left knob and 14 by 14 for the right,
            // measured from the stored base positions, so the knobs never drift over time.
            contextGuideLeftStickKnob.anchoredPosition = contextGuideLeftStickBasePosition + new Vector2(leftA * 15f, leftB * 12f);
        }

        if (contextGuideRightStickKnob != null)
        {
            contextGuideRightStickKnob.anchoredPosition = contextGuideRightStickBasePosition + new Vector2(rightA * 14f, rightB * 14f);
        }
    }

    /// <summary>
    /// Color is a struct, so this changes only the parameter copy and the caller's color is left as
    /// it was.
    /// </summary>
    private static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }

    /// <summary>
    /// Returns fixed endpoints for two guide lines, a and b, plus a pulse marker for each guide
    /// step. Steps 0 to 3 are listed explicitly. Any other index, including a negative one, falls
    /// to the default layout, the only case where the pulse sits at bEnd instead of aEnd.
    /// </summary>
    private static void ResolveContextGuideLineAnchors(
        int stepIndex,
        out Vector2 aStart,
        out Vector2 aEnd,
        out Vector2 bStart,
        out Vector2 bEnd,
        out Vector2 pulsePosition)
    {
        switch (stepIndex)
        {
            case 0:
                aStart = new Vector2(-210f, 94f);
                aEnd = new Vector2(-420f, 134f);
                bStart = new Vector2(-150f, 28f);
                bEnd = new Vector2(-420f, 22f);
                pulsePosition = aEnd;
                return;
            case 1:
                aStart = new Vector2(-190f, 58f);
                aEnd = new Vector2(-420f, -18f);
                bStart = new Vector2(160f, 38f);
                bEnd = new Vector2(420f, -18f);
                pulsePosition = aEnd;
                return;
            case 2:
                aStart = new Vector2(180f, 82f);
                aEnd = new Vector2(420f, 150f);
                bStart = new Vector2(190f, 22f);
                bEnd = new Vector2(420f, 60f);
                pulsePosition = aEnd;
                return;
            case 3:
                aStart = new Vector2(190f, 42f);
                aEnd = new Vector2(430f, 86f);
                bStart = new Vector2(0f, -18f);
                bEnd = new Vector2(0f, -126f);
                pulsePosition = aEnd;
                return;
            default:
                aStart = new Vector2(-170f, 68f);
                aEnd = new Vector2(-420f, -132f);
                bStart = new Vector2(170f, 68f);
                bEnd = new Vector2(420f, -132f);
                pulsePosition = bEnd;
                return;
        }
    }

    /// <summary>
    /// The mode is checked on every call, so the text follows a switch between keyboard and
    /// controller input.
    /// </summary>
    private string ResolveContinueHint()
    {
        return ShouldUseDesktopControlsDemo()
            ? "Press Space to continue."
            : "Press A to continue.";
    }

    private string ResolveControlsDemoTitle()
    {
        // In controller mode the title, subtitle and hint come from the component's fields. In
        // desktop mode they are fixed keyboard strings.
        return ShouldUseDesktopControlsDemo() ? "Keyboard Controls" : controlsDemoTitle;
    }

    private string ResolveControlsDemoSubtitle()
    {
        return ShouldUseDesktopControlsDemo()
            ? "Step through the keyboard controls at your own pace. Highlighted keys drive the tesseract preview."
            : controlsDemoSubtitle;
    }

    private string ResolveControlsDemoHint()
    {
        return ShouldUseDesktopControlsDemo() ? "Space: next step    Hold Space: skip" : controlsDemoHint;
    }

    /// <summary>
    /// Two layouts for the same three text objects. The controls-demo layout uses smaller boxes and
    /// fonts so the text fits below the demo panel.
    /// </summary>
    private void ApplyLaunchTextSizing(bool useControlsDemoSizing)
    {
        if (useControlsDemoSizing)
        {
            ConfigureLaunchText(titleText, new Vector2(0f, -384f), new Vector2(760f, 52f), 30f, 24f, 30f);
            ConfigureLaunchText(subtitleText, new Vector2(0f, -432f), new Vector2(760f, 72f), 20f, 15f, 20f);
            ConfigureLaunchText(hintText, new Vector2(0f, -474f), new Vector2(760f, 44f), 17f, 14f, 17f);
            return;
        }

        ConfigureLaunchText(titleText, new Vector2(0f, -374f), new Vector2(780f, 68f), 40f, 27f, 42f);
        ConfigureLaunchText(subtitleText, new Vector2(0f, -430f), new Vector2(760f, 62f), 21f, 16f, 21f);
        ConfigureLaunchText(hintText, new Vector2(0f, -478f), new Vector2(760f, 40f), 19f, 15f, 19f);
    }

    /// <summary>
    /// A null text is skipped. Auto-sizing is turned on, so TMP fits each string between the min
    /// and max sizes inside the given box. Negative line spacing tightens wrapped lines.
    /// </summary>
    private static void ConfigureLaunchText(
        TMP_Text text,
        Vector2 anchoredPosition,
        Vector2 size,
        float fontSize,
        float minFontSize,
        float maxFontSize)
    {
        if (text == null)
        {
            return;
        }

        if (text.rectTransform != null)
        {
            text.rectTransform.anchoredPosition = anchoredPosition;
            text.rectTransform.sizeDelta = size;
        }

        text.enableAutoSizing = true;
        text.fontSize = fontSize;
        text.fontSizeMin = minFontSize;
        text.fontSizeMax = maxFontSize;
        text.characterSpacing = 0f;
        text.lineSpacing = -4f;
    }

    /// <summary>
    /// The subtitle box here is 152 tall with a 13 to 17 font range, which leaves room for a longer
    /// multi-line body than the launch layouts.
    /// </summary>
    private void ApplySafetyTextSizing()
    {
        ConfigureLaunchText(titleText, new Vector2(0f, -338f), new Vector2(760f, 52f), 30f, 23f, 30f);
        ConfigureLaunchText(subtitleText, new Vector2(0f, -424f), new Vector2(760f, 152f), 17f, 13f, 17f);
        ConfigureLaunchText(hintText, new Vector2(0f, -496f), new Vector2(760f, 34f), 17f, 14f, 17f);
    }

    /// <summary>
    /// Does nothing while a demo already exists for the current mode. When the mode has changed,
    /// the old demo is destroyed first. Without modalRoot nothing is built and
    /// controlsDemoBuiltForDesktop is left unchanged.
    /// </summary>
    private void BuildControlsDemoIfNeeded()
    {
        bool desktopMode = ShouldUseDesktopControlsDemo();
        if (controlsDemoRoot != null)
        {
            if (controlsDemoBuiltForDesktop == desktopMode)
            {
                return;
            }

            DestroyControlsDemo();
        }

        if (modalRoot == null)
        {
            return;
        }

        // The mode is recorded before building so the next call can tell whether a rebuild is
        // needed.
        controlsDemoBuiltForDesktop = desktopMode;
        // The collections are emptied so no entry can refer to an object from an earlier build.
        controlsDemoKeyboard4dKeyImages.Clear();
        controlsDemoKeyboardObjectKeyImages.Clear();
        controlsDemoKeyboardKeyImagesByName.Clear();
        controlsDemoControllerPrimaryButtonImages.Clear();
        controlsDemoControllerSecondaryButtonImages.Clear();
        controlsDemoControllerTriggerImages.Clear();
        controlsDemoControllerGripImages.Clear();
        controlsDemoControllerStickImages.Clear();
        controlsDemoJoystickCallouts.Clear();
        controlsDemoStickClickCallouts.Clear();
        controlsDemoTriggerGripCallouts.Clear();
        controlsDemoFaceButtonCallouts.Clear();

        // The root is centered on the modal at 1080x860, and every other demo element is parented
        // beneath it.
        GameObject demoGo = new GameObject("StartupControlsDemoRoot");
        demoGo.transform.SetParent(modalRoot, false);
        controlsDemoRoot = demoGo.AddComponent<RectTransform>();
        controlsDemoRoot.anchorMin = new Vector2(0.5f, 0.5f);
        controlsDemoRoot.anchorMax = new Vector2(0.5f, 0.5f);
        controlsDemoRoot.pivot = new Vector2(0.5f, 0.5f);
        controlsDemoRoot.anchoredPosition = Vector2.zero;
        controlsDemoRoot.sizeDelta = new Vector2(1080f, 860f);

        RectTransform stage = CreateDemoImage(
            controlsDemoRoot,
            "ControlsDemoStage",
            Vector2.zero,
            new Vector2(1040f, 820f),
            controlsDemoPanelColor);

        RectTransform instructionBox = CreateDemoImage(
            stage,
            "ControlsDemoInstructionBox",
            new Vector2(0f, 338f),
            new Vector2(960f, 142f),
            new Color(0.018f, 0.024f, 0.028f, 0.92f));

        CreateDemoText(
            instructionBox,
            "ControlsDemoTitle",
            new Vector2(0f, 48f),
            new Vector2(900f, 32f),
            ResolveControlsDemoTitle(),
            28,
            Color.white,
            TextAlignmentOptions.Center);
        CreateDemoText(
            instructionBox,
            "ControlsDemoSubtitle",
            new Vector2(0f, 18f),
            new Vector2(900f, 28f),
            ResolveControlsDemoSubtitle(),
            17,
            new Color(0.78f, 0.84f, 0.8f, 0.92f),
            TextAlignmentOptions.Center);
        // The instruction text is kept in a field and starts on step 0, with auto-sizing between
        // 18 and 22.
        controlsDemoInstructionText = CreateDemoText(
            instructionBox,
            "ControlsDemoInstructionText",
            new Vector2(0f, -20f),
            new Vector2(900f, 44f),
            ResolveControlsDemoInstruction(0, desktopMode),
            22,
            new Color(0.9f, 0.94f, 0.9f, 0.96f),
            TextAlignmentOptions.Center);
        controlsDemoInstructionText.enableAutoSizing = true;
        controlsDemoInstructionText.fontSizeMin = 18f;
        controlsDemoInstructionText.fontSizeMax = 22f;
        CreateDemoText(
            instructionBox,
            "ControlsDemoHint",
            new Vector2(0f, -58f),
            new Vector2(900f, 24f),
            ResolveControlsDemoHint(),
            15,
            controlsDemoSecondaryAccentColor,
            TextAlignmentOptions.Center);

        // Desktop mode clears the controller stick and arrow fields, so no stale controller
        // objects remain referenced. Controller mode builds left and right diagrams at x = -348
        // and 348 and fills those fields through the out parameters.
        if (desktopMode)
        {
            BuildDesktopKeyboardDiagram(stage);
            controlsDemoLeftStick = null;
            controlsDemoRightStick = null;
            controlsDemoLeftArrow = null;
            controlsDemoRightArrow = null;
            controlsDemoLeftArrowGroup = null;
            controlsDemoRightArrowGroup = null;
        }
        else
        {
            BuildControllerDiagram(
                stage,
                "LeftControllerDiagram",
                new Vector2(-348f, 8f),
                "LEFT QUEST TOUCH",
                "X",
                "Y",
                true,
                out controlsDemoLeftStick,
                out controlsDemoLeftArrow,
                out controlsDemoLeftArrowGroup,
                out controlsDemoLeftStickBasePosition);
            BuildControllerDiagram(
                stage,
                "RightControllerDiagram",
                new Vector2(348f, 8f),
                "RIGHT QUEST TOUCH",
                "A",
                "B",
                false,
                out controlsDemoRightStick,
                out controlsDemoRightArrow,
                out controlsDemoRightArrowGroup,
                out controlsDemoRightStickBasePosition);
        }

        // On desktop the preview sits to the right at 304x304, beside the keyboard. In controller
        // mode it is centered at 360x360, between the two controllers.
        controlsDemoTesseractRoot = CreateDemoImage(
            stage,
            "DemoTesseractInputPreview",
            desktopMode ? new Vector2(328f, 118f) : new Vector2(0f, 36f),
            desktopMode ? new Vector2(304f, 304f) : new Vector2(360f, 360f),
            new Color(0.015f, 0.017f, 0.02f, 0.82f));
        CreateDemoText(
            controlsDemoTesseractRoot,
            "DemoTesseractLabel",
            desktopMode ? new Vector2(0f, -178f) : new Vector2(0f, -208f),
            desktopMode ? new Vector2(304f, 42f) : new Vector2(360f, 46f),
            "TESSERACT PREVIEW",
            20,
            controlsDemoSecondaryAccentColor,
            TextAlignmentOptions.Center);

        // Each of the ControlsDemoTesseractEdgeCount edges gets a pair of lines: a wide
        // translucent glow (width 9, alpha 0.18) and a thin core (width 3.2). These are the
        // projected fallback drawing.
        controlsDemoTesseractGlowLines.Clear();
        controlsDemoTesseractCoreLines.Clear();
        for (int i = 0; i < ControlsDemoTesseractEdgeCount; i++)
        {
            controlsDemoTesseractGlowLines.Add(CreateLine(
                controlsDemoTesseractRoot,
                "DemoTesseractGlow",
                Vector2.zero,
                Vector2.right,
                9f,
                new Color(controlsDemoAccentColor.r, controlsDemoAccentColor.g, controlsDemoAccentColor.b, 0.18f)));
            controlsDemoTesseractCoreLines.Add(CreateLine(
                controlsDemoTesseractRoot,
                "DemoTesseractCore",
                Vector2.zero,
                Vector2.right,
                3.2f,
                controlsDemoAccentColor));
        }

        BuildControlsDemoEngineTesseractPreview(controlsDemoTesseractRoot, desktopMode);
        // The projected lines are shown only when the engine-rendered preview is not ready, so the
        // two drawings never appear together.
        SetControlsDemoProjectedTesseractLinesVisible(!controlsDemoEngineTesseractReady);

        controlsDemoCaptionText = CreateDemoText(
            stage,
            "ControlsDemoCaption",
            new Vector2(0f, -364f),
            new Vector2(960f, 72f),
            desktopMode
                ? "Highlighted keys drive this engine-rendered tesseract preview."
                : "Highlighted controls drive this engine-rendered tesseract preview.",
            26,
            new Color(0.82f, 0.86f, 0.82f, 0.92f),
            TextAlignmentOptions.Center);

        // The demo starts hidden, and a single update puts its elements into their current state
        // before it is first shown.
        SetControlsDemoVisible(false);
        UpdateControlsDemo(Time.unscaledTime);
    }

    /// <summary>
    /// The engine preview is cleaned up first. Then every field is cleared before the root is
    /// destroyed, so nothing keeps a reference to objects that are about to go. Play mode uses
    /// deferred Destroy, and edit mode uses DestroyImmediate, because Destroy is not allowed
    /// outside play mode.
    /// </summary>
    private void DestroyControlsDemo()
    {
        if (controlsDemoRoot == null)
        {
            return;
        }

        CleanupControlsDemoEngineTesseractPreview();

        GameObject root = controlsDemoRoot.gameObject;
        controlsDemoRoot = null;
        controlsDemoTesseractRoot = null;
        controlsDemoLeftStick = null;
        controlsDemoRightStick = null;
        controlsDemoLeftArrow = null;
        controlsDemoRightArrow = null;
        controlsDemoLeftArrowGroup = null;
        controlsDemoRightArrowGroup = null;
        controlsDemoInstructionText = null;
        controlsDemoCaptionText = null;
        controlsDemoKeyboard4dKeyImages.Clear();
        controlsDemoKeyboardObjectKeyImages.Clear();
        controlsDemoKeyboardKeyImagesByName.Clear();
        controlsDemoControllerPrimaryButtonImages.Clear();
        controlsDemoControllerSecondaryButtonImages.Clear();
        controlsDemoControllerTriggerImages.Clear();
        controlsDemoControllerGripImages.Clear();
        controlsDemoControllerStickImages.Clear();
        controlsDemoJoystickCallouts.Clear();
        controlsDemoStickClickCallouts.Clear();
        controlsDemoTriggerGripCallouts.Clear();
        controlsDemoFaceButtonCallouts.Clear();
        controlsDemoTesseractGlowLines.Clear();
        controlsDemoTesseractCoreLines.Clear();

        if (Application.isPlaying)
        {
            UnityEngine.Object.Destroy(root);
        }
        else
        {
            UnityEngine.Object.DestroyImmediate(root);
        }
    }

    /// <summary>
    /// The ready flag and image field are reset first, so any early return leaves the
    /// projected-line fallback in use. The RawImage stays disabled until the preview is confirmed
    /// ready. Outside play mode only the image is created, with no texture, camera or tesseract.
    /// </summary>
    private void BuildControlsDemoEngineTesseractPreview(RectTransform previewRoot, bool desktopLayout)
    {
        controlsDemoEngineTesseractReady = false;
        controlsDemoEngineTesseractImage = null;
        if (previewRoot == null)
        {
            return;
        }

        GameObject imageGo = new GameObject("EngineTesseractRenderPreview");
        imageGo.transform.SetParent(previewRoot, false);
        RectTransform imageRect = imageGo.AddComponent<RectTransform>();
        imageRect.anchorMin = new Vector2(0.5f, 0.5f);
        imageRect.anchorMax = new Vector2(0.5f, 0.5f);
        imageRect.pivot = new Vector2(0.5f, 0.5f);
        imageRect.anchoredPosition = Vector2.zero;
        imageRect.sizeDelta = desktopLayout ? new Vector2(282f, 282f) : new Vector2(334f, 334f);

        controlsDemoEngineTesseractImage = imageGo.AddComponent<RawImage>();
        controlsDemoEngineTesseractImage.raycastTarget = false;
        controlsDemoEngineTesseractImage.color = Color.white;
        controlsDemoEngineTesseractImage.enabled = false;

        if (!Application.isPlaying)
        {
            return;
        }

        // A 512x512 ARGB32 target with a 16-bit depth buffer and 4x MSAA. Create() allocates it
        // before it is assigned to the image.
        controlsDemoEngineTesseractTexture = new RenderTexture(512, 512, 16, RenderTextureFormat.ARGB32)
        {
            name = "StartupControlsDemoEngineTesseractRT",
            antiAliasing = 4,
            useMipMap = false,
            autoGenerateMips = false
        };
        controlsDemoEngineTesseractTexture.Create();
        controlsDemoEngineTesseractImage.texture = controlsDemoEngineTesseractTexture;

        // HideAndDontSave objects are hidden in the hierarchy, are not saved, and are not unloaded
        // with scenes. They live until they are destroyed explicitly, which
        // CleanupControlsDemoEngineTesseractPreview does through the stage root.
        Vector3 stagePosition = new Vector3(10000f, 10000f, 10000f);
        controlsDemoEngineTesseractStage = new GameObject("StartupControlsDemoEngineTesseractStage")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        controlsDemoEngineTesseractStage.transform.position = stagePosition;

        GameObject cameraGo = new GameObject("StartupControlsDemoEngineTesseractCamera")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        cameraGo.transform.SetParent(controlsDemoEngineTesseractStage.transform, false);
        // The camera sits 4.1 units back on the stage's local z axis, looking at the tesseract at
        // the stage origin. The 0.03 to 12 clip range covers that distance.
        cameraGo.transform.localPosition = new Vector3(0f, 0f, -4.1f);
        cameraGo.transform.localRotation = Quaternion.identity;
        controlsDemoEngineTesseractCamera = cameraGo.AddComponent<Camera>();
        controlsDemoEngineTesseractCamera.clearFlags = CameraClearFlags.Color;
        // A fully transparent clear color lets the panel behind the RawImage show around the
        // tesseract.
        controlsDemoEngineTesseractCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        controlsDemoEngineTesseractCamera.fieldOfView = 30f;
        controlsDemoEngineTesseractCamera.nearClipPlane = 0.03f;
        controlsDemoEngineTesseractCamera.farClipPlane = 12f;
        controlsDemoEngineTesseractCamera.allowHDR = false;
        controlsDemoEngineTesseractCamera.allowMSAA = true;
        controlsDemoEngineTesseractCamera.targetTexture = controlsDemoEngineTesseractTexture;
        // The camera starts disabled and is turned on below only when the preview is ready and the
        // demo is active.
        controlsDemoEngineTesseractCamera.enabled = false;

        GameObject tesseractGo = new GameObject("StartupControlsDemoEngineTesseract")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        tesseractGo.transform.SetParent(controlsDemoEngineTesseractStage.transform, false);
        tesseractGo.transform.localPosition = Vector3.zero;
        tesseractGo.transform.localRotation = Quaternion.identity;
        tesseractGo.transform.localScale = Vector3.one;
        // Generation settings are set before the explicit Generate() call, with generateOnStart
        // off. Face generation and colliders are disabled, so only vertices and edges are built
        // from the templates below.
        controlsDemoEngineTesseract = tesseractGo.AddComponent<Rotatable4DObject>();
        controlsDemoEngineTesseract.proceduralShape = Shape4D.Shape4DType.Tesseract;
        controlsDemoEngineTesseract.generateOnStart = false;
        controlsDemoEngineTesseract.useBatchedLineMesh = false;
        controlsDemoEngineTesseract.generateModelFaces = false;
        controlsDemoEngineTesseract.generateTesseractFaces = false;
        controlsDemoEngineTesseract.generateFaceColliders = false;
        controlsDemoEngineTesseract.animatePsychedelicFaces = false;
        controlsDemoEngineTesseract.scale = 1.18f;
        controlsDemoEngineTesseract.projectionDistance = 4f;
        controlsDemoEngineTesseract.vertexPrefab = CreateControlsDemoEngineVertexTemplate(controlsDemoEngineTesseractStage.transform);
        controlsDemoEngineTesseract.edgePrefab = CreateControlsDemoEngineEdgeTemplate(controlsDemoEngineTesseractStage.transform);
        controlsDemoEngineTesseract.Generate();

        controlsDemoEngineTesseractController = tesseractGo.AddComponent<Rotatable4DController>();
        controlsDemoEngineTesseractController.rotatableTarget = controlsDemoEngineTesseract;
        // The object is disabled after generation, and ObjectRegistry.Instance is accessed
        // null-conditionally, so a missing registry is tolerated.
        controlsDemoEngineTesseract.enabled = false;
        ObjectRegistry.Instance?.Unregister(controlsDemoEngineTesseract);

        // The preview counts as ready only when generation produced 16 vertices and the expected
        // edge count. Otherwise the image stays hidden and the projected lines are used.
        controlsDemoEngineTesseractReady =
            controlsDemoEngineTesseract.VertexCount == 16 &&
            controlsDemoEngineTesseract.EdgeCount == ControlsDemoTesseractEdgeCount;
        controlsDemoEngineTesseractImage.enabled = controlsDemoEngineTesseractReady;
        controlsDemoEngineTesseractCamera.enabled = controlsDemoEngineTesseractReady && controlsDemoActive;
    }

    /// <summary>
    /// The material is stored in a field so cleanup can destroy it, because it is not a child of
    /// the stage. The template is deactivated so it does not render itself.
    /// </summary>
    private GameObject CreateControlsDemoEngineVertexTemplate(Transform parent)
    {
        GameObject vertex = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        vertex.name = "EngineTesseractVertexTemplate";
        vertex.hideFlags = HideFlags.HideAndDontSave;
        vertex.transform.SetParent(parent, false);
        vertex.transform.localScale = Vector3.one * 0.072f;
        // The sphere primitive comes with a collider, and it is disabled here.
        if (vertex.TryGetComponent<Collider>(out Collider collider))
        {
            collider.enabled = false;
        }

        controlsDemoEngineVertexMaterial = new Material(ResolveControlsDemoEngineShader())
        {
            name = "StartupControlsDemoEngineVertexMaterial",
            hideFlags = HideFlags.HideAndDontSave
        };
        ApplyControlsDemoEngineMaterialColor(controlsDemoEngineVertexMaterial, controlsDemoSecondaryAccentColor);
        if (vertex.TryGetComponent<Renderer>(out Renderer renderer))
        {
            renderer.sharedMaterial = controlsDemoEngineVertexMaterial;
        }

        vertex.SetActive(false);
        return vertex;
    }

    /// <summary>
    /// Two local-space points with view-facing alignment and four cap vertices per end. The color
    /// runs from the accent color to the secondary accent along the line.
    /// </summary>
    private GameObject CreateControlsDemoEngineEdgeTemplate(Transform parent)
    {
        GameObject edge = new GameObject("EngineTesseractEdgeTemplate")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        edge.transform.SetParent(parent, false);
        LineRenderer line = edge.AddComponent<LineRenderer>();
        line.useWorldSpace = false;
        line.positionCount = 2;
        line.alignment = LineAlignment.View;
        line.textureMode = LineTextureMode.Stretch;
        line.numCapVertices = 4;
        line.widthMultiplier = 0.034f;
        line.startColor = controlsDemoAccentColor;
        line.endColor = controlsDemoSecondaryAccentColor;

        controlsDemoEngineEdgeMaterial = new Material(ResolveControlsDemoEngineShader())
        {
            name = "StartupControlsDemoEngineEdgeMaterial",
            hideFlags = HideFlags.HideAndDontSave
        };
        ApplyControlsDemoEngineMaterialColor(controlsDemoEngineEdgeMaterial, controlsDemoAccentColor);
        line.sharedMaterial = controlsDemoEngineEdgeMaterial;
        edge.SetActive(false);
        return edge;
    }

    /// <summary>
    /// The texture is detached from the image before it is released, so the image no longer refers
    /// to the destroyed texture. Destroying the stage also removes the camera, tesseract and both
    /// templates, since all are its children. The texture and the two materials are not in that
    /// hierarchy, so each is destroyed separately, and the texture is released first.
    /// </summary>
    private void CleanupControlsDemoEngineTesseractPreview()
    {
        if (controlsDemoEngineTesseractImage != null)
        {
            controlsDemoEngineTesseractImage.texture = null;
            controlsDemoEngineTesseractImage.enabled = false;
            controlsDemoEngineTesseractImage = null;
        }

        controlsDemoEngineTesseractReady = false;
        controlsDemoEngineTesseract = null;
        controlsDemoEngineTesseractController = null;
        controlsDemoEngineTesseractCamera = null;

        DestroyControlsDemoUnityObject(controlsDemoEngineTesseractStage);
        controlsDemoEngineTesseractStage = null;

        if (controlsDemoEngineTesseractTexture != null)
        {
            controlsDemoEngineTesseractTexture.Release();
            DestroyControlsDemoUnityObject(controlsDemoEngineTesseractTexture);
            controlsDemoEngineTesseractTexture = null;
        }

        DestroyControlsDemoUnityObject(controlsDemoEngineVertexMaterial);
        controlsDemoEngineVertexMaterial = null;
        DestroyControlsDemoUnityObject(controlsDemoEngineEdgeMaterial);
        controlsDemoEngineEdgeMaterial = null;
    }
}
