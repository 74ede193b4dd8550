/*
 * Drives an accordion of collapsible sidebar sections. Start wires each header button to toggle
 * its own section by index and seeds each expanded flag from startExpanded. If none start open and
 * expandFirstSectionIfNone is set, it opens the first section, then applies every state and
 * rebuilds the layout. Toggles go through SetSectionExpanded, which may close all other sections
 * first, then applies the target and forces a layout rebuild of contentRoot. ApplySectionExpanded
 * is the single place that writes a section's flag, shows or hides its body and rewrites its
 * header label.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SidebarAccordionController : MonoBehaviour
{
    [Serializable]
    public class Section
    {
        public string title;
        public Button headerButton;
        public Text headerLabel;
        public RectTransform bodyRoot;
        public bool startExpanded;

        /// <summary>
        /// Runtime state only: it is reset from startExpanded in Start and is not saved with the
        /// scene.
        /// </summary>
        [NonSerialized]
        public bool expanded;
    }

    public List<Section> sections = new List<Section>();

    [Header("Behavior")]
    public bool autoCollapseOtherSections = true;
    public bool expandFirstSectionIfNone;

    [Header("References")]
    public RectTransform contentRoot;

    private void Start()
    {
        bool hasAnyExpanded = false;

        for (int i = 0; i < sections.Count; i++)
        {
            Section section = sections[i];
            // A per-iteration copy, because a for loop shares one variable. Capturing i directly
            // would make every button call ToggleSection(sections.Count), which the range check
            // ignores.
            int capturedIndex = i;

            if (section.headerButton != null)
            {
                section.headerButton.onClick.AddListener(() => ToggleSection(capturedIndex));
            }

            section.expanded = section.startExpanded;
            hasAnyExpanded |= section.expanded;
        }

        // Example: with three sections all starting collapsed and this option on, only section 0
        // opens. Collapsing of other sections is not applied here, so several startExpanded
        // sections can stay open together.
        if (!hasAnyExpanded && expandFirstSectionIfNone && sections.Count > 0)
        {
            sections[0].expanded = true;
        }

        for (int i = 0; i < sections.Count; i++)
        {
            ApplySectionExpanded(i, sections[i].expanded);
        }

        ForceRefreshLayout();
    }

    public void ToggleSection(int index)
    {
        if (index < 0 || index >= sections.Count)
        {
            return;
        }

        SetSectionExpanded(index, !sections[index].expanded, autoCollapseOtherSections);
    }

    public void SetSectionExpanded(int index, bool expanded, bool collapseOthers)
    {
        if (index < 0 || index >= sections.Count)
        {
            return;
        }

        // Other sections are collapsed only when opening one; closing a section leaves the rest
        // untouched.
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
        ForceRefreshLayout();
    }

    private void ApplySectionExpanded(int index, bool expanded)
    {
        Section section = sections[index];
        section.expanded = expanded;

        if (section.bodyRoot != null)
        {
            section.bodyRoot.gameObject.SetActive(expanded);
        }

        if (section.headerLabel != null)
        {
            string prefix = expanded ? "▼" : "▶";
            section.headerLabel.text = prefix + " " + section.title;
        }
    }

    private void ForceRefreshLayout()
    {
        if (contentRoot == null)
        {
            return;
        }

        // Flushes pending canvas updates before rebuilding contentRoot immediately, so sizes
        // reflect bodies shown or hidden in this same frame.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(contentRoot);
    }
}
