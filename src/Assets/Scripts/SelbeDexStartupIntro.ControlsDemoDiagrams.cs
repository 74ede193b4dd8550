/*
 * Builds the controls-demo diagrams (a desktop keyboard guide, or one controller drawn per hand)
 * and animates them each frame over a repeating cycle that is split into steps. The build methods
 * add the key, button, stick, trigger and grip images to shared lists, and add the callout labels
 * to per-step lists. UpdateControlsDemo and its desktop variant later recolor and fade everything
 * in those lists, so the diagrams must be built before any update runs. Each update also fills a
 * preview input for the current step and passes it to UpdateControlsDemoTesseractPreview. Small
 * helpers toggle the tesseract lines, pick an unlit shader, tint materials and destroy objects in
 * either play or edit mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SelbeDexStartupIntro : MonoBehaviour
{
    /// <summary>
    /// Shows or hides the glow lines and core lines together, so the two layers of the projected
    /// tesseract never get out of step. Null entries in either list are skipped.
    /// </summary>
    private void SetControlsDemoProjectedTesseractLinesVisible(bool visible)
    {
        for (int lineIndex = 0; lineIndex < controlsDemoTesseractGlowLines.Count; lineIndex++)
        {
            if (controlsDemoTesseractGlowLines[lineIndex] != null)
            {
                controlsDemoTesseractGlowLines[lineIndex].gameObject.SetActive(visible);
            }
        }

        for (int lineIndex = 0; lineIndex < controlsDemoTesseractCoreLines.Count; lineIndex++)
        {
            if (controlsDemoTesseractCoreLines[lineIndex] != null)
            {
                controlsDemoTesseractCoreLines[lineIndex].gameObject.SetActive(visible);
            }
        }
    }

    /// <summary>
    /// Tries each shader name in turn and returns the first one Unity finds. Shader.Find returns
    /// null for a missing shader, so the result is null only when none of the four exist in the
    /// build.
    /// </summary>
    private static Shader ResolveControlsDemoEngineShader()
    {
        return Shader.Find("Universal Render Pipeline/Unlit") ??
               Shader.Find("Unlit/Color") ??
               Shader.Find("Sprites/Default") ??
               Shader.Find("Standard");
    }

    /// <summary>
    /// Sets whichever color properties the material's shader exposes. _BaseColor is checked
    /// alongside _Color so the tint works on both the URP and the legacy shaders. A null material
    /// is ignored.
    /// </summary>
    private static void ApplyControlsDemoEngineMaterialColor(Material material, Color color)
    {
        if (material == null)
        {
            return;
        }

        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }

        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", color);
        }

        // Emission is the tint scaled to 16 percent, alpha included. For example, color (1, 0.5,
        // 0, 1) gives emission (0.16, 0.08, 0, 0.16), a faint glow rather than a blown-out one.
        if (material.HasProperty("_EmissionColor"))
        {
            material.SetColor("_EmissionColor", color * 0.16f);
        }
    }

    /// <summary>
    /// The Unity null check also catches objects that were already destroyed. Destroy is deferred
    /// to the end of the frame and may only be used in play mode, so edit mode falls back to
    /// DestroyImmediate.
    /// </summary>
    private static void DestroyControlsDemoUnityObject(UnityEngine.Object target)
    {
        if (target == null)
        {
            return;
        }

        if (Application.isPlaying)
        {
            UnityEngine.Object.Destroy(target);
        }
        else
        {
            UnityEngine.Object.DestroyImmediate(target);
        }
    }

    /// <summary>
    /// Lays out the desktop keyboard guide on the stage panel. Every key is created through
    /// CreateKeyboardDemoKey, so it gets registered for the per-frame highlighting done in
    /// UpdateDesktopKeyboardControlsDemo.
    /// </summary>
    private void BuildDesktopKeyboardDiagram(RectTransform stage)
    {
        RectTransform guide = CreateDemoImage(
            stage,
            "DesktopKeyboardGuide",
            new Vector2(-142f, 48f),
            new Vector2(474f, 286f),
            new Color(0.018f, 0.021f, 0.024f, 0.68f));
        CreateDemoText(
            guide,
            "KeyboardGuideLabel",
            new Vector2(0f, 122f),
            new Vector2(430f, 30f),
            "DESKTOP KEYBOARD",
            18,
            new Color(0.86f, 0.9f, 0.86f, 0.95f),
            TMPro.TextAlignmentOptions.Center);

        // Four three-key rows: the left-hand rows start at x -154 and -138, the right-hand rows at
        // 66 and 82. The 16-unit shift on the lower rows staggers them like a real keyboard.
        BuildKeyboardPlaneRow(guide, new Vector2(-154f, 72f), "Q", "W", "E", "YZ-/XZ+/YZ+");
        BuildKeyboardPlaneRow(guide, new Vector2(66f, 72f), "U", "I", "O", "ZW-/YW+/ZW+");
        BuildKeyboardPlaneRow(guide, new Vector2(-138f, 14f), "A", "S", "D", "XY-/XZ-/XY+");
        BuildKeyboardPlaneRow(guide, new Vector2(82f, 14f), "J", "K", "L", "XW-/YW-/XW+");

        // These keys pass objectKey true and fourDKey false, so they join the object-key image
        // list instead of the plane-key list.
        CreateKeyboardDemoKey(guide, "Shift", new Vector2(-164f, -66f), new Vector2(76f, 42f), "Shift", false, true);
        CreateKeyboardDemoKey(guide, "ArrowLeft", new Vector2(-72f, -66f), new Vector2(42f, 42f), "<", false, true);
        CreateKeyboardDemoKey(guide, "ArrowUp", new Vector2(-26f, -66f), new Vector2(42f, 42f), "^", false, true);
        CreateKeyboardDemoKey(guide, "ArrowDown", new Vector2(20f, -66f), new Vector2(42f, 42f), "v", false, true);
        CreateKeyboardDemoKey(guide, "ArrowRight", new Vector2(66f, -66f), new Vector2(42f, 42f), ">", false, true);
        CreateKeyboardDemoKey(guide, "Minus", new Vector2(124f, -66f), new Vector2(42f, 42f), "-", false, true);
        CreateKeyboardDemoKey(guide, "Equals", new Vector2(170f, -66f), new Vector2(42f, 42f), "+", false, true);
        // The labels contain a newline, so their length is above 2 and they get the smaller
        // 14-point font in CreateKeyboardDemoKey.
        CreateKeyboardDemoKey(guide, "Alpha6Smooth", new Vector2(-164f, -118f), new Vector2(70f, 38f), "6\nSmooth", false, true);
        CreateKeyboardDemoKey(guide, "Alpha7Pulse", new Vector2(-88f, -118f), new Vector2(70f, 38f), "7\nPulse", false, true);
        CreateKeyboardDemoKey(guide, "Alpha8Spectrum", new Vector2(-12f, -118f), new Vector2(86f, 38f), "8\nSpectrum", false, true);
        CreateKeyboardDemoKey(guide, "Alpha9Wander", new Vector2(84f, -118f), new Vector2(78f, 38f), "9\nWander", false, true);
        CreateKeyboardDemoKey(guide, "Key_VVertices", new Vector2(-164f, -164f), new Vector2(66f, 36f), "V\nVerts", false, true);
        CreateKeyboardDemoKey(guide, "Key_FFaces", new Vector2(-94f, -164f), new Vector2(66f, 36f), "F\nFaces", false, true);
        CreateKeyboardDemoKey(guide, "Key_NLabels", new Vector2(-24f, -164f), new Vector2(70f, 36f), "N\nLabels", false, true);
        CreateKeyboardDemoKey(guide, "Key_HContrast", new Vector2(50f, -164f), new Vector2(70f, 36f), "H\nHi-Con", false, true);
        CreateKeyboardDemoKey(guide, "Key_PDisco", new Vector2(126f, -164f), new Vector2(70f, 36f), "P\nDisco", false, true);

        // This legend is parented to the stage rather than the guide, so its position is relative
        // to the whole stage.
        CreateDemoText(
            stage,
            "DesktopKeyboard4dLegend",
            new Vector2(242f, -136f),
            new Vector2(244f, 58f),
            "Left-hand 3D planes:\nA/D XY, S/W XZ, Q/E YZ\nRight-hand 4D folds: J/L XW, K/I YW, U/O ZW",
            15,
            controlsDemoAccentColor,
            TMPro.TextAlignmentOptions.Center);
        CreateDemoText(
            stage,
            "DesktopKeyboardObjectLegend",
            new Vector2(0f, -218f),
            new Vector2(880f, 70f),
            "WASDQE rotates through the 3D planes; Shift+WASD moves; +/- or scroll scales. 6-9 toggle Smooth, Edge Pulse, Spectrum Edges, and Wander.\nF1 focuses, F2 opens the menu, F5 opens automation, PgUp/PgDn selects, Delete removes.",
            17,
            new Color(0.86f, 0.88f, 0.86f, 0.94f),
            TMPro.TextAlignmentOptions.Center);
    }

    /// <summary>
    /// Places three 46-unit-wide keys 50 units apart, which leaves a 4-unit gap between them. For
    /// example, start (-154, 72) puts Q at x -154, W at -104 and E at -54. Every row key is flagged
    /// fourDKey.
    /// </summary>
    private void BuildKeyboardPlaneRow(RectTransform parent, Vector2 start, string left, string middle, string right, string legend)
    {
        CreateKeyboardDemoKey(parent, "Key_" + left, start, new Vector2(46f, 42f), left, true, false);
        CreateKeyboardDemoKey(parent, "Key_" + middle, start + new Vector2(50f, 0f), new Vector2(46f, 42f), middle, true, false);
        CreateKeyboardDemoKey(parent, "Key_" + right, start + new Vector2(100f, 0f), new Vector2(46f, 42f), right, true, false);
    }

    /// <summary>
    /// Creates one key tile, tints it by kind, registers its Image in the matching lists and adds a
    /// centered label.
    /// </summary>
    private void CreateKeyboardDemoKey(RectTransform parent, string name, Vector2 position, Vector2 size, string label, bool fourDKey, bool objectKey)
    {
        // Keys flagged fourDKey get a green-tinted base color; all other keys use a neutral gray.
        RectTransform key = CreateDemoImage(
            parent,
            name,
            position,
            size,
            fourDKey ? new Color(0.1f, 0.16f, 0.15f, 1f) : new Color(0.13f, 0.14f, 0.15f, 1f));
        UnityEngine.UI.Image image = key.GetComponent<UnityEngine.UI.Image>();
        if (fourDKey && image != null)
        {
            controlsDemoKeyboard4dKeyImages.Add(image);
        }

        if (objectKey && image != null)
        {
            controlsDemoKeyboardObjectKeyImages.Add(image);
        }

        if (image != null)
        {
            // Assigning through the indexer means a repeated name replaces the earlier entry
            // instead of throwing. Only the most recently built key with that name stays reachable
            // by name.
            controlsDemoKeyboardKeyImagesByName[name] = image;
        }

        // The label box is inset 4 units (2 per side). Labels longer than two characters drop from
        // 18 to 14 points: "<" stays at 18, while "Shift" or "6\nSmooth" use 14.
        CreateDemoText(
            key,
            "KeyLabel",
            Vector2.zero,
            size - new Vector2(4f, 4f),
            label,
            label.Length > 2 ? 14 : 18,
            Color.white,
            TMPro.TextAlignmentOptions.Center);
    }

    /// <summary>
    /// Builds one controller drawing. leftHand mirrors every horizontal offset and selects the
    /// hand-specific labels. The out values hand the stick knob, the press arrow, its CanvasGroup
    /// and the stick base position back to the caller for animation. Images are added to shared
    /// lists, so both controllers are recolored together each frame.
    /// </summary>
    private void BuildControllerDiagram(
        RectTransform parent,
        string name,
        Vector2 anchoredPosition,
        string label,
        string primaryLabel,
        string secondaryLabel,
        bool leftHand,
        out RectTransform stickKnob,
        out RectTransform pressArrow,
        out CanvasGroup pressArrowGroup,
        out Vector2 stickBasePosition)
    {
        RectTransform root = CreateDemoImage(parent, name, anchoredPosition, new Vector2(252f, 498f), new Color(0.014f, 0.018f, 0.022f, 0.76f));

        CreateDemoImage(root, "ControllerShellGlow", new Vector2(0f, 8f), new Vector2(224f, 430f), new Color(controlsDemoAccentColor.r, controlsDemoAccentColor.g, controlsDemoAccentColor.b, 0.10f));

        CreateDemoText(root, "ControllerLabel", new Vector2(0f, 228f), new Vector2(214f, 34f), label, 20, new Color(0.9f, 0.94f, 0.9f, 0.96f), TMPro.TextAlignmentOptions.Center);
        CreateDemoImage(root, "ControllerHead", new Vector2(0f, 66f), new Vector2(186f, 214f), controlsDemoControllerColor);
        CreateDemoImage(root, "ControllerFacePlate", new Vector2(0f, 60f), new Vector2(138f, 156f), new Color(0.07f, 0.082f, 0.096f, 0.92f));
        // The grip and trigger sit on opposite sides, and their sides swap per hand: the left hand
        // puts the grip at x -20 and the trigger at 74, the right hand uses 20 and -74.
        RectTransform grip = CreateDemoImage(root, "ControllerGrip", new Vector2(leftHand ? -20f : 20f, -116f), new Vector2(82f, 174f), new Color(0.1f, 0.12f, 0.14f, 0.98f));
        RectTransform trigger = CreateDemoImage(root, "ControllerTrigger", new Vector2(leftHand ? 74f : -74f, -38f), new Vector2(34f, 118f), new Color(0.055f, 0.065f, 0.074f, 1f));
        UnityEngine.UI.Image gripImage = grip.GetComponent<UnityEngine.UI.Image>();
        UnityEngine.UI.Image triggerImage = trigger.GetComponent<UnityEngine.UI.Image>();
        if (gripImage != null)
        {
            controlsDemoControllerGripImages.Add(gripImage);
        }

        if (triggerImage != null)
        {
            controlsDemoControllerTriggerImages.Add(triggerImage);
        }

        // The stick base position anchors the knob, the stick-click label and the press arrow. It
        // is also returned, because the knob's animated position is computed as an offset from it.
        stickBasePosition = new Vector2(leftHand ? -42f : 42f, 102f);
        CreateDemoImage(root, "ThumbstickBase", stickBasePosition, new Vector2(82f, 82f), new Color(0.026f, 0.03f, 0.035f, 1f));
        stickKnob = CreateDemoImage(root, "ThumbstickKnob", stickBasePosition, new Vector2(42f, 42f), controlsDemoAccentColor);
        UnityEngine.UI.Image stickKnobImage = stickKnob.GetComponent<UnityEngine.UI.Image>();
        if (stickKnobImage != null)
        {
            controlsDemoControllerStickImages.Add(stickKnobImage);
        }

        // The face buttons sit on the far side from the stick: x 66 and 50 for the left hand,
        // mirrored to -66 and -50 for the right hand.
        Vector2 primaryPosition = new Vector2(leftHand ? 66f : -66f, 24f);
        Vector2 secondaryPosition = new Vector2(leftHand ? 50f : -50f, 82f);
        RectTransform primaryButton = CreateDemoImage(root, "PrimaryButton", primaryPosition, new Vector2(40f, 40f), new Color(0.22f, 0.24f, 0.27f, 1f));
        RectTransform secondaryButton = CreateDemoImage(root, "SecondaryButton", secondaryPosition, new Vector2(40f, 40f), new Color(0.22f, 0.24f, 0.27f, 1f));
        UnityEngine.UI.Image primaryButtonImage = primaryButton.GetComponent<UnityEngine.UI.Image>();
        UnityEngine.UI.Image secondaryButtonImage = secondaryButton.GetComponent<UnityEngine.UI.Image>();
        if (primaryButtonImage != null)
        {
            controlsDemoControllerPrimaryButtonImages.Add(primaryButtonImage);
        }

        if (secondaryButtonImage != null)
        {
            controlsDemoControllerSecondaryButtonImages.Add(secondaryButtonImage);
        }

        CreateDemoText(primaryButton, "PrimaryButtonLabel", Vector2.zero, new Vector2(34f, 30f), primaryLabel, 20, Color.white, TMPro.TextAlignmentOptions.Center);
        CreateDemoText(secondaryButton, "SecondaryButtonLabel", Vector2.zero, new Vector2(34f, 30f), secondaryLabel, 20, Color.white, TMPro.TextAlignmentOptions.Center);
        TMPro.TMP_Text stickActionLabel = CreateDemoText(
            root,
            "StickActionLabel",
            new Vector2(leftHand ? -88f : 88f, 44f),
            new Vector2(92f, 48f),
            leftHand ? "Stick\n3D rotate" : "Stick\n4D fold",
            17,
            controlsDemoAccentColor,
            TMPro.TextAlignmentOptions.Center);
        // Each callout joins the list for the demo step that explains it.
        // UpdateControllerButtonHighlights then fades in only the list for the current step.
        RegisterControlsDemoCallout(stickActionLabel, controlsDemoJoystickCallouts);
        TMPro.TMP_Text primaryActionLabel = CreateDemoText(
            root,
            "PrimaryActionLabel",
            new Vector2(leftHand ? 54f : -54f, -42f),
            new Vector2(104f, 46f),
            leftHand ? "X\nhold skip" : "A\nnext",
            15,
            new Color(0.94f, 0.98f, 1f, 0.94f),
            TMPro.TextAlignmentOptions.Center);
        RegisterControlsDemoCallout(primaryActionLabel, controlsDemoFaceButtonCallouts);
        TMPro.TMP_Text secondaryActionLabel = CreateDemoText(
            root,
            "SecondaryActionLabel",
            new Vector2(leftHand ? 54f : -54f, 134f),
            new Vector2(104f, 46f),
            leftHand ? "Y\nmenu" : "B\nback",
            15,
            new Color(0.94f, 0.98f, 1f, 0.94f),
            TMPro.TextAlignmentOptions.Center);
        RegisterControlsDemoCallout(secondaryActionLabel, controlsDemoFaceButtonCallouts);
        TMPro.TMP_Text stickClickActionLabel = CreateDemoText(
            root,
            "StickClickActionLabel",
            stickBasePosition + new Vector2(0f, -68f),
            new Vector2(138f, 46f),
            leftHand ? "Stick click\ncycle 3D axes" : "Stick click\ncycle 4D folds",
            15,
            controlsDemoSecondaryAccentColor,
            TMPro.TextAlignmentOptions.Center);
        RegisterControlsDemoCallout(stickClickActionLabel, controlsDemoStickClickCallouts);
        TMPro.TMP_Text triggerActionLabel = CreateDemoText(
            root,
            "TriggerActionLabel",
            new Vector2(leftHand ? 58f : -58f, -148f),
            new Vector2(112f, 44f),
            "Trigger\nselect / grab",
            15,
            new Color(0.94f, 0.98f, 1f, 0.94f),
            TMPro.TextAlignmentOptions.Center);
        RegisterControlsDemoCallout(triggerActionLabel, controlsDemoTriggerGripCallouts);
        TMPro.TMP_Text gripActionLabel = CreateDemoText(
            root,
            "GripActionLabel",
            new Vector2(leftHand ? -118f : 118f, -170f),
            new Vector2(90f, 44f),
            leftHand ? "Grip\nscale down" : "Grip\nscale up",
            14,
            controlsDemoSecondaryAccentColor,
            TMPro.TextAlignmentOptions.Center);
        RegisterControlsDemoCallout(gripActionLabel, controlsDemoTriggerGripCallouts);
        // The grip cue line is registered with the trigger/grip callouts, so it fades in and out
        // with their labels during step 2.
        RectTransform gripCue = CreateLine(
            root,
            "GripCue",
            new Vector2(leftHand ? -94f : 94f, -132f),
            new Vector2(leftHand ? -28f : 28f, -42f),
            3f,
            new Color(controlsDemoSecondaryAccentColor.r, controlsDemoSecondaryAccentColor.g, controlsDemoSecondaryAccentColor.b, 0.42f));
        RegisterControlsDemoCallout(gripCue, controlsDemoTriggerGripCallouts);
        // Later siblings draw on top in a UI hierarchy. Moving both labels last keeps them above
        // the cue line and the controller shapes created before them, with the grip label on top.
        triggerActionLabel.transform.SetAsLastSibling();
        gripActionLabel.transform.SetAsLastSibling();

        // The arrow is built as a bare RectTransform with a CanvasGroup, so one alpha value fades
        // its label, shaft and head together. Adding a RectTransform replaces the plain Transform
        // of the new GameObject.
        GameObject pressArrowObject = new GameObject("StickPressArrow");
        pressArrowObject.transform.SetParent(root, false);
        pressArrow = pressArrowObject.AddComponent<RectTransform>();
        pressArrow.anchorMin = new Vector2(0.5f, 0.5f);
        pressArrow.anchorMax = new Vector2(0.5f, 0.5f);
        pressArrow.pivot = new Vector2(0.5f, 0.5f);
        // The arrow sits 54 units above the stick base. For the left hand, that is (-42, 102) plus
        // (0, 54), which gives (-42, 156).
        pressArrow.anchoredPosition = stickBasePosition + new Vector2(0f, 54f);
        pressArrow.sizeDelta = new Vector2(54f, 76f);
        pressArrowGroup = pressArrowObject.AddComponent<CanvasGroup>();
        // This is the starting opacity until UpdatePressArrow first sets it.
        pressArrowGroup.alpha = 0.55f;

        CreateDemoText(pressArrow, "PressLabel", new Vector2(0f, 26f), new Vector2(62f, 22f), "PRESS", 14, controlsDemoSecondaryAccentColor, TMPro.TextAlignmentOptions.Center);
        CreateDemoImage(pressArrow, "ArrowShaft", new Vector2(0f, -2f), new Vector2(7f, 38f), controlsDemoSecondaryAccentColor);
        RectTransform arrowHead = CreateDemoImage(pressArrow, "ArrowHead", new Vector2(0f, -24f), new Vector2(20f, 20f), controlsDemoSecondaryAccentColor);
        // A square rotated 45 degrees shows a corner below the shaft, which forms the arrow tip.
        arrowHead.localRotation = Quaternion.Euler(0f, 0f, 45f);
    }

    /// <summary>
    /// The root is toggled directly. The engine tesseract image and camera are enabled only while
    /// the demo is visible and the preview is marked ready, so an unready render never shows or
    /// keeps a camera running.
    /// </summary>
    private void SetControlsDemoVisible(bool visible)
    {
        if (controlsDemoRoot != null)
        {
            controlsDemoRoot.gameObject.SetActive(visible);
        }

        if (controlsDemoEngineTesseractImage != null)
        {
            controlsDemoEngineTesseractImage.enabled = visible && controlsDemoEngineTesseractReady;
        }

        if (controlsDemoEngineTesseractCamera != null)
        {
            controlsDemoEngineTesseractCamera.enabled = visible && controlsDemoEngineTesseractReady;
        }
    }

    /// <summary>
    /// Drives one frame of the controller demo from unscaled time, so it keeps animating when
    /// timeScale is zero. The desktop build takes its own path and returns early.
    /// </summary>
    private void UpdateControlsDemo(float unscaledTime)
    {
        if (controlsDemoRoot == null)
        {
            return;
        }

        if (controlsDemoBuiltForDesktop)
        {
            UpdateDesktopKeyboardControlsDemo(unscaledTime);
            return;
        }

        // The cycle length is clamped to at least 0.5 s, and phase runs from 0 to 2π across each
        // cycle. For example, with a cycle of 4 s at t = 5 s, Repeat gives 1, and 1/4 · 2π = π/2.
        float cycle = Mathf.Max(0.5f, controlsDemoCycleSeconds);
        float phase = Mathf.Repeat(unscaledTime, cycle) / cycle * Mathf.PI * 2f;
        float leftX = Mathf.Sin(phase);
        float leftY = Mathf.Cos(phase);
        // The right stick runs a quarter turn ahead of the left. At phase 0, the left stick is at
        // (0, 1) and the right stick at (1, 0).
        float rightX = Mathf.Sin(phase + Mathf.PI * 0.5f);
        float rightY = Mathf.Cos(phase + Mathf.PI * 0.5f);
        int stepIndex = ResolveControlsDemoStepIndex(unscaledTime);

        if (controlsDemoInstructionText != null)
        {
            controlsDemoInstructionText.text = ResolveControlsDemoInstruction(stepIndex, false);
        }

        if (controlsDemoLeftStick != null)
        {
            // The left knob traces an ellipse 23 by 19 units around its base, while the right knob
            // traces a circle of radius 21.
            controlsDemoLeftStick.anchoredPosition = controlsDemoLeftStickBasePosition + new Vector2(leftX * 23f, leftY * 19f);
        }

        if (controlsDemoRightStick != null)
        {
            controlsDemoRightStick.anchoredPosition = controlsDemoRightStickBasePosition + new Vector2(rightX * 21f, rightY * 21f);
        }

        // The sine is shifted back by 0.65 rad, remapped from -1..1 to 0..1, and then SmoothStep
        // eases it. At phase 0.65 the value is exactly 0.5.
        float eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Sin(phase - 0.65f) * 0.5f + 0.5f));
        // During step 1 the left arrow fades in as the right arrow fades out (1 - eased), so the
        // two press arrows alternate. In every other step both arrows are hidden.
        float leftArrowAlpha = stepIndex == 1 ? eased : 0f;
        float middlePress = stepIndex == 2 ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Sin(phase) * 0.5f + 0.5f)) : 0f;
        float clickEased = stepIndex == 3 ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Sin(phase) * 0.5f + 0.5f)) : 0f;
        UpdatePressArrow(controlsDemoLeftArrow, controlsDemoLeftArrowGroup, controlsDemoLeftStickBasePosition, leftArrowAlpha);
        UpdatePressArrow(controlsDemoRightArrow, controlsDemoRightArrowGroup, controlsDemoRightStickBasePosition, stepIndex == 1 ? 1f - eased : 0f);
        UpdateControllerButtonHighlights(stepIndex, phase);
        // Each step starts from the neutral input and adds only its own motion, so nothing from
        // the previous step's values carries over.
        ControlsDemoPreviewInput previewInput = CreateNeutralControlsDemoPreviewInput();
        switch (stepIndex)
        {
            case 0:
                previewInput.yaw += leftX * 0.62f;
                previewInput.pitch += leftY * 0.46f;
                previewInput.xw += rightX * 0.78f;
                previewInput.zw += rightY * 0.66f;
                previewInput.edgePulse = 0.18f;
                break;
            case 1:
                // As eased goes from 0 to 1, xy sweeps from -0.64 to 0.64 while yw sweeps the
                // opposite way from 0.58 to -0.58. At eased 0.5 both are 0.
                previewInput.xy += Mathf.Lerp(-0.64f, 0.64f, eased);
                previewInput.yw += Mathf.Lerp(0.58f, -0.58f, eased);
                previewInput.edgePulse = 0.36f;
                break;
            case 2:
                // The scale follows the press. For example, middlePress 0.5 gives 0.78 + 0.46 ·
                // 0.5 = 1.01, and the edge pulse follows the same value.
                previewInput.scale = Mathf.Lerp(0.78f, 1.24f, middlePress);
                previewInput.edgePulse = middlePress;
                break;
            // This branch also catches any step index other than 0 to 2. clickEased is non-zero
            // only in step 3, so other indices get no pulse.
            default:
                previewInput.edgePulse = clickEased * 0.28f;
                break;
        }

        if (controlsDemoCaptionText != null)
        {
            switch (stepIndex)
            {
                case 0:
                    controlsDemoCaptionText.text = "The highlighted sticks are the only controls driving this engine tesseract preview.";
                    break;
                case 1:
                    controlsDemoCaptionText.text = "Click a stick to change which axis or 4D fold pair that stick controls.";
                    break;
                case 2:
                    controlsDemoCaptionText.text = "Triggers select or grab; grips resize the selected shape.";
                    break;
                default:
                    controlsDemoCaptionText.text = "A advances, B backs out or closes, Y opens the menu shortcut, and A + X skips the intro.";
                    break;
            }
        }

        UpdateControlsDemoTesseractPreview(previewInput);
    }

    /// <summary>
    /// Recolors the shared controller images and fades the step callouts. Every pulse uses the same
    /// eased sine of phase, but each is non-zero only in its own step.
    /// </summary>
    private void UpdateControllerButtonHighlights(int stepIndex, float phase)
    {
        Color inactive = new Color(0.20f, 0.22f, 0.24f, 1f);
        Color primaryButtonActive = controlsDemoAccentColor;
        Color secondaryButtonActive = controlsDemoSecondaryAccentColor;
        float stickPulse = stepIndex == 0 || stepIndex == 1
            ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Sin(phase) * 0.5f + 0.5f))
            : 0f;
        float faceButtonPulse = stepIndex == 3 ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Sin(phase) * 0.5f + 0.5f)) : 0f;
        float gripPulse = stepIndex == 2 ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Sin(phase) * 0.5f + 0.5f)) : 0f;
        // The primary buttons blend toward the secondary accent, while the secondary buttons blend
        // toward the primary accent at 72 percent strength. Outside step 3 both stay at the
        // inactive gray.
        Color primaryButtonColor = Color.Lerp(inactive, secondaryButtonActive, faceButtonPulse);
        Color secondaryButtonColor = Color.Lerp(inactive, primaryButtonActive, faceButtonPulse * 0.72f);
        Color triggerActive = Color.Lerp(new Color(0.08f, 0.09f, 0.10f, 1f), primaryButtonActive, gripPulse);
        Color gripActive = Color.Lerp(new Color(0.11f, 0.13f, 0.15f, 0.96f), secondaryButtonActive, gripPulse);
        Color controllerAccent = Color.Lerp(primaryButtonActive, Color.white, stickPulse * 0.28f);
        // Exactly one callout group is opaque for steps 0 to 3, and the rest are set to alpha 0.
        // For any other index all four groups are hidden.
        SetControlsDemoCalloutAlpha(controlsDemoJoystickCallouts, stepIndex == 0 ? 1f : 0f);
        SetControlsDemoCalloutAlpha(controlsDemoStickClickCallouts, stepIndex == 1 ? 1f : 0f);
        SetControlsDemoCalloutAlpha(controlsDemoTriggerGripCallouts, stepIndex == 2 ? 1f : 0f);
        SetControlsDemoCalloutAlpha(controlsDemoFaceButtonCallouts, stepIndex == 3 ? 1f : 0f);

        for (int imageIndex = 0; imageIndex < controlsDemoControllerStickImages.Count; imageIndex++)
        {
            if (controlsDemoControllerStickImages[imageIndex] != null)
            {
                // In steps 0 and 1 the knobs brighten up to 28 percent toward white at the pulse
                // peak. In other steps they return to the plain accent color.
                controlsDemoControllerStickImages[imageIndex].color = stepIndex == 0 || stepIndex == 1 ? controllerAccent : controlsDemoAccentColor;
            }
        }

        for (int imageIndex = 0; imageIndex < controlsDemoControllerPrimaryButtonImages.Count; imageIndex++)
        {
            if (controlsDemoControllerPrimaryButtonImages[imageIndex] != null)
            {
                controlsDemoControllerPrimaryButtonImages[imageIndex].color = primaryButtonColor;
            }
        }

        for (int imageIndex = 0; imageIndex < controlsDemoControllerSecondaryButtonImages.Count; imageIndex++)
        {
            if (controlsDemoControllerSecondaryButtonImages[imageIndex] != null)
            {
                controlsDemoControllerSecondaryButtonImages[imageIndex].color = secondaryButtonColor;
            }
        }

        for (int imageIndex = 0; imageIndex < controlsDemoControllerTriggerImages.Count; imageIndex++)
        {
            if (controlsDemoControllerTriggerImages[imageIndex] != null)
            {
                controlsDemoControllerTriggerImages[imageIndex].color = triggerActive;
            }
        }

        for (int imageIndex = 0; imageIndex < controlsDemoControllerGripImages.Count; imageIndex++)
        {
            if (controlsDemoControllerGripImages[imageIndex] != null)
            {
                controlsDemoControllerGripImages[imageIndex].color = gripActive;
            }
        }
    }

    /// <summary>
    /// A null list is ignored, and null entries are skipped. The alpha is applied as given, without
    /// clamping.
    /// </summary>
    private static void SetControlsDemoCalloutAlpha(List<CanvasGroup> groups, float alpha)
    {
        if (groups == null)
        {
            return;
        }

        for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            if (groups[groupIndex] != null)
            {
                groups[groupIndex].alpha = alpha;
            }
        }
    }

    /// <summary>
    /// Desktop variant of the frame update: it highlights one key at a time and sets the caption
    /// for the current step.
    /// </summary>
    private void UpdateDesktopKeyboardControlsDemo(float unscaledTime)
    {
        float cycle = Mathf.Max(0.5f, controlsDemoCycleSeconds);
        float phase = Mathf.Repeat(unscaledTime, cycle) / cycle * Mathf.PI * 2f;
        int stepIndex = ResolveControlsDemoStepIndex(unscaledTime);
        // Doubling the phase gives two press pulses per cycle.
        float pressPulse = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Sin(phase * 2f) * 0.5f + 0.5f));

        if (controlsDemoInstructionText != null)
        {
            controlsDemoInstructionText.text = ResolveControlsDemoInstruction(stepIndex, true);
        }

        // All highlights are cleared first, so only the key picked this frame ends up lit.
        ResetDesktopKeyboardHighlights();
        ControlsDemoPreviewInput previewInput = CreateNeutralControlsDemoPreviewInput();
        string caption;
        if (stepIndex == 0)
        {
            // Walks through the key list at 0.45 keys per second, about 2.2 s per key. For
            // example, at t = 10 s the value is 4.5, which floors to index 4 when the array has
            // more than four entries.
            int keyIndex = Mathf.FloorToInt(Mathf.Repeat(unscaledTime * 0.45f, Desktop4DInputKeys.Length));
            string key = Desktop4DInputKeys[keyIndex];
            // The preview amount swings between 0.28 and 0.94 with the pulse, so the motion never
            // drops to zero while a key is shown.
            float amount = Mathf.Lerp(0.28f, 0.94f, pressPulse);
            ApplyDesktop4DKeyPreview(key, amount, ref previewInput, out caption);
            HighlightKeyboardKey(key, Color.Lerp(controlsDemoAccentColor, Color.white, pressPulse * 0.35f));
            previewInput.edgePulse = 0.22f + pressPulse * 0.18f;
        }
        else if (stepIndex == 1)
        {
            // The object keys advance more slowly, at 0.35 keys per second, about 2.9 s each. The
            // raw pulse and phase are passed along, so each key's preview can animate in its own
            // way.
            int keyIndex = Mathf.FloorToInt(Mathf.Repeat(unscaledTime * 0.35f, DesktopObjectInputKeys.Length));
            string key = DesktopObjectInputKeys[keyIndex];
            ApplyDesktopObjectKeyPreview(key, pressPulse, phase, ref previewInput, out caption);
            HighlightKeyboardKey(key, Color.Lerp(controlsDemoSecondaryAccentColor, Color.white, pressPulse * 0.32f));
        }
        else if (stepIndex == 2)
        {
            caption = "Mouse input selects and drags the real scene; the preview stays still while the mouse step is shown.";
        }
        else if (stepIndex == 3)
        {
            caption = "Press Space to open the menu and starter shape, or hold Space to skip the guide.";
        }
        else
        {
            caption = string.Empty;
        }

        if (controlsDemoCaptionText != null)
        {
            controlsDemoCaptionText.text = caption;
        }

        // In steps 2 and 3 the input is still neutral, so the preview holds still, as the step 2
        // caption says.
        UpdateControlsDemoTesseractPreview(previewInput);
    }
}
