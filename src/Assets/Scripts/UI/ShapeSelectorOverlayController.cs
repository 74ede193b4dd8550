/*
 * Builds, on first opening, a scrollable full-screen list of buttons from the shape catalog, and
 * shows or hides it through a CanvasGroup, or by activating the whole object when there is none.
 * Open resolves the UIManager and GeometryManager, builds the frame and rows once, then makes the
 * overlay visible. A row's click hands its shape to UIManager when present, else to
 * GeometryManager, then optionally closes the overlay. Every generated Image and Text is filed
 * into one of four color groups as it is created, so a later theme change recolors the overlay
 * without walking the hierarchy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Full-screen catalog overlay: one button per ShapeCatalog entry, grouped by
/// category and built in code. A pick loads through UIManager like the catalog
/// cards (CatalogShapeButtonBinder), or straight through GeometryManager.
/// </summary>
public class ShapeSelectorOverlayController : MonoBehaviour
{
    [Header("References")]
    public UIManager uiManager;
    public GeometryManager geometryManager;
    /// <summary>
    /// Hides and shows the overlay without deactivating it; when left empty, Awake looks for one on
    /// this object.
    /// </summary>
    public CanvasGroup panelGroup;
    /// <summary>
    /// When assigned, the generated backdrop, panel and scroll view are skipped and rows are added
    /// straight under this transform.
    /// </summary>
    public RectTransform contentRoot;

    [Header("Behavior")]
    public bool closeAfterLoading = true;

    [Header("Style")]
    public Color panelColor = new Color(0.08f, 0.13f, 0.22f, 0.96f);
    public Color buttonColor = new Color(0.11f, 0.19f, 0.33f, 1f);
    public Color accentColor = new Color(0.20f, 0.32f, 0.56f, 1f);
    public Color textColor = new Color(0.95f, 0.98f, 1f, 1f);
    public Color backgroundColor = new Color(0.02f, 0.04f, 0.08f, 0.62f);

    /// <summary>
    /// Color groups filled while building; ApplyTheme paints each list with its matching color, so
    /// a newly generated graphic follows theme changes only if it is added to one of them.
    /// </summary>
    private readonly List<Graphic> panelGraphics = new List<Graphic>();
    private readonly List<Graphic> buttonGraphics = new List<Graphic>();
    private readonly List<Graphic> accentGraphics = new List<Graphic>();
    private readonly List<Graphic> textGraphics = new List<Graphic>();
    /// <summary>
    /// Only set when BuildFrame runs, so it stays null while contentRoot is supplied from the
    /// scene.
    /// </summary>
    private Image backdrop;
    private Font cachedFont;
    /// <summary>
    /// Set at the start of the first build so later Open calls reuse the rows instead of adding a
    /// second set.
    /// </summary>
    private bool built;
    private bool isOpen;

    public bool IsOpen => isOpen;

    private void Awake()
    {
        if (panelGroup == null)
        {
            panelGroup = GetComponent<CanvasGroup>();
        }

        // The overlay starts hidden; with no CanvasGroup this deactivates the whole object until
        // Open is called on it.
        SetVisible(false);
    }

    public void Open()
    {
        if (uiManager == null)
        {
            // Lookups include inactive objects and run only on Open while the reference is still
            // missing.
            uiManager = FindFirstObjectByType<UIManager>(FindObjectsInactive.Include);
        }

        if (geometryManager == null)
        {
            geometryManager = FindFirstObjectByType<GeometryManager>(FindObjectsInactive.Include);
        }

        // Building is deferred to the first Open, after the manager lookups, and the theme applied
        // at its end uses the colors current at that moment.
        BuildIfNeeded();
        SetVisible(true);
    }

    public void Close()
    {
        SetVisible(false);
    }

    public void ApplyMenuAppearanceTheme(Color panel, Color button, Color accent, Color text, Color background)
    {
        panelColor = panel;
        buttonColor = button;
        accentColor = accent;
        textColor = text;
        backgroundColor = background;
        ApplyTheme();
    }

    private void SetVisible(bool visible)
    {
        isOpen = visible;
        // Without a CanvasGroup, visibility falls back to the GameObject's active state; isOpen is
        // set first so IsOpen reflects the request either way.
        if (panelGroup == null)
        {
            gameObject.SetActive(visible);
            return;
        }

        // Alpha alone would leave hidden buttons clickable, so interaction and raycast blocking
        // switch together with it.
        panelGroup.alpha = visible ? 1f : 0f;
        panelGroup.interactable = visible;
        panelGroup.blocksRaycasts = visible;
    }

    private void BuildIfNeeded()
    {
        if (built)
        {
            return;
        }

        built = true;
        if (contentRoot == null)
        {
            contentRoot = BuildFrame();
        }

        // An existing layout on a supplied contentRoot keeps its own settings; padding and spacing
        // are set only on one created here.
        VerticalLayoutGroup layout = contentRoot.GetComponent<VerticalLayoutGroup>();
        if (layout == null)
        {
            layout = contentRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 12, 18);
            layout.spacing = 6f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
        }

        // Lets the content grow to the summed preferred heights of its rows, which is how the
        // ScrollRect knows how far it can scroll.
        if (contentRoot.GetComponent<ContentSizeFitter>() == null)
        {
            contentRoot.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        Shape4D.ShapeCatalogEntry[] entries = Shape4D.ShapeCatalog.Entries;
        // Categories appear in enum order, and entries within each category in catalog order; the
        // entries are scanned once per category, and a category with no entries gets no header.
        foreach (Shape4D.ShapeCatalogCategory category in System.Enum.GetValues(typeof(Shape4D.ShapeCatalogCategory)))
        {
            bool headerBuilt = false;
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i].category != category)
                {
                    continue;
                }

                if (!headerBuilt)
                {
                    RectTransform header = CreateRow(contentRoot, "Category_" + category, 40f, accentGraphics);
                    CreateText(header, Shape4D.ShapeCatalog.GetCategoryTitle(category), 20, TextAnchor.MiddleLeft);
                    headerBuilt = true;
                }

                // Copied into a local declared inside the loop so each click lambda captures its
                // own shape rather than the last one iterated.
                Shape4D.Shape4DType shape = entries[i].shape;
                RectTransform row = CreateRow(contentRoot, "Shape_" + shape, 48f, buttonGraphics);
                Button button = row.gameObject.AddComponent<Button>();
                // The row's Image, registered with buttonColor by CreateRow, tints as the button's
                // target graphic; rows are 48 units tall against 40 for headers.
                button.targetGraphic = row.GetComponent<Image>();
                button.onClick.AddListener(() => LoadShape(shape));
                CreateText(row, entries[i].displayName, 18, TextAnchor.MiddleLeft);
            }
        }

        ApplyTheme();
    }

    private RectTransform BuildFrame()
    {
        // The backdrop fills this object's rect edge to edge; the panel sits 48 units inside it on
        // every side.
        RectTransform root = CreateRect(transform, "ShapeSelectorBackdrop");
        Stretch(root, 0f);
        backdrop = root.gameObject.AddComponent<Image>();

        RectTransform panel = CreateRect(root, "ShapeSelectorPanel");
        Stretch(panel, 48f);
        panelGraphics.Add(panel.gameObject.AddComponent<Image>());

        RectTransform titleRow = CreateRect(panel, "Header");
        titleRow.anchorMin = new Vector2(0f, 1f);
        titleRow.anchorMax = Vector2.one;
        titleRow.pivot = new Vector2(0.5f, 1f);
        // Top-anchored across the panel's full width, giving a 56-unit title bar.
        titleRow.sizeDelta = new Vector2(0f, 56f);
        CreateText(titleRow, "SHAPE CATALOG", 24, TextAnchor.MiddleLeft);

        RectTransform closeRect = CreateRect(titleRow, "CloseButton");
        closeRect.anchorMin = new Vector2(1f, 0.5f);
        closeRect.anchorMax = new Vector2(1f, 0.5f);
        closeRect.pivot = new Vector2(1f, 0.5f);
        closeRect.anchoredPosition = new Vector2(-12f, 0f);
        closeRect.sizeDelta = new Vector2(120f, 40f);
        Image closeImage = closeRect.gameObject.AddComponent<Image>();
        buttonGraphics.Add(closeImage);
        Button closeButton = closeRect.gameObject.AddComponent<Button>();
        closeButton.targetGraphic = closeImage;
        closeButton.onClick.AddListener(Close);
        CreateText(closeRect, "Close", 18, TextAnchor.MiddleCenter);

        RectTransform viewport = CreateRect(panel, "Viewport");
        Stretch(viewport, 0f);
        // Lowers the viewport's top by the 56-unit title bar so rows scroll beneath the title
        // instead of under it.
        viewport.offsetMax = new Vector2(0f, -56f);
        viewport.gameObject.AddComponent<RectMask2D>();

        RectTransform content = CreateRect(viewport, "Content");
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = Vector2.one;
        content.pivot = new Vector2(0.5f, 1f);
        // Top-anchored, full width and zero height; the ContentSizeFitter added in BuildIfNeeded
        // sets its height from the rows.
        content.sizeDelta = Vector2.zero;

        ScrollRect scroll = panel.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        // Vertical scrolling only; the RectMask2D on the viewport clips rows scrolled outside it.
        scroll.horizontal = false;
        return content;
    }

    private void LoadShape(Shape4D.Shape4DType shape)
    {
        // UIManager is preferred, matching the catalog card path; GeometryManager is used only
        // when no UIManager was found.
        if (uiManager != null)
        {
            uiManager.LoadShapeFromCatalog(shape);
        }
        else if (geometryManager != null)
        {
            geometryManager.LoadShapeReplacingCurrent(shape);
        }
        else
        {
            Debug.LogWarning($"ShapeSelectorOverlayController: no UIManager or GeometryManager to load {shape}.");
            // Returning here skips the close, so the overlay stays open when nothing could load
            // the shape.
            return;
        }

        if (closeAfterLoading)
        {
            Close();
        }
    }

    private void ApplyTheme()
    {
        if (backdrop != null)
        {
            backdrop.color = backgroundColor;
        }

        SetColors(panelGraphics, panelColor);
        SetColors(buttonGraphics, buttonColor);
        SetColors(accentGraphics, accentColor);
        SetColors(textGraphics, textColor);
    }

    private static void SetColors(List<Graphic> graphics, Color color)
    {
        for (int i = 0; i < graphics.Count; i++)
        {
            // Skips graphics that were destroyed after being registered.
            if (graphics[i] != null)
            {
                graphics[i].color = color;
            }
        }
    }

    private RectTransform CreateRow(Transform parent, string name, float height, List<Graphic> colorGroup)
    {
        RectTransform rect = CreateRect(parent, name);
        LayoutElement element = rect.gameObject.AddComponent<LayoutElement>();
        element.minHeight = height;
        element.preferredHeight = height;
        colorGroup.Add(rect.gameObject.AddComponent<Image>());
        return rect;
    }

    private void CreateText(RectTransform parent, string value, int fontSize, TextAnchor alignment)
    {
        RectTransform rect = CreateRect(parent, "Label");
        Stretch(rect, 0f);
        // Insets the label 14 units on left and right so text does not touch the row's edges.
        rect.offsetMin = new Vector2(14f, 0f);
        rect.offsetMax = new Vector2(-14f, 0f);
        Text text = rect.gameObject.AddComponent<Text>();
        if (cachedFont == null)
        {
            // Loaded on first use and shared by every label.
            cachedFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        text.font = cachedFont;
        text.text = value;
        text.fontSize = fontSize;
        text.alignment = alignment;
        // Labels ignore raycasts so clicks reach the row's Image and its Button underneath.
        text.raycastTarget = false;
        textGraphics.Add(text);
    }

    private static void Stretch(RectTransform rect, float inset)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
    }

    private static RectTransform CreateRect(Transform parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<RectTransform>();
    }
}
