/*
 * Edits text fields and the AI prompt by reading raw keyboard input each frame, and also drives
 * panel visibility, the AI assistant surface, voice dictation toggling and line clipboard
 * shortcuts. Each frame, Update polls the voice provider and then runs direct text capture, AI
 * prompt capture, clipboard shortcuts, the toggle key and the target selection check, in that
 * order. Text capture does not leave typing to the field: it reads Input.inputString and key
 * presses, splices the text around the resolved selection, and writes it back without
 * notification. activeDirectTextInput with its last-seen text, aiPromptKeyboardCaptureActive and
 * aiAssistantOpen are the shared state that decides which field gets the keys. AI prompt focus is
 * normally deferred by one frame through a coroutine whose handle is kept so it can be cancelled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// Makes the field fully editable and visible, selects and activates it, and puts the caret at
    /// the end with nothing selected. It records the field for direct capture unless it is the AI
    /// prompt or parameter id field.
    /// </summary>
    void RequestTextInputFocus(TMP_InputField input, bool openOnscreenKeyboard)
    {
        if (input == null)
        {
            return;
        }

        EnsureTextEntryEventSystem();
        input.interactable = true;
        input.readOnly = false;
        input.gameObject.SetActive(true);
        if (input.textViewport != null)
        {
            input.textViewport.gameObject.SetActive(true);
        }

        if (input.textComponent != null)
        {
            input.textComponent.gameObject.SetActive(true);
        }

        if (input.placeholder != null)
        {
            // The placeholder is shown only while the text is empty, so a field that already has
            // text hides it.
            input.placeholder.gameObject.SetActive(string.IsNullOrEmpty(input.text));
        }

        if (EventSystem.current != null)
        {
            // Clearing the selection before selecting the field again makes the new selection take
            // effect even when the field was already the selected object.
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(input.gameObject);
        }

        input.Select();
        input.ActivateInputField();
        UiPointerGuard.ForceTextInputFocus(input);

        // The AI prompt and parameter id fields are not tracked here: the prompt has its own
        // capture path and the parameter id field is excluded from direct capture. Both branches
        // reset the last-seen text, so a stale value is never compared against the new field.
        if (input != aiPromptInput && input != parameterIdInput)
        {
            activeDirectTextInput = input;
            activeDirectTextInputLastText = input.text ?? string.Empty;
        }
        else
        {
            activeDirectTextInput = null;
            activeDirectTextInputLastText = string.Empty;
        }
        // With text "abc" the caret, anchor and focus all become 3, which collapses any selection
        // at the end.
        input.caretPosition = input.text?.Length ?? 0;
        input.selectionAnchorPosition = input.caretPosition;
        input.selectionFocusPosition = input.caretPosition;
        input.MoveTextEnd(false);
        // The on-screen keyboard is requested only when the caller asks for it and the controller
        // runtime is active. A missing VrQuickMenuController is skipped through the
        // null-conditional call.
        if (openOnscreenKeyboard && FirstRunSetupController.IsControllerRuntime())
        {
            FindFirstObjectByType<VrQuickMenuController>(FindObjectsInactive.Include)?.TryOpenTextKeyboardForExternalInput(input);
        }

        // The frame is consumed after focus has been fully applied.
        UiInputGate.ConsumeCurrentFrame();
    }

    void OnDirectTextInputSelected(string _)
    {
        // The string argument is ignored and the field is taken from the EventSystem selection, so
        // one handler can serve several fields.
        var input = ResolveCurrentSelectedInputField();
        if (input == null || input == parameterIdInput || input == aiPromptInput)
        {
            return;
        }

        input.interactable = true;
        input.readOnly = false;
        activeDirectTextInput = input;
        activeDirectTextInputLastText = input.text ?? string.Empty;
        UiPointerGuard.ForceTextInputFocus(input);
        UiInputGate.ConsumeCurrentFrame();
    }

    /// <summary>
    /// Tracking is dropped only when no editable panel field remains selected, so moving focus
    /// straight from one panel field to another keeps capture alive.
    /// </summary>
    void OnDirectTextInputDeselected(string _)
    {
        if (!IsAnyPanelTextInputFocused())
        {
            activeDirectTextInput = null;
            activeDirectTextInputLastText = string.Empty;
            UiPointerGuard.ClearForcedTextInputFocus(null);
        }
    }

    /// <summary>
    /// Returns the input field on the selected object, or on an ancestor of it (inactive ones
    /// included), so a selection that lands on a child of the field still resolves. Returns null
    /// when there is no EventSystem or nothing is selected.
    /// </summary>
    TMP_InputField ResolveCurrentSelectedInputField()
    {
        var eventSystem = EventSystem.current;
        if (eventSystem == null || eventSystem.currentSelectedGameObject == null)
        {
            return null;
        }

        return eventSystem.currentSelectedGameObject.GetComponent<TMP_InputField>()
               ?? eventSystem.currentSelectedGameObject.GetComponentInParent<TMP_InputField>(true);
    }

    /// <summary>
    /// A field counts only when it is active, interactable and writable. When panelRoot is null,
    /// any such field in the scene counts, not just ones under the panel.
    /// </summary>
    bool IsAnyPanelTextInputFocused()
    {
        var eventSystem = EventSystem.current;
        if (eventSystem == null || eventSystem.currentSelectedGameObject == null)
        {
            return false;
        }

        var input = ResolveCurrentSelectedInputField();
        return input != null &&
               input.gameObject.activeInHierarchy &&
               input.interactable &&
               !input.readOnly &&
               (panelRoot == null || input.transform.IsChildOf(panelRoot));
    }

    /// <summary>
    /// Selecting the prompt clears direct capture so the two capture paths never edit at the same
    /// time, and it arms prompt capture.
    /// </summary>
    void OnAiPromptSelected(string _)
    {
        activeDirectTextInput = null;
        activeDirectTextInputLastText = string.Empty;
        aiPromptKeyboardCaptureActive = true;
        UiPointerGuard.ForceTextInputFocus(aiPromptInput);
        UpdateAiPromptHelp("Prompt selected. Type or paste an edit, automation, save/load, or render request.");
    }

    void OnAiPromptDeselected(string _)
    {
        aiPromptKeyboardCaptureActive = false;
        UiPointerGuard.ClearForcedTextInputFocus(aiPromptInput);
    }

    /// <summary>
    /// Any change to the prompt discards the pending plan, so Apply can no longer act on a preview
    /// built from earlier text. A null or empty value reports 0 chars and shows the empty-prompt
    /// help.
    /// </summary>
    void OnAiPromptValueChanged(string value)
    {
        var length = string.IsNullOrEmpty(value) ? 0 : value.Length;
        UpdateAiPromptHelp(length > 0
            ? $"Prompt ready ({length} chars). Generate Plan previews it; Apply confirms it."
            : "Prompt empty. Type or dictate a selected-object command. Paste also works.");
        pendingAiPlan = null;
        UpdateAiCommandButtons();
    }

    /// <summary>
    /// Text capture runs before the shortcut and toggle checks, and the toggle key is ignored while
    /// a text field has focus, so typing that key's letter does not close the panel.
    /// </summary>
    void Update()
    {
        PollAiVoiceProvider();
        HandleDirectTextInputKeyboardCapture();
        HandleAiPromptKeyboardCapture();
        HandleLineClipboardKeyboardShortcuts();
        if (toggleKey != KeyCode.None && !UiPointerGuard.IsTextInputFocused() && Input.GetKeyDown(toggleKey))
        {
            TogglePanel();
        }

        CheckAutomationTargetSelectionChange();
    }

    /// <summary>
    /// The transport UI is refreshed only while the visual clock runs or the player is playing, so
    /// it stays idle at other times.
    /// </summary>
    void LateUpdate()
    {
        if (previewTransportVisualClockRunning || (automationPlayer != null && automationPlayer.IsPlaying))
        {
            UpdatePreviewTransportUi();
        }
    }

    void OnEnable()
    {
        SubscribeToPlayer();
    }

    /// <summary>
    /// Voice input stops when the object is disabled. The ParameterApplied handler is removed only
    /// when the flag says it was added, and the flag is then reset either way.
    /// </summary>
    void OnDisable()
    {
        StopAiVoiceInput();

        if (automationPlayer != null && subscribedToPlayer)
        {
            automationPlayer.ParameterApplied -= OnParameterApplied;
        }

        subscribedToPlayer = false;
    }

    /// <summary>
    /// The voice provider is disposed once and nulled, so a second call does nothing.
    /// </summary>
    void OnDestroy()
    {
        if (aiVoiceTextProvider != null)
        {
            aiVoiceTextProvider.Dispose();
            aiVoiceTextProvider = null;
        }
    }

    /// <summary>
    /// An alpha at or below 0.001 counts as hidden. With no panelGroup the panel always counts as
    /// hidden, so this call always shows it. Showing captures the selected object; hiding closes
    /// the target-change modal.
    /// </summary>
    public void TogglePanel()
    {
        var showing = panelGroup == null || panelGroup.alpha <= 0.001f;
        SetVisible(showing);
        if (showing)
        {
            CaptureSelectedObject();
        }
        else
        {
            HideTargetChangeModal();
        }
    }

    /// <summary>
    /// Shortcuts are ignored while the panel is hidden, a text field has focus, the AI surface is
    /// open or the parameter browser is open, so Ctrl+C and Ctrl+V there reach the text or the
    /// modal instead.
    /// </summary>
    void HandleLineClipboardKeyboardShortcuts()
    {
        if (!IsVisible || IsTextInputFocused() || IsAiCommandSurfaceVisible() || IsParameterBrowserVisible())
        {
            return;
        }

        // Control and Command are treated alike, so the same shortcuts work on Windows and macOS
        // keyboards.
        var control = Input.GetKey(KeyCode.LeftControl)
                      || Input.GetKey(KeyCode.RightControl)
                      || Input.GetKey(KeyCode.LeftCommand)
                      || Input.GetKey(KeyCode.RightCommand);
        if (!control)
        {
            return;
        }

        // C is checked first, so pressing C and V in the same frame copies. Ctrl+V pastes into the
        // selected track and Ctrl+Shift+V pastes as a new track.
        if (Input.GetKeyDown(KeyCode.C))
        {
            RunLineClipboardShortcut(false, false);
        }
        else if (Input.GetKeyDown(KeyCode.V))
        {
            var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            RunLineClipboardShortcut(true, shift);
        }
    }

    static bool IsTextInputFocused()
    {
        return UiPointerGuard.IsTextInputFocused();
    }
    bool IsAiCommandSurfaceVisible()
    {
        return aiAssistantOpen &&
               runtimeAiCommandControlsRoot != null &&
               runtimeAiCommandControlsRoot.gameObject.activeInHierarchy;
    }

    bool IsParameterBrowserVisible()
    {
        return parameterBrowserModalRoot != null && parameterBrowserModalRoot.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// The reason is shown whether the action succeeds or fails, and the action menus are hidden
    /// after either outcome.
    /// </summary>
    void RunLineClipboardShortcut(bool paste, bool pasteAsNew)
    {
        if (TryHandleLineClipboardShortcut(paste, pasteAsNew, out var reason))
        {
            UpdateReadout(reason);
        }
        else
        {
            UpdateReadout(reason);
        }

        HideAutomationActionMenus();
    }

    /// <summary>
    /// pasteAsNew takes precedence over paste, so (true, true) and (false, true) both paste as new,
    /// while (false, false) copies.
    /// </summary>
    public bool TryHandleLineClipboardShortcut(bool paste, bool pasteAsNew, out string reason)
    {
        if (pasteAsNew)
        {
            return TryPasteTrackAsNew(out reason);
        }

        if (paste)
        {
            return TryPasteTrackIntoSelected(out reason);
        }

        return TryCopySelectedTrackToClipboard(out reason);
    }

    public void OpenForSelectedObject()
    {
        SetVisible(true);
        CaptureSelectedObject();
    }

    public void ShowAiAssistantForSelectedObject()
    {
        ShowAiAssistantForSelectedObjectFrom("Object Automation", "Create or edit selected-object automation tracks, timing, curves, presets, and playback.");
    }

    public void ShowAiAssistantForEditObjects()
    {
        ShowAiAssistantForSelectedObjectFrom("Edit Objects", "Edit selected-object visibility, colors, effects, vertices, faces, edges, motion, presets, and automation handoff.");
    }

    /// <summary>
    /// The order matters: the source label is set first so the context text is ready, the panel is
    /// opened and the controls are built before they are shown, and the prompt is focused only
    /// outside the controller runtime, where the on-screen keyboard is used instead.
    /// </summary>
    public void ShowAiAssistantForSelectedObjectFrom(string sourceLabel, string sourceDetail)
    {
        SetAiAssistantSource(sourceLabel, sourceDetail);
        OpenForSelectedObject();
        EnsureRuntimeAiCommandControls();
        aiAssistantOpen = true;
        SetAiAssistantControlsVisible(true);
        if (!FirstRunSetupController.IsControllerRuntime())
        {
            RequestAiPromptInputFocus(openOnscreenKeyboard: false);
        }
        UpdateAiPlanPreview(pendingAiPlan, "AI Assistant ready. Use a quick action or describe an edit, shape, save/load, or automation request.");
        UpdateReadout("AI Assistant ready. Click directly in the prompt to type or paste; use Mic or Open Keyboard when needed.");
    }

    /// <summary>
    /// A blank or whitespace label falls back to "Object Automation" and a blank detail falls back
    /// to a generic description. Both are trimmed before the context text is refreshed.
    /// </summary>
    void SetAiAssistantSource(string sourceLabel, string sourceDetail)
    {
        aiAssistantSourceLabel = string.IsNullOrWhiteSpace(sourceLabel) ? "Object Automation" : sourceLabel.Trim();
        aiAssistantSourceDetail = string.IsNullOrWhiteSpace(sourceDetail)
            ? "Describe a selected-object edit or automation request, then preview and apply it."
            : sourceDetail.Trim();
        RefreshAiAssistantContext();
    }

    void RefreshAiAssistantContext()
    {
        if (aiAssistantTitleText != null)
        {
            aiAssistantTitleText.text = aiAssistantSourceLabel + " AI Command Surface";
        }

        if (aiAssistantContextText != null)
        {
            aiAssistantContextText.text = aiAssistantSourceLabel + ": " + aiAssistantSourceDetail;
        }

        // Help text is filled in only when it is empty, so a more specific message that is already
        // showing is not overwritten.
        if (aiPromptHelpText != null && string.IsNullOrWhiteSpace(aiPromptHelpText.text))
        {
            UpdateAiPromptHelp("Type or dictate a selected-object command. Paste also works; Generate Plan previews it.");
        }
    }

    void UpdateAiPromptHelp(string message)
    {
        if (aiPromptHelpText != null)
        {
            aiPromptHelpText.text = message;
        }
    }

    /// <summary>
    /// Hiding tears down everything tied to text entry, voice and modals before the visuals change,
    /// so no focus or capture survives a hidden panel. The scrim and AI controls are shown only
    /// when the panel is visible and the assistant is open.
    /// </summary>
    public void SetVisible(bool visible)
    {
        if (!visible)
        {
            CancelPendingAiPromptFocus();
            StopAiVoiceInput();
            aiPromptKeyboardCaptureActive = false;
            UiPointerGuard.ClearForcedTextInputFocus(aiPromptInput);
            DeactivatePanelInputsAndSelection();
            aiAssistantOpen = false;
            HideConflictModal();
            HideTargetChangeModal();
            ClearPendingTargetChange(true);
        }

        if (runtimeAiModalScrim != null)
        {
            runtimeAiModalScrim.gameObject.SetActive(visible && aiAssistantOpen);
        }

        if (runtimeAiCommandControlsRoot != null)
        {
            runtimeAiCommandControlsRoot.gameObject.SetActive(visible && aiAssistantOpen);
        }

        // With no CanvasGroup the whole GameObject is toggled, which also runs OnDisable or
        // OnEnable. With a CanvasGroup the object stays active and only alpha, interaction and
        // raycast blocking change.
        if (panelGroup == null)
        {
            gameObject.SetActive(visible);
            return;
        }

        panelGroup.alpha = visible ? 1f : 0f;
        panelGroup.interactable = visible;
        panelGroup.blocksRaycasts = visible;
    }

    /// <summary>
    /// Closing mirrors the AI part of hiding the panel (pending focus, voice, capture flag and
    /// forced focus) but leaves the panel itself visible.
    /// </summary>
    public void CloseAiAssistant()
    {
        CancelPendingAiPromptFocus();
        StopAiVoiceInput();
        aiPromptKeyboardCaptureActive = false;
        UiPointerGuard.ClearForcedTextInputFocus(aiPromptInput);
        aiAssistantOpen = false;
        SetAiAssistantControlsVisible(false);
        UpdateReadout("AI Assistant closed.");
    }

    public void ToggleAiProviderSettings()
    {
        aiProviderSettingsOpen = !aiProviderSettingsOpen;
        RefreshAiProviderSettingsVisibility();
        UpdateReadout(aiProviderSettingsOpen ? "AI provider settings shown." : "AI provider settings hidden.");
    }

    /// <summary>
    /// This does nothing until the command controls exist. When showing, the scrim is moved to the
    /// last sibling first and the controls after it, so the controls draw above the scrim, which
    /// draws above the rest of the canvas.
    /// </summary>
    void SetAiAssistantControlsVisible(bool visible)
    {
        if (runtimeAiCommandControlsRoot == null)
        {
            return;
        }

        if (visible)
        {
            EnsureRuntimeAiModalScrim();
        }

        if (runtimeAiModalScrim != null)
        {
            runtimeAiModalScrim.gameObject.SetActive(visible);
            if (visible)
            {
                runtimeAiModalScrim.SetAsLastSibling();
            }
        }

        runtimeAiCommandControlsRoot.gameObject.SetActive(visible);
        if (visible)
        {
            runtimeAiCommandControlsRoot.SetAsLastSibling();
            RefreshAiProviderSettingsVisibility();
            RefreshAiVoiceControls();
            RefreshAiAssistantContext();
        }
        else
        {
            // Hiding the controls also clears panel inputs and selection, so a field inside them
            // cannot keep focus.
            DeactivatePanelInputsAndSelection();
        }
    }

    void RefreshAiProviderSettingsVisibility()
    {
        if (runtimeAiProviderRow != null)
        {
            runtimeAiProviderRow.gameObject.SetActive(aiProviderSettingsOpen);
        }

        SetButtonLabel(aiSettingsToggleButton, aiProviderSettingsOpen ? "Hide Key Settings" : "Key Settings");

        if (runtimeAiCommandControlsRoot != null)
        {
            // The root is 56 units taller while the provider row is shown. The anchored position
            // is reset to (0, -20) on every refresh.
            var height = aiProviderSettingsOpen ? 792f : 736f;
            runtimeAiCommandControlsRoot.sizeDelta = new Vector2(runtimeAiCommandControlsRoot.sizeDelta.x, height);
            runtimeAiCommandControlsRoot.anchoredPosition = new Vector2(0f, -20f);
        }
    }

    /// <summary>
    /// There are three early exits: no provider, a provider that reports itself unavailable, and a
    /// provider that is already listening, in which case this call acts as a stop toggle.
    /// </summary>
    void ToggleAiVoiceInput()
    {
        EnsureRuntimeAiCommandControls();
        EnsureAiVoiceProvider();
        if (aiVoiceTextProvider == null)
        {
            SetAiVoiceStatus("Mic unavailable: no voice provider configured.");
            UpdateAiPromptHelp("Dictation unavailable: no voice provider is configured. Type or paste in the prompt instead.");
            return;
        }

        if (!aiVoiceTextProvider.IsAvailable)
        {
            SetAiVoiceStatus("Mic unavailable (" + aiVoiceTextProvider.ProviderName + "): " + aiVoiceTextProvider.LastError);
            UpdateReadout("AI mic unavailable: " + aiVoiceTextProvider.LastError);
            UpdateAiPromptHelp("Dictation unavailable on this platform/session. Type or paste in the prompt instead.");
            RefreshAiVoiceControls();
            return;
        }

        if (aiVoiceTextProvider.IsListening)
        {
            StopAiVoiceInput();
            SetAiVoiceStatus("Mic stopped. Dictation stays in the AI prompt.");
            UpdateAiPromptHelp("Dictation stopped. Edit the prompt, then Generate Plan or Apply a preview.");
            return;
        }

        // The prompt text, trimmed at the end, is kept as the base for dictation, and partial text
        // starts empty before listening begins.
        aiVoiceBaseText = aiPromptInput != null ? aiPromptInput.text.TrimEnd() : string.Empty;
        aiVoicePartialText = string.Empty;
        aiVoiceTextProvider.StartListening();
        // IsListening is checked again after StartListening because starting can fail, and
        // LastError is then shown to the user.
        if (aiVoiceTextProvider.IsListening)
        {
            SetAiVoiceStatus("Listening with " + aiVoiceTextProvider.ProviderName + ". Speak an AI command.");
            UpdateReadout("AI mic listening. Dictation is inserted into the prompt field.");
            UpdateAiPromptHelp("Dictation active. Speak naturally; final text is inserted into the prompt.");
        }
        else
        {
            SetAiVoiceStatus("Mic did not start: " + aiVoiceTextProvider.LastError);
            UpdateReadout("AI mic did not start: " + aiVoiceTextProvider.LastError);
            UpdateAiPromptHelp("Dictation did not start. Type or paste in the prompt instead.");
        }

        RefreshAiVoiceControls();
    }

    /// <summary>
    /// This only flips the flag and updates the status, help, readout and voice controls.
    /// </summary>
    void ToggleAiVoiceAutoPlan()
    {
        aiVoiceAutoPlanEnabled = !aiVoiceAutoPlanEnabled;
        SetAiVoiceStatus(aiVoiceAutoPlanEnabled
            ? "Voice preview on: final dictation generates a preview plan. Press Apply to run it."
            : "Voice preview off: final dictation stays in the prompt until Generate Plan is pressed.");
        UpdateAiPromptHelp(aiVoiceAutoPlanEnabled
            ? "Voice preview is on. Final dictation creates a preview; Apply is still manual."
            : "Voice preview is off. Dictation fills the prompt; press Generate Plan when ready.");
        UpdateReadout(aiVoiceAutoPlanEnabled ? "Voice preview enabled." : "Voice preview disabled.");
        RefreshAiVoiceControls();
    }

    public void FocusAiPromptInput()
    {
        RequestAiPromptInputFocus(openOnscreenKeyboard: true);
    }

    public void FocusAiPromptTypingInput()
    {
        RequestAiPromptInputFocus(openOnscreenKeyboard: false);
    }

    /// <summary>
    /// Any earlier pending focus is cancelled first, so only one deferred focus can run. Coroutines
    /// need an active and enabled component, so an inactive panel focuses immediately instead.
    /// </summary>
    void RequestAiPromptInputFocus(bool openOnscreenKeyboard)
    {
        CancelPendingAiPromptFocus();
        activeDirectTextInput = null;
        activeDirectTextInputLastText = string.Empty;
        if (isActiveAndEnabled)
        {
            pendingAiPromptFocusCoroutine = StartCoroutine(FocusAiPromptInputAfterClickFrame(openOnscreenKeyboard));
            return;
        }

        FocusAiPromptInputImmediate(openOnscreenKeyboard);
    }

    IEnumerator FocusAiPromptInputAfterClickFrame(bool openOnscreenKeyboard)
    {
        // Waiting one frame lets the click that asked for focus finish, and forcing a canvas
        // update lays out the newly shown controls before the field is focused.
        yield return null;
        Canvas.ForceUpdateCanvases();
        FocusAiPromptInputImmediate(openOnscreenKeyboard);
        pendingAiPromptFocusCoroutine = null;
    }

    void CancelPendingAiPromptFocus()
    {
        if (pendingAiPromptFocusCoroutine == null)
        {
            return;
        }

        StopCoroutine(pendingAiPromptFocusCoroutine);
        pendingAiPromptFocusCoroutine = null;
    }

    /// <summary>
    /// Returns '\0' for every character; as a TMP_InputField validation callback, that value drops
    /// the typed character.
    /// </summary>
    static char ValidateAiPromptDirectInput(string text, int charIndex, char addedChar)
    {
        return '\0';
    }

    /// <summary>
    /// Types into the tracked panel field by hand: paste, select-all, Backspace, Delete and
    /// printable characters are applied to the text, and listeners are notified once at the end of
    /// the frame.
    /// </summary>
    void HandleDirectTextInputKeyboardCapture()
    {
        if (!TryResolveDirectTextInputCapture(out var input))
        {
            return;
        }

        UiPointerGuard.ForceTextInputFocus(input);
        UiInputGate.ConsumeCurrentFrame();

        var current = input.text ?? string.Empty;
        // If the text has changed since the last recorded value, the change came from outside this
        // pass. The new value is recorded and the keys are not applied this frame, so the same
        // keystrokes are not added on top of it.
        if (!string.Equals(current, activeDirectTextInputLastText, StringComparison.Ordinal))
        {
            activeDirectTextInputLastText = current;
            return;
        }

        var changed = false;
        var controlDown = Input.GetKey(KeyCode.LeftControl)
                          || Input.GetKey(KeyCode.RightControl)
                          || Input.GetKey(KeyCode.LeftCommand)
                          || Input.GetKey(KeyCode.RightCommand);
        if (controlDown && Input.GetKeyDown(KeyCode.V))
        {
            var clipboard = GUIUtility.systemCopyBuffer;
            if (!string.IsNullOrEmpty(clipboard))
            {
                changed |= InsertTextInputText(input, clipboard);
            }
        }

        // Select-all only moves the selection and caret, so it does not count as a change and
        // raises no notification.
        if (controlDown && Input.GetKeyDown(KeyCode.A))
        {
            var length = input.text?.Length ?? 0;
            input.selectionAnchorPosition = 0;
            input.selectionFocusPosition = length;
            input.caretPosition = length;
        }

        // Backspace and Delete are handled only without a modifier, and their characters are
        // skipped in inputString below, so each press deletes once.
        if (!controlDown && Input.GetKeyDown(KeyCode.Backspace))
        {
            changed |= DeleteTextInputSelectionOrPreviousCharacter(input);
        }

        if (!controlDown && Input.GetKeyDown(KeyCode.Delete))
        {
            changed |= DeleteTextInputSelectionOrNextCharacter(input);
        }

        var typed = Input.inputString;
        if (!string.IsNullOrEmpty(typed))
        {
            for (var index = 0; index < typed.Length; index++)
            {
                var ch = typed[index];
                if (ch == '\b' || ch == '\u007F')
                {
                    continue;
                }

                if (ch == '\r')
                {
                    // Enter becomes a newline only in multi-line fields. Otherwise it becomes
                    // '\0', which the check below drops, so Enter inserts nothing in single-line
                    // fields.
                    ch = input.lineType == TMP_InputField.LineType.MultiLineNewline ? '\n' : '\0';
                }

                // Printable characters are kept along with newline and tab; other control
                // characters are dropped.
                if (ch != '\0' && (!char.IsControl(ch) || ch == '\n' || ch == '\t'))
                {
                    changed |= InsertTextInputText(input, ch.ToString());
                }
            }
        }

        // The last-seen text is updated so next frame's comparison matches, and onValueChanged is
        // raised once with the final text because the edits were written without notification.
        if (changed)
        {
            activeDirectTextInputLastText = input.text ?? string.Empty;
            input.ActivateInputField();
            input.onValueChanged.Invoke(input.text);
            UiInputGate.ConsumeCurrentFrame();
        }
    }

    /// <summary>
    /// The tracked field is preferred and the EventSystem selection is the fallback. Whenever the
    /// result is rejected, tracking is cleared, so a hidden, read-only, excluded or out-of-panel
    /// field stops receiving keys.
    /// </summary>
    bool TryResolveDirectTextInputCapture(out TMP_InputField input)
    {
        input = activeDirectTextInput != null ? activeDirectTextInput : ResolveCurrentSelectedInputField();
        if (input == null ||
            input == aiPromptInput ||
            input == parameterIdInput ||
            !input.gameObject.activeInHierarchy ||
            !input.interactable ||
            input.readOnly ||
            (panelRoot != null && !input.transform.IsChildOf(panelRoot)))
        {
            activeDirectTextInput = null;
            activeDirectTextInputLastText = string.Empty;
            return false;
        }

        var eventSystem = EventSystem.current;
        // The field must still be focused or be the selected object; otherwise capture ends even
        // if the field itself is valid.
        var selected = input.isFocused ||
                       (eventSystem != null && eventSystem.currentSelectedGameObject == input.gameObject);
        if (!selected)
        {
            activeDirectTextInput = null;
            activeDirectTextInputLastText = string.Empty;
            return false;
        }

        activeDirectTextInput = input;
        return true;
    }

    /// <summary>
    /// Replaces the selected range with the value and puts the caret after it. For "abcd" with
    /// anchor 3 and focus 1, the range is 1..3, so inserting "X" gives "aXd" with the caret at 2.
    /// Null or empty values change nothing.
    /// </summary>
    static bool InsertTextInputText(TMP_InputField input, string value)
    {
        if (input == null || string.IsNullOrEmpty(value))
        {
            return false;
        }

        var current = input.text ?? string.Empty;
        ResolveTextInputSelection(input, current, out var start, out var end);
        var updated = current.Substring(0, start) + value + current.Substring(end);
        var caret = Mathf.Clamp(start + value.Length, 0, updated.Length);
        SetTextInputTextAndCaret(input, updated, caret);
        return true;
    }

    /// <summary>
    /// With a selection, the selected range is removed. Otherwise the character before the caret is
    /// removed; for "abc" with the caret at 2 the result is "ac" with the caret at 1. At position 0
    /// nothing changes and false is returned.
    /// </summary>
    static bool DeleteTextInputSelectionOrPreviousCharacter(TMP_InputField input)
    {
        if (input == null)
        {
            return false;
        }

        var current = input.text ?? string.Empty;
        ResolveTextInputSelection(input, current, out var start, out var end);
        if (start != end)
        {
            var updated = current.Substring(0, start) + current.Substring(end);
            SetTextInputTextAndCaret(input, updated, start);
            return true;
        }

        if (start <= 0)
        {
            return false;
        }

        var next = current.Remove(start - 1, 1);
        SetTextInputTextAndCaret(input, next, start - 1);
        return true;
    }

    /// <summary>
    /// With a selection, the selected range is removed. Otherwise the character at the caret is
    /// removed and the caret stays put. At the end of the text nothing changes.
    /// </summary>
    static bool DeleteTextInputSelectionOrNextCharacter(TMP_InputField input)
    {
        if (input == null)
        {
            return false;
        }

        var current = input.text ?? string.Empty;
        ResolveTextInputSelection(input, current, out var start, out var end);
        if (start != end)
        {
            var updated = current.Substring(0, start) + current.Substring(end);
            SetTextInputTextAndCaret(input, updated, start);
            return true;
        }

        if (start >= current.Length)
        {
            return false;
        }

        var next = current.Remove(start, 1);
        SetTextInputTextAndCaret(input, next, start);
        return true;
    }

    /// <summary>
    /// Anchor and focus can be in either order when a selection is made backwards, so min and max
    /// give the range. Both ends are clamped to 0..length, so out-of-range positions cannot break
    /// the Substring calls.
    /// </summary>
    static void ResolveTextInputSelection(TMP_InputField input, string current, out int start, out int end)
    {
        var length = current?.Length ?? 0;
        start = Mathf.Clamp(Mathf.Min(input.selectionAnchorPosition, input.selectionFocusPosition), 0, length);
        end = Mathf.Clamp(Mathf.Max(input.selectionAnchorPosition, input.selectionFocusPosition), 0, length);
    }

    /// <summary>
    /// The text is written without notification so that several edits in one frame raise a single
    /// onValueChanged from the caller. The caret is clamped to the new length and the selection
    /// collapses onto it.
    /// </summary>
    static void SetTextInputTextAndCaret(TMP_InputField input, string value, int caret)
    {
        if (input == null)
        {
            return;
        }

        var safeValue = value ?? string.Empty;
        var safeCaret = Mathf.Clamp(caret, 0, safeValue.Length);
        input.SetTextWithoutNotify(safeValue);
        input.caretPosition = safeCaret;
        input.selectionAnchorPosition = safeCaret;
        input.selectionFocusPosition = safeCaret;
    }

    /// <summary>
    /// Applies the same manual editing to the AI prompt. Enter always becomes a newline here, and
    /// any change goes through OnAiPromptValueChanged, which also discards the pending plan.
    /// </summary>
    void HandleAiPromptKeyboardCapture()
    {
        if (!IsAiPromptKeyboardCaptureActive())
        {
            // When capture has ended, the flag and the forced focus are cleared once rather than
            // on every frame.
            if (aiPromptKeyboardCaptureActive)
            {
                aiPromptKeyboardCaptureActive = false;
                UiPointerGuard.ClearForcedTextInputFocus(aiPromptInput);
            }

            return;
        }

        UiPointerGuard.ForceTextInputFocus(aiPromptInput);
        UiInputGate.ConsumeCurrentFrame();

        var changed = false;
        var controlDown = Input.GetKey(KeyCode.LeftControl)
                          || Input.GetKey(KeyCode.RightControl)
                          || Input.GetKey(KeyCode.LeftCommand)
                          || Input.GetKey(KeyCode.RightCommand);
        if (controlDown && Input.GetKeyDown(KeyCode.V))
        {
            var clipboard = GUIUtility.systemCopyBuffer;
            if (!string.IsNullOrEmpty(clipboard))
            {
                changed |= InsertAiPromptText(clipboard);
            }
        }

        if (controlDown && Input.GetKeyDown(KeyCode.A))
        {
            // aiPromptInput cannot be null here, because the capture check returns false for a
            // null prompt.
            var length = aiPromptInput.text?.Length ?? 0;
            aiPromptInput.selectionAnchorPosition = 0;
            aiPromptInput.selectionFocusPosition = length;
            aiPromptInput.caretPosition = length;
        }

        if (!controlDown && Input.GetKeyDown(KeyCode.Backspace))
        {
            changed |= DeleteAiPromptSelectionOrPreviousCharacter();
        }

        if (!controlDown && Input.GetKeyDown(KeyCode.Delete))
        {
            changed |= DeleteAiPromptSelectionOrNextCharacter();
        }

        var typed = Input.inputString;
        if (!string.IsNullOrEmpty(typed))
        {
            for (var index = 0; index < typed.Length; index++)
            {
                var ch = typed[index];
                if (ch == '\b' || ch == '\u007F')
                {
                    continue;
                }

                if (ch == '\r')
                {
                    ch = '\n';
                }

                if (!char.IsControl(ch) || ch == '\n' || ch == '\t')
                {
                    changed |= InsertAiPromptText(ch.ToString());
                }
            }
        }

        if (changed)
        {
            OnAiPromptValueChanged(aiPromptInput.text);
            aiPromptInput.ActivateInputField();
            UiInputGate.ConsumeCurrentFrame();
        }
    }

    /// <summary>
    /// Any other editable panel field that is selected, apart from the parameter id field, takes
    /// priority and turns prompt capture off. Otherwise capture is on when the flag is armed, the
    /// prompt is focused or selected, or the AI command surface is simply visible.
    /// </summary>
    bool IsAiPromptKeyboardCaptureActive()
    {
        if (!aiAssistantOpen || aiPromptInput == null || !aiPromptInput.gameObject.activeInHierarchy || !aiPromptInput.interactable || aiPromptInput.readOnly)
        {
            return false;
        }

        var eventSystem = EventSystem.current;
        var selectedInputField = ResolveCurrentSelectedInputField();
        if (selectedInputField != null &&
            selectedInputField != aiPromptInput &&
            selectedInputField != parameterIdInput &&
            selectedInputField.gameObject.activeInHierarchy &&
            selectedInputField.interactable &&
            !selectedInputField.readOnly &&
            (panelRoot == null || selectedInputField.transform.IsChildOf(panelRoot)))
        {
            return false;
        }

        return aiPromptKeyboardCaptureActive ||
               aiPromptInput.isFocused ||
               (eventSystem != null && eventSystem.currentSelectedGameObject == aiPromptInput.gameObject) ||
               IsAiCommandSurfaceVisible();
    }

    /// <summary>
    /// Uses the same splice as InsertTextInputText, but through the prompt's own selection and
    /// caret helpers.
    /// </summary>
    bool InsertAiPromptText(string value)
    {
        if (aiPromptInput == null || string.IsNullOrEmpty(value))
        {
            return false;
        }

        var current = aiPromptInput.text ?? string.Empty;
        ResolveAiPromptSelection(current, out var start, out var end);
        var updated = current.Substring(0, start) + value + current.Substring(end);
        var caret = Mathf.Clamp(start + value.Length, 0, updated.Length);
        SetAiPromptTextAndCaret(updated, caret);
        return true;
    }
}
