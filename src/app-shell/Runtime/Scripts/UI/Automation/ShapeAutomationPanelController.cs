/*
 * Builds and wires the automation panel's runtime controls. It creates clip-edit and controller
 * clipboard buttons, binds the parameter picker, parameter browser rows and per-lane track buttons
 * to slot-indexed handlers, and attaches scroll relays that send wheel input to the track list.
 * Lane handlers turn a visible slot into a track index through trackLaneOffset, move the selection
 * there, record undo before any change, then refresh the track list and readout. Parameter
 * selection filters the catalog, which is chosen by the shape of the clip's object or the selected
 * object, by search tokens and browser filters. The results go into availableParameters and
 * browserParameters, which the picker and the browser then read by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// Creates one button under runtimeClipEditControlsRoot, so that root must exist first. The
    /// label fills the button with a 4 by 1 inset and auto-sizes text from 9 to 15. minWidth is the
    /// smaller of preferredWidth and 52, so a 40-wide button gets minWidth 40, not 52.
    /// </summary>
    private Button CreateRuntimeClipEditButton(string name, string label, float preferredWidth)
    {
        GameObject buttonObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        buttonObject.transform.SetParent(runtimeClipEditControlsRoot, false);

        Image background = buttonObject.GetComponent<Image>();
        background.color = new Color(0.10f, 0.18f, 0.28f, 0.96f);

        Button button = buttonObject.GetComponent<Button>();
        button.targetGraphic = background;

        LayoutElement layout = buttonObject.GetComponent<LayoutElement>();
        layout.preferredWidth = preferredWidth;
        layout.minWidth = Mathf.Min(preferredWidth, 52f);
        layout.preferredHeight = 30f;

        GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        RectTransform labelRt = labelObject.GetComponent<RectTransform>();
        labelRt.SetParent(buttonObject.transform, false);
        labelRt.anchorMin = Vector2.zero;
        labelRt.anchorMax = Vector2.one;
        labelRt.offsetMin = new Vector2(4f, 1f);
        labelRt.offsetMax = new Vector2(-4f, -1f);

        TextMeshProUGUI text = labelObject.GetComponent<TextMeshProUGUI>();
        text.text = label;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        text.fontSize = 15f;
        text.enableAutoSizing = true;
        text.fontSizeMin = 9f;
        text.fontSizeMax = 15f;
        // With raycasts off on the label, clicks reach the button's background image, which is the
        // button's target graphic.
        text.raycastTarget = false;

        return button;
    }

    /// <summary>
    /// Can be called repeatedly. The root and each button are created only while their fields are
    /// null, and binding goes through BindButtonOnce. Nothing happens outside controller runtime or
    /// before panelRoot exists.
    /// </summary>
    private void EnsureControllerLineClipboardControls()
    {
        if (panelRoot == null || !FirstRunSetupController.IsControllerRuntime())
        {
            return;
        }

        if (runtimeControllerLineClipboardRoot == null)
        {
            GameObject rootObject = new GameObject(
                "VRTrackLineClipboardControls",
                typeof(RectTransform),
                typeof(Image),
                typeof(HorizontalLayoutGroup));
            runtimeControllerLineClipboardRoot = rootObject.GetComponent<RectTransform>();
            runtimeControllerLineClipboardRoot.SetParent(panelRoot, false);
            // Anchor and pivot both sit at the bottom-right corner of panelRoot, so the 440x42
            // strip sits 18 units in from the right edge and 58 units up from the bottom.
            runtimeControllerLineClipboardRoot.anchorMin = new Vector2(1f, 0f);
            runtimeControllerLineClipboardRoot.anchorMax = new Vector2(1f, 0f);
            runtimeControllerLineClipboardRoot.pivot = new Vector2(1f, 0f);
            runtimeControllerLineClipboardRoot.anchoredPosition = new Vector2(-18f, 58f);
            runtimeControllerLineClipboardRoot.sizeDelta = new Vector2(440f, 42f);

            Image rootBackground = rootObject.GetComponent<Image>();
            rootBackground.color = new Color(0.022f, 0.03f, 0.046f, 0.90f);
            // The background takes raycasts so that clicks in the gaps between buttons land on the
            // strip and not on content behind it.
            rootBackground.raycastTarget = true;

            HorizontalLayoutGroup layout = rootObject.GetComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(6, 6, 5, 5);
            layout.spacing = 5f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;
        }

        // The root is created before the buttons because CreateControllerLineClipboardButton
        // parents each new button under runtimeControllerLineClipboardRoot.
        if (copyTrackButton == null)
        {
            copyTrackButton = CreateControllerLineClipboardButton("VRTrackLineCopyButton", "Copy Track", 132f);
        }
        if (pasteTrackButton == null)
        {
            pasteTrackButton = CreateControllerLineClipboardButton("VRTrackLinePasteButton", "Paste Track", 132f);
        }
        if (pasteTrackAsNewButton == null)
        {
            pasteTrackAsNewButton = CreateControllerLineClipboardButton("VRTrackLinePasteNewButton", "Paste New", 132f);
        }

        BindButtonOnce(copyTrackButton, CopySelectedTrack);
        BindButtonOnce(pasteTrackButton, PasteTrackIntoSelected);
        BindButtonOnce(pasteTrackAsNewButton, PasteTrackAsNew);
    }

    /// <summary>
    /// Works like CreateRuntimeClipEditButton but uses a fixed minWidth of 104, a 5-unit horizontal
    /// label inset and text that auto-sizes from 10 to 14. All three clipboard buttons pass 132, so
    /// the layout group can shrink each one to no less than 104.
    /// </summary>
    private Button CreateControllerLineClipboardButton(string name, string label, float preferredWidth)
    {
        GameObject buttonObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        buttonObject.transform.SetParent(runtimeControllerLineClipboardRoot, false);

        Image background = buttonObject.GetComponent<Image>();
        background.color = new Color(0.105f, 0.145f, 0.19f, 0.98f);

        Button button = buttonObject.GetComponent<Button>();
        button.targetGraphic = background;

        LayoutElement layout = buttonObject.GetComponent<LayoutElement>();
        layout.preferredWidth = preferredWidth;
        layout.minWidth = 104f;
        layout.preferredHeight = 32f;

        GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        RectTransform labelRt = labelObject.GetComponent<RectTransform>();
        labelRt.SetParent(buttonObject.transform, false);
        labelRt.anchorMin = Vector2.zero;
        labelRt.anchorMax = Vector2.one;
        labelRt.offsetMin = new Vector2(5f, 1f);
        labelRt.offsetMax = new Vector2(-5f, -1f);

        TextMeshProUGUI text = labelObject.GetComponent<TextMeshProUGUI>();
        text.text = label;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        text.fontSize = 14f;
        text.enableAutoSizing = true;
        text.fontSizeMin = 10f;
        text.fontSizeMax = 14f;
        text.raycastTarget = false;

        return button;
    }

    private void BindParameterPickerButtons()
    {
        if (parameterPickerButtons == null)
        {
            return;
        }

        for (int i = 0; i < parameterPickerButtons.Count; i++)
        {
            // The loop variable is copied because a C# for-loop variable is shared by every
            // lambda. Without the copy, every button would call SelectParameterSlot with the final
            // count.
            int slot = i;
            BindButton(parameterPickerButtons[i], () => SelectParameterSlot(slot));
        }
    }

    private void BindParameterBrowserRowButtons()
    {
        if (parameterBrowserRowButtons == null)
        {
            return;
        }

        for (int i = 0; i < parameterBrowserRowButtons.Count; i++)
        {
            BindParameterBrowserRowButton(parameterBrowserRowButtons[i], i);
        }
    }

    /// <summary>
    /// Only grows the row list, to at least eight rows or targetCount, whichever is larger.
    /// Existing rows are never removed, so a later, smaller result set just hides the extra rows.
    /// Each new row is bound to its position in the list.
    /// </summary>
    private void EnsureParameterBrowserRowButtonCount(int targetCount)
    {
        if (parameterBrowserRowsRoot == null)
        {
            return;
        }

        if (parameterBrowserRowButtons == null)
        {
            parameterBrowserRowButtons = new List<Button>();
        }

        // For example, targetCount 3 still yields eight rows, and targetCount 20 adds rows 8
        // through 19 when eight already exist.
        int safeTarget = Mathf.Max(8, targetCount);
        for (int i = parameterBrowserRowButtons.Count; i < safeTarget; i++)
        {
            Button button = CreateParameterBrowserButton(
                parameterBrowserRowsRoot,
                FormatParameterBrowserRowName(i),
                "Parameter",
                1126f,
                12.8f,
                ParameterBrowserRowHeight);
            parameterBrowserRowButtons.Add(button);
            BindParameterBrowserRowButton(button, i);
        }
    }

    /// <summary>
    /// The first eight rows get two-digit names and later rows get four digits. Index 0 gives
    /// "BtnParameterBrowserRow01", and index 8 gives "BtnParameterBrowserRow0009".
    /// </summary>
    private static string FormatParameterBrowserRowName(int zeroBasedIndex)
    {
        int displayIndex = zeroBasedIndex + 1;
        return zeroBasedIndex >= 8
            ? string.Format("BtnParameterBrowserRow{0:0000}", displayIndex)
            : string.Format("BtnParameterBrowserRow{0:00}", displayIndex);
    }

    private void BindParameterBrowserRowButton(Button button, int parameterIndex)
    {
        if (button == null)
        {
            return;
        }

        // Existing listeners are cleared first, so rebinding a row replaces its handler instead of
        // stacking a second call.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => SelectParameterBrowserIndex(parameterIndex));
    }

    /// <summary>
    /// Each of the eight per-lane button lists is bound to its own slot handler. Every button in
    /// those lists also gets a relay to the track list, so wheel or two-finger scrolling over a
    /// lane button still scrolls the lanes.
    /// </summary>
    private void BindTrackLaneButtons()
    {
        BindTrackLaneActionButtons(trackLaneButtons, SelectTrackLaneSlot);
        BindTrackLaneActionButtons(trackLaneEnabledButtons, ToggleTrackLaneEnabledSlot);
        BindTrackLaneActionButtons(trackLaneMuteButtons, ToggleTrackLaneMutedSlot);
        BindTrackLaneActionButtons(trackLaneSoloButtons, ToggleTrackLaneSoloSlot);
        BindTrackLaneActionButtons(trackLaneCopyButtons, CopyTrackLaneSlot);
        BindTrackLaneActionButtons(trackLanePasteButtons, PasteTrackIntoLaneSlot);
        BindTrackLaneActionButtons(trackLaneDeleteButtons, DeleteTrackLaneSlot);
        BindTrackLaneActionButtons(trackLaneTypeButtons, ApplyTrackLaneTypeSlot);
        ConfigureTrackLaneScrollRelays(trackLaneButtons);
        ConfigureTrackLaneScrollRelays(trackLaneEnabledButtons);
        ConfigureTrackLaneScrollRelays(trackLaneMuteButtons);
        ConfigureTrackLaneScrollRelays(trackLaneSoloButtons);
        ConfigureTrackLaneScrollRelays(trackLaneCopyButtons);
        ConfigureTrackLaneScrollRelays(trackLanePasteButtons);
        ConfigureTrackLaneScrollRelays(trackLaneDeleteButtons);
        ConfigureTrackLaneScrollRelays(trackLaneTypeButtons);
    }

    /// <summary>
    /// Slot i of a list always runs action(i). Mapping that slot to an actual track through
    /// trackLaneOffset is left to the action.
    /// </summary>
    private static void BindTrackLaneActionButtons(List<Button> buttons, Action<int> action)
    {
        if (buttons == null || action == null)
        {
            return;
        }

        for (int i = 0; i < buttons.Count; i++)
        {
            int slot = i;
            BindButton(buttons[i], () => action(slot));
        }
    }

    private void ConfigureTrackLaneScrollRelays(List<Button> buttons)
    {
        if (buttons == null)
        {
            return;
        }

        for (int i = 0; i < buttons.Count; i++)
        {
            Button button = buttons[i];
            if (button == null)
            {
                continue;
            }

            ConfigureScrollRelay(button.gameObject, ShapeAutomationPanelScrollTarget.TrackList);
        }
    }

    /// <summary>
    /// An existing relay component is reused, and its controller and target are overwritten on
    /// every call, so repeated binding does not add duplicates.
    /// </summary>
    private void ConfigureScrollRelay(GameObject target, ShapeAutomationPanelScrollTarget relayTarget)
    {
        if (target == null)
        {
            return;
        }

        ShapeAutomationPanelScrollRelay relay = target.GetComponent<ShapeAutomationPanelScrollRelay>();
        if (relay == null)
        {
            relay = target.AddComponent<ShapeAutomationPanelScrollRelay>();
        }

        relay.panelController = this;
        relay.target = relayTarget;
    }

    /// <summary>
    /// A slot is relative to the visible window. With trackLaneOffset 10, slot 2 refers to track
    /// 12. In multi-select mode a click toggles that track's membership instead of making it the
    /// only selection.
    /// </summary>
    private void SelectTrackLaneSlot(int slot)
    {
        int index = trackLaneOffset + slot;
        if (multiTrackSelectionEnabled)
        {
            ToggleTrackBatchSelection(index);
            return;
        }
        SelectTrackIndex(index);
    }

    /// <summary>
    /// Shared by the lane actions. It turns a slot into a track index, checks the index against the
    /// current clip's track list and then makes that track current. As side effects it moves
    /// selectedTrackIndex, adds the track to the batch set in multi-select mode and syncs the
    /// editor inputs. These happen before the caller acts, so a failed action still leaves the
    /// selection moved whenever this method returned true.
    /// </summary>
    private bool TryFocusTrackLaneSlot(int slot, out ShapeAutomationTrack track, out int trackIndex, out string reason)
    {
        track = null;
        trackIndex = trackLaneOffset + slot;
        if (!HasTracks())
        {
            reason = "No tracks on selected object.";
            return false;
        }
        // currentClip.tracks is read only after HasTracks has passed. A negative slot is rejected
        // even if the offset would make the sum valid.
        if (slot < 0 || trackIndex < 0 || trackIndex >= currentClip.tracks.Count)
        {
            reason = "No track in this lane.";
            return false;
        }

        selectedTrackIndex = trackIndex;
        if (multiTrackSelectionEnabled)
        {
            selectedTrackIndices.Add(selectedTrackIndex);
        }
        track = currentClip.tracks[trackIndex];
        SyncSelectedTrackInputs(track);
        reason = string.Empty;
        return true;
    }

    private void ToggleTrackLaneEnabledSlot(int slot)
    {
        if (!TryFocusTrackLaneSlot(slot, out ShapeAutomationTrack track, out _, out string reason))
        {
            UpdateReadout(reason);
            return;
        }

        // The undo state is recorded before the flag flips, so undo restores the value shown
        // before the click. The same order is used in the mute, solo, delete and paste handlers.
        RecordAutomationUndoState();
        track.enabled = !track.enabled;
        UpdateTrackList();
        UpdateReadout(track.enabled ? "Track enabled." : "Track disabled.");
    }

    private void ToggleTrackLaneMutedSlot(int slot)
    {
        if (!TryFocusTrackLaneSlot(slot, out ShapeAutomationTrack track, out _, out string reason))
        {
            UpdateReadout(reason);
            return;
        }

        RecordAutomationUndoState();
        track.muted = !track.muted;
        UpdateTrackList();
        UpdateReadout(track.muted ? "Track muted." : "Track unmuted.");
    }

    private void ToggleTrackLaneSoloSlot(int slot)
    {
        if (!TryFocusTrackLaneSlot(slot, out ShapeAutomationTrack track, out _, out string reason))
        {
            UpdateReadout(reason);
            return;
        }

        RecordAutomationUndoState();
        track.solo = !track.solo;
        UpdateTrackList();
        UpdateReadout(track.solo ? "Track soloed." : "Track unsoloed.");
    }

    /// <summary>
    /// Copying changes no track data, so no undo state is recorded. The track list is still
    /// refreshed because focusing the lane changed the selection.
    /// </summary>
    private void CopyTrackLaneSlot(int slot)
    {
        if (!TryFocusTrackLaneSlot(slot, out ShapeAutomationTrack track, out _, out string reason))
        {
            UpdateReadout(reason);
            return;
        }

        CopyTrackLineToClipboard(track);
        UpdateTrackList();
        UpdateReadout("Automation line copied from " + FormatTrackDisplayName(track) + ".");
    }

    /// <summary>
    /// The success message and the failure reason both come back through reason, so the readout is
    /// updated the same way whichever branch runs.
    /// </summary>
    private void PasteTrackIntoLaneSlot(int slot)
    {
        if (TryPasteTrackIntoLaneSlot(slot, out string reason))
        {
            UpdateReadout(reason);
            return;
        }

        UpdateReadout(reason);
    }

    private void DeleteTrackLaneSlot(int slot)
    {
        if (!TryFocusTrackLaneSlot(slot, out _, out int trackIndex, out string reason))
        {
            UpdateReadout(reason);
            return;
        }
        // This check runs again after focusing, before RemoveAt, so the index is verified against
        // the clip as it stands at deletion time.
        if (currentClip == null || currentClip.tracks == null || trackIndex < 0 || trackIndex >= currentClip.tracks.Count)
        {
            UpdateReadout("Track is no longer available.");
            return;
        }

        RecordAutomationUndoState();
        currentClip.tracks.RemoveAt(trackIndex);
        // The deleted index is removed from the batch set before
        // RebuildSelectedTrackSetAfterRemoval adjusts the remaining entries for the removal.
        selectedTrackIndices.Remove(trackIndex);
        RebuildSelectedTrackSetAfterRemoval(trackIndex);
        // Selection stays at the same position when possible. Deleting index 4 of five tracks
        // leaves four, and the clamp moves the selection to 3. Deleting the only track sets it to
        // -1.
        selectedTrackIndex = currentClip.tracks.Count == 0
            ? -1
            : Mathf.Clamp(trackIndex, 0, currentClip.tracks.Count - 1);
        if (multiTrackSelectionEnabled && selectedTrackIndex >= 0)
        {
            selectedTrackIndices.Add(selectedTrackIndex);
        }
        ResetCurveSelection();
        EnsureSelectedTrackLaneVisible();
        UpdateTrackList();
        UpdateReadout($"Track {trackIndex + 1} deleted.");
    }

    /// <summary>
    /// The clipboard is converted to a curve before undo is recorded, so a paste that fails
    /// conversion leaves no undo entry and no change. The curve is replaced wholesale, and the
    /// curve point selection is reset because the old point indices no longer apply.
    /// </summary>
    private bool TryPasteTrackIntoLaneSlot(int slot, out string reason)
    {
        if (!TryFocusTrackLaneSlot(slot, out ShapeAutomationTrack track, out int trackIndex, out reason))
        {
            return false;
        }
        if (!TryCreateLineCurveFromClipboard(track, out AnimationCurve pastedCurve, out reason))
        {
            return false;
        }

        RecordAutomationUndoState();
        track.curve = pastedCurve;
        selectedTrackIndex = trackIndex;
        ResetCurveSelection();
        SyncSelectedTrackInputs(track);
        EnsureSelectedTrackLaneVisible();
        UpdateTrackList();
        reason = $"Automation line pasted onto lane {trackIndex + 1}: {FormatTrackDisplayName(track)}.";
        return true;
    }

    /// <summary>
    /// The lane is focused first so that the browser opened next works on this lane's track as the
    /// selected track.
    /// </summary>
    private void ApplyTrackLaneTypeSlot(int slot)
    {
        if (!TryFocusTrackLaneSlot(slot, out _, out _, out string reason))
        {
            UpdateReadout(reason);
            return;
        }

        OpenParameterBrowserForSelectedTrackType();
    }

    /// <summary>
    /// Pages by one slot less than the visible count, so one lane stays on screen as context. With
    /// six visible slots the offset moves by 5. The sign of direction sets the direction, and its
    /// size is ignored. With 20 tracks and offset 0, a forward page gives offset 5 and the readout
    /// "Showing tracks 6-10 of 20", with the final value set by ClampTrackLaneOffset.
    /// </summary>
    public void ScrollTrackLanePage(int direction)
    {
        int trackCount = currentClip != null && currentClip.tracks != null
            ? currentClip.tracks.Count
            : 0;
        if (trackCount == 0)
        {
            UpdateReadout("No tracks on selected object.");
            return;
        }

        int visibleSlots = VisibleTrackLaneSlotCount();
        // Mathf.Max keeps the step at 1 or more, so a view with one slot still moves.
        int movement = Mathf.Max(1, visibleSlots - 1);
        trackLaneOffset += Math.Sign(direction) * movement;
        ClampTrackLaneOffset(trackCount);
        UpdateTrackList();

        int visibleStart = trackLaneOffset + 1;
        int visibleEnd = Mathf.Min(trackCount, trackLaneOffset + visibleSlots);
        UpdateReadout($"Showing tracks {visibleStart}-{visibleEnd} of {trackCount}.");
    }

    /// <summary>
    /// Returns false and leaves newOffset at the current offset for non-vertical gestures, when
    /// every track fits on screen, or when the clamp stops any movement. Positive y scrolls toward
    /// earlier tracks. With 14 tracks and six slots, maxOffset is 8.
    /// </summary>
    public bool TryScrollTrackLanesFromScroll(Vector2 scrollDelta, out int newOffset)
    {
        newOffset = trackLaneOffset;
        if (!IsVerticalScrollIntent(scrollDelta))
        {
            return false;
        }

        int trackCount = currentClip != null && currentClip.tracks != null
            ? currentClip.tracks.Count
            : 0;
        int visibleSlots = VisibleTrackLaneSlotCount();
        int maxOffset = Mathf.Max(0, trackCount - visibleSlots);
        if (maxOffset <= 0)
        {
            return false;
        }

        int previousOffset = trackLaneOffset;
        int direction = scrollDelta.y > 0f ? -1 : 1;
        int step = ResolveScrollStep(scrollDelta.y);
        trackLaneOffset = Mathf.Clamp(trackLaneOffset + (direction * step), 0, maxOffset);
        // An unchanged offset at either end returns false without refreshing the list or the
        // readout.
        if (trackLaneOffset == previousOffset)
        {
            return false;
        }

        UpdateTrackList();
        int visibleStart = trackLaneOffset + 1;
        int visibleEnd = Mathf.Min(trackCount, trackLaneOffset + visibleSlots);
        UpdateReadout($"Two-finger track scroll: tracks {visibleStart}-{visibleEnd} of {trackCount}.");
        newOffset = trackLaneOffset;
        return true;
    }

    /// <summary>
    /// The cache is rebuilt first, so the slot is resolved against the current search results and
    /// not against a stale list.
    /// </summary>
    private void SelectParameterSlot(int slot)
    {
        RefreshAvailableParameterCache();
        int index = parameterPickerOffset + slot;
        if (index < 0 || index >= availableParameters.Count)
        {
            UpdateReadout("No parameter in this slot.");
            return;
        }

        SelectParameterDefinition(index, "Parameter");
    }

    private void SelectParameterDefinition(int index, string prefix)
    {
        RefreshAvailableParameterCache();
        if (availableParameters.Count == 0)
        {
            return;
        }

        index = Mathf.Clamp(index, 0, availableParameters.Count - 1);
        // The picker page is snapped to the start of the page that holds the chosen index. With
        // five picker buttons, index 12 gives offset 10. With no picker buttons the page size is
        // treated as 1, so the offset equals the index.
        parameterPickerOffset = Mathf.Clamp(index - (index % Mathf.Max(1, parameterPickerButtons != null ? parameterPickerButtons.Count : 1)), 0, Mathf.Max(0, availableParameters.Count - 1));
        ApplyParameterDefinition(availableParameters[index], prefix);
    }

    /// <summary>
    /// Rebuilds availableParameters from the context catalog, filtered by parameterSearchQuery.
    /// totalAvailableParameterCount is the catalog size before filtering, null entries included.
    /// The picker offset goes back to 0 when the filtered list no longer reaches it.
    /// </summary>
    private void RefreshAvailableParameterCache()
    {
        availableParameters.Clear();
        totalAvailableParameterCount = 0;
        IReadOnlyList<ShapeAutomationParameterDefinition> definitions = ResolveParameterCatalogForCurrentContext();
        totalAvailableParameterCount = definitions != null ? definitions.Count : 0;
        if (definitions != null)
        {
            for (int i = 0; i < definitions.Count; i++)
            {
                ShapeAutomationParameterDefinition definition = definitions[i];
                if (definition == null || !MatchesParameterSearch(definition))
                {
                    continue;
                }

                availableParameters.Add(definition);
            }
        }

        if (parameterPickerOffset >= availableParameters.Count)
        {
            parameterPickerOffset = 0;
        }
    }

    /// <summary>
    /// Search tokens, split on whitespace, are combined with AND. Each token must appear in at
    /// least one field of the definition. For example, "scale float" matches only definitions where
    /// one field contains "scale" and one field contains "float". An empty or whitespace-only query
    /// matches everything.
    /// </summary>
    private bool MatchesParameterSearch(ShapeAutomationParameterDefinition definition)
    {
        if (definition == null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(parameterSearchQuery))
        {
            return true;
        }

        string[] tokens = parameterSearchQuery.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (tokens == null || tokens.Length == 0)
        {
            return true;
        }

        for (int i = 0; i < tokens.Length; i++)
        {
            string token = tokens[i];
            if (string.IsNullOrWhiteSpace(token))
            {
                continue;
            }

            if (!ParameterContains(definition, token))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The fields searched are the id, display name, description and the names of the group, value
    /// kind and update policy enums, so typing an enum name filters by it.
    /// </summary>
    private static bool ParameterContains(ShapeAutomationParameterDefinition definition, string token)
    {
        return ContainsIgnoreCase(definition.id, token) ||
               ContainsIgnoreCase(definition.displayName, token) ||
               ContainsIgnoreCase(definition.description, token) ||
               ContainsIgnoreCase(definition.group.ToString(), token) ||
               ContainsIgnoreCase(definition.valueKind.ToString(), token) ||
               ContainsIgnoreCase(definition.updatePolicy.ToString(), token);
    }

    /// <summary>
    /// Fills browserParameters from the context catalog using the group filter, value kind filter
    /// and browser search. A filter index below zero means "any", and other values are compared to
    /// the enum's integer value.
    /// </summary>
    private void RefreshParameterBrowserCache()
    {
        browserParameters.Clear();
        IReadOnlyList<ShapeAutomationParameterDefinition> definitions = ResolveParameterCatalogForCurrentContext();
        if (definitions == null)
        {
            return;
        }

        for (int i = 0; i < definitions.Count; i++)
        {
            ShapeAutomationParameterDefinition definition = definitions[i];
            if (definition == null)
            {
                continue;
            }

            if (parameterBrowserGroupFilterIndex >= 0 && (int)definition.group != parameterBrowserGroupFilterIndex)
            {
                continue;
            }

            if (parameterBrowserValueKindFilterIndex >= 0 && (int)definition.valueKind != parameterBrowserValueKindFilterIndex)
            {
                continue;
            }

            if (!MatchesParameterSearch(definition, parameterBrowserSearchQuery))
            {
                continue;
            }

            browserParameters.Add(definition);
        }

        // When the list shrinks past the current offset, the offset moves to the start of the last
        // eight-row page. For example, 20 results with offset 25 gives 12.
        if (parameterBrowserOffset >= browserParameters.Count)
        {
            parameterBrowserOffset = Mathf.Max(0, browserParameters.Count - 8);
        }

        // A selection that points past the filtered list is cleared, so later code never reads
        // beyond browserParameters.
        if (selectedBrowserParameterIndex >= browserParameters.Count)
        {
            selectedBrowserParameterIndex = -1;
        }
    }

    /// <summary>
    /// Returns the shape-specific catalog when a target shape can be resolved. Otherwise it returns
    /// a new list of every non-null definition marked currentlyImplemented.
    /// </summary>
    private List<ShapeAutomationParameterDefinition> ResolveParameterCatalogForCurrentContext()
    {
        if (TryResolveParameterCatalogShape(out Shape4D.Shape4DType shape))
        {
            return ShapeAutomationParameterCatalog.GetAvailableForShape(shape);
        }

        List<ShapeAutomationParameterDefinition> fallback = new List<ShapeAutomationParameterDefinition>();
        IReadOnlyList<ShapeAutomationParameterDefinition> all = ShapeAutomationParameterCatalog.All;
        if (all != null)
        {
            for (int i = 0; i < all.Count; i++)
            {
                ShapeAutomationParameterDefinition definition = all[i];
                if (definition != null && definition.currentlyImplemented)
                {
                    fallback.Add(definition);
                }
            }
        }

        return fallback;
    }

    /// <summary>
    /// The current clip's object is tried first and then the scene's selected object, with -1
    /// meaning no object. When both fail, shape still holds Tesseract, and the caller ignores it on
    /// a false return.
    /// </summary>
    private bool TryResolveParameterCatalogShape(out Shape4D.Shape4DType shape)
    {
        shape = Shape4D.Shape4DType.Tesseract;
        if (geometryManager == null)
        {
            return false;
        }

        if (currentClip != null && currentClip.objectRuntimeId != -1 && geometryManager.TryGetAutomationTargetShape(currentClip.objectRuntimeId, out shape))
        {
            return true;
        }

        int selectedRuntimeId = geometryManager.GetSelectedAutomationObjectRuntimeId();
        if (selectedRuntimeId != -1 && geometryManager.TryGetAutomationTargetShape(selectedRuntimeId, out shape))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Works like the parameterless overload but takes the query explicitly, so the browser can
    /// filter with its own search text, separate from the picker's.
    /// </summary>
    private bool MatchesParameterSearch(ShapeAutomationParameterDefinition definition, string query)
    {
        if (definition == null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        string[] tokens = query.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (tokens == null || tokens.Length == 0)
        {
            return true;
        }

        for (int i = 0; i < tokens.Length; i++)
        {
            string token = tokens[i];
            if (string.IsNullOrWhiteSpace(token))
            {
                continue;
            }

            if (!ParameterContains(definition, token))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The cache is rebuilt and rows are added before anything reads browserParameters or
    /// parameterBrowserRowButtons. Row i always shows browserParameters[i], and rows past the count
    /// are hidden and made non-interactive. Paging, page buttons and the scrollbar all use a page
    /// size of eight rows.
    /// </summary>
    private void UpdateParameterBrowser()
    {
        RefreshParameterBrowserCache();
        EnsureParameterBrowserRowButtonCount(browserParameters.Count);
        if (parameterBrowserGroupText != null)
        {
            parameterBrowserGroupText.text = "Group: " + FormatParameterBrowserGroupFilter();
        }
        if (parameterBrowserKindText != null)
        {
            parameterBrowserKindText.text = "Kind: " + FormatParameterBrowserKindFilter();
        }
        SyncParameterBrowserScrollState();

        for (int i = 0; i < parameterBrowserRowButtons.Count; i++)
        {
            Button button = parameterBrowserRowButtons[i];
            if (button == null)
            {
                continue;
            }

            int index = i;
            bool active = index >= 0 && index < browserParameters.Count;
            button.gameObject.SetActive(active);
            button.interactable = active;

            if (!active)
            {
                continue;
            }

            ShapeAutomationParameterDefinition definition = browserParameters[index];
            // The selected row gets a "> " prefix and a darker blue fill. Unselected rows keep the
            // lighter blue.
            bool selected = index == selectedBrowserParameterIndex;
            string prefix = selected ? "> " : string.Empty;
            string label = $"{prefix}{definition.displayName}  |  {definition.group}  |  {definition.valueKind}\n" +
                           $"{definition.id}  |  Range {definition.minValue:0.###}..{definition.maxValue:0.###}  |  {definition.updatePolicy}";
            SetButtonLabel(button, label);
            SetButtonImageColor(button, selected
                ? new Color(0.05f, 0.22f, 0.42f, 0.98f)
                : new Color(0.09f, 0.18f, 0.31f, 0.98f));
        }

        ShapeAutomationParameterDefinition selectedDefinition = selectedBrowserParameterIndex >= 0 && selectedBrowserParameterIndex < browserParameters.Count
            ? browserParameters[selectedBrowserParameterIndex]
            : null;

        if (parameterBrowserDetailText != null)
        {
            // With no selection, the detail area shows the active search (or "All") and both
            // filters. With a selection, it shows that definition's full metadata and description.
            parameterBrowserDetailText.text = selectedDefinition == null
                ? "Search: " + (string.IsNullOrWhiteSpace(parameterBrowserSearchQuery) ? "All" : parameterBrowserSearchQuery) + " | Group " + FormatParameterBrowserGroupFilter() + " | Kind " + FormatParameterBrowserKindFilter()
                : $"{selectedDefinition.displayName}\n" +
                  $"{selectedDefinition.id} | {selectedDefinition.group} | {selectedDefinition.valueKind} | {selectedDefinition.updatePolicy} | Range {selectedDefinition.minValue:0.###}..{selectedDefinition.maxValue:0.###}\n" +
                  selectedDefinition.description;
        }

        SetButtonInteractable(parameterBrowserPreviousPageButton, browserParameters.Count > 8 && parameterBrowserOffset > 0);
        SetButtonInteractable(parameterBrowserNextPageButton, browserParameters.Count > 8 && parameterBrowserOffset + 8 < browserParameters.Count);
        SetButtonInteractable(parameterBrowserAddButton, browserParameters.Count > 0);
        // The same button either adds a new track or replaces the selected track's type, depending
        // on parameterBrowserRetargetSelectedTrack.
        SetButtonLabel(parameterBrowserAddButton, parameterBrowserRetargetSelectedTrack ? "Replace Track Type" : "+ Add Selected Track");
        if (parameterBrowserScrollRect != null && parameterBrowserScrollRect.verticalScrollbar != null)
        {
            parameterBrowserScrollRect.verticalScrollbar.gameObject.SetActive(browserParameters.Count > 8);
        }
    }

    /// <summary>
    /// Turns the scroll rect's normalized position into a row offset. normalizedPosition.y of 1 is
    /// the top, so it is inverted before scaling by the scrollable height, then divided by a fixed
    /// 51-unit row stride. For example, a 400 viewport and 910 content give 510 scrollable. At y
    /// 0.5 that is 255, or 5 rows, then clamped to count minus 8.
    /// </summary>
    private void OnParameterBrowserScrollPositionChanged(Vector2 normalizedPosition)
    {
        if (parameterBrowserScrollRect == null || parameterBrowserScrollRect.content == null || parameterBrowserScrollRect.viewport == null)
        {
            return;
        }

        int maxOffset = Mathf.Max(0, browserParameters.Count - 8);
        // When eight or fewer results fit on one page, the offset is forced to 0 whatever the
        // scroll position reports.
        if (maxOffset <= 0)
        {
            parameterBrowserOffset = 0;
            SyncParameterBrowserScrollState();
            return;
        }

        float viewportHeight = Mathf.Max(1f, parameterBrowserScrollRect.viewport.rect.height);
        float contentHeight = Mathf.Max(viewportHeight, parameterBrowserScrollRect.content.rect.height);
        float scrollableHeight = Mathf.Max(0f, contentHeight - viewportHeight);
        float rowStride = 51f;
        float offsetFromScroll = (1f - Mathf.Clamp01(normalizedPosition.y)) * scrollableHeight;
        parameterBrowserOffset = Mathf.Clamp(Mathf.RoundToInt(offsetFromScroll / Mathf.Max(1f, rowStride)), 0, maxOffset);
        SyncParameterBrowserScrollState();
    }
}
