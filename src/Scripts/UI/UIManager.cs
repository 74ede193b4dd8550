/*
 * Builds a runtime automation-preset panel when scene-assigned inputs or buttons are missing, and
 * routes favorite and preset actions to geometryManager and shapeAutomationPanelController.
 * EnsureRuntimeAutomationFavoriteFolderControls puts a container under the parent of
 * favoritesStatusText and fills in only the null input and button references, using the two
 * factory helpers. It wires listeners on the buttons it creates, then
 * EnsureRuntimeAutomationPresetList adds six slot buttons that index into
 * runtimeAutomationPresetButtonSummaries. The Read helpers give the handlers default folder names,
 * and most handlers report through SetFavoritesStatus and then refresh the favorites status.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class UIManager : MonoBehaviour {
    /// <summary>
    /// Seeds empty or whitespace-only folder fields with the same defaults the Read helpers fall
    /// back to. SetTextWithoutNotify leaves onValueChanged listeners unfired, and the name field is
    /// left as it is.
    /// </summary>
    private void InitializeAutomationFavoriteInputs() {
        if (automationFavoriteGroupInput != null && string.IsNullOrWhiteSpace(automationFavoriteGroupInput.text)) {
            automationFavoriteGroupInput.SetTextWithoutNotify("Favorites");
        }
        if (automationFavoriteSubgroupInput != null && string.IsNullOrWhiteSpace(automationFavoriteSubgroupInput.text)) {
            automationFavoriteSubgroupInput.SetTextWithoutNotify("General");
        }
    }

    /// <summary>
    /// Returns before building anything, including the preset list, when favoritesStatusText or its
    /// parent is null, because the new controls are parented beside the status text.
    /// </summary>
    private void EnsureRuntimeAutomationFavoriteFolderControls() {
        if (favoritesStatusText == null) {
            return;
        }

        Transform parent = favoritesStatusText.transform.parent;
        if (parent == null) {
            return;
        }

        // If any one of these seven references is null, a whole new container is built, but only
        // the null references are filled. For example, if only openFavoritesFolderButton is null,
        // the container gets a title, an input row with no fields, and an action row holding one
        // "Folder" button. Once a call has filled every reference, later calls take the else
        // branch, so no second container is made.
        bool needsControlArea =
            automationFavoriteNameInput == null ||
            automationFavoriteGroupInput == null ||
            automationFavoriteSubgroupInput == null ||
            saveAutomationFavoriteButton == null ||
            saveAutomationFavoriteAsButton == null ||
            applyAutomationFavoriteButton == null ||
            openFavoritesFolderButton == null;

        // The list defaults to the status text's parent. It goes inside the runtime container when
        // one is built now, or when one exists from an earlier call.
        Transform listParent = parent;
        if (needsControlArea) {
            // The anchors span the bottom edge, (0,0) to (1,0), with a bottom-centre pivot, so a
            // sizeDelta.x of 0 gives full parent width at a height of 280. The LayoutElement
            // repeats the 280 height for when the parent is driven by a layout group.
            GameObject root = new GameObject("RuntimeAutomationPresetFolderControls", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            root.transform.SetParent(parent, false);
            runtimeAutomationPresetControlsRoot = root.GetComponent<RectTransform>();
            runtimeAutomationPresetControlsRoot.anchorMin = new Vector2(0f, 0f);
            runtimeAutomationPresetControlsRoot.anchorMax = new Vector2(1f, 0f);
            runtimeAutomationPresetControlsRoot.pivot = new Vector2(0.5f, 0f);
            runtimeAutomationPresetControlsRoot.sizeDelta = new Vector2(0f, 280f);
            root.GetComponent<LayoutElement>().preferredHeight = 280f;

            Image bg = root.GetComponent<Image>();
            bg.color = new Color(0.025f, 0.032f, 0.045f, 0.72f);
            bg.raycastTarget = true;

            // The children fill the width but keep their own preferred heights: title 20, input
            // row 42, action row 38, plus the 146 list added later.
            VerticalLayoutGroup vlg = root.GetComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(8, 8, 7, 7);
            vlg.spacing = 5f;
            vlg.childAlignment = TextAnchor.MiddleCenter;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            GameObject titleGo = new GameObject("AutomationPresetFolderTitle", typeof(RectTransform));
            titleGo.transform.SetParent(root.transform, false);
            TextMeshProUGUI titleText = titleGo.AddComponent<TextMeshProUGUI>();
            titleText.text = "Automation Presets";
            titleText.fontSize = 15f;
            titleText.alignment = TextAlignmentOptions.Left;
            titleText.color = new Color(0.88f, 0.93f, 1f, 0.96f);
            titleGo.AddComponent<LayoutElement>().preferredHeight = 20f;

            GameObject inputRow = new GameObject("AutomationPresetFolderInputRow", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            inputRow.transform.SetParent(root.transform, false);
            HorizontalLayoutGroup inputRowLayout = inputRow.GetComponent<HorizontalLayoutGroup>();
            inputRowLayout.spacing = 6f;
            inputRowLayout.childAlignment = TextAnchor.MiddleCenter;
            inputRowLayout.childControlWidth = true;
            inputRowLayout.childControlHeight = true;
            inputRowLayout.childForceExpandWidth = true;
            inputRowLayout.childForceExpandHeight = false;
            inputRow.AddComponent<LayoutElement>().preferredHeight = 42f;

            // Each field is created only when no existing field is assigned. The placeholders
            // "Favorites" and "General" match the defaults the Read helpers substitute for blank
            // text. Flexible widths of 1.25:1:1 give the name field about 38% of the row.
            if (automationFavoriteNameInput == null) {
                automationFavoriteNameInput = CreateRuntimeAutomationPresetInput(inputRow.transform, "Animation", "Preset name", 1.25f);
            }
            if (automationFavoriteGroupInput == null) {
                automationFavoriteGroupInput = CreateRuntimeAutomationPresetInput(inputRow.transform, "Folder", "Favorites", 1f);
            }
            if (automationFavoriteSubgroupInput == null) {
                automationFavoriteSubgroupInput = CreateRuntimeAutomationPresetInput(inputRow.transform, "Subfolder", "General", 1f);
            }

            // These flags record which buttons are being created now, so that only those get
            // listeners below. A button that was already assigned keeps whatever wiring it has and
            // gets no second handler here.
            bool createSave = saveAutomationFavoriteButton == null;
            bool createSaveAs = saveAutomationFavoriteAsButton == null;
            bool createApply = applyAutomationFavoriteButton == null;
            bool createOpenFolder = openFavoritesFolderButton == null;
            bool needsRuntimeActions = createSave || createSaveAs || createApply || createOpenFolder;
            if (needsRuntimeActions) {
                GameObject actionRow = new GameObject("AutomationPresetActionRow", typeof(RectTransform), typeof(HorizontalLayoutGroup));
                actionRow.transform.SetParent(root.transform, false);
                HorizontalLayoutGroup actionLayout = actionRow.GetComponent<HorizontalLayoutGroup>();
                actionLayout.spacing = 6f;
                actionLayout.childAlignment = TextAnchor.MiddleCenter;
                actionLayout.childControlWidth = true;
                actionLayout.childControlHeight = true;
                actionLayout.childForceExpandWidth = true;
                actionLayout.childForceExpandHeight = false;
                actionRow.AddComponent<LayoutElement>().preferredHeight = 38f;

                if (createSave) {
                    saveAutomationFavoriteButton = CreateRuntimeAutomationPresetButton(actionRow.transform, "BtnSaveAutomationFavorite", "Save", 0.9f);
                }
                if (createSaveAs) {
                    saveAutomationFavoriteAsButton = CreateRuntimeAutomationPresetButton(actionRow.transform, "BtnSaveAutomationFavoriteAs", "Save As", 1f);
                }
                if (createApply) {
                    // The button labelled "Next" runs ApplyNextAutomationFavorite, which applies
                    // by the name and folder fields.
                    applyAutomationFavoriteButton = CreateRuntimeAutomationPresetButton(actionRow.transform, "BtnApplyAutomationFavorite", "Next", 0.9f);
                }
                if (createOpenFolder) {
                    openFavoritesFolderButton = CreateRuntimeAutomationPresetButton(actionRow.transform, "BtnOpenFavoritesFolder", "Folder", 1.1f);
                }

                // Listeners are attached after all four buttons exist, one per created button.
                if (createSave) {
                    saveAutomationFavoriteButton.onClick.AddListener(SaveCurrentAutomationFavorite);
                }
                if (createSaveAs) {
                    saveAutomationFavoriteAsButton.onClick.AddListener(SaveCurrentAutomationFavoriteAs);
                }
                if (createApply) {
                    applyAutomationFavoriteButton.onClick.AddListener(ApplyNextAutomationFavorite);
                }
                if (createOpenFolder) {
                    openFavoritesFolderButton.onClick.AddListener(OpenFavoritesFolder);
                }
            }

            // The list is nested inside the new container, so the 146-high list counts toward the
            // container's 280 height.
            listParent = root.transform;
        } else if (runtimeAutomationPresetControlsRoot != null) {
            listParent = runtimeAutomationPresetControlsRoot;
        }

        EnsureRuntimeAutomationPresetList(listParent);
    }

    /// <summary>
    /// runtimeAutomationPresetListRoot guards against a rebuild: while it is non-null, repeated
    /// calls add no second list or extra slot buttons.
    /// </summary>
    private void EnsureRuntimeAutomationPresetList(Transform parent) {
        if (parent == null || runtimeAutomationPresetListRoot != null) {
            return;
        }

        GameObject listGo = new GameObject("RuntimeAutomationPresetList", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(LayoutElement));
        listGo.transform.SetParent(parent, false);
        runtimeAutomationPresetListRoot = listGo.GetComponent<RectTransform>();
        runtimeAutomationPresetListRoot.anchorMin = new Vector2(0f, 0f);
        runtimeAutomationPresetListRoot.anchorMax = new Vector2(1f, 0f);
        runtimeAutomationPresetListRoot.pivot = new Vector2(0.5f, 0f);
        // This uses the same bottom-stretch anchoring as the control container, with a fixed
        // height of 146.
        runtimeAutomationPresetListRoot.sizeDelta = new Vector2(0f, 146f);
        listGo.GetComponent<LayoutElement>().preferredHeight = 146f;

        Image listBg = listGo.GetComponent<Image>();
        listBg.color = new Color(0.035f, 0.045f, 0.065f, 0.88f);
        listBg.raycastTarget = true;

        VerticalLayoutGroup listLayout = listGo.GetComponent<VerticalLayoutGroup>();
        listLayout.padding = new RectOffset(7, 7, 6, 7);
        listLayout.spacing = 4f;
        // UpperCenter keeps the title and the slot rows stacked from the top, while
        // childForceExpandHeight false leaves each row at its preferred height.
        listLayout.childAlignment = TextAnchor.UpperCenter;
        listLayout.childControlWidth = true;
        listLayout.childControlHeight = true;
        listLayout.childForceExpandWidth = true;
        listLayout.childForceExpandHeight = false;

        GameObject titleGo = new GameObject("AutomationPresetListTitle", typeof(RectTransform), typeof(LayoutElement));
        titleGo.transform.SetParent(listGo.transform, false);
        titleGo.GetComponent<LayoutElement>().preferredHeight = 18f;
        TextMeshProUGUI title = titleGo.AddComponent<TextMeshProUGUI>();
        title.text = "Saved Automations";
        title.fontSize = 13.5f;
        title.fontStyle = FontStyles.Bold;
        title.alignment = TextAlignmentOptions.Left;
        title.color = new Color(0.88f, 0.93f, 1f, 0.98f);

        // The list holds six slots in two columns: CeilToInt(6 / 2f) gives 3 rows. The break below
        // only fires when the slot count is odd. With 5 slots, for example, there would still be 3
        // rows and the last would hold one button. With 6 slots it never fires.
        int rowCount = Mathf.CeilToInt(6 / 2f);
        for (int row = 0; row < rowCount; row++) {
            GameObject rowGo = new GameObject(string.Format("AutomationPresetSlotRow{0}", row + 1), typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            rowGo.transform.SetParent(listGo.transform, false);
            rowGo.GetComponent<LayoutElement>().preferredHeight = 34f;
            HorizontalLayoutGroup rowLayout = rowGo.GetComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 6f;
            rowLayout.childAlignment = TextAnchor.MiddleCenter;
            rowLayout.childControlWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = true;
            // Unlike the outer layouts, the rows force-expand height, so both slot buttons fill
            // the 34-high row.
            rowLayout.childForceExpandHeight = true;

            for (int column = 0; column < 2; column++) {
                // Slots are numbered row-major. Row 1, column 0 gives index 2, and the button is
                // named BtnApplyAutomationPresetSlot3 because names are 1-based.
                int slotIndex = row * 2 + column;
                if (slotIndex >= 6) {
                    break;
                }

                // Every slot starts labelled "Empty". The factory already sets preferredHeight to
                // 34, so the assignment below restates it.
                Button slotButton = CreateRuntimeAutomationPresetButton(rowGo.transform, string.Format("BtnApplyAutomationPresetSlot{0}", slotIndex + 1), "Empty", 1f);
                LayoutElement slotLayout = slotButton.GetComponent<LayoutElement>();
                if (slotLayout != null) {
                    slotLayout.preferredHeight = 34f;
                }

                // Auto-sizing shrinks long preset names from 11.5 down to 8.5 points so they fit
                // the half-width button. includeInactive true also finds the label if it is
                // inactive.
                TextMeshProUGUI slotText = slotButton.GetComponentInChildren<TextMeshProUGUI>(true);
                if (slotText != null) {
                    slotText.fontSize = 11.5f;
                    slotText.enableAutoSizing = true;
                    slotText.fontSizeMin = 8.5f;
                    slotText.fontSizeMax = 11.5f;
                    slotText.alignment = TextAlignmentOptions.Center;
                }

                // Each lambda keeps its own index, so slot button n calls
                // ApplyAutomationPresetSlot(n - 1).
                int capturedSlotIndex = slotIndex;
                slotButton.onClick.AddListener(() => ApplyAutomationPresetSlot(capturedSlotIndex));
                // The order of runtimeAutomationPresetButtons matches the slot index, 0 to 5,
                // which is the same index used against runtimeAutomationPresetButtonSummaries.
                runtimeAutomationPresetButtons.Add(slotButton);
            }
        }
    }

    /// <summary>
    /// Builds a labelled single-line text field and returns only the TMP_InputField, which the
    /// caller stores in its field. The container's 42 height equals the 13 label, plus 2 spacing,
    /// plus the 25 field.
    /// </summary>
    private TMP_InputField CreateRuntimeAutomationPresetInput(Transform parent, string label, string placeholder, float flexibleWidth) {
        GameObject container = new GameObject(label + "InputContainer", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
        container.transform.SetParent(parent, false);
        LayoutElement containerLayout = container.GetComponent<LayoutElement>();
        containerLayout.flexibleWidth = flexibleWidth;
        containerLayout.preferredHeight = 42f;
        VerticalLayoutGroup containerVlg = container.GetComponent<VerticalLayoutGroup>();
        containerVlg.spacing = 2f;
        containerVlg.childControlWidth = true;
        containerVlg.childControlHeight = true;
        containerVlg.childForceExpandWidth = true;
        containerVlg.childForceExpandHeight = false;

        GameObject labelGo = new GameObject(label + "InputLabel", typeof(RectTransform));
        labelGo.transform.SetParent(container.transform, false);
        TextMeshProUGUI labelText = labelGo.AddComponent<TextMeshProUGUI>();
        labelText.text = label;
        labelText.fontSize = 10.5f;
        labelText.alignment = TextAlignmentOptions.Left;
        labelText.color = new Color(0.66f, 0.76f, 0.9f, 0.92f);
        labelGo.AddComponent<LayoutElement>().preferredHeight = 13f;

        GameObject fieldGo = new GameObject(label + "Input", typeof(RectTransform), typeof(Image), typeof(TMP_InputField), typeof(LayoutElement));
        fieldGo.transform.SetParent(container.transform, false);
        fieldGo.GetComponent<LayoutElement>().preferredHeight = 25f;

        Image fieldBg = fieldGo.GetComponent<Image>();
        fieldBg.color = new Color(0.08f, 0.1f, 0.14f, 0.94f);
        fieldBg.raycastTarget = true;

        GameObject textGo = new GameObject(label + "InputText", typeof(RectTransform));
        textGo.transform.SetParent(fieldGo.transform, false);
        RectTransform textRect = textGo.GetComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        // Insets the text 7 px on each side and 2 px top and bottom inside the field background.
        // The placeholder below uses the same rect so the two overlap exactly.
        textRect.offsetMin = new Vector2(7f, 2f);
        textRect.offsetMax = new Vector2(-7f, -2f);
        TextMeshProUGUI textComponent = textGo.AddComponent<TextMeshProUGUI>();
        textComponent.fontSize = 12f;
        textComponent.alignment = TextAlignmentOptions.MidlineLeft;
        textComponent.color = Color.white;

        GameObject placeholderGo = new GameObject(label + "InputPlaceholder", typeof(RectTransform));
        placeholderGo.transform.SetParent(fieldGo.transform, false);
        RectTransform placeholderRect = placeholderGo.GetComponent<RectTransform>();
        placeholderRect.anchorMin = Vector2.zero;
        placeholderRect.anchorMax = Vector2.one;
        placeholderRect.offsetMin = new Vector2(7f, 2f);
        placeholderRect.offsetMax = new Vector2(-7f, -2f);
        TextMeshProUGUI placeholderText = placeholderGo.AddComponent<TextMeshProUGUI>();
        placeholderText.text = placeholder;
        placeholderText.fontSize = 12f;
        placeholderText.alignment = TextAlignmentOptions.MidlineLeft;
        placeholderText.color = new Color(0.76f, 0.82f, 0.9f, 0.55f);

        // The input field shows nothing unless its textComponent and placeholder references point
        // at the child texts. targetGraphic makes the background the graphic that reacts to hover
        // and selection.
        TMP_InputField input = fieldGo.GetComponent<TMP_InputField>();
        input.textComponent = textComponent;
        input.placeholder = placeholderText;
        input.targetGraphic = fieldBg;
        input.lineType = TMP_InputField.LineType.SingleLine;
        return input;
    }

    /// <summary>
    /// Creates a styled button with a centred bold label and returns the Button. Its flexibleWidth
    /// sets its share of the row, as in 0.9 : 1 : 0.9 : 1.1 for Save, Save As, Next and Folder.
    /// </summary>
    private Button CreateRuntimeAutomationPresetButton(Transform parent, string name, string label, float flexibleWidth) {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        go.transform.SetParent(parent, false);

        LayoutElement layout = go.GetComponent<LayoutElement>();
        layout.flexibleWidth = flexibleWidth;
        layout.preferredHeight = 34f;

        Image image = go.GetComponent<Image>();
        image.color = new Color(0.12f, 0.18f, 0.28f, 0.96f);
        image.raycastTarget = true;

        Button button = go.GetComponent<Button>();
        // ColorBlock is a struct, so the copy is edited and then assigned back. Changing
        // button.colors members in place would not compile.
        ColorBlock colors = button.colors;
        // The normal state reuses the image colour, and the selected state reuses the highlight,
        // so a clicked button looks the same as a hovered one.
        colors.normalColor = image.color;
        colors.highlightedColor = new Color(0.18f, 0.28f, 0.43f, 1f);
        colors.pressedColor = new Color(0.09f, 0.14f, 0.22f, 1f);
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = new Color(0.08f, 0.09f, 0.12f, 0.55f);
        button.colors = colors;

        GameObject labelGo = new GameObject(name + "Label", typeof(RectTransform));
        labelGo.transform.SetParent(go.transform, false);
        RectTransform labelRect = labelGo.GetComponent<RectTransform>();
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(5f, 2f);
        labelRect.offsetMax = new Vector2(-5f, -2f);

        TextMeshProUGUI labelText = labelGo.AddComponent<TextMeshProUGUI>();
        labelText.text = label;
        labelText.fontSize = 12f;
        labelText.fontStyle = FontStyles.Bold;
        labelText.alignment = TextAlignmentOptions.Center;
        labelText.color = new Color(0.94f, 0.97f, 1f, 1f);
        // With raycasting off, the label does not intercept clicks meant for the button's image.
        labelText.raycastTarget = false;

        return button;
    }

    /// <summary>
    /// Returns the raw text with no trimming. The result is empty when the field is missing or
    /// blank, and whatever the receiver does with an empty name decides the outcome.
    /// </summary>
    private string ReadAutomationFavoriteNameInput() {
        return automationFavoriteNameInput != null ? automationFavoriteNameInput.text : string.Empty;
    }

    /// <summary>
    /// Falls back to "Favorites" when the field is missing, empty or whitespace, and otherwise
    /// returns the text untrimmed.
    /// </summary>
    private string ReadAutomationFavoriteGroupInput() {
        return automationFavoriteGroupInput != null && !string.IsNullOrWhiteSpace(automationFavoriteGroupInput.text) ? automationFavoriteGroupInput.text : "Favorites";
    }

    /// <summary>
    /// Falls back to "General" in the same way as the group reader.
    /// </summary>
    private string ReadAutomationFavoriteSubgroupInput() {
        return automationFavoriteSubgroupInput != null && !string.IsNullOrWhiteSpace(automationFavoriteSubgroupInput.text) ? automationFavoriteSubgroupInput.text : "General";
    }

    private string ReadEnvironmentPresetNameInput() {
        return environmentPresetNameInput != null ? environmentPresetNameInput.text : string.Empty;
    }

    /// <summary>
    /// The message from TrySaveSelectedShapeFavorite is shown whether or not the save succeeded,
    /// and the status is refreshed in both cases.
    /// </summary>
    private void SaveSelectedShapeFavorite() {
        if (geometryManager == null) {
            SetFavoritesStatus("Favorites unavailable: geometry manager not configured.", true);
            return;
        }

        string message;
        geometryManager.TrySaveSelectedShapeFavorite(out message);
        SetFavoritesStatus(message, true);
        RefreshFavoritePresetStatus();
    }

    private void RestoreNextShapeFavorite() {
        if (geometryManager == null) {
            SetFavoritesStatus("Favorites unavailable: geometry manager not configured.", true);
            return;
        }

        string message;
        geometryManager.TryRestoreNextShapeFavorite(out message);
        SetFavoritesStatus(message, true);
        RefreshFavoritePresetStatus();
        // The dials are resynced after the restore so they show the restored shape's values, not
        // the old ones.
        SyncShapeDialValuesFromGeometry();
    }

    private void SaveCurrentAutomationFavorite() {
        if (shapeAutomationPanelController == null) {
            SetFavoritesStatus("Favorites unavailable: automation panel not configured.", true);
            return;
        }

        // The last argument is true when the folder equals "Favorites" ignoring case, which
        // includes a blank folder field because it reads as "Favorites". A folder of "favorites"
        // also counts, while "My Favorites" does not.
        shapeAutomationPanelController.SaveCurrentAutomationFavorite(
            ReadAutomationFavoriteNameInput(),
            ReadAutomationFavoriteGroupInput(),
            ReadAutomationFavoriteSubgroupInput(),
            string.Equals(ReadAutomationFavoriteGroupInput(), "Favorites", StringComparison.OrdinalIgnoreCase));
        RefreshFavoritePresetStatus();
    }

    private void SaveCurrentAutomationFavoriteAs() {
        if (shapeAutomationPanelController == null) {
            SetFavoritesStatus("Favorites unavailable: automation panel not configured.", true);
            return;
        }

        // This passes the same arguments as Save, including the case-insensitive "Favorites"
        // check, but goes to the controller's Save As path.
        shapeAutomationPanelController.SaveCurrentAutomationFavoriteAs(
            ReadAutomationFavoriteNameInput(),
            ReadAutomationFavoriteGroupInput(),
            ReadAutomationFavoriteSubgroupInput(),
            string.Equals(ReadAutomationFavoriteGroupInput(), "Favorites", StringComparison.OrdinalIgnoreCase));
        RefreshFavoritePresetStatus();
    }

    private void ApplyNextAutomationFavorite() {
        if (shapeAutomationPanelController == null) {
            SetFavoritesStatus("Favorites unavailable: automation panel not configured.", true);
            return;
        }

        // The panel is opened for the current selection first, so the favorite found by name and
        // folder is applied to that object.
        shapeAutomationPanelController.OpenForSelectedObject();
        shapeAutomationPanelController.ApplyAutomationFavorite(
            ReadAutomationFavoriteNameInput(),
            ReadAutomationFavoriteGroupInput(),
            ReadAutomationFavoriteSubgroupInput());
        RefreshFavoritePresetStatus();
    }

    /// <summary>
    /// Applies the preset shown in a slot. An index at or beyond the summary count, such as slot 5
    /// when only three presets are listed, reports a prompt instead of applying.
    /// </summary>
    private void ApplyAutomationPresetSlot(int slotIndex) {
        if (slotIndex < 0 || slotIndex >= runtimeAutomationPresetButtonSummaries.Count) {
            SetFavoritesStatus("Choose a saved automation preset first.", true);
            return;
        }

        GeometryManager.FavoritePresetSummary summary = runtimeAutomationPresetButtonSummaries[slotIndex];
        // A null summary or a blank favoriteId is treated the same as an empty slot.
        if (summary == null || string.IsNullOrWhiteSpace(summary.favoriteId)) {
            SetFavoritesStatus("Choose a saved automation preset first.", true);
            return;
        }

        // When the reference is null, the controller is looked up once with inactive objects
        // included and cached in the field for later calls.
        if (shapeAutomationPanelController == null) {
            shapeAutomationPanelController = FindObjectOfType<ShapeAutomationPanelController>(true);
        }
        if (shapeAutomationPanelController == null) {
            SetFavoritesStatus("Favorites unavailable: automation panel not configured.", true);
            return;
        }

        shapeAutomationPanelController.OpenForSelectedObject();
        // The preset is applied by id rather than by the text fields, so what is typed in the name
        // and folder inputs does not affect slot buttons.
        shapeAutomationPanelController.ApplyAutomationFavoriteById(summary.favoriteId);
        RefreshAutomationFavoritePresetList();
        // The status joins the folder path and the display name. A folderPath of
        // "Favorites/General" and a displayName of "Spin" give "Applied automation preset:
        // Favorites/General/Spin."
        SetFavoritesStatus("Applied automation preset: " + summary.folderPath + "/" + summary.displayName + ".", true);
    }

    /// <summary>
    /// A public entry point that finds and caches the controller like the slot handler does, but
    /// reports through ShowMessage rather than the favorites status line.
    /// </summary>
    public void OpenAutomationAiAssistantFromEditObjects() {
        if (shapeAutomationPanelController == null) {
            shapeAutomationPanelController = FindObjectOfType<ShapeAutomationPanelController>(true);
        }

        if (shapeAutomationPanelController == null) {
            ShowMessage("AI Assistant unavailable: automation panel not configured.");
            return;
        }

        shapeAutomationPanelController.ShowAiAssistantForEditObjects();
        ShowMessage("AI Assistant opened for the selected object.");
    }

    /// <summary>
    /// This uses the same lazy lookup as the assistant opener, then opens the automation panel for
    /// the current selection.
    /// </summary>
    public void OpenShapeAutomationPanelFromEditObjects() {
        if (shapeAutomationPanelController == null) {
            shapeAutomationPanelController = FindObjectOfType<ShapeAutomationPanelController>(true);
        }

        if (shapeAutomationPanelController == null) {
            ShowMessage("Object Automation unavailable: panel not configured.");
            return;
        }

        shapeAutomationPanelController.OpenForSelectedObject();
        ShowMessage("Object Automation opened for the selected object.");
    }

    /// <summary>
    /// This public wrapper and the next three expose the private environment actions to outside
    /// callers without changing what those actions do.
    /// </summary>
    public void SaveCurrentEnvironmentPresetShortcut() {
        SaveCurrentEnvironmentPreset();
    }

    public void RestoreNextEnvironmentPresetShortcut() {
        RestoreNextEnvironmentPreset();
    }

    public void ToggleEnvironmentRecallShortcut() {
        ToggleEnvironmentRecall();
    }

    public void PinSelectedForEnvironmentShortcut() {
        PinSelectedForEnvironment();
    }

    /// <summary>
    /// Flips ambient mode by reading the current state and setting its negation, then shows a
    /// message that matches the new state.
    /// </summary>
    private void ToggleEnvironmentRecall() {
        if (geometryManager == null) {
            SetFavoritesStatus("Environment recall unavailable: geometry manager not configured.", true);
            return;
        }

        bool enable = !geometryManager.GetAmbientModeEnabled();
        geometryManager.SetAmbientModeEnabled(enable);
        SetFavoritesStatus(enable
            ? "Environment recall enabled. Pin shapes, then save a layout or preset."
            : "Environment recall disabled. Saved presets remain available.", true);
        RefreshFavoritePresetStatus();
    }
}
