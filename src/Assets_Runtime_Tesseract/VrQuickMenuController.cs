/*
 * Routes inspector slider and button input into the selected shape's settings on geometryManager
 * and into the menu-appearance fields, then refreshes the panel. It also runs the runtime-log and
 * bug-report upload coroutine and binds the inspector's three action buttons. A thumbstick-click
 * hold on either controller summons a quick menu that follows that controller. Further methods
 * reset the pose, put world-space menu canvases back to their saved desktop bindings, and
 * rate-limit the syncing of canvas box colliders with canvas visibility. The
 * suppressInspectorSliderCallbacks flag and worldMenusInitialized gate most of these paths.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;

public partial class VrQuickMenuController : MonoBehaviour
{
    /// <summary>
    /// Shape slider handlers share one guard. While suppressInspectorSliderCallbacks is raised,
    /// slider values can be set in code without writing back into the selection. With no manager or
    /// no current shape there is nothing to edit. After the setter runs, UpdateInspectorPanel
    /// re-reads state so the panel shows what the manager now holds.
    /// </summary>
    private void OnInspectorEdgeHueSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionEdgeHue(value);
        UpdateInspectorPanel();
    }

    private void OnInspectorEdgeGraySliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionEdgeGrayscale(value);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// The face hue goes to a different target for each FaceColorEffectMode. FacePalette edits the
    /// active palette face, ColorRamp edits the current ramp stop, and any other mode sets the hue
    /// of the whole face.
    /// </summary>
    private void OnInspectorFaceHueSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        if (geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.FacePalette)
        {
            geometryManager.SetSelectionFacePaletteActiveFaceHue(value);
        }
        else if (geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.ColorRamp)
        {
            geometryManager.SetSelectionFaceRampStopHue(value);
        }
        else
        {
            geometryManager.SetSelectionFaceHue(value);
        }
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Grayscale is routed the same way as the face hue handler, so palette, ramp and plain face
    /// modes each keep their own gray value.
    /// </summary>
    private void OnInspectorFaceGraySliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        if (geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.FacePalette)
        {
            geometryManager.SetSelectionFacePaletteActiveFaceGrayscale(value);
        }
        else if (geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.ColorRamp)
        {
            geometryManager.SetSelectionFaceRampStopGrayscale(value);
        }
        else
        {
            geometryManager.SetSelectionFaceGrayscale(value);
        }
        UpdateInspectorPanel();
    }

    private void OnInspectorAutoRotateSpeedSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionAutoRotateSpeed(value);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Wander minimum and maximum speeds are passed through unchanged. The shown code does not
    /// check here that the minimum stays below the maximum.
    /// </summary>
    private void OnInspectorWanderMinSpeedSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionAutoRotateWanderMinSpeed(value);
        UpdateInspectorPanel();
    }

    private void OnInspectorWanderMaxSpeedSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionAutoRotateWanderMaxSpeed(value);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Unlike the wander rotation speeds, the slider position is not the colour speed itself. It is
    /// first mapped through GeometryManager.EvaluateWanderColorSpeedFromSlider, and only the mapped
    /// result is stored.
    /// </summary>
    private void OnInspectorWanderMinColorSpeedSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionAutoRotateWanderMinColorCycleSpeed(GeometryManager.EvaluateWanderColorSpeedFromSlider(value));
        UpdateInspectorPanel();
    }

    private void OnInspectorWanderMaxColorSpeedSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionAutoRotateWanderMaxColorCycleSpeed(GeometryManager.EvaluateWanderColorSpeedFromSlider(value));
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Target-seconds minimum and maximum are forwarded raw, like the wander speed sliders.
    /// </summary>
    private void OnInspectorWanderMinTargetSecondsSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionAutoRotateWanderMinTargetSeconds(value);
        UpdateInspectorPanel();
    }

    private void OnInspectorWanderMaxTargetSecondsSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionAutoRotateWanderMaxTargetSeconds(value);
        UpdateInspectorPanel();
    }

    private void OnInspectorShapeScaleSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionShapeScale(value);
        UpdateInspectorPanel();
    }

    private void OnInspectorVertexSizeSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionVertexSizeMultiplier(value);
        UpdateInspectorPanel();
    }

    private void OnInspectorVertexOpacitySliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionVertexOpacity(value);
        UpdateInspectorPanel();
    }

    private void OnInspectorVertexTrailLifetimeSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionVertexTrailLifetime(value);
        UpdateInspectorPanel();
    }

    private void OnInspectorEdgeThicknessSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionEdgeThicknessMultiplier(value);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Honeycomb extent and spacing use setters without the Selection prefix, yet they are still
    /// gated on a current shape existing.
    /// </summary>
    private void OnInspectorHoneycombExtentSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetHoneycombExtent(value);
        UpdateInspectorPanel();
    }

    private void OnInspectorHoneycombSpacingSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetHoneycombSpacing(value);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// This is a button handler, not a slider, so it ignores suppressInspectorSliderCallbacks. Each
    /// press advances the slice source one step through CyclePolytopeSliceSource.
    /// </summary>
    private void OnInspectorPolytopeSliceSourcePressed()
    {
        if (geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.CyclePolytopeSliceSource();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Mesh and colour continuity both feed duocylinder-specific setters. Whether they affect other
    /// shapes depends on the manager.
    /// </summary>
    private void OnInspectorMeshContinuitySliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionDuocylinderSurfaceContinuity(value);
        UpdateInspectorPanel();
    }

    private void OnInspectorColorContinuitySliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionDuocylinderColorContinuity(value);
        UpdateInspectorPanel();
    }

    private void OnInspectorColorCycleSpeedSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionColorCycleSpeedMultiplier(value);
        UpdateInspectorPanel();
    }

    private void OnInspectorLabelHueSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionLabelHue(value);
        UpdateInspectorPanel();
    }

    private void OnInspectorLabelGraySliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks || geometryManager == null || geometryManager.GetCurrentShape() == null)
        {
            return;
        }

        geometryManager.SetSelectionLabelGrayscale(value);
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Background and menu appearance sliders only check the suppression flag, because they edit
    /// controller fields rather than the selected shape. Mathf.Repeat wraps the hue into [0,1):
    /// 1.25 becomes 0.25 and -0.1 becomes 0.9.
    /// </summary>
    private void OnInspectorBackgroundHueSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks)
        {
            return;
        }

        inspectorBackgroundHue = Mathf.Repeat(value, 1f);
        ApplyBackgroundMode();
    }

    /// <summary>
    /// The gray slider of the background pair sets opacity, clamped to [0,1], before
    /// ApplyBackgroundMode reapplies the background.
    /// </summary>
    private void OnInspectorBackgroundGraySliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks)
        {
            return;
        }

        inspectorBackgroundOpacity = Mathf.Clamp01(value);
        ApplyBackgroundMode();
    }

    /// <summary>
    /// Each menu colour slider also sets its matching Customized flag. Nothing in this code resets
    /// those flags once they are true.
    /// </summary>
    private void OnInspectorMenuHueSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks)
        {
            return;
        }

        inspectorMenuHue = Mathf.Repeat(value, 1f);
        inspectorMenuPanelColorCustomized = true;
        ApplyMenuAppearanceTheme();
    }

    private void OnInspectorMenuGraySliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks)
        {
            return;
        }

        inspectorMenuGray = Mathf.Clamp01(value);
        inspectorMenuPanelColorCustomized = true;
        ApplyMenuAppearanceTheme();
    }

    /// <summary>
    /// The button hue and gray sliders work like the panel pair, but they write the button fields
    /// and the button Customized flag.
    /// </summary>
    private void OnInspectorMenuButtonHueSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks)
        {
            return;
        }

        inspectorMenuButtonHue = Mathf.Repeat(value, 1f);
        inspectorMenuButtonColorCustomized = true;
        ApplyMenuAppearanceTheme();
    }

    private void OnInspectorMenuButtonGraySliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks)
        {
            return;
        }

        inspectorMenuButtonGray = Mathf.Clamp01(value);
        inspectorMenuButtonColorCustomized = true;
        ApplyMenuAppearanceTheme();
    }

    /// <summary>
    /// The accent pair wraps hue and clamps gray as above and marks the accent colour as
    /// customized.
    /// </summary>
    private void OnInspectorMenuAccentHueSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks)
        {
            return;
        }

        inspectorMenuAccentHue = Mathf.Repeat(value, 1f);
        inspectorMenuAccentColorCustomized = true;
        ApplyMenuAppearanceTheme();
    }

    private void OnInspectorMenuAccentGraySliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks)
        {
            return;
        }

        inspectorMenuAccentGray = Mathf.Clamp01(value);
        inspectorMenuAccentColorCustomized = true;
        ApplyMenuAppearanceTheme();
    }

    /// <summary>
    /// The input-field pair follows the same wrap, clamp and flag pattern for the input colours.
    /// </summary>
    private void OnInspectorMenuInputHueSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks)
        {
            return;
        }

        inspectorMenuInputHue = Mathf.Repeat(value, 1f);
        inspectorMenuInputColorCustomized = true;
        ApplyMenuAppearanceTheme();
    }

    private void OnInspectorMenuInputGraySliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks)
        {
            return;
        }

        inspectorMenuInputGray = Mathf.Clamp01(value);
        inspectorMenuInputColorCustomized = true;
        ApplyMenuAppearanceTheme();
    }

    /// <summary>
    /// Opacity is kept in [0.35,1], so a slider value of 0.2 becomes 0.35. The breadcrumb prints
    /// two decimals, so 0.8 is logged as "0.80".
    /// </summary>
    private void OnInspectorMenuOpacitySliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks)
        {
            return;
        }

        inspectorMenuOpacity = Mathf.Clamp(value, 0.35f, 1f);
        ApplyMenuAppearanceTheme();
        RuntimeBreadcrumbLog.Write("menu", string.Format("Menu opacity set to {0:0.00}.", inspectorMenuOpacity));
    }

    /// <summary>
    /// Text brightness is kept in [0.55,1], so a value of 0.3 is stored as 0.55 before the theme is
    /// reapplied.
    /// </summary>
    private void OnInspectorMenuTextBrightnessSliderChanged(float value)
    {
        if (suppressInspectorSliderCallbacks)
        {
            return;
        }

        inspectorMenuTextBrightness = Mathf.Clamp(value, 0.55f, 1f);
        ApplyMenuAppearanceTheme();
    }

    /// <summary>
    /// Exactly one of the two in-progress flags is true while the coroutine runs, chosen by
    /// isBugReport, and the panel is refreshed right away to show that state. The configured
    /// endpoint is normalized first. If it fails, the reason is both published and logged, and the
    /// flags and the runtimeLogSendCoroutine handle are reset before yield break. This is the same
    /// cleanup the normal exit does at the end.
    /// </summary>
    private System.Collections.IEnumerator SendRuntimeLogCoroutine(string contents, string sourcePath, bool isBugReport = false)
    {
        runtimeLogSendInProgress = !isBugReport;
        bugReportSendInProgress = isBugReport;
        UpdateInspectorPanel();

        string uploadEndpoint;
        string uploadEndpointError;
        if (!RuntimeBreadcrumbUpload.TryNormalizeConfiguredEndpoint(
                runtimeLogUploadEndpoint,
                out uploadEndpoint,
                out uploadEndpointError))
        {
            GameEventBus.PublishMessage("Runtime log upload is unavailable: " + uploadEndpointError + ".");
            RuntimeBreadcrumbLog.Write("log-upload", "Runtime log upload skipped: " + uploadEndpointError + ".");
            runtimeLogSendInProgress = false;
            bugReportSendInProgress = false;
            runtimeLogSendCoroutine = null;
            UpdateInspectorPanel();
            yield break;
        }

        RuntimeBreadcrumbLog.Write(
            "log-upload",
            "Attempting " + (isBugReport ? "bug report" : "runtime log") + " upload to " + uploadEndpoint + " from " + sourcePath + ".");
        // The using block disposes the request on both the success and failure branches. Bug
        // reports go through a separate builder that attaches a fixed description string, and
        // runtime logs use the plain upload request.
        using (UnityWebRequest request = isBugReport
            ? RuntimeBreadcrumbUpload.CreateBugReportUploadRequest(
                uploadEndpoint,
                contents,
                "User-requested runtime bug report from Edit Objects > System.")
            : RuntimeBreadcrumbUpload.CreateUploadRequest(uploadEndpoint, contents))
        {
            yield return request.SendWebRequest();
            // Success needs both a Success result and a 2xx status. For example, a code of 204
            // passes, while 300 or above takes the failure branch even if the transport reported
            // Success.
            if (request.result == UnityWebRequest.Result.Success &&
                request.responseCode >= 200L &&
                request.responseCode < 300L)
            {
                string receiptPath;
                GameEventBus.PublishMessage(
                    RuntimeBreadcrumbUpload.BuildUploadSuccessMessage(
                        request.downloadHandler?.text,
                        isBugReport,
                        out receiptPath));
                RuntimeBreadcrumbLog.Write(
                    "log-upload",
                    string.Format("{0} upload succeeded ({1}).", isBugReport ? "Bug report" : "Runtime log", request.responseCode));
            }
            else
            {
                // If request.error is blank, the error text falls back to the status code, so a
                // 500 with no error text reads "HTTP 500".
                string error = string.IsNullOrWhiteSpace(request.error)
                    ? string.Format("HTTP {0}", request.responseCode)
                    : request.error;
                GameEventBus.PublishMessage(RuntimeBreadcrumbUpload.BuildUploadFailureMessage(uploadEndpoint, error, isBugReport));
                RuntimeBreadcrumbLog.Write(
                    "log-upload",
                    (isBugReport ? "Bug report" : "Runtime log") + " upload failed: " + error + ".");
            }
        }

        // Clearing the flags and the coroutine handle after the using block lets a later send
        // start. The final panel refresh hides the busy state.
        runtimeLogSendInProgress = false;
        bugReportSendInProgress = false;
        runtimeLogSendCoroutine = null;
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Two things are written. First comes one breadcrumb line with the menu visibility flags,
    /// where panelActive is false if panelRoot is null. Then the full snapshot is delegated to
    /// RuntimeDebugSnapshot with this controller's XR, geometry, manipulator and camera references
    /// and the two audit switches.
    /// </summary>
    private void WriteRuntimeDebugSnapshot(
        string reason,
        bool includeRendererAudit,
        bool includeCameraAudit)
    {
        RuntimeBreadcrumbLog.Write(
            "snapshot-menu",
            string.Format(
                "reason={0} category={1} mainVisible={2} featureVisible={3} mathVisible={4} systemVisible={5} utilityVisible={6} courseVisible={7} panelActive={8}",
                reason,
                activeFeaturePanelCategory,
                mainMenuVisible,
                IsFeatureMenuVisible(),
                IsMathLabVisible(),
                IsSystemVisible(),
                IsUtilityVisible(),
                IsCourseMenuVisible(),
                panelRoot != null && panelRoot.gameObject.activeSelf));
        RuntimeDebugSnapshot.WriteSnapshot(
            reason,
            xrBootstrap,
            geometryManager,
            objectManipulator,
            referenceCamera,
            includeRendererAudit,
            includeCameraAudit);
    }

    /// <summary>
    /// The action is stored in the ref slot even when the button ends up hidden. The button is
    /// shown and interactable only if there is both an action and non-blank text. For example, a
    /// valid action with text "  " leaves the button hidden and the label empty, but the slot still
    /// holds the action.
    /// </summary>
    private void SetInspectorAction(Button button, TextMeshProUGUI label, string text, System.Action action, ref System.Action actionSlot)
    {
        actionSlot = action;
        bool hasAction = action != null && !string.IsNullOrWhiteSpace(text);
        if (button != null)
        {
            button.gameObject.SetActive(hasAction);
            button.interactable = hasAction;
        }

        if (label != null)
        {
            label.text = hasAction ? text : string.Empty;
        }
    }

    /// <summary>
    /// The slot may be null, so the call is null-conditional. The panel is refreshed whether or not
    /// an action ran, since an action may change what the inspector shows.
    /// </summary>
    private void InvokeInspectorPrimaryAction()
    {
        inspectorPrimaryAction?.Invoke();
        UpdateInspectorPanel();
    }

    private void InvokeInspectorSecondaryAction()
    {
        inspectorSecondaryAction?.Invoke();
        UpdateInspectorPanel();
    }

    private void InvokeInspectorTertiaryAction()
    {
        inspectorTertiaryAction?.Invoke();
        UpdateInspectorPanel();
    }

    /// <summary>
    /// Both controllers are polled on each call, each with its own hold timer. While the quick menu
    /// is visible, it is repositioned to follow the controller that owns it.
    /// </summary>
    private void UpdateQuickMenuHold()
    {
        UpdateQuickMenuHoldForPointer(leftPointer, leftDevice, ref leftQuickMenuHoldBeganAt);
        UpdateQuickMenuHoldForPointer(rightPointer, rightDevice, ref rightQuickMenuHoldBeganAt);
        if (quickMenuRoot != null && quickMenuRoot.gameObject.activeSelf && quickMenuOwner != null)
        {
            UpdateQuickMenuPose(quickMenuOwner);
        }
    }

    /// <summary>
    /// holdStartedAt holds three states. A value of -1 means the stick is not held. A time value
    /// means the hold began at that unscaled time. float.MaxValue means the menu was already shown
    /// for this hold, which keeps ShowQuickMenu from running again every frame. The threshold is at
    /// least 0.1 s. With quickMenuHoldSeconds 0.5 and a click starting at 10.0, the menu opens at
    /// 10.5.
    /// </summary>
    private void UpdateQuickMenuHoldForPointer(PointerState pointer, InputDevice device, ref float holdStartedAt)
    {
        if (quickMenuRoot == null || pointer == null || !device.isValid || pointer.rayOrigin == null)
        {
            return;
        }

        if (ReadThumbstickClick(device) && !pointer.hoverCapturesScene)
        {
            if (holdStartedAt < 0f)
            {
                holdStartedAt = Time.unscaledTime;
            }
            if (holdStartedAt < float.MaxValue && Time.unscaledTime - holdStartedAt >= Mathf.Max(0.1f, quickMenuHoldSeconds))
            {
                ShowQuickMenu(pointer, true);
                holdStartedAt = float.MaxValue;
            }
            return;
        }

        // If the click is released, or the pointer's hover captures the scene, the timer resets.
        // The menu closes only if this pointer is its owner, so releasing one hand does not close
        // a menu the other hand opened.
        holdStartedAt = -1f;
        if (quickMenuOwner == pointer)
        {
            ShowQuickMenu(pointer, false);
        }
    }

    /// <summary>
    /// The hide path ignores owner and clears quickMenuOwner, so ShowQuickMenu(null, false) is a
    /// valid way to close the menu. The show path needs an owner with a ray origin, because the
    /// pose is computed from it.
    /// </summary>
    private void ShowQuickMenu(PointerState owner, bool visible)
    {
        if (quickMenuRoot == null)
        {
            return;
        }

        if (!visible)
        {
            quickMenuRoot.gameObject.SetActive(false);
            quickMenuOwner = null;
            UpdateVisibilityState();
            return;
        }

        if (owner == null || owner.rayOrigin == null)
        {
            return;
        }

        // The owner is set before the pose update and the pulse, and both read it. The utility
        // canvas group is forced to be fully opaque and to accept raycasts, so the menu can be
        // clicked as soon as it appears.
        quickMenuOwner = owner;
        quickMenuRoot.gameObject.SetActive(true);
        if (utilityCanvasGroup != null)
        {
            utilityCanvasGroup.alpha = 1f;
            utilityCanvasGroup.interactable = true;
            utilityCanvasGroup.blocksRaycasts = true;
        }
        UpdateQuickMenuPose(owner);
        PulsePointer(owner, hoverPulseAmplitudeScale, hoverPulseDurationScale);
        UpdateVisibilityState();
    }

    /// <summary>
    /// The menu is placed along the controller ray, at a distance of at least
    /// PanelHeaderOutlineWidth. quickMenuAnchorOffset is in the ray's local space, so
    /// TransformVector applies the ray's rotation and scale to it. The rotation turns only around
    /// the vertical axis, with forward pointing from the head toward the menu. It is skipped when
    /// the horizontal gap is 1 cm or less, where LookRotation would get a near-zero vector.
    /// </summary>
    private void UpdateQuickMenuPose(PointerState owner)
    {
        if (quickMenuRoot == null || owner == null || owner.rayOrigin == null)
        {
            return;
        }

        Vector3 targetPosition = owner.rayOrigin.position
            + owner.rayOrigin.forward * Mathf.Max(PanelHeaderOutlineWidth, quickMenuAnchorDistance)
            + owner.rayOrigin.TransformVector(quickMenuAnchorOffset);
        quickMenuRoot.position = targetPosition;
        if (referenceCamera != null)
        {
            Vector3 headPosition = XRRuntimeBootstrap.ResolveComfortHeadWorldPosition(referenceCamera, 1.2f);
            Vector3 lookDirection = targetPosition - headPosition;
            lookDirection.y = 0f;
            if (lookDirection.sqrMagnitude > 0.0001f)
            {
                quickMenuRoot.rotation = Quaternion.LookRotation(lookDirection.normalized, Vector3.up);
            }
        }
    }

    /// <summary>
    /// With a questRig, content is re-anchored there. Otherwise the workspace is placed 1.8 units
    /// along the camera's forward, which is not flattened, so head pitch tilts the spot, and 0.04
    /// units lower. The panel is then recentered and the inspector refreshed in both cases.
    /// </summary>
    private void TriggerResetPoseAction()
    {
        if (questRig != null)
        {
            questRig.ReanchorComfortContentNow();
        }
        if (graphWorkspaceController != null && graphWorkspaceController.workspaceRoot != null && questRig == null && referenceCamera != null)
        {
            Vector3 headPosition = XRRuntimeBootstrap.ResolveComfortHeadWorldPosition(referenceCamera, 1.2f);
            graphWorkspaceController.workspaceRoot.transform.position = headPosition
                + referenceCamera.transform.forward * 1.8f
                + Vector3.up * -0.04f;
        }

        RecenterPanel();
        UpdateInspectorPanel();
        GameEventBus.PublishMessage("Reset pose applied: panel and workspace recentered.");
    }

    /// <summary>
    /// This runs only after world menus were set up. It puts five canvases back on their saved
    /// bindings, hides the utility and quick menus, and then clears worldMenusInitialized so a
    /// second call does nothing.
    /// </summary>
    private void RestoreDesktopMenusIfNeeded()
    {
        if (!worldMenusInitialized)
        {
            return;
        }

        RestoreCanvasBinding(featureMenuCanvas);
        RestoreCanvasBinding(shapeSelectorCanvas);
        RestoreCanvasBinding(shapeAutomationCanvas);
        RestoreCanvasBinding(coursePresetCanvas);
        RestoreCanvasBinding(onboardingCanvas);
        SetUtilityVisible(false);
        ShowQuickMenu(null, false);

        worldMenusInitialized = false;
        if (panelRoot != null)
        {
            panelRoot.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// A canvas with no saved snapshot, or with no RectTransform, is left unchanged. SetParent uses
    /// worldPositionStays false so the stored local values apply as they were saved. The sibling
    /// index is set after reparenting, because it is relative to the new parent.
    /// </summary>
    private void RestoreCanvasBinding(Canvas canvas)
    {
        if (canvas == null)
        {
            return;
        }

        CanvasBindingState state;
        if (!originalCanvasBindings.TryGetValue(canvas, out state))
        {
            return;
        }

        RectTransform rectTransform = canvas.GetComponent<RectTransform>();
        if (rectTransform == null)
        {
            return;
        }

        rectTransform.SetParent(state.parent, false);
        rectTransform.SetSiblingIndex(state.siblingIndex);
        rectTransform.anchorMin = state.anchorMin;
        rectTransform.anchorMax = state.anchorMax;
        rectTransform.pivot = state.pivot;
        rectTransform.sizeDelta = state.sizeDelta;
        rectTransform.anchoredPosition3D = state.anchoredPosition3D;
        rectTransform.localScale = state.localScale;
        rectTransform.localRotation = state.localRotation;

        // The render mode, camera and sorting are restored after the rect layout. The scaler's
        // pixels-per-unit values are restored only if a CanvasScaler is present.
        canvas.renderMode = state.renderMode;
        canvas.worldCamera = state.worldCamera;
        canvas.overrideSorting = state.overrideSorting;
        canvas.sortingOrder = state.sortingOrder;

        CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
        if (scaler != null)
        {
            scaler.referencePixelsPerUnit = state.referencePixelsPerUnit;
            scaler.dynamicPixelsPerUnit = state.dynamicPixelsPerUnit;
        }
    }

    /// <summary>
    /// Unforced calls are skipped while a deferred menu refresh is pending or before
    /// nextColliderRefreshAt. The interval is at least 0.15 s, so a setting of 0.05 still waits
    /// 0.15 s. Forced calls also reschedule the next refresh.
    /// </summary>
    private void RefreshCanvasCollidersIfNeeded(bool force, bool canvasAlreadyUpdated = false)
    {
        if (!worldMenusInitialized)
        {
            return;
        }
        if (!force && deferredMenuGeometryRefreshPending)
        {
            return;
        }
        if (!force && Time.unscaledTime < nextColliderRefreshAt)
        {
            return;
        }

        nextColliderRefreshAt = Time.unscaledTime + Mathf.Max(0.15f, colliderRefreshIntervalSeconds);
        // ForceUpdateCanvases makes rect sizes current before colliders are fitted. Callers that
        // have just done this pass true to skip a second update.
        if (!canvasAlreadyUpdated)
        {
            Canvas.ForceUpdateCanvases();
        }

        EnsureRectCollidersIfVisible(featureMenuCanvas, IsFeatureMenuVisible());
        EnsureRectCollidersIfVisible(shapeSelectorCanvas, IsShapeSelectorVisible());
        EnsureRectCollidersIfVisible(shapeAutomationCanvas, IsShapeAutomationPanelVisible());
        EnsureRectCollidersIfVisible(mathLabCanvas, IsMathLabVisible());
        EnsureRectCollidersIfVisible(systemCanvas, IsSystemVisible());
        EnsureRectCollidersIfVisible(coursePresetCanvas, IsCourseMenuVisible());
        EnsureRectCollidersIfVisible(onboardingCanvas, IsOnboardingVisible());
        EnsureRectCollidersIfVisible(utilityCanvas, IsUtilityVisible());
        EnsureRectCollidersIfVisible(ambientCanvas, IsAmbientCardVisible());
        EnsureRectCollidersIfVisible(textKeyboardCanvas, IsTextKeyboardVisible());
        // SyncTransforms pushes the collider changes into physics at once, so raycasts made before
        // the next simulation step use the new shapes.
        Physics.SyncTransforms();
    }

    /// <summary>
    /// A visible canvas gets its rect colliders ensured. A hidden canvas has them disabled, so rays
    /// stop hitting menus the user cannot see.
    /// </summary>
    private void EnsureRectCollidersIfVisible(Canvas canvas, bool visible)
    {
        if (canvas == null)
        {
            return;
        }

        if (!visible)
        {
            DisableRectColliders(canvas);
            return;
        }

        EnsureRectColliders(canvas);
    }

    /// <summary>
    /// This includes inactive children, because of the true argument, and disables every
    /// BoxCollider under the canvas, whichever code added it. Null entries are skipped.
    /// </summary>
    private static void DisableRectColliders(Canvas canvas)
    {
        if (canvas == null)
        {
            return;
        }

        BoxCollider[] colliders = canvas.GetComponentsInChildren<BoxCollider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i] != null)
            {
                colliders[i].enabled = false;
            }
        }
    }
}
