/*
 * Lets the UI drive the geometry manager and the input settings, and reports each result back as
 * status text. The environment layout, preset and favorites actions each check for a geometry
 * manager, forward to it, put a status message on the favorites label and the event bus, and then
 * call RefreshFavoritePresetStatus. The input preference and gamepad actions update the input
 * status lines, which also rebuild the controls context and binding list. The on-screen keyboard
 * picker shares activeKeyboardRemapPickTarget: Pick Negative or Pick Positive arms it, and the
 * next key click either remaps the current rotation plane or runs a feature shortcut. The sidebar
 * category is tracked through a CategorySelected subscription that BindControlsContextListener
 * sets up.
 */
#pragma warning disable CS0618
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro; // Needed for TMP_InputField
using System.Linq;
using System;
using System.Collections.Generic;
using System.Text;

public partial class UIManager : MonoBehaviour
{
    /// <summary>
    /// Which side of the selected plane's binding the next clicked on-screen key will replace; None
    /// means clicks run feature shortcuts or prompt the user to pick a direction.
    /// </summary>
    private enum KeyboardRemapPickTarget
    {
        None,
        Negative,
        Positive
    }

    /// <summary>
    /// Turns ambient mode on before pinning, so pinning from the UI also switches ambient mode on.
    /// The status reports the pinned count read back after the change.
    /// </summary>
    private void PinSelectedForEnvironment()
    {
        if (geometryManager == null)
        {
            SetFavoritesStatus("Environment recall unavailable: geometry manager not configured.");
            return;
        }

        geometryManager.SetAmbientModeEnabled(true);
        geometryManager.SetSelectionAmbientPinned(true, true);
        SetFavoritesStatus(string.Format("Pinned selected shape(s). Pinned count: {0}.", geometryManager.GetAmbientPinnedShapeCount()));
        // RefreshFavoritePresetStatus replaces the label with the manager's summary without
        // publishing, so the action message above stays on the event bus while the label shows the
        // summary.
        RefreshFavoritePresetStatus();
    }

    private void UnpinSelectedFromEnvironment()
    {
        if (geometryManager == null)
        {
            SetFavoritesStatus("Environment recall unavailable: geometry manager not configured.");
            return;
        }

        // Unlike pinning, unpinning leaves the ambient mode setting as it is.
        geometryManager.SetSelectionAmbientPinned(false, true);
        SetFavoritesStatus(string.Format("Unpinned selected shape(s). Pinned count: {0}.", geometryManager.GetAmbientPinnedShapeCount()));
        RefreshFavoritePresetStatus();
    }

    private void SaveCurrentEnvironmentLayout()
    {
        if (geometryManager == null)
        {
            SetFavoritesStatus("Environment recall unavailable: geometry manager not configured.");
            return;
        }

        // Ambient mode is turned on before saving, as with pinning. A false result is reported as
        // needing at least one shape; on success the count shown is the number of loaded shapes
        // read after the save.
        geometryManager.SetAmbientModeEnabled(true);
        bool saved = geometryManager.SaveAmbientLayout();
        SetFavoritesStatus(saved
            ? string.Format("Saved current environment layout ({0} object(s)).", geometryManager.GetLoadedShapeCount())
            : "Add at least one shape before saving an environment layout.");
        RefreshFavoritePresetStatus();
    }

    private void RestoreCurrentEnvironmentLayout()
    {
        if (geometryManager == null)
        {
            SetFavoritesStatus("Environment recall unavailable: geometry manager not configured.");
            return;
        }

        // The shape dials and wander plane toggles are resynced only when a layout was restored,
        // because only then has the geometry changed under them.
        bool restored = geometryManager.TryRestoreAmbientLayout(true);
        SetFavoritesStatus(restored
            ? "Restored saved environment layout."
            : "No saved environment layout to restore.");
        if (restored)
        {
            SyncShapeDialValuesFromGeometry();
            SyncWanderPlaneTogglesFromGeometry();
        }
        RefreshFavoritePresetStatus();
    }

    private void SaveCurrentEnvironmentPreset()
    {
        if (geometryManager == null)
        {
            SetFavoritesStatus("Environment preset unavailable: geometry manager not configured.");
            return;
        }

        geometryManager.SetAmbientModeEnabled(true);
        // The name comes from the preset name field. The manager's status text is shown whatever
        // the outcome, so failures such as a rejected name reach the user through that status.
        string name = ReadEnvironmentPresetNameInput();
        string status;
        geometryManager.TrySaveCurrentEnvironmentPreset(name, out status);
        SetFavoritesStatus(status);
        RefreshFavoritePresetStatus();
    }

    private void RestoreNextEnvironmentPreset()
    {
        if (geometryManager == null)
        {
            SetFavoritesStatus("Environment preset unavailable: geometry manager not configured.");
            return;
        }

        string requestedName = ReadEnvironmentPresetNameInput();
        bool restored;
        string status;
        // A non-blank name in the field restores that preset by name; a blank field steps to the
        // next saved preset instead, so F8-style restore cycles when no name is typed.
        if (!string.IsNullOrWhiteSpace(requestedName))
        {
            restored = geometryManager.TryRestoreEnvironmentPresetByName(requestedName, out status);
        }
        else
        {
            restored = geometryManager.TryRestoreNextEnvironmentPreset(out status);
        }
        SetFavoritesStatus(status);
        // As with the layout restore, the UI controls are resynced only on success.
        if (restored)
        {
            SyncShapeDialValuesFromGeometry();
            SyncWanderPlaneTogglesFromGeometry();
        }
        RefreshFavoritePresetStatus();
    }

    private void ClearCurrentEnvironmentLayout()
    {
        if (geometryManager == null)
        {
            SetFavoritesStatus("Environment recall unavailable: geometry manager not configured.");
            return;
        }

        // The returned flag picks the message only; the favorites summary is refreshed either way.
        bool cleared = geometryManager.ClearAmbientLayout(true);
        SetFavoritesStatus(cleared
            ? "Cleared saved environment layout."
            : "No saved environment layout to clear.");
        RefreshFavoritePresetStatus();
    }

    private void OpenFavoritesFolder()
    {
        if (geometryManager == null)
        {
            SetFavoritesStatus("Favorites unavailable: geometry manager not configured.");
            return;
        }

        string path = geometryManager.GetFavoritePresetsDirectory();
        // Builds a file URL by prefixing the directory path, so the OS opens the folder with its
        // default handler. The success message is set without checking whether anything opened.
        Application.OpenURL("file://" + path);
        SetFavoritesStatus("Opened favorites folder.");
    }

    private void ClearFavorites()
    {
        if (geometryManager == null)
        {
            SetFavoritesStatus("Favorites unavailable: geometry manager not configured.");
            return;
        }

        string status;
        geometryManager.ClearFavoritePresets(out status);
        SetFavoritesStatus(status);
        RefreshFavoritePresetStatus();
    }

    /// <summary>
    /// Shows the manager's favorites summary on the label without publishing it, makes sure the
    /// runtime automation folder controls exist, then refills the automation preset buttons. Does
    /// nothing without a geometry manager.
    /// </summary>
    private void RefreshFavoritePresetStatus()
    {
        if (geometryManager == null)
        {
            return;
        }
        SetFavoritesStatus(geometryManager.GetFavoritePresetStatusText(), publish: false);
        EnsureRuntimeAutomationFavoriteFolderControls();
        RefreshAutomationFavoritePresetList();
    }

    /// <summary>
    /// Fills the runtime automation preset buttons from the favorites. Summaries are walked from
    /// the end of the array backwards, keeping only Automation entries with a non-blank id and
    /// stopping at six. Button i then shows summary i, or is disabled. Example: three buttons and
    /// one automation preset give button 0 that preset, and buttons 1 and 2 disabled and labelled
    /// "Empty". With no presets, button 0 reads "No saved automation presets yet". Returns early
    /// when no buttons were created.
    /// </summary>
    private void RefreshAutomationFavoritePresetList()
    {
        if (geometryManager == null || runtimeAutomationPresetButtons.Count == 0)
        {
            return;
        }

        // The list is cleared first so its index stays aligned with the button index after each
        // refresh.
        runtimeAutomationPresetButtonSummaries.Clear();
        GeometryManager.FavoritePresetSummary[] summaries = geometryManager.GetFavoritePresetSummaries();
        // The count check caps the collected summaries at six even when more buttons exist; with
        // fewer than six buttons the extra summaries are collected but not shown.
        for (int i = summaries.Length - 1; i >= 0 && runtimeAutomationPresetButtonSummaries.Count < 6; i--)
        {
            GeometryManager.FavoritePresetSummary summary = summaries[i];
            if (summary == null || summary.kind != GeometryManager.FavoritePresetKind.Automation || string.IsNullOrWhiteSpace(summary.favoriteId))
            {
                continue;
            }
            runtimeAutomationPresetButtonSummaries.Add(summary);
        }

        for (int i = 0; i < runtimeAutomationPresetButtons.Count; i++)
        {
            Button button = runtimeAutomationPresetButtons[i];
            if (button == null)
            {
                continue;
            }

            // A button is interactable only when a summary sits at its index, so clicking an empty
            // slot cannot act on a stale entry.
            bool hasPreset = i < runtimeAutomationPresetButtonSummaries.Count;
            button.interactable = hasPreset;
            SetButtonLabel(button, hasPreset
                ? FormatAutomationPresetButtonLabel(runtimeAutomationPresetButtonSummaries[i])
                : (i == 0 ? "No saved automation presets yet" : "Empty"));
        }
    }

    /// <summary>
    /// Builds a two-line label from a summary. Example: displayName " Spin " with trackCount 3
    /// gives "Spin\n3 tracks"; a blank name gives "Automation preset", and a count of 1 uses the
    /// singular "1 track".
    /// </summary>
    private static string FormatAutomationPresetButtonLabel(GeometryManager.FavoritePresetSummary summary)
    {
        if (summary == null)
        {
            return "Empty";
        }
        string name = string.IsNullOrWhiteSpace(summary.displayName) ? "Automation preset" : summary.displayName.Trim();
        string tracks = summary.trackCount == 1 ? "1 track" : string.Format("{0} tracks", summary.trackCount);
        return name + "\n" + tracks;
    }

    /// <summary>
    /// The label is optional. Publishing to the event bus happens only when publish is true and the
    /// message is not blank, so refreshes can update the label quietly.
    /// </summary>
    private void SetFavoritesStatus(string message, bool publish = true)
    {
        if (favoritesStatusText != null)
        {
            favoritesStatusText.text = message;
        }

        if (publish && !string.IsNullOrWhiteSpace(message))
        {
            GameEventBus.PublishMessage(message);
        }
    }
    /// <summary>
    /// Clears an explicit preference so the device default wins.
    /// </summary>
    private void UseDeviceDefaultInputPreference()
    {
        // The message reads the effective preference after clearing, so it names whichever default
        // the device now falls back to.
        FirstRunSetupController.ClearExplicitPreference();
        RefreshInputPreferenceStatus();
        GameEventBus.PublishMessage("Controls: device default (" + FormatInputPreference(FirstRunSetupController.GetEffectivePreference()) + ").");
    }

    /// <summary>
    /// Explicitly prefers keyboard + mouse input, overriding the platform default.
    /// </summary>
    private void UseKeyboardMouseInputPreference()
    {
        FirstRunSetupController.SavePreference(InputPreference.KeyboardMouse);
        RefreshInputPreferenceStatus();
        GameEventBus.PublishMessage("Controls: Keyboard + Mouse override saved.");
    }

    /// <summary>
    /// Explicitly prefers controller/gamepad/XR input, overriding the platform default.
    /// </summary>
    private void UseControllerInputPreference()
    {
        FirstRunSetupController.SavePreference(InputPreference.Controller);
        RefreshInputPreferenceStatus();
        GameEventBus.PublishMessage("Controls: Controller / Gamepad / XR override saved.");
    }

    /// <summary>
    /// CyclePreferredJoystickSlot returns the new slot index, and 0 is reported as "Any connected
    /// gamepad". Otherwise the message uses the label of the newly preferred device.
    /// </summary>
    private void SelectPreviousPreferredGamepad()
    {
        int preferredIndex = GenericGamepadInput.CyclePreferredJoystickSlot(-1);
        RefreshInputPreferenceStatus();
        GameEventBus.PublishMessage(preferredIndex == 0
            ? "Controls: gamepad device set to Any connected gamepad."
            : "Controls: preferred gamepad set to " + GenericGamepadInput.FormatPreferredGamepadLabel() + ".");
    }

    private void SelectNextPreferredGamepad()
    {
        // Same as the previous-gamepad step but moves forward one slot.
        int preferredIndex = GenericGamepadInput.CyclePreferredJoystickSlot(1);
        RefreshInputPreferenceStatus();
        GameEventBus.PublishMessage(preferredIndex == 0
            ? "Controls: gamepad device set to Any connected gamepad."
            : "Controls: preferred gamepad set to " + GenericGamepadInput.FormatPreferredGamepadLabel() + ".");
    }

    private void UseAnyPreferredGamepad()
    {
        GenericGamepadInput.ClearPreferredJoystickSlot();
        RefreshInputPreferenceStatus();
        GameEventBus.PublishMessage("Controls: using Any connected gamepad.");
    }

    /// <summary>
    /// Only rebuilds the status text and re-reads the preferred gamepad label; the device summary
    /// itself is formatted inside RefreshInputPreferenceStatus.
    /// </summary>
    private void RefreshGamepadDeviceList()
    {
        RefreshInputPreferenceStatus();
        GameEventBus.PublishMessage("Controls: refreshed gamepad devices. " + GenericGamepadInput.FormatPreferredGamepadLabel() + ".");
    }

    /// <summary>
    /// The passed preference is ignored because RefreshInputPreferenceStatus reads the effective
    /// preference itself.
    /// </summary>
    private void OnInputPreferenceChanged(InputPreference preference)
    {
        RefreshInputPreferenceStatus();
    }

    /// <summary>
    /// Writes three lines: override or device default with the preference, the active sidebar
    /// screen and selected shape, and the preferred gamepad. Each label is optional, and
    /// RefreshControlsContextStatus runs even when both are missing, so the binding list still
    /// updates.
    /// </summary>
    public void RefreshInputPreferenceStatus()
    {
        InputPreference preference = FirstRunSetupController.GetEffectivePreference();
        string source = FirstRunSetupController.HasExplicitPreference() ? "Override" : "Device default";

        if (inputPreferenceStatusText != null)
        {
            Shape4D.Shape4DType selectedType = ResolveSelectedShapeForControls();
            inputPreferenceStatusText.text =
                source + ": " + FormatInputPreference(preference) +
                "\nScreen: " + ResolveActiveControlsCategory() +
                " | Shape: " + FormatShapeName(selectedType) +
                "\nPreferred gamepad: " + GenericGamepadInput.FormatPreferredGamepadLabel();
        }
        if (inputGamepadDeviceStatusText != null)
        {
            inputGamepadDeviceStatusText.text = GenericGamepadInput.FormatSelectableGamepadSummary();
        }

        RefreshControlsContextStatus();
    }

    /// <summary>
    /// Any preference other than Controller is shown as keyboard and mouse.
    /// </summary>
    private static string FormatInputPreference(InputPreference preference)
    {
        return preference == InputPreference.Controller
            ? "Controller / Gamepad / XR"
            : "Keyboard + Mouse";
    }

    /// <summary>
    /// The flag prevents subscribing twice to CategorySelected. The cached category is seeded from
    /// the controller's current tab so the status is right before the first selection event
    /// arrives.
    /// </summary>
    private void BindControlsContextListener()
    {
        if (categoryTabController == null || controlsCategoryListenerBound)
        {
            return;
        }

        categoryTabController.CategorySelected += OnSidebarCategorySelected;
        controlsCategoryListenerBound = true;

        string current = ResolveSelectedCategoryFromController();
        if (!string.IsNullOrWhiteSpace(current))
        {
            activeControlsCategory = current;
        }
    }

    /// <summary>
    /// Unsubscribes only if a subscription was recorded, and clears the flag so a later bind can
    /// subscribe again.
    /// </summary>
    private void UnbindControlsContextListener()
    {
        if (!controlsCategoryListenerBound || categoryTabController == null)
        {
            return;
        }

        categoryTabController.CategorySelected -= OnSidebarCategorySelected;
        controlsCategoryListenerBound = false;
    }

    /// <summary>
    /// The tab index is ignored; a blank title falls back to "Shapes", the same default used when
    /// resolving the category.
    /// </summary>
    private void OnSidebarCategorySelected(int _, string title)
    {
        activeControlsCategory = string.IsNullOrWhiteSpace(title) ? "Shapes" : title;
        RefreshInputPreferenceStatus();
    }

    /// <summary>
    /// Prefers the controller's live selection, then the title cached from the last event, then
    /// "Shapes". This keeps the text correct even if events were missed.
    /// </summary>
    private string ResolveActiveControlsCategory()
    {
        string categoryFromController = ResolveSelectedCategoryFromController();
        if (!string.IsNullOrWhiteSpace(categoryFromController))
        {
            return categoryFromController;
        }
        if (!string.IsNullOrWhiteSpace(activeControlsCategory))
        {
            return activeControlsCategory;
        }
        return "Shapes";
    }

    /// <summary>
    /// Returns an empty string when there is no controller, no tab list, a null tab, or a selected
    /// index outside the list, such as -1 or one past the end. Callers treat empty as "not known".
    /// </summary>
    private string ResolveSelectedCategoryFromController()
    {
        if (categoryTabController == null
            || categoryTabController.SelectedCategoryIndex < 0
            || categoryTabController.tabs == null
            || categoryTabController.SelectedCategoryIndex >= categoryTabController.tabs.Count)
        {
            return string.Empty;
        }

        SidebarCategoryTabController.CategoryTab tab = categoryTabController.tabs[categoryTabController.SelectedCategoryIndex];
        return tab == null ? string.Empty : tab.title;
    }

    /// <summary>
    /// Without the context label it still refreshes the binding list. Otherwise it shows the
    /// binding of the plane chosen in the remap field, then the hint for the active category and
    /// the hint for the selected shape, one per line.
    /// </summary>
    public void RefreshControlsContextStatus()
    {
        if (inputContextStatusText == null)
        {
            RefreshKeyboardBindingList();
            return;
        }

        InputPreference preference = FirstRunSetupController.GetEffectivePreference();
        Shape4D.Shape4DType selectedType = ResolveSelectedShapeForControls();
        string category = ResolveActiveControlsCategory();
        // The plane field value is read as an index and cast straight to the RotationPlane4D enum.
        RotationPlane4D selectedPlane = (RotationPlane4D)ReadPlaneIndex(inputRemapPlaneInput);
        RotationPlaneBinding planeBinding = ResolveCurrentBinding(selectedPlane);

        inputContextStatusText.text =
            FormatCurrentPlaneBinding(preference, selectedPlane, planeBinding) +
            "\n" + GetCategoryControlHint(category) +
            "\n" + GetShapeControlHint(selectedType);

        RefreshKeyboardBindingList();
    }

    /// <summary>
    /// Arms the picker for the negative key. The status names the plane chosen at this moment, but
    /// the click handler reads the plane field again when the key is clicked.
    /// </summary>
    private void StartKeyboardNegativeRemap()
    {
        activeKeyboardRemapPickTarget = KeyboardRemapPickTarget.Negative;
        SetKeyboardHoverStatus(
            string.Format("Click a keyboard key to set the negative direction for {0}.", (RotationPlane4D)ReadPlaneIndex(inputRemapPlaneInput)));
        GameEventBus.PublishMessage("Keyboard remap: click a key for the negative direction.");
    }

    /// <summary>
    /// Arms the picker for the positive key, mirroring the negative case.
    /// </summary>
    private void StartKeyboardPositiveRemap()
    {
        activeKeyboardRemapPickTarget = KeyboardRemapPickTarget.Positive;
        SetKeyboardHoverStatus(
            string.Format("Click a keyboard key to set the positive direction for {0}.", (RotationPlane4D)ReadPlaneIndex(inputRemapPlaneInput)));
        GameEventBus.PublishMessage("Keyboard remap: click a key for the positive direction.");
    }

    /// <summary>
    /// Disarms the picker and restores the idle instructions that the hover-clear handler also
    /// uses.
    /// </summary>
    private void CancelKeyboardRemap()
    {
        activeKeyboardRemapPickTarget = KeyboardRemapPickTarget.None;
        SetKeyboardHoverStatus("Keyboard picker idle. Hover any key for its action, plane role, and remap conflict guidance. WASDQE controls selected-object 3D rotation planes; J/L, K/I, and U/O fold through 4D W-planes. Click 6-9 for selected-object effects, G for Edges Visible, or choose Pick Negative / Pick Positive to remap the current plane.");
        GameEventBus.PublishMessage("Keyboard remap cancelled.");
    }

    /// <summary>
    /// Composes the hover panel: key name, every role the key has, the action description supplied
    /// by the caller, remap guidance, and a last line that depends on the picker. An armed picker
    /// offers assignment to the current plane, a feature shortcut key offers to run, and any other
    /// key tells the user to pick a direction. A blank display name falls back to the KeyCode name.
    /// </summary>
    public void ShowDesktopKeyboardKeyHint(KeyCode keyCode, string displayName, string description)
    {
        string keyName = string.IsNullOrWhiteSpace(displayName) ? keyCode.ToString() : displayName;
        string role = DescribeKeyboardKeyRole(keyCode);
        string conflict = DescribeKeyboardRemapSafety(keyCode);
        string remapAction = activeKeyboardRemapPickTarget == KeyboardRemapPickTarget.Negative
            ? string.Format("Click to assign {0} as the negative key for {1}.", keyName, (RotationPlane4D)ReadPlaneIndex(inputRemapPlaneInput))
            : activeKeyboardRemapPickTarget == KeyboardRemapPickTarget.Positive
                ? string.Format("Click to assign {0} as the positive key for {1}.", keyName, (RotationPlane4D)ReadPlaneIndex(inputRemapPlaneInput))
                : IsDesktopFeatureShortcutKey(keyCode)
                    ? "Click to run this selected-object shortcut, or choose Pick Negative / Pick Positive first to remap the current plane."
                    : "Use Pick Negative or Pick Positive first, then click a key to remap the current plane.";
        SetKeyboardHoverStatus(keyName + "\nRole: " + role + "\nAction: " + description + "\nRemap: " + conflict + "\n" + remapAction);
    }

    /// <summary>
    /// While a pick is armed the hover text is left alone, so the "click a key" instruction stays
    /// visible as the pointer leaves keys.
    /// </summary>
    public void ClearDesktopKeyboardKeyHint(KeyCode _)
    {
        if (activeKeyboardRemapPickTarget != KeyboardRemapPickTarget.None)
        {
            return;
        }
        SetKeyboardHoverStatus("Keyboard picker idle. Hover any key for its action, plane role, and remap conflict guidance. WASDQE controls selected-object 3D rotation planes; J/L, K/I, and U/O fold through 4D W-planes. Click 6-9 for selected-object effects, G for Edges Visible, or choose Pick Negative / Pick Positive to remap the current plane.");
    }

    /// <summary>
    /// Rejects KeyCode.None. With no pick armed, the click runs a feature shortcut or prompts for a
    /// direction. With a pick armed, the current binding's keys are loaded, the chosen side is
    /// replaced, both key fields are rewritten, and the remap is applied and reported.
    /// </summary>
    public void HandleDesktopKeyboardKeyClicked(KeyCode keyCode)
    {
        if (keyCode == KeyCode.None)
        {
            SetKeyboardHoverStatus("That key cannot be assigned.");
            return;
        }

        if (activeKeyboardRemapPickTarget == KeyboardRemapPickTarget.None)
        {
            if (TryRunDesktopFeatureShortcut(keyCode))
            {
                return;
            }

            SetKeyboardHoverStatus("Choose Pick Negative or Pick Positive first, then click a keyboard key.");
            GameEventBus.PublishMessage("Keyboard remap: choose a direction before clicking a key.");
            return;
        }

        RotationPlane4D selectedPlane = (RotationPlane4D)ReadPlaneIndex(inputRemapPlaneInput);
        RotationPlaneBinding currentBinding = ResolveCurrentBinding(selectedPlane);
        // A plane with no binding starts from J and L, so picking one side still leaves a full
        // pair. Example: picking Positive and clicking M on an unbound plane gives J and M.
        KeyCode negativeKey = currentBinding?.negativeKey ?? KeyCode.J;
        KeyCode positiveKey = currentBinding?.positiveKey ?? KeyCode.L;

        if (activeKeyboardRemapPickTarget == KeyboardRemapPickTarget.Negative)
        {
            negativeKey = keyCode;
        }
        else
        {
            positiveKey = keyCode;
        }

        // Both fields are written, the unchanged side with its current key, so they hold the
        // complete pair before ApplyKeyboardRemapFromInputs runs. SetTextWithoutNotify avoids
        // firing the fields' change listeners.
        if (inputKeyboardNegativeKeyInput != null)
        {
            inputKeyboardNegativeKeyInput.SetTextWithoutNotify(negativeKey.ToString());
        }

        if (inputKeyboardPositiveKeyInput != null)
        {
            inputKeyboardPositiveKeyInput.SetTextWithoutNotify(positiveKey.ToString());
        }

        // The target is copied before it is reset so the message can still name the direction. It
        // is reset before applying, so a second click is not treated as another assignment.
        KeyboardRemapPickTarget appliedTarget = activeKeyboardRemapPickTarget;
        activeKeyboardRemapPickTarget = KeyboardRemapPickTarget.None;
        ApplyKeyboardRemapFromInputs();
        string direction = appliedTarget == KeyboardRemapPickTarget.Negative ? "negative" : "positive";
        SetKeyboardHoverStatus(string.Format(
            "{0} is now the {1} key for {2}. The binding list below has been refreshed.",
            keyCode,
            direction,
            selectedPlane));
        // The binding list is rebuilt so the new key shows at once alongside any overlapping
        // roles.
        RefreshKeyboardBindingList();
    }

    /// <summary>
    /// Returns true when the click was used as a shortcut, including when there is no geometry
    /// manager and only a message is shown, so the caller does not also prompt for a remap
    /// direction. A key passing IsDesktopFeatureShortcutKey but missing from the switch returns
    /// false.
    /// </summary>
    private bool TryRunDesktopFeatureShortcut(KeyCode keyCode)
    {
        if (!IsDesktopFeatureShortcutKey(keyCode))
        {
            return false;
        }

        if (geometryManager == null)
        {
            SetKeyboardHoverStatus("Select an object before using selected-object feature shortcuts.");
            GameEventBus.PublishMessage("Select an object before using selected-object feature shortcuts.");
            return true;
        }

        switch (keyCode)
        {
            case KeyCode.Alpha6:
                geometryManager.ApplyContinuousSmoothPreset();
                SetKeyboardHoverStatus("6 Smooth Surface shortcut ran for the selected object.");
                break;
            case KeyCode.Alpha7:
                ToggleDesktopKeyboardEdgeEffect(EdgeColorEffectMode.SolidStrobe);
                SetKeyboardHoverStatus("7 Edge Pulse shortcut ran for the selected object.");
                break;
            case KeyCode.Alpha8:
                ToggleDesktopKeyboardEdgeEffect(EdgeColorEffectMode.RainbowEdges);
                SetKeyboardHoverStatus("8 Spectrum Edges shortcut ran for the selected object.");
                break;
            case KeyCode.Alpha9:
                // Wander is toggled by inverting the selected shape's current wander state.
                geometryManager.SetSelectionAutoRotateWander(!geometryManager.GetSelectedShapeAutoRotateWander());
                SetKeyboardHoverStatus("9 Wander Motion shortcut ran for the selected object.");
                break;
            case KeyCode.G:
                ToggleDesktopKeyboardEdgesVisible();
                SetKeyboardHoverStatus("G Edges Visible shortcut ran for the selected object.");
                break;
            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// The G shortcut flips edge visibility from the selected shape's current state. The sidebar
    /// toggle is updated without notify, so its listener does not apply the change a second time.
    /// </summary>
    private void ToggleDesktopKeyboardEdgesVisible()
    {
        bool nextVisible = !geometryManager.GetSelectedShapeEdgesVisible();
        geometryManager.SetSelectionEdgesVisible(nextVisible);
        if (edgeToggle != null)
        {
            edgeToggle.SetIsOnWithoutNotify(nextVisible);
        }
    }

    /// <summary>
    /// Pressing a mode's key turns that mode on, or off if it is already active. Example: with
    /// RainbowEdges active, 7 switches to SolidStrobe; pressing 7 again sets Off.
    /// </summary>
    private void ToggleDesktopKeyboardEdgeEffect(EdgeColorEffectMode mode)
    {
        EdgeColorEffectMode current = geometryManager.GetSelectedShapeEdgeColorEffectMode();
        EdgeColorEffectMode next = current == mode ? EdgeColorEffectMode.Off : mode;
        geometryManager.SetSelectionEdgeColorEffectMode(next);
    }

    private void SetKeyboardHoverStatus(string text)
    {
        if (keyboardHoverStatusText != null)
        {
            keyboardHoverStatusText.text = text;
        }
    }

    /// <summary>
    /// Rebuilds the whole binding help text from scratch each call: input mode, gamepad summary,
    /// then one line per non-null plane binding. The list is followed by fixed remap instructions
    /// and fixed control lists. A null input or empty binding list shows a "not configured" line
    /// instead.
    /// </summary>
    private void RefreshKeyboardBindingList()
    {
        if (keyboardBindingListText == null)
        {
            return;
        }

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Keyboard, Bluetooth keyboard, controller, and gamepad bindings");
        sb.AppendLine("Bluetooth keyboards use the OS keyboard path; Unity-visible gamepads can be selected below; Quest/Oculus controllers use XR.");
        sb.AppendLine("Input mode: " + FormatInputPreference(FirstRunSetupController.GetEffectivePreference()));
        sb.AppendLine(GenericGamepadInput.FormatSelectableGamepadSummary());
        sb.AppendLine("4D rotation planes:");

        RotationPlaneInput rotationInput = ResolveRotationInput();
        if (rotationInput == null || rotationInput.bindings == null || rotationInput.bindings.Count <= 0)
        {
            sb.AppendLine("Rotation input is not configured yet.");
        }
        else
        {
            for (int i = 0; i < rotationInput.bindings.Count; i++)
            {
                RotationPlaneBinding binding = rotationInput.bindings[i];
                if (binding == null)
                {
                    continue;
                }
                // Each line lists the plane, its keyboard negative/positive keys and its
                // controller negative/positive keys in that order.
                sb.AppendLine(string.Format(
                    "{0}: keyboard {1}/{2}; controller {3}/{4}",
                    binding.plane,
                    binding.negativeKey,
                    binding.positiveKey,
                    binding.controllerNegativeKey,
                    binding.controllerPositiveKey));
            }
        }

        sb.AppendLine();
        sb.AppendLine("How to remap:");
        sb.AppendLine("Choose a 4D plane, click Pick Negative or Pick Positive, then click a visual keyboard key. Reset to Default Bindings restores the shipped keyboard/controller map.");
        sb.AppendLine("Hover any key in the keyboard map for its action, current 4D role, and conflict guidance before assigning it.");
        sb.AppendLine();
        sb.AppendLine("Desktop navigation, object, and gamepad controls:");
        sb.AppendLine("F1 focus view; F2 hide/show menu; F5 Object Automation; F6 Edit Objects; F7 save environment preset; F8 restore environment preset; Shift+F7 pins selected shape.");
        sb.AppendLine("1-5 switch interaction modes; 6 Smooth Surface; 7 Edge Pulse; 8 Spectrum Edges; 9 Wander Motion; G Edges Visible.");
        sb.AppendLine("PageUp/PageDown select objects; Backspace deletes selected; Shift+Backspace or Delete clears all.");
        sb.AppendLine("Mouse wheel zooms the camera in close. With a selected shape, scroll or +/- scales the shape.");
        sb.AppendLine("Click a visible shape to select it. Drag a selected shape to move it; empty-space drag rotates.");
        sb.AppendLine("WASDQE rotates the selected object through the 3D planes: A/D XY, S/W XZ, Q/E YZ. Shift+WASD moves it. Right-hand J/L, K/I, and U/O fold through XW, YW, and ZW. +/- scales; Z/C keyboard grab shortcuts.");
        sb.AppendLine("Gamepad: left stick rotates in 3D, right stick folds through 4D planes, triggers scale, shoulders cycle 3D/4D control pairs.");
        sb.AppendLine("Expected gamepad families: Xbox, PlayStation, Switch Pro/Joy-Con style, and generic HID Bluetooth/USB controllers when exposed through Unity.");

        keyboardBindingListText.text = sb.ToString();
    }

    /// <summary>
    /// Gathers every role a key plays. First each binding where it is the negative or positive key
    /// adds one entry, then a fixed feature role from the switch, if any. Entries are joined with
    /// ", ". Example: if G were also a plane's positive key, the result would list that plane's
    /// positive role followed by "Edges visible toggle". A key with no roles gets the "Unassigned"
    /// text.
    /// </summary>
    private string DescribeKeyboardKeyRole(KeyCode keyCode)
    {
        List<string> roles = new List<string>();
        RotationPlaneInput rotationInput = ResolveRotationInput();
        if (rotationInput != null && rotationInput.bindings != null)
        {
            for (int i = 0; i < rotationInput.bindings.Count; i++)
            {
                RotationPlaneBinding binding = rotationInput.bindings[i];
                if (binding == null)
                {
                    continue;
                }

                if (binding.negativeKey == keyCode)
                {
                    roles.Add(binding.plane + " negative");
                }
                if (binding.positiveKey == keyCode)
                {
                    roles.Add(binding.plane + " positive");
                }
            }
        }

        string featureRole;
        switch (keyCode)
        {
            case KeyCode.F1:
                featureRole = "Focus View";
                break;
            case KeyCode.F2:
                featureRole = "Hide/show desktop menu";
                break;
            case KeyCode.F3:
                featureRole = "Debug overlay";
                break;
            case KeyCode.F4:
                featureRole = "Course/preset panel";
                break;
            case KeyCode.F5:
                featureRole = "Object Automation";
                break;
            case KeyCode.F6:
                featureRole = "Edit Objects";
                break;
            case KeyCode.F7:
                featureRole = "Save Environment Preset; Shift+F7 pins selected shape";
                break;
            case KeyCode.F8:
                featureRole = "Restore named or next Environment Preset";
                break;
            case KeyCode.Space:
                featureRole = "Intro/guided overlay advance; reload current shape when the desktop workspace reset action is bound";
                break;
            case KeyCode.PageUp:
                featureRole = "Select previous object";
                break;
            case KeyCode.PageDown:
                featureRole = "Select next object";
                break;
            case KeyCode.Backspace:
                featureRole = "Delete selected object";
                break;
            case KeyCode.Delete:
                featureRole = "Delete all objects";
                break;
            case KeyCode.RightShift:
            case KeyCode.LeftShift:
                featureRole = "Fine control / move modifier";
                break;
            case KeyCode.RightAlt:
            case KeyCode.LeftAlt:
                featureRole = "Alternate W-plane mouse rotation modifier";
                break;
            // These texts describe the default WASD layout; if a binding moves these keys, the
            // plane roles gathered above still list the actual binding alongside this fixed text.
            case KeyCode.W:
                featureRole = "Selected-object 3D pitch up; Shift+W moves forward";
                break;
            case KeyCode.A:
                featureRole = "Selected-object 3D yaw left; Shift+A moves left";
                break;
            case KeyCode.S:
                featureRole = "Selected-object 3D pitch down; Shift+S moves backward";
                break;
            case KeyCode.D:
                featureRole = "Selected-object 3D yaw right; Shift+D moves right";
                break;
            case KeyCode.UpArrow:
            case KeyCode.DownArrow:
            case KeyCode.RightArrow:
            case KeyCode.LeftArrow:
                featureRole = "Spare navigation key; selected-object 3D controls use WASD by default";
                break;
            case KeyCode.C:
            case KeyCode.Z:
                featureRole = "Keyboard grab shortcut";
                break;
            case KeyCode.Minus:
            case KeyCode.KeypadMinus:
                featureRole = "Scale down selected object";
                break;
            case KeyCode.Equals:
            case KeyCode.KeypadPlus:
                featureRole = "Scale up selected object";
                break;
            case KeyCode.Alpha1:
                featureRole = "Explore mode";
                break;
            case KeyCode.Alpha2:
                featureRole = "Manipulate mode";
                break;
            case KeyCode.Alpha3:
                featureRole = "Dice mode";
                break;
            case KeyCode.Alpha4:
                featureRole = "Auto-rotate mode";
                break;
            case KeyCode.Alpha5:
                featureRole = "Highlight mode";
                break;
            case KeyCode.Alpha6:
                featureRole = "Smooth Surface";
                break;
            case KeyCode.Alpha7:
                featureRole = "Edge Pulse";
                break;
            case KeyCode.Alpha8:
                featureRole = "Spectrum Edges";
                break;
            case KeyCode.Alpha9:
                featureRole = "Wander Motion";
                break;
            case KeyCode.V:
                featureRole = "Vertex markers";
                break;
            case KeyCode.G:
                featureRole = "Edges visible toggle";
                break;
            case KeyCode.F:
                featureRole = "Faces toggle";
                break;
            case KeyCode.N:
                featureRole = "Labels/numbering toggle";
                break;
            case KeyCode.H:
                featureRole = "High contrast toggle";
                break;
            case KeyCode.P:
                featureRole = "Disco Colors toggle / challenge pause";
                break;
            case KeyCode.LeftBracket:
                featureRole = "Previous shape/function/demo item where bound";
                break;
            case KeyCode.RightBracket:
                featureRole = "Next shape/function/demo item where bound";
                break;
            case KeyCode.Comma:
                featureRole = "Previous demo/preset item where bound";
                break;
            case KeyCode.Period:
                featureRole = "Next demo/preset item where bound";
                break;
            default:
                featureRole = string.Empty;
                break;
        }

        if (!string.IsNullOrWhiteSpace(featureRole))
        {
            roles.Add(featureRole);
        }

        // Only an empty role list falls back to the unassigned text, so a key with a plane binding
        // alone still reports that binding.
        return roles.Count > 0 ? string.Join(", ", roles) : "Unassigned in the current control map";
    }

    /// <summary>
    /// The checks run from strictest to loosest: system shortcuts first, then object shortcuts, so
    /// a key in both groups gets the fixed-shortcut warning. Any other key except None is reported
    /// as assignable.
    /// </summary>
    private string DescribeKeyboardRemapSafety(KeyCode keyCode)
    {
        if (keyCode == KeyCode.None)
        {
            return "Not assignable.";
        }

        if (IsDesktopSystemShortcutKey(keyCode))
        {
            return "Fixed desktop/app shortcut. Avoid assigning this to a 4D plane unless you intentionally want a conflict.";
        }

        if (IsDesktopObjectShortcutKey(keyCode))
        {
            return "Assignable, but this key also controls object/navigation actions. The binding list below will show the overlap.";
        }

        return "Assignable for 4D plane rotation.";
    }
}
