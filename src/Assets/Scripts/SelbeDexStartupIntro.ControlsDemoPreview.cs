/*
 * Turns desktop key cues and per-frame input into a ControlsDemoPreviewInput value of 4D plane
 * angles, pitch/yaw/roll, scale and edge styling. It picks one of four instruction steps and draws
 * a tesseract from that input. Drawing goes through an engine 4D object rendered by a dedicated
 * camera when that setup is complete; otherwise vertices are rotated and projected in code onto UI
 * line rectangles. Helpers here poll XR controllers for a primary-button press edge and a timed
 * two-hand dismiss chord, and they share the ControllerDevices list and chord timer. ForceDismiss
 * and SuppressForLicenseGate reset the intro's shared demo and guide flags before hiding
 * everything.
 */
using System.Collections.Generic;
using TMPro;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;
using Oculus.Interaction;

public partial class SelbeDexStartupIntro : MonoBehaviour
{
    private void ResetDesktopKeyboardHighlights()
    {
        // Two dark tints keep movement and object keys distinguishable when idle, so each call
        // restores every key to its group's idle colour before any highlight is applied.
        Color inactiveMovementKeyColor = new Color(0.10f, 0.16f, 0.15f, 1.0f);
        Color inactiveObjectKeyColor = new Color(0.13f, 0.14f, 0.15f, 1.0f);

        for (int i = 0; i < controlsDemoKeyboard4dKeyImages.Count; i++)
        {
            // Entries can be null or destroyed objects, whose Unity == override also reports null;
            // those slots are skipped rather than throwing.
            if (controlsDemoKeyboard4dKeyImages[i] != null)
            {
                controlsDemoKeyboard4dKeyImages[i].color = inactiveMovementKeyColor;
            }
        }

        for (int i = 0; i < controlsDemoKeyboardObjectKeyImages.Count; i++)
        {
            if (controlsDemoKeyboardObjectKeyImages[i] != null)
            {
                controlsDemoKeyboardObjectKeyImages[i].color = inactiveObjectKeyColor;
            }
        }
    }

    private void HighlightKeyboardKey(string keyName, Color color)
    {
        // Unknown key names and destroyed images are ignored, so a key missing from the name map
        // never throws and simply stays at its idle colour.
        if (controlsDemoKeyboardKeyImagesByName.TryGetValue(keyName, out Image keyImage) && keyImage != null)
        {
            keyImage.color = color;
        }
    }

    /// <summary>
    /// Adds or subtracts amount on one plane angle of the caller's preview struct and returns a
    /// matching caption; because the struct is passed by ref, several calls in one frame
    /// accumulate.
    /// </summary>
    private static void ApplyDesktop4DKeyPreview(
        string keyName,
        float amount,
        ref ControlsDemoPreviewInput previewInput,
        out string caption)
    {
        switch (keyName)
        {
            case "Key_Q":
                previewInput.yz -= amount;
                caption = "Pressed Q: YZ- 3D plane rotation is applied to the tesseract preview.";
                break;
            case "Key_E":
                previewInput.yz += amount;
                caption = "Pressed E: YZ+ 3D plane rotation is applied to the tesseract preview.";
                break;
            case "Key_A":
                previewInput.xy -= amount;
                caption = "Pressed A: XY- 3D plane rotation is applied to the tesseract preview.";
                break;
            case "Key_D":
                previewInput.xy += amount;
                caption = "Pressed D: XY+ 3D plane rotation is applied to the tesseract preview.";
                break;
            case "Key_W":
                previewInput.xz += amount;
                caption = "Pressed W: XZ+ 3D plane rotation is applied to the tesseract preview.";
                break;
            case "Key_S":
                previewInput.xz -= amount;
                caption = "Pressed S: XZ- 3D plane rotation is applied to the tesseract preview.";
                break;
            case "Key_J":
                previewInput.xw -= amount;
                caption = "Pressed J: XW- 4D fold is applied to the tesseract preview.";
                break;
            case "Key_L":
                previewInput.xw += amount;
                caption = "Pressed L: XW+ 4D fold is applied to the tesseract preview.";
                break;
            case "Key_I":
                previewInput.yw += amount;
                caption = "Pressed I: YW+ 4D fold is applied to the tesseract preview.";
                break;
            case "Key_K":
                previewInput.yw -= amount;
                caption = "Pressed K: YW- 4D fold is applied to the tesseract preview.";
                break;
            case "Key_U":
                previewInput.zw -= amount;
                caption = "Pressed U: ZW- 4D fold is applied to the tesseract preview.";
                break;
            // Any name not matched above, not only the O key, falls through to ZW+ with the O
            // caption.
            default:
                previewInput.zw += amount;
                caption = "Pressed O: ZW+ 4D fold is applied to the tesseract preview.";
                break;
        }
    }

    /// <summary>
    /// Maps an object or toggle key cue onto the preview; pulse (0..1) drives step size and
    /// intensity, and phase feeds the sine and cosine sway used by the motion-style keys.
    /// </summary>
    private static void ApplyDesktopObjectKeyPreview(
        string keyName,
        float pulse,
        float phase,
        ref ControlsDemoPreviewInput previewInput,
        out string caption)
    {
        // Rotation step per call grows with pulse, e.g. pulse 0.5 gives 0.24 + 0.64 * 0.5 = 0.56
        // radians.
        float smallStep = Mathf.Lerp(0.24f, 0.88f, pulse);
        switch (keyName)
        {
            case "ArrowLeft":
                previewInput.yaw -= smallStep;
                caption = "Pressed Left Arrow: selected object yaw rotates left; the preview mirrors that rotation.";
                break;
            case "ArrowRight":
                previewInput.yaw += smallStep;
                caption = "Pressed Right Arrow: selected object yaw rotates right; the preview mirrors that rotation.";
                break;
            case "ArrowUp":
                previewInput.pitch += smallStep;
                caption = "Pressed Up Arrow: selected object pitches upward; the preview mirrors that rotation.";
                break;
            case "ArrowDown":
                previewInput.pitch -= smallStep;
                caption = "Pressed Down Arrow: selected object pitches downward; the preview mirrors that rotation.";
                break;
            case "Minus":
                // Scale is assigned, not accumulated: pulse 0.5 gives 0.86 here and 1.14 for
                // Equals, and pulse 0 returns to 1.0.
                previewInput.scale = Mathf.Lerp(1.0f, 0.72f, pulse);
                caption = "Pressed -: selected object scales smaller; the preview shrinks with the key cue.";
                break;
            case "Equals":
                previewInput.scale = Mathf.Lerp(1.0f, 1.28f, pulse);
                caption = "Pressed +: selected object scales larger; the preview grows with the key cue.";
                break;
            case "Alpha6Smooth":
                // Sine and cosine of the same phase sway two planes out of step, so the pose
                // traces a loop instead of a line.
                previewInput.xy += Mathf.Sin(phase) * 0.22f;
                previewInput.yw += Mathf.Cos(phase) * 0.18f;
                previewInput.edgePulse = 0.16f;
                caption = "Pressed 6: Smooth mode eases selected-shape motion; the preview eases through a softer turn.";
                break;
            case "Alpha7Pulse":
                previewInput.edgePulse = pulse;
                caption = "Pressed 7: Edge Pulse animates selected-shape edges; the preview pulses those edges.";
                break;
            case "Alpha8Spectrum":
                previewInput.spectrumEdges = true;
                previewInput.edgePulse = 0.35f;
                caption = "Pressed 8: Spectrum Edges colors selected-shape edges; the preview switches to spectrum edges.";
                break;
            case "Alpha9Wander":
                previewInput.xw += Mathf.Sin(phase) * 0.58f;
                previewInput.yz += Mathf.Cos(phase) * 0.46f;
                previewInput.edgePulse = 0.28f;
                caption = "Pressed 9: Wander adds automated selected-shape motion; the preview wanders through 4D planes.";
                break;
            case "Key_VVertices":
                previewInput.edgePulse = 0.20f;
                caption = "Pressed V: vertex markers toggle for the selected shape; the preview emphasizes its tesseract corners.";
                break;
            case "Key_FFaces":
                previewInput.xy += Mathf.Sin(phase) * 0.18f;
                caption = "Pressed F: faces toggle for the selected shape; the preview keeps the same tesseract pose while face visibility changes in the scene.";
                break;
            case "Key_NLabels":
                previewInput.yw += Mathf.Cos(phase) * 0.20f;
                caption = "Pressed N: labels/numbers toggle for the selected shape so vertices and faces can be identified.";
                break;
            case "Key_HContrast":
                previewInput.edgePulse = 0.46f;
                caption = "Pressed H: high-contrast presentation toggles for readability.";
                break;
            // Unmatched names land here with the P caption, turning on spectrum edges with a pulse
            // from 0.25 at pulse 0 up to 0.82 at pulse 1.
            default:
                previewInput.spectrumEdges = true;
                previewInput.edgePulse = Mathf.Lerp(0.25f, 0.82f, pulse);
                caption = "Pressed P: Disco Colors toggles the selected-shape chromatic/disco presentation.";
                break;
        }
    }

    /// <summary>
    /// Returns a step in 0..3, either the manually advanced index or one derived from the clock so
    /// the four steps repeat in equal slices of the cycle.
    /// </summary>
    private int ResolveControlsDemoStepIndex(float unscaledTime)
    {
        if (controlsDemoRequiresExplicitContinue)
        {
            // The clamp keeps a manual index that was advanced past the end or left negative
            // inside the four steps.
            return Mathf.Clamp(controlsDemoManualStepIndex, 0, 3);
        }

        // The 0.5 s floor prevents division by zero or a negative cycle when the configured length
        // is zero or below.
        float cycleSeconds = Mathf.Max(0.5f, controlsDemoCycleSeconds);
        float cycleTime = Mathf.Repeat(unscaledTime, cycleSeconds);
        // Example: a cycle of 8 s at time 21 s gives a cycle time of 5, 5/8 * 4 = 2.5, floor 2, so
        // step 3/4 is shown; the clamp catches any rounding at the top edge.
        return Mathf.Clamp(Mathf.FloorToInt((cycleTime / cycleSeconds) * 4.0f), 0, 3);
    }

    private string ResolveControlsDemoInstruction(int stepIndex, bool desktopLayout)
    {
        // Desktop text describes keyboard and mouse bindings, while the other branch describes XR
        // controllers; an index outside 0..2 shows the fourth step in both.
        if (desktopLayout)
        {
            return stepIndex switch
            {
                0 => "Step 1/4 - Plane controls: WASDQE controls 3D planes; J/L, K/I, and U/O control 4D folds.",
                1 => "Step 2/4 - Object controls: Shift+WASD moves, +/- or scroll scales, and mouse drag selects or moves shapes.",
                2 => "Step 3/4 - Visual toggles: V vertices, F faces, N labels, H contrast, P disco, 6-9 motion styles.",
                _ => "Step 4/4 - Utility: F1 focus, F2 menu, F5 automation, PgUp/PgDn select, Delete removes."
            };
        }

        return stepIndex switch
        {
            0 => "Step 1/4 - Joysticks: left stick rotates in 3D, right stick folds through 4D planes.",
            1 => "Step 2/4 - Stick clicks: left cycles 3D axes, right cycles 4D fold pairs.",
            2 => "Step 3/4 - Triggers and grips: trigger selects/grabs; left grip scales down, right grip scales up.",
            _ => "Step 4/4 - Face buttons: A next/confirm, B back/close, Y menu, hold A + X to skip."
        };
    }

    /// <summary>
    /// Animates the press arrow above a stick. At pulse 0 it sits 58 units up at scale 0.94 and is
    /// invisible; at pulse 1 it is 42 up at scale 1.08 and fully opaque.
    /// </summary>
    private static void UpdatePressArrow(RectTransform arrow, CanvasGroup group, Vector2 stickBasePosition, float pulse)
    {
        if (arrow != null)
        {
            arrow.anchoredPosition = stickBasePosition + new Vector2(0.0f, Mathf.Lerp(58.0f, 42.0f, pulse));
            float originalScaleValue = Mathf.Lerp(0.94f, 1.08f, pulse);
            arrow.localScale = new Vector3(originalScaleValue, originalScaleValue, 1.0f);
        }

        if (group != null)
        {
            // Alpha stays exactly 0 until pulse exceeds 0.001, then jumps to about 0.42, so the
            // idle arrow is hidden completely instead of showing faintly.
            group.alpha = pulse > 0.001f ? Mathf.Lerp(0.42f, 1.0f, pulse) : 0.0f;
        }
    }

    private void UpdateControlsDemoTesseractPreview(ControlsDemoPreviewInput input)
    {
        // The engine path takes precedence; when it succeeds the hand-projected lines are hidden
        // so the two renderings never overlap.
        if (UpdateControlsDemoEngineTesseractPreview(input))
        {
            SetControlsDemoProjectedTesseractLinesVisible(false);
            return;
        }

        SetControlsDemoProjectedTesseractLinesVisible(true);

        // Without the root or a full set of core and glow lines the fallback draws nothing, which
        // avoids indexing past the end of either list.
        if (controlsDemoTesseractRoot == null ||
            controlsDemoTesseractCoreLines.Count < ControlsDemoTesseractEdgeCount ||
            controlsDemoTesseractGlowLines.Count < ControlsDemoTesseractEdgeCount)
        {
            return;
        }

        Vector2[] projectedVertices = new Vector2[ControlsDemoTesseractVertices.Length];
        for (int i = 0; i < ControlsDemoTesseractVertices.Length; i++)
        {
            // Each vertex is rotated through all six planes in a fixed XY, XZ, XW, YZ, YW, ZW
            // order; changing the order changes the resulting pose because plane rotations do not
            // commute.
            Vector4 point = ControlsDemoTesseractVertices[i];

            // XY/XZ/YZ are 3D rotations, while XW/YW/ZW reveal 4D structure.
            RotateControlsDemoPlane(ref point, 0, 1, input.xy);
            // Axis indices are 0 = x, 1 = y, 2 = z and 3 = w, as read by GetControlsDemoAxis.
            RotateControlsDemoPlane(ref point, 0, 2, input.xz);
            RotateControlsDemoPlane(ref point, 0, 3, input.xw);
            RotateControlsDemoPlane(ref point, 1, 2, input.yz);
            RotateControlsDemoPlane(ref point, 1, 3, input.yw);
            RotateControlsDemoPlane(ref point, 2, 3, input.zw);

            const float wDistance = 3.05f;
            // Perspective divide along w: w = 1 gives 3.05 / 2.63 ≈ 1.16 and w = -1 gives 3.05 /
            // 3.47 ≈ 0.88, so the positive-w cube draws larger. The 1.2 floor only applies once w
            // exceeds about 4.4.
            float wScale = Mathf.Max(1.2f, wDistance - point.w * 0.42f);
            float wProjection = wDistance / wScale;
            Vector3 cube = new Vector3(point.x * wProjection, point.y * wProjection, point.z * wProjection);
            // After the 4D fold collapses to 3D, object pitch, yaw and roll are applied to the 3D
            // point.
            cube = RotateControlsDemoPoint(cube, input.pitch, input.yaw, input.roll);

            const float cameraDistance = 3.35f;
            float zScale = cameraDistance + cube.z * 0.48f;
            // At cube.z = 0 and scale 1 a unit maps to 208 / 3.35 ≈ 62 UI units. The 1.85 floor
            // caps magnification for points far in front, and the 0.35 floor stops scale from
            // shrinking the shape to nothing.
            float projection = 208.0f * Mathf.Max(0.35f, input.scale) / Mathf.Max(1.85f, zScale);
            projectedVertices[i] = new Vector2(
                cube.x * projection + input.offset.x,
                cube.y * projection + input.offset.y);
        }

        for (int edge = 0; edge < ControlsDemoTesseractEdgeCount; edge++)
        {
            // Edges are stored as flat index pairs, so edge n uses entries 2n and 2n+1 as its two
            // vertex indices.
            int aIndex = ControlsDemoTesseractEdges[edge * 2];
            int bIndex = ControlsDemoTesseractEdges[edge * 2 + 1];
            Vector2 a = projectedVertices[aIndex];
            Vector2 b = projectedVertices[bIndex];

            float preview = Mathf.Clamp01(input.edgePulse);
            // Width grows from 4 to 7.2 with edge pulse; the glow line is drawn 6.2 units wider
            // under the core line.
            float lineWidth = Mathf.Lerp(4.0f, 7.2f, preview);
            // Spectrum mode spreads hues by edge index and drifts them over unscaled time;
            // otherwise colours blend between the two accents by edge/31.
            Color coreColor = input.spectrumEdges
                ? Color.HSVToRGB(Mathf.Repeat(edge / 32.0f + Time.unscaledTime * 0.08f, 1.0f), 0.78f, 1.0f)
                : Color.Lerp(controlsDemoAccentColor, controlsDemoSecondaryAccentColor, edge / 31.0f);
            coreColor.a = Mathf.Lerp(0.78f, 1.0f, preview);

            Color glowColor = coreColor;
            glowColor.a = Mathf.Lerp(0.14f, 0.34f, preview);

            UpdateLine(controlsDemoTesseractGlowLines[edge], a, b, lineWidth + 6.2f);
            UpdateLine(controlsDemoTesseractCoreLines[edge], a, b, lineWidth);
            SetLineColor(controlsDemoTesseractGlowLines[edge], glowColor);
            SetLineColor(controlsDemoTesseractCoreLines[edge], coreColor);
        }
    }

    /// <summary>
    /// Returns false when any engine component is missing, which makes the caller fall back to the
    /// projected lines.
    /// </summary>
    private bool UpdateControlsDemoEngineTesseractPreview(ControlsDemoPreviewInput input)
    {
        if (!controlsDemoEngineTesseractReady
            || controlsDemoEngineTesseract == null
            || controlsDemoEngineTesseractController == null
            || controlsDemoEngineTesseractCamera == null
            || controlsDemoEngineTesseractTexture == null
            || controlsDemoEngineTesseractImage == null)
        {
            return false;
        }

        // The same plane order as the fallback is composed into one matrix; notify: false is
        // passed to SetRotation on each preview update.
        Matrix4x4 rotation = ComposeControlsDemo4DRotation(input);
        controlsDemoEngineTesseractController.SetRotation(rotation, notify: false);

        Transform previewTransform = controlsDemoEngineTesseract.transform;
        // Pitch, yaw and roll are stored in radians on the input struct and converted to degrees
        // for Quaternion.Euler.
        previewTransform.localRotation = Quaternion.Euler(
            input.pitch * Mathf.Rad2Deg,
            input.yaw * Mathf.Rad2Deg,
            input.roll * Mathf.Rad2Deg);
        previewTransform.localScale = Vector3.one * Mathf.Max(0.35f, input.scale);

        float preview = Mathf.Clamp01(input.edgePulse);
        UpdateControlsDemoEngineTesseractEdges(input, preview);
        UpdateControlsDemoEngineTesseractVertices(input, preview);

        // While the demo is inactive the image and camera are disabled and no render happens, yet
        // true is still returned so the fallback lines stay hidden.
        bool controlsDemoVisible = controlsDemoActive;
        controlsDemoEngineTesseractImage.enabled = controlsDemoVisible;
        controlsDemoEngineTesseractCamera.enabled = controlsDemoVisible;
        if (controlsDemoVisible)
        {
            // A manual Render call refreshes the preview texture with the pose just set, once per
            // update while the demo is visible.
            controlsDemoEngineTesseractCamera.Render();
        }
        return true;
    }

    private void UpdateControlsDemoEngineTesseractEdges(ControlsDemoPreviewInput input, float pulse)
    {
        if (controlsDemoEngineTesseract == null)
        {
            return;
        }

        // Renderers are re-fetched on each call, inactive children included, so line renderers
        // added later under the object are styled as well.
        LineRenderer[] edgeRenderers = controlsDemoEngineTesseract.GetComponentsInChildren<LineRenderer>(true);
        for (int i = 0; i < edgeRenderers.Length; i++)
        {
            LineRenderer edgeRenderer = edgeRenderers[i];
            if (edgeRenderer == null)
            {
                continue;
            }

            // Width multiplier ranges from 0.032 at pulse 0 to 0.068 at pulse 1.
            edgeRenderer.widthMultiplier = Mathf.Lerp(0.032f, 0.068f, pulse);
            Color edgeColor = input.spectrumEdges
                ? Color.HSVToRGB(Mathf.Repeat(i / Mathf.Max(1.0f, edgeRenderers.Length) + Time.unscaledTime * 0.08f, 1.0f), 0.78f, 1.0f)
                : Color.Lerp(controlsDemoAccentColor, controlsDemoSecondaryAccentColor, i / Mathf.Max(1.0f, edgeRenderers.Length - 1.0f));
            edgeColor.a = Mathf.Lerp(0.78f, 1.0f, pulse);
            edgeRenderer.startColor = edgeColor;
            // The end colour leans 28% toward the secondary accent, giving each edge a slight
            // gradient along its length.
            edgeRenderer.endColor = Color.Lerp(edgeColor, controlsDemoSecondaryAccentColor, 0.28f);
        }
    }

    /// <summary>
    /// Builds a fresh visual state for every vertex on each call and hands the whole array to the
    /// object in one SetVertexVisualStates call.
    /// </summary>
    private void UpdateControlsDemoEngineTesseractVertices(ControlsDemoPreviewInput input, float pulse)
    {
        // Objects that report no vertices are skipped, so no empty array is sent.
        if (controlsDemoEngineTesseract == null || controlsDemoEngineTesseract.VertexCount <= 0)
        {
            return;
        }

        Rotatable4DObject.VertexVisualState[] vertexStates =
            new Rotatable4DObject.VertexVisualState[controlsDemoEngineTesseract.VertexCount];
        for (int i = 0; i < vertexStates.Length; i++)
        {
            Color vertexColor = input.spectrumEdges
                ? Color.HSVToRGB(Mathf.Repeat(i / Mathf.Max(1.0f, vertexStates.Length) + Time.unscaledTime * 0.08f, 1.0f), 0.70f, 1.0f)
                : Color.Lerp(controlsDemoSecondaryAccentColor, Color.white, Mathf.Lerp(0.08f, 0.32f, pulse));
            vertexColor.a = 1.0f;

            vertexStates[i] = new Rotatable4DObject.VertexVisualState
            {
                active = true,
                color = vertexColor,
                scaleMultiplier = Mathf.Lerp(1.05f, 1.56f, pulse)
            };
        }

        controlsDemoEngineTesseract.SetVertexVisualStates(vertexStates);
    }

    private static Matrix4x4 ComposeControlsDemo4DRotation(ControlsDemoPreviewInput input)
    {
        // Each plane matrix is multiplied on the left of the running product, so for a column
        // vector the composite applies XY first and ZW last, matching RotateControlsDemoPlane's
        // order.
        Matrix4x4 rotation = Matrix4x4.identity;
        ApplyControlsDemoPlaneRotation(ref rotation, 0, 1, input.xy);
        ApplyControlsDemoPlaneRotation(ref rotation, 0, 2, input.xz);
        ApplyControlsDemoPlaneRotation(ref rotation, 0, 3, input.xw);
        ApplyControlsDemoPlaneRotation(ref rotation, 1, 2, input.yz);
        ApplyControlsDemoPlaneRotation(ref rotation, 1, 3, input.yw);
        ApplyControlsDemoPlaneRotation(ref rotation, 2, 3, input.zw);
        return rotation;
    }

    private static void ApplyControlsDemoPlaneRotation(ref Matrix4x4 rotation, int firstAxis, int secondAxis, float radians)
    {
        // Angles within 0.0001 radians of zero are skipped, which saves a multiply and leaves the
        // matrix exactly unchanged when that plane is idle.
        if (Mathf.Abs(radians) <= 0.0001f)
        {
            return;
        }

        rotation = Quaternion4D.FromPlaneAngle(firstAxis, secondAxis, radians).ToMatrix() * rotation;
    }

    /// <summary>
    /// Rotates the point within the plane of two axes by the standard 2D formula; for example,
    /// first = 1, second = 0 at π/2 becomes first = 0, second = 1.
    /// </summary>
    private static void RotateControlsDemoPlane(ref Vector4 point, int firstAxis, int secondAxis, float radians)
    {
        if (Mathf.Abs(radians) <= 0.0001f)
        {
            return;
        }

        float sin = Mathf.Sin(radians);
        float cos = Mathf.Cos(radians);
        // Both coordinates are read before either is written; writing the first axis earlier would
        // feed the rotated value into the second axis.
        float first = GetControlsDemoAxis(point, firstAxis);
        float second = GetControlsDemoAxis(point, secondAxis);
        SetControlsDemoAxis(ref point, firstAxis, first * cos - second * sin);
        SetControlsDemoAxis(ref point, secondAxis, first * sin + second * cos);
    }

    /// <summary>
    /// Any index other than 0, 1 or 2 reads w, so out-of-range axes silently act as w.
    /// </summary>
    private static float GetControlsDemoAxis(Vector4 point, int axis)
    {
        return axis switch
        {
            0 => point.x,
            1 => point.y,
            2 => point.z,
            _ => point.w
        };
    }

    private static void SetControlsDemoAxis(ref Vector4 point, int axis, float value)
    {
        switch (axis)
        {
            case 0:
                point.x = value;
                break;
            case 1:
                point.y = value;
                break;
            case 2:
                point.z = value;
                break;
            default:
                point.w = value;
                break;
        }
    }

    /// <summary>
    /// Rotates about X by pitch, then about Y by yaw, then about Z by roll. Each stage uses the
    /// coordinates produced by the previous one, so the order shapes the result.
    /// </summary>
    private static Vector3 RotateControlsDemoPoint(Vector3 point, float pitch, float yaw, float roll)
    {
        float sinX = Mathf.Sin(pitch);
        float cosX = Mathf.Cos(pitch);
        float y = point.y * cosX - point.z * sinX;
        float z = point.y * sinX + point.z * cosX;
        point.y = y;
        point.z = z;

        float sinY = Mathf.Sin(yaw);
        float cosY = Mathf.Cos(yaw);
        float x = point.x * cosY + point.z * sinY;
        z = -point.x * sinY + point.z * cosY;
        point.x = x;
        point.z = z;

        float sinZ = Mathf.Sin(roll);
        float cosZ = Mathf.Cos(roll);
        x = point.x * cosZ - point.y * sinZ;
        y = point.x * sinZ + point.y * cosZ;
        point.x = x;
        point.y = y;
        return point;
    }

    /// <summary>
    /// Line rectangles are coloured through their Image component; rects without one, or null
    /// rects, are left untouched.
    /// </summary>
    private static void SetLineColor(RectTransform rect, Color color)
    {
        if (rect != null && rect.TryGetComponent<Image>(out Image image))
        {
            image.color = color;
        }
    }

    /// <summary>
    /// Builds a centred UI rectangle under parent; with the anchors and pivot at 0.5,
    /// anchoredPosition is the offset from the parent's centre.
    /// </summary>
    private static RectTransform CreateDemoImage(
        RectTransform parent,
        string name,
        Vector2 anchoredPosition,
        Vector2 size,
        Color color)
    {
        GameObject go = new GameObject(name);
        // Passing false keeps local values, so the rect is laid out in the parent's UI space
        // instead of keeping its world position.
        go.transform.SetParent(parent, false);
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;

        Image image = go.AddComponent<Image>();
        image.color = color;
        // Raycasts are off so decorative demo images never block clicks or pointer input meant for
        // the UI underneath.
        image.raycastTarget = false;
        return rect;
    }

    /// <summary>
    /// Creates centred, word-wrapped TextMeshPro text with the same anchoring rules as
    /// CreateDemoImage, and it also ignores raycasts.
    /// </summary>
    private static TMP_Text CreateDemoText(
        RectTransform parent,
        string name,
        Vector2 anchoredPosition,
        Vector2 size,
        string textValue,
        int fontSize,
        Color color,
        TextAlignmentOptions alignment)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;

        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        text.text = textValue;
        text.fontSize = fontSize;
        text.color = color;
        text.alignment = alignment;
        text.enableWordWrapping = true;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Ensures the text has a CanvasGroup, hides it at alpha 0 and appends it to groups; each call
    /// appends again, so registering the same object twice lists its group twice.
    /// </summary>
    private void RegisterControlsDemoCallout(TMP_Text text, List<CanvasGroup> groups)
    {
        if (text == null || groups == null)
        {
            return;
        }

        CanvasGroup group = text.gameObject.GetComponent<CanvasGroup>();
        if (group == null)
        {
            group = text.gameObject.AddComponent<CanvasGroup>();
        }

        group.alpha = 0.0f;
        groups.Add(group);
    }

    /// <summary>
    /// Rect overload with the same behaviour: reuses an existing CanvasGroup, starts it hidden and
    /// adds it to the list.
    /// </summary>
    private void RegisterControlsDemoCallout(RectTransform rect, List<CanvasGroup> groups)
    {
        if (rect == null || groups == null)
        {
            return;
        }

        CanvasGroup group = rect.gameObject.GetComponent<CanvasGroup>();
        if (group == null)
        {
            group = rect.gameObject.AddComponent<CanvasGroup>();
        }

        group.alpha = 0.0f;
        groups.Add(group);
    }

    /// <summary>
    /// The checks run in a fixed order: demo children follow controlsDemoActive, guide children
    /// follow contextGuideActive, logo images always stay on, and only the remaining images take
    /// the argument.
    /// </summary>
    private void SetNonLogoImagesEnabled(bool enabled)
    {
        if (modalRoot == null)
        {
            return;
        }

        Image[] images = modalRoot.GetComponentsInChildren<Image>(true);
        foreach (Image image in images)
        {
            if (image == null)
            {
                continue;
            }

            // IsChildOf also returns true for the root transform itself, so an Image on the demo
            // root follows the demo flag too.
            if (controlsDemoRoot != null && image.transform.IsChildOf(controlsDemoRoot))
            {
                image.enabled = controlsDemoActive;
            }
            else if (contextGuideRoot != null && image.transform.IsChildOf(contextGuideRoot))
            {
                image.enabled = contextGuideActive;
            }
            else if (logoRoot != null && image.transform.IsChildOf(logoRoot))
            {
                image.enabled = true;
            }
            else
            {
                image.enabled = enabled;
            }
        }
    }

    private bool IsXrActive()
    {
        return IsXrActuallyActive();
    }

    /// <summary>
    /// The desktop layout is used only when the presentation is not world space and no XR device is
    /// active; either condition alone switches to the controller layout.
    /// </summary>
    private bool ShouldUseDesktopControlsDemo()
    {
        return !usingWorldSpacePresentation && !IsXrActuallyActive();
    }

    private bool IsXrActuallyActive()
    {
        // A present bootstrap is authoritative; XRSettings.isDeviceActive is only consulted when
        // the bootstrap reference is missing.
        if (xrBootstrap != null)
        {
            return xrBootstrap.IsXrActive;
        }

        return XRSettings.isDeviceActive;
    }

    /// <summary>
    /// Reports a press only on the call where the button goes from up to down. Because the stored
    /// state updates on every call, a second call in the same frame returns false.
    /// </summary>
    private bool IsAnyControllerPrimaryButtonDown()
    {
        bool primaryPressed = IsAnyControllerPrimaryPressed();
        bool newlyPressed = primaryPressed && !controllerPrimaryWasPressed;
        controllerPrimaryWasPressed = primaryPressed;
        return newlyPressed;
    }

    private bool IsAnyControllerPrimaryPressed()
    {
        // The shared device list is cleared and refilled on each poll, so results never carry over
        // devices from an earlier frame.
        ControllerDevices.Clear();
        InputDevices.GetDevicesWithCharacteristics(
            InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Controller,
            ControllerDevices);

        for (int i = 0; i < ControllerDevices.Count; i++)
        {
            InputDevice device = ControllerDevices[i];
            // Devices that do not expose the primary button are skipped rather than counted as
            // released.
            if (device.TryGetFeatureValue(PrimaryButtonUsage, out bool isPressed) && isPressed)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true once both hands have held the primary button continuously for the configured
    /// time. Releasing either hand resets the timer.
    /// </summary>
    private bool IsControllerDismissChordHeld(float deltaSeconds)
    {
        ControllerDevices.Clear();
        InputDevices.GetDevicesWithCharacteristics(
            InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Controller,
            ControllerDevices);

        bool leftPressed = false;
        bool rightPressed = false;
        bool hasHandednessByHand = false;
        int pressedControllerCount = 0;

        for (int i = 0; i < ControllerDevices.Count; i++)
        {
            InputDevice device = ControllerDevices[i];
            bool isLeft = (device.characteristics & InputDeviceCharacteristics.Left) != 0;
            bool isRight = (device.characteristics & InputDeviceCharacteristics.Right) != 0;
            // This becomes true when any controller reports a hand, even one that is not pressed,
            // which disables the count-based fallback below.
            hasHandednessByHand |= isLeft || isRight;

            if (!device.TryGetFeatureValue(PrimaryButtonUsage, out bool isPressed) || !isPressed)
            {
                continue;
            }

            if (isLeft)
            {
                leftPressed = true;
            }
            else if (isRight)
            {
                rightPressed = true;
            }
            else
            {
                pressedControllerCount++;
            }
        }

        bool dismissChordHeld = leftPressed && rightPressed;
        // Only when no device reports left or right are two or more pressed unhanded controllers
        // accepted as the chord.
        if (!dismissChordHeld && !hasHandednessByHand)
        {
            dismissChordHeld = pressedControllerCount >= 2;
        }

        if (!dismissChordHeld)
        {
            controllerDismissChordTimer = 0f;
            return false;
        }

        // Negative deltas are ignored. With a 1 s hold and 0.016 s frames the chord fires after
        // about 63 frames; the hold time never drops below 0.05 s.
        controllerDismissChordTimer += Mathf.Max(0f, deltaSeconds);
        return controllerDismissChordTimer >= Mathf.Max(0.05f, controllerDismissChordHoldSeconds);
    }

    /// <summary>
    /// Sets presentation flags directly from the xrActive argument, bypassing device detection,
    /// then applies exactly one of the three layouts.
    /// </summary>
    public void ForceConfigurePresentationForTests(bool xrActive, Camera camera)
    {
        referenceCamera = camera;
        worldSpacePoseLocked = false;

        if (rootCanvas == null)
        {
            rootCanvas = GetComponent<Canvas>();
        }

        presentationConfigured = true;
        usingWorldSpacePresentation = xrActive;
        // The logo-only overlay needs XR plus both minimal-presentation options and a disabled
        // context guide; otherwise XR falls back to full world space.
        usingOverlayLogoPresentation = xrActive
                                       && useMinimalWorldSpacePresentation
                                       && useOverlayLogoPresentationInXr
                                       && !useContextGuide;

        if (usingOverlayLogoPresentation)
        {
            ApplyLogoOnlyOverlayPresentation();
        }
        else if (xrActive)
        {
            ApplyWorldSpacePresentation();
        }
        else
        {
            ApplyScreenSpacePresentation();
        }
    }

    public void ForceDismiss()
    {
        // Coroutines are stopped first so a running intro sequence cannot set flags again after
        // they are cleared below.
        StopAllCoroutines();
        ResolveDeferredStarterShapeBeforeExit();
        // skipRequested is set true here, marking the intro as skipped, whereas the license-gate
        // path clears it.
        skipRequested = true;
        ignoreSkipInputUntilUnscaled = 0f;
        startupPresentationPending = false;
        IsVisible = false;
        worldSpacePoseLocked = false;
        controlsDemoActive = false;
        contextGuideActive = false;
        openingTransitionActive = false;
        controllerDismissChordTimer = 0f;
        skipKeyHoldTimer = 0f;
        controllerPrimaryWasPressed = false;
        controlsDemoInputArmed = false;
        controlsDemoAdvanceRequested = false;
        controlsDemoSkipRequested = false;
        controlsDemoManualStepIndex = 0;
        contextGuideInputArmed = false;
        contextGuideAdvanceRequested = false;
        contextGuideSkipRequested = false;
        contextGuideStepIndex = 0;
        visibleSinceUnscaled = -1f;

        // Visual teardown runs after the flags are cleared, so SetControlsDemoVisible and the
        // others see the demo and guide already inactive.
        SetControlsDemoVisible(false);
        SetContextGuideVisible(false);
        ApplyVisible(false, 0f);
        ApplyHiddenContentState(false);
        // The challenge is resumed last, once the intro is fully hidden.
        ResumeChallengeIfNeeded();
    }

    /// <summary>
    /// Licensing owns the first frame. This disables the full intro so it
    /// does not compete with the license gate.
    /// </summary>
    public void SuppressForLicenseGate()
    {
        // References are cached before anything else, so rootCanvas and the other objects can be
        // hidden even if this runs before normal setup.
        CacheReferences();
        StopAllCoroutines();

        skipRequested = false;
        ignoreSkipInputUntilUnscaled = 0f;
        startupPresentationPending = false;
        IsVisible = false;
        worldSpacePoseLocked = false;
        controlsDemoActive = false;
        contextGuideActive = false;
        openingTransitionActive = false;
        controllerDismissChordTimer = 0f;
        skipKeyHoldTimer = 0f;
        controllerPrimaryWasPressed = false;
        controlsDemoInputArmed = false;
        controlsDemoAdvanceRequested = false;
        controlsDemoSkipRequested = false;
        controlsDemoManualStepIndex = 0;
        contextGuideInputArmed = false;
        contextGuideAdvanceRequested = false;
        contextGuideSkipRequested = false;
        contextGuideStepIndex = 0;
        visibleSinceUnscaled = -1f;

        SetControlsDemoVisible(false);
        SetContextGuideVisible(false);
        ApplyVisible(false, 0f);
        ApplyHiddenContentState(false);
        ResumeChallengeIfNeeded();

        if (rootCanvas != null)
        {
            // Disabling the canvas hides the intro's UI in addition to the visibility state
            // applied above.
            rootCanvas.enabled = false;
        }

        // Turning the component off stops its Unity update callbacks, so no skip or demo input is
        // polled while the license gate is shown.
        enabled = false;
    }
}
