/*
 * Runs the startup presentation as one coroutine. Awake decides whether a presentation is pending,
 * and Start launches PlayIntro. PlayIntro steps through an optional safety warning and a wait for
 * the XR-preferred presentation. It then plays the context guide, or the controls demo (optionally
 * after the launch card), or the launch card alone, and CompleteIntro hands the workspace back.
 * Update polls input every frame and routes it to the handler for the active stage; handlers only
 * set request flags, which the running coroutine reads and clears. All timing uses unscaled time,
 * so a paused or slowed game clock does not stall the presentation.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Startup presentation that shows a safety warning and then a context guide, controls demo or launch card
/// before the workspace is handed over to the user.
/// </summary>
[DefaultExecutionOrder(-9500)]
public partial class SelbeDexStartupIntro : MonoBehaviour
{
    private const string LegacyPrefsKey = "MinemexIntroSeen";
    private const string LaunchHeadline = "EXPLORE HIGHER DIMENSIONS";
    private const string LaunchSubtitle = "4D Shapes lets you rotate, color, automate, and export higher-dimensional forms.";
    private const string LaunchOpeningSubtitle = "Opening your starter tesseract and workspace.";
    private const string LaunchOpeningHint = "Opening menu and starter tesseract...";
    private const int ControlsDemoTesseractEdgeCount = 32;
    private const int ContextGuideStepCount = 5;
    private const int DefaultContextGuideSortingOrder = 650;
    /// <summary>
    /// Static, so one sprite is shared by every instance of this component.
    /// </summary>
    private static Sprite guideCircleSprite;

    [Header("UI")]
    public Canvas rootCanvas;
    public CanvasGroup overlayGroup;
    public Image backdropImage;
    public RectTransform modalRoot;
    public Image artworkImage;
    public RectTransform logoRoot;
    public TMP_Text titleText;
    public TMP_Text subtitleText;
    public TMP_Text hintText;

    [Header("Runtime References")]
    public XRRuntimeBootstrap xrBootstrap;
    public Camera referenceCamera;
    public bool blockMenuWhileVisible;
    public UIManager uiManager;
    public SidebarCategoryTabController categoryTabController;
    public GeometryManager geometryManager;
    public VrQuickMenuController vrQuickMenu;
    public Shape4D.Shape4DType contextGuideStarterShape = Shape4D.Shape4DType.Tesseract;

    [Header("Behavior")]
    public bool playAutomaticallyOnStartup = true;
    public TesseractChallengeManager challengeManager;
    /// <summary>
    /// Zero or less disables the timeout; Update only force-dismisses when this is above zero and
    /// visibleSinceUnscaled has been stamped.
    /// </summary>
    public float maxVisibleSeconds = 0f;
    public bool hideContentRootsWhileVisible = true;
    public bool animatePulse = true;

    public bool IsVisible { get; private set; }
    /// <summary>
    /// True from Awake onward when a presentation is scheduled, even before PlayIntro sets
    /// IsVisible, so callers can treat the startup window as busy from the first frame.
    /// </summary>
    public bool IsPresenting => IsVisible || startupPresentationPending;
    public bool IsBlockingMenu => blockMenuWhileVisible && IsPresenting;
    public bool IsWorldSpacePresentation => usingWorldSpacePresentation;

    /// <summary>
    /// Set only when this component itself paused a Playing challenge, so ResumeChallengeIfNeeded
    /// never resumes a challenge the user paused.
    /// </summary>
    private bool resumeChallengeOnHide;
    private bool skipRequested;
    private bool startupPresentationPending;
    private bool usingWorldSpacePresentation;
    private bool usingOverlayLogoPresentation;
    private bool presentationConfigured;
    private bool artworkLoaded;
    private float controllerDismissChordTimer;
    /// <summary>
    /// Accumulates unscaled delta time while the skip key is held. Reaching max(0.2,
    /// controlsDemoSkipHoldSeconds) counts as a skip: a setting of 0.1 is raised to 0.2 seconds, a
    /// setting of 1.5 needs about 90 frames at 60 fps.
    /// </summary>
    private float skipKeyHoldTimer;
    /// <summary>
    /// Previous-frame state of the controller primary button, used to turn a held button into a
    /// single rising-edge press.
    /// </summary>
    private bool controllerPrimaryWasPressed;
    /// <summary>
    /// Input stays disarmed after a stage starts until both the skip key and the controller primary
    /// are released, so a press carried over from the previous stage cannot advance this one.
    /// </summary>
    private bool controlsDemoInputArmed;
    private bool controlsDemoAdvanceRequested;
    private bool controlsDemoSkipRequested;
    /// <summary>
    /// Counts manual steps from 0 to 3; an advance request while at 3 ends the demo.
    /// </summary>
    private int controlsDemoManualStepIndex;
    private bool modalDefaultsCaptured;
    private bool worldSpacePoseLocked;
    private bool controlsDemoActive;
    private bool contextGuideActive;
    private bool contextGuideBuilt;
    private bool contextGuideInputArmed;
    private bool contextGuideAdvanceRequested;
    private bool contextGuideSkipRequested;
    private int contextGuideStepIndex;
    private bool openingTransitionActive;
    /// <summary>
    /// Unscaled timestamp before which Update passes skipInputAllowed = false to the input
    /// handlers; each stage pushes it 0.35 to 0.45 seconds ahead.
    /// </summary>
    private float ignoreSkipInputUntilUnscaled;
    private Vector3 lockedWorldSpacePosition;
    private Vector2 modalDefaultAnchoredPosition;
    private Vector2 modalDefaultSizeDelta;
    private RectTransform controlsDemoRoot;
    private RectTransform contextGuideRoot;
    private RectTransform contextGuideCalloutLayer;
    private RectTransform contextGuideLineA;
    private RectTransform contextGuideLineB;
    private RectTransform contextGuideTargetPulse;
    private RectTransform contextGuideHighlightA;
    private RectTransform contextGuideHighlightB;
    private RectTransform contextGuideJoystickRoot;
    private RectTransform contextGuideLeftStick;
    private RectTransform contextGuideRightStick;
    private RectTransform contextGuideLeftStickKnob;
    private RectTransform contextGuideRightStickKnob;
    private Vector2 contextGuideLeftStickBasePosition;
    private Vector2 contextGuideRightStickBasePosition;
    private TMP_Text contextGuideTitleText;
    private TMP_Text contextGuideBodyText;
    private TMP_Text contextGuideStepText;
    private TMP_Text contextGuideHintText;
    private Image contextGuidePanelImage;
    private Image contextGuideAccentImage;
    private Image contextGuideHighlightAImage;
    private Image contextGuideHighlightBImage;
    private GameObject contextGuideHiddenStarterShape;
    private RectTransform controlsDemoTesseractRoot;
    private RawImage controlsDemoEngineTesseractImage;
    private RenderTexture controlsDemoEngineTesseractTexture;
    private Camera controlsDemoEngineTesseractCamera;
    private GameObject controlsDemoEngineTesseractStage;
    private Rotatable4DObject controlsDemoEngineTesseract;
    private Rotatable4DController controlsDemoEngineTesseractController;
    private Material controlsDemoEngineVertexMaterial;
    private Material controlsDemoEngineEdgeMaterial;
    private bool controlsDemoEngineTesseractReady;
    private RectTransform controlsDemoLeftStick;
    private RectTransform controlsDemoRightStick;
    private RectTransform controlsDemoLeftArrow;
    private RectTransform controlsDemoRightArrow;
    private CanvasGroup controlsDemoLeftArrowGroup;
    private CanvasGroup controlsDemoRightArrowGroup;
    private TMP_Text controlsDemoInstructionText;
    private TMP_Text controlsDemoCaptionText;
    private Vector2 controlsDemoLeftStickBasePosition;
    private Vector2 controlsDemoRightStickBasePosition;
    private bool controlsDemoBuiltForDesktop;
    /// <summary>
    /// True only while this component has switched geometryManager.loadOnStart off and still owes
    /// the scene a starter shape.
    /// </summary>
    private bool contextGuideStarterLoadDeferred;
    private bool contextGuideStarterShapeLoaded;
    /// <summary>
    /// Value of loadOnStart before deferral, written back by RestoreDeferredGeometryLoadOnStart.
    /// </summary>
    private bool deferredGeometryLoadOnStartOriginal;

    /// <summary>
    /// Runs before default-ordered scripts because of the class execution order, so pending state
    /// and any starter-shape deferral are in place early. Returns before touching the UI when the
    /// runtime or the trailer bootstrap rules the intro out.
    /// </summary>
    private void Awake()
    {
        CacheReferences();

        if (ShouldDisableForCurrentRuntime())
        {
            DeactivateIntro();
            return;
        }

        if (RuntimeAutomationBootstrap.WelsatecTrailerBootstrapRequestedThisLaunch)
        {
            DeactivateIntro();
            return;
        }

        CaptureModalDefaultsIfNeeded();
        LoadArtworkIfAvailable();
        ConfigurePresentation(true);
        // Pending only if auto-play is on and the launch-count rules allow it; IsPresenting reads
        // this before the coroutine starts.
        startupPresentationPending = playAutomaticallyOnStartup && ShouldShowOnThisLaunch();
        // Switches off the geometry manager's load-on-start during this early Awake, so the
        // starter shape can appear later during the guide.
        PrepareContextGuideStarterShapeDeferral(startupPresentationPending);
        // Starts fully transparent and non-interactive; the coroutine fades in from here.
        ApplyVisible(false, 0f);

        // With nothing to show, the whole canvas is disabled rather than just left transparent.
        if (!startupPresentationPending && rootCanvas != null)
        {
            rootCanvas.enabled = false;
        }
    }

    /// <summary>
    /// References are cached again because other objects may have finished their own setup after
    /// this Awake.
    /// </summary>
    private void Start()
    {
        CacheReferences();

        if (ShouldDisableForCurrentRuntime())
        {
            DeactivateIntro();
            return;
        }

        LoadArtworkIfAvailable();
        BuildLogoIfNeeded();

        // In Start, the trailer case tears down running state with
        // HideAutomaticStartupPresentation rather than only deactivating, since Awake may already
        // have set pending state and deferred geometry loading.
        if (RuntimeAutomationBootstrap.WelsatecTrailerBootstrapRequestedThisLaunch)
        {
            HideAutomaticStartupPresentation();
            return;
        }

        if (!playAutomaticallyOnStartup)
        {
            HideAutomaticStartupPresentation();
            return;
        }

        // In a live XR runtime with suppression on, ForceDismiss ends the presentation
        // immediately.
        if (suppressInXrRuntime && XRRuntimeBootstrap.IsRuntimeLikelyActive())
        {
            ForceDismiss();
            return;
        }

        // An already-seen intro just clears pending state and stays transparent; the canvas is
        // left as it is.
        if (!showEveryLaunch && HasSeenIntro())
        {
            startupPresentationPending = false;
            ApplyVisible(false, 0f);
            return;
        }

        startupPresentationPending = true;
        // Content roots are hidden before the first coroutine frame so the workspace never flashes
        // behind the overlay.
        ApplyHiddenContentState(true);
        StartCoroutine(PlayIntro());
    }

    /// <summary>
    /// Releases the controls-demo preview resources, which this component creates itself, when the
    /// object is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        CleanupControlsDemoEngineTesseractPreview();
    }

    /// <summary>
    /// Defers the starter shape only when all of these hold: a presentation will play, the context
    /// guide is used, deferral is enabled, the geometry manager would load on start, and no shape
    /// is loaded yet. Otherwise loading proceeds normally.
    /// </summary>
    private void PrepareContextGuideStarterShapeDeferral(bool shouldPresent)
    {
        if (!shouldPresent || !useContextGuide || !deferStarterShapeUntilContextGuide)
        {
            return;
        }

        ResolveContextGuideReferences();

        if (geometryManager == null || !geometryManager.loadOnStart || geometryManager.GetLoadedShapeCount() > 0)
        {
            return;
        }

        // Given the check above this stores true, so the restore puts load-on-start back on.
        deferredGeometryLoadOnStartOriginal = geometryManager.loadOnStart;
        geometryManager.loadOnStart = false;
        contextGuideStarterLoadDeferred = true;
        contextGuideStarterShapeLoaded = false;
    }

    /// <summary>
    /// Writes the saved value back whenever a deferral was set up. Calling it several times has the
    /// same effect as calling it once, so each exit path can call it freely.
    /// </summary>
    private void RestoreDeferredGeometryLoadOnStart()
    {
        if (!contextGuideStarterLoadDeferred || geometryManager == null)
        {
            return;
        }

        geometryManager.loadOnStart = deferredGeometryLoadOnStartOriginal;
    }

    /// <summary>
    /// Stops the coroutine first so PlayIntro cannot re-show the overlay, then clears every stage
    /// flag and restores the deferred load. Unlike CompleteIntro, it neither marks the intro as
    /// seen nor resumes a paused challenge.
    /// </summary>
    private void HideAutomaticStartupPresentation()
    {
        StopAllCoroutines();
        startupPresentationPending = false;
        IsVisible = false;
        skipRequested = false;
        controlsDemoActive = false;
        contextGuideActive = false;
        openingTransitionActive = false;
        worldSpacePoseLocked = false;
        visibleSinceUnscaled = -1f;

        SetControlsDemoVisible(false);
        SetContextGuideVisible(false);
        RestoreContextGuideHiddenStarterShape();
        RestoreDeferredGeometryLoadOnStart();
        contextGuideStarterLoadDeferred = false;
        contextGuideStarterShapeLoaded = false;
        ApplyVisible(false, 0f);
        ApplyHiddenContentState(false);

        if (rootCanvas != null)
        {
            rootCanvas.enabled = false;
        }

        if (overlayGroup != null)
        {
            overlayGroup.interactable = false;
            overlayGroup.blocksRaycasts = false;
        }
    }

    /// <summary>
    /// Any shape hidden by the guide is unhidden first. A starter shape is loaded only when the
    /// scene is empty and either this component deferred the load or the user did not deliberately
    /// clear all shapes, so an explicit clear is respected. Auto-rotation is switched off so the
    /// shape holds still for the guide.
    /// </summary>
    private void EnsureContextGuideStarterShapeLoaded()
    {
        ResolveContextGuideReferences();

        if (geometryManager == null)
        {
            return;
        }

        RestoreContextGuideHiddenStarterShape();

        if (geometryManager.GetLoadedShapeCount() <= 0)
        {
            if (contextGuideStarterLoadDeferred || !geometryManager.UserClearedAllShapes)
            {
                geometryManager.currentShape = contextGuideStarterShape;
                geometryManager.LoadShape(contextGuideStarterShape);
                geometryManager.SetSelectionAutoRotateWander(false);
                geometryManager.SetSelectedShapeAutoRotation(false);
                contextGuideStarterShapeLoaded = true;
            }
        }

        RestoreDeferredGeometryLoadOnStart();
        SelectCurrentShapeForGuide();
    }

    /// <summary>
    /// Guide steps with index 0 to 2 keep an already-loaded starter shape out of view. From index 3
    /// on it stays visible, and other shape types are never hidden.
    /// </summary>
    private void HideContextGuideStarterShapeUntilTesseractStep()
    {
        if (!useContextGuide || !deferStarterShapeUntilContextGuide || contextGuideStepIndex >= 3)
        {
            return;
        }

        ResolveContextGuideReferences();

        GameObject current = geometryManager != null ? geometryManager.GetCurrentShape() : null;
        if (current == null || !geometryManager.TryGetShapeType(current, out Shape4D.Shape4DType currentType) || currentType != contextGuideStarterShape)
        {
            return;
        }

        // The same object is already hidden; recording again would overwrite the saved states with
        // the disabled values.
        if (contextGuideHiddenStarterShape == current)
        {
            return;
        }

        // A different starter object replaces the previous one, so the old one is restored before
        // its state records are reused.
        RestoreContextGuideHiddenStarterShape();
        contextGuideHiddenStarterShape = current;

        Renderer[] renderers = current.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer candidate = renderers[i];
            if (candidate == null)
            {
                continue;
            }

            // Each renderer's previous enabled state is kept, so restoring leaves originally
            // disabled parts disabled.
            contextGuideHiddenStarterRendererStates[candidate] = candidate.enabled;
            candidate.enabled = false;
        }

        Collider[] colliders = current.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider candidate = colliders[i];
            if (candidate == null)
            {
                continue;
            }

            contextGuideHiddenStarterColliderStates[candidate] = candidate.enabled;
            candidate.enabled = false;
        }
    }

    /// <summary>
    /// Returns early when nothing has been hidden. Otherwise it writes each saved enabled state
    /// back and clears the records.
    /// </summary>
    private void RestoreContextGuideHiddenStarterShape()
    {
        if (contextGuideHiddenStarterShape == null &&
            contextGuideHiddenStarterRendererStates.Count == 0 &&
            contextGuideHiddenStarterColliderStates.Count == 0)
        {
            return;
        }

        foreach (KeyValuePair<Renderer, bool> state in contextGuideHiddenStarterRendererStates)
        {
            // Unity objects destroyed since hiding compare equal to null and are skipped.
            if (state.Key != null)
            {
                state.Key.enabled = state.Value;
            }
        }

        foreach (KeyValuePair<Collider, bool> state in contextGuideHiddenStarterColliderStates)
        {
            if (state.Key != null)
            {
                state.Key.enabled = state.Value;
            }
        }

        contextGuideHiddenStarterRendererStates.Clear();
        contextGuideHiddenStarterColliderStates.Clear();
        contextGuideHiddenStarterShape = null;
    }

    /// <summary>
    /// Makes sure a deferred starter shape exists before the intro ends, even when the guide was
    /// skipped before the step that loads it.
    /// </summary>
    private void ResolveDeferredStarterShapeBeforeExit()
    {
        if (!contextGuideStarterLoadDeferred)
        {
            return;
        }

        if (!contextGuideStarterShapeLoaded)
        {
            EnsureContextGuideStarterShapeLoaded();
        }

        RestoreDeferredGeometryLoadOnStart();
        contextGuideStarterLoadDeferred = false;
    }

    private void Update()
    {
        // Both run every frame because the camera and XR state can change while the presentation
        // is showing.
        CacheReferences();
        ConfigurePresentation(false);

        // A leftover alpha after presenting ends is cut to zero at once.
        if (!IsPresenting && overlayGroup != null && overlayGroup.alpha > 0.001f)
        {
            ApplyVisible(false, 0f);
        }

        if (!IsPresenting)
        {
            ApplyHiddenContentState(false);
            return;
        }

        // Pending but not yet visible, for example between Start and the coroutine's first frame:
        // content stays hidden without reading input.
        if (!IsVisible)
        {
            ApplyHiddenContentState(true);
            return;
        }

        if (usingWorldSpacePresentation && !usingOverlayLogoPresentation)
        {
            ApplyWorldSpacePresentation();
        }

        // Stays false for the guard window set by the stage that just started or ended, so the
        // handlers below ignore presses during it.
        bool skipInputAllowed = Time.unscaledTime >= ignoreSkipInputUntilUnscaled;

        if (controlsDemoActive)
        {
            HandleControlsDemoInput(skipInputAllowed);
            UpdateControlsDemo(Time.unscaledTime);
        }
        else if (contextGuideActive)
        {
            HandleContextGuideInput(skipInputAllowed);
            UpdateContextGuide(Time.unscaledTime);
        }
        else
        {
            HandleStandardIntroInput(skipInputAllowed);
        }

        ApplyHiddenContentState(true);

        // Example: with maxVisibleSeconds 30 and visibility stamped at 2.0 seconds, the
        // presentation is force-dismissed on the first frame at or after 32.0 seconds.
        if (maxVisibleSeconds > 0f && visibleSinceUnscaled >= 0f && Time.unscaledTime - visibleSinceUnscaled >= maxVisibleSeconds)
        {
            ForceDismiss();
            return;
        }

        if (animatePulse && logoRoot != null && logoRoot.gameObject.activeSelf)
        {
            // Sine pulse around the base scale. With pulseScale 0.05 the logo swings between 0.95
            // and 1.05 times baseLogoScale; the amplitude is capped at 0.25 and the speed floored
            // at 0.2.
            float scaleOffset = 1f + Mathf.Sin(Time.unscaledTime * Mathf.Max(0.2f, pulseSpeed)) * Mathf.Clamp(pulseScale, 0f, 0.25f);
            logoRoot.localScale = baseLogoScale * scaleOffset;
        }
    }

    /// <summary>
    /// Handles the safety warning and the launch card, where any dismiss input sets skipRequested.
    /// Demo-specific requests and the hold timer are cleared, so stale values cannot leak into a
    /// later stage.
    /// </summary>
    private void HandleStandardIntroInput(bool skipInputAllowed)
    {
        skipKeyHoldTimer = 0f;
        controlsDemoAdvanceRequested = false;
        controlsDemoSkipRequested = false;

        // During the guard window it only tracks whether the primary button is held, so a press
        // that began earlier is not seen as new when the window closes.
        if (!skipInputAllowed)
        {
            if (IsXrActive())
            {
                controllerPrimaryWasPressed = IsAnyControllerPrimaryPressed();
            }
            return;
        }

        bool dismissRequested = Input.GetKeyDown(skipKey);
        if (!dismissRequested && dismissOnControllerInput && IsXrActive())
        {
            dismissRequested = IsAnyControllerPrimaryButtonDown();
        }

        // A direct press also resets the chord timer, so a partly held chord does not fire a
        // second dismiss later.
        if (dismissRequested)
        {
            skipRequested = true;
            controllerDismissChordTimer = 0f;
        }
        else if (dismissOnControllerInput &&
                 IsXrActive() &&
                 IsControllerDismissChordHeld(Time.unscaledDeltaTime))
        {
            skipRequested = true;
        }
    }

    /// <summary>
    /// In the controls demo a tap requests an advance and a held skip key or controller chord
    /// requests a full skip. On the frame the key goes down, both a tap and the start of a hold are
    /// registered. Holding the key therefore first advances one step and then skips once the hold
    /// threshold is reached.
    /// </summary>
    private void HandleControlsDemoInput(bool skipInputAllowed)
    {
        bool canUseVrChord = dismissOnControllerInput && IsXrActive();
        bool primaryPressed = canUseVrChord && IsAnyControllerPrimaryPressed();

        if (!skipInputAllowed)
        {
            controlsDemoAdvanceRequested = false;
            controlsDemoInputArmed = false;
            controllerPrimaryWasPressed = primaryPressed;
            return;
        }

        // Waits for all inputs to be released before accepting any, then returns for this frame so
        // the release frame itself is never read as a press.
        if (!controlsDemoInputArmed)
        {
            controlsDemoAdvanceRequested = false;
            skipKeyHoldTimer = 0f;
            controllerDismissChordTimer = 0f;
            controllerPrimaryWasPressed = primaryPressed;

            if (!Input.GetKey(skipKey) && !primaryPressed)
            {
                controlsDemoInputArmed = true;
            }

            return;
        }

        bool dismissTap = Input.GetKeyDown(skipKey);
        bool dismissRequested = false;

        if (Input.GetKey(skipKey))
        {
            skipKeyHoldTimer += Mathf.Max(0f, Time.unscaledDeltaTime);
            dismissRequested = skipKeyHoldTimer >= Mathf.Max(0.2f, controlsDemoSkipHoldSeconds);
        }
        else
        {
            skipKeyHoldTimer = 0f;
        }

        if (canUseVrChord)
        {
            // Counts only the frame the controller button goes from released to pressed, matching
            // GetKeyDown for the keyboard.
            if (primaryPressed && !controllerPrimaryWasPressed)
            {
                dismissTap = true;
            }

            controllerPrimaryWasPressed = primaryPressed;

            if (IsControllerDismissChordHeld(Time.unscaledDeltaTime))
            {
                dismissRequested = true;
            }
        }
        else
        {
            controllerDismissChordTimer = 0f;
        }

        // A skip wins over a tap in the same frame and cancels any pending advance.
        if (dismissRequested)
        {
            controlsDemoSkipRequested = true;
            skipRequested = true;
            controlsDemoAdvanceRequested = false;
        }
        else if (dismissTap)
        {
            controlsDemoAdvanceRequested = true;
        }
    }

    /// <summary>
    /// Works like the controls-demo handler, but Return also advances and Escape skips at once. The
    /// hold threshold reuses controlsDemoSkipHoldSeconds.
    /// </summary>
    private void HandleContextGuideInput(bool skipInputAllowed)
    {
        bool canUseVrChord = dismissOnControllerInput && IsXrActive();
        bool primaryPressed = canUseVrChord && IsAnyControllerPrimaryPressed();

        if (!skipInputAllowed)
        {
            contextGuideAdvanceRequested = false;
            contextGuideInputArmed = false;
            controllerPrimaryWasPressed = primaryPressed;
            return;
        }

        if (!contextGuideInputArmed)
        {
            contextGuideAdvanceRequested = false;
            skipKeyHoldTimer = 0f;
            controllerDismissChordTimer = 0f;
            controllerPrimaryWasPressed = primaryPressed;

            if (!Input.GetKey(skipKey) && !primaryPressed)
            {
                contextGuideInputArmed = true;
            }

            return;
        }

        bool dismissTap = Input.GetKeyDown(skipKey) || Input.GetKeyDown(KeyCode.Return);
        bool dismissRequested = Input.GetKeyDown(KeyCode.Escape);

        if (Input.GetKey(skipKey))
        {
            skipKeyHoldTimer += Mathf.Max(0f, Time.unscaledDeltaTime);
            dismissRequested = dismissRequested || skipKeyHoldTimer >= Mathf.Max(0.2f, controlsDemoSkipHoldSeconds);
        }
        else
        {
            skipKeyHoldTimer = 0f;
        }

        if (canUseVrChord)
        {
            if (primaryPressed && !controllerPrimaryWasPressed)
            {
                dismissTap = true;
            }

            controllerPrimaryWasPressed = primaryPressed;

            if (IsControllerDismissChordHeld(Time.unscaledDeltaTime))
            {
                dismissRequested = true;
            }
        }
        else
        {
            controllerDismissChordTimer = 0f;
        }

        if (dismissRequested)
        {
            contextGuideSkipRequested = true;
            skipRequested = true;
            contextGuideAdvanceRequested = false;
        }
        else if (dismissTap)
        {
            contextGuideAdvanceRequested = true;
        }
    }

    /// <summary>
    /// Resets every stage flag and the timeout stamp, pauses a running challenge, then plays the
    /// stages in order. CompleteIntro runs at the end whichever branch was taken.
    /// </summary>
    private IEnumerator PlayIntro()
    {
        startupPresentationPending = true;
        IsVisible = true;
        skipRequested = false;
        controllerDismissChordTimer = 0f;
        skipKeyHoldTimer = 0f;
        controllerPrimaryWasPressed = false;
        controlsDemoInputArmed = false;
        controlsDemoAdvanceRequested = false;
        controlsDemoSkipRequested = false;
        controlsDemoManualStepIndex = 0;
        contextGuideActive = false;
        contextGuideInputArmed = false;
        contextGuideAdvanceRequested = false;
        contextGuideSkipRequested = false;
        contextGuideStepIndex = 0;
        worldSpacePoseLocked = false;
        openingTransitionActive = false;
        visibleSinceUnscaled = Time.unscaledTime;
        PauseChallengeIfNeeded();

        if (showSafetyWarningBeforeIntro)
        {
            yield return PlaySafetyWarning();

            if (skipRequested)
            {
                CompleteIntro();
                yield break;
            }
        }

        // Gives XR a chance to come up, so the following stages use world-space placement when it
        // does.
        yield return WaitForPreferredPresentation();

        // The context guide replaces both the controls demo and the launch card when enabled.
        if (useContextGuide)
        {
            yield return PlayContextGuide();
        }
        else if (showControlsDemo)
        {
            if (showLaunchCardBeforeControlsDemo)
            {
                yield return PlayLaunchCard();
            }

            yield return PlayControlsDemo();
        }
        else
        {
            yield return PlayLaunchCard();
        }

        CompleteIntro();
    }

    /// <summary>
    /// The guard window of 0.35 seconds stops the press that ended the previous stage from skipping
    /// this card. The card is held for holdSeconds, or until a skip when explicit continue is
    /// required. For example, holdSeconds 3 ends the card after 3 seconds unless it is skipped
    /// sooner.
    /// </summary>
    private IEnumerator PlayLaunchCard()
    {
        ApplyIntroContent();
        skipRequested = false;
        controllerDismissChordTimer = 0f;
        skipKeyHoldTimer = 0f;
        controllerPrimaryWasPressed = false;
        ignoreSkipInputUntilUnscaled = Time.unscaledTime + 0.35f;

        yield return Fade(0f, 1f, Mathf.Max(0.01f, fadeInSeconds));

        float timer = 0f;
        float targetHold = Mathf.Max(0f, holdSeconds);
        while (!skipRequested && (launchCardRequiresExplicitContinue || timer < targetHold))
        {
            timer += Time.unscaledDeltaTime;
            yield return null;
        }

        yield return Fade(1f, 0f, Mathf.Max(0.01f, fadeOutSeconds));

        // Clears this card's skip and opens a new guard window, so the next stage starts with
        // fresh input.
        skipRequested = false;
        controllerDismissChordTimer = 0f;
        skipKeyHoldTimer = 0f;
        controllerPrimaryWasPressed = false;
        ignoreSkipInputUntilUnscaled = Time.unscaledTime + 0.35f;
        ApplyVisible(false, 0f);
    }

    /// <summary>
    /// The minimum hold ignores skips, but a skip pressed during the fade or hold stays in
    /// skipRequested. With explicit continue required, such an early press satisfies the wait at
    /// once.
    /// </summary>
    private IEnumerator PlaySafetyWarning()
    {
        ApplySafetyWarningContent();

        yield return Fade(0f, 1f, Mathf.Max(0.01f, safetyFadeInSeconds));

        float timer = 0f;
        float minimumHold = Mathf.Max(0f, safetyHoldSeconds);
        while (timer < minimumHold)
        {
            timer += Time.unscaledDeltaTime;
            yield return null;
        }

        if (safetyWarningRequiresExplicitContinue)
        {
            while (!skipRequested)
            {
                yield return null;
            }
        }

        yield return Fade(1f, 0f, Mathf.Max(0.01f, safetyFadeOutSeconds));

        skipRequested = false;
        controllerDismissChordTimer = 0f;
        skipKeyHoldTimer = 0f;
        controllerPrimaryWasPressed = false;
        controlsDemoInputArmed = false;
        // A longer guard of 0.45 seconds, and the demo arming flag is cleared, so the press that
        // closed the warning cannot carry into the next stage.
        ignoreSkipInputUntilUnscaled = Time.unscaledTime + 0.45f;
        ApplyVisible(false, 0f);
    }

    /// <summary>
    /// Builds the demo once, shows the first frame before fading in, then runs in one of two modes.
    /// In explicit mode only a hold-skip or a fourth advance past step 3 ends it. In timed mode it
    /// ends after controlsDemoSeconds or on any skip.
    /// </summary>
    private IEnumerator PlayControlsDemo()
    {
        BuildControlsDemoIfNeeded();

        controlsDemoActive = true;
        skipRequested = false;
        controllerDismissChordTimer = 0f;
        skipKeyHoldTimer = 0f;
        controllerPrimaryWasPressed = false;
        controlsDemoInputArmed = false;
        controlsDemoAdvanceRequested = false;
        controlsDemoSkipRequested = false;
        controlsDemoManualStepIndex = 0;
        ignoreSkipInputUntilUnscaled = Time.unscaledTime + 0.45f;
        SetControlsDemoVisible(true);
        ApplyControlsDemoPresentationVisuals();
        UpdateControlsDemo(Time.unscaledTime);

        yield return Fade(0f, 1f, Mathf.Max(0.01f, controlsDemoFadeInSeconds));

        float timer = 0f;
        float targetHold = Mathf.Max(0f, controlsDemoSeconds);
        if (controlsDemoRequiresExplicitContinue)
        {
            while (!controlsDemoSkipRequested)
            {
                timer += Time.unscaledDeltaTime;

                // Advances come from the tap path of the input handler; after step 3 the next
                // advance ends the demo instead of incrementing.
                if (controlsDemoAdvanceRequested)
                {
                    controlsDemoAdvanceRequested = false;
                    if (controlsDemoManualStepIndex >= 3)
                    {
                        break;
                    }

                    controlsDemoManualStepIndex++;
                }

                UpdateControlsDemo(Time.unscaledTime);
                yield return null;
            }
        }
        else
        {
            while (timer < targetHold && !skipRequested)
            {
                timer += Time.unscaledDeltaTime;
                UpdateControlsDemo(Time.unscaledTime);
                yield return null;
            }
        }

        yield return Fade(1f, 0f, Mathf.Max(0.01f, controlsDemoFadeOutSeconds));
        controlsDemoActive = false;
        SetControlsDemoVisible(false);

        // A hold-skip leaves skipRequested set; a normal finish clears it.
        if (!controlsDemoSkipRequested)
        {
            skipRequested = false;
        }
        controllerDismissChordTimer = 0f;
        skipKeyHoldTimer = 0f;
        controllerPrimaryWasPressed = false;
        controlsDemoInputArmed = false;
        controlsDemoAdvanceRequested = false;
        controlsDemoSkipRequested = false;
        ApplyVisible(false, 0f);
    }

    /// <summary>
    /// Shows step 0 before the fade so the first visible frame already has content. It then walks
    /// ContextGuideStepCount steps, numbered 0 to 4. An advance from step 4 ends the guide, and a
    /// skip ends it at any step.
    /// </summary>
    private IEnumerator PlayContextGuide()
    {
        BuildContextGuideIfNeeded();

        contextGuideActive = true;
        contextGuideInputArmed = false;
        contextGuideAdvanceRequested = false;
        contextGuideSkipRequested = false;
        contextGuideStepIndex = 0;
        skipRequested = false;
        controllerDismissChordTimer = 0f;
        skipKeyHoldTimer = 0f;
        controllerPrimaryWasPressed = false;
        ignoreSkipInputUntilUnscaled = Time.unscaledTime + 0.35f;
        SetContextGuideVisible(true);
        ApplyContextGuidePresentationVisuals();
        ApplyContextGuideStep(0);
        UpdateContextGuide(Time.unscaledTime);

        yield return Fade(0f, 1f, Mathf.Max(0.01f, controlsDemoFadeInSeconds));

        while (!contextGuideSkipRequested && contextGuideStepIndex < ContextGuideStepCount)
        {
            if (contextGuideAdvanceRequested)
            {
                contextGuideAdvanceRequested = false;
                // Disarming after each advance means every step needs a release and a fresh press,
                // so one long press cannot run through several steps.
                contextGuideInputArmed = false;
                contextGuideStepIndex++;

                if (contextGuideStepIndex >= ContextGuideStepCount)
                {
                    break;
                }

                ApplyContextGuideStep(contextGuideStepIndex);
            }

            UpdateContextGuide(Time.unscaledTime);
            yield return null;
        }

        yield return Fade(1f, 0f, Mathf.Max(0.01f, controlsDemoFadeOutSeconds));
        // Runs after the fade-out, so the menu change is not visible under the overlay.
        RestoreContextGuideMenuDefault();

        contextGuideActive = false;
        contextGuideInputArmed = false;
        contextGuideAdvanceRequested = false;
        contextGuideSkipRequested = false;
        contextGuideStepIndex = 0;
        skipRequested = false;
        controllerDismissChordTimer = 0f;
        skipKeyHoldTimer = 0f;
        controllerPrimaryWasPressed = false;
        SetContextGuideVisible(false);
        ApplyVisible(false, 0f);
    }

    /// <summary>
    /// The deferred starter shape is resolved first, so the workspace has a shape before content
    /// roots are shown again. The intro is marked seen unless it plays every launch. All stage
    /// state is then reset, and a challenge this component paused is resumed.
    /// </summary>
    private void CompleteIntro()
    {
        ResolveDeferredStarterShapeBeforeExit();

        if (!showEveryLaunch)
        {
            MarkIntroSeen();
        }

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
    }

    /// <summary>
    /// Only when preferWorldSpaceInXr is set, it waits up to xrActivationWaitSeconds for XR to be
    /// active with a reference camera. For example, with 2 seconds it gives up after 2 seconds and
    /// continues with whatever presentation is available. The final ConfigurePresentation(true)
    /// then fixes the mode.
    /// </summary>
    private IEnumerator WaitForPreferredPresentation()
    {
        float waitDeadline = Time.unscaledTime + Mathf.Max(0f, xrActivationWaitSeconds);
        while (preferWorldSpaceInXr && Time.unscaledTime < waitDeadline)
        {
            CacheReferences();
            ConfigurePresentation(false);

            if (IsXrActive() && referenceCamera != null)
            {
                break;
            }

            yield return null;
        }

        ConfigurePresentation(true);
    }

    /// <summary>
    /// Linear alpha ramp in unscaled time. From 0 to 1 over 0.5 seconds, alpha is 0.5 after 0.25
    /// seconds. Callers floor duration at 0.01, so elapsed / duration never divides by zero. The
    /// final call lands exactly on the target, since the last frame's step can overshoot or stop
    /// short.
    /// </summary>
    private IEnumerator Fade(float from, float to, float duration)
    {
        ApplyVisible(true, from);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float curved = Mathf.Lerp(from, to, t);
            ApplyVisible(true, curved);
            yield return null;
        }

        ApplyVisible(true, to);
    }

    /// <summary>
    /// Alpha at or below 0.001 counts as invisible for interaction. While the context guide is
    /// used, raycasts are blocked only when blockMenuWhileVisible is set, so the guide can leave
    /// the menu underneath clickable.
    /// </summary>
    private void ApplyVisible(bool visible, float alpha)
    {
        if (overlayGroup == null)
        {
            return;
        }

        overlayGroup.alpha = alpha;
        overlayGroup.interactable = visible && alpha > 0.001f;
        overlayGroup.blocksRaycasts = visible && alpha > 0.001f && (!useContextGuide || blockMenuWhileVisible);
    }

    private void PauseChallengeIfNeeded()
    {
        if (!pauseChallengeWhileVisible || challengeManager == null)
        {
            return;
        }

        // Only a Playing challenge is paused and remembered. Any other state clears the flag, so
        // Resume will not start something this component did not stop.
        if (challengeManager.State == ChallengeState.Playing)
        {
            challengeManager.PauseChallenge();
            resumeChallengeOnHide = true;
        }
        else
        {
            resumeChallengeOnHide = false;
        }
    }

    private void ResumeChallengeIfNeeded()
    {
        if (!pauseChallengeWhileVisible || challengeManager == null || !resumeChallengeOnHide)
        {
            return;
        }

        // Resumes only if the challenge is still Paused; the flag is cleared either way, so a
        // later call does nothing.
        if (challengeManager.State == ChallengeState.Paused)
        {
            challengeManager.ResumeChallenge();
        }

        resumeChallengeOnHide = false;
    }

    /// <summary>
    /// Fixed nonzero values for the six 4D rotation planes and the three 3D axes, with scale 1,
    /// zero offset, no edge pulse and spectrum edges off.
    /// </summary>
    private static ControlsDemoPreviewInput CreateNeutralControlsDemoPreviewInput()
    {
        return new ControlsDemoPreviewInput
        {
            xy = 0.16f,
            xz = -0.24f,
            xw = 0.34f,
            yz = 0.18f,
            yw = -0.28f,
            zw = 0.22f,
            yaw = 0.18f,
            pitch = -0.12f,
            roll = 0.08f,
            scale = 1f,
            offset = Vector2.zero,
            edgePulse = 0f,
            spectrumEdges = false
        };
    }
}
