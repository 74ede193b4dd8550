/*
 * Builds the inspector's scrollable control tree under inspectorObjectControlsRoot in one pass. It
 * derives a column grid from the root's size and creates a masked viewport with top-anchored
 * content driven by a vertical-only ScrollRect. It then stacks fixed-size panel sections (toolbar,
 * background, object, rotation, visuals, appearance, texture, system), advancing a running
 * sectionY offset by each section's height plus a gap. Every button's TextMeshProUGUI label and
 * every slider or wheel card is cached in a field, and the visuals-section buttons and effect
 * pickers are hidden. Only after all controls exist does it attach click and value-changed
 * listeners, so the default values assigned during creation never reach the handlers.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using Unity.XR.CoreUtils;
using Unity.XR.CoreUtils.Bindings.Variables;
using TMPro;
using UnityEngine.UI;

public partial class VrQuickMenuController : MonoBehaviour
    {
        /// <summary>
        /// Each call creates a fresh set of GameObjects and adds a new ScrollRect to the root, then
        /// overwrites every cached field. The indexed writes into inspectorWanderPlaneButtons use
        /// indices 0 to 5, so that array must already hold at least six slots or the assignment
        /// throws IndexOutOfRangeException. The three effect-picker arrays, their label arrays and
        /// inspectorWanderPlaneLabels must also be allocated before this runs, because the loops
        /// only read their lengths.
        /// </summary>
        private void BuildInspectorSectionHierarchy()
        {
            // Without a root there is nothing to parent controls to. The method exits before
            // touching any field, so every control and listener field keeps whatever it held
            // before, possibly null.
            if (inspectorObjectControlsRoot == null)
            {
                return;
            }

            // Sets the cached conditional-layout hash to int.MinValue, which discards whatever
            // value was stored before this rebuild.
            lastInspectorConditionalLayoutHash = int.MinValue;

            // Before the first layout pass, rect.width can still be 0, so any width of 1 or less
            // falls back to sizeDelta.x, and the result is clamped to at least 420. Example: rect
            // width 0 and sizeDelta.x 380 give Max(420, 380) = 420, while a laid-out rect width of
            // 600 gives 600.
            float menuWidth = Mathf.Max(420f, inspectorObjectControlsRoot.rect.width > 1f ? inspectorObjectControlsRoot.rect.width : inspectorObjectControlsRoot.sizeDelta.x);
            // Height uses the same rect-or-sizeDelta fallback with a floor of 520. For example, a
            // rect height of 0 with sizeDelta.y 700 yields 700. This value later sets the viewport
            // height and the title's vertical placement.
            float menuHeight = Mathf.Max(520f, inspectorObjectControlsRoot.rect.height > 1f ? inspectorObjectControlsRoot.rect.height : inspectorObjectControlsRoot.sizeDelta.y);
            // The content is 36 narrower than the menu but never narrower than 390. A 420-wide
            // menu gives 420 - 36 = 384, which is clamped up to 390. A 600-wide menu gives 564.
            float inspectorContentWidth = Mathf.Max(390f, menuWidth - 36f);
            // Every section leaves 20 units of padding inside the content width, so a 564 content
            // width gives a 544 inner width. All button and slider widths below derive from this
            // value.
            float sectionInnerWidth = inspectorContentWidth - 20f;
            // Two-column rows split the inner width after reserving
            // FeatureMenuHeaderScrollClearance between the columns. With an inner width of 544,
            // each half is (544 - clearance) / 2, so the two halves plus the clearance fill
            // exactly 544.
            float sectionHalfWidth = (sectionInnerWidth - FeatureMenuHeaderScrollClearance) * 0.5f;
            float sectionColumnGap = InspectorSectionGap;
            // Three-column rows fit three buttons and two gaps into the inner width. With 544 and
            // a gap of G, each button is (544 - 2G) / 3, so 3 buttons + 2 gaps = 544.
            float actionButtonWidth = (sectionInnerWidth - (sectionColumnGap * 2f)) / 3f;
            // Every row starts one section gap in from the section's left edge. Because every
            // column width is derived from sectionInnerWidth, the rightmost column ends at
            // innerLeftX + sectionInnerWidth.
            float innerLeftX = InspectorSectionGap;
            // The right-hand half column starts after the left half plus the clearance used in
            // sectionHalfWidth. That keeps the two halves separated by exactly that clearance.
            float innerCenteredX = innerLeftX + sectionHalfWidth + FeatureMenuHeaderScrollClearance;
            // Despite its name, this is the start of the middle column in three-column rows, one
            // button width plus one gap after innerLeftX.
            float innerFirstColumnX = innerLeftX + actionButtonWidth + sectionColumnGap;
            // This is the start of the third, rightmost column in three-column rows: innerLeftX +
            // 2 * (width + gap). Its right edge lands at innerLeftX + 3w + 2G, which equals
            // innerLeftX + sectionInnerWidth.
            float innerSecondColumnX = innerLeftX + ((actionButtonWidth + sectionColumnGap) * 2f);

            // Section titles are one section gap narrower than the row width. That matches the
            // inset that innerLeftX applies on the left.
            float inspectorContentInnerWidth = sectionInnerWidth - InspectorSectionGap;
            // The title sits half the menu height minus 26 from the root's reference point, with
            // font size 18. It is deactivated immediately after creation, but the field keeps a
            // reference to the live label.
            inspectorObjectControlsTitleText = CreateLabel(
                inspectorObjectControlsRoot,
                "InspectorObjectControlsTitle",
                "Edit Objects",
                new Vector2(0f, menuHeight * 0.5f - 26f),
                new Vector2(inspectorContentInnerWidth, PanelSubheaderFontSize),
                TextAlignmentOptions.CenterGeoAligned,
                18f,
                UiTextPrimary);

            inspectorObjectControlsTitleText.gameObject.SetActive(false);

            // The viewport carries three components. RectMask2D clips the stacked sections to its
            // rectangle. The Image, with raycastTarget on, gives pointer and scroll input a
            // surface across the whole visible area, including gaps between sections.
            GameObject viewportObject = new GameObject("InspectorObjectControlsViewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewportObject.transform.SetParent(inspectorObjectControlsRoot, false);
            inspectorObjectControlsViewport = viewportObject.GetComponent<RectTransform>();
            // The viewport uses center anchors and a center pivot, so its size and offset are
            // measured from the root's center.
            inspectorObjectControlsViewport.anchorMin = new Vector2(0.5f, 0.5f);
            inspectorObjectControlsViewport.anchorMax = new Vector2(0.5f, 0.5f);
            inspectorObjectControlsViewport.pivot = new Vector2(0.5f, 0.5f);
            // The viewport is 28 narrower and 64 shorter than the menu and is shifted down by 18.
            // Example: a 600 x 700 menu gives a 572 x 636 viewport centered 18 below the middle.
            inspectorObjectControlsViewport.sizeDelta = new Vector2(menuWidth - 28f, menuHeight - 64f);
            inspectorObjectControlsViewport.anchoredPosition = new Vector2(0f, -18f);
            Image inspectorViewportImage = viewportObject.GetComponent<Image>();
            // The viewport background is the soft card color at 26% alpha.
            inspectorViewportImage.color = UIManager.WithAlpha(UiCardSoft, 0.26f);
            inspectorViewportImage.raycastTarget = true;

            GameObject contentObject = new GameObject("InspectorObjectControlsContent", typeof(RectTransform));
            contentObject.transform.SetParent(inspectorObjectControlsViewport, false);
            inspectorObjectControlsContent = contentObject.GetComponent<RectTransform>();
            // The content is anchored and pivoted at the top center, so its anchoredPosition of
            // zero pins its top edge to the viewport's top. Any height it gains extends downward,
            // which is what a vertical ScrollRect scrolls through.
            inspectorObjectControlsContent.anchorMin = new Vector2(0.5f, 1f);
            inspectorObjectControlsContent.anchorMax = new Vector2(0.5f, 1f);
            inspectorObjectControlsContent.pivot = new Vector2(0.5f, 1f);
            inspectorObjectControlsContent.anchoredPosition = Vector2.zero;
            // The initial height is the viewport height plus 4. The content therefore starts 4
            // units taller than the visible area.
            inspectorObjectControlsContent.sizeDelta = new Vector2(inspectorContentWidth, inspectorObjectControlsViewport.sizeDelta.y + 4f);

            // The ScrollRect is added to the root object, not the viewport. It is pointed at the
            // viewport and content explicitly. Only vertical movement is allowed, Clamped stops at
            // the content edges without elastic overshoot, and sensitivity 28 sets the scroll
            // distance per wheel or thumbstick step.
            inspectorObjectControlsScrollRect = inspectorObjectControlsRoot.gameObject.AddComponent<ScrollRect>();
            inspectorObjectControlsScrollRect.viewport = inspectorObjectControlsViewport;
            inspectorObjectControlsScrollRect.content = inspectorObjectControlsContent;
            inspectorObjectControlsScrollRect.horizontal = false;
            inspectorObjectControlsScrollRect.vertical = true;
            inspectorObjectControlsScrollRect.movementType = ScrollRect.MovementType.Clamped;
            inspectorObjectControlsScrollRect.scrollSensitivity = 28f;

            // sectionY is the running top offset of the next section inside the content. Each
            // section advances it by its own height plus a 10-unit gap: for example, the 178-high
            // toolbar moves it from 8 to 196.
            float sectionY = 8f;
            // The toolbar has four 28-high rows at offsets 34, 68, 104 and 138. Row one holds
            // three tab buttons, row two two half-width tabs, row three three launcher buttons,
            // and row four one full-width background toggle. Rows 34 and 68 are 34 apart, leaving
            // 6 units between buttons.
            inspectorToolbarSectionRoot = CreateTopCenteredPanelRect(inspectorObjectControlsContent, "InspectorToolbarSection", new Vector2(inspectorContentWidth, 178f), new Vector2(0f, sectionY), UiPanelRaised);
            CreateSectionAccent(inspectorToolbarSectionRoot, "InspectorToolbarAccent", UiAccentBlue);
            CreateInspectorSectionTitle(inspectorToolbarSectionRoot, "InspectorToolbarSectionTitle", "Inspector Toolbar", innerLeftX, inspectorContentInnerWidth);
            inspectorTabObjectButton = CreateTopLeftTextButton(inspectorToolbarSectionRoot, "InspectorTabObjectButton", "Object", new Vector2(innerLeftX, 34f), new Vector2(actionButtonWidth, 28f), 12.5f);
            inspectorTabMotionButton = CreateTopLeftTextButton(inspectorToolbarSectionRoot, "InspectorTabMotionButton", "Motion", new Vector2(innerFirstColumnX, 34f), new Vector2(actionButtonWidth, 28f), 12.5f);
            inspectorTabVisualsButton = CreateTopLeftTextButton(inspectorToolbarSectionRoot, "InspectorTabVisualsButton", "Visuals", new Vector2(innerSecondColumnX, 34f), new Vector2(actionButtonWidth, 28f), 12.5f);
            inspectorTabColorButton = CreateTopLeftTextButton(inspectorToolbarSectionRoot, "InspectorTabColorButton", "Color", new Vector2(innerLeftX, 68f), new Vector2(sectionHalfWidth, 28f), 12.5f);
            inspectorTabTextureButton = CreateTopLeftTextButton(inspectorToolbarSectionRoot, "InspectorTabTextureButton", "Texture", new Vector2(innerCenteredX, 68f), new Vector2(sectionHalfWidth, 28f), 12.5f);
            inspectorOpenShapeCatalogButton = CreateTopLeftTextButton(inspectorToolbarSectionRoot, "InspectorOpenShapeCatalogButton", "Shape Catalog", new Vector2(innerLeftX, 104f), new Vector2(actionButtonWidth, 28f), 12.5f);
            inspectorAutomationButton = CreateTopLeftTextButton(inspectorToolbarSectionRoot, "InspectorAutomationButton", "Automation", new Vector2(innerFirstColumnX, 104f), new Vector2(actionButtonWidth, 28f), 12.5f);
            inspectorAiAssistantButton = CreateTopLeftTextButton(inspectorToolbarSectionRoot, "InspectorAiAssistantButton", "AI Edit", new Vector2(innerSecondColumnX, 104f), new Vector2(actionButtonWidth, 28f), 12.5f);
            inspectorBackgroundControlsButton = CreateTopLeftTextButton(inspectorToolbarSectionRoot, "InspectorBackgroundControlsButton", "Passthrough / Background", new Vector2(innerLeftX, 138f), new Vector2(sectionInnerWidth, 28f), 12.5f);
            // Passing true to GetComponentInChildren also searches inactive children, so the label
            // is found even if the button's text object is disabled. The cached label lets its
            // text change without another lookup.
            inspectorBackgroundControlsLabel = inspectorBackgroundControlsButton.GetComponentInChildren<TextMeshProUGUI>(true);
            sectionY += 188f;

            // The background section is created at the solid-background height, but that is only
            // its starting size. Further down it is always resized to
            // InspectorBackgroundPassthroughSectionHeight, whatever inspectorUsesSolidBackground
            // holds.
            inspectorBackgroundSectionRoot = CreateTopCenteredPanelRect(
                inspectorObjectControlsContent,
                "InspectorBackgroundSection",
                new Vector2(inspectorContentWidth, InspectorBackgroundSolidSectionHeight),
                new Vector2(0f, sectionY),
                UiPanelRaised);
            CreateSectionAccent(inspectorBackgroundSectionRoot, "InspectorBackgroundAccent", UiAccentBlue);
            CreateInspectorSectionTitle(inspectorBackgroundSectionRoot, "InspectorBackgroundSectionTitle", "Passthrough / Background", innerLeftX, inspectorContentInnerWidth);
            inspectorBackgroundModeButton = CreateTopLeftTextButton(inspectorBackgroundSectionRoot, "InspectorBackgroundModeButton", "Background: Passthrough", new Vector2(innerLeftX, 34f), new Vector2(sectionInnerWidth, 28f), 13.5f);
            inspectorBackgroundModeLabel = inspectorBackgroundModeButton.GetComponentInChildren<TextMeshProUGUI>(true);
            // This color wheel card is 118 high at offset 70, with the wheel argument 78 and font
            // size 11.5. The compact size is shared by the background wheel and the system
            // section's menu-color wheels.
            inspectorBackgroundHueWheel = CreateTopLeftColorWheelCard(
                inspectorBackgroundSectionRoot,
                "InspectorBackgroundHueWheel",
                "Background Color",
                new Vector2(innerLeftX, 70f),
                0.58f,
                new Vector2(sectionInnerWidth, 118f),
                78f,
                11.5f);
            // The opacity slider spans 0 to 1 and starts fully opaque at 1. It sits at offset 198,
            // below the 118-high wheel that starts at 70.
            inspectorBackgroundGraySlider = CreateTopLeftSliderCard(inspectorBackgroundSectionRoot, "InspectorBackgroundGraySlider", "Background Opacity", new Vector2(innerLeftX, 198f), 0f, 1f, 1f, sectionInnerWidth);
            // The hue wheel and opacity slider are visible only when inspectorUsesSolidBackground
            // is true. In passthrough mode only the mode button shows.
            SetColorWheelCardVisible(inspectorBackgroundHueWheel, inspectorUsesSolidBackground);
            SetSliderCardVisible(inspectorBackgroundGraySlider, inspectorUsesSolidBackground);
            SetRectHeight(inspectorBackgroundSectionRoot, InspectorBackgroundPassthroughSectionHeight);
            // The section stays hidden unless inspectorBackgroundControlsExpanded is set. The
            // following sectionY step of 304 is taken regardless, so the object section's position
            // does not depend on whether this section is shown.
            inspectorBackgroundSectionRoot.gameObject.SetActive(inspectorBackgroundControlsExpanded);
            sectionY += 304f;

            // The object section is 414 high, yet several controls share one slot: Environment
            // Recall and Auto-Rotate both sit at offset 136, pin and wander buttons at 170, and
            // save-layout, wander planes and speed sliders at 204. Controls are also placed at
            // offsets up to 544, below the nominal height. At most one group per slot can be
            // usable without overlap.
            inspectorObjectSectionRoot = CreateTopCenteredPanelRect(inspectorObjectControlsContent, "InspectorObjectSection", new Vector2(inspectorContentWidth, 414f), new Vector2(0f, sectionY), UiPanelRaised);
            CreateSectionAccent(inspectorObjectSectionRoot, "InspectorObjectAccent", UiAccentBlueSoft);
            inspectorObjectSectionTitleText = CreateInspectorSectionTitle(inspectorObjectSectionRoot, "InspectorObjectSectionTitle", "Object", innerLeftX, inspectorContentInnerWidth);
            // Undo and Duplicate form the first two-column row at offset 34, followed by Select
            // All and Clear Extra at 68 and the two delete buttons at 102. Each row is 34 below
            // the previous one.
            inspectorUndoButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorUndoButton", "Undo Edit", new Vector2(innerLeftX, 34f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorAddCopyButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorAddCopyButton", "Duplicate", new Vector2(innerCenteredX, 34f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorSelectAllButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorSelectAllButton", "Select All", new Vector2(innerLeftX, 68f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorClearExtraButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorClearExtraButton", "Clear Extra", new Vector2(innerCenteredX, 68f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorDeleteSelectionButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorDeleteSelectionButton", "Delete", new Vector2(innerLeftX, 102f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorDeleteAllButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorDeleteAllButton", "Delete All", new Vector2(innerCenteredX, 102f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorEnvironmentRecallButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorEnvironmentRecallButton", "Environment Recall", new Vector2(innerLeftX, 136f), new Vector2(sectionInnerWidth, 28f), 13.5f);
            inspectorAmbientPinButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorAmbientPinButton", "Pin Selected", new Vector2(innerLeftX, 170f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorAmbientUnpinButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorAmbientUnpinButton", "Unpin Selected", new Vector2(innerCenteredX, 170f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorAmbientSaveLayoutButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorEnvironmentSaveLayoutButton", "Save Layout", new Vector2(innerLeftX, 204f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorAmbientRestoreButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorEnvironmentRestoreLayoutButton", "Restore Layout", new Vector2(innerCenteredX, 204f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorEnvironmentPresetSaveButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorEnvironmentSavePresetButton", "Save Preset", new Vector2(innerLeftX, 238f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorEnvironmentPresetRestoreButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorEnvironmentRestorePresetButton", "Restore Preset", new Vector2(innerCenteredX, 238f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            // This 28-high full-width button occupies the same offset as Environment Recall, as
            // does the wander button below it relative to the pin and unpin row.
            inspectorAutoRotateButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorAutoRotateButton", "Auto-Rotate", new Vector2(innerLeftX, 136f), new Vector2(sectionInnerWidth, 28f), 13.5f);
            inspectorAutoRotateWanderButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorAutoRotateWanderButton", "Wander Motion", new Vector2(innerLeftX, 170f), new Vector2(sectionInnerWidth, 28f), 13.5f);
            // The six plane buttons fill a 3 x 2 grid at offsets 204 and 238: XY, XZ and XW on the
            // first row, YZ, YW and ZW on the second. Their array index is later matched to
            // InspectorWanderPlaneOrder by position.
            inspectorWanderPlaneButtons[0] = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorWanderPlaneXYButton", "XY", new Vector2(innerLeftX, 204f), new Vector2(actionButtonWidth, 28f), 12.5f);
            inspectorWanderPlaneButtons[1] = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorWanderPlaneXZButton", "XZ", new Vector2(innerFirstColumnX, 204f), new Vector2(actionButtonWidth, 28f), 12.5f);
            inspectorWanderPlaneButtons[2] = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorWanderPlaneXWButton", "XW", new Vector2(innerSecondColumnX, 204f), new Vector2(actionButtonWidth, 28f), 12.5f);
            inspectorWanderPlaneButtons[3] = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorWanderPlaneYZButton", "YZ", new Vector2(innerLeftX, 238f), new Vector2(actionButtonWidth, 28f), 12.5f);
            inspectorWanderPlaneButtons[4] = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorWanderPlaneYWButton", "YW", new Vector2(innerFirstColumnX, 238f), new Vector2(actionButtonWidth, 28f), 12.5f);
            inspectorWanderPlaneButtons[5] = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorWanderPlaneZWButton", "ZW", new Vector2(innerSecondColumnX, 238f), new Vector2(actionButtonWidth, 28f), 12.5f);
            // Each slider card is followed by ResolveSliderCard, whose result is kept in a paired
            // card field. The auto-rotate speed spans 0 to 4 with a default of 1 and shares offset
            // 204 with the wander-min slider.
            inspectorAutoRotateSpeedSlider = CreateTopLeftSliderCard(inspectorObjectSectionRoot, "InspectorAutoRotateSpeedSlider", "Auto-Rotate Speed", new Vector2(innerLeftX, 204f), 0f, 4f, 1f, sectionInnerWidth);
            inspectorAutoRotateSpeedCard = ResolveSliderCard(inspectorAutoRotateSpeedSlider);
            // The wander rotate minimum defaults to 0.18 and the maximum to 3.35, both within 0 to
            // 4. The maximum slider sits at offset 272, the same slot as the Shape Size slider.
            inspectorWanderMinSpeedSlider = CreateTopLeftSliderCard(inspectorObjectSectionRoot, "InspectorWanderMinSpeedSlider", "Wander Rotate Min", new Vector2(innerLeftX, 204f), 0f, 4f, 0.18f, sectionInnerWidth);
            inspectorWanderMinSpeedCard = ResolveSliderCard(inspectorWanderMinSpeedSlider);
            inspectorWanderMaxSpeedSlider = CreateTopLeftSliderCard(inspectorObjectSectionRoot, "InspectorWanderMaxSpeedSlider", "Wander Rotate Max", new Vector2(innerLeftX, 272f), 0f, 4f, 3.35f, sectionInnerWidth);
            inspectorWanderMaxSpeedCard = ResolveSliderCard(inspectorWanderMaxSpeedSlider);
            // The color-wander sliders span 0 to 2, but their defaults are converted through
            // GeometryManager.EvaluateWanderColorSpeedSliderValue from speeds 0.15 and 2. The
            // slider therefore holds a mapped position, not the raw speed, and any new default
            // must go through the same function.
            inspectorWanderMinColorSpeedSlider = CreateTopLeftSliderCard(
                inspectorObjectSectionRoot,
                "InspectorWanderMinColorSpeedSlider",
                "Color Wander Min",
                new Vector2(innerLeftX, 340f),
                0f,
                2f,
                GeometryManager.EvaluateWanderColorSpeedSliderValue(0.15f),
                sectionInnerWidth);
            inspectorWanderMinColorSpeedCard = ResolveSliderCard(inspectorWanderMinColorSpeedSlider);
            inspectorWanderMaxColorSpeedSlider = CreateTopLeftSliderCard(
                inspectorObjectSectionRoot,
                "InspectorWanderMaxColorSpeedSlider",
                "Color Wander Max",
                new Vector2(innerLeftX, 408f),
                0f,
                2f,
                GeometryManager.EvaluateWanderColorSpeedSliderValue(2f),
                sectionInnerWidth);
            inspectorWanderMaxColorSpeedCard = ResolveSliderCard(inspectorWanderMaxColorSpeedSlider);
            // Wander target durations span 0.35 to 12 seconds, with defaults of 1.6 for the
            // minimum and 4.8 for the maximum. They sit at offsets 476 and 544, which trail
            // lifetime, mesh continuity and the slice-source button also occupy.
            inspectorWanderMinTargetSecondsSlider = CreateTopLeftSliderCard(
                inspectorObjectSectionRoot,
                "InspectorWanderMinTargetSecondsSlider",
                "Wander Seconds Min",
                new Vector2(innerLeftX, 476f),
                0.35f,
                12f,
                1.6f,
                sectionInnerWidth);
            inspectorWanderMinTargetSecondsCard = ResolveSliderCard(inspectorWanderMinTargetSecondsSlider);
            inspectorWanderMaxTargetSecondsSlider = CreateTopLeftSliderCard(
                inspectorObjectSectionRoot,
                "InspectorWanderMaxTargetSecondsSlider",
                "Wander Seconds Max",
                new Vector2(innerLeftX, 544f),
                0.35f,
                12f,
                4.8f,
                sectionInnerWidth);
            inspectorWanderMaxTargetSecondsCard = ResolveSliderCard(inspectorWanderMaxTargetSecondsSlider);
            // Shape size spans 0.35 to 2.5 with a default of 1. Vertex size spans 0.01 to 1.5 with
            // a default of 1, and vertex opacity spans 0 to 1 with a default of 1. These stack at
            // offsets 272, 340 and 408, each 68 apart, leaving room for one slider card per step.
            inspectorShapeScaleSlider = CreateTopLeftSliderCard(inspectorObjectSectionRoot, "InspectorShapeScaleSlider", "Shape Size", new Vector2(innerLeftX, 272f), 0.35f, 2.5f, 1f, sectionInnerWidth);
            inspectorShapeScaleCard = ResolveSliderCard(inspectorShapeScaleSlider);
            inspectorVertexSizeSlider = CreateTopLeftSliderCard(inspectorObjectSectionRoot, "InspectorVertexSizeSlider", "Vertex Size", new Vector2(innerLeftX, 340f), 0.01f, 1.5f, 1f, sectionInnerWidth);
            inspectorVertexSizeCard = ResolveSliderCard(inspectorVertexSizeSlider);
            inspectorVertexOpacitySlider = CreateTopLeftSliderCard(inspectorObjectSectionRoot, "InspectorVertexOpacitySlider", "Vertex Opacity", new Vector2(innerLeftX, 408f), 0f, 1f, 1f, sectionInnerWidth);
            inspectorVertexOpacityCard = ResolveSliderCard(inspectorVertexOpacitySlider);
            // Trail lifetime spans 0.04 to 2.5 with a default of 0.24. Its lower bound keeps the
            // value above zero.
            inspectorVertexTrailLifetimeSlider = CreateTopLeftSliderCard(
                inspectorObjectSectionRoot,
                "InspectorVertexTrailLifetimeSlider",
                "Trail Lifetime",
                new Vector2(innerLeftX, 476f),
                0.04f,
                2.5f,
                0.24f,
                sectionInnerWidth);
            inspectorVertexTrailLifetimeCard = ResolveSliderCard(inspectorVertexTrailLifetimeSlider);
            // With wholeNumbers enabled and a range of 1 to 3, this slider can only settle on 1, 2
            // or 3. The default of 1 is already whole.
            inspectorHoneycombExtentSlider = CreateTopLeftSliderCard(inspectorObjectSectionRoot, "InspectorHoneycombExtentSlider", "Honeycomb Extent", new Vector2(innerLeftX, 408f), 1f, 3f, 1f, sectionInnerWidth);
            inspectorHoneycombExtentSlider.wholeNumbers = true;
            inspectorHoneycombExtentCard = ResolveSliderCard(inspectorHoneycombExtentSlider);
            // The cell gap spans 0.45 to 5 and starts at 2.25. It shares offset 476 with the
            // trail-lifetime and mesh-continuity sliders.
            inspectorHoneycombSpacingSlider = CreateTopLeftSliderCard(inspectorObjectSectionRoot, "InspectorHoneycombSpacingSlider", "Honeycomb Cell Gap", new Vector2(innerLeftX, 476f), 0.45f, 5f, 2.25f, sectionInnerWidth);
            inspectorHoneycombSpacingCard = ResolveSliderCard(inspectorHoneycombSpacingSlider);
            // The button's initial text names one slice source. Its label is cached further down
            // so the text can track the current choice.
            inspectorPolytopeSliceSourceButton = CreateTopLeftTextButton(inspectorObjectSectionRoot, "InspectorPolytopeSliceSourceButton", "Slice Source: 24-Cell", new Vector2(innerLeftX, 544f), new Vector2(sectionInnerWidth, 28f), 13.5f);
            // Mesh continuity defaults to 0.72 and color gradient to 0.2, both within 0 to 1. They
            // sit at offsets 476 and 544 alongside other sliders in those slots.
            inspectorMeshContinuitySlider = CreateTopLeftSliderCard(inspectorObjectSectionRoot, "InspectorMeshContinuitySlider", "Mesh Continuity", new Vector2(innerLeftX, 476f), 0f, 1f, 0.72f, sectionInnerWidth);
            inspectorMeshContinuityCard = ResolveSliderCard(inspectorMeshContinuitySlider);
            inspectorColorContinuitySlider = CreateTopLeftSliderCard(inspectorObjectSectionRoot, "InspectorColorContinuitySlider", "Color Gradient", new Vector2(innerLeftX, 544f), 0f, 1f, 0.2f, sectionInnerWidth);
            inspectorColorContinuityCard = ResolveSliderCard(inspectorColorContinuitySlider);
            // All object-section button labels are cached with includeInactive set to true, so the
            // lookup works whether or not a button is currently shown.
            inspectorUndoLabel = inspectorUndoButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorAddCopyLabel = inspectorAddCopyButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSelectAllLabel = inspectorSelectAllButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorClearExtraLabel = inspectorClearExtraButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorDeleteSelectionLabel = inspectorDeleteSelectionButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorDeleteAllLabel = inspectorDeleteAllButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorEnvironmentRecallLabel = inspectorEnvironmentRecallButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorAutoRotateLabel = inspectorAutoRotateButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorAutoRotateWanderLabel = inspectorAutoRotateWanderButton.GetComponentInChildren<TextMeshProUGUI>(true);
            // The loop walks the button array's length and writes the same index in
            // inspectorWanderPlaneLabels. That labels array must be at least as long. A null
            // button yields a null label instead of an exception.
            for (int i = 0; i < inspectorWanderPlaneButtons.Length; i++)
            {
                inspectorWanderPlaneLabels[i] = inspectorWanderPlaneButtons[i] != null
                    ? inspectorWanderPlaneButtons[i].GetComponentInChildren<TextMeshProUGUI>(true)
                    : null;
            }

            inspectorAmbientPinLabel = inspectorAmbientPinButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorAmbientUnpinLabel = inspectorAmbientUnpinButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorAmbientSaveLayoutLabel = inspectorAmbientSaveLayoutButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorAmbientRestoreLabel = inspectorAmbientRestoreButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorEnvironmentPresetSaveLabel = inspectorEnvironmentPresetSaveButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorEnvironmentPresetRestoreLabel = inspectorEnvironmentPresetRestoreButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorPolytopeSliceSourceLabel = inspectorPolytopeSliceSourceButton.GetComponentInChildren<TextMeshProUGUI>(true);
            // The object section's 414 height plus the 10-unit gap gives 424.
            sectionY += 424f;

            // The rotation section is 172 high. It holds a two-line muted label at offset 30,
            // three fold-plane buttons in one row at 72, and the cycle and reset buttons as two
            // halves at 108.
            inspectorRotationSectionRoot = CreateTopCenteredPanelRect(inspectorObjectControlsContent, "InspectorRotationSection", new Vector2(inspectorContentWidth, 172f), new Vector2(0f, sectionY), UiPanelRaised);
            CreateSectionAccent(inspectorRotationSectionRoot, "InspectorRotationAccent", UiAccentViolet);
            inspectorRotationSectionTitleText = CreateInspectorSectionTitle(inspectorRotationSectionRoot, "InspectorRotationSectionTitle", "Rotation", innerLeftX, inspectorContentInnerWidth);
            inspectorRotationPairLabel = CreateTopLeftLabel(inspectorRotationSectionRoot, "InspectorRotationPairLabel", "3D Pair\n4D Pair", new Vector2(innerLeftX, 30f), new Vector2(inspectorContentInnerWidth, 34f), TextAlignmentOptions.TopLeft, 11.5f, UiTextMuted);
            inspectorFoldXButton = CreateTopLeftTextButton(inspectorRotationSectionRoot, "InspectorFoldXButton", "XW", new Vector2(innerLeftX, 72f), new Vector2(actionButtonWidth, 28f), 13.5f);
            inspectorFoldYButton = CreateTopLeftTextButton(inspectorRotationSectionRoot, "InspectorFoldYButton", "YW", new Vector2(innerFirstColumnX, 72f), new Vector2(actionButtonWidth, 28f), 13.5f);
            inspectorFoldZButton = CreateTopLeftTextButton(inspectorRotationSectionRoot, "InspectorFoldZButton", "ZW", new Vector2(innerSecondColumnX, 72f), new Vector2(actionButtonWidth, 28f), 13.5f);
            inspectorFoldPairCycleButton = CreateTopLeftTextButton(inspectorRotationSectionRoot, "InspectorFoldPairCycleButton", "Cycle Pair", new Vector2(innerLeftX, 108f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorReset4dButton = CreateTopLeftTextButton(inspectorRotationSectionRoot, "InspectorReset4dButton", "Reset 4D", new Vector2(innerCenteredX, 108f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorFoldXLabel = inspectorFoldXButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFoldYLabel = inspectorFoldYButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFoldZLabel = inspectorFoldZButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFoldPairCycleLabel = inspectorFoldPairCycleButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorReset4dLabel = inspectorReset4dButton.GetComponentInChildren<TextMeshProUGUI>(true);
            // The rotation section's 172 height plus the 10-unit gap gives 182.
            sectionY += 182f;

            // The visuals section is 526 high. The three status-chip lists are emptied before its
            // controls are built, so they hold nothing from an earlier build when this one
            // finishes.
            inspectorVisualSectionRoot = CreateTopCenteredPanelRect(inspectorObjectControlsContent, "InspectorVisualSection", new Vector2(inspectorContentWidth, 526f), new Vector2(0f, sectionY), UiPanelRaised);
            CreateSectionAccent(inspectorVisualSectionRoot, "InspectorVisualAccent", UiAccentBlue);
            inspectorVisualSectionTitleText = CreateInspectorSectionTitle(inspectorVisualSectionRoot, "InspectorVisualSectionTitle", "Visuals", innerLeftX, inspectorContentInnerWidth);
            inspectorStatusChipLabels.Clear();
            inspectorStatusChipBackgrounds.Clear();
            inspectorStatusChipButtons.Clear();
            // The four geometry toggles form two half-width rows of 26-high buttons at offsets 136
            // and 166, with the full-width edge view button at 196. Below them the spacing is 30
            // per row instead of the 34 used by 28-high buttons.
            inspectorVerticesButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorVerticesButton", "Vertices", new Vector2(innerLeftX, 136f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorEdgesButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorEdgesButton", "Edges", new Vector2(innerCenteredX, 136f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorFacesButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorFacesButton", "Faces", new Vector2(innerLeftX, 166f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorLabelsButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorLabelsButton", "Labels", new Vector2(innerCenteredX, 166f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorEdgeVisibilityModeButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorEdgeVisibilityModeButton", "Edge View", new Vector2(innerLeftX, 196f), new Vector2(sectionInnerWidth, 26f), 13.5f);
            // The edge thickness card at offset 228 overlaps the color-cycle buttons at 226. This
            // slider is not in the hide list below, so it keeps its default active state.
            inspectorEdgeThicknessSlider = CreateTopLeftSliderCard(inspectorVisualSectionRoot, "InspectorEdgeThicknessSlider", "Edge Thickness", new Vector2(innerLeftX, 228f), 0.02f, 2f, 1f, sectionInnerWidth);
            inspectorEdgeThicknessCard = ResolveSliderCard(inspectorEdgeThicknessSlider);
            inspectorPsychModeButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorPsychModeButton", "Color Cycle", new Vector2(innerLeftX, 226f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorOriginalPsychedelicPresetButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorOriginalPsychedelicPresetButton", "Original Colors", new Vector2(innerCenteredX, 226f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorVertexEffectCycleButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorVertexEffectCycleButton", "Vertex FX: Off", new Vector2(innerLeftX, 256f), new Vector2(sectionInnerWidth, 26f), 13.5f);
            // One picker button is created per vertex effect mode, bounded by the shorter of the
            // button array and InspectorVertexEffectOrder. Each object name embeds the enum
            // value's name, for example InspectorVertexFxOffButton for a mode named Off. Pickers
            // are 96 x 28, start at the origin and are hidden immediately, so they must be
            // positioned before being shown.
            for (int i = 0; i < inspectorVertexEffectModeButtons.Length && i < InspectorVertexEffectOrder.Length; i++)
            {
                VertexEffectMode mode = InspectorVertexEffectOrder[i];
                inspectorVertexEffectModeButtons[i] = CreateTopLeftTextButton(
                    inspectorVisualSectionRoot,
                    $"InspectorVertexFx{mode}Button",
                    VertexEffectPickerLabel(mode),
                    Vector2.zero,
                    new Vector2(96f, 28f),
                    11.5f);
                inspectorVertexEffectModeLabels[i] = inspectorVertexEffectModeButtons[i].GetComponentInChildren<TextMeshProUGUI>(true);
                inspectorVertexEffectModeButtons[i].gameObject.SetActive(false);
            }

            // These preset buttons reuse offsets 256 and 286 already taken by the vertex FX cycle
            // button and by the prismatic and orbit buttons. The face ramp and palette rows then
            // continue at 30-unit steps from 316 to 496.
            inspectorContinuousSmoothPresetButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorContinuousSmoothPresetButton", "Smooth Surface", new Vector2(innerLeftX, 256f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorPastelSmoothPresetButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorPastelSmoothPresetButton", "Pastel Glass", new Vector2(innerCenteredX, 256f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorSpectralFilamentPresetButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorSpectralFilamentPresetButton", "Spectral Filament", new Vector2(innerLeftX, 286f), new Vector2(sectionInnerWidth, 26f), 13.5f);
            inspectorPrismaticWashButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorPrismaticWashButton", "Prismatic Colors", new Vector2(innerLeftX, 286f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorFaceHueOrbitButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorFaceHueOrbitButton", "Face Orbit", new Vector2(innerCenteredX, 286f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorFaceStrobeButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorFaceStrobeButton", "Face Strobe", new Vector2(innerLeftX, 316f), new Vector2(sectionInnerWidth, 26f), 13.5f);
            inspectorFaceRampButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorFaceRampButton", "Face Gradient", new Vector2(innerLeftX, 346f), new Vector2(sectionInnerWidth, 26f), 13.5f);
            inspectorFaceRampNextStopButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorFaceRampNextStopButton", "Edit Gradient Stop", new Vector2(innerLeftX, 376f), new Vector2(sectionInnerWidth, 26f), 13.5f);
            inspectorFaceRampAddButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorFaceRampAddButton", "Add Gradient Stop", new Vector2(innerLeftX, 406f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorFaceRampRemoveButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorFaceRampRemoveButton", "Remove Gradient Stop", new Vector2(innerCenteredX, 406f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorFacePaletteButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorFacePaletteButton", "Face Color Slots", new Vector2(innerLeftX, 436f), new Vector2(sectionInnerWidth, 26f), 13.5f);
            inspectorFacePaletteNextFaceButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorFacePaletteNextFaceButton", "Edit Face Slot", new Vector2(innerLeftX, 466f), new Vector2(sectionInnerWidth, 26f), 13.5f);
            inspectorFacePaletteAddButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorFacePaletteAddButton", "Add Face Slot", new Vector2(innerLeftX, 496f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorFacePaletteRemoveButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorFacePaletteRemoveButton", "Remove Face Slot", new Vector2(innerCenteredX, 496f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            // The color rotation slider spans 0 to 4 with a default of 1 and sits at offset 350,
            // between the face ramp rows. Its label field takes the first TextMeshProUGUI found
            // anywhere under the card, and stays null if the card cannot be resolved.
            inspectorColorCycleSpeedSlider = CreateTopLeftSliderCard(inspectorVisualSectionRoot, "InspectorColorCycleSpeedSlider", "Color Rotation Rate", new Vector2(innerLeftX, 350f), 0f, 4f, 1f, sectionInnerWidth);
            inspectorColorCycleSpeedCard = ResolveSliderCard(inspectorColorCycleSpeedSlider);
            inspectorColorCycleSpeedLabel = inspectorColorCycleSpeedCard != null ? inspectorColorCycleSpeedCard.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            // The edge effect pickers follow the same pattern as the vertex pickers. They are
            // bounded by the shorter of the button array and InspectorEdgeEffectOrder, named after
            // each enum value, sized 96 x 28 and hidden.
            inspectorEdgeEffectCycleButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorEdgeEffectCycleButton", "Edge FX: Off", new Vector2(innerLeftX, 386f), new Vector2(sectionInnerWidth, 26f), 13.5f);
            for (int i = 0; i < inspectorEdgeEffectModeButtons.Length && i < InspectorEdgeEffectOrder.Length; i++)
            {
                EdgeColorEffectMode mode = InspectorEdgeEffectOrder[i];
                inspectorEdgeEffectModeButtons[i] = CreateTopLeftTextButton(
                    inspectorVisualSectionRoot,
                    $"InspectorEdgeFx{mode}Button",
                    EdgeEffectPickerLabel(mode),
                    Vector2.zero,
                    new Vector2(96f, 28f),
                    11.5f);
                inspectorEdgeEffectModeLabels[i] = inspectorEdgeEffectModeButtons[i].GetComponentInChildren<TextMeshProUGUI>(true);
                inspectorEdgeEffectModeButtons[i].gameObject.SetActive(false);
            }

            inspectorEdgePsychedelicPresetButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorEdgePsychedelicPresetButton", "Pulse Edges", new Vector2(innerLeftX, 416f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorRainbowEdgePresetButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorRainbowEdgePresetButton", "Spectrum Edges", new Vector2(innerCenteredX, 416f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            // The face FX cycle button shares offset 446 with the Hide and Lock buttons. Its
            // pickers are built the same way as the vertex and edge pickers.
            inspectorFaceEffectCycleButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorFaceEffectCycleButton", "Face FX: Off", new Vector2(innerLeftX, 446f), new Vector2(sectionInnerWidth, 26f), 13.5f);
            for (int i = 0; i < inspectorFaceEffectModeButtons.Length && i < InspectorFaceEffectOrder.Length; i++)
            {
                FaceColorEffectMode mode = InspectorFaceEffectOrder[i];
                inspectorFaceEffectModeButtons[i] = CreateTopLeftTextButton(
                    inspectorVisualSectionRoot,
                    $"InspectorFaceFx{mode}Button",
                    FaceEffectPickerLabel(mode),
                    Vector2.zero,
                    new Vector2(96f, 28f),
                    11.5f);
                inspectorFaceEffectModeLabels[i] = inspectorFaceEffectModeButtons[i].GetComponentInChildren<TextMeshProUGUI>(true);
                inspectorFaceEffectModeButtons[i].gameObject.SetActive(false);
            }

            inspectorHideButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorHideButton", "Hide", new Vector2(innerLeftX, 446f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorLockButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorLockButton", "Lock", new Vector2(innerCenteredX, 446f), new Vector2(sectionHalfWidth, 26f), 13.5f);
            inspectorSoloButton = CreateTopLeftTextButton(inspectorVisualSectionRoot, "InspectorSoloButton", "Solo", new Vector2(innerLeftX, 476f), new Vector2(sectionInnerWidth, 26f), 13.5f);

            // Every visuals-section label is cached with includeInactive set to true. Each button
            // is deactivated just below, and a lookup without that flag would skip text objects
            // whose own active flag is off.
            inspectorVerticesLabel = inspectorVerticesButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorEdgesLabel = inspectorEdgesButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorEdgeVisibilityModeLabel = inspectorEdgeVisibilityModeButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFacesLabel = inspectorFacesButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorLabelsLabel = inspectorLabelsButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorPsychModeLabel = inspectorPsychModeButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorOriginalPsychedelicPresetLabel = inspectorOriginalPsychedelicPresetButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorPastelSmoothPresetLabel = inspectorPastelSmoothPresetButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorVertexEffectCycleLabel = inspectorVertexEffectCycleButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorEdgeEffectCycleLabel = inspectorEdgeEffectCycleButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorEdgePsychedelicPresetLabel = inspectorEdgePsychedelicPresetButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorRainbowEdgePresetLabel = inspectorRainbowEdgePresetButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorContinuousSmoothPresetLabel = inspectorContinuousSmoothPresetButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSpectralFilamentPresetLabel = inspectorSpectralFilamentPresetButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFaceEffectCycleLabel = inspectorFaceEffectCycleButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorPrismaticWashLabel = inspectorPrismaticWashButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFaceHueOrbitLabel = inspectorFaceHueOrbitButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFaceStrobeLabel = inspectorFaceStrobeButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFaceRampLabel = inspectorFaceRampButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFaceRampNextStopLabel = inspectorFaceRampNextStopButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFaceRampAddLabel = inspectorFaceRampAddButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFaceRampRemoveLabel = inspectorFaceRampRemoveButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFacePaletteLabel = inspectorFacePaletteButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFacePaletteNextFaceLabel = inspectorFacePaletteNextFaceButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFacePaletteAddLabel = inspectorFacePaletteAddButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorFacePaletteRemoveLabel = inspectorFacePaletteRemoveButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorAutomationLabel = inspectorAutomationButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorAiAssistantLabel = inspectorAiAssistantButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorHideLabel = inspectorHideButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorLockLabel = inspectorLockButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSoloLabel = inspectorSoloButton.GetComponentInChildren<TextMeshProUGUI>(true);

            // The 29 buttons listed here are all deactivated, so the visuals section starts with
            // none of its buttons showing. Its two sliders are not in the list. A null entry is
            // skipped rather than throwing.
            foreach (Button statusButton in new Button[]
            {
                inspectorVerticesButton,
                inspectorEdgesButton,
                inspectorEdgeVisibilityModeButton,
                inspectorFacesButton,
                inspectorLabelsButton,
                inspectorPsychModeButton,
                inspectorOriginalPsychedelicPresetButton,
                inspectorVertexEffectCycleButton,
                inspectorContinuousSmoothPresetButton,
                inspectorPastelSmoothPresetButton,
                inspectorSpectralFilamentPresetButton,
                inspectorPrismaticWashButton,
                inspectorFaceHueOrbitButton,
                inspectorFaceStrobeButton,
                inspectorFaceRampButton,
                inspectorFaceRampNextStopButton,
                inspectorFaceRampAddButton,
                inspectorFaceRampRemoveButton,
                inspectorFacePaletteButton,
                inspectorFacePaletteNextFaceButton,
                inspectorFacePaletteAddButton,
                inspectorFacePaletteRemoveButton,
                inspectorEdgeEffectCycleButton,
                inspectorEdgePsychedelicPresetButton,
                inspectorRainbowEdgePresetButton,
                inspectorFaceEffectCycleButton,
                inspectorHideButton,
                inspectorLockButton,
                inspectorSoloButton
            })
            {
                if (statusButton != null)
                {
                    statusButton.gameObject.SetActive(false);
                }
            }

            // These three loops cover the full length of each picker array, including slots the
            // creation loops skip when an order array is shorter. Null slots are skipped.
            for (int i = 0; i < inspectorEdgeEffectModeButtons.Length; i++)
            {
                if (inspectorEdgeEffectModeButtons[i] != null)
                {
                    inspectorEdgeEffectModeButtons[i].gameObject.SetActive(false);
                }
            }

            for (int i = 0; i < inspectorVertexEffectModeButtons.Length; i++)
            {
                if (inspectorVertexEffectModeButtons[i] != null)
                {
                    inspectorVertexEffectModeButtons[i].gameObject.SetActive(false);
                }
            }

            for (int i = 0; i < inspectorFaceEffectModeButtons.Length; i++)
            {
                if (inspectorFaceEffectModeButtons[i] != null)
                {
                    inspectorFaceEffectModeButtons[i].gameObject.SetActive(false);
                }
            }

            // The visuals section's 526 height plus the 10-unit gap gives 536.
            sectionY += 536f;
            // The appearance section is 1042 high and repeats one pattern per target: a color
            // wheel card, then a brightness slider 184 lower, then the next wheel 68 below that.
            // Vertex runs 34 to 218, edge 286 to 470, face 538 to 722 and label 790 to 974. The
            // last slider plus 68 reaches 1042. The empty-state text at 36 overlaps the vertex
            // wheel's slot.
            inspectorAppearanceSectionRoot = CreateTopCenteredPanelRect(inspectorObjectControlsContent, "InspectorAppearanceSection", new Vector2(inspectorContentWidth, 1042f), new Vector2(0f, sectionY), UiPanelRaised);
            CreateSectionAccent(inspectorAppearanceSectionRoot, "InspectorAppearanceAccent", UiAccentViolet);
            inspectorAppearanceSectionTitleText = CreateInspectorSectionTitle(inspectorAppearanceSectionRoot, "InspectorAppearanceSectionTitle", "Appearance", innerLeftX, inspectorContentInnerWidth);
            inspectorAppearanceEmptyText = CreateTopLeftLabel(inspectorAppearanceSectionRoot, "InspectorAppearanceEmptyText", "Enable vertices, edges, faces, or labels to edit their color controls.", new Vector2(innerLeftX, 36f), new Vector2(sectionInnerWidth, 52f), TextAlignmentOptions.TopLeft, 13.5f, UiTextMuted);
            // The vertex, edge and face wheels start at hue values 0.08, 0.58 and 0.73. Their
            // brightness sliders default to 0.04, 0.08 and 0.18, and the label brightness slider
            // defaults to 0.9.
            inspectorVertexHueWheel = CreateTopLeftColorWheelCard(inspectorAppearanceSectionRoot, "InspectorVertexHueWheel", "Vertex Color", new Vector2(innerLeftX, 34f), 0.08f, new Vector2(sectionInnerWidth, InspectorColorCardHeight), 132f, 13f);
            inspectorVertexColorCard = ResolveColorWheelCard(inspectorVertexHueWheel);
            inspectorVertexGraySlider = CreateTopLeftSliderCard(inspectorAppearanceSectionRoot, "InspectorVertexGraySlider", "Vertex Brightness", new Vector2(innerLeftX, 218f), 0f, 1f, 0.04f, sectionInnerWidth);
            inspectorVertexBrightnessCard = ResolveSliderCard(inspectorVertexGraySlider);
            inspectorEdgeHueWheel = CreateTopLeftColorWheelCard(inspectorAppearanceSectionRoot, "InspectorEdgeHueWheel", "Edge Color", new Vector2(innerLeftX, 286f), 0.58f, new Vector2(sectionInnerWidth, InspectorColorCardHeight), 132f, 13f);
            inspectorEdgeColorCard = ResolveColorWheelCard(inspectorEdgeHueWheel);
            inspectorEdgeGraySlider = CreateTopLeftSliderCard(inspectorAppearanceSectionRoot, "InspectorEdgeGraySlider", "Edge Brightness", new Vector2(innerLeftX, 470f), 0f, 1f, 0.08f, sectionInnerWidth);
            inspectorEdgeBrightnessCard = ResolveSliderCard(inspectorEdgeGraySlider);
            inspectorFaceHueWheel = CreateTopLeftColorWheelCard(inspectorAppearanceSectionRoot, "InspectorFaceHueWheel", "Face Color", new Vector2(innerLeftX, 538f), 0.73f, new Vector2(sectionInnerWidth, InspectorColorCardHeight), 132f, 13f);
            inspectorFaceColorCard = ResolveColorWheelCard(inspectorFaceHueWheel);
            inspectorFaceGraySlider = CreateTopLeftSliderCard(inspectorAppearanceSectionRoot, "InspectorFaceGraySlider", "Face Brightness", new Vector2(innerLeftX, 722f), 0f, 1f, 0.18f, sectionInnerWidth);
            inspectorFaceBrightnessCard = ResolveSliderCard(inspectorFaceGraySlider);
            // Transform.Find looks for an immediate child with this exact name under the face
            // color card. If the card is null or has no such child, the label field ends up null.
            inspectorFaceHueWheelLabel = inspectorFaceColorCard != null ? inspectorFaceColorCard.Find("InspectorFaceHueWheelLabel")?.GetComponent<TextMeshProUGUI>() : null;
            inspectorLabelHueWheel = CreateTopLeftColorWheelCard(inspectorAppearanceSectionRoot, "InspectorLabelHueWheel", "Label Color", new Vector2(innerLeftX, 790f), PanelHeaderOutlineWidth, new Vector2(sectionInnerWidth, InspectorColorCardHeight), 132f, 13f);
            inspectorLabelColorCard = ResolveColorWheelCard(inspectorLabelHueWheel);
            inspectorLabelGraySlider = CreateTopLeftSliderCard(inspectorAppearanceSectionRoot, "InspectorLabelGraySlider", "Label Brightness", new Vector2(innerLeftX, 974f), 0f, 1f, 0.9f, sectionInnerWidth);
            inspectorLabelBrightnessCard = ResolveSliderCard(inspectorLabelGraySlider);
            // The appearance section's 1042 height plus the 10-unit gap gives 1052.
            sectionY += 1052f;

            // The texture section is 720 high. A 238-high list viewport sits at offset 76, with
            // its own RectMask2D and a vertical, clamped ScrollRect. This nested scroll area sits
            // inside the outer inspector scroll view.
            inspectorTextureSectionRoot = CreateTopCenteredPanelRect(inspectorObjectControlsContent, "InspectorTextureSection", new Vector2(inspectorContentWidth, 720f), new Vector2(0f, sectionY), UiPanelRaised);
            CreateSectionAccent(inspectorTextureSectionRoot, "InspectorTextureAccent", UiAccentAmber);
            inspectorTextureSectionTitleText = CreateInspectorSectionTitle(inspectorTextureSectionRoot, "InspectorTextureSectionTitle", "Surface Texture", innerLeftX, inspectorContentInnerWidth);
            inspectorTextureCurrentLabel = CreateTopLeftLabel(inspectorTextureSectionRoot, "InspectorTextureCurrentLabel", "Texture: Default", new Vector2(innerLeftX, 34f), new Vector2(sectionInnerWidth, 34f), TextAlignmentOptions.TopLeft, 13.5f, UiTextSecondary);
            inspectorTextureListViewport = CreateTopLeftPanelRect(inspectorTextureSectionRoot, "InspectorTextureListViewport", new Vector2(sectionInnerWidth, 238f), new Vector2(innerLeftX, 76f), UiCardSoft);
            Image textureViewportImage = inspectorTextureListViewport.GetComponent<Image>();
            // The list viewport's Image receives raycasts only if the panel helper actually
            // attached an Image. When one is present, raycastTarget is set so drags over empty
            // parts of the list still reach the inner ScrollRect.
            if (textureViewportImage != null) textureViewportImage.raycastTarget = true;
            inspectorTextureListViewport.gameObject.AddComponent<RectMask2D>();
            inspectorTextureListScrollRect = inspectorTextureListViewport.gameObject.AddComponent<ScrollRect>();
            inspectorTextureListScrollRect.horizontal = false;
            inspectorTextureListScrollRect.vertical = true;
            inspectorTextureListScrollRect.movementType = ScrollRect.MovementType.Clamped;
            inspectorTextureListScrollRect.scrollSensitivity = PanelSubheaderFontSize;
            GameObject textureListContentObject = new GameObject("InspectorTextureListContent", typeof(RectTransform));
            textureListContentObject.transform.SetParent(inspectorTextureListViewport, false);
            inspectorTextureListContent = textureListContentObject.GetComponent<RectTransform>();
            // The list content stretches across the viewport width with 4 units inset on each side
            // and is pinned to the top. Because both anchors share y = 1 and both offsets have y =
            // 0, its height starts at 0 and only grows when something resizes it.
            inspectorTextureListContent.anchorMin = new Vector2(0f, 1f);
            inspectorTextureListContent.anchorMax = new Vector2(1f, 1f);
            inspectorTextureListContent.pivot = new Vector2(0.5f, 1f);
            inspectorTextureListContent.offsetMin = new Vector2(4f, 0f);
            inspectorTextureListContent.offsetMax = new Vector2(-4f, 0f);
            inspectorTextureListContent.anchoredPosition = Vector2.zero;
            inspectorTextureListScrollRect.viewport = inspectorTextureListViewport;
            inspectorTextureListScrollRect.content = inspectorTextureListContent;
            // The texture choice button and label lists are emptied here, and no choice buttons
            // are added in this method.
            inspectorTextureChoiceButtons.Clear();
            inspectorTextureChoiceLabels.Clear();
            // Navigation and preset buttons use the same grid as the other sections, at offsets
            // 326, 360, 394, 428, 462 and 496. The input field is 38 high at 534, the URL button
            // sits at 580, and the 72-high folder label at 620 ends at 692, inside the 720
            // section.
            inspectorTexturePreviousButton = CreateTopLeftTextButton(inspectorTextureSectionRoot, "InspectorTexturePreviousButton", "Prev Texture", new Vector2(innerLeftX, 326f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorTextureNextButton = CreateTopLeftTextButton(inspectorTextureSectionRoot, "InspectorTextureNextButton", "Next Texture", new Vector2(innerCenteredX, 326f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorTextureClearButton = CreateTopLeftTextButton(inspectorTextureSectionRoot, "InspectorTextureClearButton", "Default", new Vector2(innerLeftX, 360f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorTextureRefreshButton = CreateTopLeftTextButton(inspectorTextureSectionRoot, "InspectorTextureRefreshButton", "Refresh", new Vector2(innerCenteredX, 360f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorTextureSilverButton = CreateTopLeftTextButton(inspectorTextureSectionRoot, "InspectorTextureSilverButton", "Silver", new Vector2(innerLeftX, 394f), new Vector2(actionButtonWidth, 28f), 13.5f);
            inspectorTextureGoldButton = CreateTopLeftTextButton(inspectorTextureSectionRoot, "InspectorTextureGoldButton", "Gold", new Vector2(innerFirstColumnX, 394f), new Vector2(actionButtonWidth, 28f), 13.5f);
            inspectorTextureWoodButton = CreateTopLeftTextButton(inspectorTextureSectionRoot, "InspectorTextureWoodButton", "Wood", new Vector2(innerSecondColumnX, 394f), new Vector2(actionButtonWidth, 28f), 13.5f);
            inspectorTextureNeonGridButton = CreateTopLeftTextButton(inspectorTextureSectionRoot, "InspectorTextureNeonGridButton", "Neon Grid", new Vector2(innerLeftX, 428f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            // This button uses a smaller 11.5 font, against 13.5 for its neighbors.
            inspectorTextureSpectralFilamentButton = CreateTopLeftTextButton(inspectorTextureSectionRoot, "InspectorTextureSpectralFilamentButton", "Spectral Filament", new Vector2(innerCenteredX, 428f), new Vector2(sectionHalfWidth, 28f), 11.5f);
            inspectorTextureContourButton = CreateTopLeftTextButton(inspectorTextureSectionRoot, "InspectorTextureContourButton", "Shiny Contour", new Vector2(innerLeftX, 462f), new Vector2(sectionInnerWidth, 28f), 13.5f);
            inspectorTextureImportLatestButton = CreateTopLeftTextButton(inspectorTextureSectionRoot, "InspectorTextureImportLatestButton", "Import Latest", new Vector2(innerLeftX, 496f), new Vector2(sectionInnerWidth, 28f), 13.5f);
            // The URL field starts empty. Its placeholder suggests either a direct image URL or a
            // manifest.json.
            inspectorTextureUrlInput = CreateTopLeftInputField(inspectorTextureSectionRoot, "InspectorTextureUrlInput", string.Empty, "https://.../texture.png or manifest.json", new Vector2(innerLeftX, 534f), new Vector2(sectionInnerWidth, 38f), 12.5f);
            inspectorTextureImportUrlButton = CreateTopLeftTextButton(inspectorTextureSectionRoot, "InspectorTextureImportUrlButton", "Import Texture URL", new Vector2(innerLeftX, 580f), new Vector2(sectionInnerWidth, 28f), 13.5f);
            inspectorTextureFolderLabel = CreateTopLeftLabel(inspectorTextureSectionRoot, "InspectorTextureFolderLabel", "Folders: Documents/4DShapesTextures", new Vector2(innerLeftX, 620f), new Vector2(sectionInnerWidth, 72f), TextAlignmentOptions.TopLeft, 10.5f, UiTextMuted);

            inspectorTexturePreviousLabel = inspectorTexturePreviousButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorTextureNextLabel = inspectorTextureNextButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorTextureClearLabel = inspectorTextureClearButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorTextureSilverLabel = inspectorTextureSilverButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorTextureGoldLabel = inspectorTextureGoldButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorTextureWoodLabel = inspectorTextureWoodButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorTextureContourLabel = inspectorTextureContourButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorTextureNeonGridLabel = inspectorTextureNeonGridButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorTextureSpectralFilamentLabel = inspectorTextureSpectralFilamentButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorTextureRefreshLabel = inspectorTextureRefreshButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorTextureImportLatestLabel = inspectorTextureImportLatestButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorTextureImportUrlLabel = inspectorTextureImportUrlButton.GetComponentInChildren<TextMeshProUGUI>(true);
            // The sectionY step here is 686, less than the texture section's 720 height. The
            // system section therefore starts 34 units before the texture section's bottom edge.
            sectionY += 686f;

            // The system section is 1530 high. Action buttons fill offsets 34 through 208, a
            // 62-high update status label sits at 244, and the ambient controls at 318 and 352 end
            // at 380. The menu color controls begin at 610.
            inspectorSystemSectionRoot = CreateTopCenteredPanelRect(inspectorObjectControlsContent, "InspectorSystemSection", new Vector2(inspectorContentWidth, 1530f), new Vector2(0f, sectionY), UiPanelRaised);
            CreateSectionAccent(inspectorSystemSectionRoot, "InspectorSystemAccent", UiAccentRose);
            inspectorSystemSectionTitleText = CreateInspectorSectionTitle(inspectorSystemSectionRoot, "InspectorSystemSectionTitle", "System", innerLeftX, inspectorContentInnerWidth);
            inspectorSystemRecenterButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorSystemRecenterButton", "Recenter", new Vector2(innerLeftX, 34f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorSystemResetPoseButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorSystemResetPoseButton", "Reset Pose", new Vector2(innerCenteredX, 34f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorSystemResetMenuButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorSystemResetMenuButton", "Reset Menu", new Vector2(innerLeftX, 68f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorSystemControlsButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorSystemControlsButton", "Controls", new Vector2(innerCenteredX, 68f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorSystemControllerRaysButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorSystemControllerRaysButton", "Controller Rays: ON", new Vector2(innerLeftX, 102f), new Vector2(sectionInnerWidth, 28f), 13.5f);
            inspectorSystemSnapshotButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorSystemSnapshotButton", "Snapshot", new Vector2(innerLeftX, 136f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorSystemSendLogButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorSystemSendLogButton", "Send Log", new Vector2(innerCenteredX, 136f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorSystemBugReportButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorSystemBugReportButton", "Save + Send Bug", new Vector2(innerLeftX, 170f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorSystemExitButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorSystemExitButton", "Exit", new Vector2(innerCenteredX, 170f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorSystemCheckUpdatesButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorSystemCheckUpdatesButton", "Check Updates", new Vector2(innerLeftX, 208f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorSystemDownloadUpdateButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorSystemDownloadUpdateButton", "Download", new Vector2(innerCenteredX, 208f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            // The update status label is filled from SelbeDexUpdateService.BuildShortStatus with
            // null, so its text comes from that service's null case.
            inspectorSystemUpdateStatusLabel = CreateTopLeftLabel(inspectorSystemSectionRoot, "InspectorSystemUpdateStatus", SelbeDexUpdateService.BuildShortStatus(null), new Vector2(innerLeftX, 244f), new Vector2(sectionInnerWidth, 62f), TextAlignmentOptions.TopLeft, 10.5f, UiTextMuted);
            inspectorAmbientModeButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorAmbientModeButton", "Ambient: ON", new Vector2(innerLeftX, 318f), new Vector2(sectionInnerWidth, 28f), 13.5f);
            inspectorAmbientSaveButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorAmbientSaveButton", "Save Ambient", new Vector2(innerLeftX, 352f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorAmbientClearButton = CreateTopLeftTextButton(inspectorSystemSectionRoot, "InspectorAmbientClearButton", "Clear Saved", new Vector2(innerCenteredX, 352f), new Vector2(sectionHalfWidth, 28f), 13.5f);
            inspectorSystemRecenterLabel = inspectorSystemRecenterButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSystemResetPoseLabel = inspectorSystemResetPoseButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSystemResetMenuLabel = inspectorSystemResetMenuButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSystemControlsLabel = inspectorSystemControlsButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSystemControllerRaysLabel = inspectorSystemControllerRaysButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSystemSnapshotLabel = inspectorSystemSnapshotButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSystemSendLogLabel = inspectorSystemSendLogButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSystemBugReportLabel = inspectorSystemBugReportButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSystemCheckUpdatesLabel = inspectorSystemCheckUpdatesButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSystemDownloadUpdateLabel = inspectorSystemDownloadUpdateButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorSystemExitLabel = inspectorSystemExitButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorAmbientModeLabel = inspectorAmbientModeButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorAmbientSaveLabel = inspectorAmbientSaveButton.GetComponentInChildren<TextMeshProUGUI>(true);
            inspectorAmbientClearLabel = inspectorAmbientClearButton.GetComponentInChildren<TextMeshProUGUI>(true);
            // The menu color controls alternate a 118-high wheel and a slider card. Each slider
            // sits 124 below its wheel and the next wheel 64 below the slider: 610, 734, 798, 922,
            // 986, 1110, 1174 and 1298. Opacity follows at 1362 and text brightness at 1426.
            inspectorMenuHueWheel = CreateTopLeftColorWheelCard(inspectorSystemSectionRoot, "InspectorMenuHueWheel", "Menu Panel Color", new Vector2(innerLeftX, 610f), 0.58f, new Vector2(sectionInnerWidth, 118f), 78f, 11.5f);
            // The grayscale defaults are 0.55 for panels, 0.5 for buttons, 0.24 for highlights and
            // 0.58 for inputs.
            inspectorMenuGraySlider = CreateTopLeftSliderCard(inspectorSystemSectionRoot, "InspectorMenuGraySlider", "Panel Grayscale", new Vector2(innerLeftX, 734f), 0f, 1f, 0.55f, sectionInnerWidth);
            inspectorMenuButtonHueWheel = CreateTopLeftColorWheelCard(inspectorSystemSectionRoot, "InspectorMenuButtonHueWheel", "Button / Tab Color", new Vector2(innerLeftX, 798f), 0.58f, new Vector2(sectionInnerWidth, 118f), 78f, 11.5f);
            inspectorMenuButtonGraySlider = CreateTopLeftSliderCard(inspectorSystemSectionRoot, "InspectorMenuButtonGraySlider", "Button Grayscale", new Vector2(innerLeftX, 922f), 0f, 1f, 0.5f, sectionInnerWidth);
            inspectorMenuAccentHueWheel = CreateTopLeftColorWheelCard(inspectorSystemSectionRoot, "InspectorMenuAccentHueWheel", "Highlight Color", new Vector2(innerLeftX, 986f), 0.58f, new Vector2(sectionInnerWidth, 118f), 78f, 11.5f);
            inspectorMenuAccentGraySlider = CreateTopLeftSliderCard(inspectorSystemSectionRoot, "InspectorMenuAccentGraySlider", "Highlight Grayscale", new Vector2(innerLeftX, 1110f), 0f, 1f, 0.24f, sectionInnerWidth);
            inspectorMenuInputHueWheel = CreateTopLeftColorWheelCard(inspectorSystemSectionRoot, "InspectorMenuInputHueWheel", "Input / Search Color", new Vector2(innerLeftX, 1174f), 0.58f, new Vector2(sectionInnerWidth, 118f), 78f, 11.5f);
            inspectorMenuInputGraySlider = CreateTopLeftSliderCard(inspectorSystemSectionRoot, "InspectorMenuInputGraySlider", "Input Grayscale", new Vector2(innerLeftX, 1298f), 0f, 1f, 0.58f, sectionInnerWidth);
            // Menu opacity is floored at 0.35, so the menu can never be made fully transparent.
            // Text brightness is floored at 0.55, so text never dims below about half.
            inspectorMenuOpacitySlider = CreateTopLeftSliderCard(inspectorSystemSectionRoot, "InspectorMenuOpacitySlider", "Menu Opacity", new Vector2(innerLeftX, 1362f), 0.35f, 1f, 1f, sectionInnerWidth);
            inspectorMenuTextBrightnessSlider = CreateTopLeftSliderCard(inspectorSystemSectionRoot, "InspectorMenuTextBrightnessSlider", "Text Brightness", new Vector2(innerLeftX, 1426f), 0.55f, 1f, 1f, sectionInnerWidth);

            // Listeners are attached only after every control exists, so the default slider values
            // and texts assigned above never trigger a handler. The tab lambdas read the section
            // fields when clicked, not when added. The Motion tab targets the rotation section and
            // the Color tab the appearance section.
            inspectorTabObjectButton.onClick.AddListener(() => ScrollInspectorToSection(inspectorObjectSectionRoot));
            inspectorTabMotionButton.onClick.AddListener(() => ScrollInspectorToSection(inspectorRotationSectionRoot));
            inspectorTabVisualsButton.onClick.AddListener(() => ScrollInspectorToSection(inspectorVisualSectionRoot));
            inspectorTabColorButton.onClick.AddListener(() => ScrollInspectorToSection(inspectorAppearanceSectionRoot));
            inspectorTabTextureButton.onClick.AddListener(() => ScrollInspectorToSection(inspectorTextureSectionRoot));
            inspectorBackgroundControlsButton.onClick.AddListener(ToggleInspectorBackgroundControls);
            inspectorOpenShapeCatalogButton.onClick.AddListener(OpenShapeCatalogOverlayFromInspector);
            inspectorAutomationButton.onClick.AddListener(OpenShapeAutomationPanelFromInspector);
            inspectorAiAssistantButton.onClick.AddListener(OpenShapeAutomationAssistantFromInspector);
            inspectorUndoButton.onClick.AddListener(HandleInspectorUndoPressed);
            inspectorAddCopyButton.onClick.AddListener(HandleInspectorAddCopyPressed);
            inspectorSelectAllButton.onClick.AddListener(HandleInspectorSelectAllPressed);
            inspectorClearExtraButton.onClick.AddListener(HandleInspectorClearExtraPressed);
            inspectorDeleteSelectionButton.onClick.AddListener(HandleInspectorDeleteSelectionPressed);
            inspectorDeleteAllButton.onClick.AddListener(HandleInspectorDeleteAllPressed);
            inspectorEnvironmentRecallButton.onClick.AddListener(HandleInspectorEnvironmentRecallPressed);
            inspectorAmbientPinButton.onClick.AddListener(HandleInspectorAmbientPinPressed);
            inspectorAmbientUnpinButton.onClick.AddListener(HandleInspectorAmbientUnpinPressed);
            inspectorAmbientSaveLayoutButton.onClick.AddListener(HandleInspectorAmbientSavePressed);
            inspectorAmbientRestoreButton.onClick.AddListener(HandleInspectorAmbientRestorePressed);
            inspectorEnvironmentPresetSaveButton.onClick.AddListener(HandleInspectorEnvironmentPresetSavePressed);
            inspectorEnvironmentPresetRestoreButton.onClick.AddListener(HandleInspectorEnvironmentPresetRestorePressed);
            inspectorAutoRotateButton.onClick.AddListener(ToggleInspectorAutoRotateControl);
            inspectorAutoRotateWanderButton.onClick.AddListener(ToggleInspectorAutoRotateWanderControl);
            // planeIndex is copied inside the loop because a for loop's counter is a single
            // variable shared by every iteration. Without the copy, every lambda would read its
            // final value. The loop is bounded by both the button array and
            // InspectorWanderPlaneOrder and skips null buttons.
            for (int i = 0; i < inspectorWanderPlaneButtons.Length && i < InspectorWanderPlaneOrder.Length; i++)
            {
                int planeIndex = i;
                if (inspectorWanderPlaneButtons[i] != null)
                {
                    inspectorWanderPlaneButtons[i].onClick.AddListener(() => ToggleInspectorWanderPlane(InspectorWanderPlaneOrder[planeIndex]));
                }
            }
            // Slider and wheel listeners receive the new float value. They fire only on changes
            // made after this point, whether by the user or by code that sets value.
            inspectorAutoRotateSpeedSlider.onValueChanged.AddListener(OnInspectorAutoRotateSpeedSliderChanged);
            inspectorWanderMinSpeedSlider.onValueChanged.AddListener(OnInspectorWanderMinSpeedSliderChanged);
            inspectorWanderMaxSpeedSlider.onValueChanged.AddListener(OnInspectorWanderMaxSpeedSliderChanged);
            inspectorWanderMinColorSpeedSlider.onValueChanged.AddListener(OnInspectorWanderMinColorSpeedSliderChanged);
            inspectorWanderMaxColorSpeedSlider.onValueChanged.AddListener(OnInspectorWanderMaxColorSpeedSliderChanged);
            inspectorWanderMinTargetSecondsSlider.onValueChanged.AddListener(OnInspectorWanderMinTargetSecondsSliderChanged);
            inspectorWanderMaxTargetSecondsSlider.onValueChanged.AddListener(OnInspectorWanderMaxTargetSecondsSliderChanged);
            inspectorShapeScaleSlider.onValueChanged.AddListener(OnInspectorShapeScaleSliderChanged);
            inspectorVertexSizeSlider.onValueChanged.AddListener(OnInspectorVertexSizeSliderChanged);
            inspectorVertexOpacitySlider.onValueChanged.AddListener(OnInspectorVertexOpacitySliderChanged);
            inspectorVertexTrailLifetimeSlider.onValueChanged.AddListener(OnInspectorVertexTrailLifetimeSliderChanged);
            inspectorEdgeThicknessSlider.onValueChanged.AddListener(OnInspectorEdgeThicknessSliderChanged);
            inspectorHoneycombExtentSlider.onValueChanged.AddListener(OnInspectorHoneycombExtentSliderChanged);
            inspectorHoneycombSpacingSlider.onValueChanged.AddListener(OnInspectorHoneycombSpacingSliderChanged);
            inspectorPolytopeSliceSourceButton.onClick.AddListener(OnInspectorPolytopeSliceSourcePressed);
            inspectorMeshContinuitySlider.onValueChanged.AddListener(OnInspectorMeshContinuitySliderChanged);
            inspectorColorContinuitySlider.onValueChanged.AddListener(OnInspectorColorContinuitySliderChanged);
            // Each fold button passes the rotation plane that matches its label: XW, YW and ZW.
            inspectorFoldXButton.onClick.AddListener(() => HandleInspectorFoldPlanePressed(RotationPlane4D.XW));
            inspectorFoldYButton.onClick.AddListener(() => HandleInspectorFoldPlanePressed(RotationPlane4D.YW));
            inspectorFoldZButton.onClick.AddListener(() => HandleInspectorFoldPlanePressed(RotationPlane4D.ZW));
            inspectorFoldPairCycleButton.onClick.AddListener(HandleInspectorFoldPairCyclePressed);
            inspectorReset4dButton.onClick.AddListener(HandleInspectorReset4dPressed);
            inspectorTexturePreviousButton.onClick.AddListener(HandleInspectorTexturePreviousPressed);
            inspectorTextureNextButton.onClick.AddListener(HandleInspectorTextureNextPressed);
            inspectorTextureClearButton.onClick.AddListener(HandleInspectorTextureClearPressed);
            inspectorTextureRefreshButton.onClick.AddListener(HandleInspectorTextureRefreshPressed);
            // These preset buttons pass fixed texture keys to a shared handler. The Spectral
            // Filament texture button instead uses its own handler.
            inspectorTextureSilverButton.onClick.AddListener(() => HandleInspectorTexturePresetPressed("liquid_silver"));
            inspectorTextureGoldButton.onClick.AddListener(() => HandleInspectorTexturePresetPressed("liquid_gold"));
            inspectorTextureWoodButton.onClick.AddListener(() => HandleInspectorTexturePresetPressed("warm_wood"));
            inspectorTextureContourButton.onClick.AddListener(() => HandleInspectorTexturePresetPressed("shiny_contour"));
            inspectorTextureNeonGridButton.onClick.AddListener(() => HandleInspectorTexturePresetPressed("neon_grid"));
            inspectorTextureSpectralFilamentButton.onClick.AddListener(HandleInspectorSpectralFilamentPressed);
            inspectorTextureImportLatestButton.onClick.AddListener(HandleInspectorTextureImportLatestPressed);
            inspectorTextureImportUrlButton.onClick.AddListener(HandleInspectorTextureImportUrlPressed);
            inspectorVerticesButton.onClick.AddListener(ToggleInspectorVerticesControl);
            inspectorEdgesButton.onClick.AddListener(ToggleInspectorEdgesControl);
            inspectorEdgeVisibilityModeButton.onClick.AddListener(CycleInspectorEdgeVisibilityModeControl);
            inspectorFacesButton.onClick.AddListener(ToggleInspectorFacesControl);
            inspectorLabelsButton.onClick.AddListener(ToggleInspectorLabelsControl);
            inspectorPsychModeButton.onClick.AddListener(ToggleInspectorPsychModeControl);
            inspectorOriginalPsychedelicPresetButton.onClick.AddListener(HandleInspectorOriginalPsychedelicPresetPressed);
            inspectorVertexEffectCycleButton.onClick.AddListener(CycleInspectorVertexEffectControl);
            // The vertex, edge and face picker loops each copy the index into effectIndex, for the
            // same shared-counter reason as the wander planes. They bound iteration by both arrays
            // and skip null buttons, so each picker applies the mode at its own position in the
            // order array.
            for (int i = 0; i < inspectorVertexEffectModeButtons.Length && i < InspectorVertexEffectOrder.Length; i++)
            {
                int effectIndex = i;
                if (inspectorVertexEffectModeButtons[i] != null)
                {
                    inspectorVertexEffectModeButtons[i].onClick.AddListener(() => SetInspectorVertexEffectMode(InspectorVertexEffectOrder[effectIndex]));
                }
            }
            inspectorEdgeEffectCycleButton.onClick.AddListener(CycleInspectorEdgeEffectControl);
            for (int i = 0; i < inspectorEdgeEffectModeButtons.Length && i < InspectorEdgeEffectOrder.Length; i++)
            {
                int effectIndex = i;
                if (inspectorEdgeEffectModeButtons[i] != null)
                {
                    inspectorEdgeEffectModeButtons[i].onClick.AddListener(() => SetInspectorEdgeEffectMode(InspectorEdgeEffectOrder[effectIndex]));
                }
            }
            inspectorEdgePsychedelicPresetButton.onClick.AddListener(HandleInspectorEdgePsychedelicPresetPressed);
            inspectorRainbowEdgePresetButton.onClick.AddListener(HandleInspectorRainbowEdgePresetPressed);
            inspectorContinuousSmoothPresetButton.onClick.AddListener(HandleInspectorContinuousSmoothPresetPressed);
            inspectorPastelSmoothPresetButton.onClick.AddListener(HandleInspectorPastelSmoothPresetPressed);
            inspectorSpectralFilamentPresetButton.onClick.AddListener(HandleInspectorSpectralFilamentPresetPressed);
            inspectorFaceEffectCycleButton.onClick.AddListener(CycleInspectorFaceEffectControl);
            for (int i = 0; i < inspectorFaceEffectModeButtons.Length && i < InspectorFaceEffectOrder.Length; i++)
            {
                int effectIndex = i;
                if (inspectorFaceEffectModeButtons[i] != null)
                {
                    inspectorFaceEffectModeButtons[i].onClick.AddListener(() => SetInspectorFaceEffectMode(InspectorFaceEffectOrder[effectIndex]));
                }
            }
            inspectorPrismaticWashButton.onClick.AddListener(ToggleInspectorPrismaticWashControl);
            inspectorFaceHueOrbitButton.onClick.AddListener(ToggleInspectorFaceHueOrbitControl);
            inspectorFaceStrobeButton.onClick.AddListener(ToggleInspectorFaceStrobeControl);
            inspectorFaceRampButton.onClick.AddListener(ToggleInspectorFaceRampControl);
            inspectorFaceRampNextStopButton.onClick.AddListener(HandleInspectorFaceRampNextStopPressed);
            inspectorFaceRampAddButton.onClick.AddListener(HandleInspectorFaceRampAddPressed);
            inspectorFaceRampRemoveButton.onClick.AddListener(HandleInspectorFaceRampRemovePressed);
            inspectorFacePaletteButton.onClick.AddListener(ToggleInspectorFacePaletteControl);
            inspectorFacePaletteNextFaceButton.onClick.AddListener(HandleInspectorFacePaletteNextFacePressed);
            inspectorFacePaletteAddButton.onClick.AddListener(HandleInspectorFacePaletteAddPressed);
            inspectorFacePaletteRemoveButton.onClick.AddListener(HandleInspectorFacePaletteRemovePressed);
            inspectorColorCycleSpeedSlider.onValueChanged.AddListener(OnInspectorColorCycleSpeedSliderChanged);
            inspectorHideButton.onClick.AddListener(ToggleInspectorHiddenControl);
            inspectorLockButton.onClick.AddListener(ToggleInspectorLockedControl);
            inspectorSoloButton.onClick.AddListener(ToggleInspectorSoloControl);
            inspectorSystemRecenterButton.onClick.AddListener(HandleInspectorSystemRecenterPressed);
            inspectorSystemResetPoseButton.onClick.AddListener(HandleInspectorSystemResetPosePressed);
            inspectorSystemResetMenuButton.onClick.AddListener(HandleInspectorSystemResetMenuPressed);
            inspectorSystemControlsButton.onClick.AddListener(HandleInspectorSystemControlsPressed);
            inspectorSystemControllerRaysButton.onClick.AddListener(HandleInspectorSystemControllerRaysPressed);
            inspectorSystemSnapshotButton.onClick.AddListener(HandleInspectorSystemSnapshotPressed);
            inspectorSystemSendLogButton.onClick.AddListener(HandleInspectorSystemSendLogPressed);
            inspectorSystemBugReportButton.onClick.AddListener(HandleInspectorSystemBugReportPressed);
            inspectorSystemCheckUpdatesButton.onClick.AddListener(HandleInspectorSystemCheckUpdatesPressed);
            inspectorSystemDownloadUpdateButton.onClick.AddListener(HandleInspectorSystemDownloadUpdatePressed);
            inspectorSystemExitButton.onClick.AddListener(HandleInspectorSystemExitPressed);
            inspectorAmbientModeButton.onClick.AddListener(HandleInspectorAmbientModePressed);
            // This button and the object section's Save Layout button both call
            // HandleInspectorAmbientSavePressed.
            inspectorAmbientSaveButton.onClick.AddListener(HandleInspectorAmbientSavePressed);
            inspectorAmbientClearButton.onClick.AddListener(HandleInspectorAmbientClearPressed);
            inspectorBackgroundModeButton.onClick.AddListener(ToggleInspectorBackgroundMode);
            // The color wheels expose onValueChanged with a float like the sliders, so each wheel
            // is wired to a hue handler and each paired slider to a gray or brightness handler.
            // These last registrations require every wheel and slider field to be non-null; a null
            // one throws NullReferenceException.
            inspectorVertexHueWheel.onValueChanged.AddListener(OnInspectorVertexHueSliderChanged);
            inspectorVertexGraySlider.onValueChanged.AddListener(OnInspectorVertexGraySliderChanged);
            inspectorEdgeHueWheel.onValueChanged.AddListener(OnInspectorEdgeHueSliderChanged);
            inspectorEdgeGraySlider.onValueChanged.AddListener(OnInspectorEdgeGraySliderChanged);
            inspectorFaceHueWheel.onValueChanged.AddListener(OnInspectorFaceHueSliderChanged);
            inspectorFaceGraySlider.onValueChanged.AddListener(OnInspectorFaceGraySliderChanged);
            inspectorLabelHueWheel.onValueChanged.AddListener(OnInspectorLabelHueSliderChanged);
            inspectorLabelGraySlider.onValueChanged.AddListener(OnInspectorLabelGraySliderChanged);
            inspectorBackgroundHueWheel.onValueChanged.AddListener(OnInspectorBackgroundHueSliderChanged);
            inspectorBackgroundGraySlider.onValueChanged.AddListener(OnInspectorBackgroundGraySliderChanged);
            inspectorMenuHueWheel.onValueChanged.AddListener(OnInspectorMenuHueSliderChanged);
            inspectorMenuGraySlider.onValueChanged.AddListener(OnInspectorMenuGraySliderChanged);
            inspectorMenuButtonHueWheel.onValueChanged.AddListener(OnInspectorMenuButtonHueSliderChanged);
            inspectorMenuButtonGraySlider.onValueChanged.AddListener(OnInspectorMenuButtonGraySliderChanged);
            inspectorMenuAccentHueWheel.onValueChanged.AddListener(OnInspectorMenuAccentHueSliderChanged);
            inspectorMenuAccentGraySlider.onValueChanged.AddListener(OnInspectorMenuAccentGraySliderChanged);
            inspectorMenuInputHueWheel.onValueChanged.AddListener(OnInspectorMenuInputHueSliderChanged);
            inspectorMenuInputGraySlider.onValueChanged.AddListener(OnInspectorMenuInputGraySliderChanged);
            inspectorMenuOpacitySlider.onValueChanged.AddListener(OnInspectorMenuOpacitySliderChanged);
            inspectorMenuTextBrightnessSlider.onValueChanged.AddListener(OnInspectorMenuTextBrightnessSliderChanged);
        }
}
