/*
 * Keeps the scene locked until a license check passes. On startup it finds scene behaviours and
 * object roots to switch off, asks LicenseGateService to verify, and applies the locked or
 * unlocked state. While locked, a world-space panel stays in front of the camera, with a masked
 * key field and buttons you can drive by mouse, keyboard shortcuts or XR controllers. Activation,
 * test import and reviewer demo each end by applying a fresh verification result. The in-flight
 * flags and the stored pre-lock states of roots and the automation panel let unlocking undo what
 * locking hid.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit.UI;

/// <summary>
/// The very negative execution order makes this component's Awake and Update run ahead of scripts
/// with a higher order value, so the gate is applied before most other scripts get their turn.
/// </summary>
[DefaultExecutionOrder(-11050)]
public sealed class LicenseGateController : MonoBehaviour
{
    /// <summary>
    /// When left empty, CacheReferences fills this from Camera.main and keeps retrying each frame
    /// until a camera exists. The panel is positioned relative to this camera.
    /// </summary>
    [Header("References")]
    public Camera referenceCamera;
    /// <summary>
    /// Hidden while locked and replayed after unlock, but only when this controller was the one
    /// that hid it.
    /// </summary>
    public SelbeDexStartupIntro startupIntro;
    public ShapeAutomationPanelController shapeAutomationPanelController;

    [Header("Presentation")]
    public float panelDistance = 1.1f;
    /// <summary>
    /// Interpreted in camera space through TransformVector, so the offset turns with the head
    /// instead of staying fixed in the world.
    /// </summary>
    public Vector3 panelOffset = new Vector3(0f, 0f, 0f);
    /// <summary>
    /// Canvas size in canvas units. With the 0.0011 root scale set in EnsureOverlay, 760 by 520
    /// becomes about 0.84 by 0.57 world units.
    /// </summary>
    public Vector2 panelSize = new Vector2(760f, 520f);

    /// <summary>
    /// A non-null canvas also marks the overlay as built. EnsureOverlay returns early when it is
    /// set.
    /// </summary>
    private Canvas overlayCanvas;
    private CanvasGroup overlayGroup;
    private RectTransform overlayRoot;
    private TextMeshProUGUI titleText;
    private TextMeshProUGUI statusText;
    private TextMeshProUGUI detailText;
    private TextMeshProUGUI hintText;
    private Button retryButton;
    private TMP_InputField activationKeyInput;
    private Button activateButton;
    private Button pasteButton;
    private Button importButton;
    private Button reviewerDemoButton;
    private Button quitButton;
    private TextMeshProUGUI devBypassBadge;
    private TextMeshProUGUI licenseSmokeStatusText;
    /// <summary>
    /// The dark frame that carries overlayGroup. The bypass badge and smoke status label are
    /// siblings on the canvas root, so hiding this frame leaves them visible.
    /// </summary>
    private GameObject lockFrame;
    /// <summary>
    /// Set while the matching coroutine runs. It blocks a second start and keeps the related
    /// buttons non-interactable.
    /// </summary>
    private bool importInFlight;
    private bool activationInFlight;
    /// <summary>
    /// Limits the automatic test import to one attempt per lock. It is cleared on unlock and on
    /// Retry.
    /// </summary>
    private bool autoImportAttemptedThisLock;
    private bool startupIntroSuppressedByLicense;
    private bool locked;
    /// <summary>
    /// The three automation-panel fields capture the panel's visible and enabled state once, at the
    /// first suppression, so unlocking can restore exactly that.
    /// </summary>
    private bool automationPanelSuppressedByLicense;
    private bool automationPanelWasVisibleBeforeLicense;
    private bool automationPanelWasEnabledBeforeLicense;
    /// <summary>
    /// Indexes the list returned by GetInteractiveButtons, not a fixed button. As buttons hide or
    /// become non-interactable, the same index can point at a different button.
    /// </summary>
    private int selectedButtonIndex = -1;
    /// <summary>
    /// Compared against Time.unscaledTime, so stick navigation still works when the time scale is
    /// zero.
    /// </summary>
    private float nextNavigationAt;
    /// <summary>
    /// Holding the stick past the threshold steps the selection once every 0.22 seconds instead of
    /// once per frame.
    /// </summary>
    private const float NavigationRepeatSeconds = 0.22f;
    /// <summary>
    /// A stick must be pushed past 0.55 on the x axis to move the selection. Small drift near the
    /// centre is ignored.
    /// </summary>
    private const float NavigationAxisThreshold = 0.55f;
    /// <summary>
    /// A trigger counts as a submit press only at 0.8 or more of its travel.
    /// </summary>
    private const float SubmitTriggerThreshold = 0.8f;
    private static readonly Color ButtonBaseColor = new Color(0.16f, 0.22f, 0.34f, 0.96f);
    private static readonly Color ButtonSelectedColor = new Color(0.28f, 0.48f, 0.82f, 0.98f);

    private readonly List<GameObject> gatedRoots = new List<GameObject>();
    /// <summary>
    /// Stores each root's activeSelf as it was at discovery, so roots that started inactive stay
    /// inactive after unlocking.
    /// </summary>
    private readonly Dictionary<GameObject, bool> gatedRootInitialActiveStates = new Dictionary<GameObject, bool>();
    private readonly List<Behaviour> gatedBehaviours = new List<Behaviour>();

    /// <summary>
    /// References come first so the intro can be suppressed. Targets are discovered before
    /// evaluation so they are switched off in the same frame. Discovery runs only here, so objects
    /// created later are not gated.
    /// </summary>
    private void Awake()
    {
        CacheReferences();
        DiscoverGateTargets();
        EvaluateAndApply();
    }

    /// <summary>
    /// The reference lookup and panel placement run even when unlocked, so the smoke status line
    /// keeps following the camera.
    /// </summary>
    private void Update()
    {
        CacheReferences();
        UpdateOverlayPlacement();
        if (!locked)
        {
            return;
        }

        // Reapplied every frame while locked. If other code shows or enables the automation panel,
        // it is hidden again on the next frame.
        ApplyAutomationPanelLicenseSuppression(true);
        HandleControllerUiInput();
        bool textInputFocused = UiPointerGuard.IsTextInputFocused();
        if (HandleActivationTextShortcut(textInputFocused))
        {
            return;
        }

        // R, I, Escape and Q are ignored while a text field has focus. Enter is not, so pressing
        // Enter while typing the key submits the activation.
        if (!textInputFocused && Input.GetKeyDown(KeyCode.R))
        {
            HandleRetryPressed();
        }
        if (!textInputFocused && Input.GetKeyDown(KeyCode.I))
        {
            HandleImportPressed();
        }
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            HandleActivatePressed();
        }
        if (!textInputFocused && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Q)))
        {
            HandleQuitPressed();
        }
    }

    /// <summary>
    /// Called every frame. Each Find call runs only while its reference is still null. The intro
    /// search skips inactive objects, while the automation panel search includes them.
    /// </summary>
    private void CacheReferences()
    {
        if (referenceCamera == null)
        {
            referenceCamera = Camera.main;
        }

        if (startupIntro == null)
        {
            startupIntro = FindFirstObjectByType<SelbeDexStartupIntro>();
        }
        if (shapeAutomationPanelController == null)
        {
            shapeAutomationPanelController = FindFirstObjectByType<ShapeAutomationPanelController>(FindObjectsInactive.Include);
        }
    }

    /// <summary>
    /// Collects two kinds of targets: behaviours that are toggled through enabled, and GameObjects
    /// that are toggled through SetActive. Each FindFirstObjectByType returns at most one active
    /// instance, so only one behaviour of each type is gated. All active Rotatable4DObject
    /// instances are collected as roots.
    /// </summary>
    private void DiscoverGateTargets()
    {
        // Clearing first lets a repeat call rebuild the lists without leaving stale entries.
        gatedRoots.Clear();
        gatedRootInitialActiveStates.Clear();
        gatedBehaviours.Clear();

        AddBehaviour(FindFirstObjectByType<VrQuickMenuController>());
        AddBehaviour(FindFirstObjectByType<ObjectManipulator>());
        AddBehaviour(FindFirstObjectByType<ActiveShapeManualRotationController>());
        AddBehaviour(FindFirstObjectByType<HandRotationController>());
        AddBehaviour(FindFirstObjectByType<GraphWorkspaceVrInteractor>());
        AddBehaviour(FindFirstObjectByType<FirstRunSetupController>());
        AddBehaviour(FindFirstObjectByType<OnboardingOverlayController>());
        AddBehaviour(FindFirstObjectByType<SettingsPanelController>());

        GeometryManager geometryManager = FindFirstObjectByType<GeometryManager>();
        if (geometryManager != null)
        {
            AddRoot(geometryManager.gameObject);
        }

        Rotatable4DObject[] shapes = FindObjectsByType<Rotatable4DObject>(FindObjectsSortMode.None);
        for (int i = 0; i < shapes.Length; i++)
        {
            if (shapes[i] != null)
            {
                AddRoot(shapes[i].gameObject);
            }
        }

        GraphWorkspaceController graphWorkspace = FindFirstObjectByType<GraphWorkspaceController>();
        // The workspace root is gated only when both the controller and its root are present.
        if (graphWorkspace != null && graphWorkspace.workspaceRoot != null)
        {
            AddRoot(graphWorkspace.workspaceRoot);
        }
    }

    /// <summary>
    /// Skips null and already-listed objects. For a duplicate, the activeSelf recorded at its first
    /// add is the one kept.
    /// </summary>
    private void AddRoot(GameObject root)
    {
        if (root == null || gatedRoots.Contains(root))
        {
            return;
        }

        gatedRoots.Add(root);
        gatedRootInitialActiveStates[root] = root.activeSelf;
    }

    private void AddBehaviour(Behaviour behaviour)
    {
        if (behaviour == null || gatedBehaviours.Contains(behaviour))
        {
            return;
        }

        gatedBehaviours.Add(behaviour);
    }

    /// <summary>
    /// Stores the lock in the field that Update reads, then applies it. A result whose Success is
    /// false leaves the app locked.
    /// </summary>
    private void EvaluateAndApply()
    {
        LicenseVerificationResult result = LicenseGateService.VerifyStartupLicense();
        locked = !result.Success;
        ApplyLockedState(locked, result);
    }

    /// <summary>
    /// Handles both directions and is called after every verification, import, activation or demo
    /// request. It switches the gated targets, the overlay, the buttons and the badges to match
    /// shouldLock, and can start an automatic test import.
    /// </summary>
    private void ApplyLockedState(bool shouldLock, LicenseVerificationResult result)
    {
        // Clearing this on unlock lets a later lock try the automatic import again.
        if (!shouldLock)
        {
            autoImportAttemptedThisLock = false;
        }

        if (startupIntro != null)
        {
            if (shouldLock)
            {
                startupIntro.SuppressForLicenseGate();
                startupIntroSuppressedByLicense = true;
            }
            else if (startupIntroSuppressedByLicense)
            {
                startupIntroSuppressedByLicense = false;
                startupIntro.ReplayAfterLicenseGate();
            }
        }

        ApplyAutomationPanelLicenseSuppression(shouldLock);

        // Unlocking sets every gated behaviour to enabled. Unlike roots, behaviours have no stored
        // initial state here.
        for (int i = 0; i < gatedBehaviours.Count; i++)
        {
            if (gatedBehaviours[i] != null)
            {
                gatedBehaviours[i].enabled = !shouldLock;
            }
        }

        for (int i = 0; i < gatedRoots.Count; i++)
        {
            if (gatedRoots[i] != null)
            {
                // Falls back to true when a root has no stored state. For example, a root that was
                // inactive at discovery stays inactive after unlock.
                bool initialActive = gatedRootInitialActiveStates.TryGetValue(gatedRoots[i], out bool cachedActive) ? cachedActive : true;
                gatedRoots[i].SetActive(!shouldLock && initialActive);
            }
        }

        // The overlay is built even when unlocking, because the smoke status line may need the
        // canvas.
        EnsureOverlay();
        bool shouldShowSmokeStatus = ShouldShowLicenseSmokeStatus(shouldLock, result);
        if (overlayCanvas != null)
        {
            // The canvas can stay enabled while unlocked to show the smoke status. The frame is
            // then hidden, and the group is made transparent and stops blocking rays.
            overlayCanvas.enabled = shouldLock || shouldShowSmokeStatus;
        }
        if (lockFrame != null)
        {
            lockFrame.SetActive(shouldLock);
        }
        if (overlayGroup != null)
        {
            overlayGroup.alpha = shouldLock ? 1f : 0f;
        }
        if (overlayGroup != null)
        {
            overlayGroup.blocksRaycasts = shouldLock;
        }
        if (overlayGroup != null)
        {
            overlayGroup.interactable = shouldLock;
        }

        if (shouldLock)
        {
            if (titleText != null)
            {
                titleText.text = "Activation Required";
            }
            if (statusText != null)
            {
                // The status line tells a configuration error apart from a plain missing license.
                // The detail text then shows the service's own message.
                statusText.text = result.state == LicenseGateState.Error ? "License Configuration Error" : "Activation Required";
            }
            if (detailText != null)
            {
                detailText.text = BuildActivationRequiredMessage(result);
            }
            if (hintText != null)
            {
                // The test endpoint line appears only when debug import is enabled and a URL is
                // set, the same condition that shows the import button.
                string testImportLine = LicenseGateService.Settings.enableDebugNetworkImport &&
                    !string.IsNullOrWhiteSpace(LicenseGateService.Settings.debugNetworkImportUrl)
                        ? "\nTest license import: " + LicenseGateService.Settings.debugNetworkImportUrl
                        : string.Empty;
                string reviewerLine = LicenseGateService.Settings.allowReviewerDemoAccess
                    ? "\nStore review: choose Continue Demo to inspect the app without entering a license key."
                    : string.Empty;
                hintText.text = "Go to vendor.example/download to buy or redeem a license, then enter the license key below to activate this device.\nDevice ID: " + LicenseGateService.GetDeviceActivationId() + "\n" + LicenseGateService.GetDirectActivationSummary(null) + testImportLine + reviewerLine;
            }
        }

        // The key field exists only while locked. Focus is taken once, when the field is not
        // already focused.
        if (activationKeyInput != null)
        {
            activationKeyInput.gameObject.SetActive(shouldLock);
            if (shouldLock && !activationKeyInput.isFocused)
            {
                FocusActivationInput(false);
            }
        }
        if (pasteButton != null)
        {
            pasteButton.gameObject.SetActive(shouldLock);
            pasteButton.interactable = shouldLock && !activationInFlight;
        }

        if (activateButton != null)
        {
            // The activate button can be pressed only when the service resolves a non-blank
            // activation endpoint.
            bool activationConfigured = !string.IsNullOrWhiteSpace(LicenseGateService.ResolveDirectActivationEndpoint(null));
            activateButton.gameObject.SetActive(shouldLock);
            activateButton.interactable = shouldLock && activationConfigured && !activationInFlight;
        }

        if (importButton != null)
        {
            bool showImportButton = shouldLock &&
                LicenseGateService.Settings.enableDebugNetworkImport &&
                !string.IsNullOrWhiteSpace(LicenseGateService.Settings.debugNetworkImportUrl);
            importButton.gameObject.SetActive(showImportButton);
            importButton.interactable = showImportButton && !importInFlight;
        }

        if (reviewerDemoButton != null)
        {
            bool showReviewerDemoButton = shouldLock && LicenseGateService.Settings.allowReviewerDemoAccess;
            reviewerDemoButton.gameObject.SetActive(showReviewerDemoButton);
            // The demo button is blocked while either an activation or an import is in flight.
            reviewerDemoButton.interactable = showReviewerDemoButton && !activationInFlight && !importInFlight;
        }

        // The visible and interactable buttons have just changed, so the selection is recomputed
        // against the new list.
        ResetSelectionToDefault();
        UpdateButtonHighlight();

        // The bypass banner appears only when unlocked through a developer bypass and the settings
        // ask for it.
        bool shouldShowDevBypassBanner = !shouldLock &&
            result != null &&
            result.UsedDeveloperBypass &&
            LicenseGateService.Settings.showDevBypassBanner;
        if (devBypassBadge != null)
        {
            devBypassBadge.gameObject.SetActive(shouldShowDevBypassBanner);
            if (shouldShowDevBypassBanner)
            {
                devBypassBadge.text = "LICENSE BYPASS ACTIVE";
            }
        }
        if (licenseSmokeStatusText != null)
        {
            licenseSmokeStatusText.gameObject.SetActive(shouldShowSmokeStatus);
            licenseSmokeStatusText.text = shouldShowSmokeStatus
                ? FormatLicenseSmokeStatus(result)
                : string.Empty;
        }

        RuntimeBreadcrumbLog.Write("license", $"apply-lock locked={shouldLock} state={(result != null ? result.state.ToString() : "none")}");
        // Starts at most one automatic import per lock, and only for the Blocked state with debug
        // import configured. If the import fails, or the re-verification after it is still
        // Blocked, the flag stays set, so this does not loop.
        if (shouldLock && !importInFlight && !autoImportAttemptedThisLock &&
            result != null &&
            result.state == LicenseGateState.Blocked &&
            LicenseGateService.Settings.enableDebugNetworkImport &&
            !string.IsNullOrWhiteSpace(LicenseGateService.Settings.debugNetworkImportUrl))
        {
            autoImportAttemptedThisLock = true;
            StartCoroutine(ImportDebugLicenseCoroutine(LicenseGateService.Settings.debugNetworkImportUrl.Trim(), true));
        }
    }

    /// <summary>
    /// Hides and disables the automation panel while locked, and restores it on unlock. The
    /// snapshot is taken only on the first locked call, because Update calls this every frame and
    /// later snapshots would record the already-hidden state.
    /// </summary>
    private void ApplyAutomationPanelLicenseSuppression(bool shouldLock)
    {
        if (shapeAutomationPanelController == null)
        {
            // Searches again here because the panel may appear after Awake. Inactive objects are
            // included.
            shapeAutomationPanelController = FindFirstObjectByType<ShapeAutomationPanelController>(FindObjectsInactive.Include);
        }
        if (shapeAutomationPanelController == null)
        {
            return;
        }

        if (shouldLock)
        {
            if (!automationPanelSuppressedByLicense)
            {
                automationPanelWasVisibleBeforeLicense = shapeAutomationPanelController.IsVisible;
                automationPanelWasEnabledBeforeLicense = shapeAutomationPanelController.enabled;
                automationPanelSuppressedByLicense = true;
            }

            shapeAutomationPanelController.SetVisible(false);
            shapeAutomationPanelController.enabled = false;
            return;
        }

        // An unlock without an earlier suppression leaves the panel untouched, so its current
        // state is not overwritten with defaults.
        if (!automationPanelSuppressedByLicense)
        {
            return;
        }

        shapeAutomationPanelController.enabled = automationPanelWasEnabledBeforeLicense;
        shapeAutomationPanelController.SetVisible(automationPanelWasVisibleBeforeLicense);
        automationPanelSuppressedByLicense = false;
        automationPanelWasVisibleBeforeLicense = false;
        automationPanelWasEnabledBeforeLicense = false;
    }

    /// <summary>
    /// Shows the diagnostic line only when unlocked with a successful result on the Direct
    /// storefront, and then only if the bypass banner setting is on or the state is Verified.
    /// </summary>
    private static bool ShouldShowLicenseSmokeStatus(bool shouldLock, LicenseVerificationResult result)
    {
        if (shouldLock || result == null || !result.Success)
        {
            return false;
        }

        LicenseGateSettings settings = LicenseGateService.Settings;
        return settings.storefront == LicenseGateStorefront.Direct &&
            (settings.showDevBypassBanner || result.state == LicenseGateState.Verified);
    }

    private static string FormatLicenseSmokeStatus(LicenseVerificationResult result)
    {
        LicenseGateSettings settings = LicenseGateService.Settings;
        string tokenSource = string.IsNullOrWhiteSpace(result.tokenSource) ? "none" : result.tokenSource;
        string licenseeSuffix = result.payload != null && !string.IsNullOrWhiteSpace(result.payload.licensee)
            ? " | licensee: " + result.payload.licensee
            : string.Empty;
        return string.Format(
            "License smoke: {0} | {1} | {2} | token: {3} | source: {4}{5}",
            settings.productId,
            settings.storefront,
            result.state,
            settings.tokenFileName,
            tokenSource,
            licenseeSuffix);
    }

    /// <summary>
    /// Builds the overlay once. It adds a GraphicRaycaster for mouse pointers and a
    /// TrackedDeviceGraphicRaycaster for XR controller rays, then creates the panel and its
    /// widgets.
    /// </summary>
    private void EnsureOverlay()
    {
        if (overlayCanvas != null)
        {
            return;
        }

        GameObject root = new GameObject("LicenseGateCanvas");
        overlayCanvas = root.AddComponent<Canvas>();
        overlayCanvas.renderMode = RenderMode.WorldSpace;
        overlayCanvas.sortingOrder = 600;
        overlayCanvas.worldCamera = referenceCamera;
        root.AddComponent<GraphicRaycaster>();
        if (root.GetComponent<TrackedDeviceGraphicRaycaster>() == null)
        {
            root.AddComponent<TrackedDeviceGraphicRaycaster>();
        }
        // An EventSystem must exist before the input field can be focused at the end of this
        // method.
        EnsureLicenseEventSystem();
        overlayRoot = root.GetComponent<RectTransform>();
        overlayRoot.sizeDelta = panelSize;
        // Converts canvas units to world size. A 760-unit width becomes 0.836 world units.
        overlayRoot.localScale = Vector3.one * 0.0011f;

        // The frame is stretched to fill the canvas. Its CanvasGroup drives alpha, raycast
        // blocking and interactability for everything on it.
        GameObject panel = CreateImage(root.transform, "Frame", new Color(0.04f, 0.05f, 0.09f, 0.94f));
        lockFrame = panel;
        overlayGroup = panel.AddComponent<CanvasGroup>();
        RectTransform panelRect = panel.GetComponent<RectTransform>();
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.offsetMin = Vector2.zero;
        panelRect.offsetMax = Vector2.zero;

        // Positions are offsets from the top centre. Negative y moves an element down, so the
        // title sits 30 units below the top edge.
        titleText = CreateText(panel.transform, "Title", new Vector2(0f, -30f), new Vector2(660f, 42f), 34f, TextAlignmentOptions.Center, "Activation Required");
        statusText = CreateText(panel.transform, "Status", new Vector2(0f, -82f), new Vector2(660f, 32f), 22f, TextAlignmentOptions.Center, string.Empty);
        detailText = CreateText(panel.transform, "Detail", new Vector2(0f, -138f), new Vector2(660f, 86f), 20f, TextAlignmentOptions.Top, string.Empty);
        hintText = CreateText(panel.transform, "Hint", new Vector2(0f, -232f), new Vector2(660f, 124f), 15f, TextAlignmentOptions.Top, string.Empty);

        // The Password content type masks the key as it is typed.
        activationKeyInput = CreateInputField(panel.transform, "ActivationKeyInput", "License key", new Vector2(-185f, -374f), new Vector2(300f, 42f), TMP_InputField.ContentType.Password);
        activationKeyInput.onSelect.AddListener(OnActivationInputSelected);
        activationKeyInput.onDeselect.AddListener(OnActivationInputDeselected);
        // Pointer down and pointer click both refocus the field, in addition to the select and
        // deselect listeners registered just above.
        AddActivationInputFocusTriggers(activationKeyInput);
        pasteButton = CreateButton(panel.transform, "PasteButton", "Paste Key", new Vector2(30f, -374f), new Vector2(120f, 42f), HandlePastePressed);
        activateButton = CreateButton(panel.transform, "ActivateButton", "Activate Device", new Vector2(230f, -374f), new Vector2(180f, 42f), HandleActivatePressed);
        retryButton = CreateButton(panel.transform, "RetryButton", "Retry", new Vector2(-260f, -438f), new Vector2(120f, 38f), HandleRetryPressed);
        reviewerDemoButton = CreateButton(panel.transform, "ReviewerDemoButton", "Continue Demo", new Vector2(-105f, -438f), new Vector2(170f, 38f), HandleReviewerDemoPressed);
        importButton = CreateButton(panel.transform, "ImportButton", "Import Test License", new Vector2(95f, -438f), new Vector2(180f, 38f), HandleImportPressed);
        quitButton = CreateButton(panel.transform, "QuitButton", "Quit", new Vector2(265f, -438f), new Vector2(120f, 38f), HandleQuitPressed);

        // The badge and smoke label are parented to the canvas root rather than to the frame, so
        // they stay visible when the frame is hidden and the group alpha is zero.
        devBypassBadge = CreateText(root.transform, "DevBypassBadge", new Vector2(0f, -16f), new Vector2(300f, 24f), 16f, TextAlignmentOptions.Center, "LICENSE BYPASS ACTIVE");
        devBypassBadge.color = new Color(1f, 0.86f, 0.32f, 0.95f);
        devBypassBadge.gameObject.SetActive(false);
        licenseSmokeStatusText = CreateText(root.transform, "LicenseSmokeStatus", new Vector2(0f, -42f), new Vector2(680f, 24f), 13f, TextAlignmentOptions.Center, string.Empty);
        licenseSmokeStatusText.color = new Color(0.7f, 0.9f, 1f, 0.88f);
        licenseSmokeStatusText.gameObject.SetActive(false);
        UpdateOverlayPlacement();
        ResetSelectionToDefault();
        // FocusActivationInput returns early when the field is inactive, so this only takes effect
        // when the overlay is built while locked.
        FocusActivationInput(false);
    }

    /// <summary>
    /// An Error result returns its service message as-is. Otherwise, including for a null result,
    /// the text depends only on whether reviewer demo access is allowed.
    /// </summary>
    private static string BuildActivationRequiredMessage(LicenseVerificationResult result)
    {
        if (result != null && result.state == LicenseGateState.Error)
        {
            return result.message;
        }

        if (LicenseGateService.Settings.allowReviewerDemoAccess)
        {
            return "4D Shapes needs a valid license for normal use. Store reviewers can continue in demo mode to inspect core functionality.";
        }

        return "4D Shapes needs a valid license before it can run. Visit vendor.example/download to purchase or redeem a code, then paste the license key here.";
    }

    /// <summary>
    /// Projects the camera's forward direction onto the horizontal plane, so the panel stays level
    /// at eye height whatever the head pitch. For example, a camera at (0, 1.6, 0) facing +z and
    /// tilted down still places the panel at (0, 1.6, 1.1) with the default distance.
    /// </summary>
    private void UpdateOverlayPlacement()
    {
        if (overlayRoot == null || referenceCamera == null)
        {
            return;
        }

        Vector3 flatForward = Vector3.ProjectOnPlane(referenceCamera.transform.forward, Vector3.up);
        // When looking almost straight up or down, the projected vector has a length under 0.01,
        // so the raw forward direction is used instead.
        if (flatForward.sqrMagnitude < 0.0001f)
        {
            flatForward = referenceCamera.transform.forward;
        }
        flatForward.Normalize();

        Vector3 desiredPosition = referenceCamera.transform.position + (flatForward * panelDistance) + referenceCamera.transform.TransformVector(panelOffset);
        overlayRoot.position = desiredPosition;
        // Points the canvas's forward axis away from the camera, which is the orientation in which
        // Unity UI reads the right way round for that viewer.
        overlayRoot.rotation = Quaternion.LookRotation(overlayRoot.position - referenceCamera.transform.position, Vector3.up);
    }

    /// <summary>
    /// Clearing the flag lets the re-verification start a new automatic import when the state is
    /// still Blocked.
    /// </summary>
    private void HandleRetryPressed()
    {
        RuntimeBreadcrumbLog.Write("license", "retry-requested");
        autoImportAttemptedThisLock = false;
        EvaluateAndApply();
    }

    /// <summary>
    /// Does nothing while an import is running or when no URL is set. Otherwise it starts a manual
    /// import of the trimmed URL.
    /// </summary>
    private void HandleImportPressed()
    {
        if (importInFlight)
        {
            return;
        }

        string url = LicenseGateService.Settings.debugNetworkImportUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        StartCoroutine(ImportDebugLicenseCoroutine(url.Trim(), autoTriggered: false));
    }

    /// <summary>
    /// The service decides whether demo access is granted. Its Success value becomes the lock
    /// state, just as a verification result would.
    /// </summary>
    private void HandleReviewerDemoPressed()
    {
        RuntimeBreadcrumbLog.Write("license", "reviewer-demo-requested");
        LicenseVerificationResult result = LicenseGateService.StartReviewerDemoAccess();
        locked = !result.Success;
        ApplyLockedState(locked, result);
    }

    /// <summary>
    /// A blank key or an unresolved endpoint only updates the status and detail text. Otherwise the
    /// trimmed key is posted by a coroutine, and the endpoint is resolved again at press time.
    /// </summary>
    private void HandleActivatePressed()
    {
        if (activationInFlight)
        {
            return;
        }

        string licenseKey = activationKeyInput != null ? activationKeyInput.text : string.Empty;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            if (statusText != null)
            {
                statusText.text = "License Key Required";
            }
            if (detailText != null)
            {
                detailText.text = "Enter a license key to activate this device.";
            }
            return;
        }

        string endpoint = LicenseGateService.ResolveDirectActivationEndpoint(null);
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            if (statusText != null)
            {
                statusText.text = "Activation Not Configured";
            }
            if (detailText != null)
            {
                detailText.text = "This build does not have a license activation server configured.";
            }
            return;
        }

        StartCoroutine(ActivateDirectLicenseCoroutine(endpoint, licenseKey.Trim()));
    }

    private void HandlePastePressed()
    {
        PasteClipboardIntoActivationField();
    }

    /// <summary>
    /// Sends raw keyboard input into the key field when the field does not truly hold focus, so
    /// typing still lands there. It returns true when input was consumed, and Update then skips its
    /// own shortcuts.
    /// </summary>
    private bool HandleActivationTextShortcut(bool textInputFocused)
    {
        // Returns false while an activation is running, so the key cannot be edited during the
        // request.
        if (activationKeyInput == null || !activationKeyInput.gameObject.activeInHierarchy || activationInFlight)
        {
            return false;
        }

        bool primaryModifierDown = Input.GetKey(KeyCode.LeftCommand) ||
                                   Input.GetKey(KeyCode.RightCommand) ||
                                   Input.GetKey(KeyCode.LeftControl) ||
                                   Input.GetKey(KeyCode.RightControl);
        // Ctrl or Command plus V pastes even when the field already has focus.
        if (primaryModifierDown && Input.GetKeyDown(KeyCode.V))
        {
            PasteClipboardIntoActivationField();
            return true;
        }

        bool activationFieldFocused = activationKeyInput.isFocused ||
                                      (EventSystem.current != null &&
                                       EventSystem.current.currentSelectedGameObject == activationKeyInput.gameObject);
        // Only when UiPointerGuard reports text focus and the field itself is focused or selected
        // does the input field handle typing on its own.
        if (textInputFocused && activationFieldFocused)
        {
            return false;
        }

        string queuedInput = Input.inputString;
        if (string.IsNullOrEmpty(queuedInput))
        {
            return false;
        }

        System.Text.StringBuilder accepted = new System.Text.StringBuilder();
        // Backspace edits the field at once, rather than the pending characters. For example,
        // existing text "AB" with input "\bC" first becomes "A", then gains "C", giving "AC".
        for (int i = 0; i < queuedInput.Length; i++)
        {
            char character = queuedInput[i];

            if (character == '\b')
            {
                string currentText = activationKeyInput.text ?? string.Empty;
                if (currentText.Length > 0)
                {
                    activationKeyInput.SetTextWithoutNotify(currentText.Substring(0, currentText.Length - 1));
                }
                continue;
            }

            // Newlines are dropped here. Enter is handled by the GetKeyDown check in Update.
            if (character == '\n' || character == '\r')
            {
                continue;
            }

            if (!char.IsControl(character))
            {
                accepted.Append(character);
            }
        }

        // Input made only of backspaces returns false, even though the field text may already have
        // changed.
        if (accepted.Length <= 0)
        {
            return false;
        }

        FocusActivationInput(false);

        activationKeyInput.SetTextWithoutNotify((activationKeyInput.text ?? string.Empty) + accepted);
        MoveActivationCaretToEnd();
        UiInputGate.ConsumeCurrentFrame();
        return true;
    }

    /// <summary>
    /// Replaces the whole field with the trimmed clipboard text instead of inserting at the caret.
    /// A null clipboard empties the field.
    /// </summary>
    private void PasteClipboardIntoActivationField()
    {
        if (activationKeyInput == null)
        {
            return;
        }

        FocusActivationInput(false);
        activationKeyInput.SetTextWithoutNotify((GUIUtility.systemCopyBuffer ?? string.Empty).Trim());
        MoveActivationCaretToEnd();
        UiInputGate.ConsumeCurrentFrame();
    }

    /// <summary>
    /// Makes the key field the selected, active input and places the caret at the end. With
    /// selectAll true it selects all the text. Every call shown passes false.
    /// </summary>
    private void FocusActivationInput(bool selectAll)
    {
        if (activationKeyInput == null || !activationKeyInput.gameObject.activeInHierarchy)
        {
            return;
        }

        EnsureLicenseEventSystem();
        activationKeyInput.interactable = true;
        activationKeyInput.readOnly = false;
        if (EventSystem.current != null)
        {
            // Clearing the selection first makes the next call a real change, so the field's
            // select handlers run even when it was already selected.
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(activationKeyInput.gameObject);
        }
        activationKeyInput.Select();
        activationKeyInput.ActivateInputField();
        UiPointerGuard.ForceTextInputFocus(activationKeyInput);
        int textLength = activationKeyInput.text?.Length ?? 0;
        activationKeyInput.caretPosition = textLength;
        activationKeyInput.selectionAnchorPosition = selectAll ? 0 : textLength;
        activationKeyInput.selectionFocusPosition = textLength;
        activationKeyInput.MoveTextEnd(false);
    }

    /// <summary>
    /// Collapses the selection to the end of the text without changing focus, so the next keystroke
    /// appends.
    /// </summary>
    private void MoveActivationCaretToEnd()
    {
        if (activationKeyInput == null)
        {
            return;
        }

        int textLength = activationKeyInput.text?.Length ?? 0;
        activationKeyInput.caretPosition = textLength;
        activationKeyInput.selectionAnchorPosition = textLength;
        activationKeyInput.selectionFocusPosition = textLength;
        activationKeyInput.MoveTextEnd(false);
    }

    /// <summary>
    /// Registers the field with UiPointerGuard's forced focus, which Update later reads through
    /// IsTextInputFocused. OnActivationInputDeselected below removes it again.
    /// </summary>
    private void OnActivationInputSelected(string _)
    {
        UiPointerGuard.ForceTextInputFocus(activationKeyInput);
        UiInputGate.ConsumeCurrentFrame();
    }

    private void OnActivationInputDeselected(string _)
    {
        UiPointerGuard.ClearForcedTextInputFocus(activationKeyInput);
    }

    /// <summary>
    /// Application.Quit has no effect when running in the editor.
    /// </summary>
    private void HandleQuitPressed()
    {
        RuntimeBreadcrumbLog.Write("license", "quit-requested");
        Application.Quit();
    }

    /// <summary>
    /// Called only while locked. It steps the selection with the horizontal stick and presses the
    /// selected button on submit. For example, with the stick at x 0.7 at time 5.00, the selection
    /// steps forward and the next step is allowed from 5.22.
    /// </summary>
    private void HandleControllerUiInput()
    {
        if (overlayCanvas == null || !overlayCanvas.enabled)
        {
            return;
        }

        if (selectedButtonIndex < 0)
        {
            ResetSelectionToDefault();
        }

        // Only the x axis is used. Buttons are navigated as one row in GetInteractiveButtons
        // order.
        Vector2 primaryAxis = ReadCombinedPrimaryAxis();
        if (Time.unscaledTime >= nextNavigationAt)
        {
            if (primaryAxis.x >= NavigationAxisThreshold)
            {
                StepSelection(1);
                nextNavigationAt = Time.unscaledTime + NavigationRepeatSeconds;
            }
            else if (primaryAxis.x <= -NavigationAxisThreshold)
            {
                StepSelection(-1);
                nextNavigationAt = Time.unscaledTime + NavigationRepeatSeconds;
            }
        }

        if (ReadSubmitPressed())
        {
            PressSelectedButton();
        }
    }

    /// <summary>
    /// The left stick wins whenever it is off centre. The right stick is read only when the left is
    /// centred or missing.
    /// </summary>
    private Vector2 ReadCombinedPrimaryAxis()
    {
        Vector2 leftAxis = ReadPrimaryAxis(XRNode.LeftHand);
        if (leftAxis.sqrMagnitude > 0.0001f)
        {
            return leftAxis;
        }

        return ReadPrimaryAxis(XRNode.RightHand);
    }

    /// <summary>
    /// A missing controller, or one without a 2D axis, reads as a centred stick.
    /// </summary>
    private static Vector2 ReadPrimaryAxis(XRNode node)
    {
        InputDevice device = XRRuntimeBootstrap.GetControllerDevice(node);
        if (device.isValid && device.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 axis))
        {
            return axis;
        }

        return Vector2.zero;
    }

    /// <summary>
    /// Either hand's primary button, or either trigger past the threshold, counts as a submit.
    /// </summary>
    private static bool ReadSubmitPressed()
    {
        return ReadButtonPressed(XRNode.LeftHand, CommonUsages.primaryButton) ||
               ReadButtonPressed(XRNode.RightHand, CommonUsages.primaryButton) ||
               ReadTriggerPressed(XRNode.LeftHand) ||
               ReadTriggerPressed(XRNode.RightHand);
    }

    private static bool ReadButtonPressed(XRNode node, InputFeatureUsage<bool> usage)
    {
        InputDevice device = XRRuntimeBootstrap.GetControllerDevice(node);
        return device.isValid && device.TryGetFeatureValue(usage, out bool pressed) && pressed;
    }

    private static bool ReadTriggerPressed(XRNode node)
    {
        InputDevice device = XRRuntimeBootstrap.GetControllerDevice(node);
        return device.isValid &&
               device.TryGetFeatureValue(CommonUsages.trigger, out float triggerValue) &&
               triggerValue >= SubmitTriggerThreshold;
    }

    /// <summary>
    /// Prefers the demo button when demo access is allowed and the button is in the list. Otherwise
    /// it picks index 1. For the list [Retry, Paste, Activate, Quit] that is Paste, and with the
    /// demo button allowed in [Retry, Paste, Activate, Demo, Quit] it is index 3.
    /// </summary>
    private void ResetSelectionToDefault()
    {
        List<Button> buttons = GetInteractiveButtons();
        int reviewerButtonIndex = reviewerDemoButton != null ? buttons.IndexOf(reviewerDemoButton) : -1;
        if (LicenseGateService.Settings.allowReviewerDemoAccess && reviewerButtonIndex >= 0)
        {
            selectedButtonIndex = reviewerButtonIndex;
        }
        else
        {
            selectedButtonIndex = buttons.Count > 1 && buttons[1] != null && buttons[1].gameObject.activeSelf
                ? 1
                : 0;
        }

        UpdateButtonHighlight();
    }

    /// <summary>
    /// Wraps around both ends. With four buttons, index 3 plus one gives (3+1+4)%4=0, and index 0
    /// minus one gives (0-1+4)%4=3. An out-of-range index resets to 0 instead of stepping.
    /// </summary>
    private void StepSelection(int delta)
    {
        List<Button> buttons = GetInteractiveButtons();
        if (buttons.Count == 0)
        {
            return;
        }

        if (selectedButtonIndex < 0 || selectedButtonIndex >= buttons.Count)
        {
            selectedButtonIndex = 0;
        }
        else
        {
            selectedButtonIndex = (selectedButtonIndex + delta + buttons.Count) % buttons.Count;
        }

        UpdateButtonHighlight();
    }

    /// <summary>
    /// An out-of-range index resets to 0. The button is invoked only when it is still active and
    /// interactable.
    /// </summary>
    private void PressSelectedButton()
    {
        List<Button> buttons = GetInteractiveButtons();
        if (buttons.Count == 0)
        {
            return;
        }

        if (selectedButtonIndex < 0 || selectedButtonIndex >= buttons.Count)
        {
            selectedButtonIndex = 0;
        }

        Button button = buttons[selectedButtonIndex];
        if (button == null || !button.IsActive() || !button.IsInteractable())
        {
            return;
        }

        button.onClick.Invoke();
    }

    /// <summary>
    /// Rebuilt on every call in a fixed order, so the navigation order is Retry, Paste, Activate,
    /// Demo, Import, Quit, skipping any button that is hidden or non-interactable.
    /// </summary>
    private List<Button> GetInteractiveButtons()
    {
        List<Button> buttons = new List<Button>(6);
        if (retryButton != null && retryButton.gameObject.activeSelf && retryButton.interactable)
        {
            buttons.Add(retryButton);
        }
        if (pasteButton != null && pasteButton.gameObject.activeSelf && pasteButton.interactable)
        {
            buttons.Add(pasteButton);
        }
        if (activateButton != null && activateButton.gameObject.activeSelf && activateButton.interactable)
        {
            buttons.Add(activateButton);
        }
        if (reviewerDemoButton != null && reviewerDemoButton.gameObject.activeSelf && reviewerDemoButton.interactable)
        {
            buttons.Add(reviewerDemoButton);
        }
        if (importButton != null && importButton.gameObject.activeSelf && importButton.interactable)
        {
            buttons.Add(importButton);
        }
        if (quitButton != null && quitButton.gameObject.activeSelf && quitButton.interactable)
        {
            buttons.Add(quitButton);
        }

        return buttons;
    }

    /// <summary>
    /// Each IsSelectedButton call rebuilds the interactive list, so six lists are built for each
    /// refresh.
    /// </summary>
    private void UpdateButtonHighlight()
    {
        ApplyButtonHighlight(retryButton, IsSelectedButton(retryButton));
        ApplyButtonHighlight(pasteButton, IsSelectedButton(pasteButton));
        ApplyButtonHighlight(activateButton, IsSelectedButton(activateButton));
        ApplyButtonHighlight(reviewerDemoButton, IsSelectedButton(reviewerDemoButton));
        ApplyButtonHighlight(importButton, IsSelectedButton(importButton));
        ApplyButtonHighlight(quitButton, IsSelectedButton(quitButton));
    }

    /// <summary>
    /// Returns false for a null button or an index outside the current list.
    /// </summary>
    private bool IsSelectedButton(Button button)
    {
        if (button == null)
        {
            return false;
        }

        List<Button> buttons = GetInteractiveButtons();
        if (selectedButtonIndex < 0 || selectedButtonIndex >= buttons.Count)
        {
            return false;
        }

        return buttons[selectedButtonIndex] == button;
    }

    private static void ApplyButtonHighlight(Button button, bool selected)
    {
        if (button == null || button.image == null)
        {
            return;
        }

        button.image.color = selected ? ButtonSelectedColor : ButtonBaseColor;
    }

    /// <summary>
    /// Fetches a signed token with a GET request and a 12-second timeout. A transport failure or an
    /// install failure shows the error, clears the in-flight flag, re-enables the button and stays
    /// locked. On success, re-verification decides the lock.
    /// </summary>
    private IEnumerator ImportDebugLicenseCoroutine(string url, bool autoTriggered)
    {
        importInFlight = true;
        RuntimeBreadcrumbLog.Write("license", $"import-start auto={autoTriggered} url={url}");
        if (statusText != null)
        {
            statusText.text = autoTriggered ? "Auto-Importing Test License" : "Importing Test License";
        }
        if (detailText != null)
        {
            detailText.text = "Fetching signed license token from the configured test endpoint...";
        }
        if (importButton != null)
        {
            importButton.interactable = false;
        }

        // The using block disposes the request after the coroutine resumes, whichever exit path it
        // takes.
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.timeout = 12;
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                RuntimeBreadcrumbLog.Write("license", $"import-failed transport={request.error}");
                if (statusText != null)
                {
                    statusText.text = autoTriggered ? "Auto-Import Failed" : "Test License Import Failed";
                }
                if (detailText != null)
                {
                    detailText.text = autoTriggered ? "Could not reach the test license server.\n" + request.error : request.error;
                }
                importInFlight = false;
                if (importButton != null)
                {
                    importButton.interactable = true;
                }
                yield break;
            }

            // A missing download handler yields an empty string, which is passed to
            // TryInstallSignedToken instead of being skipped.
            string content = request.downloadHandler?.text ?? string.Empty;
            if (!LicenseGateService.TryInstallSignedToken(content, out string installError))
            {
                RuntimeBreadcrumbLog.Write("license", $"import-failed verify={installError}");
                if (statusText != null)
                {
                    statusText.text = autoTriggered ? "Auto-Import Failed" : "Test License Import Failed";
                }
                if (detailText != null)
                {
                    detailText.text = installError;
                }
                importInFlight = false;
                if (importButton != null)
                {
                    importButton.interactable = true;
                }
                yield break;
            }

            RuntimeBreadcrumbLog.Write("license", "import-success");
            importInFlight = false;
            EvaluateAndApply();
        }
    }

    /// <summary>
    /// Builds the activation request, posts it as JSON with a 20-second timeout, parses the
    /// response and installs the returned token. Each of the four failure stages resets the
    /// in-flight flag and the button, then stops. On success the key is cleared and the lock is
    /// re-evaluated.
    /// </summary>
    private IEnumerator ActivateDirectLicenseCoroutine(string endpoint, string licenseKey)
    {
        activationInFlight = true;
        RuntimeBreadcrumbLog.Write("license", $"activation-start endpoint={endpoint}");
        if (statusText != null)
        {
            statusText.text = "Activating Device";
        }
        if (detailText != null)
        {
            detailText.text = "Requesting a signed license token for this device...";
        }
        if (activateButton != null)
        {
            activateButton.interactable = false;
        }

        // The request is built before any network use. A build error is reported without
        // contacting the server.
        if (!LicenseGateService.TryBuildDirectActivationRequest(licenseKey, LicenseGateService.Settings, out LicenseActivationRequest request, out string requestError))
        {
            RuntimeBreadcrumbLog.Write("license", $"activation-failed request={requestError}");
            if (statusText != null)
            {
                statusText.text = "Activation Failed";
            }
            if (detailText != null)
            {
                detailText.text = requestError;
            }
            activationInFlight = false;
            if (activateButton != null)
            {
                activateButton.interactable = true;
            }
            yield break;
        }

        // JsonUtility serializes the request's serializable fields into the UTF-8 body sent with
        // the POST.
        byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(request));
        using (UnityWebRequest web = new UnityWebRequest(endpoint, UnityWebRequest.kHttpVerbPOST))
        {
            web.uploadHandler = new UploadHandlerRaw(bodyBytes);
            web.downloadHandler = new DownloadHandlerBuffer();
            web.SetRequestHeader("Content-Type", "application/json");
            web.timeout = 20;
            yield return web.SendWebRequest();

            if (web.result != UnityWebRequest.Result.Success)
            {
                RuntimeBreadcrumbLog.Write("license", $"activation-failed transport={web.error}");
                if (statusText != null)
                {
                    statusText.text = "Activation Failed";
                }
                if (detailText != null)
                {
                    detailText.text = web.error;
                }
                activationInFlight = false;
                if (activateButton != null)
                {
                    activateButton.interactable = true;
                }
                yield break;
            }

            string content = web.downloadHandler?.text ?? string.Empty;
            // A completed transport whose body fails parsing is reported as rejected, with the
            // parser's error message.
            if (!LicenseGateService.TryParseActivationResponse(content, out string signedToken, out string message, out string responseError))
            {
                RuntimeBreadcrumbLog.Write("license", $"activation-failed response={responseError}");
                if (statusText != null)
                {
                    statusText.text = "Activation Rejected";
                }
                if (detailText != null)
                {
                    detailText.text = responseError;
                }
                activationInFlight = false;
                if (activateButton != null)
                {
                    activateButton.interactable = true;
                }
                yield break;
            }

            if (!LicenseGateService.TryInstallSignedToken(signedToken, out string installError))
            {
                RuntimeBreadcrumbLog.Write("license", $"activation-failed install={installError}");
                if (statusText != null)
                {
                    statusText.text = "Activation Token Invalid";
                }
                if (detailText != null)
                {
                    detailText.text = installError;
                }
                activationInFlight = false;
                if (activateButton != null)
                {
                    activateButton.interactable = true;
                }
                yield break;
            }

            RuntimeBreadcrumbLog.Write("license", $"activation-success message={message}");
            if (activationKeyInput != null)
            {
                // The key is cleared before re-evaluation, so the field is empty if the app is
                // still locked.
                activationKeyInput.SetTextWithoutNotify(string.Empty);
            }
            activationInFlight = false;
            EvaluateAndApply();
        }
    }

    /// <summary>
    /// Adding an Image gives the new object a RectTransform, because UI graphics require one.
    /// </summary>
    private static GameObject CreateImage(Transform parent, string name, Color color)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        Image image = go.AddComponent<Image>();
        image.color = color;
        return go;
    }

    /// <summary>
    /// Anchors and pivot sit at the top centre of the parent, so anchoredPosition is measured down
    /// from the parent's top edge. Wrapping is on, so long text flows within the given size.
    /// </summary>
    private static TextMeshProUGUI CreateText(Transform parent, string name, Vector2 anchoredPosition, Vector2 size, float fontSize, TextAlignmentOptions alignment, string text)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        // On a new GameObject, adding a RectTransform replaces the plain Transform. The SetParent
        // call above still applies.
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;

        TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
        label.fontSize = fontSize;
        label.alignment = alignment;
        label.textWrappingMode = TextWrappingModes.Normal;
        label.color = new Color(0.97f, 0.98f, 1f, 0.98f);
        label.text = text;
        return label;
    }

    /// <summary>
    /// The label is stretched over the whole button and ignores raycasts, so clicks reach the
    /// button's Image and fire onClick.
    /// </summary>
    private static Button CreateButton(Transform parent, string name, string label, Vector2 anchoredPosition, Vector2 size, UnityEngine.Events.UnityAction onClick)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;

        Image image = go.AddComponent<Image>();
        image.color = new Color(0.16f, 0.22f, 0.34f, 0.96f);

        Button button = go.AddComponent<Button>();
        button.onClick.AddListener(onClick);

        TextMeshProUGUI text = CreateText(go.transform, "Label", new Vector2(0f, -7f), size, 20f, TextAlignmentOptions.Center, label);
        text.rectTransform.anchorMin = Vector2.zero;
        text.rectTransform.anchorMax = Vector2.one;
        text.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        text.rectTransform.anchoredPosition = Vector2.zero;
        text.raycastTarget = false;

        return button;
    }

    /// <summary>
    /// Replaces any existing triggers with two entries, pointer down and pointer click, that both
    /// refocus the field. A press from a mouse or an XR ray then gives it keyboard focus.
    /// </summary>
    private void AddActivationInputFocusTriggers(TMP_InputField input)
    {
        if (input == null)
        {
            return;
        }

        EventTrigger trigger = input.GetComponent<EventTrigger>();
        if (trigger == null)
        {
            trigger = input.gameObject.AddComponent<EventTrigger>();
        }
        trigger.triggers.Clear();
        EventTrigger.Entry pointerDown = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
        pointerDown.callback.AddListener(_ => FocusActivationInput(false));
        trigger.triggers.Add(pointerDown);

        EventTrigger.Entry pointerClick = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
        pointerClick.callback.AddListener(_ => FocusActivationInput(false));
        trigger.triggers.Add(pointerClick);
    }

    /// <summary>
    /// The viewport is inset 14 units horizontally and 5 vertically, and RectMask2D clips text that
    /// runs past it. The field is single-line, so Enter does not add a newline.
    /// </summary>
    private static TMP_InputField CreateInputField(Transform parent, string name, string placeholderText, Vector2 anchoredPosition, Vector2 size, TMP_InputField.ContentType contentType)
    {
        GameObject root = new GameObject(name);
        root.transform.SetParent(parent, false);
        RectTransform rootRect = root.AddComponent<RectTransform>();
        rootRect.anchorMin = new Vector2(0.5f, 1f);
        rootRect.anchorMax = new Vector2(0.5f, 1f);
        rootRect.pivot = new Vector2(0.5f, 1f);
        rootRect.anchoredPosition = anchoredPosition;
        rootRect.sizeDelta = size;

        Image background = root.AddComponent<Image>();
        background.color = new Color(0.09f, 0.12f, 0.2f, 0.98f);

        TMP_InputField input = root.AddComponent<TMP_InputField>();
        input.contentType = contentType;
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.interactable = true;
        input.readOnly = false;
        input.shouldHideMobileInput = true;

        GameObject textViewport = new GameObject("TextViewport");
        textViewport.transform.SetParent(root.transform, false);
        RectTransform textViewportRect = textViewport.AddComponent<RectTransform>();
        textViewportRect.anchorMin = Vector2.zero;
        textViewportRect.anchorMax = Vector2.one;
        textViewportRect.offsetMin = new Vector2(14f, 5f);
        textViewportRect.offsetMax = new Vector2(-14f, -5f);
        textViewport.AddComponent<RectMask2D>();

        TextMeshProUGUI text = CreateText(textViewport.transform, "Text", Vector2.zero, Vector2.zero, 18f, TextAlignmentOptions.MidlineLeft, string.Empty);
        text.rectTransform.anchorMin = Vector2.zero;
        text.rectTransform.anchorMax = Vector2.one;
        text.rectTransform.offsetMin = Vector2.zero;
        text.rectTransform.offsetMax = Vector2.zero;
        text.color = Color.white;
        text.raycastTarget = false;

        TextMeshProUGUI placeholder = CreateText(textViewport.transform, "Placeholder", Vector2.zero, Vector2.zero, 18f, TextAlignmentOptions.MidlineLeft, placeholderText);
        placeholder.rectTransform.anchorMin = Vector2.zero;
        placeholder.rectTransform.anchorMax = Vector2.one;
        placeholder.rectTransform.offsetMin = Vector2.zero;
        placeholder.rectTransform.offsetMax = Vector2.zero;
        placeholder.color = new Color(0.82f, 0.88f, 0.96f, 0.62f);
        placeholder.raycastTarget = false;

        // The input field needs its viewport, text and placeholder wired in before it can show or
        // edit text.
        input.textViewport = textViewportRect;
        input.textComponent = text;
        input.placeholder = placeholder;
        return input;
    }

    /// <summary>
    /// Finds or creates an EventSystem and makes it current. It adds a StandaloneInputModule when
    /// none is present, and creates a DesktopFallbackEventSystemGuard when none exists, counting
    /// inactive ones.
    /// </summary>
    private static void EnsureLicenseEventSystem()
    {
        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null)
        {
            eventSystem = FindFirstObjectByType<EventSystem>();
        }
        if (eventSystem == null)
        {
            GameObject eventSystemObject = new GameObject("EventSystem", typeof(EventSystem));
            eventSystem = eventSystemObject.GetComponent<EventSystem>();
        }
        if (EventSystem.current != eventSystem)
        {
            EventSystem.current = eventSystem;
        }
        if (eventSystem.GetComponent<StandaloneInputModule>() == null)
        {
            eventSystem.gameObject.AddComponent<StandaloneInputModule>();
        }
        if (FindFirstObjectByType<DesktopFallbackEventSystemGuard>(FindObjectsInactive.Include) == null)
        {
            new GameObject("DesktopFallbackEventSystemGuard").AddComponent<DesktopFallbackEventSystemGuard>();
        }
    }
}
