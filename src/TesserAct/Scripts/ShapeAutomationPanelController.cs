/*
 * Drives the shape automation panel's AI prompt editing and dictation, and the building of
 * automation tracks for the selected 4D object. Prompt edits go through one helper that writes
 * text without change events and collapses the selection to a caret. Voice updates are polled from
 * a lazily created provider and merged into the prompt, with an optional preview plan on final
 * text. Track creation resolves the target runtime id, checks the parameter against the target's
 * shape, records undo and then rewrites the current clip. Shared fields such as currentClip and
 * selectedTrackIndex are updated before the track list and readout refresh.
 */
using System;
using System.Collections.Generic;
using Oculus.Interaction;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// Backspace behaviour for the prompt: a non-empty selection is removed and the caret lands at
    /// its start; otherwise the character before the caret is removed. For example, "abc" with the
    /// caret at 2 becomes "ac" with the caret at 1. Returns false when there is no input or the
    /// caret is already at 0, so the caller can tell nothing changed.
    /// </summary>
    private bool DeleteAiPromptSelectionOrPreviousCharacter()
    {
        if (aiPromptInput == null)
        {
            return false;
        }

        // Treats a null text as empty so the length and Substring calls below never see null.
        string current = aiPromptInput.text ?? string.Empty;
        ResolveAiPromptSelection(current, out int start, out int end);
        if (start != end)
        {
            string next = current.Substring(0, start) + current.Substring(end);
            SetAiPromptTextAndCaret(next, start);
            return true;
        }

        if (start <= 0)
        {
            return false;
        }

        string deleted = current.Remove(start - 1, 1);
        SetAiPromptTextAndCaret(deleted, start - 1);
        return true;
    }

    /// <summary>
    /// Forward-delete counterpart of the previous method: removes the selection, or else the
    /// character at the caret. "abc" with the caret at 1 becomes "ac" with the caret still at 1; a
    /// caret at the end returns false.
    /// </summary>
    private bool DeleteAiPromptSelectionOrNextCharacter()
    {
        if (aiPromptInput == null)
        {
            return false;
        }

        string current = aiPromptInput.text ?? string.Empty;
        ResolveAiPromptSelection(current, out int start, out int end);
        if (start != end)
        {
            string next = current.Substring(0, start) + current.Substring(end);
            SetAiPromptTextAndCaret(next, start);
            return true;
        }

        if (start >= current.Length)
        {
            return false;
        }

        string deleted = current.Remove(start, 1);
        SetAiPromptTextAndCaret(deleted, start);
        return true;
    }

    /// <summary>
    /// Anchor and focus can be in either order depending on the drag direction, so the smaller one
    /// becomes start and the larger one end. Both are clamped to the text length because the stored
    /// positions can be stale after text is replaced; anchor 4 and focus 1 on a 3-character text
    /// give start 1 and end 3. Reads aiPromptInput without a null check, so callers must check it
    /// first.
    /// </summary>
    private void ResolveAiPromptSelection(string current, out int start, out int end)
    {
        int length = current == null ? 0 : current.Length;
        start = Mathf.Clamp(Mathf.Min(aiPromptInput.selectionAnchorPosition, aiPromptInput.selectionFocusPosition), 0, length);
        end = Mathf.Clamp(Mathf.Max(aiPromptInput.selectionAnchorPosition, aiPromptInput.selectionFocusPosition), 0, length);
    }

    /// <summary>
    /// Writes prompt text without firing value-changed events, then puts the caret, anchor and
    /// focus on the same clamped index so no selection is left behind.
    /// </summary>
    private void SetAiPromptTextAndCaret(string value, int caret)
    {
        if (aiPromptInput == null)
        {
            return;
        }

        string next = value ?? string.Empty;
        int clampedCaret = Mathf.Clamp(caret, 0, next.Length);
        aiPromptInput.SetTextWithoutNotify(next);
        aiPromptInput.caretPosition = clampedCaret;
        aiPromptInput.selectionAnchorPosition = clampedCaret;
        aiPromptInput.selectionFocusPosition = clampedCaret;
    }

    /// <summary>
    /// Gives the prompt keyboard focus and optionally opens the VR onscreen keyboard. The order
    /// matters: controls and an event system are ensured first, then the input and its viewport,
    /// text and placeholder are forced active, and only then is it selected and activated.
    /// </summary>
    private void FocusAiPromptInputImmediate(bool openOnscreenKeyboard)
    {
        EnsureRuntimeAiCommandControls();
        if (aiPromptInput == null)
        {
            UpdateReadout("AI prompt input is not available.");
            return;
        }

        EnsureTextEntryEventSystem();
        // Clears any other direct text target so typed keys go only to the AI prompt.
        activeDirectTextInput = null;
        activeDirectTextInputLastText = string.Empty;
        aiPromptInput.interactable = true;
        aiPromptInput.readOnly = false;
        aiPromptInput.gameObject.SetActive(true);
        if (aiPromptInput.textViewport != null)
        {
            aiPromptInput.textViewport.gameObject.SetActive(true);
        }
        if (aiPromptInput.textComponent != null)
        {
            aiPromptInput.textComponent.gameObject.SetActive(true);
        }
        if (aiPromptInput.placeholder != null)
        {
            // The placeholder is shown only when the prompt is empty.
            aiPromptInput.placeholder.gameObject.SetActive(string.IsNullOrEmpty(aiPromptInput.text));
        }
        if (EventSystem.current != null)
        {
            // Clearing the selection first makes the following call a real change, so the prompt
            // gets its select events even if it was already the selected object.
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(aiPromptInput.gameObject);
        }
        aiPromptInput.Select();
        aiPromptInput.ActivateInputField();
        aiPromptKeyboardCaptureActive = true;
        UiPointerGuard.ForceTextInputFocus(aiPromptInput);
        // Moves the caret to the end of any existing text with no selection, so new typing appends
        // rather than replacing.
        aiPromptInput.caretPosition = aiPromptInput.text == null ? 0 : aiPromptInput.text.Length;
        aiPromptInput.selectionAnchorPosition = aiPromptInput.caretPosition;
        aiPromptInput.selectionFocusPosition = aiPromptInput.caretPosition;
        aiPromptInput.MoveTextEnd(false);

        bool opened = false;
        // The onscreen keyboard is tried only on controller runtime and only if a quick menu
        // exists in the scene, inactive ones included; otherwise opened stays false and the
        // readout tells the user to type, paste or dictate.
        if (openOnscreenKeyboard && FirstRunSetupController.IsControllerRuntime())
        {
            VrQuickMenuController quickMenu = UnityEngine.Object.FindFirstObjectByType<VrQuickMenuController>(FindObjectsInactive.Include);
            if (quickMenu != null)
            {
                opened = quickMenu.TryOpenTextKeyboardForExternalInput(aiPromptInput);
            }
        }

        UpdateReadout(opened ? "AI prompt keyboard open." : "AI prompt selected. Type or paste with a keyboard, or click Mic to dictate.");
        UpdateAiPromptHelp(opened
            ? "Onscreen keyboard is active. Enter a command, then Generate Plan."
            : "Typing active. Keyboard input is captured by the prompt; Generate Plan previews before Apply.");
        RefreshAiVoiceControls();
    }

    /// <summary>
    /// Makes sure a current EventSystem with a StandaloneInputModule exists so UI text input
    /// receives events. An existing one is reused before a new "EventSystem" object is created, and
    /// the found one is made current.
    /// </summary>
    private static void EnsureTextEntryEventSystem()
    {
        var eventSystem = EventSystem.current;
        if (eventSystem == null)
        {
            eventSystem = UnityEngine.Object.FindFirstObjectByType<EventSystem>();
        }

        if (eventSystem == null)
        {
            var go = new GameObject("EventSystem", typeof(EventSystem));
            eventSystem = go.GetComponent<EventSystem>();
        }

        if (EventSystem.current != eventSystem)
        {
            EventSystem.current = eventSystem;
        }

        if (eventSystem.GetComponent<StandaloneInputModule>() == null)
        {
            eventSystem.gameObject.AddComponent<StandaloneInputModule>();
        }
    }

    /// <summary>
    /// Creates the voice provider once from the default factory; later calls keep the existing
    /// instance.
    /// </summary>
    private void EnsureAiVoiceProvider()
    {
        if (aiVoiceTextProvider != null)
        {
            return;
        }

        aiVoiceTextProvider = VoiceTextProviderFactory.CreateDefault();
    }

    /// <summary>
    /// Called repeatedly while dictating; returns at once unless the provider exists and is
    /// listening.
    /// </summary>
    private void PollAiVoiceProvider()
    {
        if (aiVoiceTextProvider == null || !aiVoiceTextProvider.IsListening)
        {
            return;
        }

        VoiceTextProviderUpdate update = aiVoiceTextProvider.Poll();
        // An error stops listening and clears partial text before reporting, so the mic button
        // goes back to "Dictate".
        if (update.HasError)
        {
            StopAiVoiceInput();
            SetAiVoiceStatus("Mic error: " + update.error);
            UpdateReadout("AI mic error: " + update.error);
            return;
        }

        // Final text wins over partial text in the same update. A partial is applied only when it
        // differs ordinally from the last one, which avoids rewriting the prompt with identical
        // text every poll.
        if (update.HasFinalText)
        {
            ApplyAiVoiceText(update.finalText, true);
        }
        else if (update.HasPartialText && !string.Equals(aiVoicePartialText, update.partialText, StringComparison.Ordinal))
        {
            ApplyAiVoiceText(update.partialText, false);
            SetAiVoiceStatus("Listening: " + TrimForReadout(update.partialText));
        }

        RefreshAiVoiceControls();
    }

    /// <summary>
    /// Merges dictation into the prompt as base text plus the latest dictated text. Partial results
    /// do not change aiVoiceBaseText, so each new partial replaces the previous one instead of
    /// piling up. For example, base "move cube " and final "rotate" give "move cube rotate", which
    /// becomes the new base. Blank dictation is ignored.
    /// </summary>
    private void ApplyAiVoiceText(string dictatedText, bool final)
    {
        if (aiPromptInput == null || string.IsNullOrWhiteSpace(dictatedText))
        {
            return;
        }

        string cleanedText = dictatedText.Trim();
        string baseText = aiVoiceBaseText ?? string.Empty;
        string combined = string.IsNullOrWhiteSpace(baseText)
            ? cleanedText
            : baseText.TrimEnd() + " " + cleanedText;
        aiPromptInput.SetTextWithoutNotify(combined);

        // Final text commits the combined prompt as the base and stops the provider, so one
        // utterance ends one dictation session.
        if (final)
        {
            aiVoiceBaseText = combined;
            aiVoicePartialText = string.Empty;
            if (aiVoiceTextProvider != null && aiVoiceTextProvider.IsListening)
            {
                aiVoiceTextProvider.StopListening();
            }

            // With auto plan on, final voice goes straight to plan generation, which only
            // previews; applying still needs the Apply button.
            if (aiVoiceAutoPlanEnabled)
            {
                SetAiVoiceStatus("Voice captured. Generating a preview plan; press Apply to run it.");
                UpdateAiPromptHelp("Voice captured and preview generated. Review the plan, then press Apply.");
                GenerateAiCommandPlanFromInput();
            }
            else
            {
                SetAiVoiceStatus("Voice captured in prompt: " + TrimForReadout(cleanedText) + " Press Generate Plan.");
                UpdateReadout("Voice dictation added to the AI prompt.");
                UpdateAiPromptHelp("Voice captured in the prompt. Press Generate Plan to preview it.");
            }
        }
        else
        {
            aiVoicePartialText = cleanedText;
            UpdateAiPromptHelp("Listening. Partial dictation is visible in the prompt until final text arrives.");
        }
    }

    private void StopAiVoiceInput()
    {
        if (aiVoiceTextProvider != null && aiVoiceTextProvider.IsListening)
        {
            aiVoiceTextProvider.StopListening();
        }

        aiVoicePartialText = string.Empty;
        RefreshAiVoiceControls();
    }

    /// <summary>
    /// Syncs the button labels and the status line with provider state. Keyboard, mic and auto-plan
    /// labels are set first so they stay current even when there is no status text object.
    /// </summary>
    private void RefreshAiVoiceControls()
    {
        if (aiKeyboardButton != null)
        {
            SetButtonLabel(aiKeyboardButton, "Open Keyboard");
        }

        if (aiMicButton != null)
        {
            SetButtonLabel(aiMicButton, aiVoiceTextProvider != null && aiVoiceTextProvider.IsListening ? "Stop Dictation" : "Dictate");
        }

        if (aiVoiceAutoPlanButton != null)
        {
            SetButtonLabel(aiVoiceAutoPlanButton, aiVoiceAutoPlanEnabled ? "Voice Preview: On" : "Voice Preview: Off");
        }

        if (aiVoiceStatusText == null)
        {
            return;
        }

        // With no provider yet, the status gives typing guidance that depends on the auto-plan
        // setting.
        if (aiVoiceTextProvider == null)
        {
            aiVoiceStatusText.text = aiVoiceAutoPlanEnabled
                ? "Click directly in the prompt to type or paste. Open Keyboard is for VR entry; Mic dictates. Final voice creates a preview plan."
                : "Click directly in the prompt to type or paste. Open Keyboard is for VR entry; Mic dictates. Press Generate Plan when done.";
            return;
        }

        if (aiVoiceTextProvider.IsListening)
        {
            aiVoiceStatusText.text = aiVoiceAutoPlanEnabled
                ? "Mic listening with " + aiVoiceTextProvider.ProviderName + ". Final dictation will preview a plan."
                : "Mic listening with " + aiVoiceTextProvider.ProviderName + ". Dictation stays in the prompt.";
        }
        else if (!aiVoiceTextProvider.IsAvailable)
        {
            aiVoiceStatusText.text = "Mic unavailable: " + aiVoiceTextProvider.LastError;
        }
        else if (string.IsNullOrWhiteSpace(aiVoiceStatusText.text))
        {
            aiVoiceStatusText.text = aiVoiceAutoPlanEnabled
                ? "Mic ready: " + aiVoiceTextProvider.ProviderName + ". Final voice creates a preview plan."
                : "Mic ready: " + aiVoiceTextProvider.ProviderName + ". Press Generate Plan after dictation.";
        }
    }

    private void SetAiVoiceStatus(string status)
    {
        if (aiVoiceStatusText != null)
        {
            aiVoiceStatusText.text = status;
        }
    }

    /// <summary>
    /// Shows the assistant, puts the quick prompt in the input without change events and builds a
    /// local plan. The plan must pass both building and validation; on either failure the error is
    /// shown and pendingAiPlan keeps its old value. On success it becomes the pending plan and is
    /// previewed for Apply.
    /// </summary>
    private void PreviewQuickAiPlan(string prompt)
    {
        EnsureRuntimeAiCommandControls();
        aiAssistantOpen = true;
        SetAiAssistantControlsVisible(true);
        if (aiPromptInput != null)
        {
            aiPromptInput.SetTextWithoutNotify(prompt);
        }

        if (!TryBuildLocalAiPlan(prompt, out AiShapeCommandPlan plan, out string error) ||
            !TryValidateAiPlan(plan, out error))
        {
            UpdateReadout(error);
            return;
        }

        pendingAiPlan = plan;
        UpdateAiPlanPreview(plan, "Quick plan ready. Review it, then Apply.");
    }

    /// <summary>
    /// Ends editing in every TMP input under this object, inactive ones included, and releases
    /// their selection.
    /// </summary>
    private void DeactivatePanelInputsAndSelection()
    {
        TMP_InputField[] inputs = GetComponentsInChildren<TMP_InputField>(true);
        for (int i = 0; i < inputs.Length; i++)
        {
            if (inputs[i] != null)
            {
                inputs[i].DeactivateInputField();
                inputs[i].ReleaseSelection();
            }
        }

        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null || eventSystem.currentSelectedGameObject == null)
        {
            return;
        }

        // The event system selection is cleared only when the selected object belongs to this
        // panel, either under panelRoot or under this transform, so focus elsewhere in the scene
        // is left alone.
        Transform selected = eventSystem.currentSelectedGameObject.transform;
        if ((panelRoot != null && selected.IsChildOf(panelRoot)) || selected.IsChildOf(transform))
        {
            eventSystem.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Makes the currently selected object the automation target, using -1 from the geometry
    /// manager as the sign that nothing is selected.
    /// </summary>
    public void CaptureSelectedObject()
    {
        if (geometryManager == null)
        {
            UpdateReadout("Automation target unavailable.");
            return;
        }

        int runtimeId = geometryManager.GetSelectedAutomationObjectRuntimeId();
        if (runtimeId == -1)
        {
            UpdateReadout("No selected object to automate.");
            return;
        }

        currentClip = EnsureClip(runtimeId, ReadDuration());
        // Keeps the selected track index inside the captured clip's track list, so an index of 5
        // on a clip with 3 tracks becomes 2; it is -1 when HasTracks is false.
        selectedTrackIndex = HasTracks() ? Mathf.Clamp(selectedTrackIndex, 0, currentClip.tracks.Count - 1) : -1;
        // Any pending target change and its modal are dropped because the target was just set
        // explicitly.
        ClearPendingTargetChange(true);
        HideTargetChangeModal();
        ResetCurveSelection();
        UpdateReadout(string.Format("Target captured: object {0}.", runtimeId));
    }

    /// <summary>
    /// Replaces the target's clip with a generated looping clip of 5 seconds by default. The
    /// geometry manager falls back to the player's own one.
    /// </summary>
    public void GenerateRandomFiveSecondAutomation()
    {
        if (automationPlayer == null)
        {
            UpdateReadout("Automation player unavailable.");
            return;
        }

        if (geometryManager == null)
        {
            geometryManager = automationPlayer.geometryManager;
        }

        if (geometryManager == null)
        {
            UpdateReadout("Automation target unavailable.");
            return;
        }

        int runtimeId = ResolveAutomationEditTargetRuntimeId();
        // The seed is derived from the runtime id by the generator; the id comes from the edit
        // target, not necessarily the current selection.
        int seed = RandomShapeAutomationGenerator.CreateSeed(runtimeId);
        float duration = ReadDuration(5f);
        // Undo is recorded before generation so the previous clip can be restored.
        RecordAutomationUndoState();
        if (RandomShapeAutomationGenerator.TryCreateRandomClip(
                automationPlayer,
                geometryManager,
                runtimeId,
                seed,
                duration,
                replaceTargetClip: true,
                ShapeAutomationLoopMode.Loop,
                out ShapeAutomationClip clip,
                out string reason))
        {
            currentClip = clip;
            // On success the first track is selected and the duration field, lane view and track
            // list are brought in line with the new clip; on failure only the reason is shown.
            selectedTrackIndex = HasTracks() ? 0 : -1;
            ResetCurveSelection();
            SyncDurationInput(clip.durationSeconds);
            EnsureSelectedTrackLaneVisible();
            UpdateTrackList();
            UpdateReadout(reason);
        }
        else
        {
            UpdateReadout(reason);
        }
    }

    /// <summary>
    /// Builds a fixed 8-second trailer transition on a surface-shaped object. Missing player or
    /// geometry manager references are looked up in the scene, and the manager is passed to a
    /// player that lacks one.
    /// </summary>
    public void ApplyWelsatecTrailerTransitionPreset()
    {
        if (automationPlayer == null)
        {
            automationPlayer = UnityEngine.Object.FindAnyObjectByType<ShapeAutomationPlayer>();
        }

        if (geometryManager == null)
        {
            geometryManager = automationPlayer != null ? automationPlayer.geometryManager : UnityEngine.Object.FindAnyObjectByType<GeometryManager>();
        }

        if (automationPlayer != null && automationPlayer.geometryManager == null)
        {
            automationPlayer.geometryManager = geometryManager;
        }

        if (automationPlayer == null || geometryManager == null)
        {
            UpdateReadout("Welsatec trailer preset needs Geometry Manager and Automation Player.");
            return;
        }

        int runtimeId = ResolveAutomationEditTargetRuntimeId();
        // The current edit target is reused only if its shape is already WelsatecSurface; any
        // other target, or none, leads to loading that shape.
        bool targetIsWelsatec = runtimeId != -1 &&
                              geometryManager.TryGetAutomationTargetShape(runtimeId, out Shape4D.Shape4DType selectedShape) &&
                              selectedShape == Shape4D.Shape4DType.WelsatecSurface;
        if (!targetIsWelsatec)
        {
            // Object layout undo is recorded before loading. With at most one loaded shape the
            // current one is replaced; otherwise the surface is added as a new object. The new
            // selection is then captured and its runtime id read again.
            geometryManager.RecordObjectLayoutUndoState();
            if (geometryManager.GetLoadedShapeCount() <= 1)
            {
                geometryManager.LoadShapeReplacingCurrent(Shape4D.Shape4DType.WelsatecSurface);
            }
            else
            {
                geometryManager.LoadShapeAsNewObject(Shape4D.Shape4DType.WelsatecSurface);
            }

            CaptureSelectedObject();
            runtimeId = geometryManager.GetSelectedAutomationObjectRuntimeId();
        }

        // Checked again after loading, since loading can fail or select something else.
        if (runtimeId == -1 ||
            !geometryManager.TryGetAutomationTargetShape(runtimeId, out selectedShape) ||
            selectedShape != Shape4D.Shape4DType.WelsatecSurface)
        {
            UpdateReadout("Could not instantiate Welsatec trailer preset. Select or unlock Welsatec Surface first.");
            return;
        }

        // These calls set the live appearance and rotation state of the selection directly, before
        // the clip exists, so the object matches the clip's starting values.
        geometryManager.ApplyOriginalPsychedelicFacePreset();
        geometryManager.SetSelectionFaceOpacity(0.62f);
        geometryManager.SetSelectionEdgesVisible(true);
        geometryManager.SetSelectionEdgeColorEffectMode(EdgeColorEffectMode.RainbowEdges);
        geometryManager.SetSelectionEdgeThicknessMultiplier(1.05f);
        geometryManager.SetSelectionVerticesVisible(false);
        geometryManager.SetSelectionDuocylinderSurfaceContinuity(1f);
        geometryManager.SetSelectionColorCycleSpeedMultiplier(0.38f);

        geometryManager.SetSelectionAutoRotation(false);
        geometryManager.SetSelectionAutoRotateWanderPlaneMask(52);
        RecordAutomationUndoState();

        // Automation undo is recorded after the appearance changes and before the clip is rebuilt.
        // EnsureClip can return null, which ends the preset with a message.
        currentClip = EnsureClip(runtimeId, 8f);
        if (currentClip == null)
        {
            UpdateReadout("Could not create Welsatec trailer automation clip.");
            return;
        }

        currentClip.durationSeconds = 8f;
        currentClip.loopMode = ShapeAutomationLoopMode.Hold;
        currentClip.objectRuntimeId = runtimeId;
        if (currentClip.tracks == null)
        {
            currentClip.tracks = new List<ShapeAutomationTrack>();
        }

        // Existing tracks are cleared, so this preset replaces the clip's whole content instead of
        // merging with it.
        currentClip.tracks.Clear();

        // Keys are given in seconds and normalized against 8 s by CurveSeconds. For example, 1.6 s
        // becomes 0.2 and 5.1 s becomes 0.6375, so face alpha holds 0.62 and then fades to 0 by
        // about 64% of the clip.
        AddPresetTrack(currentClip, selectedShape, "faces.alpha", 0f, 0.62f, CurveSeconds(8f,
            new Vector2(0f, 0.62f),
            new Vector2(1.6f, 0.62f),
            new Vector2(5.1f, 0f),
            new Vector2(8f, 0f)));
        // Keys 0.01 s apart (5.49 s and 5.5 s) make an almost instant switch from visible to
        // hidden.
        AddPresetTrack(currentClip, selectedShape, "faces.visible", 0f, 1f, CurveSeconds(8f,
            new Vector2(0f, 1f),
            new Vector2(5.49f, 1f),
            new Vector2(5.5f, 0f),
            new Vector2(8f, 0f)));
        AddPresetTrack(currentClip, selectedShape, "faces.value", 0.78f, 0.78f, ConstantCurve(0.78f));
        AddPresetTrack(currentClip, selectedShape, "faces.grayscale", 0f, 0f, ConstantCurve(0f));
        AddPresetTrack(currentClip, selectedShape, "faces.effectMode", 0f, 0f, ConstantCurve(0f));
        AddPresetTrack(currentClip, selectedShape, "geometry.meshContinuity", 1f, 1f, ConstantCurve(1f));
        AddPresetTrack(currentClip, selectedShape, "edges.visible", 1f, 1f, ConstantCurve(1f));
        AddPresetTrack(currentClip, selectedShape, "edges.effectMode", 2f, 2f, ConstantCurve(2f));
        AddPresetTrack(currentClip, selectedShape, "edges.effectSpeed", 0.38f, 0.38f, ConstantCurve(0.38f));
        AddPresetTrack(currentClip, selectedShape, "edges.thickness", 1.05f, 1.62f, CurveSeconds(8f,
            new Vector2(0f, 1.05f),
            new Vector2(4.5f, 1.05f),
            new Vector2(7.2f, 1.62f),
            new Vector2(8f, 1.62f)));

        // Auto rotation and wander both stay on until 7.73 s and drop to 0 at 7.74 s, just before
        // the 8-second end; with Hold looping the last value remains.
        AddPresetTrack(currentClip, selectedShape, "rotation.auto.enabled", 0f, 1f, CurveSeconds(8f,
            new Vector2(0f, 1f),
            new Vector2(7.73f, 1f),
            new Vector2(7.74f, 0f),
            new Vector2(8f, 0f)));
        AddPresetTrack(currentClip, selectedShape, "rotation.wander.enabled", 0f, 1f, CurveSeconds(8f,
            new Vector2(0f, 1f),
            new Vector2(7.73f, 1f),
            new Vector2(7.74f, 0f),
            new Vector2(8f, 0f)));
        AddPresetTrack(currentClip, selectedShape, "rotation.wander.planeMask", 52f, 52f, ConstantCurve(52f));
        AddPresetTrack(currentClip, selectedShape, "rotation.wander.minSpeed", 0f, 0.34f, CurveSeconds(8f,
            new Vector2(0f, 0.26f),
            new Vector2(1.2f, 0.34f),
            new Vector2(3.7f, 0.25f),
            new Vector2(6.55f, 0.22f),
            new Vector2(7.74f, 0f),
            new Vector2(8f, 0f)));
        AddPresetTrack(currentClip, selectedShape, "rotation.wander.maxSpeed", 0f, 0.78f, CurveSeconds(8f,
            new Vector2(0f, 0.62f),
            new Vector2(1.2f, 0.78f),
            new Vector2(3.7f, 0.58f),
            new Vector2(6.55f, 0.52f),
            new Vector2(7.74f, 0f),
            new Vector2(8f, 0f)));
        AddPresetTrack(currentClip, selectedShape, "rotation.wander.minColorSpeed", 0.12f, 0.12f, ConstantCurve(0.12f));
        AddPresetTrack(currentClip, selectedShape, "rotation.wander.maxColorSpeed", 0.34f, 0.34f, ConstantCurve(0.34f));

        // AddPresetTrack skips parameters that are unknown or unavailable for the shape, so the
        // track count can be below the number of calls; the readout reports the real count.
        selectedTrackIndex = currentClip.tracks.Count > 0 ? 0 : -1;
        ResetCurveSelection();
        SyncDurationInput(currentClip.durationSeconds);
        SyncCurveTimeInputToSeconds(0.5f);
        ClearPendingTargetChange(true);
        HideTargetChangeModal();
        EnsureSelectedTrackLaneVisible();
        UpdateTrackList();
        SetVisible(true);
        // Playback is stopped and the clip is evaluated at time 0 so the object shows the preset's
        // first frame straight away.
        automationPlayer.Stop(true);
        automationPlayer.EvaluateAt(0f, null);
        UpdateReadout(string.Format(
            "Welsatec trailer automation instantiated on object {0}: {1} editable tracks, 8s, Hold loop, W-plane-only motion.",
            runtimeId,
            currentClip.tracks.Count));
    }

    /// <summary>
    /// Adds a track from the panel fields. When a field object is missing, the defaults are
    /// "transform.scale", min 1, max 1.5 and the duration from ReadDuration. Both success and
    /// failure report the reason string.
    /// </summary>
    public void AddTrackFromInputs()
    {
        string parameterId = parameterIdInput != null ? parameterIdInput.text : "transform.scale";
        float min = ReadFloat(minValueInput, 1f);
        float max = ReadFloat(maxValueInput, 1.5f);
        float duration = ReadDuration();
        if (TryAddTrackForSelectedFromUi(parameterId, min, max, duration, selectedCurvePreset, out string reason))
        {
            UpdateReadout(reason);
            return;
        }

        UpdateReadout(reason);
    }

    /// <summary>
    /// Adds one track to a given clip without selection, undo or UI updates. It returns null when
    /// the clip is null or the parameter is unknown or not available for the shape. Min and max are
    /// ordered, so 1.62 and 1.05 are stored as 1.05 and 1.62. A null curve falls back to a constant
    /// preset curve over that range. The track is left enabled, unmuted and not soloed.
    /// </summary>
    private ShapeAutomationTrack AddPresetTrack(ShapeAutomationClip clip, Shape4D.Shape4DType shape, string parameterId, float minValue, float maxValue, AnimationCurve curve)
    {
        if (clip == null || !ShapeAutomationParameterCatalog.TryGet(parameterId, out ShapeAutomationParameterDefinition definition))
        {
            return null;
        }

        if (definition.GetAvailability(shape) != ShapeAutomationParameterAvailability.Available)
        {
            return null;
        }

        ShapeAutomationTrack track = clip.AddTrack(parameterId);
        track.minValue = Mathf.Min(minValue, maxValue);
        track.maxValue = Mathf.Max(minValue, maxValue);
        track.updatePolicy = definition.updatePolicy;
        track.curve = curve != null ? curve : ShapeAutomationTrack.CreatePresetCurve(ShapeAutomationCurvePreset.Constant, track.minValue, track.maxValue);
        track.enabled = true;
        track.muted = false;
        track.solo = false;
        return track;
    }

    /// <summary>
    /// Builds a flat curve over normalized time 0 to 1, with clamped wrap so times outside that
    /// range still return the value.
    /// </summary>
    private static AnimationCurve ConstantCurve(float value)
    {
        AnimationCurve curve = AnimationCurve.Constant(0f, 1f, value);
        curve.preWrapMode = WrapMode.ClampForever;
        curve.postWrapMode = WrapMode.ClampForever;
        return curve;
    }

    /// <summary>
    /// Turns (seconds, value) pairs into a curve on normalized time by dividing by the duration and
    /// clamping to 0..1. The duration is at least 0.001 so there is no division by zero; with 8 s,
    /// a key at 4.5 s lands at 0.5625, and any key past the duration lands at 1. No keys give a
    /// flat curve at 0.
    /// </summary>
    private static AnimationCurve CurveSeconds(float durationSeconds, params Vector2[] keys)
    {
        float duration = Mathf.Max(0.001f, durationSeconds);
        if (keys == null || keys.Length == 0)
        {
            return ConstantCurve(0f);
        }

        Keyframe[] normalized = new Keyframe[keys.Length];
        for (int i = 0; i < keys.Length; i++)
        {
            float timeNormalized = Mathf.Clamp01(keys[i].x / duration);
            normalized[i] = new Keyframe(timeNormalized, keys[i].y);
        }

        AnimationCurve curve = new AnimationCurve(normalized)
        {
            preWrapMode = WrapMode.ClampForever,
            postWrapMode = WrapMode.ClampForever
        };
        // Each key gets smoothed tangents with zero weight, so the ramps between keys ease instead
        // of forming straight lines.
        for (int i = 0; i < curve.length; i++)
        {
            curve.SmoothTangents(i, 0f);
        }

        return curve;
    }

    /// <summary>
    /// The UI path for adding a track: it validates without side effects, may ask for conflict
    /// confirmation, then adds and disables competing tracks.
    /// </summary>
    private bool TryAddTrackForSelectedFromUi(
        string parameterId,
        float minValue,
        float maxValue,
        float durationSeconds,
        ShapeAutomationCurvePreset curvePreset,
        out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Automation target unavailable.";
            return false;
        }

        int runtimeId = ResolveAutomationEditTargetRuntimeId();
        // The pre-check runs the same checks as TryAddTrackForTarget, so a request that would fail
        // is never turned into a conflict prompt.
        if (!CanAddTrackForTarget(runtimeId, parameterId, out reason))
        {
            return false;
        }

        // When a conflict needs confirmation, every argument is stored in the pending fields and
        // the modal is shown; the method returns false with nothing changed.
        // suppressConflictWarnings skips this step.
        if (!suppressConflictWarnings && ShouldConfirmAutomationConflict(runtimeId, parameterId, out string conflictMessage))
        {
            pendingConflict = true;
            pendingConflictRuntimeId = runtimeId;
            pendingConflictParameterId = parameterId;
            pendingConflictMinValue = minValue;
            pendingConflictMaxValue = maxValue;
            pendingConflictDurationSeconds = durationSeconds;
            pendingConflictCurvePreset = curvePreset;
            ShowConflictModal(conflictMessage);
            reason = "Automation conflict needs confirmation.";
            return false;
        }

        bool added = TryAddTrackForTarget(runtimeId, parameterId, minValue, maxValue, durationSeconds, curvePreset, out reason);
        if (!added)
        {
            return false;
        }

        // After a successful add, other tracks for the same parameter in the current clip are
        // disabled, and the count is added to the reason with a plural: 1 gives "track", 3 gives
        // "tracks".
        int disabledConflicts = DisableConflictingTracksForParameter(currentClip, parameterId);
        if (disabledConflicts > 0)
        {
            reason = string.Format(
                "{0} Disabled {1} conflicting automation track{2} so the newest action wins.",
                reason,
                disabledConflicts,
                disabledConflicts == 1 ? string.Empty : "s");
        }

        return true;
    }

    /// <summary>
    /// Checks whether a track for the parameter can be added to the given target, without recording
    /// undo or touching the clip. The checks run in the same order as TryAddTrackForTarget, so the
    /// same reason text is produced.
    /// </summary>
    private bool CanAddTrackForTarget(int runtimeId, string parameterId, out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Automation target unavailable.";
            return false;
        }

        if (automationPlayer == null)
        {
            reason = "Automation player unavailable.";
            return false;
        }

        if (!ShapeAutomationParameterCatalog.TryGet(parameterId, out ShapeAutomationParameterDefinition definition))
        {
            reason = "Unknown automation parameter: " + parameterId;
            return false;
        }

        if (runtimeId == -1 || !geometryManager.TryGetAutomationTargetShape(runtimeId, out Shape4D.Shape4DType selectedShape))
        {
            reason = "No selected object to automate.";
            return false;
        }

        ShapeAutomationParameterAvailability availability = definition.GetAvailability(selectedShape);
        if (availability != ShapeAutomationParameterAvailability.Available)
        {
            // FutureRendererRequired gets its own message; any other unavailable state names the
            // shape instead.
            reason = availability == ShapeAutomationParameterAvailability.FutureRendererRequired
                ? definition.displayName + " is not implemented in the runtime automation player yet."
                : string.Format("{0} is not available for {1}.", definition.displayName, selectedShape);
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Public entry that targets the geometry manager's current selection rather than the resolved
    /// edit target and skips the conflict prompt and conflict disabling.
    /// </summary>
    public bool TryAddTrackForSelected(
        string parameterId,
        float minValue,
        float maxValue,
        float durationSeconds,
        ShapeAutomationCurvePreset curvePreset,
        out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Automation target unavailable.";
            return false;
        }

        int runtimeId = geometryManager.GetSelectedAutomationObjectRuntimeId();
        return TryAddTrackForTarget(runtimeId, parameterId, minValue, maxValue, durationSeconds, curvePreset, out reason);
    }

    /// <summary>
    /// Adds a track, or reuses one for the same parameter, on the target's clip, giving it a preset
    /// curve, and selects it. The checks come first so that a failure leaves undo and the clip
    /// untouched; after that undo is recorded before the clip is obtained or changed.
    /// </summary>
    public bool TryAddTrackForTarget(
        int runtimeId,
        string parameterId,
        float minValue,
        float maxValue,
        float durationSeconds,
        ShapeAutomationCurvePreset curvePreset,
        out string reason)
    {
        if (geometryManager == null)
        {
            reason = "Automation target unavailable.";
            return false;
        }

        if (automationPlayer == null)
        {
            reason = "Automation player unavailable.";
            return false;
        }

        if (!ShapeAutomationParameterCatalog.TryGet(parameterId, out ShapeAutomationParameterDefinition definition))
        {
            reason = "Unknown automation parameter: " + parameterId;
            return false;
        }

        if (runtimeId == -1 || !geometryManager.TryGetAutomationTargetShape(runtimeId, out Shape4D.Shape4DType selectedShape))
        {
            reason = "No selected object to automate.";
            return false;
        }

        ShapeAutomationParameterAvailability availability = definition.GetAvailability(selectedShape);
        if (availability != ShapeAutomationParameterAvailability.Available)
        {
            reason = availability == ShapeAutomationParameterAvailability.FutureRendererRequired
                ? definition.displayName + " is not implemented in the runtime automation player yet."
                : string.Format("{0} is not available for {1}.", definition.displayName, selectedShape);
            return false;
        }

        RecordAutomationUndoState();
        currentClip = EnsureClip(runtimeId, durationSeconds);
        if (currentClip == null)
        {
            reason = "Could not create automation clip for the selected object.";
            return false;
        }

        // Clip duration is at least 0.001 s and the clip is tied to this runtime id, overwriting
        // whatever it held before.
        currentClip.durationSeconds = Mathf.Max(0.001f, durationSeconds);
        currentClip.objectRuntimeId = runtimeId;

        ShapeAutomationTrack existingTrack;
        // A parameter that already has a track is updated in place, so a clip has one track per
        // parameter through this path, and the selection moves to that track's index; a new track
        // is appended and selected as the last one.
        if (currentClip.TryGetTrack(parameterId, out existingTrack) && existingTrack != null)
        {
            selectedTrackIndex = currentClip.tracks.IndexOf(existingTrack);
        }
        else
        {
            existingTrack = currentClip.AddTrack(parameterId);
            selectedTrackIndex = currentClip.tracks.Count - 1;
        }
        ResetCurveSelection();

        // Min and max are stored in order, so inputs 2 and 1 become min 1 and max 2, and the
        // preset curve is built over that range. Enabling and unmuting here undoes any earlier
        // conflict disabling of this track.
        existingTrack.minValue = Mathf.Min(minValue, maxValue);
        existingTrack.maxValue = Mathf.Max(minValue, maxValue);
        existingTrack.updatePolicy = definition.updatePolicy;
        existingTrack.curve = ShapeAutomationTrack.CreatePresetCurve(curvePreset, existingTrack.minValue, existingTrack.maxValue);
        existingTrack.enabled = true;
        existingTrack.muted = false;

        SyncDurationInput(currentClip.durationSeconds);
        // The curve time field is set to 0.5 s, the same value the preset path uses after building
        // its clip.
        SyncCurveTimeInputToSeconds(0.5f);
        reason = string.Format("Track added: {0} on object {1}.", definition.displayName, runtimeId);
        EnsureSelectedTrackLaneVisible();
        UpdateTrackList();
        return true;
    }
}
