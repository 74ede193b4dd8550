/*
 * Drives a Unity editor panel for shape automation, in several parts. It picks which parameter a
 * track drives, through a Next cycle, a paged picker with search, and a modal browser with search
 * plus group and value-kind filters. It exports and imports clips through the exporter and the
 * automation player, and saves and restores favorites through the geometry manager. It also edits
 * the selected track's curve from normalized pointer positions. Most actions change panel state
 * first (offsets, selection, retarget mode, current clip), then redraw the picker or browser, then
 * report through UpdateReadout. Actions that change clips or curves record an undo state before
 * they change anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// Resolves the automation target's shape and selected runtime id, and stores and restores
    /// favorites; the favorite actions stop with a readout message when it is null.
    /// </summary>
    public GeometryManager geometryManager;
    /// <summary>
    /// Owns the clip list that export writes out, that import replaces, and that favorites restore
    /// into.
    /// </summary>
    public ShapeAutomationPlayer automationPlayer;

    /// <summary>
    /// Any of these references may be left unassigned; each use is null-checked, and missing preset
    /// group and subgroup fields fall back to "Favorites" and "General".
    /// </summary>
    [Header("Inputs")]
    public TMP_InputField parameterIdInput;
    public TMP_InputField parameterSearchInput;
    public TMP_InputField parameterBrowserSearchInput;
    public TMP_InputField automationPresetNameInput;
    public TMP_InputField automationPresetGroupInput;
    public TMP_InputField automationPresetSubgroupInput;
    /// <summary>
    /// Used only for wheel scrolling in the browser; without it, or without its content or
    /// viewport, TryScrollParameterBrowserFromScroll always returns false.
    /// </summary>
    public ScrollRect parameterBrowserScrollRect;
    /// <summary>
    /// The clip being edited; it may stay null until CaptureSelectedObject supplies one, and it is
    /// replaced when a favorite is restored or a file is imported.
    /// </summary>
    ShapeAutomationClip currentClip;
    /// <summary>
    /// Remembered even when no track is selected, so the preset chosen last is kept on the panel.
    /// </summary>
    ShapeAutomationCurvePreset selectedCurvePreset = ShapeAutomationCurvePreset.Linear;
    /// <summary>
    /// Normalized start of the visible timeline window; FitCurveView resets it to 0 with the end at
    /// 1.
    /// </summary>
    float curveViewStart = 0f;
    /// <summary>
    /// Index into the available parameters of the first row shown by the picker; a new search
    /// resets it to 0 and ScrollParameterPage clamps it.
    /// </summary>
    int parameterPickerOffset = 0;
    /// <summary>
    /// Index of the first of the browser's rows; the browser code assumes eight visible rows
    /// throughout.
    /// </summary>
    int parameterBrowserOffset = 0;
    /// <summary>
    /// When true, the browser's add action replaces the parameter of an existing track instead of
    /// adding a new one; hiding the browser clears it.
    /// </summary>
    bool parameterBrowserRetargetSelectedTrack = false;
    /// <summary>
    /// Root of the browser modal; while it is null, showing and hiding the browser does nothing.
    /// </summary>
    RectTransform parameterBrowserModalRoot;

    /// <summary>
    /// Steps to the parameter after the one whose id is typed in the id input, wrapping at the end.
    /// With five parameters and the input matching index 4, (4 + 1) % 5 gives 0. An id that matches
    /// nothing leaves currentIndex at -1, which selects index 0.
    /// </summary>
    public void SelectNextAvailableParameter()
    {
        if (geometryManager == null)
        {
            UpdateReadout("Automation target unavailable.");
            return;
        }

        // A runtime id of -1 means there is no edit target; the shape-type lookup must also
        // succeed before parameters are listed.
        int targetId = ResolveAutomationEditTargetRuntimeId();
        Shape4D.Shape4DType shapeType;
        if (targetId == -1 ||
            !geometryManager.TryGetAutomationTargetShape(targetId, out shapeType))
        {
            UpdateReadout("No selected object to automate.");
            return;
        }

        // Rebuilt before counting or indexing, so the indices below refer to the current list.
        RefreshAvailableParameterCache();
        if (availableParameters.Count == 0)
        {
            UpdateReadout(string.Format("No implemented automation parameters for {0}.", shapeType));
            return;
        }

        // Compared ordinally and without trimming, so the input text must match an id exactly.
        string currentId = parameterIdInput != null ? parameterIdInput.text : string.Empty;
        int currentIndex = -1;
        for (int i = 0; i < availableParameters.Count; i++)
        {
            if (string.Equals(availableParameters[i].id, currentId, StringComparison.Ordinal))
            {
                currentIndex = i;
                break;
            }
        }

        SelectParameterDefinition((currentIndex + 1) % availableParameters.Count, "Parameter");
    }

    /// <summary>
    /// Normalizes the picker search: null becomes empty and whitespace is trimmed. A query equal to
    /// the stored one returns early, with no offset reset and no redraw. Otherwise the picker jumps
    /// back to its first row, so a shorter result list is never shown from a stale offset.
    /// </summary>
    public void SetParameterSearchQuery(string query)
    {
        string normalizedQuery = query?.Trim() ?? string.Empty;
        if (string.Equals(
            parameterSearchQuery,
            normalizedQuery,
            StringComparison.Ordinal))
        {
            return;
        }

        parameterSearchQuery = normalizedQuery;
        parameterPickerOffset = 0;
        // The input is rewritten only when its text differs from the trimmed query, so typed
        // leading or trailing spaces are removed. SetTextWithoutNotify keeps this write from
        // firing the change callback again.
        if (parameterSearchInput != null &&
            !string.Equals(parameterSearchInput.text, normalizedQuery, StringComparison.Ordinal))
        {
            parameterSearchInput.SetTextWithoutNotify(normalizedQuery);
        }

        UpdateParameterPicker();
    }

    /// <summary>
    /// Change callback of the search input; the readout uses the stored trimmed query, not the raw
    /// text.
    /// </summary>
    void OnParameterSearchChanged(string value)
    {
        SetParameterSearchQuery(value);
        if (string.IsNullOrWhiteSpace(parameterSearchQuery))
        {
            UpdateReadout("Parameter search cleared.");
            return;
        }

        UpdateReadout("Parameter search: " + parameterSearchQuery + ".");
    }

    public void ClearParameterSearch()
    {
        SetParameterSearchQuery(string.Empty);
        UpdateReadout("Parameter search cleared.");
    }

    public void ToggleParameterCatalogExpanded()
    {
        // Toggling only changes how much the picker shows; the search query and the offset are
        // left alone.
        parameterCatalogExpanded = !parameterCatalogExpanded;
        UpdateParameterPicker();
        UpdateReadout(parameterCatalogExpanded
            ? "Available parameters expanded."
            : "Available parameters collapsed. Use Search, Browse, or Next to choose a parameter.");
    }

    /// <summary>
    /// Pages the picker by one screen; only the sign of direction counts, so 3 and 1 both page
    /// forward once. A collapsed catalog is expanded first.
    /// </summary>
    public void ScrollParameterPage(int direction)
    {
        if (!parameterCatalogExpanded)
        {
            parameterCatalogExpanded = true;
            UpdateParameterPicker();
        }

        RefreshAvailableParameterCache();
        if (availableParameters.Count == 0)
        {
            UpdateParameterPicker();
            UpdateReadout(string.IsNullOrWhiteSpace(parameterSearchQuery)
                ? "No implemented automation parameters for the selected object."
                : "No parameters match '" + parameterSearchQuery + "'.");
            return;
        }

        // The page size equals the number of picker buttons, with a minimum of 1 when no buttons
        // exist.
        int visibleSlots = Mathf.Max(1, parameterPickerButtons != null ? parameterPickerButtons.Count : 1);
        int pageSize = Mathf.Max(1, visibleSlots);
        parameterPickerOffset += Math.Sign(direction) * pageSize;
        // The clamp keeps the last page full, so it can overlap the page before it. With 23
        // parameters and 6 buttons, forward paging gives offsets 0, 6, 12, 18, then 24, which
        // clamps to 17. That page reads "Showing parameters 18-23 of 23."
        parameterPickerOffset = Mathf.Clamp(
            parameterPickerOffset,
            0,
            Mathf.Max(0, availableParameters.Count - visibleSlots));
        UpdateParameterPicker();

        // These bounds are 1-based only for the readout; the offset itself stays 0-based.
        int firstVisible = parameterPickerOffset + 1;
        int lastVisible = Mathf.Min(availableParameters.Count, parameterPickerOffset + visibleSlots);
        string listName = string.IsNullOrWhiteSpace(parameterSearchQuery)
            ? "parameters"
            : "matches for '" + parameterSearchQuery + "'";
        UpdateReadout(string.Format("Showing {0} {1}-{2} of {3}.",
            listName,
            firstVisible,
            lastVisible,
            availableParameters.Count));
    }

    public void OpenParameterBrowser()
    {
        OpenParameterBrowserForAddTrack();
    }

    /// <summary>
    /// Opens the browser in add-track mode. A filter index of -1 means no filter, and the browser
    /// search starts from the picker's search text. The page offset and the row selection are
    /// cleared so a previous session does not carry over.
    /// </summary>
    public void OpenParameterBrowserForAddTrack()
    {
        EnsureParameterBrowserModal();
        parameterBrowserRetargetSelectedTrack = false;
        parameterBrowserRetargetTrackIndex = -1;
        parameterBrowserGroupFilterIndex = -1;
        parameterBrowserValueKindFilterIndex = -1;
        parameterBrowserSearchQuery = parameterSearchQuery;
        if (parameterBrowserSearchInput != null)
        {
            parameterBrowserSearchInput.SetTextWithoutNotify(parameterBrowserSearchQuery);
        }

        parameterBrowserOffset = 0;
        selectedBrowserParameterIndex = -1;
        SetParameterBrowserVisible(true);
        UpdateParameterBrowser();
        UpdateReadout("Parameter browser opened.");
    }

    /// <summary>
    /// Opens the browser in retarget mode and stores the selected track index now, so the
    /// replacement goes to that track. A later add action falls back to the current selection only
    /// if this stored index is negative.
    /// </summary>
    void OpenParameterBrowserForSelectedTrackType()
    {
        ShapeAutomationTrack selectedTrack;
        if (!TryGetSelectedTrack(out selectedTrack))
        {
            UpdateReadout("Select a track before replacing its type.");
            return;
        }

        EnsureParameterBrowserModal();
        parameterBrowserRetargetSelectedTrack = true;
        parameterBrowserRetargetTrackIndex = selectedTrackIndex;

        // A blank picker search is replaced by the group name of the track's current parameter, so
        // the browser opens on parameters that match that name as search text.
        string initialQuery = parameterSearchQuery;
        ShapeAutomationParameterDefinition selected;
        if (string.IsNullOrWhiteSpace(initialQuery) &&
            ShapeAutomationParameterCatalog.TryGet(selectedTrack.parameterId, out selected))
        {
            initialQuery = selected.group.ToString();
        }

        parameterBrowserSearchQuery = initialQuery?.Trim() ?? string.Empty;
        parameterBrowserGroupFilterIndex = -1;
        parameterBrowserValueKindFilterIndex = -1;
        if (parameterBrowserSearchInput != null)
        {
            parameterBrowserSearchInput.SetTextWithoutNotify(parameterBrowserSearchQuery);
        }

        parameterBrowserOffset = 0;
        selectedBrowserParameterIndex = -1;
        SetParameterBrowserVisible(true);
        UpdateParameterBrowser();
        UpdateReadout("Browse and select a replacement parameter, then press Replace Track Type.");
    }

    /// <summary>
    /// Chooses retarget mode when a track is selected and add mode otherwise.
    /// </summary>
    void OpenParameterBrowserForFocusedParameterInput()
    {
        ShapeAutomationTrack selectedTrack;
        if (TryGetSelectedTrack(out selectedTrack))
        {
            OpenParameterBrowserForSelectedTrackType();
            return;
        }

        OpenParameterBrowserForAddTrack();
    }

    public void CloseParameterBrowser()
    {
        SetParameterBrowserVisible(false);
        UpdateReadout("Parameter browser closed.");
    }

    /// <summary>
    /// Showing the modal moves it to the last sibling so it draws above the other panel UI. Hiding
    /// it ends retarget mode, so an add action after closing adds a new track.
    /// </summary>
    void SetParameterBrowserVisible(bool visible)
    {
        if (parameterBrowserModalRoot == null)
        {
            return;
        }

        parameterBrowserModalRoot.gameObject.SetActive(visible);
        if (visible)
        {
            parameterBrowserModalRoot.SetAsLastSibling();
        }
        else
        {
            parameterBrowserRetargetSelectedTrack = false;
            parameterBrowserRetargetTrackIndex = -1;
        }
    }

    /// <summary>
    /// Normalizes the browser search the same way as the picker search and returns early when
    /// nothing changed. A non-blank query clears the group and value-kind filters, so this path
    /// never combines typed search with filters. A blank query keeps any filters that are set.
    /// </summary>
    public void SetParameterBrowserSearchQuery(string query)
    {
        string normalizedQuery = query?.Trim() ?? string.Empty;
        if (string.Equals(
            parameterBrowserSearchQuery,
            normalizedQuery,
            StringComparison.Ordinal))
        {
            return;
        }

        parameterBrowserSearchQuery = normalizedQuery;
        parameterBrowserOffset = 0;
        selectedBrowserParameterIndex = -1;
        if (!string.IsNullOrWhiteSpace(normalizedQuery))
        {
            parameterBrowserGroupFilterIndex = -1;
            parameterBrowserValueKindFilterIndex = -1;
        }
        if (parameterBrowserSearchInput != null &&
            !string.Equals(parameterBrowserSearchInput.text, normalizedQuery, StringComparison.Ordinal))
        {
            parameterBrowserSearchInput.SetTextWithoutNotify(normalizedQuery);
        }

        // The browser is redrawn before the scroll view is moved, so the scroll position matches
        // the rebuilt rows.
        UpdateParameterBrowser();
        ScrollParameterBrowserToCurrentOffset();
    }

    void OnParameterBrowserSearchChanged(string value)
    {
        SetParameterBrowserSearchQuery(value);
        UpdateReadout(string.IsNullOrWhiteSpace(parameterBrowserSearchQuery)
            ? "Parameter browser search cleared."
            : "Parameter browser search: " + parameterBrowserSearchQuery + ".");
    }

    /// <summary>
    /// Pages the browser by a fixed eight rows, the same count used for clamping below. With 20
    /// rows, forward paging gives 0, 8, then 16, which clamps to 12. That page reads "Showing
    /// parameter rows 13-20 of 20."
    /// </summary>
    public void ScrollParameterBrowserPage(int direction)
    {
        RefreshParameterBrowserCache();
        if (browserParameters.Count == 0)
        {
            UpdateParameterBrowser();
            UpdateReadout("No parameters match the current browser filters.");
            return;
        }

        int pageSize = Mathf.Max(1, 8);
        parameterBrowserOffset += Math.Sign(direction) * pageSize;
        parameterBrowserOffset = Mathf.Clamp(
            parameterBrowserOffset,
            0,
            Mathf.Max(0, browserParameters.Count - 8));
        UpdateParameterBrowser();
        ScrollParameterBrowserToCurrentOffset();

        int first = parameterBrowserOffset + 1;
        int last = Mathf.Min(browserParameters.Count, parameterBrowserOffset + 8);
        UpdateReadout(string.Format("Showing parameter rows {0}-{1} of {2}.", first, last, browserParameters.Count));
    }

    /// <summary>
    /// Turns a wheel delta into row-sized steps of the browser scroll view. It returns false and
    /// leaves the offset unchanged when the input is not vertical, scroll parts are missing, eight
    /// rows or fewer exist, there is no room to scroll, or the view is already at that edge.
    /// </summary>
    public bool TryScrollParameterBrowserFromScroll(Vector2 scrollDelta, out int newOffset)
    {
        newOffset = parameterBrowserOffset;
        if (!IsVerticalScrollIntent(scrollDelta) ||
            parameterBrowserScrollRect == null ||
            parameterBrowserScrollRect.content == null ||
            parameterBrowserScrollRect.viewport == null)
        {
            return false;
        }

        RefreshParameterBrowserCache();
        if (browserParameters.Count <= 8)
        {
            return false;
        }

        // Forces a layout pass so the viewport and content heights read below match the rows just
        // built.
        Canvas.ForceUpdateCanvases();
        float viewportHeight = Mathf.Max(1f, parameterBrowserScrollRect.viewport.rect.height);
        float contentHeight = Mathf.Max(viewportHeight, parameterBrowserScrollRect.content.rect.height);
        float scrollableHeight = Mathf.Max(0f, contentHeight - viewportHeight);
        if (scrollableHeight <= 0.001f)
        {
            return false;
        }

        // The row pitch in UI units used to turn scroll distance into steps and into a row offset.
        float rowHeight = 51f;
        // A positive y means the wheel moved up, which scrolls toward the top, so the distance
        // from the top shrinks.
        int direction = scrollDelta.y > 0f ? -1 : 1;
        int step = ResolveScrollStep(scrollDelta.y);
        // In Unity a vertical normalized position of 1 is the top, so 1 minus that value, times
        // the scrollable height, is the distance scrolled from the top. With a scrollable height
        // of 510 and a position of 0.8, this is 102. One step down gives 153, a new position of
        // 0.7, and an offset of round(153 / 51) = 3.
        float currentScrollY =
            (1f - Mathf.Clamp01(parameterBrowserScrollRect.verticalNormalizedPosition)) * scrollableHeight;
        float targetScrollY = Mathf.Clamp(currentScrollY + direction * step * rowHeight, 0f, scrollableHeight);
        if (Mathf.Abs(targetScrollY - currentScrollY) <= 0.001f)
        {
            return false;
        }

        parameterBrowserScrollRect.verticalNormalizedPosition =
            1f - Mathf.Clamp01(targetScrollY / scrollableHeight);
        // The row offset is derived from the pixel position and clamped like paging, so paging and
        // wheel scrolling keep one shared offset.
        parameterBrowserOffset = Mathf.Clamp(
            Mathf.RoundToInt(targetScrollY / Mathf.Max(1f, rowHeight)),
            0,
            Mathf.Max(0, browserParameters.Count - 8));
        SyncParameterBrowserScrollState();
        newOffset = parameterBrowserOffset;
        return true;
    }

    /// <summary>
    /// Cycles the group filter through "all" (-1) and each enum value, then restarts at the first
    /// row with no selection.
    /// </summary>
    public void CycleParameterBrowserGroup(int direction)
    {
        int optionCount = Enum.GetValues(typeof(ShapeAutomationParameterGroup)).Length;
        parameterBrowserGroupFilterIndex = CycleFilterIndex(parameterBrowserGroupFilterIndex, direction, optionCount);
        parameterBrowserOffset = 0;
        selectedBrowserParameterIndex = -1;
        UpdateParameterBrowser();
        ScrollParameterBrowserToCurrentOffset();
    }

    public void CycleParameterBrowserValueKind(int direction)
    {
        int optionCount = Enum.GetValues(typeof(ShapeAutomationValueKind)).Length;
        parameterBrowserValueKindFilterIndex = CycleFilterIndex(parameterBrowserValueKindFilterIndex, direction, optionCount);
        parameterBrowserOffset = 0;
        selectedBrowserParameterIndex = -1;
        UpdateParameterBrowser();
        ScrollParameterBrowserToCurrentOffset();
    }

    /// <summary>
    /// Maps -1..n-1 onto 0..n, steps by the sign of direction with wraparound over n + 1 slots, and
    /// maps back. Adding total first keeps the operand non-negative, because the C# remainder keeps
    /// the sign of the dividend. With 4 options, forward from 3 gives (4 + 1 + 5) % 5 = 0, which
    /// returns -1; backward from -1 gives (0 - 1 + 5) % 5 = 4, which returns 3. With no options it
    /// returns -1.
    /// </summary>
    static int CycleFilterIndex(int currentIndex, int direction, int optionCount)
    {
        if (optionCount <= 0)
        {
            return -1;
        }

        int normalizedCurrent = currentIndex + 1;
        int total = optionCount + 1;
        int next = (normalizedCurrent + Math.Sign(direction) + total) % total;
        return next - 1;
    }

    /// <summary>
    /// slot is the row within the visible page; adding the offset gives the index into the filtered
    /// list, which is rebuilt first.
    /// </summary>
    public void SelectParameterBrowserRow(int slot)
    {
        RefreshParameterBrowserCache();
        int index = parameterBrowserOffset + slot;
        SelectParameterBrowserIndex(index);
    }

    /// <summary>
    /// An empty row clears the selection instead of keeping the old one. A valid row is passed to
    /// ApplyParameterDefinition before the browser is redrawn, so the highlight and the panel state
    /// change together.
    /// </summary>
    void SelectParameterBrowserIndex(int index)
    {
        if (index < 0 || index >= browserParameters.Count)
        {
            selectedBrowserParameterIndex = -1;
            UpdateParameterBrowser();
            UpdateReadout("No parameter in this browser row.");
            return;
        }

        selectedBrowserParameterIndex = index;
        ApplyParameterDefinition(browserParameters[index], "Browser parameter");
        UpdateParameterBrowser();
    }

    /// <summary>
    /// With no valid selection, the first row of the current page is selected and applied, so the
    /// button works without clicking a row first. An empty list stops with a message.
    /// </summary>
    public void AddSelectedBrowserParameterTrack()
    {
        RefreshParameterBrowserCache();
        if (selectedBrowserParameterIndex < 0 || selectedBrowserParameterIndex >= browserParameters.Count)
        {
            if (browserParameters.Count == 0)
            {
                UpdateReadout("No parameter selected in browser.");
                return;
            }

            selectedBrowserParameterIndex = Mathf.Clamp(parameterBrowserOffset, 0, browserParameters.Count - 1);
            ApplyParameterDefinition(browserParameters[selectedBrowserParameterIndex], "Browser parameter");
        }

        // Retarget mode replaces the selected browser parameter on a track and does not add one;
        // on failure only the message is shown and the browser is left as it was.
        if (parameterBrowserRetargetSelectedTrack)
        {
            int retargetTrackIndex = parameterBrowserRetargetTrackIndex >= 0
                ? parameterBrowserRetargetTrackIndex
                : selectedTrackIndex;
            string retargetMessage;
            bool retargeted = TryApplyTrackTypeAtIndex(
                retargetTrackIndex,
                browserParameters[selectedBrowserParameterIndex].id,
                out retargetMessage);
            if (retargeted)
            {
                UpdateParameterBrowser();
                UpdateReadout(retargetMessage);
            }
            else
            {
                UpdateReadout(retargetMessage);
            }
            return;
        }

        // Add mode builds the track through AddTrackFromInputs after the selected row has been
        // applied, either when the row was clicked or in the fallback above.
        AddTrackFromInputs();
        UpdateParameterBrowser();
    }

    /// <summary>
    /// The readout shows the exporter's message whether or not the export succeeded.
    /// </summary>
    public void ExportJsonCsv()
    {
        ShapeAutomationExportResult result;
        if (TryExportJsonCsv(out result))
        {
            UpdateReadout(result.message);
            return;
        }

        UpdateReadout(result.message);
    }

    public void ImportLatestJsonCsv()
    {
        ShapeAutomationImportResult result;
        if (TryImportLatestJsonCsv(out result))
        {
            UpdateReadout(result.message);
            return;
        }

        UpdateReadout(result.message);
    }

    /// <summary>
    /// Reads the preset fields; a missing name field gives an empty name.
    /// </summary>
    public void SaveCurrentAutomationFavorite()
    {
        SaveCurrentAutomationFavorite(
            automationPresetNameInput != null ? automationPresetNameInput.text : string.Empty,
            automationPresetGroupInput != null ? automationPresetGroupInput.text : "Favorites",
            automationPresetSubgroupInput != null ? automationPresetSubgroupInput.text : "General");
    }

    /// <summary>
    /// With no clip, capturing the selected object comes first, before the geometry manager check,
    /// and currentClip is passed on even if it is still null. On success, the three fields are
    /// rewritten from the returned summary without firing their callbacks, so they show the names
    /// the manager reports.
    /// </summary>
    public void SaveCurrentAutomationFavorite(
        string presetName,
        string groupName,
        string subgroupName,
        bool saveToFavoritesFolder = true)
    {
        if (currentClip == null)
        {
            CaptureSelectedObject();
        }

        if (geometryManager == null)
        {
            UpdateReadout("Favorites unavailable: geometry manager not configured.");
            return;
        }

        GeometryManager.FavoritePresetSummary summary;
        string message;
        if (geometryManager.TrySaveAutomationFavorite(
            currentClip,
            presetName,
            groupName,
            subgroupName,
            saveToFavoritesFolder,
            out summary,
            out message))
        {
            if (summary != null)
            {
                if (automationPresetNameInput != null)
                {
                    automationPresetNameInput.SetTextWithoutNotify(summary.presetName);
                }
                if (automationPresetGroupInput != null)
                {
                    automationPresetGroupInput.SetTextWithoutNotify(summary.groupName);
                }
                if (automationPresetSubgroupInput != null)
                {
                    automationPresetSubgroupInput.SetTextWithoutNotify(summary.subgroupName);
                }
            }

            UpdateReadout(message);
            return;
        }

        UpdateReadout(message);
    }

    public void SaveCurrentAutomationFavoriteAs()
    {
        SaveCurrentAutomationFavoriteAs(
            automationPresetNameInput != null ? automationPresetNameInput.text : string.Empty,
            automationPresetGroupInput != null ? automationPresetGroupInput.text : "Favorites",
            automationPresetSubgroupInput != null ? automationPresetSubgroupInput.text : "General");
    }

    public void SaveCurrentAutomationFavoriteAs(
        string presetName,
        string groupName,
        string subgroupName,
        bool saveToFavoritesFolder = true)
    {
        SaveCurrentAutomationFavorite(
            BuildSaveAsPresetName(presetName),
            groupName,
            subgroupName,
            saveToFavoritesFolder);
    }

    /// <summary>
    /// Blank names become "Automation"; otherwise the name is trimmed. A space and a UTC stamp in
    /// yyyyMMdd-HHmmss form are then added, so repeated Save As presses more than a second apart
    /// give distinct names.
    /// </summary>
    static string BuildSaveAsPresetName(string presetName)
    {
        string baseName = string.IsNullOrWhiteSpace(presetName)
            ? "Automation"
            : presetName.Trim();
        return baseName + " " + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
    }

    public void ApplyNextAutomationFavorite()
    {
        ApplyAutomationFavorite(
            automationPresetNameInput != null ? automationPresetNameInput.text : string.Empty,
            automationPresetGroupInput != null ? automationPresetGroupInput.text : "Favorites",
            automationPresetSubgroupInput != null ? automationPresetSubgroupInput.text : "General");
    }

    /// <summary>
    /// Picks one restore mode by precedence. A non-blank preset name restores that exact path.
    /// Otherwise a non-blank group or subgroup restores the next favorite in that folder. Otherwise
    /// the next favorite overall is restored. An undo state is recorded before the attempt in every
    /// mode, even if the restore then fails.
    /// </summary>
    public void ApplyAutomationFavorite(string presetName, string groupName, string subgroupName)
    {
        if (geometryManager == null)
        {
            UpdateReadout("Favorites unavailable: geometry manager not configured.");
            return;
        }

        int targetId = ResolveAutomationEditTargetRuntimeId();
        bool hasExactPreset = !string.IsNullOrWhiteSpace(presetName);
        bool hasFolderFilter =
            !string.IsNullOrWhiteSpace(groupName) ||
            !string.IsNullOrWhiteSpace(subgroupName);
        ShapeAutomationClip clip;
        string message;
        bool applied;
        if (hasExactPreset)
        {
            RecordAutomationUndoState();
            applied = geometryManager.TryRestoreAutomationFavoriteByPath(
                automationPlayer,
                targetId,
                groupName,
                subgroupName,
                presetName,
                out clip,
                out message);
        }
        else if (hasFolderFilter)
        {
            RecordAutomationUndoState();
            applied = geometryManager.TryRestoreNextAutomationFavoriteInFolder(
                automationPlayer,
                targetId,
                groupName,
                subgroupName,
                out clip,
                out message);
        }
        else
        {
            RecordAutomationUndoState();
            applied = geometryManager.TryRestoreNextAutomationFavorite(
                automationPlayer,
                targetId,
                out clip,
                out message);
        }

        // On success the restored clip becomes current, the first track (if any) gets focus, the
        // curve selection resets, and the duration field follows the new clip.
        if (applied)
        {
            currentClip = clip;
            selectedTrackIndex = HasTracks() ? 0 : -1;
            ResetCurveSelection();
            if (currentClip != null)
            {
                SyncDurationInput(currentClip.durationSeconds);
            }

            UpdateReadout(message);
            return;
        }

        UpdateReadout(message);
    }

    /// <summary>
    /// Restores one favorite by id, with the same undo recording and the same focus handling on
    /// success as ApplyAutomationFavorite; its message is shown either way.
    /// </summary>
    public void ApplyAutomationFavoriteById(string favoriteId)
    {
        if (geometryManager == null)
        {
            UpdateReadout("Favorites unavailable: geometry manager not configured.");
            return;
        }

        int targetId = ResolveAutomationEditTargetRuntimeId();
        RecordAutomationUndoState();
        ShapeAutomationClip clip;
        string message;
        if (geometryManager.TryRestoreAutomationFavoriteById(
            automationPlayer,
            targetId,
            favoriteId,
            out clip,
            out message))
        {
            currentClip = clip;
            selectedTrackIndex = HasTracks() ? 0 : -1;
            ResetCurveSelection();
            if (currentClip != null)
            {
                SyncDurationInput(currentClip.durationSeconds);
            }
        }

        UpdateReadout(message);
    }

    /// <summary>
    /// Needs a player with at least one clip. The file base name carries a UTC stamp in
    /// yyyyMMdd_HHmmss form, and the files go to the exporter's default directory; the exporter
    /// fills in the result.
    /// </summary>
    public bool TryExportJsonCsv(out ShapeAutomationExportResult result)
    {
        result = new ShapeAutomationExportResult();
        if (automationPlayer == null)
        {
            result.message = "Automation player unavailable.";
            return false;
        }

        if (automationPlayer.clips == null || automationPlayer.clips.Count == 0)
        {
            result.message = "No automation clips to export.";
            return false;
        }

        string baseName = "shape_automation_" +
            DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        return ShapeAutomationExporter.WriteJsonAndCsv(
            automationPlayer.clips,
            ShapeAutomationExporter.ResolveDefaultExportDirectory(),
            baseName,
            out result);
    }

    /// <summary>
    /// An empty path tells TryImportAutomationFile to read the latest clip file in the default
    /// export directory.
    /// </summary>
    public bool TryImportLatestJsonCsv(out ShapeAutomationImportResult result)
    {
        return TryImportAutomationFile(string.Empty, out result);
    }

    public bool TryImportAutomationFile(string filePath, out ShapeAutomationImportResult result)
    {
        result = new ShapeAutomationImportResult();
        if (automationPlayer == null)
        {
            result.message = "Automation player unavailable.";
            return false;
        }

        bool loaded = string.IsNullOrWhiteSpace(filePath)
            ? ShapeAutomationExporter.TryReadLatestClipFile(
                ShapeAutomationExporter.ResolveDefaultExportDirectory(),
                out result)
            : ShapeAutomationExporter.TryReadClipFile(filePath, out result);
        // Undo is recorded only after a file loaded, and before the player's clips are replaced,
        // so a failed read leaves no undo entry.
        if (!loaded)
        {
            return false;
        }

        RecordAutomationUndoState();

        // A readable file that yields no clips in the player still counts as a failed import.
        int loadedCount = automationPlayer.ReplaceClips(result.clips, true);
        if (loadedCount <= 0)
        {
            result.success = false;
            result.message = "Automation import failed: no clips loaded.";
            return false;
        }

        // Runs while currentClip still holds the clip from before the import, whose object id
        // picks which imported clip gets focus.
        currentClip = ResolveFocusedImportedClip();
        selectedTrackIndex = HasTracks() ? 0 : -1;
        ResetCurveSelection();
        if (currentClip != null)
        {
            SyncDurationInput(currentClip.durationSeconds);
        }

        // The result reports the player's clip list and adds the count to the exporter's message:
        // one clip reads "1 clip", three read "3 clips".
        result.clips = automationPlayer.clips;
        result.success = true;
        result.message = string.Format("{0}; loaded {1} clip{2} into the automation player.",
            result.message,
            loadedCount,
            loadedCount == 1 ? string.Empty : "s");
        return true;
    }

    /// <summary>
    /// Picks the imported clip to focus. The first choice is the clip for the same object as the
    /// previous current clip. Next is the clip for the geometry manager's selected object.
    /// Otherwise it takes the first clip. A runtime id of -1 means no object, and null entries are
    /// skipped.
    /// </summary>
    ShapeAutomationClip ResolveFocusedImportedClip()
    {
        if (automationPlayer == null || automationPlayer.clips == null || automationPlayer.clips.Count == 0)
        {
            return null;
        }

        if (currentClip != null && currentClip.objectRuntimeId != -1)
        {
            for (int i = 0; i < automationPlayer.clips.Count; i++)
            {
                ShapeAutomationClip clip = automationPlayer.clips[i];
                if (clip != null && clip.objectRuntimeId == currentClip.objectRuntimeId)
                {
                    return clip;
                }
            }
        }

        int selectedRuntimeId = geometryManager != null
            ? geometryManager.GetSelectedAutomationObjectRuntimeId()
            : -1;
        if (selectedRuntimeId != -1)
        {
            for (int i = 0; i < automationPlayer.clips.Count; i++)
            {
                ShapeAutomationClip clip = automationPlayer.clips[i];
                if (clip != null && clip.objectRuntimeId == selectedRuntimeId)
                {
                    return clip;
                }
            }
        }

        return automationPlayer.clips[0];
    }

    /// <summary>
    /// With a selected track, records undo and replaces its whole curve with the preset spanning
    /// the track's min and max values, which drops any custom keys. Without one, the preset is only
    /// remembered.
    /// </summary>
    public void SetCurvePreset(ShapeAutomationCurvePreset preset)
    {
        selectedCurvePreset = preset;
        ShapeAutomationTrack selectedTrackResult;
        if (TryGetSelectedTrack(out selectedTrackResult))
        {
            RecordAutomationUndoState();
            selectedTrackResult.curve = ShapeAutomationTrack.CreatePresetCurve(
                preset,
                selectedTrackResult.minValue,
                selectedTrackResult.maxValue);
            ResetCurveSelection();
            UpdateReadout(string.Format("Track curve: {0}.", preset));
            return;
        }

        UpdateReadout(string.Format("Curve preset: {0}.", preset));
    }

    /// <summary>
    /// Tries to capture the selected object when no clip exists, and stops with a message if that
    /// still leaves none.
    /// </summary>
    public void SetLoopMode(ShapeAutomationLoopMode mode)
    {
        if (currentClip == null)
        {
            CaptureSelectedObject();
        }

        if (currentClip == null)
        {
            UpdateReadout("Capture an object before setting loop mode.");
            return;
        }

        RecordAutomationUndoState();
        currentClip.loopMode = mode;
        UpdateReadout("Loop mode: " + FormatLoopMode(mode) + ".");
    }

    /// <summary>
    /// Starts a curve gesture at a normalized point, trying three things in order. A hit on the
    /// selected segment's handle starts a curvature drag. A nearby key is selected for a key drag.
    /// Otherwise a new key is added and dragged. The curve undo state is recorded before the hit
    /// tests, so it is recorded whether the press selects or adds.
    /// </summary>
    public bool TryBeginCurveEditFromNormalizedPoint(
        float normalizedTime,
        float normalizedValue,
        out ShapeAutomationCurveDragMode dragMode,
        out string reason)
    {
        dragMode = ShapeAutomationCurveDragMode.None;
        ShapeAutomationTrack selectedTrack;
        if (!TryGetSelectedTrack(out selectedTrack))
        {
            reason = "No focused track.";
            UpdateReadout(reason);
            return false;
        }

        RecordAutomationCurveUndoState();

        if (TryHitSelectedCurveSegmentHandle(selectedTrack, normalizedTime, normalizedValue))
        {
            dragMode = ShapeAutomationCurveDragMode.SegmentCurve;
            reason = "Segment curvature handle selected.";
            UpdateReadout(reason);
            return true;
        }

        int keyIndex;
        float selectedKeyTime;
        float selectedKeyValue;
        if (TrySelectNearestCurveKey(
            selectedTrack,
            normalizedTime,
            normalizedValue,
            out keyIndex,
            out selectedKeyTime,
            out selectedKeyValue))
        {
            SelectCurveKeyForSegment(keyIndex);
            SyncCurveInputsFromNormalizedPoint(selectedKeyTime, selectedKeyValue);
            dragMode = ShapeAutomationCurveDragMode.Key;
            // Key times are normalized, so the message multiplies them by the current duration.
            // Keys at 0.25 and 0.5 in an 8 second clip are reported as a 2 s to 4 s segment.
            reason = HasSelectedCurveSegment()
                ? "Segment selected: " +
                  FormatSeconds(selectedTrack.curve.keys[selectedCurveSegmentStartIndex].time * ResolveCurrentDurationSeconds()) +
                  "-" +
                  FormatSeconds(selectedTrack.curve.keys[selectedCurveSegmentEndIndex].time * ResolveCurrentDurationSeconds()) +
                  "."
                : "Curve key selected at " +
                  FormatSeconds(selectedKeyTime * ResolveCurrentDurationSeconds()) +
                  ".";
            UpdateReadout(reason);
            return true;
        }

        // When the add fails, TryAddCurveKeyFromNormalizedPoint has already set the reason and the
        // readout, and dragMode stays None.
        if (!TryAddCurveKeyFromNormalizedPoint(normalizedTime, normalizedValue, out reason))
        {
            return false;
        }

        dragMode = ShapeAutomationCurveDragMode.Key;
        return true;
    }

    /// <summary>
    /// Returns true only when a gesture began and set a key or segment drag mode.
    /// </summary>
    public bool TryBeginCurveKeyEditFromNormalizedPoint(
        float normalizedTime,
        float normalizedValue,
        out string reason)
    {
        ShapeAutomationCurveDragMode dragMode;
        return TryBeginCurveEditFromNormalizedPoint(
            normalizedTime,
            normalizedValue,
            out dragMode,
            out reason) && dragMode != ShapeAutomationCurveDragMode.None;
    }

    /// <summary>
    /// Maps the normalized value into the track's range whether min is below max or above it. With
    /// min 10 and max -10 the range is -10..10, so 0.75 becomes 5. Time is passed on unclamped, and
    /// the readout always shows the outcome.
    /// </summary>
    public bool TryAddCurveKeyFromNormalizedPoint(float normalizedTime, float normalizedValue, out string reason)
    {
        ShapeAutomationTrack selectedTrack;
        if (!TryGetSelectedTrack(out selectedTrack))
        {
            reason = "No focused track.";
            UpdateReadout(reason);
            return false;
        }

        float minRange = Mathf.Min(selectedTrack.minValue, selectedTrack.maxValue);
        float maxRange = Mathf.Max(selectedTrack.minValue, selectedTrack.maxValue);
        float rawValue = Mathf.Lerp(minRange, maxRange, Mathf.Clamp01(normalizedValue));
        SyncCurveInputsFromNormalizedPoint(normalizedTime, rawValue);
        bool added = TryAddCurveKey(normalizedTime, rawValue, out reason);
        UpdateReadout(reason);
        return added;
    }

    public bool TryMoveSelectedCurveKeyFromNormalizedPoint(float normalizedTime, float normalizedValue, out string reason)
    {
        ShapeAutomationTrack selectedTrack;
        if (!TryGetSelectedTrack(out selectedTrack))
        {
            reason = "No focused track.";
            UpdateReadout(reason);
            return false;
        }

        // With no valid selected key, a drag adds a key at the point instead of failing.
        if (selectedTrack.curve == null ||
            selectedTrack.curve.length == 0 ||
            selectedCurveKeyIndex < 0 ||
            selectedCurveKeyIndex >= selectedTrack.curve.length)
        {
            return TryAddCurveKeyFromNormalizedPoint(normalizedTime, normalizedValue, out reason);
        }

        float clampedTime = Mathf.Clamp01(normalizedTime);
        float minRange = Mathf.Min(selectedTrack.minValue, selectedTrack.maxValue);
        float maxRange = Mathf.Max(selectedTrack.minValue, selectedTrack.maxValue);
        float rawValue = Mathf.Lerp(minRange, maxRange, Mathf.Clamp01(normalizedValue));
        rawValue = Mathf.Clamp(rawValue, minRange, maxRange);

        // The moved key is rebuilt from time and value only, so its earlier tangents are not kept.
        List<Keyframe> keys = new List<Keyframe>(selectedTrack.curve.keys);
        keys[selectedCurveKeyIndex] = new Keyframe(clampedTime, rawValue);
        // Sorting is needed because the key may cross its neighbors. Moving the key at index 0
        // from keys at times 0, 0.5 and 1 to time 0.7 leaves it at index 1 after sorting. That new
        // index is then found again by closest time.
        keys.Sort((left, right) => left.time.CompareTo(right.time));
        ReplaceCurveKeys(selectedTrack, keys);
        selectedCurveKeyIndex = FindClosestKeyIndex(selectedTrack, clampedTime);
        // The segment selection is cleared because its key indices may point at different keys
        // after sorting.
        ClearCurveSegmentSelection();
        SyncCurveInputsFromNormalizedPoint(clampedTime, rawValue);
        reason = "Curve key moved to " + FormatSeconds(clampedTime * ResolveCurrentDurationSeconds()) + ".";
        UpdateReadout(reason);
        return true;
    }

    /// <summary>
    /// Only the value of the point is used; the time is ignored, and the bend comes from the
    /// segment's mid value mapped into the track range.
    /// </summary>
    public bool TryAdjustSelectedCurveSegmentFromNormalizedPoint(
        float normalizedTime,
        float normalizedValue,
        out string reason)
    {
        ShapeAutomationTrack selectedTrack;
        if (!TryGetSelectedTrack(out selectedTrack) || !HasSelectedCurveSegment(selectedTrack))
        {
            reason = "Select two curve dots to bend the segment between them.";
            UpdateReadout(reason);
            return false;
        }

        float minRange = Mathf.Min(selectedTrack.minValue, selectedTrack.maxValue);
        float maxRange = Mathf.Max(selectedTrack.minValue, selectedTrack.maxValue);
        float rawValue = Mathf.Lerp(minRange, maxRange, Mathf.Clamp01(normalizedValue));
        return ApplySelectedCurveSegmentMidValue(rawValue, out reason);
    }

    /// <summary>
    /// Shows a readout only when straightening fails; the edit gesture is ended either way.
    /// </summary>
    public void StraightenSelectedCurveSegment()
    {
        string reason;
        if (!ApplySelectedCurveSegmentLinear(out reason))
        {
            UpdateReadout(reason);
        }

        EndCurveEditGesture();
    }

    /// <summary>
    /// Moves the segment handle by a fraction of the track's value span, clamped to the range. With
    /// a range of 0..4 and a handle at 1, a delta of 0.1 gives 1.4 and a delta of -0.5 clamps to 0.
    /// The gesture ends whether or not the change applied.
    /// </summary>
    public void NudgeSelectedCurveSegment(float normalizedDelta)
    {
        ShapeAutomationTrack selectedTrack;
        float handleTime;
        float handleValue;
        if (!TryGetSelectedTrack(out selectedTrack) ||
            !TryGetSelectedCurveSegmentHandle(out handleTime, out handleValue))
        {
            UpdateReadout("Select two curve dots to bend the segment between them.");
            return;
        }

        float minRange = Mathf.Min(selectedTrack.minValue, selectedTrack.maxValue);
        float maxRange = Mathf.Max(selectedTrack.minValue, selectedTrack.maxValue);
        float rawValue = Mathf.Clamp(
            handleValue + normalizedDelta * Mathf.Abs(maxRange - minRange),
            minRange,
            maxRange);
        string reason;
        if (!ApplySelectedCurveSegmentMidValue(rawValue, out reason))
        {
            UpdateReadout(reason);
        }

        EndCurveEditGesture();
    }

    /// <summary>
    /// Passes 0.5 to ZoomCurveView for zooming in and 2 for zooming out.
    /// </summary>
    public void ZoomCurveIn()
    {
        ZoomCurveView(0.5f, "Timeline zoomed in.");
    }

    public void ZoomCurveOut()
    {
        ZoomCurveView(2f, "Timeline zoomed out.");
    }

    /// <summary>
    /// Resets the timeline window to the whole normalized track from 0 to 1.
    /// </summary>
    public void FitCurveView()
    {
        curveViewStart = 0f;
        curveViewEnd = 1f;
        UpdateReadout("Timeline fit to the full track.");
    }
}
