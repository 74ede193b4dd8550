using System;
using System.Globalization;
using TMPro;
using Oculus.Interaction;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
#if UNITY_EDITOR
using UnityEditor;
#endif

/// <summary>
/// In-world automation editor panel. It changes numeric object properties through
/// ShapeAutomationPlayer.
/// </summary>
public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    private void Start()
    {
        if (geometryManager == null)
        {
            geometryManager = UnityEngine.Object.FindAnyObjectByType<GeometryManager>();
        }

        if (automationPlayer == null)
        {
            automationPlayer = UnityEngine.Object.FindAnyObjectByType<ShapeAutomationPlayer>();
        }
        if (automationPlayer != null && automationPlayer.geometryManager == null)
        {
            automationPlayer.geometryManager = geometryManager;
        }

        SubscribeToPlayer();
        BindButton(captureSelectedButton, CaptureSelectedObject);
        BindButton(randomFiveSecondButton, GenerateRandomFiveSecondAutomation);
        BindButton(addTrackButton, AddTrackFromInputs);
        BindButton(browseParameterCatalogButton, OpenParameterBrowser);
        BindButton(parameterCatalogToggleButton, ToggleParameterCatalogExpanded);
        BindButton(nextParameterButton, SelectNextAvailableParameter);
        BindButton(previousParameterPageButton, () => ScrollParameterPage(-1));
        BindButton(nextParameterPageButton, () => ScrollParameterPage(1));
        BindButton(clearParameterSearchButton, ClearParameterSearch);
        BindButton(parameterBrowserCloseButton, CloseParameterBrowser);
        BindButton(parameterBrowserAddButton, AddSelectedBrowserParameterTrack);
        BindButton(parameterBrowserPreviousPageButton, () => ScrollParameterBrowserPage(-1));
        BindButton(parameterBrowserNextPageButton, () => ScrollParameterBrowserPage(1));
        BindButton(parameterBrowserPreviousGroupButton, () => CycleParameterBrowserGroup(-1));
        BindButton(parameterBrowserNextGroupButton, () => CycleParameterBrowserGroup(1));
        BindButton(parameterBrowserPreviousKindButton, () => CycleParameterBrowserValueKind(-1));
        BindButton(parameterBrowserNextKindButton, () => CycleParameterBrowserValueKind(1));
        BindButton(saveFavoriteButton, SaveCurrentAutomationFavorite);
        BindButton(saveAsFavoriteButton, SaveCurrentAutomationFavoriteAs);
        BindButton(applyFavoriteButton, ApplyNextAutomationFavorite);
        BindButton(previousTrackPageButton, () => ScrollTrackLanePage(-1));
        BindButton(nextTrackPageButton, () => ScrollTrackLanePage(1));
        BindButton(nextTrackButton, SelectNextTrack);
        BindButton(multiSelectTrackButton, ToggleMultiTrackSelectionMode);
        BindButton(selectAllTracksButton, SelectAllTracksForBatch);
        BindButton(clearTrackSelectionButton, ClearBatchTrackSelection);
        BindButton(toggleTrackEnabledButton, ToggleSelectedTrackEnabled);
        BindButton(muteTrackButton, ToggleSelectedTrackMuted);
        BindButton(soloTrackButton, ToggleSelectedTrackSolo);
        BindButton(duplicateTrackButton, DuplicateSelectedTrack);
        BindButton(copyTrackButton, CopySelectedTrack);
        BindButton(pasteTrackButton, PasteTrackIntoSelected);
        BindButton(pasteTrackAsNewButton, PasteTrackAsNew);
        BindButton(deleteTrackButton, DeleteSelectedTrack);
        BindButton(applyTrackRangeButton, ApplySelectedTrackRangeFromInputs);
        BindButton(applyTrackTypeButton, ApplySelectedTrackTypeFromInput);
        BindButton(playButton, Play);
        BindButton(pauseButton, Pause);
        BindButton(stopButton, Stop);
        BindButton(lineToolsMenuButton, () => ToggleAutomationActionMenu(lineToolsMenuRoot));
        BindButton(loopModeMenuButton, () => ToggleAutomationActionMenu(loopModeMenuRoot));
        BindButton(curvePresetMenuButton, () => ToggleAutomationActionMenu(curvePresetMenuRoot));
        BindButton(timelineViewMenuButton, () => ToggleAutomationActionMenu(timelineViewMenuRoot));
        BindButton(curveToolsMenuButton, () => ToggleAutomationActionMenu(curveToolsMenuRoot));
        BindButton(clipEditMenuButton, () => ToggleAutomationActionMenu(clipEditMenuRoot));
        BindButton(fileMenuButton, () => ToggleAutomationActionMenu(fileMenuRoot));
        BindButton(loopOnceButton, () => { SetLoopMode(ShapeAutomationLoopMode.Once); HideAutomationActionMenus(); });
        BindButton(loopLoopButton, () => { SetLoopMode(ShapeAutomationLoopMode.Loop); HideAutomationActionMenus(); });
        BindButton(loopPingPongButton, () => { SetLoopMode(ShapeAutomationLoopMode.PingPong); HideAutomationActionMenus(); });
        BindButton(loopHoldButton, () => { SetLoopMode(ShapeAutomationLoopMode.Hold); HideAutomationActionMenus(); });
        BindButton(addCurveKeyButton, AddCurveKeyFromInputs);
        BindButton(eraseCurveKeyButton, () => { EraseCurveKeyAtInputTime(); HideAutomationActionMenus(); });
        BindButton(smoothCurveButton, () => { SmoothSelectedCurve(); HideAutomationActionMenus(); });
        BindButton(randomizeCurveButton, () => { RandomizeSelectedCurve(); HideAutomationActionMenus(); });
        BindButton(quantizeCurveButton, () => { QuantizeSelectedCurve(); HideAutomationActionMenus(); });
        BindButton(normalizeCurveButton, () => { NormalizeSelectedCurve(); HideAutomationActionMenus(); });
        BindButton(previewVoiceCommandButton, PreviewVoiceCommandFromInput);
        BindButton(applyVoiceCommandButton, ApplyVoiceCommandFromInput);
        SetButtonLabel(undoVoiceCommandButton, "Undo Change");
        BindButton(closeButton, () => { HideAutomationActionMenus(); SetVisible(false); });
        BindButton(resetPositionButton, ResetPosition);
        BindButton(aiAssistantButton, ShowAiAssistantForSelectedObject);
        SetButtonLabel(aiAssistantButton, "AI Command");
        BindButton(conflictContinueButton, ConfirmPendingConflict);
        BindButton(conflictCancelButton, CancelPendingConflict);
        BindButton(conflictDontShowAgainButton, ToggleSuppressConflictWarnings);
        BindButton(targetChangeSwitchButton, ConfirmTargetChange);
        BindButton(targetChangeKeepButton, KeepCurrentAutomationTarget);
        BindButton(targetChangeDontShowAgainButton, ToggleSuppressTargetChangeWarnings);
        BindButton(linearCurveButton, () => { SetCurvePreset(ShapeAutomationCurvePreset.Linear); HideAutomationActionMenus(); });
        BindButton(sineCurveButton, () => { SetCurvePreset(ShapeAutomationCurvePreset.Sine); HideAutomationActionMenus(); });
        BindButton(pulseCurveButton, () => { SetCurvePreset(ShapeAutomationCurvePreset.Pulse); HideAutomationActionMenus(); });
        BindButton(sawCurveButton, () => { SetCurvePreset(ShapeAutomationCurvePreset.Saw); HideAutomationActionMenus(); });
        BindButton(curveZoomInButton, () => { ZoomCurveIn(); HideAutomationActionMenus(); });
        BindButton(curveZoomOutButton, () => { ZoomCurveOut(); HideAutomationActionMenus(); });
        BindButton(curveZoomFitButton, () => { FitCurveView(); HideAutomationActionMenus(); });
        BindButton(curveZoomSelectionButton, () => { ZoomCurveToSelectedRange(); HideAutomationActionMenus(); });
        BindButton(curvePanLeftButton, () => { PanCurveView(-1f); HideAutomationActionMenus(); });
        BindButton(curvePanRightButton, () => { PanCurveView(1f); HideAutomationActionMenus(); });
        BindButton(curveBendDownButton, () => { NudgeSelectedCurveSegment(-0.14f); HideAutomationActionMenus(); });
        BindButton(curveStraightButton, () => { StraightenSelectedCurveSegment(); HideAutomationActionMenus(); });
        BindButton(curveBendUpButton, () => { NudgeSelectedCurveSegment(0.14f); HideAutomationActionMenus(); });
        EnsureRuntimeClipEditControls();
        EnsureParameterBrowserModal();
        EnsureRuntimeAiCommandControls();
        PromoteAutomationUndoButton();
        LoadAiSettings();
        BindButtonOnce(aiGeneratePlanButton, GenerateAiCommandPlanFromInput);
        BindButtonOnce(aiApplyPlanButton, ApplyPendingAiCommandPlan);
        BindButtonOnce(aiOpenProviderButton, OpenAiProviderLinks);
        BindButtonOnce(aiSettingsToggleButton, ToggleAiProviderSettings);
        BindButtonOnce(aiCloseAssistantButton, CloseAiAssistant);
        BindButtonOnce(aiMicButton, ToggleAiVoiceInput);
        BindButtonOnce(aiKeyboardButton, FocusAiPromptInput);
        BindButtonOnce(aiVoiceAutoPlanButton, ToggleAiVoiceAutoPlan);
        BindClipEditButtons();
        BindParameterPickerButtons();
        BindParameterBrowserRowButtons();
        BindTrackLaneButtons();
        EnsureControllerLineClipboardControls();
        BindAiPromptInput();
        BindParameterIdInput();
        BindParameterSearchInput();
        BindParameterBrowserSearchInput();
        BindPreviewTimeInput();
        BindDirectTextEntryInputs();

        if (parameterIdInput != null && string.IsNullOrWhiteSpace(parameterIdInput.text))
        {
            parameterIdInput.SetTextWithoutNotify("transform.scale");
        }

        if (minValueInput != null && string.IsNullOrWhiteSpace(minValueInput.text))
        {
            minValueInput.SetTextWithoutNotify("1");
        }

        if (maxValueInput != null && string.IsNullOrWhiteSpace(maxValueInput.text))
        {
            maxValueInput.SetTextWithoutNotify("1.5");
        }

        if (durationInput != null && string.IsNullOrWhiteSpace(durationInput.text))
        {
            durationInput.SetTextWithoutNotify(5f.ToString("0.###", CultureInfo.InvariantCulture));
        }

        if (previewTimeInput != null && string.IsNullOrWhiteSpace(previewTimeInput.text))
        {
            previewTimeInput.SetTextWithoutNotify("0");
        }

        if (curveTimeInput != null && string.IsNullOrWhiteSpace(curveTimeInput.text))
        {
            curveTimeInput.SetTextWithoutNotify((ReadDuration() * 0.5f).ToString("0.###", CultureInfo.InvariantCulture));
        }

        if (curveValueInput != null && string.IsNullOrWhiteSpace(curveValueInput.text))
        {
            curveValueInput.SetTextWithoutNotify("1");
        }

        if (voiceCommandInput != null && string.IsNullOrWhiteSpace(voiceCommandInput.text))
        {
            voiceCommandInput.SetTextWithoutNotify("{\"action\":\"add_track\",\"target\":\"selected_object\",\"parameterId\":\"transform.scale\",\"durationSeconds\":5,\"loopMode\":1,\"curvePreset\":3,\"minValue\":1,\"maxValue\":1.5}");
        }

        if (automationPresetGroupInput != null && string.IsNullOrWhiteSpace(automationPresetGroupInput.text))
        {
            automationPresetGroupInput.SetTextWithoutNotify("Favorites");
        }

        if (automationPresetSubgroupInput != null && string.IsNullOrWhiteSpace(automationPresetSubgroupInput.text))
        {
            automationPresetSubgroupInput.SetTextWithoutNotify("General");
        }

        suppressConflictWarnings = PlayerPrefs.GetInt(SuppressConflictWarningsKey, 0) != 0;
        suppressTargetChangeWarnings = PlayerPrefs.GetInt(SuppressTargetChangeWarningsKey, 0) != 0;
        UpdateConflictDontShowLabel();
        UpdateTargetChangeDontShowLabel();
        HideConflictModal();
        HideTargetChangeModal();
        SetVisible(startVisible);
        SetParameterBrowserVisible(false);
        UpdatePreviewTransportUi(false, false, null);
        UpdateReadout("Automation ready.");
    }
    private void BindPreviewTimeInput()
    {
        if (previewTimeInput == null)
        {
            return;
        }

        previewTimeInput.onEndEdit.RemoveListener(OnPreviewTimeInputEndEdit);
        previewTimeInput.onEndEdit.AddListener(OnPreviewTimeInputEndEdit);
    }

    private void OnPreviewTimeInputEndEdit(string _)
    {
        float fallback = ResolveCurrentPreviewSequenceSeconds();
        float requested = ReadFloat(previewTimeInput, fallback);
        if (TrySeekPreviewTime(requested, false, out string message))
        {
            UpdateReadout(message);
        }
        else
        {
            UpdateReadout(message);
        }
    }

    private void BindParameterSearchInput()
    {
        if (parameterSearchInput == null)
        {
            return;
        }

        parameterSearchInput.onValueChanged.RemoveListener(OnParameterSearchChanged);
        parameterSearchInput.onValueChanged.AddListener(OnParameterSearchChanged);
        parameterSearchQuery = parameterSearchInput.text?.Trim() ?? string.Empty;
    }

    private void BindParameterIdInput()
    {
        if (parameterIdInput == null)
        {
            return;
        }

        var image = parameterIdInput.GetComponent<Image>();
        if (image != null)
        {
            image.raycastTarget = true;
            parameterIdInput.targetGraphic = image;
        }

        var trigger = parameterIdInput.GetComponent<EventTrigger>();
        if (trigger == null)
        {
            trigger = parameterIdInput.gameObject.AddComponent<EventTrigger>();
        }

        var clickEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
        clickEntry.callback.AddListener(_ => OpenParameterBrowserForFocusedParameterInput());
        trigger.triggers.Add(clickEntry);
    }

    private void BindParameterBrowserSearchInput()
    {
        if (parameterBrowserSearchInput == null)
        {
            return;
        }

        ConfigureDirectTextEntryFocus(parameterBrowserSearchInput);
        parameterBrowserSearchInput.onValueChanged.RemoveListener(OnParameterBrowserSearchChanged);
        parameterBrowserSearchInput.onValueChanged.AddListener(OnParameterBrowserSearchChanged);
        parameterBrowserSearchQuery = parameterBrowserSearchInput.text?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Hooks the AI prompt field's focus, selection and text events.
    /// </summary>
    private void BindAiPromptInput()
    {
        if (aiPromptInput == null)
        {
            return;
        }

        ConfigureDirectPromptFocus(aiPromptInput);
        aiPromptInput.onSelect.RemoveListener(OnAiPromptSelected);
        aiPromptInput.onSelect.AddListener(OnAiPromptSelected);
        aiPromptInput.onDeselect.RemoveListener(OnAiPromptDeselected);
        aiPromptInput.onDeselect.AddListener(OnAiPromptDeselected);
        aiPromptInput.onValueChanged.RemoveListener(OnAiPromptValueChanged);
        aiPromptInput.onValueChanged.AddListener(OnAiPromptValueChanged);
    }

    /// <summary>
    /// Makes the prompt field's own Image the raycast and Selectable target, and adds
    /// pointer-down and click triggers that request text entry for the AI prompt.
    /// </summary>
    private void ConfigureDirectPromptFocus(TMP_InputField input)
    {
        if (input == null)
        {
            return;
        }

        input.interactable = true;
        input.readOnly = false;
        input.onValidateInput = ValidateAiPromptDirectInput;

        if (input.textComponent != null)
        {
            input.textComponent.raycastTarget = false;
        }

        if (input.placeholder != null)
        {
            input.placeholder.raycastTarget = false;
        }

        var image = input.GetComponent<Image>();
        if (image != null)
        {
            image.raycastTarget = true;
            input.targetGraphic = image;
        }

        var trigger = input.GetComponent<EventTrigger>();
        if (trigger == null)
        {
            trigger = input.gameObject.AddComponent<EventTrigger>();
        }

        trigger.triggers.Clear();
        var pointerEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
        pointerEntry.callback.AddListener(_ => RequestAiPromptInputFocus(FirstRunSetupController.IsControllerRuntime()));
        trigger.triggers.Add(pointerEntry);
        var clickEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
        clickEntry.callback.AddListener(_ => RequestAiPromptInputFocus(FirstRunSetupController.IsControllerRuntime()));
        trigger.triggers.Add(clickEntry);
    }

    private void BindDirectTextEntryInputs()
    {
        ConfigureDirectTextEntryFocus(parameterSearchInput);
        ConfigureDirectTextEntryFocus(parameterBrowserSearchInput);
        ConfigureDirectTextEntryFocus(minValueInput);
        ConfigureDirectTextEntryFocus(maxValueInput);
        ConfigureDirectTextEntryFocus(durationInput);
        ConfigureDirectTextEntryFocus(previewTimeInput);
        ConfigureDirectTextEntryFocus(curveTimeInput);
        ConfigureDirectTextEntryFocus(curveValueInput);
        ConfigureDirectTextEntryFocus(voiceCommandInput);
        ConfigureDirectTextEntryFocus(automationPresetNameInput);
        ConfigureDirectTextEntryFocus(automationPresetGroupInput);
        ConfigureDirectTextEntryFocus(automationPresetSubgroupInput);
        ConfigureDirectTextEntryFocus(aiEndpointInput);
        ConfigureDirectTextEntryFocus(aiModelInput);
        ConfigureDirectTextEntryFocus(aiApiKeyInput);
    }

    private void ConfigureDirectTextEntryFocus(TMP_InputField input)
    {
        if (input == null || input == parameterIdInput || input == aiPromptInput)
        {
            return;
        }

        var image = input.GetComponent<Image>();
        if (image != null)
        {
            image.raycastTarget = true;
            input.targetGraphic = image;
        }

        input.interactable = true;
        input.readOnly = false;
        input.shouldHideMobileInput = true;
        if (input.textComponent != null)
        {
            input.textComponent.raycastTarget = false;
        }

        if (input.placeholder != null)
        {
            input.placeholder.raycastTarget = false;
        }

        input.onSelect.RemoveListener(OnDirectTextInputSelected);
        input.onSelect.AddListener(OnDirectTextInputSelected);
        input.onDeselect.RemoveListener(OnDirectTextInputDeselected);
        input.onDeselect.AddListener(OnDirectTextInputDeselected);

        var trigger = input.GetComponent<EventTrigger>();
        if (trigger == null)
        {
            trigger = input.gameObject.AddComponent<EventTrigger>();
        }

        trigger.triggers.Clear();
        var pointerEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
        pointerEntry.callback.AddListener(_ => RequestTextInputFocus(input, FirstRunSetupController.IsControllerRuntime()));
        trigger.triggers.Add(pointerEntry);
        var clickEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
        clickEntry.callback.AddListener(_ => RequestTextInputFocus(input, FirstRunSetupController.IsControllerRuntime()));
        trigger.triggers.Add(clickEntry);
    }
}
