/*
 * Builds a screen-space overlay HUD at runtime and hands its text labels to whichever challenge,
 * keybind-legend and UI-manager components it finds. Build fills empty references by scene search
 * and can remove an earlier root with the same name. It then creates a canvas, one top-left panel
 * and a two-column grid of TextMeshPro labels through CreatePanel and CreateText. Labels without a
 * font get one from ResolveRuntimeFallbackFont, whose static cache is shared by every builder
 * instance. Each Build call creates a fresh set of objects.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MinimalHUDBuilder : MonoBehaviour
{
    [Header("References")]
    public TesseractChallengeManager challengeManager;
    public KeybindLegendController keybindLegend;
    public UIManager uiManager;

    [Header("Style")]
    public int fontSize = 24;
    public Color textColor = Color.white;
    public Color panelColor = new Color(0.04f, 0.06f, 0.1f, 0.78f);
    public Color accentColor = new Color(0.62f, 0.86f, 1f, 1f);
    public Vector2 panelSize = new Vector2(860f, 260f);
    public Vector2 panelAnchoredPosition = new Vector2(20f, -20f);
    public FontStyles textStyle = FontStyles.Normal;

    [Header("Behavior")]
    public bool buildOnStart = true;
    public bool destroyExistingHudWithSameName = true;
    public string hudRootName = "MinimalHUD";

    /// <summary>
    /// Static, so once a font is found the lookup is skipped for every later label; a null result
    /// is not cached and is retried on the next label.
    /// </summary>
    private static TMP_FontAsset runtimeFallbackFont;

    void Start()
    {
        if (buildOnStart)
        {
            Build();
        }
    }

    [ContextMenu("Build Minimal HUD")]
    public void Build()
    {
        // Inspector references win. The scene search runs only for fields left empty, and any
        // still null afterwards are skipped when wiring below.
        if (challengeManager == null)
        {
            challengeManager = FindObjectOfType<TesseractChallengeManager>();
        }
        if (keybindLegend == null)
        {
            keybindLegend = FindObjectOfType<KeybindLegendController>();
        }
        if (uiManager == null)
        {
            uiManager = FindObjectOfType<UIManager>();
        }

        if (destroyExistingHudWithSameName)
        {
            // GameObject.Find only sees active objects, so an inactive HUD with this name is left
            // in place.
            GameObject existing = GameObject.Find(hudRootName);
            if (existing != null)
            {
                Destroy(existing);
            }
        }

        GameObject root = new GameObject(hudRootName);
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        root.AddComponent<CanvasScaler>();
        root.AddComponent<GraphicRaycaster>();
        // Adding a Canvas gives the object a RectTransform. Stretching it to both corners with
        // zero size delta makes the root cover the whole screen.
        RectTransform rootRect = root.GetComponent<RectTransform>();
        if (rootRect != null)
        {
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.anchoredPosition = Vector2.zero;
            rootRect.sizeDelta = Vector2.zero;
            rootRect.localScale = Vector3.one;
        }

        RectTransform panel = CreatePanel(canvas.transform, "Panel");
        panel.sizeDelta = panelSize;
        // Anchoring and pivoting at the top-left corner makes panelAnchoredPosition an offset from
        // that corner: the default (20, -20) puts the panel 20 px right of and 20 px below it.
        panel.anchorMin = new Vector2(0f, 1f);
        panel.anchorMax = new Vector2(0f, 1f);
        panel.pivot = new Vector2(0f, 1f);
        panel.anchoredPosition = panelAnchoredPosition;

        TMP_Text titleText = CreateText(panel, "TitleText", new Vector2(10f, -8f), "4D Shapes");
        titleText.fontSize = fontSize + 4;
        titleText.color = accentColor;

        // Rows step down 38 px, from -46 to -160, while each label is 36 px tall, so they don't
        // overlap. Column two starts at x = 430, past the 320 px label width measured from x = 10.
        // The bottom row at -206 ends at -242, inside the default 260 px panel.
        TMP_Text stateText = CreateText(panel, "StateText", new Vector2(10f, -46f), "State: Idle");
        TMP_Text timerText = CreateText(panel, "TimerText", new Vector2(10f, -84f), "Time: 0.0s");
        TMP_Text scoreText = CreateText(panel, "ScoreText", new Vector2(10f, -122f), "Score: 0");
        TMP_Text alignmentText = CreateText(panel, "AlignmentText", new Vector2(10f, -160f), "Align: 0%");
        TMP_Text bestText = CreateText(panel, "BestText", new Vector2(430f, -46f), "Best: 0");
        TMP_Text seedText = CreateText(panel, "SeedText", new Vector2(430f, -84f), "Seed: 0");
        TMP_Text legendText = CreateText(panel, "LegendText", new Vector2(430f, -122f), "Legend");
        TMP_Text tutorialText = CreateText(panel, "TutorialText", new Vector2(10f, -206f), "Tip: Drag left mouse to rotate. Press T for Practice mode.");
        TMP_Text messageText = CreateText(panel, "MessageText", new Vector2(430f, -206f), string.Empty);
        // Sizes are offsets from fontSize: with the default 24, the title is 28, the legend 20,
        // and the tutorial and message text 18.
        legendText.fontSize = fontSize - 4;
        tutorialText.fontSize = fontSize - 6;
        tutorialText.color = new Color(0.95f, 0.95f, 0.8f, 1f);
        messageText.fontSize = fontSize - 6;
        messageText.color = new Color(0.9f, 0.98f, 1f, 1f);
        // The message label starts empty and inactive, and only the UI manager is given a
        // reference to it.
        messageText.gameObject.SetActive(false);

        if (challengeManager != null)
        {
            challengeManager.stateText = stateText;
            challengeManager.timerText = timerText;
            challengeManager.scoreText = scoreText;
            challengeManager.alignmentText = alignmentText;
            challengeManager.bestText = bestText;
            challengeManager.seedText = seedText;
            challengeManager.tutorialText = tutorialText;
        }
        if (keybindLegend != null)
        {
            keybindLegend.legendText = legendText;
            keybindLegend.Refresh();
        }
        if (uiManager != null)
        {
            // The same state label is assigned to both the challenge manager and the UI manager,
            // so both hold one on-screen line.
            uiManager.modeText = stateText;
            uiManager.messageText = messageText;
        }
    }

    private RectTransform CreatePanel(Transform parent, string name)
    {
        GameObject panel = new GameObject(name);
        panel.transform.SetParent(parent, false);
        // A new GameObject starts with a plain Transform. Adding RectTransform replaces it so
        // anchors can place the panel; the caller sets size and anchors afterwards.
        RectTransform rect = panel.AddComponent<RectTransform>();
        Image image = panel.AddComponent<Image>();
        image.color = panelColor;
        return rect;
    }

    private TMP_Text CreateText(RectTransform parent, string name, Vector2 anchoredPos, string value)
    {
        GameObject textObj = new GameObject(name);
        textObj.transform.SetParent(parent, false);
        RectTransform rect = textObj.AddComponent<RectTransform>();
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = anchoredPos;
        rect.sizeDelta = new Vector2(320f, 36f);

        TextMeshProUGUI text = textObj.AddComponent<TextMeshProUGUI>();
        // A freshly added TextMeshProUGUI can come up with no font; the fallback fills it only in
        // that case and keeps any font already assigned.
        if (text.font == null)
        {
            text.font = ResolveRuntimeFallbackFont();
        }
        text.text = value;
        text.fontSize = fontSize;
        text.fontStyle = textStyle;
        text.color = textColor;
        text.alignment = TextAlignmentOptions.Left;
        return text;
    }

    private static TMP_FontAsset ResolveRuntimeFallbackFont()
    {
        // The lookup order is the cached font, then the TMP project default, then a font loaded
        // from Resources by path. The first non-null font wins and is kept.
        if (runtimeFallbackFont != null)
        {
            return runtimeFallbackFont;
        }

        // Prefer project-global TMP default when available.
        try
        {
            if (TMP_Settings.instance != null && TMP_Settings.defaultFontAsset != null)
            {
                runtimeFallbackFont = TMP_Settings.defaultFontAsset;
                return runtimeFallbackFont;
            }
        }
        catch
        {
            // Fall back to Resources lookup below.
            runtimeFallbackFont = null;
        }

        if (runtimeFallbackFont == null)
        {
            // If no such asset exists under a Resources folder, this returns null, and the label's
            // font is set to null.
            runtimeFallbackFont = Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
        }

        return runtimeFallbackFont;
    }
}
