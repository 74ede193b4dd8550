/*
 * Holds the Inspector references and runtime state of the automation panel and keeps its track
 * lanes, curve selection, parameter picker and buttons consistent with the current clip. Awake
 * builds a fallback panel with core rows and two confirmation modals when no panelRoot is
 * assigned, then records the panel's starting position and scale. Most helpers read currentClip,
 * selectedTrackIndex and the paging offsets, clamp them to the data and write labels, active
 * states and interactability. Public getters expose the curve selection, the view window and the
 * lane contents.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    private const string SuppressConflictWarningsKey = "ShapeAutomation.SuppressConflictWarnings";
    private const string SuppressTargetChangeWarningsKey = "ShapeAutomation.SuppressTargetChangeWarnings";
    private const float TouchpadScrollDeadZone = 0.01f;
    /// <summary>
    /// Height in pixels of one browser row; ScrollParameterBrowserToCurrentOffset adds 3 px of
    /// spacing per row when turning a row offset into a scroll position.
    /// </summary>
    private const float ParameterBrowserRowHeight = 48f;
    /// <summary>
    /// Rows counted as one page for the browser's summary text and its next-page button.
    /// </summary>
    private const int ParameterBrowserVisibleRows = 8;

    /// <summary>
    /// Assigned in the scene. When panelRoot is left empty, BuildRuntimePanel creates the panel and
    /// fills only some of the references below, leaving the rest null; SetButtonInteractable and
    /// SetButtonImageColor ignore null buttons.
    /// </summary>
    [Header("Panel")]
    public RectTransform panelRoot;
    public CanvasGroup panelGroup;
    public RectTransform dragHandle;
    public bool startVisible;
    public TMP_Text statusText;
    public TMP_Text timelineDetailText;
    public TMP_Text timelineRulerText;
    public TMP_Text selectedTrackInspectorText;
    public RectTransform previewPlayhead;
    public ShapeAutomationCurveEditorView curveEditorView;
    public ShapeAutomationTimelineScrubberView timelineScrubberView;

    /// <summary>
    /// Min and Max are overwritten by ApplyParameterDefinition with the chosen parameter's range in
    /// invariant "0.###" format.
    /// </summary>
    [Header("Track Inputs")]
    public TMP_InputField minValueInput;
    public TMP_InputField maxValueInput;
    public TMP_InputField durationInput;
    public TMP_InputField previewTimeInput;
    /// <summary>
    /// Read by ReadKeyTimeSeconds and ReadKeyTimeSecondsPreserveClip, both of which clamp the
    /// result to the clip duration.
    /// </summary>
    public TMP_InputField curveTimeInput;
    public TMP_InputField curveValueInput;
    public TMP_InputField voiceCommandInput;

    [Header("Target and Parameters")]
    public Button captureSelectedButton;
    public Button randomFiveSecondButton;
    public Button addTrackButton;
    public Button browseParameterCatalogButton;
    public Button parameterCatalogToggleButton;
    public Button nextParameterButton;
    public Button previousParameterPageButton;
    public Button nextParameterPageButton;
    public Button clearParameterSearchButton;

    /// <summary>
    /// UpdateTrackList enables the page buttons only when tracks lie before or after the visible
    /// lane window.
    /// </summary>
    [Header("Tracks")]
    public Button previousTrackPageButton;
    public Button nextTrackPageButton;
    public Button nextTrackButton;
    public Button multiSelectTrackButton;
    public Button selectAllTracksButton;
    public Button clearTrackSelectionButton;
    public Button toggleTrackEnabledButton;
    public Button muteTrackButton;
    public Button soloTrackButton;
    public Button duplicateTrackButton;
    public Button copyTrackButton;
    public Button pasteTrackButton;
    public Button pasteTrackAsNewButton;
    public Button deleteTrackButton;
    public Button applyTrackRangeButton;
    public Button applyTrackTypeButton;

    [Header("Transport and Menus")]
    public Button playButton;
    public Button pauseButton;
    public Button stopButton;
    public Button lineToolsMenuButton;
    public Button loopModeMenuButton;
    public Button curvePresetMenuButton;
    public Button timelineViewMenuButton;
    public Button curveToolsMenuButton;
    public Button clipEditMenuButton;
    public Button fileMenuButton;
    public RectTransform lineToolsMenuRoot;
    public RectTransform loopModeMenuRoot;
    public RectTransform curvePresetMenuRoot;
    public RectTransform timelineViewMenuRoot;
    public RectTransform curveToolsMenuRoot;
    public RectTransform clipEditMenuRoot;
    public RectTransform fileMenuRoot;
    /// <summary>
    /// UpdateLoopModeButtons colours these to mark the clip's current loop mode.
    /// </summary>
    public Button loopOnceButton;
    public Button loopLoopButton;
    public Button loopPingPongButton;
    public Button loopHoldButton;

    [Header("Curves")]
    public Button addCurveKeyButton;
    public Button eraseCurveKeyButton;
    public Button smoothCurveButton;
    public Button randomizeCurveButton;
    public Button quantizeCurveButton;
    public Button normalizeCurveButton;
    public Button linearCurveButton;
    public Button sineCurveButton;
    public Button pulseCurveButton;
    public Button sawCurveButton;
    public Button curveZoomInButton;
    public Button curveZoomOutButton;
    public Button curveZoomFitButton;
    public Button curveZoomSelectionButton;
    public Button curvePanLeftButton;
    public Button curvePanRightButton;
    /// <summary>
    /// The three bend buttons are enabled only while a curve segment is selected.
    /// </summary>
    public Button curveBendDownButton;
    public Button curveStraightButton;
    public Button curveBendUpButton;

    [Header("Clip Edit and Files")]
    public Button exportJsonCsvButton;
    public Button importLatestJsonCsvButton;
    public Button welsatecTrailerPresetButton;
    public Button stretchClipDurationButton;
    public Button extendClipDurationButton;
    public Button trimClipStartButton;
    public Button trimClipEndButton;
    public Button cropClipRangeButton;
    public Button durationStepDownButton;
    public Button durationStepUpButton;
    public Button timeStepDownButton;
    public Button timeStepUpButton;
    public Button saveFavoriteButton;
    public Button saveAsFavoriteButton;
    public Button applyFavoriteButton;

    [Header("Voice, AI and Window")]
    public Button previewVoiceCommandButton;
    public Button applyVoiceCommandButton;
    /// <summary>
    /// PromoteAutomationUndoButton keeps this visible and relabels it "Undo Change".
    /// </summary>
    public Button undoVoiceCommandButton;
    public Button closeButton;
    public Button resetPositionButton;
    public Button aiAssistantButton;

    /// <summary>
    /// For a panel built at runtime, both modal roots and their controls come from
    /// CreateRuntimeConfirmModal.
    /// </summary>
    [Header("Confirmations")]
    public RectTransform conflictModalRoot;
    public TMP_Text conflictModalText;
    public Button conflictContinueButton;
    public Button conflictCancelButton;
    public Button conflictDontShowAgainButton;
    public RectTransform targetChangeModalRoot;
    public TMP_Text targetChangeModalText;
    public Button targetChangeSwitchButton;
    public Button targetChangeKeepButton;
    public Button targetChangeDontShowAgainButton;

    /// <summary>
    /// Private and unserialized, so these AI controls are never set from the Inspector; the AI code
    /// reads them after null checks or through helpers that tolerate null.
    /// </summary>
    private TMP_InputField aiPromptInput;
    private TMP_InputField aiEndpointInput;
    private TMP_InputField aiModelInput;
    private TMP_InputField aiApiKeyInput;
    private Button aiGeneratePlanButton;
    private Button aiApplyPlanButton;
    private Button aiOpenProviderButton;
    private Button aiSettingsToggleButton;
    private Button aiCloseAssistantButton;
    private Button aiMicButton;
    private Button aiKeyboardButton;
    private Button aiVoiceAutoPlanButton;
    private TextMeshProUGUI aiAssistantTitleText;
    private TextMeshProUGUI aiAssistantContextText;
    private TextMeshProUGUI aiPromptHelpText;
    private TextMeshProUGUI aiPlanPreviewText;
    private TextMeshProUGUI aiVoiceStatusText;
    private RectTransform runtimeAiCommandControlsRoot;
    private RectTransform runtimeAiModalScrim;
    private RectTransform runtimeAiModeRow;
    private RectTransform runtimeAiQuickActionsRow;
    private RectTransform runtimeAiProviderRow;
    private RectTransform runtimeAiPromptRow;
    private RectTransform runtimeAiPreviewRow;
    private RectTransform runtimeClipEditControlsRoot;
    private RectTransform runtimeControllerLineClipboardRoot;

    /// <summary>
    /// Parameter browser controls, also unserialized; SyncParameterBrowserScrollState writes the
    /// summary and page button states.
    /// </summary>
    private Button parameterBrowserCloseButton;
    private Button parameterBrowserAddButton;
    private Button parameterBrowserPreviousPageButton;
    private Button parameterBrowserNextPageButton;
    private Button parameterBrowserPreviousGroupButton;
    private Button parameterBrowserNextGroupButton;
    private Button parameterBrowserPreviousKindButton;
    private Button parameterBrowserNextKindButton;
    private TextMeshProUGUI parameterBrowserSummaryText;
    private TextMeshProUGUI parameterBrowserGroupText;
    private TextMeshProUGUI parameterBrowserKindText;
    private TextMeshProUGUI parameterBrowserDetailText;
    private RectTransform parameterBrowserRowsRoot;
    private RectTransform parameterBrowserScrollViewport;
    private RectTransform parameterBrowserScrollContent;

    private IVoiceTextProvider aiVoiceTextProvider;
    /// <summary>
    /// The plan waiting for Apply; UpdateAiCommandButtons enables Apply only while it holds at
    /// least one command.
    /// </summary>
    private AiShapeCommandPlan pendingAiPlan;
    private Coroutine pendingAiPromptFocusCoroutine;
    private TMP_InputField activeDirectTextInput;
    private bool aiAssistantOpen;
    private bool aiProviderSettingsOpen;
    private bool aiPromptKeyboardCaptureActive;
    /// <summary>
    /// While set, UpdateAiCommandButtons disables both Generate and Apply.
    /// </summary>
    private bool aiRequestInFlight;

    /// <summary>
    /// Shown in the multi-select button label as On or Off.
    /// </summary>
    private bool multiTrackSelectionEnabled;
    /// <summary>
    /// Index of the track shown in lane slot 0, kept between 0 and the track count minus the slot
    /// count.
    /// </summary>
    private int trackLaneOffset;
    /// <summary>
    /// Denominator of the parameter toggle label, beside the filtered count.
    /// </summary>
    private int totalAvailableParameterCount;
    private bool suppressConflictWarnings;
    private bool suppressTargetChangeWarnings;
    private bool suppressAutomationUndoCapture;
    private bool curveEditUndoSnapshotActive;
    private bool subscribedToPlayer;
    private bool panelDragActive;
    private Vector2 defaultAnchoredPosition;
    private Vector2 dragOffset;
    private Vector2 resizeStartScreenPosition;

    private bool pendingConflict;
    private int pendingConflictRuntimeId = -1;
    private string pendingConflictParameterId = string.Empty;
    private float pendingConflictMinValue;
    private float pendingConflictMaxValue;
    private float pendingConflictDurationSeconds;
    private ShapeAutomationCurvePreset pendingConflictCurvePreset;

    private bool previewApplyCaptureActive;
    private bool previewApplyCaptureHasResult;
    private int previewApplyCaptureObjectRuntimeId = -1;
    private int previewAppliedCount;
    private int previewFailedCount;
    private ShapeAutomationApplyResult previewLastApplyResult;
    private bool previewTransportVisualClockRunning;
    private double previewTransportVisualTimeSeconds;
    private double previewTransportVisualStartRealtime;
    private bool previewPlayheadPositionInitialized;
    private float previewPlayheadVisiblePosition;

    /// <summary>
    /// An alpha near zero counts as hidden even though the object stays active; without a
    /// CanvasGroup the component's active-and-enabled state decides.
    /// </summary>
    public bool IsVisible => panelGroup != null ? panelGroup.alpha > 0.001f : isActiveAndEnabled;

    /// <summary>
    /// The panel is built first and recorded second, so the stored starting position and scale
    /// describe the panel actually in use, whether from the scene or built here.
    /// </summary>
    private void Awake()
    {
        if (panelRoot == null)
        {
            BuildRuntimePanel();
        }

        if (panelRoot != null)
        {
            defaultAnchoredPosition = panelRoot.anchoredPosition;
            defaultLocalScale = panelRoot.localScale;
        }
    }

    // Without a scene panel the panel and its core controls are built here; Start binds them like scene controls.
    private void BuildRuntimePanel()
    {
        // A parent canvas is reused; otherwise an overlay canvas with sorting order 40 is created
        // under this object, with a scaler and a GraphicRaycaster so the controls receive pointer
        // input.
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            GameObject canvasObject = new GameObject("AutomationPanelCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);
            canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 40;
        }

        GameObject rootObject = new GameObject("AutomationPanel", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
        panelRoot = rootObject.GetComponent<RectTransform>();
        panelRoot.SetParent(canvas.transform, false);
        panelRoot.anchorMin = new Vector2(0.5f, 0.5f);
        panelRoot.anchorMax = new Vector2(0.5f, 0.5f);
        panelRoot.pivot = new Vector2(0.5f, 0.5f);
        // A fixed 1340 by 860 panel centred on the canvas, with a 0.95-alpha background.
        panelRoot.sizeDelta = new Vector2(1340f, 860f);
        rootObject.GetComponent<Image>().color = new Color(0.02f, 0.03f, 0.05f, 0.95f);
        panelGroup = rootObject.GetComponent<CanvasGroup>();

        GameObject coreObject = new GameObject("RuntimeCoreControls", typeof(RectTransform), typeof(VerticalLayoutGroup));
        RectTransform core = coreObject.GetComponent<RectTransform>();
        core.SetParent(panelRoot, false);
        core.anchorMin = Vector2.zero;
        core.anchorMax = Vector2.one;
        // The offsets leave 16 px at each side, 64 at the bottom and 12 at the top for the stacked
        // rows.
        core.offsetMin = new Vector2(16f, 64f);
        core.offsetMax = new Vector2(-16f, -12f);
        VerticalLayoutGroup layout = coreObject.GetComponent<VerticalLayoutGroup>();
        layout.spacing = 6f;
        layout.childAlignment = TextAnchor.UpperCenter;
        // Children are stretched to the full column width but keep their preferred heights, which
        // is why rows, labels and the curve editor set preferred heights.
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        RectTransform header = CreateParameterBrowserRow(core, "AutomationHeaderRow", 40f);
        // The header row also serves as the drag handle.
        dragHandle = header;
        CreateRuntimeAiLabel(header, "AutomationTitle", "Object Automation", 240f, 20f, TextAlignmentOptions.Left);
        statusText = CreateRuntimeAiLabel(header, "AutomationStatus", string.Empty, 820f, 14f, TextAlignmentOptions.Left);
        resetPositionButton = CreateRuntimeAiButton(header, "BtnResetPosition", "Reset", 80f);
        closeButton = CreateRuntimeAiButton(header, "BtnClose", "Close", 80f);

        RectTransform targetRow = CreateParameterBrowserRow(core, "AutomationTargetRow", 36f);
        captureSelectedButton = CreateRuntimeAiButton(targetRow, "BtnCaptureSelected", "Capture", 100f);
        randomFiveSecondButton = CreateRuntimeAiButton(targetRow, "BtnRandomFiveSeconds", "Random 5s", 110f);
        parameterIdInput = CreateRuntimeAiInput(targetRow, "InputParameterId", "Parameter id", string.Empty, 240f, false);
        minValueInput = CreateRuntimeAiInput(targetRow, "InputMinValue", "Min", string.Empty, 80f, false);
        maxValueInput = CreateRuntimeAiInput(targetRow, "InputMaxValue", "Max", string.Empty, 80f, false);
        durationInput = CreateRuntimeAiInput(targetRow, "InputDuration", "Duration s", string.Empty, 96f, false);
        addTrackButton = CreateRuntimeAiButton(targetRow, "BtnAddTrack", "+ Track", 96f);
        browseParameterCatalogButton = CreateRuntimeAiButton(targetRow, "BtnBrowseParameters", "Browse", 90f);
        aiAssistantButton = CreateRuntimeAiButton(targetRow, "BtnAiAssistant", "AI Command", 120f);

        RectTransform trackRow = CreateParameterBrowserRow(core, "AutomationTrackRow", 36f);
        nextTrackButton = CreateRuntimeAiButton(trackRow, "BtnNextTrack", "Next Track", 110f);
        toggleTrackEnabledButton = CreateRuntimeAiButton(trackRow, "BtnTrackEnabled", "On/Off", 80f);
        muteTrackButton = CreateRuntimeAiButton(trackRow, "BtnTrackMute", "Mute", 70f);
        soloTrackButton = CreateRuntimeAiButton(trackRow, "BtnTrackSolo", "Solo", 70f);
        duplicateTrackButton = CreateRuntimeAiButton(trackRow, "BtnTrackDuplicate", "Duplicate", 96f);
        deleteTrackButton = CreateRuntimeAiButton(trackRow, "BtnTrackDelete", "Delete", 80f);
        applyTrackRangeButton = CreateRuntimeAiButton(trackRow, "BtnTrackRange", "Set Range", 96f);
        multiSelectTrackButton = CreateRuntimeAiButton(trackRow, "BtnMultiSelect", "Multi-Select", 120f);
        selectAllTracksButton = CreateRuntimeAiButton(trackRow, "BtnSelectAllTracks", "All Tracks", 100f);

        // The inspector text gets a 64 px height on the next line so several lines fit.
        selectedTrackInspectorText = CreateRuntimeAiLabel(core, "SelectedTrackInspector", "Selected Track: none", 1300f, 14f, TextAlignmentOptions.TopLeft);
        selectedTrackInspectorText.GetComponent<LayoutElement>().preferredHeight = 64f;
        // The curve editor gets a CanvasRenderer so it can draw as a UI graphic, and a
        // LayoutElement that fixes its height at 320 px in the column.
        GameObject curveObject = new GameObject("CurveEditor", typeof(RectTransform), typeof(CanvasRenderer), typeof(ShapeAutomationCurveEditorView), typeof(LayoutElement));
        curveObject.transform.SetParent(core, false);
        curveObject.GetComponent<LayoutElement>().preferredHeight = 320f;
        curveEditorView = curveObject.GetComponent<ShapeAutomationCurveEditorView>();
        // The view receives its controller here because it is created in code and has no scene
        // reference.
        curveEditorView.panelController = this;
        timelineDetailText = CreateRuntimeAiLabel(core, "TimelineDetail", string.Empty, 1300f, 13f, TextAlignmentOptions.Left);

        RectTransform transportRow = CreateParameterBrowserRow(core, "AutomationTransportRow", 36f);
        playButton = CreateRuntimeAiButton(transportRow, "BtnPlay", "Play", 80f);
        pauseButton = CreateRuntimeAiButton(transportRow, "BtnPause", "Pause", 80f);
        stopButton = CreateRuntimeAiButton(transportRow, "BtnStop", "Stop", 80f);
        previewTimeInput = CreateRuntimeAiInput(transportRow, "InputPreviewTime", "Preview s", string.Empty, 96f, false);
        loopOnceButton = CreateRuntimeAiButton(transportRow, "BtnLoopOnce", "Once", 80f);
        loopLoopButton = CreateRuntimeAiButton(transportRow, "BtnLoopLoop", "Loop", 80f);
        loopPingPongButton = CreateRuntimeAiButton(transportRow, "BtnLoopPingPong", "Ping-Pong", 100f);
        loopHoldButton = CreateRuntimeAiButton(transportRow, "BtnLoopHold", "Hold", 80f);

        RectTransform voiceRow = CreateParameterBrowserRow(core, "AutomationVoiceRow", 36f);
        voiceCommandInput = CreateRuntimeAiInput(voiceRow, "InputVoiceCommand", "Voice command JSON", string.Empty, 1000f, false);
        previewVoiceCommandButton = CreateRuntimeAiButton(voiceRow, "BtnPreviewVoiceCommand", "Preview", 100f);
        applyVoiceCommandButton = CreateRuntimeAiButton(voiceRow, "BtnApplyVoiceCommand", "Apply", 90f);

        RectTransform curveRow = CreateParameterBrowserRow(core, "AutomationCurveRow", 36f);
        linearCurveButton = CreateRuntimeAiButton(curveRow, "BtnCurveLinear", "Linear", 76f);
        sineCurveButton = CreateRuntimeAiButton(curveRow, "BtnCurveSine", "Sine", 70f);
        pulseCurveButton = CreateRuntimeAiButton(curveRow, "BtnCurvePulse", "Pulse", 70f);
        sawCurveButton = CreateRuntimeAiButton(curveRow, "BtnCurveSaw", "Saw", 70f);
        curveTimeInput = CreateRuntimeAiInput(curveRow, "InputCurveTime", "Key s", string.Empty, 84f, false);
        curveValueInput = CreateRuntimeAiInput(curveRow, "InputCurveValue", "Value", string.Empty, 84f, false);
        addCurveKeyButton = CreateRuntimeAiButton(curveRow, "BtnAddCurveKey", "+ Key", 70f);
        eraseCurveKeyButton = CreateRuntimeAiButton(curveRow, "BtnEraseCurveKey", "- Key", 70f);
        smoothCurveButton = CreateRuntimeAiButton(curveRow, "BtnSmoothCurve", "Smooth", 80f);
        curveZoomInButton = CreateRuntimeAiButton(curveRow, "BtnCurveZoomIn", "Zoom +", 76f);
        curveZoomOutButton = CreateRuntimeAiButton(curveRow, "BtnCurveZoomOut", "Zoom -", 76f);
        curveZoomFitButton = CreateRuntimeAiButton(curveRow, "BtnCurveZoomFit", "Fit", 60f);

        // Both confirmation modals are built as children of panelRoot after the rows, so as later
        // siblings they draw on top of them.
        conflictModalRoot = CreateRuntimeConfirmModal("AutomationConflictModal", out conflictModalText, out conflictContinueButton, "Continue", out conflictCancelButton, "Cancel", out conflictDontShowAgainButton);
        targetChangeModalRoot = CreateRuntimeConfirmModal("AutomationTargetChangeModal", out targetChangeModalText, out targetChangeSwitchButton, "Switch Target", out targetChangeKeepButton, "Keep Editing", out targetChangeDontShowAgainButton);
    }

    /// <summary>
    /// Builds one confirmation box of 760 by 220 centred on panelRoot: a message area and a row of
    /// three buttons, the first two labelled by the caller and the third the "do not show again"
    /// choice, shown unchecked.
    /// </summary>
    private RectTransform CreateRuntimeConfirmModal(string name, out TMP_Text message, out Button confirm, string confirmLabel, out Button cancel, string cancelLabel, out Button dontShowAgain)
    {
        GameObject modalObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
        RectTransform modal = modalObject.GetComponent<RectTransform>();
        modal.SetParent(panelRoot, false);
        modal.sizeDelta = new Vector2(760f, 220f);
        modalObject.GetComponent<Image>().color = new Color(0.03f, 0.05f, 0.09f, 0.99f);
        VerticalLayoutGroup layout = modalObject.GetComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(18, 18, 16, 16);
        layout.spacing = 10f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        message = CreateRuntimeAiLabel(modal, name + "Text", string.Empty, 720f, 16f, TextAlignmentOptions.TopLeft);
        message.GetComponent<LayoutElement>().preferredHeight = 120f;
        RectTransform buttons = CreateParameterBrowserRow(modal, name + "Buttons", 40f);
        confirm = CreateRuntimeAiButton(buttons, name + "Confirm", confirmLabel, 160f);
        cancel = CreateRuntimeAiButton(buttons, name + "Cancel", cancelLabel, 160f);
        dontShowAgain = CreateRuntimeAiButton(buttons, name + "DontShowAgain", "[ ] Do not show again", 220f);
        return modal;
    }

    // The button runs this action only: earlier runtime listeners (such as one added when it was built) are replaced.
    private static void BindButton(Button button, UnityAction action)
    {
        if (button != null && action != null)
        {
            // RemoveAllListeners clears only listeners added from code; persistent listeners set
            // in the Inspector still run alongside the new action. A null button or action leaves
            // the button untouched.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(action);
        }
    }

    // Controls rebuilt at runtime are bound on every pass; the same handler is never added twice and others stay.
    private static void BindButtonOnce(Button button, UnityAction action)
    {
        if (button == null || action == null)
        {
            return;
        }

        // Removing before adding makes repeated binding idempotent. UnityEvent matches listeners
        // by the delegate's target and method, so a method of this instance matches on every pass,
        // while a freshly created capturing lambda would not.
        button.onClick.RemoveListener(action);
        button.onClick.AddListener(action);
    }

    private static void SetButtonLabel(Button button, string label) => UIManager.SetButtonLabel(button, label);

    private static void SetButtonInteractable(Button button, bool interactable)
    {
        if (button != null)
        {
            button.interactable = interactable;
        }
    }

    private static void SetButtonImageColor(Button button, Color color)
    {
        // Prefers the target graphic when it is an Image, then an Image on the button's own
        // object; with neither, nothing changes.
        Image image = button != null ? button.targetGraphic as Image : null;
        if (image == null && button != null)
        {
            image = button.GetComponent<Image>();
        }

        if (image != null)
        {
            image.color = color;
        }
    }

    private void SubscribeToPlayer()
    {
        // The flag stops a second subscription, which would make OnParameterApplied run twice per
        // event; without a player nothing happens and a later call can still subscribe.
        if (automationPlayer == null || subscribedToPlayer)
        {
            return;
        }

        automationPlayer.ParameterApplied += OnParameterApplied;
        subscribedToPlayer = true;
    }

    private bool HasTracks()
    {
        // True only for at least one track; a null clip or a null list both count as none.
        return currentClip != null && currentClip.tracks != null && currentClip.tracks.Count > 0;
    }

    public bool TryGetSelectedTrack(out ShapeAutomationTrack track)
    {
        // A selection of -1, or an index left past the end after tracks were removed, yields null
        // and false.
        track = HasTracks() && selectedTrackIndex >= 0 && selectedTrackIndex < currentClip.tracks.Count
            ? currentClip.tracks[selectedTrackIndex]
            : null;
        return track != null;
    }

    private float ResolveCurrentDurationSeconds()
    {
        // The 0.001 s floor keeps a zero or negative stored duration from reaching callers as
        // zero; without a clip, ReadDuration supplies the value.
        return currentClip != null ? Mathf.Max(0.001f, currentClip.durationSeconds) : ReadDuration();
    }

    public float GetCurrentDurationSecondsForView()
    {
        return ResolveCurrentDurationSeconds();
    }

    private float ReadKeyTimeSeconds()
    {
        float duration = ResolveCurrentDurationSeconds();
        // Half the duration is passed to ReadFloat as its second argument, then the result is
        // clamped, so "9" in a 4 s clip becomes 4 and "-2" becomes 0.
        return Mathf.Clamp(ReadFloat(curveTimeInput, duration * 0.5f), 0f, duration);
    }

    // Clip edits read the time without a fallback inside the clip: an empty time input leaves the clip as it is.
    private float ReadKeyTimeSecondsPreserveClip()
    {
        // For a 4 s clip, "-1" gives 0 and "6" gives 4.
        return Mathf.Clamp(ReadFloat(curveTimeInput, 0f), 0f, ResolveCurrentDurationSeconds());
    }

    private static string FormatTrackDisplayName(ShapeAutomationTrack track)
    {
        return track == null ? "none" : FormatParameterLabel(track.parameterId);
    }

    private void ResetCurveSelection()
    {
        // -1 means no key is selected; the view is marked dirty so the cleared highlight is
        // redrawn.
        selectedCurveKeyIndex = -1;
        ClearCurveSegmentSelection();
        if (curveEditorView != null)
        {
            curveEditorView.MarkDirty();
        }
    }

    private void ClearCurveSegmentSelection()
    {
        selectedCurveSegmentStartIndex = -1;
        selectedCurveSegmentEndIndex = -1;
    }

    // A second click on a neighbouring dot selects the segment between the two dots.
    private void SelectCurveKeyForSegment(int keyIndex)
    {
        // Example: with key 3 selected, clicking key 4 selects segment 3..4 and key 4; clicking
        // key 6, or key 3 again, clears the segment and selects only that key.
        if (selectedCurveKeyIndex >= 0 && Mathf.Abs(selectedCurveKeyIndex - keyIndex) == 1)
        {
            selectedCurveSegmentStartIndex = Mathf.Min(selectedCurveKeyIndex, keyIndex);
            selectedCurveSegmentEndIndex = Mathf.Max(selectedCurveKeyIndex, keyIndex);
        }
        else
        {
            ClearCurveSegmentSelection();
        }

        selectedCurveKeyIndex = keyIndex;
    }

    private bool HasSelectedCurveSegment()
    {
        ShapeAutomationTrack track;
        return TryGetSelectedTrack(out track) && HasSelectedCurveSegment(track);
    }

    private bool HasSelectedCurveSegment(ShapeAutomationTrack track)
    {
        // A segment counts only with its end after its start and within the curve's key count, so
        // removing keys invalidates an old segment even though the indices are not reset.
        return track != null &&
               track.curve != null &&
               selectedCurveSegmentStartIndex >= 0 &&
               selectedCurveSegmentEndIndex > selectedCurveSegmentStartIndex &&
               selectedCurveSegmentEndIndex < track.curve.length;
    }

    /// <summary>The bend handle of the selected segment: its middle time and the curve value there.</summary>
    public bool TryGetSelectedCurveSegmentHandle(out float handleTime, out float handleValue)
    {
        handleTime = 0f;
        handleValue = 0f;
        ShapeAutomationTrack track;
        if (!TryGetSelectedTrack(out track) || !HasSelectedCurveSegment(track))
        {
            return false;
        }

        // Example: keys at 1 s and 3 s put the handle at 2 s, with the value the curve evaluates
        // there, so the handle sits on the drawn curve even when it bends.
        handleTime = Mathf.Lerp(track.curve.keys[selectedCurveSegmentStartIndex].time, track.curve.keys[selectedCurveSegmentEndIndex].time, 0.5f);
        handleValue = track.curve.Evaluate(handleTime);
        return true;
    }

    public void GetCurveViewWindow(out float viewStart, out float viewEnd)
    {
        // NormalizeCurveViewWindow runs before the fields are read, so callers receive the window
        // after that step.
        NormalizeCurveViewWindow();
        viewStart = curveViewStart;
        viewEnd = curveViewEnd;
    }

    public void GetCurveEditorSelection(out int selectedKey, out int segmentStartIndex, out int segmentEndIndex, out float viewStart, out float viewEnd)
    {
        // One call hands the editor the key, the segment bounds, which are -1 when unset, and the
        // view window.
        selectedKey = selectedCurveKeyIndex;
        segmentStartIndex = selectedCurveSegmentStartIndex;
        segmentEndIndex = selectedCurveSegmentEndIndex;
        GetCurveViewWindow(out viewStart, out viewEnd);
    }

    /// <summary>The track shown in a lane slot, counted from the first visible lane.</summary>
    public bool TryGetTrackLane(int laneIndex, out ShapeAutomationTrack track, out bool isSelected, out float durationSeconds)
    {
        // Lane numbers are relative to the scroll offset: with offset 8, lane 2 shows the track at
        // index 10. Negative lanes and lanes past the last track give null.
        int index = trackLaneOffset + laneIndex;
        track = laneIndex >= 0 && HasTracks() && index < currentClip.tracks.Count ? currentClip.tracks[index] : null;
        // Batch-selected tracks count as selected too, so several lanes can be highlighted at
        // once.
        isSelected = track != null && (index == selectedTrackIndex || IsTrackBatchSelected(index));
        // The duration is filled even when the lane is empty.
        durationSeconds = ResolveCurrentDurationSeconds();
        return track != null;
    }

    private int VisibleTrackLaneSlotCount()
    {
        // The longer of the lane button and lane view lists sets the slot count, never below 1, so
        // paging works with either list present.
        return Mathf.Max(1, Mathf.Max(trackLaneButtons != null ? trackLaneButtons.Count : 0, trackLaneViews != null ? trackLaneViews.Count : 0));
    }

    private void ClampTrackLaneOffset(int trackCount)
    {
        // Example: 12 tracks and 5 slots keep the offset within 0..7; with 3 tracks and 5 slots it
        // is forced to 0.
        trackLaneOffset = Mathf.Clamp(trackLaneOffset, 0, Mathf.Max(0, trackCount - VisibleTrackLaneSlotCount()));
    }

    private void EnsureSelectedTrackLaneVisible()
    {
        int trackCount = HasTracks() ? currentClip.tracks.Count : 0;
        int visibleSlots = VisibleTrackLaneSlotCount();
        // Scrolls by the least amount that shows the selection: with 5 slots at offset 0,
        // selecting index 7 moves the offset to 3, showing indices 3 to 7; selecting index 1 from
        // offset 3 moves it back to 1. The final clamp covers an empty clip or a stale index.
        if (selectedTrackIndex >= 0 && selectedTrackIndex < trackLaneOffset)
        {
            trackLaneOffset = selectedTrackIndex;
        }
        else if (selectedTrackIndex >= trackLaneOffset + visibleSlots)
        {
            trackLaneOffset = selectedTrackIndex - visibleSlots + 1;
        }

        ClampTrackLaneOffset(trackCount);
    }

    private void MarkTrackLaneViewsDirty()
    {
        for (int i = 0; trackLaneViews != null && i < trackLaneViews.Count; i++)
        {
            if (trackLaneViews[i] != null)
            {
                trackLaneViews[i].MarkDirty();
            }
        }
    }

    /// <summary>
    /// Rewrites every lane slot from the current offset, then the page buttons, the multi-select
    /// label and the selected-track inspector.
    /// </summary>
    private void UpdateTrackList()
    {
        int trackCount = HasTracks() ? currentClip.tracks.Count : 0;
        ClampTrackLaneOffset(trackCount);
        int visibleSlots = VisibleTrackLaneSlotCount();
        for (int slot = 0; slot < visibleSlots; slot++)
        {
            int index = trackLaneOffset + slot;
            ShapeAutomationTrack track = index < trackCount ? currentClip.tracks[index] : null;
            bool active = track != null;
            bool selected = active && (index == selectedTrackIndex || IsTrackBatchSelected(index));
            // Labels are 1-based, with "> " before selected lanes: a selected track at index 0
            // reads "> 1. " followed by its parameter label.
            SetTrackLaneButton(trackLaneButtons, slot, active, active ? (selected ? "> " : string.Empty) + (index + 1) + ". " + FormatTrackDisplayName(track) : null);
            // The enabled, mute and solo labels show each track's current state.
            SetTrackLaneButton(trackLaneEnabledButtons, slot, active, active && track.enabled ? "On" : "Off");
            SetTrackLaneButton(trackLaneMuteButtons, slot, active, active && track.muted ? "Muted" : "Mute");
            SetTrackLaneButton(trackLaneSoloButtons, slot, active, active && track.solo ? "Soloed" : "Solo");
            // These four lane buttons are only shown or hidden; passing null keeps their existing
            // labels.
            SetTrackLaneButton(trackLaneCopyButtons, slot, active, null);
            SetTrackLaneButton(trackLanePasteButtons, slot, active, null);
            SetTrackLaneButton(trackLaneDeleteButtons, slot, active, null);
            SetTrackLaneButton(trackLaneTypeButtons, slot, active, null);
        }

        MarkTrackLaneViewsDirty();
        SetButtonInteractable(previousTrackPageButton, trackLaneOffset > 0);
        // Next page stays enabled while at least one track lies beyond the last visible slot.
        SetButtonInteractable(nextTrackPageButton, trackLaneOffset + visibleSlots < trackCount);
        SetButtonLabel(multiSelectTrackButton, multiTrackSelectionEnabled ? "Multi-Select: On" : "Multi-Select: Off");
        ShapeAutomationTrack selectedTrack;
        UpdateSelectedTrackInspector(TryGetSelectedTrack(out selectedTrack) ? selectedTrack : null);
    }

    private static void SetTrackLaneButton(List<Button> buttons, int slot, bool active, string label)
    {
        // A missing list, a slot past its end or a null button is skipped, so lane lists of
        // different lengths are tolerated.
        if (buttons == null || slot >= buttons.Count || buttons[slot] == null)
        {
            return;
        }

        buttons[slot].gameObject.SetActive(active);
        if (active && label != null)
        {
            SetButtonLabel(buttons[slot], label);
        }
    }

    private void UpdateParameterPicker()
    {
        // The cache is refreshed first so the picker works from the current parameter list.
        RefreshAvailableParameterCache();
        string currentId = parameterIdInput != null ? parameterIdInput.text : string.Empty;
        int slots = parameterPickerButtons != null ? parameterPickerButtons.Count : 0;
        for (int i = 0; i < slots; i++)
        {
            Button button = parameterPickerButtons[i];
            if (button == null)
            {
                continue;
            }

            int index = parameterPickerOffset + i;
            // Slots show availableParameters from parameterPickerOffset onwards, and all of them
            // hide while the catalog is collapsed.
            bool active = parameterCatalogExpanded && index < availableParameters.Count;
            button.gameObject.SetActive(active);
            if (active)
            {
                ShapeAutomationParameterDefinition definition = availableParameters[index];
                // The entry whose id equals the parameter input exactly, compared ordinally and so
                // case-sensitively, gets a "> " marker.
                SetButtonLabel(button, (string.Equals(definition.id, currentId, StringComparison.Ordinal) ? "> " : string.Empty) + definition.displayName);
            }
        }

        // Example: 12 filtered of 40 parameters reads "Show Parameters (12/40)" while collapsed.
        SetButtonLabel(parameterCatalogToggleButton, string.Format(parameterCatalogExpanded ? "Hide Parameters ({0}/{1})" : "Show Parameters ({0}/{1})", availableParameters.Count, totalAvailableParameterCount));
        SetButtonInteractable(previousParameterPageButton, parameterCatalogExpanded && parameterPickerOffset > 0);
        // Next page needs an expanded catalog and entries beyond the last slot.
        SetButtonInteractable(nextParameterPageButton, parameterCatalogExpanded && parameterPickerOffset + slots < availableParameters.Count);
    }

    // A chosen parameter fills the Parameter ID, Min and Max inputs used by Add Track and Replace Track Type.
    private void ApplyParameterDefinition(ShapeAutomationParameterDefinition definition, string prefix)
    {
        if (definition == null)
        {
            return;
        }

        if (parameterIdInput != null)
        {
            // SetTextWithoutNotify fills the inputs without firing their change listeners.
            parameterIdInput.SetTextWithoutNotify(definition.id);
        }

        if (minValueInput != null)
        {
            // Invariant "0.###" drops trailing zeros and keeps at most three decimals: 2 gives
            // "2", 0.25 gives "0.25", 1.23456 gives "1.235".
            minValueInput.SetTextWithoutNotify(definition.minValue.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        }

        if (maxValueInput != null)
        {
            maxValueInput.SetTextWithoutNotify(definition.maxValue.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        }

        UpdateReadout(string.Format("{0}: {1} ({2}), range {3:0.###}..{4:0.###}.", prefix, definition.displayName, definition.id, definition.minValue, definition.maxValue));
    }

    private string FormatParameterBrowserGroupFilter()
    {
        // -1 means no filter; any other value is cast to the group enum, and the kind filter below
        // works the same way.
        return parameterBrowserGroupFilterIndex < 0 ? "All" : ((ShapeAutomationParameterGroup)parameterBrowserGroupFilterIndex).ToString();
    }

    private string FormatParameterBrowserKindFilter()
    {
        return parameterBrowserValueKindFilterIndex < 0 ? "All" : ((ShapeAutomationValueKind)parameterBrowserValueKindFilterIndex).ToString();
    }

    private void ScrollParameterBrowserToCurrentOffset()
    {
        if (parameterBrowserScrollRect != null && parameterBrowserScrollRect.content != null && parameterBrowserScrollRect.viewport != null)
        {
            // Forces a layout pass so the viewport and content sizes used below are current.
            Canvas.ForceUpdateCanvases();
            float viewportHeight = Mathf.Max(1f, parameterBrowserScrollRect.viewport.rect.height);
            float scrollableHeight = Mathf.Max(0f, parameterBrowserScrollRect.content.rect.height - viewportHeight);
            // A normalized position of 1 is the top. Each row takes its height plus 3 px, so
            // offset 4 means 204 px down, and with 600 px scrollable that gives 1 - 0.34 = 0.66.
            // Content no taller than the viewport stays at the top.
            parameterBrowserScrollRect.verticalNormalizedPosition = scrollableHeight <= 0.001f
                ? 1f
                : 1f - Mathf.Clamp01(parameterBrowserOffset * (ParameterBrowserRowHeight + 3f) / scrollableHeight);
        }

        // The summary and page buttons are refreshed even when no scroll rect exists.
        SyncParameterBrowserScrollState();
    }

    private void SyncParameterBrowserScrollState()
    {
        int count = browserParameters.Count;
        if (parameterBrowserSummaryText != null)
        {
            // Example: 20 matches at offset 8 read "Rows 9-16 of 20"; at offset 16, "Rows 17-20 of
            // 20".
            parameterBrowserSummaryText.text = count == 0
                ? "No parameters match the search and filters."
                : string.Format("Rows {0}-{1} of {2}. Select a row, then add a track.", parameterBrowserOffset + 1, Mathf.Min(count, parameterBrowserOffset + ParameterBrowserVisibleRows), count);
        }

        SetButtonInteractable(parameterBrowserPreviousPageButton, parameterBrowserOffset > 0);
        // Next page stays enabled while rows remain past the eight counted from the offset.
        SetButtonInteractable(parameterBrowserNextPageButton, parameterBrowserOffset + ParameterBrowserVisibleRows < count);
    }

    private void UpdateLoopModeButtons()
    {
        // With no clip, Loop is shown as the mode.
        ShapeAutomationLoopMode mode = currentClip != null ? currentClip.loopMode : ShapeAutomationLoopMode.Loop;
        SetButtonLabel(loopModeMenuButton, "Loop: " + FormatLoopMode(mode));
        SetLoopModeButtonColor(loopOnceButton, mode == ShapeAutomationLoopMode.Once);
        SetLoopModeButtonColor(loopLoopButton, mode == ShapeAutomationLoopMode.Loop);
        SetLoopModeButtonColor(loopPingPongButton, mode == ShapeAutomationLoopMode.PingPong);
        SetLoopModeButtonColor(loopHoldButton, mode == ShapeAutomationLoopMode.Hold);
    }

    private static void SetLoopModeButtonColor(Button button, bool selected)
    {
        // The active mode's button gets one blue and the other three a different blue.
        SetButtonImageColor(button, selected ? new Color(0.05f, 0.22f, 0.42f, 0.98f) : new Color(0.09f, 0.18f, 0.31f, 0.98f));
    }

    private void UpdateCurveUtilityButtons()
    {
        ShapeAutomationTrack track;
        bool hasTrack = TryGetSelectedTrack(out track);
        bool hasKeys = hasTrack && track.curve != null && track.curve.length > 0;
        bool hasSegment = hasTrack && HasSelectedCurveSegment(track);
        SetButtonInteractable(addCurveKeyButton, hasTrack);
        // Erase is enabled only with two or more keys, so this button never offers to remove a
        // curve's last key.
        SetButtonInteractable(eraseCurveKeyButton, hasKeys && track.curve.length > 1);
        SetButtonInteractable(smoothCurveButton, hasKeys);
        SetButtonInteractable(randomizeCurveButton, hasTrack);
        SetButtonInteractable(quantizeCurveButton, hasKeys);
        SetButtonInteractable(normalizeCurveButton, hasKeys);
        // Bend and straighten act only on a selected segment.
        SetButtonInteractable(curveBendDownButton, hasSegment);
        SetButtonInteractable(curveStraightButton, hasSegment);
        SetButtonInteractable(curveBendUpButton, hasSegment);
        SetButtonLabel(curvePresetMenuButton, "Curve: " + selectedCurvePreset);
    }

    private void UpdateClipEditButtons()
    {
        bool hasTracks = HasTracks();
        // Clip edits need at least one track; export needs any clip on the player, whether or not
        // it has tracks.
        SetButtonInteractable(stretchClipDurationButton, hasTracks);
        SetButtonInteractable(extendClipDurationButton, hasTracks);
        SetButtonInteractable(trimClipStartButton, hasTracks);
        SetButtonInteractable(trimClipEndButton, hasTracks);
        SetButtonInteractable(cropClipRangeButton, hasTracks);
        SetButtonInteractable(exportJsonCsvButton, automationPlayer != null && automationPlayer.clips != null && automationPlayer.clips.Count > 0);
    }

    private void UpdateAutomationUndoButton()
    {
        SetButtonInteractable(undoVoiceCommandButton, CanUndoAutomationChange());
    }

    // The undo button of the voice section undoes every automation change, so it stays shown under its general label.
    private void PromoteAutomationUndoButton()
    {
        if (undoVoiceCommandButton == null)
        {
            return;
        }

        // Activated here even if the scene had it hidden, and its label replaces whatever label
        // the scene gave it.
        undoVoiceCommandButton.gameObject.SetActive(true);
        SetButtonLabel(undoVoiceCommandButton, "Undo Change");
        UpdateAutomationUndoButton();
    }
}
