/*
 * Moves a fixed set of sections out of the main sidebar accordion into a separate panel accordion,
 * orders them by a fixed rank, expands only the selection section and puts a code-built undo bar
 * at the top of the panel. Awake and Start both attempt this; layoutApplied makes the move happen
 * at most once, and later calls only show the panel and keep the undo bar in place. On Android
 * with desktopOnly set, the panel is hidden and nothing is moved. Update polls GeometryManager
 * every frame to enable the undo button only while an object layout change can be undone.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class DesktopEditObjectsPanelController : MonoBehaviour {
    /// <summary>
    /// When true and running on Android, the panel is hidden and no sections are moved.
    /// </summary>
    public bool desktopOnly = true;
    public SidebarAccordionController mainAccordion;
    public SidebarAccordionController panelAccordion;
    public RectTransform panelContentRoot;
    public CanvasGroup panelGroup;
    public ScrollRect panelScrollRect;
    public GeometryManager geometryManager;

    /// <summary>
    /// Set only after a full move. A second move would find no matching sections left in the main
    /// accordion and would then clear the panel accordion's list.
    /// </summary>
    private bool layoutApplied;
    /// <summary>
    /// The undo bar, button and label are created once by EnsureDesktopUndoBar and stay null until
    /// then.
    /// </summary>
    private RectTransform runtimeUndoBar;
    private Button runtimeUndoButton;
    private TextMeshProUGUI runtimeUndoButtonLabel;

    private void Awake() {
        ApplyDesktopLayoutIfAllowed();
    }

    /// <summary>
    /// If references or the main accordion's section list were not ready in Awake, layoutApplied is
    /// still false and the move is retried here.
    /// </summary>
    private void Start() {
        ApplyDesktopLayoutIfAllowed();
    }

    private void Update() {
        RefreshDesktopUndoButtonState();
    }

    public void ApplyDesktopLayoutIfAllowed() {
        if (desktopOnly && Application.platform == RuntimePlatform.Android) {
            SetPanelVisible(false);
            return;
        }

        ApplyDesktopLayout();
    }

    /// <summary>
    /// Skips the Android check so the move can be run on any platform.
    /// </summary>
    public void ApplyDesktopLayoutForValidation() {
        ApplyDesktopLayout();
    }

    private void ApplyDesktopLayout() {
        // Already moved or missing references: only the panel visibility and undo bar are ensured.
        if (layoutApplied || mainAccordion == null || mainAccordion.sections == null || panelAccordion == null || panelContentRoot == null) {
            SetPanelVisible(true);
            EnsureDesktopUndoBar();
            return;
        }

        EnsureDesktopUndoBar();
        List<SidebarAccordionController.Section> desktopSections = new List<SidebarAccordionController.Section>();
        // Walks backwards so RemoveAt does not shift entries not yet visited; the collected list
        // comes out reversed and is sorted next.
        for (int i = mainAccordion.sections.Count - 1; i >= 0; i--) {
            SidebarAccordionController.Section section = mainAccordion.sections[i];
            if (section == null || !IsDesktopEditObjectsSection(section.title)) {
                continue;
            }

            mainAccordion.sections.RemoveAt(i);
            desktopSections.Add(section);
        }

        // Every collected title has a distinct rank, so the order is fixed, e.g. Selection 0,
        // Motion & Detail 10, Appearance: Channels 20.
        desktopSections.Sort((a, b) => {
            int ao = ResolveSectionOrder(a != null ? a.title : null);
            int bo = ResolveSectionOrder(b != null ? b.title : null);
            return ao.CompareTo(bo);
        });

        // Sections previously listed in the panel accordion are dropped from its list; their
        // GameObjects are not touched.
        panelAccordion.sections.Clear();
        for (int i = 0; i < desktopSections.Count; i++) {
            SidebarAccordionController.Section section = desktopSections[i];
            RectTransform sectionRoot = ResolveSectionRoot(section);
            if (sectionRoot != null) {
                // worldPositionStays false keeps local layout values. Setting sibling indices 0..n
                // pushes the undo bar down, so it is moved back to the top after this loop.
                sectionRoot.SetParent(panelContentRoot, false);
                sectionRoot.SetSiblingIndex(i);
                sectionRoot.gameObject.SetActive(true);
            }

            // Only the selection section starts open; header text gets a "v " or "> " marker, e.g.
            // "> Favorites".
            bool expanded = string.Equals(section.title, "Edit Objects: Selection", System.StringComparison.Ordinal);
            section.startExpanded = expanded;
            section.expanded = expanded;
            if (section.bodyRoot != null) {
                section.bodyRoot.gameObject.SetActive(expanded);
            }
            if (section.headerLabel != null) {
                section.headerLabel.text = (expanded ? "v " : "> ") + section.title;
            }

            panelAccordion.sections.Add(section);
        }

        layoutApplied = true;
        SetPanelVisible(true);
        // Called again because the sibling indices set in the loop displaced the bar from index 0.
        EnsureDesktopUndoBar();
        RefreshLayouts();
    }

    /// <summary>
    /// Builds the bar only on the first call with a content root; later calls move it back to the
    /// top and refresh the button state.
    /// </summary>
    private void EnsureDesktopUndoBar() {
        if (panelContentRoot == null) {
            return;
        }

        if (runtimeUndoBar != null) {
            runtimeUndoBar.SetSiblingIndex(0);
            RefreshDesktopUndoButtonState();
            return;
        }

        if (geometryManager == null) {
            geometryManager = FindAnyObjectByType<GeometryManager>();
        }

        GameObject rowObject = new GameObject("DesktopEditUndoSafetyBar", typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
        rowObject.transform.SetParent(panelContentRoot, false);
        runtimeUndoBar = rowObject.GetComponent<RectTransform>();
        runtimeUndoBar.SetSiblingIndex(0);

        LayoutElement rowLayout = rowObject.GetComponent<LayoutElement>();
        rowLayout.preferredHeight = 44f;
        rowLayout.minHeight = 40f;
        rowLayout.flexibleWidth = 1f;

        Image rowImage = rowObject.GetComponent<Image>();
        rowImage.color = new Color(0.035f, 0.045f, 0.062f, 0.92f);
        // As a raycast target the bar background catches pointer hits over the whole row, not only
        // over the button.
        rowImage.raycastTarget = true;

        HorizontalLayoutGroup rowLayoutGroup = rowObject.GetComponent<HorizontalLayoutGroup>();
        rowLayoutGroup.padding = new RectOffset(10, 10, 6, 6);
        rowLayoutGroup.spacing = 8f;
        rowLayoutGroup.childAlignment = TextAnchor.MiddleCenter;
        rowLayoutGroup.childControlWidth = true;
        rowLayoutGroup.childControlHeight = true;
        rowLayoutGroup.childForceExpandWidth = false;
        rowLayoutGroup.childForceExpandHeight = true;

        GameObject labelObject = new GameObject("DesktopEditUndoSafetyLabel", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        labelObject.transform.SetParent(runtimeUndoBar, false);
        TextMeshProUGUI label = labelObject.GetComponent<TextMeshProUGUI>();
        label.text = "Edit Safety";
        label.fontSize = 13.5f;
        label.fontStyle = FontStyles.Bold;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.color = new Color(0.78f, 0.86f, 0.98f, 0.96f);
        LayoutElement labelLayout = labelObject.GetComponent<LayoutElement>();
        // With childForceExpandWidth off, this flexible label takes the spare width and pushes the
        // button to the row's right.
        labelLayout.flexibleWidth = 1f;
        labelLayout.preferredWidth = 160f;

        runtimeUndoButton = CreateDesktopUndoButton(runtimeUndoBar, "Undo Edit");
        runtimeUndoButton.onClick.AddListener(HandleDesktopUndoPressed);
        RefreshDesktopUndoButtonState();
    }

    /// <summary>
    /// Also stores the label in runtimeUndoButtonLabel, which RefreshDesktopUndoButtonState uses.
    /// </summary>
    private Button CreateDesktopUndoButton(Transform parent, string label) {
        GameObject buttonObject = new GameObject("DesktopEditUndoButton", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        buttonObject.transform.SetParent(parent, false);
        Image image = buttonObject.GetComponent<Image>();
        image.color = new Color(0.10f, 0.18f, 0.30f, 0.98f);
        image.raycastTarget = true;

        Button button = buttonObject.GetComponent<Button>();
        button.targetGraphic = image;
        ColorBlock colors = button.colors;
        colors.normalColor = image.color;
        colors.highlightedColor = new Color(0.16f, 0.28f, 0.45f, 1f);
        colors.pressedColor = new Color(0.06f, 0.11f, 0.20f, 1f);
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = new Color(0.07f, 0.08f, 0.11f, 0.58f);
        button.colors = colors;

        LayoutElement layout = buttonObject.GetComponent<LayoutElement>();
        layout.preferredWidth = 138f;
        layout.minWidth = 116f;
        layout.preferredHeight = 32f;

        GameObject labelObject = new GameObject("DesktopEditUndoButtonLabel", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.transform.SetParent(buttonObject.transform, false);
        RectTransform labelRect = labelObject.GetComponent<RectTransform>();
        // Anchors stretch the label over the button, inset 8 units left and right and 2 top and
        // bottom.
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(8f, 2f);
        labelRect.offsetMax = new Vector2(-8f, -2f);
        runtimeUndoButtonLabel = labelObject.GetComponent<TextMeshProUGUI>();
        runtimeUndoButtonLabel.text = label;
        runtimeUndoButtonLabel.fontSize = 13.5f;
        runtimeUndoButtonLabel.fontStyle = FontStyles.Bold;
        runtimeUndoButtonLabel.alignment = TextAlignmentOptions.Center;
        runtimeUndoButtonLabel.color = Color.white;
        // Keeps the label from taking pointer hits meant for the button.
        runtimeUndoButtonLabel.raycastTarget = false;

        return button;
    }

    private void HandleDesktopUndoPressed() {
        if (geometryManager == null) {
            geometryManager = FindAnyObjectByType<GeometryManager>();
        }
        if (geometryManager == null) {
            return;
        }

        // Refreshed right after so the button disables once no further undo is available.
        geometryManager.TryUndoLastObjectLayoutChange();
        RefreshDesktopUndoButtonState();
    }

    private void RefreshDesktopUndoButtonState() {
        if (runtimeUndoButton == null) {
            return;
        }

        if (geometryManager == null) {
            geometryManager = FindAnyObjectByType<GeometryManager>();
        }

        // A missing GeometryManager leaves the button disabled.
        bool canUndo = geometryManager != null && geometryManager.CanUndoLastObjectLayoutChange();
        runtimeUndoButton.interactable = canUndo;
        if (runtimeUndoButtonLabel != null) {
            runtimeUndoButtonLabel.text = "Undo Edit";
        }
    }

    /// <summary>
    /// Exact, case-sensitive match, so a section renamed in the main accordion stays there instead
    /// of moving.
    /// </summary>
    private static bool IsDesktopEditObjectsSection(string title) {
        return string.Equals(title, "Edit Objects: Selection", System.StringComparison.Ordinal) ||
               string.Equals(title, "Appearance: Channels", System.StringComparison.Ordinal) ||
               string.Equals(title, "Edge FX Picker", System.StringComparison.Ordinal) ||
               string.Equals(title, "Appearance: Colors", System.StringComparison.Ordinal) ||
               string.Equals(title, "Surface Textures", System.StringComparison.Ordinal) ||
               string.Equals(title, "Motion & Detail", System.StringComparison.Ordinal) ||
               string.Equals(title, "Automation", System.StringComparison.Ordinal) ||
               string.Equals(title, "Favorites", System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Unlisted titles get 1000 and sort after every ranked section.
    /// </summary>
    private static int ResolveSectionOrder(string title) {
        if (string.Equals(title, "Edit Objects: Selection", System.StringComparison.Ordinal)) {
            return 0;
        }
        if (string.Equals(title, "Motion & Detail", System.StringComparison.Ordinal)) {
            return 10;
        }
        if (string.Equals(title, "Appearance: Channels", System.StringComparison.Ordinal)) {
            return 20;
        }
        if (string.Equals(title, "Edge FX Picker", System.StringComparison.Ordinal)) {
            return 30;
        }
        if (string.Equals(title, "Appearance: Colors", System.StringComparison.Ordinal)) {
            return 40;
        }
        if (string.Equals(title, "Surface Textures", System.StringComparison.Ordinal)) {
            return 50;
        }
        if (string.Equals(title, "Automation", System.StringComparison.Ordinal)) {
            return 70;
        }
        if (string.Equals(title, "Favorites", System.StringComparison.Ordinal)) {
            return 80;
        }

        return 1000;
    }

    /// <summary>
    /// Prefers the header button's parent as the section root, then the body's parent; when neither
    /// is a RectTransform the section is still listed but its objects are not moved.
    /// </summary>
    private static RectTransform ResolveSectionRoot(SidebarAccordionController.Section section) {
        if (section == null) {
            return null;
        }

        if (section.headerButton != null && section.headerButton.transform.parent is RectTransform headerRoot) {
            return headerRoot;
        }
        if (section.bodyRoot != null && section.bodyRoot.transform.parent is RectTransform bodyRoot) {
            return bodyRoot;
        }

        return null;
    }

    /// <summary>
    /// Also deactivates the GameObject when hidden; does nothing without a CanvasGroup.
    /// </summary>
    private void SetPanelVisible(bool visible) {
        if (panelGroup == null) {
            return;
        }

        panelGroup.alpha = visible ? 1f : 0f;
        panelGroup.interactable = visible;
        panelGroup.blocksRaycasts = visible;
        panelGroup.gameObject.SetActive(visible);
    }

    private void RefreshLayouts() {
        // Forces a canvas update and immediate rebuilds so the reparented sections are laid out
        // this frame, then resets the scroll view to the top with no leftover inertia.
        Canvas.ForceUpdateCanvases();
        if (mainAccordion != null && mainAccordion.contentRoot != null) {
            LayoutRebuilder.ForceRebuildLayoutImmediate(mainAccordion.contentRoot);
        }
        if (panelContentRoot != null) {
            LayoutRebuilder.ForceRebuildLayoutImmediate(panelContentRoot);
        }
        if (panelScrollRect != null && panelScrollRect.content != null) {
            panelScrollRect.StopMovement();
            panelScrollRect.velocity = Vector2.zero;
            panelScrollRect.content.anchoredPosition = new Vector2(panelScrollRect.content.anchoredPosition.x, 0f);
            panelScrollRect.verticalNormalizedPosition = 1f;
        }
    }
}
