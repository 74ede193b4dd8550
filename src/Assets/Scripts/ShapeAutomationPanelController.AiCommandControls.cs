/*
 * Builds the AI command panel's UI at runtime inside panelRoot as a vertical stack of horizontal
 * rows holding labels, TextMeshPro input fields and buttons. EnsureRuntimeAiCommandControls
 * rebuilds the panel whenever any tracked control reference is missing. It reuses or creates the
 * root container, empties it, creates the rows top to bottom, wires buttons to the class's
 * handlers, and then runs the refresh methods. Every row helper parents into
 * runtimeAiCommandControlsRoot, so that root must exist before any row is made.
 * EnsureRuntimeAiModalScrim separately creates a hidden full-panel overlay, only once.
 */
using System;
using Oculus.Interaction;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Unity.XR.CoreUtils;
using EventSystems = UnityEngine.EventSystems;

public sealed partial class ShapeAutomationPanelController : MonoBehaviour, EventSystems.IPointerDownHandler, EventSystems.IDragHandler, EventSystems.IPointerUpHandler
{
    /// <summary>
    /// Idempotent builder for the panel. It does nothing while every control is present and
    /// rebuilds the whole subtree as soon as even one reference reads as null.
    /// </summary>
    private void EnsureRuntimeAiCommandControls()
    {
        // Without a panel there is nothing to parent the root or its rows to, so no references are
        // touched.
        if (panelRoot == null)
        {
            return;
        }

        // Passes only when at least one of these 17 references is null. Unity's == overload also
        // reports destroyed objects as null, so a control destroyed elsewhere triggers a full
        // rebuild.
        if (!(aiPromptInput == null || aiEndpointInput == null || aiModelInput == null || aiApiKeyInput == null ||
            aiGeneratePlanButton == null || aiApplyPlanButton == null || aiOpenProviderButton == null ||
            aiSettingsToggleButton == null || aiCloseAssistantButton == null || aiMicButton == null ||
            aiKeyboardButton == null || aiVoiceAutoPlanButton == null || aiAssistantTitleText == null ||
            aiAssistantContextText == null || aiPromptHelpText == null || aiPlanPreviewText == null ||
            aiVoiceStatusText == null))
        {
            return;
        }

        // The root container is kept across rebuilds; only its contents are regenerated.
        if (runtimeAiCommandControlsRoot == null)
        {
            GameObject rootGo = new GameObject(
                "RuntimeAiCommandControls",
                typeof(RectTransform),
                typeof(Image),
                typeof(CanvasGroup),
                typeof(VerticalLayoutGroup));
            runtimeAiCommandControlsRoot = rootGo.GetComponent<RectTransform>();
            runtimeAiCommandControlsRoot.SetParent(panelRoot, false);
            runtimeAiCommandControlsRoot.anchorMin = new Vector2(0.5f, 0.5f);
            runtimeAiCommandControlsRoot.anchorMax = new Vector2(0.5f, 0.5f);
            runtimeAiCommandControlsRoot.pivot = new Vector2(0.5f, 0.5f);
            // Centered in the panel and shifted 20 units down. The root is 1260 by 736, which
            // leaves 1220 of width inside the 20-unit side padding for every row.
            runtimeAiCommandControlsRoot.anchoredPosition = new Vector2(0f, -20f);
            runtimeAiCommandControlsRoot.sizeDelta = new Vector2(1260f, 736f);

            Image bg = rootGo.GetComponent<Image>();
            // An opaque background with raycastTarget on, so pointer input aimed at the panel
            // beneath is stopped here.
            bg.color = new Color(0.018f, 0.023f, 0.034f, 1f);
            bg.raycastTarget = true;

            CanvasGroup cg = rootGo.GetComponent<CanvasGroup>();
            cg.alpha = 1f;
            cg.interactable = true;
            cg.blocksRaycasts = true;

            VerticalLayoutGroup root = rootGo.GetComponent<VerticalLayoutGroup>();
            // Vertical budget: the fixed row heights below add up to 552, the nine 8-unit gaps to
            // 72 and the padding to 36, a total of 660. That leaves 76 of the 736 for the two rows
            // sized by ParameterBrowserRowHeight before the stack overflows the panel.
            root.padding = new RectOffset(20, 20, 18, 18);
            root.spacing = 8f;
            root.childAlignment = TextAnchor.MiddleCenter;
            root.childControlWidth = true;
            root.childControlHeight = true;
            // Rows stretch to the full inner width but keep their own heights, because height
            // expansion is off.
            root.childForceExpandWidth = true;
            root.childForceExpandHeight = false;
        }
        else
        {
            // Iterates backwards so each index stays valid while children are removed.
            // Object.Destroy is deferred until the end of the frame, so the old rows still sit
            // under the root during this pass.
            for (int i = runtimeAiCommandControlsRoot.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(runtimeAiCommandControlsRoot.GetChild(i).gameObject);
            }
        }

        // The transient subtree was destroyed this pass. Drop old row references so
        // nothing synchronized later can activate a now-missing GameObject.
        aiSettingsToggleButton = null;
        aiCloseAssistantButton = null;
        aiGeneratePlanButton = null;
        aiApplyPlanButton = null;
        aiOpenProviderButton = null;
        aiMicButton = null;
        aiKeyboardButton = null;
        aiVoiceAutoPlanButton = null;
        aiEndpointInput = null;
        aiModelInput = null;
        aiApiKeyInput = null;
        aiPromptInput = null;
        aiAssistantTitleText = null;
        aiAssistantContextText = null;
        aiPromptHelpText = null;
        aiPlanPreviewText = null;
        aiVoiceStatusText = null;

        // Rows are added as children in this order, and the vertical layout stacks them top to
        // bottom in that same order.
        RectTransform headerRow = CreateRuntimeAiRow("AIHeaderRow", ParameterBrowserRowHeight);
        runtimeAiModeRow = CreateRuntimeAiRow("AIModeStatusRow", 58f);
        runtimeAiQuickActionsRow = CreateRuntimeAiRow("AIQuickActionsRow", 44f);
        RectTransform objectQuickActionsRow = CreateRuntimeAiRow("AIQuickActionsRow2", 44f);
        runtimeAiProviderRow = CreateRuntimeAiRow("AIProviderRow", ParameterBrowserRowHeight);
        RectTransform promptHeaderRow = CreateRuntimeAiRow("AIPromptHeaderRow", 30f);
        runtimeAiPromptRow = CreateRuntimeAiRow("AIPromptInputRow", 142f);
        RectTransform promptActionRow = CreateRuntimeAiRow("AIPromptActionRow", 44f);
        runtimeAiPreviewRow = CreateRuntimeAiRow("AIActionRow", 144f);
        RectTransform voiceRow = CreateRuntimeAiRow("AIVoiceStatusRow", 46f);

        // Header width check: 900 for the title, plus 150 and 112 for the buttons, plus two 5-unit
        // gaps, comes to 1172, which fits inside 1220.
        aiAssistantTitleText = CreateRuntimeAiLabel(headerRow, "AIAssistantTitle", "Object Automation AI Command Surface", 900f, 21f, TextAlignmentOptions.Left);
        if (aiSettingsToggleButton == null)
        {
            aiSettingsToggleButton = CreateRuntimeAiButton(headerRow, "AISettingsToggleButton", "Key Settings", 150f);
        }
        if (aiCloseAssistantButton == null)
        {
            aiCloseAssistantButton = CreateRuntimeAiButton(headerRow, "AICloseAssistantButton", "Close AI", 112f);
        }

        aiAssistantContextText = CreateRuntimeAiLabel(runtimeAiModeRow, "AIAssistantContext", "Object Automation: Create or edit selected-object automation tracks, timing, curves, presets, and playback.", 680f, 15.5f, TextAlignmentOptions.Left);
        aiPromptHelpText = CreateRuntimeAiLabel(runtimeAiModeRow, "AIPromptHelp", "Type, paste, or dictate. Generate Plan previews; Apply runs it; Undo reverts supported edits.", 500f, 14f, TextAlignmentOptions.Left);

        // Each quick button passes a fixed command string to PreviewQuickAiPlan. The lambdas
        // capture nothing from the loop or fields, so rebinding on every rebuild adds nothing
        // stale.
        Button quickCreate = CreateRuntimeAiButton(runtimeAiQuickActionsRow, "AIQuickCreateShapeButton", "New Shape", 136f);
        BindButton(quickCreate, () => PreviewQuickAiPlan("create a tesseract and make it prismatic"));
        Button quickEdit = CreateRuntimeAiButton(runtimeAiQuickActionsRow, "AIQuickEditVisualsButton", "Prismatic", 132f);
        BindButton(quickEdit, () => PreviewQuickAiPlan("make this object prismatic and hide vertices"));
        Button quickPlay = CreateRuntimeAiButton(runtimeAiQuickActionsRow, "AIQuickRandomAutomationButton", "Random Auto", 150f);
        BindButton(quickPlay, () => PreviewQuickAiPlan("generate random automation and play automation"));
        Button quickSaveShape = CreateRuntimeAiButton(runtimeAiQuickActionsRow, "AIQuickSaveShapeButton", "Save Shape", 132f);
        BindButton(quickSaveShape, () => PreviewQuickAiPlan("save shape preset"));
        Button quickLoadShape = CreateRuntimeAiButton(objectQuickActionsRow, "AIQuickLoadShapeButton", "Load Shape", 132f);
        BindButton(quickLoadShape, () => PreviewQuickAiPlan("load next shape preset"));
        Button quickSaveAuto = CreateRuntimeAiButton(objectQuickActionsRow, "AIQuickSaveAutomationButton", "Save Auto", 132f);
        BindButton(quickSaveAuto, () => PreviewQuickAiPlan("save automation"));
        Button quickLoadAuto = CreateRuntimeAiButton(objectQuickActionsRow, "AIQuickLoadAutomationButton", "Load Auto", 132f);
        BindButton(quickLoadAuto, () => PreviewQuickAiPlan("load automation"));

        // Provider row: 380 + 230 + 340 + 150 plus three gaps comes to 1115 units. The endpoint
        // and model fields are prefilled with the class defaults.
        if (aiEndpointInput == null)
        {
            aiEndpointInput = CreateRuntimeAiInput(runtimeAiProviderRow, "AIEndpointInput", "Endpoint", DefaultAiEndpoint, 380f, false);
        }

        if (aiModelInput == null)
        {
            aiModelInput = CreateRuntimeAiInput(runtimeAiProviderRow, "AIModelInput", "Model", DefaultAiModel, 230f, false);
        }

        if (aiApiKeyInput == null)
        {
            // Starts empty and is masked as a password field (see CreateRuntimeAiInput).
            aiApiKeyInput = CreateRuntimeAiInput(runtimeAiProviderRow, "AIApiKeyInput", "Paste API key", string.Empty, 340f, true);
        }

        if (aiOpenProviderButton == null)
        {
            aiOpenProviderButton = CreateRuntimeAiButton(runtimeAiProviderRow, "AIProviderButton", "Open Key Page", 150f);
        }

        // The two header labels come to 900 + 300 + 5 = 1205, just inside 1220. If space runs
        // short, the layout shrinks each label toward its minimum width of 240.
        CreateRuntimeAiLabel(promptHeaderRow, "AIPromptLabel", "Prompt - type or dictate a selected-object command. Paste also works.", 900f, 16f, TextAlignmentOptions.Left);
        CreateRuntimeAiLabel(promptHeaderRow, "AIPromptShortcutHint", "Generate previews. Apply runs. Undo reverts supported edits.", 300f, 13f, TextAlignmentOptions.Right);

        if (aiPromptInput == null)
        {
            // A multiline field 136 tall inside its 142-tall row; the 1168 width nearly fills the
            // inner 1220.
            aiPromptInput = CreateRuntimeAiInput(runtimeAiPromptRow, "AIPromptInput", "Type or dictate: make this prismatic, save it as basecube, add a looping scale track...", string.Empty, 1168f, false, 136f, true);
        }

        if (aiKeyboardButton == null)
        {
            aiKeyboardButton = CreateRuntimeAiButton(promptActionRow, "AIKeyboardButton", "Open Keyboard", 148f);
        }
        if (aiMicButton == null)
        {
            aiMicButton = CreateRuntimeAiButton(promptActionRow, "AIMicButton", "Dictate", 118f);
        }
        if (aiGeneratePlanButton == null)
        {
            aiGeneratePlanButton = CreateRuntimeAiButton(promptActionRow, "AIGeneratePlanButton", "Generate Plan", 154f);
        }
        if (aiApplyPlanButton == null)
        {
            aiApplyPlanButton = CreateRuntimeAiButton(promptActionRow, "AIApplyPlanButton", "Apply Plan", 132f);
        }

        // Persistent controls are wired through BindButtonOnce, while the per-rebuild quick
        // buttons above use BindButton.
        BindButtonOnce(aiSettingsToggleButton, ToggleAiProviderSettings);
        BindButtonOnce(aiCloseAssistantButton, CloseAiAssistant);
        BindButtonOnce(aiOpenProviderButton, OpenAiProviderLinks);
        BindButtonOnce(aiKeyboardButton, FocusAiPromptInput);
        BindButtonOnce(aiMicButton, ToggleAiVoiceInput);
        BindButtonOnce(aiGeneratePlanButton, GenerateAiCommandPlanFromInput);
        BindButtonOnce(aiApplyPlanButton, ApplyPendingAiCommandPlan);
        BindAiPromptInput();

        // The preview is built inline instead of through CreateRuntimeAiLabel, so it gets its own
        // 1120 by 140 size and a larger autosize floor of 11.
        if (aiPlanPreviewText == null)
        {
            GameObject planGo = new GameObject("AIPlanPreview", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
            planGo.transform.SetParent(runtimeAiPreviewRow, false);
            LayoutElement planLe = planGo.GetComponent<LayoutElement>();
            planLe.preferredWidth = 1120f;
            planLe.preferredHeight = 140f;
            aiPlanPreviewText = planGo.GetComponent<TextMeshProUGUI>();
            aiPlanPreviewText.text = "AI plans are previewed here before Apply.";
            aiPlanPreviewText.color = new Color(0.82f, 0.9f, 1f, 0.92f);
            aiPlanPreviewText.alignment = TextAlignmentOptions.Left;
            aiPlanPreviewText.fontSize = 16f;
            aiPlanPreviewText.enableAutoSizing = true;
            aiPlanPreviewText.fontSizeMin = 11f;
            aiPlanPreviewText.fontSizeMax = 16f;
            // Display-only text, so clicks pass through to what lies behind it.
            aiPlanPreviewText.raycastTarget = false;
        }

        // A 990 label and the 190 toggle plus one gap come to 1185, inside 1220.
        aiVoiceStatusText = CreateRuntimeAiLabel(voiceRow, "AIVoiceStatus", "Click directly in the prompt to type or paste. Open Keyboard is for VR entry; Mic dictates.", 990f, 15.5f, TextAlignmentOptions.Left);
        if (aiVoiceAutoPlanButton == null)
        {
            aiVoiceAutoPlanButton = CreateRuntimeAiButton(voiceRow, "AIVoiceAutoPlanButton", "Voice Preview: On", 190f);
        }
        BindButtonOnce(aiVoiceAutoPlanButton, ToggleAiVoiceAutoPlan);
        // Forces the settings back to closed before the refresh calls, so each rebuild starts with
        // the same visibility state whatever it was before.
        aiProviderSettingsOpen = false;
        RefreshAiProviderSettingsVisibility();
        RefreshAiAssistantContext();
        RefreshAiVoiceControls();
    }

    /// <summary>
    /// Created at most once. Unlike the command controls, an existing scrim is never rebuilt.
    /// </summary>
    private void EnsureRuntimeAiModalScrim()
    {
        if (panelRoot == null || runtimeAiModalScrim != null)
        {
            return;
        }

        GameObject go = new GameObject(
            "RuntimeAiModalScrim",
            typeof(RectTransform),
            typeof(Image),
            typeof(CanvasGroup));
        runtimeAiModalScrim = go.GetComponent<RectTransform>();
        runtimeAiModalScrim.SetParent(panelRoot, false);
        // Zero anchors-to-edges offsets stretch it to cover panelRoot exactly.
        runtimeAiModalScrim.anchorMin = Vector2.zero;
        runtimeAiModalScrim.anchorMax = Vector2.one;
        runtimeAiModalScrim.offsetMin = Vector2.zero;
        runtimeAiModalScrim.offsetMax = Vector2.zero;

        Image image = go.GetComponent<Image>();
        // At 0.96 alpha it almost hides the panel, and with raycastTarget and blocksRaycasts on it
        // catches pointer input aimed at controls beneath it while active.
        image.color = new Color(0.003f, 0.007f, 0.014f, 0.96f);
        image.raycastTarget = true;

        CanvasGroup group = go.GetComponent<CanvasGroup>();
        group.alpha = 1f;
        group.interactable = true;
        group.blocksRaycasts = true;
        // Starts hidden; it only takes effect once something activates it.
        go.SetActive(false);
    }

    /// <summary>
    /// Creates one horizontal row under runtimeAiCommandControlsRoot, which must already exist or
    /// the row is left unparented.
    /// </summary>
    private RectTransform CreateRuntimeAiRow(string name, float preferredHeight)
    {
        GameObject rowGo = new GameObject(
            name,
            typeof(RectTransform),
            typeof(HorizontalLayoutGroup),
            typeof(LayoutElement));
        RectTransform row = rowGo.GetComponent<RectTransform>();
        row.SetParent(runtimeAiCommandControlsRoot, false);

        LayoutElement rowLayout = rowGo.GetComponent<LayoutElement>();
        rowLayout.preferredHeight = preferredHeight;
        // Setting minHeight equal to preferredHeight stops the vertical layout from squeezing the
        // row below its set height when space runs short.
        rowLayout.minHeight = preferredHeight;

        HorizontalLayoutGroup rowGroup = rowGo.GetComponent<HorizontalLayoutGroup>();
        rowGroup.spacing = 5f;
        rowGroup.childAlignment = TextAnchor.MiddleCenter;
        rowGroup.childControlWidth = true;
        rowGroup.childControlHeight = true;
        // Children keep their preferred widths and are centered, but they fill the row's full
        // height. A label's 26-unit preferred height is therefore stretched to its row.
        rowGroup.childForceExpandWidth = false;
        rowGroup.childForceExpandHeight = true;
        return row;
    }

    /// <summary>
    /// Static because it needs no instance state; the caller supplies the parent.
    /// </summary>
    private static TextMeshProUGUI CreateRuntimeAiLabel(
        Transform parent,
        string name,
        string textValue,
        float preferredWidth,
        float fontSize,
        TextAlignmentOptions alignment)
    {
        GameObject labelGo = new GameObject(
            name,
            typeof(RectTransform),
            typeof(TextMeshProUGUI),
            typeof(LayoutElement));
        labelGo.transform.SetParent(parent, false);

        LayoutElement labelLayout = labelGo.GetComponent<LayoutElement>();
        labelLayout.preferredWidth = preferredWidth;
        // The minimum width is capped at 240. For example, a 900-wide label may shrink to 240,
        // while a 200-wide one keeps a 200 minimum.
        labelLayout.minWidth = Mathf.Min(preferredWidth, 240f);
        labelLayout.preferredHeight = 26f;

        TextMeshProUGUI text = labelGo.GetComponent<TextMeshProUGUI>();
        text.text = textValue;
        text.color = new Color(0.86f, 0.93f, 1f, 0.96f);
        text.alignment = alignment;
        text.fontSize = fontSize;
        // Autosizing lets the text drop from the requested size down to 10 to fit its box, and
        // never grow past the requested size.
        text.enableAutoSizing = true;
        text.fontSizeMin = 10f;
        text.fontSizeMax = fontSize;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Builds a TMP_InputField wired to its own background, masked viewport, text and placeholder.
    /// The height defaults to 30 and single-line mode unless the caller says otherwise.
    /// </summary>
    private TMP_InputField CreateRuntimeAiInput(
        Transform parent,
        string name,
        string placeholder,
        string defaultText,
        float preferredWidth,
        bool password,
        float preferredHeight = 30f,
        bool multiline = false)
    {
        GameObject fieldGo = new GameObject(
            name,
            typeof(RectTransform),
            typeof(Image),
            typeof(TMP_InputField),
            typeof(LayoutElement));
        fieldGo.transform.SetParent(parent, false);

        Image bg = fieldGo.GetComponent<Image>();
        bg.color = new Color(0.07f, 0.09f, 0.12f, 0.96f);
        bg.raycastTarget = true;

        LayoutElement layout = fieldGo.GetComponent<LayoutElement>();
        layout.preferredWidth = preferredWidth;
        // The minimum width is capped at 120, so wide fields may shrink further than labels or
        // buttons when space runs short.
        layout.minWidth = Mathf.Min(preferredWidth, 120f);
        layout.preferredHeight = preferredHeight;

        // Text and placeholder share one RectMask2D viewport, so anything that overflows is
        // clipped at the field's inner edges.
        RectTransform textArea = CreateInputViewport(fieldGo.transform);
        TextMeshProUGUI text = CreateInputText(textArea, "Text", Color.white, TextAlignmentOptions.Left);
        TextMeshProUGUI placeholderText = CreateInputText(textArea, "Placeholder", new Color(1f, 1f, 1f, 0.42f), TextAlignmentOptions.Left);
        placeholderText.text = placeholder;
        // Multiline fields get larger 12-by-8 insets and top-left text, so typing starts at the
        // top corner. Autosizing can still shrink their text down to 9.
        if (multiline)
        {
            textArea.offsetMin = new Vector2(12f, 8f);
            textArea.offsetMax = new Vector2(-12f, -8f);
            text.alignment = TextAlignmentOptions.TopLeft;
            text.fontSize = 16f;
            text.fontSizeMax = 16f;
            placeholderText.alignment = TextAlignmentOptions.TopLeft;
            placeholderText.fontSize = 16f;
            placeholderText.fontSizeMax = 16f;
        }

        TMP_InputField input = fieldGo.GetComponent<TMP_InputField>();
        input.targetGraphic = bg;
        input.textViewport = textArea;
        input.textComponent = text;
        input.placeholder = placeholderText;
        input.interactable = true;
        // In MultiLineNewline mode, Enter inserts a newline instead of ending the edit;
        // single-line fields end the edit.
        input.lineType = multiline
            ? TMP_InputField.LineType.MultiLineNewline
            : TMP_InputField.LineType.SingleLine;
        input.contentType = password ? TMP_InputField.ContentType.Password : TMP_InputField.ContentType.Standard;
        input.shouldHideMobileInput = true;
        // Password fields allow 4096 characters and the others 2048.
        input.characterLimit = password ? 4096 : 2048;
        // Sets the default without raising value-change events, so listeners attached later never
        // see the initial value as an edit. Null becomes an empty string.
        input.SetTextWithoutNotify(defaultText ?? string.Empty);
        return input;
    }

    private static RectTransform CreateInputViewport(Transform parent)
    {
        // The RectMask2D clips children to this rect, which sits 8 units in from the sides and 3
        // from the top and bottom.
        RectTransform viewport = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
        viewport.SetParent(parent, false);
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = new Vector2(8f, 3f);
        viewport.offsetMax = new Vector2(-8f, -3f);
        return viewport;
    }

    /// <summary>
    /// Fills its parent edge to edge and wraps text. The caller overrides the alignment or size for
    /// multiline fields.
    /// </summary>
    private static TextMeshProUGUI CreateInputText(Transform parent, string name, Color color, TextAlignmentOptions alignment)
    {
        GameObject textGo = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        RectTransform textRect = textGo.GetComponent<RectTransform>();
        textRect.SetParent(parent, false);
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;

        TextMeshProUGUI text = textGo.GetComponent<TextMeshProUGUI>();
        text.text = string.Empty;
        text.color = color;
        text.alignment = alignment;
        text.fontSize = 14f;
        text.enableAutoSizing = true;
        text.fontSizeMin = 9f;
        text.fontSizeMax = 14f;
        // Normal wrapping lets long prompt text break across lines inside the viewport.
        text.textWrappingMode = TMPro.TextWrappingModes.Normal;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Creates a button whose background image serves as the Button's target graphic for its state
    /// transitions, with a centered label child. No click handler is attached here.
    /// </summary>
    private Button CreateRuntimeAiButton(Transform parent, string name, string label, float preferredWidth)
    {
        GameObject buttonGo = new GameObject(
            name,
            typeof(RectTransform),
            typeof(Image),
            typeof(Button),
            typeof(LayoutElement));
        buttonGo.transform.SetParent(parent, false);

        Image bg = buttonGo.GetComponent<Image>();
        bg.color = new Color(0.09f, 0.18f, 0.31f, 0.98f);

        Button button = buttonGo.GetComponent<Button>();
        button.targetGraphic = bg;

        LayoutElement layout = buttonGo.GetComponent<LayoutElement>();
        layout.preferredWidth = preferredWidth;
        // The minimum width is capped at 74. For example, a 154-wide button may shrink to 74
        // before the row overflows.
        layout.minWidth = Mathf.Min(preferredWidth, 74f);
        layout.preferredHeight = 30f;

        GameObject labelGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        RectTransform labelRect = labelGo.GetComponent<RectTransform>();
        labelRect.SetParent(buttonGo.transform, false);
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        // The label is inset 4 units horizontally and 1 vertically from the button edges.
        labelRect.offsetMin = new Vector2(4f, 1f);
        labelRect.offsetMax = new Vector2(-4f, -1f);

        TextMeshProUGUI text = labelGo.GetComponent<TextMeshProUGUI>();
        text.text = label;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        text.fontSize = 14f;
        text.enableAutoSizing = true;
        text.fontSizeMin = 9f;
        text.fontSizeMax = 14f;
        // The label ignores raycasts, so clicks land on the background image and reach the Button.
        text.raycastTarget = false;
        return button;
    }
}
