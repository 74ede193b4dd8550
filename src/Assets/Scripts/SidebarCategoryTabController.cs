/*
 * Shows only the accordion sections that belong to the clicked category tab, hides the rest, and
 * collapses them, optionally expanding one. It then recolours the tabs, scrolls the list to the
 * top and raises CategorySelected. Start binds each tab button and waits one frame before applying
 * the default selection. Every click goes through SelectCategory, which uses ProductUiCopyContract
 * to match section titles against the tab title. A negative index hides every section whose root
 * object can be resolved and clears the selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SidebarCategoryTabController : MonoBehaviour
{
    /// <summary>
    /// One entry per tab. Its title is matched against section titles, so a tab with a blank title
    /// ignores clicks entirely.
    /// </summary>
    [Serializable]
    public class CategoryTab
    {
        public string title;
        public Button button;
        public TMP_Text label;
        public Image background;
    }

    public SidebarAccordionController accordion;
    public List<CategoryTab> tabs = new List<CategoryTab>();
    public ScrollRect scrollRect;

    /// <summary>
    /// Used only when selectDefaultOnStart is set. A value at or past tabs.Count does nothing, and
    /// a negative value hides all sections.
    /// </summary>
    public int defaultCategoryIndex;
    public bool selectDefaultOnStart = true;
    /// <summary>
    /// When false, every section is collapsed on selection, including the preferred one.
    /// </summary>
    public bool expandFirstVisibleSectionOnSelect;

    public Color selectedBackgroundColor = new Color(0.205f, 0.205f, 0.22f, 1f);
    public Color normalBackgroundColor = new Color(0.145f, 0.145f, 0.155f, 0.98f);
    public Color highlightedBackgroundColor = new Color(0.182f, 0.182f, 0.194f, 1f);
    public Color selectedTextColor = new Color(1f, 1f, 1f, 1f);
    public Color normalTextColor = new Color(0.96f, 0.985f, 1f, 1f);

    /// <summary>
    /// Stays at -1 until a selection succeeds. An out-of-range index or a blank tab title leaves
    /// the previous value in place.
    /// </summary>
    public int SelectedCategoryIndex { get; private set; } = -1;
    public event Action<int, string> CategorySelected;

    private IEnumerator Start()
    {
        BindTabs();
        // Delays the default selection by one frame, so it runs after the other components' Start
        // methods for that frame.
        yield return null;

        if (selectDefaultOnStart)
        {
            SelectCategory(defaultCategoryIndex);
        }
    }

    public void BindTabs()
    {
        if (tabs == null)
        {
            return;
        }

        for (int i = 0; i < tabs.Count; i++)
        {
            CategoryTab tab = tabs[i];
            // A per-iteration copy is needed because the for-loop variable is shared, so a lambda
            // over i would see tabs.Count after the loop ends.
            int capturedIndex = i;

            if (tab?.button == null)
            {
                continue;
            }

            // Clearing runtime listeners first keeps repeated BindTabs calls from stacking
            // duplicate SelectCategory handlers.
            tab.button.onClick.RemoveAllListeners();
            tab.button.onClick.AddListener(() => SelectCategory(capturedIndex));
        }
    }

    public void SelectCategory(int index)
    {
        if (accordion == null || accordion.sections == null || tabs == null)
        {
            return;
        }

        // Negative index means "no category": all sections are hidden and collapsed, and listeners
        // receive -1 with an empty title.
        if (index < 0)
        {
            for (int i = 0; i < accordion.sections.Count; i++)
            {
                SidebarAccordionController.Section section = accordion.sections[i];
                GameObject sectionRoot = ResolveSectionRoot(section);
                if (sectionRoot != null)
                {
                    sectionRoot.SetActive(false);
                }

                if (section != null)
                {
                    accordion.SetSectionExpanded(i, false, false);
                }
            }

            SelectedCategoryIndex = -1;
            RefreshTabVisuals();
            ResetScrollToTop();
            CategorySelected?.Invoke(-1, string.Empty);
            return;
        }

        // Too-large indexes are ignored silently, with no visuals, scroll or event changes.
        if (index >= tabs.Count)
        {
            return;
        }

        string categoryTitle = tabs[index] != null ? tabs[index].title : string.Empty;
        if (string.IsNullOrWhiteSpace(categoryTitle))
        {
            return;
        }

        int firstVisibleIndex = -1;
        int preferredVisibleIndex = -1;
        // Non-null only for "Edit Objects", which changes which section gets expanded.
        string preferredFirstSection = ResolvePreferredFirstSection(categoryTitle);

        for (int i = 0; i < accordion.sections.Count; i++)
        {
            SidebarAccordionController.Section section = accordion.sections[i];
            bool isVisible = IsSectionVisible(section, categoryTitle);

            GameObject sectionRoot = ResolveSectionRoot(section);
            if (sectionRoot != null)
            {
                sectionRoot.SetActive(isVisible);
            }

            if (isVisible && firstVisibleIndex < 0)
            {
                firstVisibleIndex = i;
            }

            // Example: for "Edit Objects", if the first visible section is at 1 and "Edit Objects:
            // Selection" is visible at 3, then index 3 is expanded. Visible sections always have
            // non-blank titles, so a null preference never matches.
            if (isVisible && preferredVisibleIndex < 0 &&
                string.Equals(section?.title, preferredFirstSection, StringComparison.OrdinalIgnoreCase))
            {
                preferredVisibleIndex = i;
            }
        }

        // Falls back to the first visible section. It stays -1 when nothing is visible, so nothing
        // expands.
        int expandedSectionIndex = preferredVisibleIndex >= 0 ? preferredVisibleIndex : firstVisibleIndex;

        for (int i = 0; i < accordion.sections.Count; i++)
        {
            SidebarAccordionController.Section section = accordion.sections[i];
            // Expanding requires the flag, the chosen index and visibility together, so hidden
            // sections always collapse.
            bool shouldExpand = expandFirstVisibleSectionOnSelect
                                && i == expandedSectionIndex
                                && IsSectionVisible(section, categoryTitle);
            accordion.SetSectionExpanded(i, shouldExpand, false);
        }

        SelectedCategoryIndex = index;
        RefreshTabVisuals();
        ResetScrollToTop();
        CategorySelected?.Invoke(index, categoryTitle);
    }

    private static bool IsSectionVisible(SidebarAccordionController.Section section, string categoryTitle)
    {
        if (section == null || string.IsNullOrWhiteSpace(section.title))
        {
            return false;
        }

        return ProductUiCopyContract.SectionBelongsToCategory(section.title, categoryTitle);
    }

    private static string ResolvePreferredFirstSection(string categoryTitle)
    {
        if (!string.Equals(categoryTitle, "Edit Objects", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return "Edit Objects: Selection";
    }

    /// <summary>
    /// Treats the parent of the header button as the section's root object to toggle, falling back
    /// to the parent of the body root. It returns null when neither exists, and SelectCategory then
    /// skips activation for that section.
    /// </summary>
    private static GameObject ResolveSectionRoot(SidebarAccordionController.Section section)
    {
        if (section == null)
        {
            return null;
        }

        if (section.headerButton != null && section.headerButton.transform.parent != null)
        {
            return section.headerButton.transform.parent.gameObject;
        }

        if (section.bodyRoot != null && section.bodyRoot.transform.parent != null)
        {
            return section.bodyRoot.transform.parent.gameObject;
        }

        return null;
    }

    private void RefreshTabVisuals()
    {
        for (int i = 0; i < tabs.Count; i++)
        {
            CategoryTab tab = tabs[i];
            if (tab == null)
            {
                continue;
            }

            // Only the tab at SelectedCategoryIndex gets the selected colours, so at -1 every tab
            // is drawn as normal.
            bool isSelected = i == SelectedCategoryIndex;
            Color backgroundColor = isSelected ? selectedBackgroundColor : normalBackgroundColor;
            Color hoverColor = highlightedBackgroundColor;

            if (tab.background != null)
            {
                tab.background.color = backgroundColor;
            }

            if (tab.label != null)
            {
                tab.label.color = isSelected ? selectedTextColor : normalTextColor;
            }

            if (tab.button != null)
            {
                ColorBlock colors = tab.button.colors;
                colors.normalColor = backgroundColor;
                colors.highlightedColor = hoverColor;
                // Keep pressed readable instead of collapsing to a near-black tone.
                colors.pressedColor = Color.Lerp(backgroundColor, Color.black, 0.22f);
                colors.selectedColor = selectedBackgroundColor;
                // Disabled tabs are the normal background darkened by 38%, regardless of
                // selection.
                colors.disabledColor = Color.Lerp(normalBackgroundColor, Color.black, 0.38f);
                colors.colorMultiplier = 1f;
                // Short fade so the hover and press tints respond quickly.
                colors.fadeDuration = 0.055f;
                tab.button.colors = colors;

                // Keep direct target graphic color neutral when hover highlight is tint-based so the tint shows the intended colors.
                if (tab.button.targetGraphic != null)
                {
                    tab.button.targetGraphic.color = tab.button.transition == Selectable.Transition.ColorTint
                        ? Color.white
                        : backgroundColor;
                }
            }
        }
    }

    private void ResetScrollToTop()
    {
        if (scrollRect == null || scrollRect.content == null)
        {
            return;
        }

        // Applies the reset now and again one frame later. The second pass keeps the top position
        // after layout settles from the sections just shown or hidden.
        ApplyScrollTopNow();
        StartCoroutine(ApplyScrollTopNextFrame());
    }

    private IEnumerator ApplyScrollTopNextFrame()
    {
        yield return null;
        ApplyScrollTopNow();
    }

    private void ApplyScrollTopNow()
    {
        if (scrollRect == null || scrollRect.content == null)
        {
            return;
        }

        // Forces a layout pass so the content size reflects the current sections before
        // positioning.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.content);
        // Stopping movement and zeroing velocity prevents inertia from drifting the list away
        // after the reset.
        scrollRect.StopMovement();
        scrollRect.velocity = Vector2.zero;
        scrollRect.content.anchoredPosition = new Vector2(scrollRect.content.anchoredPosition.x, 0f);
        // Sets the position three ways; a vertical normalized value of 1 is the top of the
        // ScrollRect.
        scrollRect.normalizedPosition = new Vector2(0f, 1f);
        scrollRect.verticalNormalizedPosition = 1f;
    }
}
