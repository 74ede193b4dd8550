/*
 * Drives a set of world-space VR menus from per-frame XR input. Update resolves scene references,
 * then branches three ways. When XR is off, it resets all menu, pointer and drag state and hides
 * the panel root. While the startup intro blocks the menu, it applies suppression and stops there.
 * Otherwise it lazily reparents the scene's canvases under one shared panel root, updates both
 * hand pointers, buttons, dragging and panels, and publishes whether scene input is blocked.
 * Geometry refreshes are queued through pending flags plus a target frame and a target time.
 * Static helpers read per-hand hover fields and forward refresh or recenter calls to every
 * registered controller.
 */
using System;
using UnityEngine;
using MineMex;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.XR;
using TMPro;

public partial class VrQuickMenuController : MonoBehaviour
{
    /// <summary>
    /// References and the event system are resolved before anything else because the XR-inactive
    /// branch and every later step use them. A missing object is retried on each frame.
    /// </summary>
    private void Update()
    {
        EnsureReferences();
        EnsureEventSystem();

        // This runs on every frame that XR is off, not only on the transition. Recovery timers go
        // back to their idle values (-1 for the end, 0 for the next attempt), so a later session
        // starts a fresh window. Both pointers, any drag and the quick-menu hold timers are
        // cleared, and the root is hidden so no world-space canvas lingers.
        if (!IsXrActive())
        {
            EndActiveTextEntry(false);
            ReleaseStartupIntroSuppression();
            xrSessionActive = false;
            startupMenuRecoveryEndsAt = -1f;
            nextStartupMenuRecoveryAt = 0f;
            RestoreDesktopMenusIfNeeded();
            ShowQuickMenu(null, false);
            leftQuickMenuHoldBeganAt = -1f;
            rightQuickMenuHoldBeganAt = -1f;
            ClearPointerState(leftPointer);
            ClearPointerState(rightPointer);
            dragState.Clear();
            BlocksSceneInteraction = false;
            IsAnyMenuVisible = false;
            if (panelRoot != null)
            {
                panelRoot.gameObject.SetActive(false);
            }
            return;
        }

        // Detects the first XR frame of a session. The recovery window opens here only if the
        // intro is not blocking at that moment.
        if (!xrSessionActive)
        {
            xrSessionActive = true;
            if (!IsStartupIntroBlockingMenu())
            {
                BeginStartupMenuRecoveryWindow();
            }
        }

        var introBlocksMenu = IsStartupIntroBlockingMenu();
        if (introBlocksMenu)
        {
            // The suppression start is stamped once, on the first blocking frame, with -1 meaning
            // "not timing". Unscaled time keeps the timeout unaffected by timeScale.
            if (startupIntroSuppressionBeganAt < 0f)
            {
                startupIntroSuppressionBeganAt = Time.unscaledTime;
            }

            // A timeout of zero or less disables forced dismissal. Example: with a timeout of 8
            // and suppression beginning at 3.0, the intro is force-dismissed on the first frame at
            // or after 11.0. The state is then re-queried so that the same frame continues if the
            // intro no longer blocks.
            if (startupIntroSuppressionTimeoutSeconds > 0f &&
                Time.unscaledTime - startupIntroSuppressionBeganAt >= startupIntroSuppressionTimeoutSeconds)
            {
                startupIntro?.ForceDismiss();
                introBlocksMenu = IsStartupIntroBlockingMenu();
            }
        }
        else
        {
            // Resets the sentinel so a later blocking intro starts its own timeout from zero.
            startupIntroSuppressionBeganAt = -1f;
        }

        // While blocked, the frame ends here, so no toggle, pointer, back or drag input is
        // processed.
        if (introBlocksMenu)
        {
            EndActiveTextEntry(false);
            ApplyStartupIntroSuppression();
            return;
        }

        ReleaseStartupIntroSuppression();

        // Devices are fetched before they are copied into the pointers. World-menu initialization
        // comes before recovery and the deferred refresh, which both need worldMenusInitialized.
        EnsureDevices();
        TryInitializeWorldMenus();
        ApplyStartupMenuRecoveryIfNeeded();
        ProcessDeferredMenuGeometryRefreshIfReady();
        RefreshCanvasCollidersIfNeeded(false, false);
        leftPointer.device = leftDevice;
        rightPointer.device = rightDevice;
        leftPointer.rayOrigin = ResolveRayOrigin(true);
        rightPointer.rayOrigin = ResolveRayOrigin(false);

        // The toggle recenters when showing. The cooldown has a floor of 0.05 s: with
        // toggleCooldownSeconds at 0, nextToggleAllowedAt becomes now + 0.05.
        if (ReadToggleJustPressed())
        {
            SetVisible(!mainMenuVisible, true);
            nextToggleAllowedAt = Time.unscaledTime + Mathf.Max(0.05f, toggleCooldownSeconds);
        }

        UpdatePointer(leftPointer);
        UpdatePointer(rightPointer);
        UpdateActiveTextEntry();
        // Only the right hand's secondary button feeds the back action. The left pointer still
        // goes through ConsumeBackJustPressed with false as its button state, and that result is
        // not used.
        ConsumeBackJustPressed(leftPointer, false);
        var rightBackJustPressed = ConsumeBackJustPressed(
            rightPointer,
            ReadButton(rightDevice, CommonUsages.secondaryButton));
        var backSource = ResolveBackActionSource(false, rightBackJustPressed);
        HandleBackAction(backSource);
        RefreshMenuEmphasis();
        UpdateDragging();
        UpdateQuickMenuHold();
        ApplyAxisInteractions(leftPointer);
        ApplyAxisInteractions(rightPointer);
        UpdateInspectorPanel();
        UpdateInteractionStateStrip(false);
        UpdateControlsLegendPanel(false);
        UpdateAmbientCardPlacement();
        // This is computed after this frame's pointer and drag updates. It is true while a drag is
        // active or while either pointer's hover captures the scene.
        BlocksSceneInteraction = dragState.IsActive || leftPointer.hoverCapturesScene || rightPointer.hoverCapturesScene;
        UpdateVisibilityState();
    }

    /// <summary>
    /// Same flip-and-recenter as the controller toggle, but it does not touch nextToggleAllowedAt.
    /// </summary>
    public void ToggleVisibility()
    {
        SetVisible(!mainMenuVisible, true);
    }

    /// <summary>
    /// Reads static per-hand fields, so no instance is needed. The out distance is always written.
    /// The method returns false when that hand is not capturing or the stored distance is zero or
    /// negative.
    /// </summary>
    public static bool TryGetHoveredRayDistance(bool isLeftHand, out float distance)
    {
        var pointerCapturesScene = isLeftHand ? leftPointerCapturesScene : rightPointerCapturesScene;
        distance = isLeftHand ? leftPointerHoverDistance : rightPointerHoverDistance;
        return pointerCapturesScene && distance > 0f;
    }

    /// <summary>
    /// Reports only the static capture flag for the chosen hand, with no distance check.
    /// </summary>
    public static bool IsPointerCapturingMenu(bool isLeftHand)
    {
        return isLeftHand ? leftPointerCapturesScene : rightPointerCapturesScene;
    }

    /// <summary>
    /// The stored point is written to the out value even when hasPoint is false, so callers must
    /// check the return value before using it.
    /// </summary>
    public static bool TryGetHoveredRayPoint(bool isLeftHand, out Vector3 point)
    {
        var hasPoint = isLeftHand ? leftPointerHasHoverPoint : rightPointerHasHoverPoint;
        point = isLeftHand ? leftPointerHoverPoint : rightPointerHoverPoint;
        return hasPoint;
    }

    /// <summary>
    /// Iterates backwards so that removing destroyed entries, which compare equal to null under
    /// Unity, does not skip the next controller. Each live controller refreshes immediately with
    /// forced colliders.
    /// </summary>
    public static void NotifyWorldMenuLayoutChanged()
    {
        for (var i = ActiveControllers.Count - 1; i >= 0; i--)
        {
            var controller = ActiveControllers[i];
            if (controller == null)
            {
                ActiveControllers.RemoveAt(i);
                continue;
            }

            controller.RefreshWorldMenuCollidersNow();
        }
    }

    public void RefreshWorldMenuCollidersNow()
    {
        RefreshWorldMenuGeometryNow(true);
    }

    /// <summary>
    /// Does nothing before world menus exist. Repeated requests merge instead of stacking. The
    /// force flag is ORed, so a later unforced call cannot cancel a forced one, and both the target
    /// frame and the target time keep the earliest value.
    /// </summary>
    private void ScheduleDeferredMenuGeometryRefresh(bool forceColliders, float delaySeconds = -1f)
    {
        if (!worldMenusInitialized)
        {
            return;
        }

        deferredMenuGeometryRefreshPending = true;
        deferredMenuGeometryRefreshForceColliders |= forceColliders;
        // The target frame is always at least the next frame, so even a zero delay never refreshes
        // in the same frame it was requested.
        var targetFrame = Time.frameCount + 1;
        if (deferredMenuGeometryRefreshFrame < 0 || targetFrame < deferredMenuGeometryRefreshFrame)
        {
            deferredMenuGeometryRefreshFrame = targetFrame;
        }

        // A negative delay means "use the configured delay", clamped to at least 0. Example: with
        // a pending target of 5.3, a zero-delay call at 5.1 pulls the target down to 5.1.
        var effectiveDelay = delaySeconds >= 0f ? delaySeconds : Mathf.Max(0f, menuGeometryRefreshDelaySeconds);
        var targetTime = Time.unscaledTime + effectiveDelay;
        if (deferredMenuGeometryRefreshAt < 0f || targetTime < deferredMenuGeometryRefreshAt)
        {
            deferredMenuGeometryRefreshAt = targetTime;
        }
    }

    /// <summary>
    /// Both gates must pass: the frame has advanced and the unscaled time has elapsed.
    /// </summary>
    private void ProcessDeferredMenuGeometryRefreshIfReady()
    {
        if (!deferredMenuGeometryRefreshPending || !worldMenusInitialized)
        {
            return;
        }

        if (Time.frameCount < deferredMenuGeometryRefreshFrame)
        {
            return;
        }

        if (Time.unscaledTime < deferredMenuGeometryRefreshAt)
        {
            return;
        }

        // The queue is cleared before refreshing, so any request scheduled during the refresh
        // stays pending instead of being wiped.
        var forceColliders = deferredMenuGeometryRefreshForceColliders;
        deferredMenuGeometryRefreshPending = false;
        deferredMenuGeometryRefreshForceColliders = false;
        deferredMenuGeometryRefreshFrame = -1;
        deferredMenuGeometryRefreshAt = -1f;
        RefreshWorldMenuGeometryNow(forceColliders);
    }

    /// <summary>
    /// ForceUpdateCanvases runs first so layout rect sizes are current before the frame and bridge
    /// are aligned and the colliders are rebuilt. Visibility is re-evaluated last, against the new
    /// geometry.
    /// </summary>
    private void RefreshWorldMenuGeometryNow(bool forceColliders)
    {
        if (!worldMenusInitialized)
        {
            return;
        }

        Canvas.ForceUpdateCanvases();
        AlignFeatureMenuFrameToCanvas();
        AlignPanelGrabBridgeBetweenMenus();
        EnsureMenuPanelBorders();
        RefreshCanvasCollidersIfNeeded(forceColliders, true);
        UpdateVisibilityState();
    }

    /// <summary>
    /// Same reverse walk as the layout notifier: destroyed entries are removed, and every live
    /// controller recenters.
    /// </summary>
    public static void RecenterVisibleMenusAfterHeadsetResume(bool forceMenuVisible)
    {
        for (var i = ActiveControllers.Count - 1; i >= 0; i--)
        {
            var controller = ActiveControllers[i];
            if (controller == null)
            {
                ActiveControllers.RemoveAt(i);
                continue;
            }

            controller.RecenterAfterHeadsetResume(forceMenuVisible);
        }
    }

    /// <summary>
    /// The main menu is only forced on when both the caller asks and startVisible is set. Otherwise
    /// the method acts only if some menu, or the root itself, is already showing. The layout is
    /// then reapplied, a next-frame geometry refresh is queued, the panel recenters, and a recovery
    /// window opens with flags marking that recenter and refresh have been done.
    /// </summary>
    private void RecenterAfterHeadsetResume(bool forceVisible)
    {
        EnsureReferences();
        EnsurePanelRoot();
        if (!IsXrActive())
        {
            return;
        }

        TryInitializeWorldMenus();
        if (forceVisible && startVisible)
        {
            SetVisible(true, false);
        }

        var visibleNow = mainMenuVisible ||
                         IsShapeSelectorVisible() ||
                         IsCourseMenuVisible() ||
                         (panelRoot != null && panelRoot.gameObject.activeSelf);
        if (!visibleNow)
        {
            return;
        }

        if (panelRoot != null)
        {
            panelRoot.gameObject.SetActive(true);
        }

        if (worldMenusInitialized)
        {
            SetFeatureMenuVisible(mainMenuVisible);
            SetUtilityVisible(mainMenuVisible);
            ApplyModeLayout(true);
            ScheduleDeferredMenuGeometryRefresh(true, 0f);
            startupRecoveryGeometryRefreshQueued = true;
        }

        RecenterPanel();
        BeginStartupMenuRecoveryWindow();
        startupRecoveryRecenterApplied = true;
        UpdateVisibilityState();
    }

    /// <summary>
    /// Null and duplicate controllers are ignored, so the static loops invoke each controller at
    /// most once.
    /// </summary>
    private static void RegisterActiveController(VrQuickMenuController controller)
    {
        if (controller == null || ActiveControllers.Contains(controller))
        {
            return;
        }

        ActiveControllers.Add(controller);
    }

    /// <summary>
    /// Hiding tears down everything tied to the main menu: text entry, the shape selector, the
    /// course menu, both pointers, any drag, the quick menu and the hold timers.
    /// </summary>
    public void SetVisible(bool visible, bool recenter)
    {
        EnsurePanelRoot();
        mainMenuVisible = visible;
        if (!visible)
        {
            EndActiveTextEntry(true);
            if (shapeSelectorOverlay != null && shapeSelectorOverlay.IsOpen)
            {
                shapeSelectorOverlay.Close();
            }
            SetCourseMenuVisible(false);
            ClearPointerState(leftPointer);
            ClearPointerState(rightPointer);
            dragState.Clear();
            ShowQuickMenu(null, false);
            leftQuickMenuHoldBeganAt = -1f;
            rightQuickMenuHoldBeganAt = -1f;
        }

        // After initialization the root stays active if any overlay is still up. For example,
        // hiding the main menu while the text keyboard is open keeps the root visible. Before
        // initialization the root simply follows the requested visibility.
        if (worldMenusInitialized)
        {
            SetFeatureMenuVisible(visible);
            SetUtilityVisible(visible);
            panelRoot.gameObject.SetActive(
                visible ||
                IsCourseMenuVisible() ||
                IsShapeSelectorVisible() ||
                IsShapeAutomationPanelVisible() ||
                IsTextKeyboardVisible());
            if (visible && recenter)
            {
                RecenterPanel();
            }

            // Showing reapplies the layout after any recenter and queues a zero-delay (next-frame)
            // geometry refresh.
            if (visible)
            {
                ApplyModeLayout(true);
                ScheduleDeferredMenuGeometryRefresh(true, 0f);
            }
        }
        else
        {
            panelRoot.gameObject.SetActive(visible);
            if (visible && recenter)
            {
                RecenterPanel();
            }
        }

        UpdateVisibilityState();
    }

    /// <summary>
    /// Each scene search runs only while its field is null. Because destroyed Unity objects compare
    /// equal to null, they are looked up again. For the camera, the bootstrap's target camera wins
    /// over Camera.main.
    /// </summary>
    private void EnsureReferences()
    {
        if (xrBootstrap == null)
        {
            xrBootstrap = FindAnyObjectByType<XRRuntimeBootstrap>();
        }

        if (referenceCamera == null && xrBootstrap != null)
        {
            referenceCamera = xrBootstrap.targetCamera;
        }

        if (referenceCamera == null)
        {
            referenceCamera = Camera.main;
        }

        if (geometryManager == null)
        {
            geometryManager = FindAnyObjectByType<GeometryManager>();
        }

        if (graphWorkspaceController == null)
        {
            graphWorkspaceController = FindAnyObjectByType<GraphWorkspaceController>();
        }

        if (questRig == null)
        {
            questRig = FindAnyObjectByType<QuestHandsAndControllersRig>();
        }

        if (hapticsRouter == null)
        {
            hapticsRouter = FindAnyObjectByType<VrHapticsRouter>();
        }

        if (metaNativeUiBridge == null)
        {
            metaNativeUiBridge = FindAnyObjectByType<MetaQuestNativeUiBridge>();
        }

        if (xriUiBridge == null)
        {
            xriUiBridge = FindAnyObjectByType<QuestXriUiBridge>();
        }

        if (startupIntro == null)
        {
            startupIntro = FindAnyObjectByType<SelbeDexStartupIntro>();
        }

        if (shapeAutomationPanelController == null)
        {
            shapeAutomationPanelController = FindAnyObjectByType<ShapeAutomationPanelController>();
        }

        if (objectManipulator == null)
        {
            objectManipulator = FindAnyObjectByType<ObjectManipulator>();
        }

        if (handRotationController == null)
        {
            handRotationController = FindAnyObjectByType<HandRotationController>();
        }

        if (activeShapeManualRotationController == null)
        {
            activeShapeManualRotationController = FindAnyObjectByType<ActiveShapeManualRotationController>();
        }

        if (graphWorkspaceVrInteractor == null)
        {
            graphWorkspaceVrInteractor = FindAnyObjectByType<GraphWorkspaceVrInteractor>();
        }
    }

    /// <summary>
    /// The root is created inactive, with parenting that keeps local values, so it sits at this
    /// controller's transform and stays hidden until a visibility call activates it.
    /// </summary>
    private void EnsurePanelRoot()
    {
        if (panelRoot != null)
        {
            return;
        }

        var root = new GameObject("VrMenuRoot");
        panelRoot = root.transform;
        panelRoot.SetParent(transform, false);
        panelRoot.gameObject.SetActive(false);
    }

    /// <summary>
    /// The out values are filled with configured defaults first, so even a false return leaves
    /// usable values. The scale has a floor of 0.0006, and the pixel size grows to at least the
    /// live rect size.
    /// </summary>
    public bool TryGetContextGuideMenuAnchor(out Transform anchor, out Vector2 canvasPixelSize, out float canvasWorldScale)
    {
        anchor = null;
        canvasPixelSize = featureCanvasPixelSize;
        canvasWorldScale = Mathf.Max(0.0006f, panelWorldScale);

        TryInitializeWorldMenus();
        if (panelRoot == null || featureMenuCanvas == null)
        {
            return false;
        }

        anchor = featureMenuCanvas.transform;
        var featureRoot = anchor as RectTransform;
        if (featureRoot != null)
        {
            canvasPixelSize = new Vector2(
                Mathf.Max(featureCanvasPixelSize.x, featureRoot.rect.width),
                Mathf.Max(featureCanvasPixelSize.y, featureRoot.rect.height));
        }

        return anchor != null;
    }

    /// <summary>
    /// An existing EventSystem in the scene is reused. If the XRI UI bridge is present, a bare
    /// EventSystem is created; otherwise a StandaloneInputModule is added alongside it.
    /// </summary>
    private void EnsureEventSystem()
    {
        if (eventSystem != null)
        {
            return;
        }

        eventSystem = FindFirstObjectByType<EventSystem>();
        if (eventSystem != null)
        {
            return;
        }

        if (xriUiBridge != null)
        {
            var eventSystemObject = new GameObject("EventSystem", typeof(EventSystem));
            eventSystem = eventSystemObject.GetComponent<EventSystem>();
            return;
        }

        var fallbackEventSystemObject = new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
        eventSystem = fallbackEventSystemObject.GetComponent<EventSystem>();
    }

    /// <summary>
    /// One-time setup. It needs XR active and a feature menu canvas; without either it returns and
    /// is retried on the next call. All other canvases are optional, and each is found by object
    /// name first and then by a component it hosts.
    /// </summary>
    private void TryInitializeWorldMenus()
    {
        if (worldMenusInitialized)
        {
            return;
        }

        if (!IsXrActive())
        {
            return;
        }

        featureMenuCanvas = FindCanvas("FeatureMenu");
        if (featureMenuCanvas == null)
        {
            featureMenuCanvas = FindCanvasWithComponent<SidebarAccordionController>();
        }

        if (featureMenuCanvas == null)
        {
            return;
        }

        shapeSelectorCanvas = FindCanvas("ShapeSelectorOverlay");
        if (shapeSelectorCanvas == null)
        {
            shapeSelectorCanvas = FindCanvasWithComponent<ShapeSelectorOverlayController>();
        }

        coursePresetCanvas = FindCanvas("CoursePresetPopout");
        if (coursePresetCanvas == null)
        {
            coursePresetCanvas = FindCanvasWithComponent<CoursePresetMenuController>();
        }

        onboardingCanvas = FindCanvas("OnboardingOverlay");
        if (onboardingCanvas == null)
        {
            onboardingCanvas = FindCanvasWithComponent<OnboardingOverlayController>();
        }

        // The automation canvas is taken first from the already-known controller's parent, then by
        // name, then by component.
        shapeAutomationCanvas = shapeAutomationPanelController != null
            ? shapeAutomationPanelController.GetComponentInParent<Canvas>(true)
            : null;
        if (shapeAutomationCanvas == null)
        {
            shapeAutomationCanvas = FindCanvas("ShapeAutomationPanel");
        }

        if (shapeAutomationCanvas == null)
        {
            shapeAutomationCanvas = FindCanvasWithComponent<ShapeAutomationPanelController>();
        }

        featureMenuGroup = featureMenuCanvas.GetComponent<CanvasGroup>();
        shapeSelectorGroup = shapeSelectorCanvas != null ? shapeSelectorCanvas.GetComponent<CanvasGroup>() : null;
        coursePresetGroup = coursePresetCanvas != null ? coursePresetCanvas.GetComponent<CanvasGroup>() : null;
        onboardingGroup = onboardingCanvas != null ? onboardingCanvas.GetComponent<CanvasGroup>() : null;
        shapeAutomationGroup = shapeAutomationCanvas != null ? shapeAutomationCanvas.GetComponent<CanvasGroup>() : null;
        featureMenuVisibility = featureMenuCanvas.GetComponent<SidebarVisibilityController>();
        featureMenuAccordion = featureMenuCanvas.GetComponent<SidebarAccordionController>();
        shapeSelectorOverlay = shapeSelectorCanvas != null ? shapeSelectorCanvas.GetComponent<ShapeSelectorOverlayController>() : null;
        coursePresetMenu = coursePresetCanvas != null ? coursePresetCanvas.GetComponent<CoursePresetMenuController>() : null;
        onboardingOverlay = onboardingCanvas != null ? onboardingCanvas.GetComponent<OnboardingOverlayController>() : null;
        if (shapeAutomationPanelController == null && shapeAutomationCanvas != null)
        {
            shapeAutomationPanelController = shapeAutomationCanvas.GetComponentInChildren<ShapeAutomationPanelController>(true);
        }

        // Original bindings are captured before each canvas is reconfigured, so the first recorded
        // state is the pre-VR one. The sorting orders, from 180 to 190, fix which panel draws on
        // top, with the text keyboard highest.
        CaptureCanvasBinding(featureMenuCanvas);
        ConfigureCanvasForWorldSpace(featureMenuCanvas, featureCanvasPixelSize, featureCanvasLocalOffset, 180);
        PrepareFeatureMenuForVrRuntime();
        AlignFeatureMenuFrameToCanvas();
        NormalizeFeatureMenuHeaderPresentation();

        if (shapeSelectorCanvas != null)
        {
            CaptureCanvasBinding(shapeSelectorCanvas);
            ConfigureCanvasForWorldSpace(shapeSelectorCanvas, shapeSelectorCanvasPixelSize, shapeSelectorCanvasLocalOffset, 186);
        }

        if (coursePresetCanvas != null)
        {
            CaptureCanvasBinding(coursePresetCanvas);
            ConfigureCanvasForWorldSpace(coursePresetCanvas, courseCanvasPixelSize, courseCanvasLocalOffset, 181);
        }

        if (onboardingCanvas != null)
        {
            CaptureCanvasBinding(onboardingCanvas);
            ConfigureCanvasForWorldSpace(onboardingCanvas, onboardingCanvasPixelSize, onboardingCanvasLocalOffset, 187);
        }

        if (shapeAutomationCanvas != null)
        {
            CaptureCanvasBinding(shapeAutomationCanvas);
            ConfigureCanvasForWorldSpace(shapeAutomationCanvas, shapeAutomationCanvasPixelSize, shapeAutomationCanvasLocalOffset, 188);
        }

        EnsureTextKeyboardCanvas();
        ConfigureCanvasForWorldSpace(textKeyboardCanvas, textKeyboardCanvasPixelSize, textKeyboardCanvasLocalOffset, 190);

        EnsureUtilityCanvas();
        ConfigureCanvasForWorldSpace(utilityCanvas, utilityCanvasPixelSize, utilityCanvasLocalOffset, 182);
        AlignPanelGrabBridgeBetweenMenus();
        EnsureMenuPanelBorders();

        // Both detached panels share one pixel size and an offset derived from the active feature
        // category.
        EnsureDetachedPanelCanvases();
        ConfigureCanvasForWorldSpace(mathLabCanvas, detachedPanelPixelSize, ResolveActiveFeatureCategoryCanvasOffset(), 183);
        ConfigureCanvasForWorldSpace(systemCanvas, detachedPanelPixelSize, ResolveActiveFeatureCategoryCanvasOffset(), 184);
        EnsureAmbientCanvas();
        ConfigureCanvasForWorldSpace(ambientCanvas, ambientCardPixelSize, Vector3.zero, 185);
        HideLegacyFeatureHeaderButtons();

        DetachFeatureCategoryPanels();
        CollectBaseMenuGraphicColors();
        ApplyMenuAppearanceTheme();
        ApplyBackgroundMode();
        // The flag is set before the visibility calls and before the scheduling at the end,
        // because ScheduleDeferredMenuGeometryRefresh returns early while it is false.
        worldMenusInitialized = true;

        HideLegacyFeatureHeaderButtons();
        BindFeatureModeHeaderButtons();
        // If either header mode button is missing after binding, a fallback header is built and
        // the buttons are bound again.
        if (buildModeButton == null || settingsModeButton == null)
        {
            CreateFeatureModeHeaderFallback();
            BindFeatureModeHeaderButtons();
        }

        SetFeatureMenuVisible(mainMenuVisible);
        SetUtilityVisible(mainMenuVisible);
        SetCourseMenuVisible(false);
        panelRoot.gameObject.SetActive(mainMenuVisible);
        ApplyModeLayout(true);
        UpdateInspectorPanel();
        UpdateInteractionStateStrip(true);
        if (mainMenuVisible)
        {
            RecenterPanel();
            startupRecoveryRecenterApplied = true;
        }
        // The geometry refresh is always queued for the next frame, so the colliders are rebuilt
        // after the layout settles.
        ScheduleDeferredMenuGeometryRefresh(true, 0f);
        startupRecoveryGeometryRefreshQueued = true;
        UpdateVisibilityState();
    }

    /// <summary>
    /// The first capture wins, because canvases already recorded are skipped. Canvases without a
    /// RectTransform are ignored. The defaults of 100 and 1 stand when there is no CanvasScaler.
    /// </summary>
    private void CaptureCanvasBinding(Canvas canvas)
    {
        if (canvas == null || originalCanvasBindings.ContainsKey(canvas))
        {
            return;
        }

        var rect = canvas.GetComponent<RectTransform>();
        if (rect == null)
        {
            return;
        }

        var state = new CanvasBindingState
        {
            parent = rect.parent,
            siblingIndex = rect.GetSiblingIndex(),
            renderMode = canvas.renderMode,
            worldCamera = canvas.worldCamera,
            overrideSorting = canvas.overrideSorting,
            sortingOrder = canvas.sortingOrder,
            anchorMin = rect.anchorMin,
            anchorMax = rect.anchorMax,
            pivot = rect.pivot,
            sizeDelta = rect.sizeDelta,
            anchoredPosition3D = rect.anchoredPosition3D,
            localScale = rect.localScale,
            localRotation = rect.localRotation,
            referencePixelsPerUnit = 100f,
            dynamicPixelsPerUnit = 1f
        };

        var scaler = canvas.GetComponent<CanvasScaler>();
        if (scaler != null)
        {
            state.referencePixelsPerUnit = scaler.referencePixelsPerUnit;
            state.dynamicPixelsPerUnit = scaler.dynamicPixelsPerUnit;
        }

        originalCanvasBindings.Add(canvas, state);
    }

    /// <summary>
    /// GameObject.Find only sees active objects, so the fallback scans every canvas, inactive ones
    /// included, for an exact ordinal name match. If an active object with that name exists but has
    /// no Canvas, the result is null and no scan happens.
    /// </summary>
    private Canvas FindCanvas(string objectName)
    {
        var namedObject = GameObject.Find(objectName);
        if (namedObject != null)
        {
            return namedObject.GetComponent<Canvas>();
        }

        var canvases = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (var i = 0; i < canvases.Length; i++)
        {
            var candidate = canvases[i];
            if (candidate != null && string.Equals(candidate.gameObject.name, objectName, StringComparison.Ordinal))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the first matching component even on inactive objects, then returns its nearest parent
    /// Canvas, again including inactive ones.
    /// </summary>
    private static Canvas FindCanvasWithComponent<T>() where T : Component
    {
        var component = UnityEngine.Object.FindFirstObjectByType<T>(FindObjectsInactive.Include);
        if (component == null)
        {
            return null;
        }

        return component.GetComponentInParent<Canvas>(true);
    }

    /// <summary>
    /// Centered anchors and pivot make localPosition the canvas center's offset from the panel
    /// root. The world size is pixels times scale: a width of 1000 at scale 0.001 spans 1 unit. The
    /// scale has a floor of 0.0006.
    /// </summary>
    private void ConfigureCanvasForWorldSpace(Canvas canvas, Vector2 pixelSize, Vector3 localPosition, int sortingOrder)
    {
        if (canvas == null)
        {
            return;
        }

        var rect = canvas.GetComponent<RectTransform>();
        rect.SetParent(panelRoot, false);
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = pixelSize;
        rect.localScale = Vector3.one * Mathf.Max(0.0006f, panelWorldScale);
        rect.localPosition = localPosition;
        rect.localRotation = Quaternion.identity;

        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = referenceCamera;
        canvas.overrideSorting = true;
        canvas.sortingOrder = sortingOrder;

        var scaler = canvas.GetComponent<CanvasScaler>();
        if (scaler != null)
        {
            scaler.referencePixelsPerUnit = 100f;
            scaler.dynamicPixelsPerUnit = 12f;
        }
    }

    /// <summary>
    /// Created once, directly under the panel root, with its own raycaster and group. Its contents
    /// are then built by BuildUtilityUiHierarchy.
    /// </summary>
    private void EnsureUtilityCanvas()
    {
        if (utilityCanvas != null)
        {
            return;
        }

        var go = new GameObject(
            "VrMenuUtilityCanvas",
            typeof(RectTransform),
            typeof(Canvas),
            typeof(CanvasScaler),
            typeof(GraphicRaycaster),
            typeof(CanvasGroup));

        go.transform.SetParent(panelRoot, false);
        utilityCanvas = go.GetComponent<Canvas>();
        utilityCanvasGroup = go.GetComponent<CanvasGroup>();
        utilityRoot = go.GetComponent<RectTransform>();

        BuildUtilityUiHierarchy();
    }

    /// <summary>
    /// The keyboard canvas starts fully transparent, non-interactive and not blocking raycasts, so
    /// it is invisible to pointers until shown.
    /// </summary>
    private void EnsureTextKeyboardCanvas()
    {
        if (textKeyboardCanvas != null)
        {
            return;
        }

        var go = new GameObject(
            "VrTextKeyboardCanvas",
            typeof(RectTransform),
            typeof(Canvas),
            typeof(CanvasScaler),
            typeof(GraphicRaycaster),
            typeof(CanvasGroup),
            typeof(VrTextKeyboardController));

        go.transform.SetParent(panelRoot, false);
        textKeyboardCanvas = go.GetComponent<Canvas>();
        textKeyboardGroup = go.GetComponent<CanvasGroup>();
        textKeyboardController = go.GetComponent<VrTextKeyboardController>();
        textKeyboardGroup.alpha = 0f;
        textKeyboardGroup.interactable = false;
        textKeyboardGroup.blocksRaycasts = false;
    }
}
