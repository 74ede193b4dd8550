/*
 * Builds a scrollable menu of math course presets at runtime under contentRoot and passes the
 * chosen preset's expression to the graph workspace. Every change to the search query, and every
 * applied preset, runs RebuildMenuContent: it destroys all generated children and rebuilds the
 * intro, search, optional reset, recent and per-course cards in that order. Course sections are
 * recorded in the sections list, and each header's click handler captures its index into that
 * list, so the list is cleared and refilled on each rebuild. Visibility is driven through a
 * CanvasGroup, never by deactivating objects, so Update keeps running while the panel is hidden.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CoursePresetMenuController : MonoBehaviour
{
    [Header("References")]
    public GraphWorkspaceController workspaceController;
    public CanvasGroup panelGroup;
    public RectTransform contentRoot;

    [Header("Behavior")]
    public bool keyboardShortcutsEnabled = true;
    public KeyCode toggleKey = KeyCode.F4;
    public bool startVisible = false;
    public bool closeAfterApplyingPreset = false;
    public bool autoCollapseOtherSections = true;
    public bool expandFirstSection = true;
    public int maxRecentPresets = 6;
    public bool showResetToDefaultButton = true;

    [Header("Style")]
    public Color headerColor = new Color(0.20f, 0.32f, 0.56f, 1f);
    public Color presetColor = new Color(0.11f, 0.19f, 0.33f, 1f);
    public Color presetHighlightColor = new Color(0.20f, 0.32f, 0.52f, 1f);
    public Color titleColor = new Color(0.95f, 0.98f, 1f, 1f);
    public Color bodyColor = new Color(0.80f, 0.90f, 1f, 0.95f);
    public Color utilityCardColor = new Color(0.08f, 0.13f, 0.22f, 0.96f);
    public Color utilityButtonColor = new Color(0.17f, 0.29f, 0.49f, 1f);

    /// <summary>
    /// One entry per course section built in the current pass, in on-screen order; header click
    /// handlers hold indexes into this list.
    /// </summary>
    private readonly List<CourseSectionUi> sections = new List<CourseSectionUi>();
    /// <summary>
    /// Reused for each course in BuildCourseSections by handing it to the catalog, which avoids a
    /// new list per course.
    /// </summary>
    private readonly List<MathCoursePresetCatalog.CoursePreset> presetBuffer = new List<MathCoursePresetCatalog.CoursePreset>();
    /// <summary>
    /// Most recently applied presets, newest first, capped at maxRecentPresets (at least one) by
    /// RegisterRecentPreset.
    /// </summary>
    private readonly List<MathCoursePresetCatalog.CoursePreset> recentPresets = new List<MathCoursePresetCatalog.CoursePreset>();
    private Font cachedFont;
    private InputField searchInput;
    /// <summary>
    /// Always stored trimmed by OnSearchChanged; an empty value means no filtering.
    /// </summary>
    private string searchQuery = string.Empty;
    private bool isVisible;
    /// <summary>
    /// Set once the first build starts so BuildMenuIfNeeded adds layout components and builds
    /// content only a single time.
    /// </summary>
    private bool built;

    public bool IsVisible => isVisible;

    private void Start()
    {
        // Falls back to the first GraphWorkspaceController in the scene when none was assigned in
        // the inspector; it may still be null, which ApplyPreset and ApplyDefaultPreset report.
        if (workspaceController == null)
        {
            workspaceController = FindFirstObjectByType<GraphWorkspaceController>();
        }

        // Content is built before visibility is applied, so a menu that starts hidden is already
        // filled when first shown.
        BuildMenuIfNeeded();
        SetVisible(startVisible);
    }

    private void Update()
    {
        if (!keyboardShortcutsEnabled)
        {
            return;
        }

        if (Input.GetKeyDown(toggleKey))
        {
            // Ignores the toggle key while a text field has focus, so typing into the search box
            // cannot open or close the panel.
            if (UiPointerGuard.IsTextInputFocused())
            {
                return;
            }
            ToggleVisibility();
        }
    }

    public void ToggleVisibility()
    {
        SetVisible(!isVisible);
    }

    public void SetVisible(bool visible)
    {
        // The flag is updated even without a panelGroup, so IsVisible and ToggleVisibility stay
        // consistent when nothing can be shown.
        isVisible = visible;
        if (panelGroup == null)
        {
            return;
        }

        // Hiding through alpha, interactable and blocksRaycasts keeps the GameObject active; a
        // hidden panel is invisible and ignores pointer input but keeps its state.
        panelGroup.alpha = visible ? 1f : 0f;
        panelGroup.interactable = visible;
        panelGroup.blocksRaycasts = visible;
    }

    private void BuildMenuIfNeeded()
    {
        // With no contentRoot the method returns before setting built, so nothing is generated.
        if (built || contentRoot == null)
        {
            return;
        }

        built = true;

        // Layout components are added only when absent; an existing VerticalLayoutGroup or
        // ContentSizeFitter keeps its own settings.
        if (contentRoot.GetComponent<VerticalLayoutGroup>() == null)
        {
            VerticalLayoutGroup layout = contentRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(0, 0, 14, 18);
            layout.spacing = 10f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
        }

        if (contentRoot.GetComponent<ContentSizeFitter>() == null)
        {
            ContentSizeFitter fitter = contentRoot.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // PreferredSize on the vertical axis lets contentRoot grow to the summed heights of
            // its cards, which a parent scroll view needs.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        RebuildMenuContent();
    }

    private void RebuildMenuContent()
    {
        if (contentRoot == null)
        {
            return;
        }

        // Old UI is removed first, and sections is cleared so that indexes captured by new header
        // handlers start at zero again.
        ClearContent();
        sections.Clear();

        // Call order sets sibling order, which the VerticalLayoutGroup uses as top-to-bottom
        // order.
        BuildIntroCard();
        BuildSearchCard();

        if (showResetToDefaultButton)
        {
            BuildResetDefaultCard();
        }

        BuildRecentPresetsSection();

        BuildCourseSections();
        // Must follow BuildCourseSections, because it checks whether any course section was
        // created.
        BuildNoResultsCardIfNeeded();
        ForceRefreshLayout();
    }

    private void ClearContent()
    {
        if (contentRoot == null)
        {
            return;
        }

        // Iterates backwards so that DestroyImmediate, which detaches the child at once, does not
        // shift the indexes still to be visited.
        for (int i = contentRoot.childCount - 1; i >= 0; i--)
        {
            Transform child = contentRoot.GetChild(i);
            if (child == null)
            {
                continue;
            }

            // Destroy is deferred to the end of the frame in play mode; in edit mode only
            // DestroyImmediate is allowed.
            if (Application.isPlaying)
            {
                Destroy(child.gameObject);
            }
            else
            {
                DestroyImmediate(child.gameObject);
            }
        }
    }

    private void BuildIntroCard()
    {
        RectTransform card = CreateRect(contentRoot, "IntroCard");
        LayoutElement cardLayout = card.gameObject.AddComponent<LayoutElement>();
        // Fixed heights: the layout group controls child height, and cards hold absolutely
        // positioned text, so each card must declare its size through a LayoutElement.
        cardLayout.minHeight = 164f;
        cardLayout.preferredHeight = 164f;

        Image image = card.gameObject.AddComponent<Image>();
        image.color = new Color(0.035f, 0.08f, 0.18f, 0.985f);

        CreateText(card, "Title", "MATH CURRICULUM PRESETS",
            new Vector2(18f, -10f), new Vector2(486f, 34f),
            TextAnchor.UpperLeft, 26, titleColor);

        CreateText(card, "Subtitle", "Searchable course-by-course function prompts for the 3D graph workspace.",
            new Vector2(18f, -46f), new Vector2(486f, 32f),
            TextAnchor.UpperLeft, 17, bodyColor);

        CreateText(card, "Controls", "Hover the menu to use the thumbstick. Trigger or A/X applies the focused preset. B closes the preset popout first, then backs out of the wider control panel.",
            new Vector2(18f, -80f), new Vector2(486f, 52f),
            TextAnchor.UpperLeft, 16, bodyColor);

        CreateText(card, "Footer", "Recent presets stay pinned near the top so repeat problems are quick to reload.",
            new Vector2(18f, -138f), new Vector2(486f, 20f),
            TextAnchor.MiddleLeft, 15, new Color(0.66f, 0.86f, 1f, 0.92f));
    }

    private void BuildSearchCard()
    {
        RectTransform searchCard = CreateRect(contentRoot, "SearchCard");
        LayoutElement searchLayout = searchCard.gameObject.AddComponent<LayoutElement>();
        searchLayout.minHeight = 120f;
        searchLayout.preferredHeight = 120f;

        Image image = searchCard.gameObject.AddComponent<Image>();
        image.color = utilityCardColor;

        CreateText(searchCard, "SearchLabel", "Search presets",
            new Vector2(18f, -10f), new Vector2(240f, 24f),
            TextAnchor.UpperLeft, 18, titleColor);

        CreateText(searchCard, "SearchHint", "Match by course, title, prompt, or expression.",
            new Vector2(18f, -32f), new Vector2(470f, 20f),
            TextAnchor.UpperLeft, 14, bodyColor);

        // A new input field is created on every rebuild; the current query is written back into it
        // so the typed text survives the rebuild.
        searchInput = CreateInputField(searchCard, "SearchInput",
            new Vector2(18f, -58f), new Vector2(360f, 44f), "e.g. saddle, calc3, derivative");
        if (searchInput != null)
        {
            // SetTextWithoutNotify restores the text without raising change events, so restoring
            // it cannot trigger another search and rebuild.
            searchInput.SetTextWithoutNotify(searchQuery);
            // onEndEdit applies the search when editing finishes, not on each keystroke, so the
            // menu is rebuilt once per query.
            searchInput.onEndEdit.AddListener(OnSearchChanged);
        }

        Button clearButton = CreateUtilityButton(searchCard, "ClearSearchButton", "Clear",
            new Vector2(392f, -58f), new Vector2(124f, 44f));
        if (clearButton != null)
        {
            clearButton.onClick.AddListener(() =>
            {
                // Clearing an already empty query does nothing, which avoids a needless rebuild.
                if (string.IsNullOrEmpty(searchQuery))
                {
                    return;
                }

                searchQuery = string.Empty;
                if (searchInput != null)
                {
                    // The field is emptied silently, and the rebuild then restores the now empty
                    // searchQuery into the new field.
                    searchInput.SetTextWithoutNotify(string.Empty);
                }

                RebuildMenuContent();
            });
        }
    }

    private void BuildResetDefaultCard()
    {
        RectTransform resetCard = CreateRect(contentRoot, "ResetDefaultCard");
        LayoutElement resetLayout = resetCard.gameObject.AddComponent<LayoutElement>();
        resetLayout.minHeight = 66f;
        resetLayout.preferredHeight = 66f;

        Image image = resetCard.gameObject.AddComponent<Image>();
        image.color = utilityCardColor;

        Button resetButton = CreateUtilityButton(resetCard, "ResetDefaultButton", "Reset Function To Default (SineCos)",
            new Vector2(18f, -12f), new Vector2(498f, 42f));
        if (resetButton != null)
        {
            resetButton.onClick.AddListener(ApplyDefaultPreset);
        }
    }

    private void BuildRecentPresetsSection()
    {
        // Nothing is drawn until at least one preset has been applied.
        if (recentPresets.Count <= 0 || contentRoot == null)
        {
            return;
        }

        List<MathCoursePresetCatalog.CoursePreset> visibleRecentPresets = new List<MathCoursePresetCatalog.CoursePreset>();
        for (int i = 0; i < recentPresets.Count; i++)
        {
            MathCoursePresetCatalog.CoursePreset recentPreset = recentPresets[i];
            // Recent presets use the same search rules as course sections, checked against each
            // preset's own CourseName.
            if (MatchesSearch(recentPreset, recentPreset.CourseName))
            {
                visibleRecentPresets.Add(recentPreset);
            }
        }

        if (visibleRecentPresets.Count <= 0)
        {
            return;
        }

        // The recent section is not added to sections, so it is always expanded and is ignored by
        // ToggleSection, auto-collapse and the no-results check.
        RectTransform sectionRect = CreateRect(contentRoot, "Section_Recent");
        VerticalLayoutGroup sectionLayout = sectionRect.gameObject.AddComponent<VerticalLayoutGroup>();
        sectionLayout.spacing = 6f;
        sectionLayout.padding = new RectOffset(0, 0, 0, 0);
        sectionLayout.childControlWidth = true;
        sectionLayout.childControlHeight = true;
        sectionLayout.childForceExpandWidth = true;
        sectionLayout.childForceExpandHeight = false;
        ContentSizeFitter sectionFitter = sectionRect.gameObject.AddComponent<ContentSizeFitter>();
        sectionFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        sectionFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        Text headerLabel;
        Button headerButton = CreateHeaderButton(sectionRect, out headerLabel);
        if (headerButton != null)
        {
            // The header is disabled so this section cannot be collapsed; its label shows the
            // expanded arrow permanently.
            headerButton.interactable = false;
        }

        if (headerLabel != null)
        {
            headerLabel.text = $"▼ Recent Presets ({visibleRecentPresets.Count})";
        }

        RectTransform bodyRect = CreateRect(sectionRect, "Body");
        VerticalLayoutGroup bodyLayout = bodyRect.gameObject.AddComponent<VerticalLayoutGroup>();
        bodyLayout.spacing = 6f;
        bodyLayout.padding = new RectOffset(0, 0, 4, 6);
        bodyLayout.childControlWidth = true;
        bodyLayout.childControlHeight = true;
        bodyLayout.childForceExpandWidth = true;
        bodyLayout.childForceExpandHeight = false;
        ContentSizeFitter bodyFitter = bodyRect.gameObject.AddComponent<ContentSizeFitter>();
        bodyFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        bodyFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Clamps to at least one and at most the filtered count, for example maxRecentPresets 6
        // with 3 matches shows 3, and maxRecentPresets 0 with 3 matches shows 1.
        int maxEntries = Mathf.Min(Mathf.Max(1, maxRecentPresets), visibleRecentPresets.Count);
        for (int i = 0; i < maxEntries; i++)
        {
            MathCoursePresetCatalog.CoursePreset preset = visibleRecentPresets[i];
            Button presetButton = CreatePresetButton(bodyRect, preset);
            // preset is declared inside the loop body, so each lambda captures its own preset, not
            // the last one.
            presetButton.onClick.AddListener(() => ApplyPreset(preset));
        }
    }

    private void BuildCourseSections()
    {
        IReadOnlyList<string> courses = MathCoursePresetCatalog.Courses;
        for (int i = 0; i < courses.Count; i++)
        {
            string courseId = courses[i];
            // An empty result skips the course, so courses with no presets get no section.
            MathCoursePresetCatalog.GetPresetsForCourse(courseId, presetBuffer);
            if (presetBuffer.Count == 0)
            {
                continue;
            }

            // The display name comes from the first preset in the course, so presets in one course
            // are expected to share a CourseName.
            string courseName = presetBuffer[0].CourseName;
            // When the course name itself matches the query, every preset in the course is shown;
            // for example, a query matching only the course name lists all of its presets.
            bool courseMatchesQuery = MatchesSearch(courseName);
            // Counted before building so that courses with no visible presets get no section and
            // so the header can show the count.
            int visibleCount = CountVisiblePresets(presetBuffer, courseName, courseMatchesQuery);
            if (visibleCount <= 0)
            {
                continue;
            }

            RectTransform sectionRect = CreateRect(contentRoot, "Section_" + courseId);
            VerticalLayoutGroup sectionLayout = sectionRect.gameObject.AddComponent<VerticalLayoutGroup>();
            sectionLayout.spacing = 6f;
            sectionLayout.padding = new RectOffset(0, 0, 0, 0);
            sectionLayout.childControlWidth = true;
            sectionLayout.childControlHeight = true;
            sectionLayout.childForceExpandWidth = true;
            sectionLayout.childForceExpandHeight = false;
            ContentSizeFitter sectionFitter = sectionRect.gameObject.AddComponent<ContentSizeFitter>();
            sectionFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            sectionFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Text headerLabel;
            Button headerButton = CreateHeaderButton(sectionRect, out headerLabel);

            RectTransform bodyRect = CreateRect(sectionRect, "Body");
            VerticalLayoutGroup bodyLayout = bodyRect.gameObject.AddComponent<VerticalLayoutGroup>();
            bodyLayout.spacing = 6f;
            bodyLayout.padding = new RectOffset(0, 0, 4, 6);
            bodyLayout.childControlWidth = true;
            bodyLayout.childControlHeight = true;
            bodyLayout.childForceExpandWidth = true;
            bodyLayout.childForceExpandHeight = false;
            ContentSizeFitter bodyFitter = bodyRect.gameObject.AddComponent<ContentSizeFitter>();
            bodyFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            bodyFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            for (int j = 0; j < presetBuffer.Count; j++)
            {
                MathCoursePresetCatalog.CoursePreset preset = presetBuffer[j];
                // Same test as CountVisiblePresets, so the number in the header equals the number
                // of buttons in the body.
                if (!courseMatchesQuery && !MatchesSearch(preset, courseName))
                {
                    continue;
                }

                Button presetButton = CreatePresetButton(bodyRect, preset);
                presetButton.onClick.AddListener(() => ApplyPreset(preset));
            }

            // Sections start collapsed; the loop after all sections are built decides which ones
            // expand.
            CourseSectionUi ui = new CourseSectionUi
            {
                courseId = courseId,
                courseName = courseName,
                presetCount = visibleCount,
                headerButton = headerButton,
                headerLabel = headerLabel,
                bodyRoot = bodyRect,
                expanded = false
            };
            sections.Add(ui);

            // Captured as a local copy per iteration so each header toggles its own section; it
            // equals the index just added to sections.
            int sectionIndex = sections.Count - 1;
            headerButton.onClick.AddListener(() => ToggleSection(sectionIndex));
        }

        for (int i = 0; i < sections.Count; i++)
        {
            // During a search every matching section opens so results are visible; otherwise only
            // the first opens, and only when expandFirstSection is set.
            bool expanded = HasSearchQuery() || (expandFirstSection && i == 0);
            // collapseOthers is false here because every section's state is being set explicitly
            // in this loop.
            SetSectionExpanded(i, expanded, false);
        }
    }

    /// <summary>
    /// Returns all presets when the course name matched, otherwise those whose own fields match;
    /// null or empty input gives zero.
    /// </summary>
    private int CountVisiblePresets(List<MathCoursePresetCatalog.CoursePreset> presets, string courseName, bool courseMatchesQuery)
    {
        if (presets == null || presets.Count == 0)
        {
            return 0;
        }

        if (courseMatchesQuery)
        {
            return presets.Count;
        }

        int count = 0;
        for (int i = 0; i < presets.Count; i++)
        {
            if (MatchesSearch(presets[i], courseName))
            {
                count++;
            }
        }

        return count;
    }

    private void BuildNoResultsCardIfNeeded()
    {
        // The card appears only for a non-empty search that produced no course sections; with no
        // query the catalog sections are shown.
        if (!HasSearchQuery())
        {
            return;
        }

        if (sections.Count > 0)
        {
            return;
        }

        RectTransform noResultsRect = CreateRect(contentRoot, "NoResultsCard");
        LayoutElement noResultsLayout = noResultsRect.gameObject.AddComponent<LayoutElement>();
        noResultsLayout.minHeight = 74f;
        noResultsLayout.preferredHeight = 74f;

        Image image = noResultsRect.gameObject.AddComponent<Image>();
        image.color = utilityCardColor;

        CreateText(noResultsRect, "NoResultsText", $"No presets match '{searchQuery}'.",
            new Vector2(18f, -16f), new Vector2(486f, 38f),
            TextAnchor.MiddleLeft, 17, bodyColor);
    }

    private Button CreateHeaderButton(Transform parent, out Text label)
    {
        RectTransform headerRect = CreateRect(parent, "HeaderButton");
        LayoutElement headerLayout = headerRect.gameObject.AddComponent<LayoutElement>();
        headerLayout.minHeight = 48f;
        headerLayout.preferredHeight = 48f;

        Image headerImage = headerRect.gameObject.AddComponent<Image>();
        headerImage.color = headerColor;

        Button button = headerRect.gameObject.AddComponent<Button>();
        button.targetGraphic = headerImage;

        // The placeholder text "Course" is replaced by ApplySectionExpanded, or directly in the
        // recent section.
        label = CreateText(headerRect, "HeaderLabel", "Course",
            new Vector2(16f, -4f), new Vector2(488f, 36f),
            TextAnchor.MiddleLeft, 22, titleColor);

        return button;
    }

    private InputField CreateInputField(Transform parent, string name, Vector2 anchoredPosition, Vector2 sizeDelta, string placeholderText)
    {
        RectTransform inputRect = CreateRect(parent, name);
        // Anchors and pivot at the top-left corner make anchoredPosition an offset from the card's
        // top-left, with negative y moving down.
        inputRect.anchorMin = new Vector2(0f, 1f);
        inputRect.anchorMax = new Vector2(0f, 1f);
        inputRect.pivot = new Vector2(0f, 1f);
        inputRect.anchoredPosition = anchoredPosition;
        inputRect.sizeDelta = sizeDelta;

        Image inputImage = inputRect.gameObject.AddComponent<Image>();
        inputImage.color = new Color(0.06f, 0.11f, 0.24f, 1f);

        InputField inputField = inputRect.gameObject.AddComponent<InputField>();
        inputField.lineType = InputField.LineType.SingleLine;

        // The viewport is inset 14 by 7 from the field edges, and RectMask2D clips text that runs
        // past it.
        RectTransform viewportRect = CreateRect(inputRect, "Viewport");
        viewportRect.anchorMin = Vector2.zero;
        viewportRect.anchorMax = Vector2.one;
        viewportRect.offsetMin = new Vector2(14f, 7f);
        viewportRect.offsetMax = new Vector2(-14f, -7f);
        viewportRect.gameObject.AddComponent<RectMask2D>();

        Text textValue = CreateText(viewportRect, "Text", string.Empty,
            Vector2.zero, Vector2.zero, TextAnchor.MiddleLeft, 20, Color.white);
        textValue.rectTransform.anchorMin = Vector2.zero;
        textValue.rectTransform.anchorMax = Vector2.one;
        textValue.rectTransform.offsetMin = Vector2.zero;
        textValue.rectTransform.offsetMax = Vector2.zero;

        Text placeholder = CreateText(viewportRect, "Placeholder", placeholderText,
            Vector2.zero, Vector2.zero, TextAnchor.MiddleLeft, 19, new Color(0.75f, 0.83f, 0.95f, 0.8f));
        placeholder.rectTransform.anchorMin = Vector2.zero;
        placeholder.rectTransform.anchorMax = Vector2.one;
        placeholder.rectTransform.offsetMin = Vector2.zero;
        placeholder.rectTransform.offsetMax = Vector2.zero;

        // InputField needs both references to draw typed text and to hide the placeholder once
        // text exists.
        inputField.textComponent = textValue;
        inputField.placeholder = placeholder;
        return inputField;
    }

    private Button CreateUtilityButton(Transform parent, string name, string label, Vector2 anchoredPosition, Vector2 sizeDelta)
    {
        RectTransform buttonRect = CreateRect(parent, name);
        buttonRect.anchorMin = new Vector2(0f, 1f);
        buttonRect.anchorMax = new Vector2(0f, 1f);
        buttonRect.pivot = new Vector2(0f, 1f);
        buttonRect.anchoredPosition = anchoredPosition;
        buttonRect.sizeDelta = sizeDelta;

        Image image = buttonRect.gameObject.AddComponent<Image>();
        image.color = utilityButtonColor;

        Button button = buttonRect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.colors = NewUtilityButtonColors();

        // The label is inset 10 on the left and narrowed by 20, for example a 124 by 44 button
        // gets a 104 by 38 label.
        CreateText(buttonRect, "Label", label,
            new Vector2(10f, -2f), new Vector2(sizeDelta.x - 20f, sizeDelta.y - 6f),
            TextAnchor.MiddleCenter, 17, Color.white);

        return button;
    }

    private Button CreatePresetButton(Transform parent, MathCoursePresetCatalog.CoursePreset preset)
    {
        // Spaces are stripped from the title for the object name only; the displayed title keeps
        // them.
        RectTransform presetRect = CreateRect(parent, "Preset_" + preset.Title.Replace(" ", string.Empty));
        LayoutElement presetLayout = presetRect.gameObject.AddComponent<LayoutElement>();
        presetLayout.minHeight = 86f;
        presetLayout.preferredHeight = 86f;

        Image image = presetRect.gameObject.AddComponent<Image>();
        image.color = presetColor;

        Button button = presetRect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        // Preset buttons use presetColor when idle and presetHighlightColor when hovered or
        // selected, through the ColorBlock tint on the Image.
        button.colors = NewPresetButtonColors();

        CreateText(presetRect, "PresetTitle", preset.Title,
            new Vector2(14f, -8f), new Vector2(496f, 28f),
            TextAnchor.UpperLeft, 21, titleColor);

        CreateText(presetRect, "PresetBody", preset.ProblemPrompt,
            new Vector2(14f, -38f), new Vector2(496f, 44f),
            TextAnchor.UpperLeft, 16, bodyColor);

        return button;
    }

    /// <summary>
    /// Creates a top-left anchored Text of a fixed size; text wraps horizontally and anything past
    /// the height is cut off, not overflowed.
    /// </summary>
    private Text CreateText(Transform parent, string name, string value, Vector2 anchoredPosition, Vector2 sizeDelta, TextAnchor alignment, int fontSize, Color color)
    {
        RectTransform rect = CreateRect(parent, name);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = sizeDelta;

        Text text = rect.gameObject.AddComponent<Text>();
        // Can be null if neither built-in font could be loaded.
        text.font = ResolveFont();
        text.text = value;
        text.alignment = alignment;
        text.fontSize = fontSize;
        text.color = color;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Truncate;
        return text;
    }

    /// <summary>
    /// Adding RectTransform swaps the new object's plain Transform for a RectTransform; SetParent
    /// with false keeps local values so UI layout is not skewed by the parent's world transform.
    /// </summary>
    private RectTransform CreateRect(Transform parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<RectTransform>();
    }

    /// <summary>
    /// Loads a built-in font once and caches it; LegacyRuntime.ttf is tried first and Arial.ttf
    /// second, since Unity builds differ in which one they ship.
    /// </summary>
    private Font ResolveFont()
    {
        if (cachedFont != null)
        {
            return cachedFont;
        }

        try
        {
            cachedFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }
        catch
        {
            cachedFont = null;
        }

        if (cachedFont == null)
        {
            try
            {
                cachedFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            catch
            {
                cachedFont = null;
            }
        }

        return cachedFont;
    }

    /// <summary>
    /// Invoked by header buttons; out-of-range indexes are ignored, which guards against a stale
    /// index.
    /// </summary>
    private void ToggleSection(int index)
    {
        if (index < 0 || index >= sections.Count)
        {
            return;
        }

        // Opening a section collapses the others when autoCollapseOtherSections is set; closing
        // one never affects the rest.
        SetSectionExpanded(index, !sections[index].expanded, autoCollapseOtherSections);
    }

    private void SetSectionExpanded(int index, bool expanded, bool collapseOthers)
    {
        if (index < 0 || index >= sections.Count)
        {
            return;
        }

        // Others are collapsed only when expanding, so collapsing a section never changes its
        // neighbours.
        if (expanded && collapseOthers)
        {
            for (int i = 0; i < sections.Count; i++)
            {
                if (i == index)
                {
                    continue;
                }

                ApplySectionExpanded(i, false);
            }
        }

        ApplySectionExpanded(index, expanded);
        // Showing or hiding a body changes content height, so layout is rebuilt at once instead of
        // waiting for the next canvas update.
        ForceRefreshLayout();
    }

    /// <summary>
    /// CourseSectionUi is a class, so changing expanded here updates the entry stored in sections.
    /// </summary>
    private void ApplySectionExpanded(int index, bool expanded)
    {
        CourseSectionUi ui = sections[index];
        ui.expanded = expanded;

        if (ui.bodyRoot != null)
        {
            ui.bodyRoot.gameObject.SetActive(expanded);
        }

        if (ui.headerLabel != null)
        {
            // The header text is rebuilt in full, for example an expanded section with three
            // presets reads "▼ <course name> (3)".
            string indicator = expanded ? "▼" : "▶";
            ui.headerLabel.text = $"{indicator} {ui.courseName} ({ui.presetCount})";
        }
    }

    private void ApplyPreset(MathCoursePresetCatalog.CoursePreset preset)
    {
        if (workspaceController == null)
        {
            GameEventBus.PublishMessage("Course preset menu unavailable: graph workspace not found.");
            return;
        }

        // Recorded before the rebuild below so the new entry appears at the top of the recent
        // section.
        RegisterRecentPreset(preset);
        // Only the expression string is passed to the workspace; the title and prompt are used
        // just for the message and the menu.
        workspaceController.ApplyCustomFunctionExpression(preset.Expression);
        GameEventBus.PublishMessage($"Preset applied: {preset.CourseName} / {preset.Title}");

        // Rebuilding resets the layout: section expansion returns to the default chosen in
        // BuildCourseSections.
        RebuildMenuContent();

        if (closeAfterApplyingPreset)
        {
            SetVisible(false);
        }
    }

    private void ApplyDefaultPreset()
    {
        if (workspaceController == null)
        {
            GameEventBus.PublishMessage("Course preset menu unavailable: graph workspace not found.");
            return;
        }

        // The workspace is switched on first so the default function is set on an active
        // workspace.
        if (!workspaceController.IsActive)
        {
            workspaceController.SetWorkspaceActive(true);
        }

        workspaceController.SetFunctionSineCosine();
        GameEventBus.PublishMessage("Reset function to default preset: f(x,y)=sin(x)cos(y)");

        if (closeAfterApplyingPreset)
        {
            SetVisible(false);
        }
    }

    /// <summary>
    /// Moves a preset to the front without duplicates, for example [A, B, C] with B applied gives
    /// [B, A, C], then trims the tail beyond the cap.
    /// </summary>
    private void RegisterRecentPreset(MathCoursePresetCatalog.CoursePreset preset)
    {
        string key = BuildPresetKey(preset);
        for (int i = 0; i < recentPresets.Count; i++)
        {
            if (BuildPresetKey(recentPresets[i]) != key)
            {
                continue;
            }

            recentPresets.RemoveAt(i);
            break;
        }

        recentPresets.Insert(0, preset);
        // At least one entry is kept even when maxRecentPresets is zero or negative; with a cap of
        // 6 and 7 entries, RemoveRange(6, 1) drops the oldest.
        int maxEntries = Mathf.Max(1, maxRecentPresets);
        if (recentPresets.Count > maxEntries)
        {
            recentPresets.RemoveRange(maxEntries, recentPresets.Count - maxEntries);
        }
    }

    private static string BuildPresetKey(MathCoursePresetCatalog.CoursePreset preset)
    {
        // Two presets count as the same only when course id, title and expression all match.
        return $"{preset.CourseId}|{preset.Title}|{preset.Expression}";
    }

    private void OnSearchChanged(string value)
    {
        // Null becomes empty and whitespace is trimmed, so "  saddle " and "saddle" are the same
        // query.
        string normalized = (value ?? string.Empty).Trim();
        // An unchanged query, compared ordinally, skips the rebuild, which would otherwise reset
        // section expansion.
        if (string.Equals(normalized, searchQuery, StringComparison.Ordinal))
        {
            return;
        }

        searchQuery = normalized;
        RebuildMenuContent();
    }

    private bool HasSearchQuery()
    {
        return !string.IsNullOrWhiteSpace(searchQuery);
    }

    private bool MatchesSearch(string value)
    {
        if (!HasSearchQuery())
        {
            return true;
        }

        return ContainsIgnoreCase(value, searchQuery);
    }

    /// <summary>
    /// A preset matches when the query appears in the course name, title, prompt, expression or
    /// course id; an empty query matches everything.
    /// </summary>
    private bool MatchesSearch(MathCoursePresetCatalog.CoursePreset preset, string courseName)
    {
        if (!HasSearchQuery())
        {
            return true;
        }

        return ContainsIgnoreCase(courseName, searchQuery)
            || ContainsIgnoreCase(preset.Title, searchQuery)
            || ContainsIgnoreCase(preset.ProblemPrompt, searchQuery)
            || ContainsIgnoreCase(preset.Expression, searchQuery)
            || ContainsIgnoreCase(preset.CourseId, searchQuery);
    }

    /// <summary>
    /// Case-insensitive ordinal substring test; a blank needle matches anything and a blank
    /// haystack matches nothing, for example "Calc" is found in "calc3".
    /// </summary>
    private static bool ContainsIgnoreCase(string haystack, string needle)
    {
        if (string.IsNullOrWhiteSpace(needle))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(haystack))
        {
            return false;
        }

        return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void ForceRefreshLayout()
    {
        if (contentRoot == null)
        {
            return;
        }

        // Updates canvases first so that the immediate layout rebuild works from current sizes and
        // the new heights apply in this frame.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(contentRoot);
    }

    private ColorBlock NewPresetButtonColors()
    {
        ColorBlock colors = ColorBlock.defaultColorBlock;
        colors.normalColor = presetColor;
        colors.highlightedColor = presetHighlightColor;
        colors.pressedColor = new Color(0.05f, 0.09f, 0.18f, 1f);
        colors.selectedColor = presetHighlightColor;
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.06f;
        return colors;
    }

    private ColorBlock NewUtilityButtonColors()
    {
        ColorBlock colors = ColorBlock.defaultColorBlock;
        colors.normalColor = utilityButtonColor;
        // Utility buttons share the preset highlight and pressed colors, and differ only in their
        // idle color.
        colors.highlightedColor = presetHighlightColor;
        colors.pressedColor = new Color(0.05f, 0.09f, 0.18f, 1f);
        colors.selectedColor = presetHighlightColor;
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.06f;
        return colors;
    }

    /// <summary>
    /// State for one course section: its header, its body container and whether it is expanded;
    /// presetCount is the visible count shown in the header.
    /// </summary>
    private class CourseSectionUi
    {
        public string courseId;
        public string courseName;
        public int presetCount;
        public Button headerButton;
        public Text headerLabel;
        public RectTransform bodyRoot;
        public bool expanded;
    }
}
