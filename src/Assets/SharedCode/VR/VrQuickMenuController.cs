/*
 * Holds the tuning fields, per-hand pointer state and shared helpers for a VR quick menu driven by
 * XR controllers. Emphasis works in two stages: RefreshMenuEmphasis restores every cached target
 * that neither pointer hovers or focuses, then ApplyEmphasis scales and brightens the current
 * ones, caching their original scale and color in emphasizedTargetStates so RestoreEmphasis can
 * put them back. Static capture fields record, per hand, whether a pointer ray is held by the menu
 * and where it hits, and are shared by every instance. The input and slider/scrollbar helpers turn
 * raw device values into control values. OnDisable stops running coroutines, closes menus and text
 * entry, clears pointer and drag state, and resets the shared capture flags.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;
using Object=UnityEngine.Object;

public partial class VrQuickMenuController : MonoBehaviour
{
    [Header("Behavior")]
    public bool startVisible = true;
    public bool faceUserWhileDragging = true;
    public bool allowLeftSecondaryToggleMenu = true;
    public bool enableVrCustomTextKeyboard = true;
    public bool enableVrTouchKeyboard = true;
    public float panelDistance = 1.12f;
    public Vector3 panelOffset = new Vector3(0f, -0.05f, 0f);
    public float startupPanelDistance = 1.12f;
    public Vector3 startupPanelOffset = new Vector3(-0.4f, -0.02f, 0f);
    public float menuDragDepthScaleMultiplier = 1.75f;
    public float menuDragMinDistance = 0.18f;
    public float menuDragMaxDistance = 4.8f;
    public float deviceRefreshIntervalSeconds = 0.5f;
    public float triggerPressThreshold = 0.72f;
    public float toggleCooldownSeconds = 0.22f;
    public float rayLength = 6f;
    public float colliderRefreshIntervalSeconds = 0.35f;
    public float menuGeometryRefreshDelaySeconds = 0.035f;
    public bool suppressMenuDuringStartupIntro = true;
    public float startupMenuRecoveryWindowSeconds = 2.5f;
    public float startupMenuRecoveryIntervalSeconds = 0.2f;
    public bool showModeSegmentButtons = true;
    public bool showControlsLegendToggle = true;
    public bool showPanelGrabBridge = true;

    [Header("Layout")]
    public float panelWorldScale = 0.00124f;
    public Vector2 featureCanvasPixelSize = new Vector2(700f, 1156f);
    public Vector2 utilityCanvasPixelSize = new Vector2(700f, 1156f);
    public Vector2 courseCanvasPixelSize = new Vector2(620f, 1040f);
    public Vector2 shapeSelectorCanvasPixelSize = new Vector2(1040f, 1040f);
    public Vector2 onboardingCanvasPixelSize = new Vector2(1020f, 720f);
    public Vector2 shapeAutomationCanvasPixelSize = new Vector2(1180f, 880f);
    public Vector2 textKeyboardCanvasPixelSize = new Vector2(900f, 470f);
    public Vector2 detachedPanelPixelSize = new Vector2(620f, 1040f);
    public Vector2 panelGrabBridgePixelSize = new Vector2(44f, 1156f);
    public Vector2 panelGrabBridgeAnchoredPosition = new Vector2(-378f, 0f);
    public Vector3 featureCanvasLocalOffset = new Vector3(-0.4f, 0f, 0f);
    public Vector3 utilityCanvasLocalOffset = new Vector3(0.43f, 0f, -0.006f);
    public Vector3 courseCanvasLocalOffset = new Vector3(0.37f, 0f, 0f);
    public Vector3 shapeSelectorCanvasLocalOffset = new Vector3(0.08f, 0f, -0.014f);
    public Vector3 onboardingCanvasLocalOffset = new Vector3(0.03f, 0f, -0.032f);
    public Vector3 shapeAutomationCanvasLocalOffset = new Vector3(1.04f, -0.02f, -0.018f);
    public Vector3 textKeyboardCanvasLocalOffset = new Vector3(0.24f, -0.68f, -0.022f);
    public Vector3 mathLabCanvasLocalOffset = new Vector3(-1.02f, -0.02f, 0f);
    public Vector3 systemCanvasLocalOffset = new Vector3(1.03f, -0.02f, 0f);
    public Vector2 controlsLegendAnchoredPosition = new Vector2(-1320f, -18f);
    public Vector2 controlsLegendPanelPixelSize = new Vector2(560f, 920f);
    public Vector2 controlsLegendBodyPixelSize = new Vector2(516f, 786f);
    public Vector2 controlsDrawerToggleAnchoredPosition = new Vector2(444f, 384f);
    public float collapsedActionDockGapPixels = 32f;
    public float featureMenuRuntimePanelHeight = 1156f;

    [Header("Interaction")]
    public float scrollSpeed = 1.35f;
    public float sliderAdjustSpeed = 0.75f;
    public float colorWheelStickAdjustSpeed = 0.42f;
    public float navigationAxisThreshold = 0.55f;
    public float navigationRepeatCooldownSeconds = 0.16f;
    public float menuSurfaceRayPadding = 0.012f;
    public float menuColliderThickness = 0.02f;
    public float hoverPulseAmplitudeScale = 0.22f;
    public float hoverPulseDurationScale = 0.42f;
    public float submitPulseAmplitudeScale = 0.48f;
    public float submitPulseDurationScale = 0.75f;
    /// <summary>
    /// Optional. PulsePointer returns without doing anything while this is unassigned, so haptics
    /// are simply absent.
    /// </summary>
    public VrHapticsRouter hapticsRouter;
    public float controlsLegendRefreshIntervalSeconds = 0.35f;
    public float quickMenuHoldSeconds = 0.35f;
    public float quickMenuAnchorDistance = 0.26f;
    public Vector3 quickMenuAnchorOffset = new Vector3(0f, -0.03f, 0f);
    public Color buildModeTint = new Color(0.205f, 0.205f, 0.22f, 0.995f);
    public Color editObjectsModeTint = new Color(0.205f, 0.205f, 0.22f, 0.995f);
    public Color transformModeTint = new Color(0.205f, 0.205f, 0.22f, 0.995f);
    public Color motionModeTint = new Color(0.205f, 0.205f, 0.22f, 0.995f);
    public Color analyzeModeTint = new Color(0.205f, 0.205f, 0.22f, 0.995f);
    public Color exportModeTint = new Color(0.205f, 0.205f, 0.22f, 0.995f);
    public Color settingsModeTint = new Color(0.205f, 0.205f, 0.22f, 0.995f);
    public Color panelGrabBridgeColor = new Color(0.056f, 0.056f, 0.06f, 0.995f);
    public Color menuBorderColor = new Color(0.72f, 0.76f, 0.82f, 0.72f);
    public float menuBorderThicknessPixels = 3f;
    public float menuBorderOutsetPixels = 7f;

    [Header("Ambient Mode")]
    public Vector2 ambientCardPixelSize = new Vector2(248f, 312f);
    public Vector2 ambientCardAnchorOffset = new Vector2(0.28f, 0.18f);
    public float ambientCardFollowLerp = 14f;
    public float ambientCardMinOpacity = 0.12f;
    public float ambientCardMaxOpacity = 1f;
    public float ambientCardMaxAutoRotateSpeed = 4f;

    public string runtimeLogUploadEndpoint = string.Empty;
    /// <summary>
    /// Each pointer is bound to one hand node at construction, and PulsePointer and the capture
    /// state route on that node.
    /// </summary>
    private readonly PointerState leftPointer = new PointerState { node = XRNode.LeftHand };
    private readonly PointerState rightPointer = new PointerState { node = XRNode.RightHand };
    private readonly DragState dragState = new DragState();
    /// <summary>
    /// These static fields are shared by every instance and written only through
    /// SetPointerRayCaptureState. When a hand stops capturing, its distance and point are reset to
    /// zero and its has-point flag is cleared.
    /// </summary>
    private static bool leftPointerCapturesScene;
    private static bool rightPointerCapturesScene;
    private static float leftPointerHoverDistance;
    private static float rightPointerHoverDistance;
    private static bool leftPointerHasHoverPoint;
    private static bool rightPointerHasHoverPoint;
    private static Vector3 leftPointerHoverPoint;
    private static Vector3 rightPointerHoverPoint;
    /// <summary>
    /// Values of -1 mean nothing is scheduled or started yet.
    /// </summary>
    private int deferredMenuGeometryRefreshFrame = -1;
    private float deferredMenuGeometryRefreshAt = -1f;
    private float startupIntroSuppressionBeganAt = -1f;
    private float startupMenuRecoveryEndsAt = -1f;
    private readonly List<Selectable> navigationBuffer = new List<Selectable>();
    /// <summary>
    /// Keys are the targets that currently carry emphasis. Each value keeps the scale and color the
    /// target had before it was first emphasized, so repeated emphasis never compounds.
    /// </summary>
    private readonly Dictionary<GameObject, EmphasizedTargetState> emphasizedTargetStates = new Dictionary<GameObject, EmphasizedTargetState>();
    private readonly Dictionary<Canvas, CanvasBindingState> originalCanvasBindings = new Dictionary<Canvas, CanvasBindingState>();
    /// <summary>
    /// Reused scratch list for RefreshMenuEmphasis, which must gather targets before restoring them
    /// because RestoreEmphasis removes dictionary entries.
    /// </summary>
    private readonly List<GameObject> emphasisRestoreBuffer = new List<GameObject>();
    private readonly List<GameObject> loadedShapeBuffer = new List<GameObject>();
    private readonly List<GameObject> selectedShapeBuffer = new List<GameObject>();
    /// <summary>
    /// OnDisable stops these handles and clears the in-progress flags tied to the log-send
    /// coroutine.
    /// </summary>
    private Coroutine runtimeLogSendCoroutine;
    private Coroutine updateCheckCoroutine;
    private bool runtimeLogSendInProgress;
    private bool bugReportSendInProgress;
    /// <summary>
    /// -1 means no quick-menu hold is in progress for that hand. OnDisable resets both values to
    /// -1.
    /// </summary>
    private float leftQuickMenuHoldBeganAt = -1f;
    private float rightQuickMenuHoldBeganAt = -1f;
    private string lastInteractionStateLabel = string.Empty;
    private string lastControlsLegendText = string.Empty;
    private string activeTextEntryOriginalValue = string.Empty;
    /// <summary>
    /// Each label array below has the same length as its button array (6, 11, 18 and 18), so one
    /// index addresses a matching button and label pair.
    /// </summary>
    private readonly Button[] inspectorWanderPlaneButtons = new Button[6];
    private readonly Button[] inspectorVertexEffectModeButtons = new Button[11];
    private readonly Button[] inspectorEdgeEffectModeButtons = new Button[18];
    private readonly Button[] inspectorFaceEffectModeButtons = new Button[18];
    private readonly List<Button> inspectorTextureChoiceButtons = new List<Button>();
    private readonly List<TextMeshProUGUI> inspectorTextureChoiceLabels = new List<TextMeshProUGUI>();
    private readonly TextMeshProUGUI[] inspectorWanderPlaneLabels = new TextMeshProUGUI[6];
    private readonly TextMeshProUGUI[] inspectorVertexEffectModeLabels = new TextMeshProUGUI[11];
    private readonly TextMeshProUGUI[] inspectorEdgeEffectModeLabels = new TextMeshProUGUI[18];
    private readonly TextMeshProUGUI[] inspectorFaceEffectModeLabels = new TextMeshProUGUI[18];
    private readonly List<TextMeshProUGUI> inspectorStatusChipLabels = new List<TextMeshProUGUI>();
    private readonly List<Image> inspectorStatusChipBackgrounds = new List<Image>();
    private readonly List<Button> inspectorStatusChipButtons = new List<Button>();
    private readonly List<Button> inspectorObjectButtons = new List<Button>();
    private readonly List<TextMeshProUGUI> inspectorObjectLabels = new List<TextMeshProUGUI>();
    private int lastInspectorSelectedRuntimeId = -1;
    private float inspectorMenuHue = 0.58f;
    private float inspectorMenuGray = 0.55f;
    private float inspectorMenuButtonHue = 0.58f;
    private float inspectorMenuButtonGray = 0.50f;
    private float inspectorMenuAccentHue = 0.58f;
    private float inspectorMenuAccentGray = 0.24f;
    private float inspectorMenuInputHue = 0.58f;
    private float inspectorMenuInputGray = 0.58f;
    private float inspectorMenuOpacity = 1.00f;
    private float inspectorMenuTextBrightness = 1.00f;
    private float inspectorBackgroundHue = 0.58f;
    private float inspectorBackgroundGray = 0.12f;
    private float inspectorBackgroundOpacity = 1.00f;
    private bool inspectorBackgroundControlsExpanded = true;
    private float lastControlsDrawerToggleAt = -10f;
    private float lastInspectorDrawerToggleAt = -10f;
    private int lastControlsDrawerToggleFrame = -1;
    private int lastInspectorDrawerToggleFrame = -1;
    private int lastInspectorConditionalLayoutHash = int.MinValue;
    private readonly Dictionary<Graphic, Color> baseMenuGraphicColors = new Dictionary<Graphic, Color>();
    /// <summary>
    /// Sends a haptic pulse to the controller that matches the pointer's node. A null router or
    /// pointer, or a node other than the two hands, produces no pulse.
    /// </summary>
    private void PulsePointer(PointerState pointer, float amplitudeScale, float durationScale)
    {
        if (hapticsRouter == null || pointer == null)
        {
            return;
        }

        if (pointer.node == XRNode.LeftHand)
        {
            hapticsRouter.PulseLeft(amplitudeScale, durationScale);
            return;
        }

        if (pointer.node == XRNode.RightHand)
        {
            hapticsRouter.PulseRight(amplitudeScale, durationScale);
        }
    }

    /// <summary>
    /// Rising-edge detection: returns true only when the trigger or the primary button is down now
    /// but was up on the previous call. For example, with the trigger held since last frame and
    /// primary newly pressed, the result is true. The stored previous states update on every call,
    /// so a second call in the same frame with the same inputs returns false.
    /// </summary>
    private static bool ConsumeSubmitJustPressed(PointerState pointer, bool triggerPressed, bool primaryPressed)
    {
        bool submitJustPressed = (triggerPressed && !pointer.previousTriggerPressed) ||
                                 (primaryPressed && !pointer.previousPrimaryPressed);
        pointer.previousTriggerPressed = triggerPressed;
        pointer.previousPrimaryPressed = primaryPressed;
        return submitJustPressed;
    }

    /// <summary>
    /// Restores stale targets first, then reapplies emphasis. Hovered targets are applied before
    /// focused ones, so a target that is both hovered and focused, even by different hands, ends
    /// with the stronger focused emphasis.
    /// </summary>
    private void RefreshMenuEmphasis()
    {
        // Restoring inside the foreach would remove entries from the dictionary being enumerated,
        // which throws. Targets are therefore collected here and restored afterwards.
        emphasisRestoreBuffer.Clear();
        foreach (KeyValuePair<GameObject, EmphasizedTargetState> pair in emphasizedTargetStates)
        {
            GameObject target = pair.Key;
            if (target == leftPointer.focusedTarget ||
                target == rightPointer.focusedTarget ||
                target == leftPointer.hoveredTarget ||
                target == rightPointer.hoveredTarget)
            {
                continue;
            }

            emphasisRestoreBuffer.Add(target);
        }

        for (int i = 0; i < emphasisRestoreBuffer.Count; i++)
        {
            RestoreEmphasis(emphasisRestoreBuffer[i]);
        }

        ApplyEmphasis(leftPointer.hoveredTarget, focused: false);
        ApplyEmphasis(rightPointer.hoveredTarget, focused: false);
        ApplyEmphasis(leftPointer.focusedTarget, focused: true);
        ApplyEmphasis(rightPointer.focusedTarget, focused: true);
    }

    /// <summary>
    /// Emphasizes a UI target by scaling it up (x1.09 focused, x1.04 hovered) and tinting its
    /// graphic toward white. A null target is ignored.
    /// </summary>
    private void ApplyEmphasis(GameObject target, bool focused)
    {
        if (target == null)
        {
            return;
        }

        // Sliders, whether reached directly or through a hit proxy, keep their visual bounds
        // fixed.
        Slider visualSlider = ResolveSliderFromEmphasisTarget(target);
        if (visualSlider != null)
        {
            EnforceFixedSliderVisualBounds(visualSlider);
        }

        // State is captured only on a target's first emphasis, so the stored originals are the
        // values from before any emphasis. Later calls scale and tint from those originals instead
        // of from already emphasized values.
        if (!emphasizedTargetStates.TryGetValue(target, out EmphasizedTargetState state))
        {
            RectTransform rect = target.GetComponent<RectTransform>();
            VrColorWheelControl colorWheel = target.GetComponent<VrColorWheelControl>();
            // The tinted graphic comes from the first source found: the Selectable's
            // targetGraphic, then the target's own Graphic, then the color wheel's handle, then
            // its wheel image.
            Graphic graphic = target.GetComponent<Selectable>()?.targetGraphic ??
                              target.GetComponent<Graphic>() ??
                              colorWheel?.handleGraphic ??
                              colorWheel?.wheelImage;
            state = new EmphasizedTargetState
            {
                rect = rect,
                originalScale = rect != null ? rect.localScale : Vector3.one,
                graphic = graphic,
                originalColor = graphic != null ? graphic.color : Color.white
            };
            emphasizedTargetStates[target] = state;
        }

        // Scales are multiplied against the stored original. Calling this repeatedly, or switching
        // between hover and focus, therefore yields exactly 1.04 or 1.09 and never 1.04 x 1.09.
        float scaleMultiplier = focused ? 1.09f : 1.04f;
        if (state.rect != null && visualSlider == null)
        {
            state.rect.localScale = state.originalScale * scaleMultiplier;
        }
        else if (state.rect != null)
        {
            state.rect.localScale = state.originalScale;
        }

        if (state.graphic != null)
        {
            // Example: an original color of (0.2, 0.2, 0.22) focused at 0.28 becomes about (0.424,
            // 0.424, 0.438). Alpha also lerps toward 1.
            state.graphic.color = Color.Lerp(
                state.originalColor,
                Color.white,
                focused ? 0.28f : 0.16f);
        }
    }

    /// <summary>
    /// Puts back the cached scale and color and drops the entry. A target that was never emphasized
    /// is left untouched. Because the entry is removed, the next ApplyEmphasis recaptures whatever
    /// scale and color the target has at that time.
    /// </summary>
    private void RestoreEmphasis(GameObject target)
    {
        if (target == null || !emphasizedTargetStates.TryGetValue(target, out EmphasizedTargetState state))
        {
            return;
        }

        if (state.rect != null)
        {
            state.rect.localScale = state.originalScale;
        }

        if (state.graphic != null)
        {
            state.graphic.color = state.originalColor;
        }

        // Slider bounds are re-enforced after restore, matching the enforcement done in
        // ApplyEmphasis.
        Slider visualSlider = ResolveSliderFromEmphasisTarget(target);
        if (visualSlider != null)
        {
            EnforceFixedSliderVisualBounds(visualSlider);
        }

        emphasizedTargetStates.Remove(target);
    }

    /// <summary>
    /// Finds the slider a target belongs to: first a Slider on the target or its ancestors,
    /// otherwise the slider referenced by the nearest VrSliderHitProxy. Returns null if neither
    /// exists.
    /// </summary>
    private static Slider ResolveSliderFromEmphasisTarget(GameObject target)
    {
        if (target == null)
        {
            return null;
        }

        Slider slider = target.GetComponentInParent<Slider>();
        if (slider != null)
        {
            return slider;
        }

        VrSliderHitProxy proxy = target.GetComponentInParent<VrSliderHitProxy>();
        return proxy != null ? proxy.target : null;
    }

    /// <summary>
    /// Writes the static capture fields for one hand. When capturesScene is false, the distance and
    /// point arguments are ignored and stored as zero. Nodes other than the two hands change
    /// nothing.
    /// </summary>
    private static void SetPointerRayCaptureState(XRNode node, bool capturesScene, float distance, Vector3 point)
    {
        if (node == XRNode.LeftHand)
        {
            leftPointerCapturesScene = capturesScene;
            leftPointerHoverDistance = capturesScene ? distance : 0f;
            leftPointerHasHoverPoint = capturesScene;
            leftPointerHoverPoint = capturesScene ? point : Vector3.zero;
            return;
        }

        if (node == XRNode.RightHand)
        {
            rightPointerCapturesScene = capturesScene;
            rightPointerHoverDistance = capturesScene ? distance : 0f;
            rightPointerHasHoverPoint = capturesScene;
            rightPointerHoverPoint = capturesScene ? point : Vector3.zero;
        }
    }

    /// <summary>
    /// These readers return false, 0 or Vector2.zero when the device is invalid or does not report
    /// the requested feature. Callers cannot tell a missing feature from a released control.
    /// </summary>
    private static bool ReadButton(InputDevice device, InputFeatureUsage<bool> usage)
    {
        return device.isValid && device.TryGetFeatureValue(usage, out bool value) && value;
    }

    private static float ReadTrigger(InputDevice device)
    {
        return device.isValid && device.TryGetFeatureValue(CommonUsages.trigger, out float value) ? value : 0f;
    }

    private static bool ReadThumbstickClick(InputDevice device)
    {
        return device.isValid &&
               device.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out bool value) &&
               value;
    }

    private static Vector2 ReadPrimaryAxis(InputDevice device)
    {
        return device.isValid && device.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 value)
            ? value
            : Vector2.zero;
    }

    private static Vector2 NormalizeMenuAxis(Vector2 axis)
    {
        return axis;
    }

    /// <summary>
    /// Maps the stick onto the direction in which the slider's value increases. For example, on a
    /// RightToLeft slider, a stick x of 0.6 gives -0.6, so pushing right lowers the value. Unknown
    /// directions fall back to the horizontal axis.
    /// </summary>
    private static float ResolveSliderAxisDelta(Slider slider, Vector2 axis)
    {
        if (slider == null)
        {
            return 0f;
        }

        switch (slider.direction)
        {
            case Slider.Direction.LeftToRight:
                return axis.x;
            case Slider.Direction.RightToLeft:
                return -axis.x;
            case Slider.Direction.BottomToTop:
                return axis.y;
            case Slider.Direction.TopToBottom:
                return -axis.y;
            default:
                return axis.x;
        }
    }

    /// <summary>
    /// Converts a point in the slider's local rect space into a 0-1 position along its fill
    /// direction. Mathf.InverseLerp clamps, so points outside the rect give 0 or 1. Example: with
    /// xMin -100, xMax 100 and x = 50, LeftToRight gives 0.75 and RightToLeft gives 0.25.
    /// </summary>
    private static float ResolveSliderNormalizedValue(Slider slider, Vector2 localPoint)
    {
        if (slider == null)
        {
            return 0f;
        }

        RectTransform rect = slider.GetComponent<RectTransform>();
        Rect bounds = rect.rect;
        // A collapsed rect (for example, before layout has run) would make InverseLerp
        // meaningless, so the current value is returned unchanged.
        if (bounds.width <= 0.0001f || bounds.height <= 0.0001f)
        {
            return slider.normalizedValue;
        }

        switch (slider.direction)
        {
            case Slider.Direction.LeftToRight:
                return Mathf.InverseLerp(bounds.xMin, bounds.xMax, localPoint.x);
            case Slider.Direction.RightToLeft:
                return Mathf.InverseLerp(bounds.xMax, bounds.xMin, localPoint.x);
            case Slider.Direction.BottomToTop:
                return Mathf.InverseLerp(bounds.yMin, bounds.yMax, localPoint.y);
            case Slider.Direction.TopToBottom:
                return Mathf.InverseLerp(bounds.yMax, bounds.yMin, localPoint.y);
            default:
                return slider.normalizedValue;
        }
    }

    /// <summary>
    /// Same mapping as the slider version. For an unrecognized direction it uses whichever stick
    /// axis has the larger magnitude, with ties going to y.
    /// </summary>
    private static float ResolveScrollbarAxisDelta(Scrollbar scrollbar, Vector2 axis)
    {
        if (scrollbar == null)
        {
            return 0f;
        }

        switch (scrollbar.direction)
        {
            case Scrollbar.Direction.LeftToRight:
                return axis.x;
            case Scrollbar.Direction.RightToLeft:
                return -axis.x;
            case Scrollbar.Direction.BottomToTop:
                return axis.y;
            case Scrollbar.Direction.TopToBottom:
                return -axis.y;
            default:
                return Mathf.Abs(axis.y) >= Mathf.Abs(axis.x) ? axis.y : axis.x;
        }
    }

    /// <summary>
    /// Same mapping as the slider version, but the fallback is scrollbar.value, which is already
    /// normalized to 0-1.
    /// </summary>
    private static float ResolveScrollbarNormalizedValue(Scrollbar scrollbar, Vector2 localPoint)
    {
        if (scrollbar == null)
        {
            return 0f;
        }

        RectTransform rect = scrollbar.GetComponent<RectTransform>();
        Rect bounds = rect.rect;
        if (bounds.width <= 0.0001f || bounds.height <= 0.0001f)
        {
            return scrollbar.value;
        }

        switch (scrollbar.direction)
        {
            case Scrollbar.Direction.LeftToRight:
                return Mathf.InverseLerp(bounds.xMin, bounds.xMax, localPoint.x);
            case Scrollbar.Direction.RightToLeft:
                return Mathf.InverseLerp(bounds.xMax, bounds.xMin, localPoint.x);
            case Scrollbar.Direction.BottomToTop:
                return Mathf.InverseLerp(bounds.yMin, bounds.yMax, localPoint.y);
            case Scrollbar.Direction.TopToBottom:
                return Mathf.InverseLerp(bounds.yMax, bounds.yMin, localPoint.y);
            default:
                return scrollbar.value;
        }
    }

    /// <summary>
    /// Teardown when the component is disabled. It leaves no coroutine running, menu open, emphasis
    /// applied or ray capture claimed.
    /// </summary>
    private void OnDisable()
    {
        ActiveControllers.Remove(this);
        // The in-progress flags are reset only together with stopping the coroutine. When no
        // coroutine handle exists, those flags are left as they are.
        if (runtimeLogSendCoroutine != null)
        {
            StopCoroutine(runtimeLogSendCoroutine);
            runtimeLogSendCoroutine = null;
            runtimeLogSendInProgress = false;
            bugReportSendInProgress = false;
        }

        if (updateCheckCoroutine != null)
        {
            StopCoroutine(updateCheckCoroutine);
            updateCheckCoroutine = null;
        }

        // Open text entry is committed rather than discarded before the quick menu is hidden.
        EndActiveTextEntry(commit: true);
        ShowQuickMenu(null, false);
        leftQuickMenuHoldBeganAt = -1f;
        rightQuickMenuHoldBeganAt = -1f;
        RestoreDesktopMenusIfNeeded();
        ClearPointerState(leftPointer);
        ClearPointerState(rightPointer);
        dragState.Clear();
        // This runs after both pointers are cleared, so it restores every cached target that
        // neither pointer still holds.
        RefreshMenuEmphasis();
        IsAnyMenuVisible = false;
        BlocksSceneInteraction = false;
        // The static capture state is shared across instances, so both hands are explicitly
        // released here.
        SetPointerRayCaptureState(XRNode.LeftHand, false, 0f, Vector3.zero);
        SetPointerRayCaptureState(XRNode.RightHand, false, 0f, Vector3.zero);
    }
}
