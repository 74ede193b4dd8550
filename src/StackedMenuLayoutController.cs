/*
 * Lays out a header, a main menu frame and an edit-objects frame stacked from a canvas's top-left,
 * with a draggable divider between the frames and a side handle beside the lower one. The layout
 * controller splits the available height by editObjectsHeightFraction. It reapplies the layout
 * whenever the canvas size or width changes or a frame moves off its computed place. The divider
 * handle turns pointer presses and drags into BeginSplitResize, UpdateSplitResize and
 * EndSplitResize calls, which rewrite the fraction and relayout. It also tints itself by hover and
 * drag state.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class DesktopStackedMenuDividerHandle : MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler,
    IPointerDownHandler,
    IDragHandler,
    IPointerUpHandler
{
    public DesktopStackedMenuLayoutController layoutController;
    public Image handleImage;
    /// <summary>
    /// Colors are chosen in order: active while dragging, hover while the pointer is inside,
    /// otherwise normal.
    /// </summary>
    public Color normalColor = new Color(0.46f, 0.48f, 0.52f, 0.10f);
    public Color hoverColor = new Color(0.62f, 0.64f, 0.68f, 0.28f);
    public Color activeColor = new Color(0.82f, 0.84f, 0.88f, 0.50f);

    private bool pointerInside;
    private bool dragging;

    private void Awake()
    {
        ResolveReferences();
        ApplyColor();
    }

    private void OnDisable()
    {
        // Ends any resize in case the object is disabled mid-drag, since no pointer-up event
        // reaches a disabled object.
        dragging = false;
        layoutController?.EndSplitResize();
        ApplyColor();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        pointerInside = true;
        ApplyColor();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        pointerInside = false;
        ApplyColor();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        ResolveReferences();
        dragging = true;
        // Passes the pointer's screen Y and the canvas scale so the controller can turn later
        // pixel movement into canvas units.
        layoutController?.BeginSplitResize(eventData.position.y, ResolveCanvasScaleFactor());
        ApplyColor();
    }

    public void OnDrag(PointerEventData eventData)
    {
        ResolveReferences();
        // UpdateSplitResize starts a resize itself if none is active, so a drag still works
        // without a recorded press.
        layoutController?.UpdateSplitResize(eventData.position.y, ResolveCanvasScaleFactor());
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        dragging = false;
        layoutController?.EndSplitResize();
        ApplyColor();
    }

    private void ResolveReferences()
    {
        if (handleImage == null)
        {
            handleImage = GetComponent<Image>();
        }

        if (layoutController == null)
        {
            layoutController = GetComponentInParent<DesktopStackedMenuLayoutController>();
        }
    }

    private float ResolveCanvasScaleFactor()
    {
        Canvas canvas = GetComponentInParent<Canvas>();
        // Floored at 0.01 because the controller divides pixel deltas by this value; with no
        // parent canvas the scale is 1.
        return canvas != null ? Mathf.Max(0.01f, canvas.scaleFactor) : 1f;
    }

    private void ApplyColor()
    {
        if (handleImage == null)
        {
            return;
        }

        handleImage.color = dragging ? activeColor : (pointerInside ? hoverColor : normalColor);
    }
}

/// <summary>
/// ExecuteAlways also runs the layout in edit mode, so the frames snap into place in the editor.
/// </summary>
[ExecuteAlways]
public sealed class DesktopStackedMenuLayoutController : MonoBehaviour
{
    public float leftMargin = 20f;
    public float gap = 12f;
    public float bottomMargin = 18f;
    public float baseWidth = 540f;
    public float maxEditObjectsHeight = 10000f;
    /// <summary>
    /// Share of the available height given to the edit-objects frame; drags rewrite it, clamped to
    /// 0..1.
    /// </summary>
    public float editObjectsHeightFraction = 0.50f;

    public float minEditObjectsResizeHandleVisibleHeight = 48f;
    public RectTransform mainMenuFrame;
    public RectTransform headerRoot;
    public RectTransform editObjectsFrame;
    public RectTransform dividerHandle;
    public RectTransform editObjectsResizeHandle;
    public float topMargin;
    public float minMainMenuHeight;
    public float minEditObjectsHeight;

    /// <summary>
    /// Values from the last applied layout, which LateUpdate compares against to detect changes.
    /// </summary>
    private Vector2 lastCanvasSize;
    private float lastMainWidth;
    private bool splitResizeActive;
    /// <summary>
    /// Pointer Y and edit height captured at drag start; each update measures from these rather
    /// than from the previous frame.
    /// </summary>
    private float splitResizeStartScreenY;
    private float splitResizeStartEditHeight;

    private void Awake() => ApplyLayout();
    private void OnEnable() => ApplyLayout();
    private void OnRectTransformDimensionsChange() => ApplyLayout();

    private void LateUpdate()
    {
        if (ShouldSkipForWorldSpaceCanvas())
        {
            return;
        }

        Vector2 canvasSize = ResolveCanvasSize();
        float width = ResolveCurrentWidth();
        // A sqrMagnitude above 0.01 means the canvas size moved by more than 0.1 units. The drift
        // check catches frames moved by other code even when the size is unchanged.
        if ((canvasSize - lastCanvasSize).sqrMagnitude > 0.01f || Mathf.Abs(width - lastMainWidth) > 0.01f || IsLayoutDrifted(canvasSize, width))
        {
            ApplyLayoutForCanvasSize(canvasSize);
        }
    }

    public void ApplyLayout()
    {
        ApplyLayoutForCanvasSize(ResolveCanvasSize());
    }

    public void ApplyLayoutForCanvasSize(Vector2 canvasSize)
    {
        if (ShouldSkipForWorldSpaceCanvas())
        {
            return;
        }

        if (mainMenuFrame == null || editObjectsFrame == null)
        {
            return;
        }

        float width = ResolveCurrentWidth();
        // Example: canvas height 1080, topMargin 0, bottomMargin 18 and gap 12 give 1050. At
        // fraction 0.5 the edit frame gets 525 and the main menu 525.
        float availableHeight = ResolveAvailableHeight(canvasSize);
        float editHeight = ClampEditObjectsHeight(
            availableHeight,
            availableHeight * editObjectsHeightFraction);
        float mainHeight = availableHeight - editHeight;

        ApplyHeaderRect(headerRoot, leftMargin, topMargin, width);
        ApplyTopLeftRect(mainMenuFrame, leftMargin, topMargin, width, mainHeight);
        // The edit frame starts below the main menu plus the gap. The divider sits in that gap and
        // is at least 8 tall.
        ApplyTopLeftRect(editObjectsFrame, leftMargin, topMargin + mainHeight + gap, width, editHeight);
        ApplyTopLeftRect(dividerHandle, leftMargin, topMargin + mainHeight, width, Mathf.Max(8f, gap));
        ApplyEditObjectsRightResizeHandle(width, editHeight);

        // Forces child layout groups to follow the new sizes in this frame rather than at the next
        // layout pass.
        Rebuild(mainMenuFrame);
        Rebuild(editObjectsFrame);

        // Recorded so that LateUpdate does not relayout again for the same size and width.
        lastCanvasSize = canvasSize;
        lastMainWidth = width;
    }

    public void BeginSplitResize(float screenY, float canvasScaleFactor = 1f)
    {
        splitResizeActive = true;
        splitResizeStartScreenY = screenY;
        Vector2 canvasSize = ResolveCanvasSize();
        float availableHeight = ResolveAvailableHeight(canvasSize);
        splitResizeStartEditHeight = ClampEditObjectsHeight(
            availableHeight,
            availableHeight * editObjectsHeightFraction);
    }

    public void UpdateSplitResize(float screenY, float canvasScaleFactor = 1f)
    {
        if (!splitResizeActive)
        {
            BeginSplitResize(screenY, canvasScaleFactor);
        }

        Vector2 canvasSize = ResolveCanvasSize();
        float availableHeight = ResolveAvailableHeight(canvasSize);
        float scale = Mathf.Max(0.01f, canvasScaleFactor);
        // Event-system screen Y grows upward, so dragging up enlarges the lower edit frame.
        // Example: start height 525, scale 2 and a pointer 100 px higher give a delta of 50 and a
        // height of 575, so the fraction becomes 575/1050 ≈ 0.548.
        float screenDeltaY = (screenY - splitResizeStartScreenY) / scale;
        float editHeight = ClampEditObjectsHeight(availableHeight, splitResizeStartEditHeight + screenDeltaY);
        // Max(1, ...) prevents a division by zero when no height is available.
        editObjectsHeightFraction = Mathf.Clamp01(editHeight / Mathf.Max(1f, availableHeight));
        ApplyLayoutForCanvasSize(canvasSize);
    }

    public void EndSplitResize()
    {
        splitResizeActive = false;
    }

    private float ResolveCurrentWidth()
    {
        // Width is read back from the frames, so a width set on the main frame elsewhere persists.
        // baseWidth applies only when both frames are missing or collapsed.
        if (mainMenuFrame != null && mainMenuFrame.sizeDelta.x > 1f) return mainMenuFrame.sizeDelta.x;
        if (editObjectsFrame != null && editObjectsFrame.sizeDelta.x > 1f) return editObjectsFrame.sizeDelta.x;
        return baseWidth;
    }

    private Vector2 ResolveCanvasSize()
    {
        // Fallback order: this object's rect, the parent canvas rect, the last size used, the
        // screen, then 1920 by 1080 when the screen reports zero.
        RectTransform rect = transform as RectTransform;
        if (rect != null && rect.rect.width > 1f && rect.rect.height > 1f)
        {
            return rect.rect.size;
        }

        Canvas canvas = GetComponentInParent<Canvas>();
        RectTransform parent = canvas != null ? canvas.transform as RectTransform : null;
        if (parent != null && parent.rect.width > 1f && parent.rect.height > 1f)
        {
            return parent.rect.size;
        }

        if (lastCanvasSize.x > 1f && lastCanvasSize.y > 1f) return lastCanvasSize;
        return new Vector2(Screen.width > 0 ? Screen.width : 1920f, Screen.height > 0 ? Screen.height : 1080f);
    }

    private float ResolveAvailableHeight(Vector2 canvasSize)
    {
        return Mathf.Max(0f, canvasSize.y - topMargin - bottomMargin - gap);
    }

    private float ClampEditObjectsHeight(float availableHeight, float requestedHeight)
    {
        // Each limit is clamped into what the previous one leaves, so a lower bound never exceeds
        // its upper bound. Example: available 1050, minMainMenuHeight 200 and minEditObjectsHeight
        // 100 give an edit range of 100..850, so a request of 900 yields 850.
        float minMain = Mathf.Clamp(minMainMenuHeight, 0f, availableHeight);
        float minEdit = Mathf.Clamp(minEditObjectsHeight, 0f, Mathf.Max(0f, availableHeight - minMain));
        float maxEdit = Mathf.Clamp(maxEditObjectsHeight, minEdit, Mathf.Max(minEdit, availableHeight - minMain));
        return Mathf.Clamp(requestedHeight, minEdit, maxEdit);
    }

    private static void ApplyTopLeftRect(RectTransform rect, float left, float top, float width, float height)
    {
        if (rect == null) return;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(left, -top);
        rect.sizeDelta = new Vector2(width, height);
    }

    private static void ApplyHeaderRect(RectTransform rect, float left, float top, float width)
    {
        if (rect == null) return;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(left, -top);
        // The header keeps its own height; only its position and width are set.
        rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
    }

    private bool IsLayoutDrifted(Vector2 canvasSize, float width)
    {
        if (mainMenuFrame == null || editObjectsFrame == null) return false;

        float availableHeight = ResolveAvailableHeight(canvasSize);
        float editHeight = ClampEditObjectsHeight(availableHeight, availableHeight * editObjectsHeightFraction);
        float mainHeight = availableHeight - editHeight;

        // The header is checked without its height, matching ApplyHeaderRect; the divider and the
        // side handle are not checked.
        return IsTopLeftRectDrifted(headerRoot, leftMargin, topMargin, width)
            || IsTopLeftRectDrifted(mainMenuFrame, leftMargin, topMargin, width, mainHeight, true)
            || IsTopLeftRectDrifted(editObjectsFrame, leftMargin, topMargin + mainHeight + gap, width, editHeight, true);
    }

    private static bool IsTopLeftRectDrifted(RectTransform rect, float left, float top, float width, float height = 0f, bool compareHeight = false)
    {
        if (rect == null) return false;
        // The y check adds top because frames are placed at -top below the top anchor.
        return Mathf.Abs(rect.anchoredPosition.x - left) > 0.25f
            || Mathf.Abs(rect.anchoredPosition.y + top) > 0.25f
            || Mathf.Abs(rect.sizeDelta.x - width) > 0.25f
            || (compareHeight && Mathf.Abs(rect.sizeDelta.y - height) > 0.25f);
    }

    private void ApplyEditObjectsRightResizeHandle(float width, float editHeight)
    {
        if (editObjectsResizeHandle == null) return;

        // Below minEditObjectsResizeHandleVisibleHeight the handle is deactivated and left where
        // it was.
        bool shouldShow = editHeight >= minEditObjectsResizeHandleVisibleHeight;
        if (editObjectsResizeHandle.gameObject.activeSelf != shouldShow)
        {
            editObjectsResizeHandle.gameObject.SetActive(shouldShow);
        }

        if (!shouldShow) return;

        editObjectsResizeHandle.anchorMin = new Vector2(0f, 1f);
        editObjectsResizeHandle.anchorMax = new Vector2(0f, 1f);
        editObjectsResizeHandle.pivot = new Vector2(0.5f, 0.5f);
        // With a centered pivot, the handle sits 4 units right of the frames' right edge at the
        // vertical middle of the edit frame. Its height is editHeight minus 24, but at least 24.
        editObjectsResizeHandle.anchoredPosition = new Vector2(
            leftMargin + width + 4f,
            -(topMargin + ResolveMainHeightForHandle(editHeight) + gap + editHeight * 0.5f));
        editObjectsResizeHandle.sizeDelta = new Vector2(6f, Mathf.Max(24f, editHeight - 24f));
    }

    private float ResolveMainHeightForHandle(float editHeight)
    {
        // Recomputes the main height from the current canvas size instead of taking it from the
        // caller.
        Vector2 canvasSize = ResolveCanvasSize();
        float availableHeight = ResolveAvailableHeight(canvasSize);
        return Mathf.Max(0f, availableHeight - editHeight);
    }

    private static void Rebuild(RectTransform rect)
    {
        if (rect == null) return;
        LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
    }

    private bool ShouldSkipForWorldSpaceCanvas()
    {
        // Only a Canvas on this same object is checked; for a world-space canvas the controller
        // does nothing.
        Canvas canvas = GetComponent<Canvas>();
        return canvas != null && canvas.renderMode == RenderMode.WorldSpace;
    }
}
