/*
 * Tracks, shows and hides a set of VR menu panels, and moves pointer focus among their controls.
 * Each visibility check reads the overlay component's own flag when one is assigned. Otherwise it
 * reads a CanvasGroup, which counts as shown when alpha is above 0.01 and blocksRaycasts is set.
 * Setters write alpha (inspectorMenuOpacity clamped to 0.35–1), interactable and blocksRaycasts
 * together, then clear any pointer hover or focus left on a hidden canvas. UpdateVisibilityState
 * rebuilds mainMenuVisible and IsAnyMenuVisible from these checks and switches panelRoot to match.
 * Startup release opens a timed recovery window that ApplyStartupMenuRecoveryIfNeeded polls, and
 * TryCloseCurrentSubmenu and TryStepFocus turn back presses and stick input into closing one layer
 * or stepping focus.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class VrQuickMenuController : MonoBehaviour
{
    /// <summary>
    /// Acts only while menuSuppressedByStartupIntro is set, so calls after the first do nothing.
    /// mainMenuVisible is only ever switched on here (from startVisible), never off.
    /// </summary>
    private void ReleaseStartupIntroSuppression()
    {
        if (!menuSuppressedByStartupIntro)
        {
            return;
        }

        menuSuppressedByStartupIntro = false;
        if (startVisible)
        {
            mainMenuVisible = true;
        }

        // Must run before the flags below are set. It resets startupRecoveryGeometryRefreshQueued
        // and startupRecoveryRecenterApplied to false, so calling it afterwards would make the
        // recovery window repeat the refresh and recenter.
        BeginStartupMenuRecoveryWindow();

        // With world menus built, panelRoot stays active while any other overlay is open, even if
        // the main menu stays hidden.
        if (worldMenusInitialized)
        {
            SetFeatureMenuVisible(mainMenuVisible);
            SetUtilityVisible(mainMenuVisible);
            ApplyModeLayout(true);
            if (panelRoot != null)
            {
                panelRoot.gameObject.SetActive(
                    mainMenuVisible ||
                    IsCourseMenuVisible() ||
                    IsShapeSelectorVisible() ||
                    IsShapeAutomationPanelVisible() ||
                    IsTextKeyboardVisible());
            }
            if (mainMenuVisible)
            {
                RecenterPanel();
            }
            if (mainMenuVisible)
            {
                // Marks the recenter as done so ApplyStartupMenuRecoveryIfNeeded does not recenter
                // the panel a second time.
                startupRecoveryRecenterApplied = true;
            }
            ScheduleDeferredMenuGeometryRefresh(true, 0f);
            // Tells the recovery pass that a geometry refresh is already scheduled, so it does not
            // queue another.
            startupRecoveryGeometryRefreshQueued = true;
            return;
        }

        // Before world menus exist, only panelRoot's active state follows the main menu flag.
        if (panelRoot != null)
        {
            panelRoot.gameObject.SetActive(mainMenuVisible);
        }
    }

    /// <summary>
    /// Falls back in order: component flag, then CanvasGroup, then mainMenuVisible when neither is
    /// assigned. A group at alpha 0.005 still blocking raycasts counts as hidden.
    /// </summary>
    private bool IsFeatureMenuVisible()
    {
        if (featureMenuVisibility != null)
        {
            return featureMenuVisibility.IsVisible;
        }

        if (featureMenuGroup != null)
        {
            return featureMenuGroup.alpha > 0.01f && featureMenuGroup.blocksRaycasts;
        }

        return mainMenuVisible;
    }

    /// <summary>
    /// Always false while exposeMathLabPanel is off, whatever the group says. Without a group, it
    /// infers visibility from the open main menu and the active category.
    /// </summary>
    private bool IsMathLabVisible()
    {
        if (!exposeMathLabPanel)
        {
            return false;
        }

        if (mathLabCanvasGroup != null)
        {
            return mathLabCanvasGroup.alpha > 0.01f && mathLabCanvasGroup.blocksRaycasts;
        }

        return mainMenuVisible && activeFeaturePanelCategory == FeaturePanelCategory.MathLab;
    }

    /// <summary>
    /// Same inference as the MathLab check, but without an expose flag gating it.
    /// </summary>
    private bool IsSystemVisible()
    {
        if (systemCanvasGroup != null)
        {
            return systemCanvasGroup.alpha > 0.01f && systemCanvasGroup.blocksRaycasts;
        }

        return mainMenuVisible && activeFeaturePanelCategory == FeaturePanelCategory.System;
    }

    /// <summary>
    /// Unlike the feature menu check, this reports false when neither the component nor the group
    /// is assigned.
    /// </summary>
    private bool IsCourseMenuVisible()
    {
        if (coursePresetMenu != null)
        {
            return coursePresetMenu.IsVisible;
        }

        return coursePresetGroup != null && coursePresetGroup.alpha > 0.01f && coursePresetGroup.blocksRaycasts;
    }

    private bool IsShapeSelectorVisible()
    {
        if (shapeSelectorOverlay != null)
        {
            return shapeSelectorOverlay.IsOpen;
        }

        return shapeSelectorGroup != null && shapeSelectorGroup.alpha > 0.01f && shapeSelectorGroup.blocksRaycasts;
    }

    /// <summary>
    /// Prefers the locally assigned group, then falls back to the controller's own panelGroup.
    /// </summary>
    private bool IsShapeAutomationPanelVisible()
    {
        if (shapeAutomationGroup != null)
        {
            return shapeAutomationGroup.alpha > 0.01f && shapeAutomationGroup.blocksRaycasts;
        }

        return shapeAutomationPanelController != null &&
               shapeAutomationPanelController.panelGroup != null &&
               shapeAutomationPanelController.panelGroup.alpha > 0.01f &&
               shapeAutomationPanelController.panelGroup.blocksRaycasts;
    }

    private bool IsOnboardingVisible()
    {
        if (onboardingOverlay != null)
        {
            return onboardingOverlay.IsVisible;
        }

        return onboardingGroup != null && onboardingGroup.alpha > 0.01f && onboardingGroup.blocksRaycasts;
    }

    private bool IsAmbientCardVisible()
    {
        return ambientCanvasGroup != null && ambientCanvasGroup.alpha > 0.01f && ambientCanvasGroup.blocksRaycasts;
    }

    private bool IsTextKeyboardVisible()
    {
        return textKeyboardGroup != null && textKeyboardGroup.alpha > 0.01f && textKeyboardGroup.blocksRaycasts;
    }

    /// <summary>
    /// Without a utility group, the check counts as visible if any of four child roots is active.
    /// The context strip counts only when showVrContextStrip is on.
    /// </summary>
    private bool IsUtilityVisible()
    {
        if (utilityCanvasGroup != null)
        {
            return utilityCanvasGroup.alpha > 0.01f && utilityCanvasGroup.blocksRaycasts;
        }

        bool contextVisible = showVrContextStrip && contextStripRoot != null && contextStripRoot.gameObject.activeSelf;
        bool legendVisible = controlsLegendRoot != null && controlsLegendRoot.gameObject.activeSelf;
        bool inspectorVisible = inspectorRoot != null && inspectorRoot.gameObject.activeSelf;
        bool quickVisible = quickMenuRoot != null && quickMenuRoot.gameObject.activeSelf;
        return contextVisible || legendVisible || inspectorVisible || quickVisible;
    }

    /// <summary>
    /// Alpha example: opacity 0.2 shows at 0.35, and 1.4 shows at 1. Pointer state is cleared on
    /// hide even when neither the component nor the group exists, so no hover or focus survives on
    /// the hidden canvas.
    /// </summary>
    private void SetFeatureMenuVisible(bool visible)
    {
        if (featureMenuVisibility != null)
        {
            featureMenuVisibility.SetVisible(visible);
        }
        else if (featureMenuGroup != null)
        {
            featureMenuGroup.alpha = visible ? Mathf.Clamp(inspectorMenuOpacity, 0.35f, 1f) : 0f;
            featureMenuGroup.interactable = visible;
            featureMenuGroup.blocksRaycasts = visible;
        }

        if (!visible)
        {
            ClearPointerStateForCanvas(leftPointer, featureMenuCanvas);
            ClearPointerStateForCanvas(rightPointer, featureMenuCanvas);
        }
    }

    /// <summary>
    /// A call with true still hides the panel when exposeMathLabPanel is off. With no group it
    /// returns before placing the slot or clearing pointers.
    /// </summary>
    private void SetMathLabVisible(bool visible)
    {
        if (!exposeMathLabPanel)
        {
            visible = false;
        }

        if (mathLabCanvasGroup == null)
        {
            return;
        }

        // Repositions the canvas to the active category's offset on every show and hide, not only
        // on show.
        SetDetachedPanelSlot(mathLabCanvas, ResolveActiveFeatureCategoryCanvasOffset());
        mathLabCanvasGroup.alpha = visible ? Mathf.Clamp(inspectorMenuOpacity, 0.35f, 1f) : 0f;
        mathLabCanvasGroup.interactable = visible;
        mathLabCanvasGroup.blocksRaycasts = visible;

        if (!visible)
        {
            ClearPointerStateForCanvas(leftPointer, mathLabCanvas);
            ClearPointerStateForCanvas(rightPointer, mathLabCanvas);
        }
    }

    /// <summary>
    /// Same sequence as SetMathLabVisible, without the expose gate.
    /// </summary>
    private void SetSystemVisible(bool visible)
    {
        if (systemCanvasGroup == null)
        {
            return;
        }

        SetDetachedPanelSlot(systemCanvas, ResolveActiveFeatureCategoryCanvasOffset());
        systemCanvasGroup.alpha = visible ? Mathf.Clamp(inspectorMenuOpacity, 0.35f, 1f) : 0f;
        systemCanvasGroup.interactable = visible;
        systemCanvasGroup.blocksRaycasts = visible;

        if (!visible)
        {
            ClearPointerStateForCanvas(leftPointer, systemCanvas);
            ClearPointerStateForCanvas(rightPointer, systemCanvas);
        }
    }

    /// <summary>
    /// Writes only localPosition, and silently skips a missing canvas or RectTransform.
    /// </summary>
    private void SetDetachedPanelSlot(Canvas canvas, Vector3 localOffset)
    {
        if (canvas == null)
        {
            return;
        }

        RectTransform rect = canvas.GetComponent<RectTransform>();
        if (rect == null)
        {
            return;
        }

        rect.localPosition = localOffset;
    }

    /// <summary>
    /// Each child root shows only when visible and its own show flag are both true. The action root
    /// and the category root share showUtilityDebugActions.
    /// </summary>
    private void SetUtilityVisible(bool visible)
    {
        if (alwaysVisibleActionsRoot != null)
        {
            alwaysVisibleActionsRoot.gameObject.SetActive(visible && showUtilityDebugActions);
        }

        if (contextStripRoot != null)
        {
            contextStripRoot.gameObject.SetActive(visible && showVrContextStrip);
        }

        if (featureModeHeaderRoot != null)
        {
            featureModeHeaderRoot.gameObject.SetActive(visible && showModeSegmentButtons);
        }

        if (featurePanelCategoryRoot != null)
        {
            featurePanelCategoryRoot.gameObject.SetActive(visible && showUtilityDebugActions);
        }

        if (utilityCanvasGroup != null)
        {
            utilityCanvasGroup.alpha = visible ? Mathf.Clamp(inspectorMenuOpacity, 0.35f, 1f) : 0f;
            utilityCanvasGroup.interactable = visible;
            utilityCanvasGroup.blocksRaycasts = visible;
        }

        // The drawer and grab-bridge updates run after the roots and group have changed, on every
        // call, including hides.
        ApplyControlsDrawerVisibility();
        UpdateControlsDrawerToggleVisual();
        ApplyInspectorDrawerVisibility();
        ApplyPanelGrabBridgeVisibility();
    }

    /// <summary>
    /// The component path returns early, so the group is used only when no component exists.
    /// Pointer clearing for this canvas is done by the caller.
    /// </summary>
    private void SetCourseMenuVisible(bool visible)
    {
        if (coursePresetMenu != null)
        {
            coursePresetMenu.SetVisible(visible);
            return;
        }

        if (coursePresetGroup != null)
        {
            coursePresetGroup.alpha = visible ? Mathf.Clamp(inspectorMenuOpacity, 0.35f, 1f) : 0f;
            coursePresetGroup.interactable = visible;
            coursePresetGroup.blocksRaycasts = visible;
        }
    }

    /// <summary>
    /// Chooses the pointer whose hover captures the scene, right first. When neither captures it,
    /// the right pointer is used.
    /// </summary>
    private bool TryCloseCurrentSubmenu()
    {
        PointerState sourcePointer = rightPointer.hoverCapturesScene ? rightPointer :
            leftPointer.hoverCapturesScene ? leftPointer :
            rightPointer;
        return TryCloseCurrentSubmenu(sourcePointer);
    }

    /// <summary>
    /// Closes exactly one layer per call, in this priority order: quick menu, keyboard, onboarding,
    /// shape automation, shape selector, course menu, expanded accordion section, then the main
    /// menu. Repeated back presses therefore peel layers one at a time. Returns false only when
    /// nothing was open.
    /// </summary>
    private bool TryCloseCurrentSubmenu(PointerState sourcePointer)
    {
        if (quickMenuRoot != null && quickMenuRoot.gameObject.activeSelf)
        {
            ShowQuickMenu(sourcePointer, false);
            PulsePointer(sourcePointer, hoverPulseAmplitudeScale, hoverPulseDurationScale);
            return true;
        }

        // Same selection rule as the parameterless overload, used when the caller passes null.
        PointerState effectivePointer = sourcePointer ??
            (rightPointer.hoverCapturesScene ? rightPointer : leftPointer.hoverCapturesScene ? leftPointer : rightPointer);

        // Ends the active text entry, then drops both pointers' hold on the keyboard canvas before
        // recomputing visibility.
        if (IsTextKeyboardVisible())
        {
            EndActiveTextEntry(true);
            ClearPointerStateForCanvas(leftPointer, textKeyboardCanvas);
            ClearPointerStateForCanvas(rightPointer, textKeyboardCanvas);
            PulsePointer(effectivePointer, hoverPulseAmplitudeScale, hoverPulseDurationScale);
            UpdateVisibilityState();
            return true;
        }

        // Hides onboarding through the overlay when present; otherwise it zeroes the group by
        // hand.
        if (IsOnboardingVisible())
        {
            if (onboardingOverlay != null)
            {
                onboardingOverlay.Hide();
            }
            else if (onboardingGroup != null)
            {
                onboardingGroup.alpha = 0f;
                onboardingGroup.interactable = false;
                onboardingGroup.blocksRaycasts = false;
            }
            ClearPointerStateForCanvas(leftPointer, onboardingCanvas);
            ClearPointerStateForCanvas(rightPointer, onboardingCanvas);
            PulsePointer(effectivePointer, hoverPulseAmplitudeScale, hoverPulseDurationScale);
            UpdateVisibilityState();
            return true;
        }

        if (IsShapeAutomationPanelVisible())
        {
            SetShapeAutomationPanelVisible(false);
            PulsePointer(effectivePointer, hoverPulseAmplitudeScale, hoverPulseDurationScale);
            UpdateVisibilityState();
            return true;
        }

        if (IsShapeSelectorVisible())
        {
            // Pointer state on the selector canvas is cleared even when there is no overlay to
            // close.
            shapeSelectorOverlay?.Close();
            ClearPointerStateForCanvas(leftPointer, shapeSelectorCanvas);
            ClearPointerStateForCanvas(rightPointer, shapeSelectorCanvas);
            PulsePointer(effectivePointer, hoverPulseAmplitudeScale, hoverPulseDurationScale);
            UpdateVisibilityState();
            return true;
        }

        if (IsCourseMenuVisible())
        {
            SetCourseMenuVisible(false);
            ClearPointerStateForCanvas(leftPointer, coursePresetCanvas);
            ClearPointerStateForCanvas(rightPointer, coursePresetCanvas);
            PulsePointer(effectivePointer, hoverPulseAmplitudeScale, hoverPulseDurationScale);
            UpdateVisibilityState();
            return true;
        }

        // Collapses only the first expanded section found, so several expanded sections need
        // several presses before the main menu closes.
        int expandedFeatureSection = ResolveExpandedFeatureSectionIndex();
        if (expandedFeatureSection >= 0 && featureMenuAccordion != null)
        {
            featureMenuAccordion.SetSectionExpanded(expandedFeatureSection, false, false);
            PulsePointer(effectivePointer, hoverPulseAmplitudeScale, hoverPulseDurationScale);
            UpdateVisibilityState();
            return true;
        }

        if (mainMenuVisible)
        {
            SetVisible(false, false);
            PulsePointer(effectivePointer, hoverPulseAmplitudeScale, hoverPulseDurationScale);
            UpdateVisibilityState();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike the course menu, this writes both the controller and the group when both exist.
    /// </summary>
    private void SetShapeAutomationPanelVisible(bool visible)
    {
        if (shapeAutomationPanelController != null)
        {
            shapeAutomationPanelController.SetVisible(visible);
        }
        if (shapeAutomationGroup != null)
        {
            shapeAutomationGroup.alpha = visible ? Mathf.Clamp(inspectorMenuOpacity, 0.35f, 1f) : 0f;
            shapeAutomationGroup.interactable = visible;
            shapeAutomationGroup.blocksRaycasts = visible;
        }
        if (!visible)
        {
            ClearPointerStateForCanvas(leftPointer, shapeAutomationCanvas);
            ClearPointerStateForCanvas(rightPointer, shapeAutomationCanvas);
        }
    }

    /// <summary>
    /// mainMenuVisible is rebuilt from the three panel checks only after world menus are
    /// initialized; before that, the stored value is kept.
    /// </summary>
    private void UpdateVisibilityState()
    {
        if (worldMenusInitialized)
        {
            mainMenuVisible = IsFeatureMenuVisible() || IsMathLabVisible() || IsSystemVisible();
        }

        bool quickMenuVisible = quickMenuRoot != null && quickMenuRoot.gameObject.activeSelf;
        // The any-menu flag also covers the quick menu, the ambient card and the keyboard.
        // Onboarding is not part of it.
        bool anyMenuVisible = ((mainMenuVisible || IsShapeSelectorVisible() || IsShapeAutomationPanelVisible() || IsCourseMenuVisible()) ||
                               quickMenuVisible ||
                               IsAmbientCardVisible() ||
                               IsTextKeyboardVisible());
        IsAnyMenuVisible = anyMenuVisible;
        if (panelRoot != null)
        {
            panelRoot.gameObject.SetActive(anyMenuVisible);
        }
        // Emphasis is refreshed only when everything has closed.
        if (!anyMenuVisible)
        {
            RefreshMenuEmphasis();
        }
    }

    /// <summary>
    /// A window of zero or less disables recovery, using -1 as the "no window" marker. Otherwise
    /// the window lasts at least 0.1 s. For example, 2 s starting at unscaledTime 10 ends at 12,
    /// and the first attempt is due immediately. Unscaled time keeps the window running while
    /// timeScale is 0.
    /// </summary>
    private void BeginStartupMenuRecoveryWindow()
    {
        if (startupMenuRecoveryWindowSeconds <= 0f)
        {
            startupMenuRecoveryEndsAt = -1f;
            startupRecoveryGeometryRefreshQueued = false;
            startupRecoveryRecenterApplied = false;
            return;
        }

        startupMenuRecoveryEndsAt = Time.unscaledTime + Mathf.Max(0.1f, startupMenuRecoveryWindowSeconds);
        nextStartupMenuRecoveryAt = Time.unscaledTime;
        startupRecoveryGeometryRefreshQueued = false;
        startupRecoveryRecenterApplied = false;
    }

    /// <summary>
    /// Exits outside the window and between ticks. Each tick reschedules the next one at least 0.05
    /// s later, so an interval of 0.01 becomes 0.05.
    /// </summary>
    private void ApplyStartupMenuRecoveryIfNeeded()
    {
        if (startupMenuRecoveryEndsAt < 0f || Time.unscaledTime > startupMenuRecoveryEndsAt)
        {
            return;
        }

        if (Time.unscaledTime < nextStartupMenuRecoveryAt)
        {
            return;
        }

        // The tick is used up even when panelRoot is missing.
        nextStartupMenuRecoveryAt = Time.unscaledTime + Mathf.Max(0.05f, startupMenuRecoveryIntervalSeconds);
        if (panelRoot == null)
        {
            return;
        }

        // Acts only while the main menu should be visible. A successful pass sets the end time to
        // -1, so recovery runs once. While the menu stays hidden, polling continues until the
        // window expires.
        if (mainMenuVisible)
        {
            if (worldMenusInitialized)
            {
                SetFeatureMenuVisible(true);
                SetUtilityVisible(true);
                // Skips a refresh already scheduled by ReleaseStartupIntroSuppression or an
                // earlier tick.
                if (!startupRecoveryGeometryRefreshQueued)
                {
                    ApplyModeLayout(true);
                    ScheduleDeferredMenuGeometryRefresh(true, 0f);
                    startupRecoveryGeometryRefreshQueued = true;
                }
            }
            panelRoot.gameObject.SetActive(true);
            // Skips a recenter already applied, so the user does not see the panel jump twice.
            if (!startupRecoveryRecenterApplied)
            {
                RecenterPanel();
                startupRecoveryRecenterApplied = true;
            }
            startupMenuRecoveryEndsAt = -1f;
        }
    }

    /// <summary>
    /// Resets everything the pointer holds. It sends exit to the hovered target, drops focus and
    /// hover references, zeroes the stored previous-press flags and ends any drag or stick gesture.
    /// </summary>
    private void ClearPointerState(PointerState pointer)
    {
        SendPointerExit(pointer.hoveredTarget, pointer);
        pointer.hoveredTarget = null;
        ClearFocus(pointer);
        pointer.hoveredCollider = null;
        pointer.hoveredScrollRect = null;
        pointer.hoveredSlider = null;
        pointer.hoveredScrollbar = null;
        pointer.hoveredColorWheel = null;
        pointer.hoverCapturesScene = false;
        pointer.previousTriggerPressed = false;
        pointer.previousPrimaryPressed = false;
        pointer.previousMenuGrabPressed = false;
        pointer.previousBackPressed = false;
        ClearStickGesture(pointer);
        EndControlDrag(pointer);
        SetPointerRayCaptureState(pointer.node, false, 0f, Vector3.zero);

        // The object casts make this a plain reference-identity check. A shared drag is cleared
        // only when it belongs to this pointer.
        if ((object)dragState.pointer == (object)pointer)
        {
            dragState.Clear();
        }
    }

    /// <summary>
    /// Clears state only when this pointer hovers a collider whose nearest parent Canvas is this
    /// canvas, or has focus there. A collider under a nested child canvas therefore does not match
    /// the outer one.
    /// </summary>
    private void ClearPointerStateForCanvas(PointerState pointer, Canvas canvas)
    {
        if (pointer == null || canvas == null)
        {
            return;
        }

        bool ownsHover = pointer.hoveredCollider != null &&
                         pointer.hoveredCollider.GetComponentInParent<Canvas>() == canvas;
        bool ownsFocus = pointer.focusedCanvas == canvas;
        if (ownsHover || ownsFocus)
        {
            ClearPointerState(pointer);
        }
    }

    /// <summary>
    /// Returns the distance along the pointer ray to the canvas plane, capped at the fallback,
    /// shortened by the padding, and never below 0.05. Example: fallback 3, hit at 1.2, padding
    /// 0.02 gives 1.18.
    /// </summary>
    private float ResolveMenuSurfaceDistance(Transform rayOrigin, Canvas canvas, float fallbackDistance)
    {
        if (rayOrigin == null || canvas == null)
        {
            return Mathf.Max(0.05f, fallbackDistance);
        }

        RectTransform rect = canvas.GetComponent<RectTransform>();
        if (rect == null)
        {
            return Mathf.Max(0.05f, fallbackDistance);
        }

        Plane plane = new Plane(rect.forward, rect.position);
        Ray ray = new Ray(rayOrigin.position, rayOrigin.forward);
        float rayDistance = 0f;
        // Plane.Raycast returns false when the ray is parallel to the plane or the plane lies
        // behind the origin; the fallback distance is used then.
        if (!plane.Raycast(ray, out rayDistance))
        {
            return Mathf.Max(0.05f, fallbackDistance);
        }

        return Mathf.Max(
            0.05f,
            Mathf.Min(fallbackDistance, rayDistance) - Mathf.Max(0f, menuSurfaceRayPadding));
    }

    /// <summary>
    /// Null arguments are filled from the target itself: its Selectable, and the nearest parent
    /// ScrollRect and Canvas.
    /// </summary>
    private void SetFocusedTarget(
        PointerState pointer,
        GameObject target,
        Selectable selectable,
        ScrollRect scrollRect,
        Canvas canvas,
        bool emitPulse)
    {
        // For the same target, only the cached components are refreshed. No reselection or pulse
        // happens, so steady hovering does not pulse every frame.
        if (pointer.focusedTarget == target)
        {
            pointer.focusedSelectable = selectable ?? (target != null ? target.GetComponent<Selectable>() : null);
            pointer.focusedScrollRect = scrollRect ?? (target != null ? target.GetComponentInParent<ScrollRect>() : null);
            pointer.focusedCanvas = canvas ?? (target != null ? target.GetComponentInParent<Canvas>() : null);
            return;
        }

        pointer.focusedTarget = target;
        pointer.focusedSelectable = selectable ?? (target != null ? target.GetComponent<Selectable>() : null);
        pointer.focusedScrollRect = scrollRect ?? (target != null ? target.GetComponentInParent<ScrollRect>() : null);
        pointer.focusedCanvas = canvas ?? (target != null ? target.GetComponentInParent<Canvas>() : null);

        if (eventSystem != null)
        {
            eventSystem.SetSelectedGameObject(pointer.focusedTarget);
        }
        pointer.focusedSelectable?.Select();

        // A pulse fires only for a new, non-null target when requested. A null target clears the
        // focus fields and sets the EventSystem selection to null.
        if (emitPulse && pointer.focusedTarget != null)
        {
            PulsePointer(pointer, hoverPulseAmplitudeScale, hoverPulseDurationScale);
        }
    }

    private void ClearFocus(PointerState pointer)
    {
        // The Selectable is captured before its field is cleared, so the deselect check below can
        // still use it.
        Selectable focused = pointer.focusedSelectable;
        pointer.focusedTarget = null;
        pointer.focusedSelectable = null;
        pointer.focusedScrollRect = null;
        pointer.focusedCanvas = null;

        // Deselects only if the EventSystem still holds this pointer's selection, leaving the
        // other pointer's selection alone.
        if (eventSystem != null && focused != null && eventSystem.currentSelectedGameObject == focused.gameObject)
        {
            eventSystem.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Needs a hovered target, an axis at or above the threshold (never below 0.2), and an expired
    /// cooldown.
    /// </summary>
    private bool TryStepFocus(PointerState pointer, float verticalAxis)
    {
        if (pointer.hoveredTarget == null)
        {
            return false;
        }

        if (Mathf.Abs(verticalAxis) < Mathf.Max(0.2f, navigationAxisThreshold))
        {
            return false;
        }

        if (Time.unscaledTime < pointer.nextNavigationAt)
        {
            return false;
        }

        Canvas canvas = ResolveNavigationCanvas(pointer);
        CollectNavigableSelectables(canvas, navigationBuffer);
        if (navigationBuffer.Count == 0)
        {
            return false;
        }

        // Pushing the stick up gives -1, moving toward earlier entries, which are higher on the
        // panel after sorting.
        int direction = verticalAxis > 0f ? -1 : 1;
        int currentIndex = ResolveFocusedIndex(pointer, navigationBuffer);
        // With no current focus, up picks the last entry and down picks the first. Movement clamps
        // at the ends without wrapping. For example, with 5 entries, down from index 4 stays at 4.
        // That still returns true and restarts the cooldown, but no pulse fires, because the
        // target is unchanged.
        int targetIndex = currentIndex < 0
            ? direction > 0 ? 0 : navigationBuffer.Count - 1
            : Mathf.Clamp(currentIndex + direction, 0, navigationBuffer.Count - 1);
        if (targetIndex < 0 || targetIndex >= navigationBuffer.Count)
        {
            return false;
        }

        Selectable targetSelectable = navigationBuffer[targetIndex];
        if (targetSelectable == null)
        {
            return false;
        }

        // The cooldown starts only once a target is found, and is at least 0.05 s.
        pointer.nextNavigationAt = Time.unscaledTime + Mathf.Max(0.05f, navigationRepeatCooldownSeconds);
        SetFocusedTarget(
            pointer,
            targetSelectable.gameObject,
            targetSelectable,
            targetSelectable.GetComponentInParent<ScrollRect>(),
            targetSelectable.GetComponentInParent<Canvas>(),
            true);
        return true;
    }

    /// <summary>
    /// Precedence: the canvas of the hovered collider, then the focused canvas, then the first
    /// visible panel in a fixed order. Returns null when nothing applies.
    /// </summary>
    private Canvas ResolveNavigationCanvas(PointerState pointer)
    {
        if (pointer.hoveredCollider != null)
        {
            Canvas hoveredCanvas = pointer.hoveredCollider.GetComponentInParent<Canvas>();
            if (hoveredCanvas != null)
            {
                return hoveredCanvas;
            }
        }

        if (pointer.focusedCanvas != null)
        {
            return pointer.focusedCanvas;
        }

        if (shapeSelectorCanvas != null && IsShapeSelectorVisible())
        {
            return shapeSelectorCanvas;
        }

        if (shapeAutomationCanvas != null && IsShapeAutomationPanelVisible())
        {
            return shapeAutomationCanvas;
        }

        if (featureMenuCanvas != null && IsFeatureMenuVisible())
        {
            return featureMenuCanvas;
        }

        if (mathLabCanvas != null && IsMathLabVisible())
        {
            return mathLabCanvas;
        }

        if (systemCanvas != null && IsSystemVisible())
        {
            return systemCanvas;
        }

        if (utilityCanvas != null && IsUtilityVisible())
        {
            return utilityCanvas;
        }

        if (coursePresetCanvas != null && IsCourseMenuVisible())
        {
            return coursePresetCanvas;
        }

        if (ambientCanvas != null && IsAmbientCardVisible())
        {
            return ambientCanvas;
        }

        return null;
    }

    /// <summary>
    /// The buffer is reused and cleared on every call. Inactive children are fetched too, then
    /// removed by the navigability filter.
    /// </summary>
    private void CollectNavigableSelectables(Canvas canvas, List<Selectable> buffer)
    {
        buffer.Clear();
        if (canvas == null)
        {
            return;
        }

        Selectable[] selectables = canvas.GetComponentsInChildren<Selectable>(true);
        for (int i = 0; i < selectables.Length; i++)
        {
            Selectable selectable = selectables[i];
            if (!IsSelectableNavigable(selectable))
            {
                continue;
            }

            buffer.Add(selectable);
        }

        buffer.Sort(CompareSelectablesForNavigation);
    }

    private bool IsSelectableNavigable(Selectable selectable)
    {
        if (selectable == null ||
            !selectable.gameObject.activeInHierarchy ||
            !selectable.IsInteractable())
        {
            return false;
        }

        Graphic targetGraphic = selectable.targetGraphic;
        // A target graphic that ignores raycasts excludes the control, unless the control holds a
        // TextMeshPro label.
        if (targetGraphic != null && !targetGraphic.raycastTarget && selectable.GetComponentInChildren<TextMeshProUGUI>() == null)
        {
            return false;
        }

        // Only controls whose nearest parent Canvas is one of the known panels count, and only
        // while that panel is visible. Any other canvas yields false.
        Canvas owningCanvas = selectable.GetComponentInParent<Canvas>();
        if (owningCanvas == null)
        {
            return false;
        }

        if (owningCanvas == featureMenuCanvas)
        {
            return IsFeatureMenuVisible();
        }

        if (owningCanvas == shapeSelectorCanvas)
        {
            return IsShapeSelectorVisible();
        }

        if (owningCanvas == shapeAutomationCanvas)
        {
            return IsShapeAutomationPanelVisible();
        }

        if (owningCanvas == mathLabCanvas)
        {
            return IsMathLabVisible();
        }

        if (owningCanvas == systemCanvas)
        {
            return IsSystemVisible();
        }

        if (owningCanvas == utilityCanvas)
        {
            return IsUtilityVisible();
        }

        if (owningCanvas == coursePresetCanvas)
        {
            return IsCourseMenuVisible();
        }

        if (owningCanvas == ambientCanvas)
        {
            return IsAmbientCardVisible();
        }

        return false;
    }

    /// <summary>
    /// Sorts top to bottom by negated local y, then left to right, then by name. Null entries sort
    /// last.
    /// </summary>
    private int CompareSelectablesForNavigation(Selectable a, Selectable b)
    {
        if (a == b)
        {
            return 0;
        }
        if (a == null)
        {
            return 1;
        }
        if (b == null)
        {
            return -1;
        }

        // Positions are taken in panelRoot space so that the panel's rotation in the world does
        // not change the order.
        Vector3 aLocal = panelRoot != null ? panelRoot.InverseTransformPoint(a.transform.position) : a.transform.position;
        Vector3 bLocal = panelRoot != null ? panelRoot.InverseTransformPoint(b.transform.position) : b.transform.position;

        int yCompare = (-aLocal.y).CompareTo(-bLocal.y);
        // Rows within 0.001 count as the same row. For example, y 0.1000 and 0.1005 fall through
        // to the x comparison.
        if (Mathf.Abs(aLocal.y - bLocal.y) > 0.001f && yCompare != 0)
        {
            return yCompare;
        }

        int xCompare = aLocal.x.CompareTo(bLocal.x);
        if (xCompare != 0)
        {
            return xCompare;
        }

        return string.CompareOrdinal(a.name, b.name);
    }

    /// <summary>
    /// Prefers the focused target over the hovered one. Returns -1 when neither is in the list, for
    /// example when hovering a non-selectable background.
    /// </summary>
    private int ResolveFocusedIndex(PointerState pointer, List<Selectable> selectables)
    {
        GameObject reference = pointer.focusedTarget != null
            ? pointer.focusedTarget
            : pointer.hoveredTarget;
        if (reference == null)
        {
            return -1;
        }

        for (int i = 0; i < selectables.Count; i++)
        {
            Selectable candidate = selectables[i];
            if (candidate != null && candidate.gameObject == reference)
            {
                return i;
            }
        }

        return -1;
    }

    private bool IsAnyPointerHoveringMenu()
    {
        return leftPointer.hoverCapturesScene || rightPointer.hoverCapturesScene;
    }

    /// <summary>
    /// Returns the index of the first expanded section, or -1 when there is none or no accordion is
    /// assigned.
    /// </summary>
    private int ResolveExpandedFeatureSectionIndex()
    {
        if (featureMenuAccordion == null || featureMenuAccordion.sections == null)
        {
            return -1;
        }

        for (int i = 0; i < featureMenuAccordion.sections.Count; i++)
        {
            SidebarAccordionController.Section section = featureMenuAccordion.sections[i];
            if (section != null && section.expanded)
            {
                return i;
            }
        }

        return -1;
    }
}
