/*
 * A corner grip drawn as a UI Graphic that passes pointer down, drag and up to the panel
 * controller's begin, resize and end methods. When no controller is assigned, each event does
 * nothing. The mesh is rebuilt from the current rect: a filled triangle over the lower-right half,
 * with three white diagonal strokes on top.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public sealed class ShapeAutomationPanelResizeHandle : Graphic, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    public ShapeAutomationPanelController panelController;
    public Color handleColor = new Color(0f, 0.478f, 1f, 0.72f);

    public void OnPointerDown(PointerEventData eventData)
    {
        panelController?.BeginResizePanel(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        panelController?.ResizePanel(eventData);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        panelController?.EndResizePanel();
    }

    /// <summary>
    /// The triangle's corners are bottom-right, top-right and bottom-left. Each stroke runs from 4
    /// units above the bottom edge to 4 units inside the right edge, at offsets of 8, 18 and 28.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect rect = rectTransform.rect;
        AddTriangle(vh, new Vector2(rect.xMax, rect.yMin), new Vector2(rect.xMax, rect.yMax), new Vector2(rect.xMin, rect.yMin), handleColor);
        AddLine(vh, new Vector2(rect.xMax - 8f, rect.yMin + 4f), new Vector2(rect.xMax - 4f, rect.yMin + 8f), 2f, Color.white);
        AddLine(vh, new Vector2(rect.xMax - 18f, rect.yMin + 4f), new Vector2(rect.xMax - 4f, rect.yMin + 18f), 2f, Color.white);
        AddLine(vh, new Vector2(rect.xMax - 28f, rect.yMin + 4f), new Vector2(rect.xMax - 4f, rect.yMin + 28f), 2f, Color.white);
    }

    private static void AddTriangle(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Color color)
    {
        int start = vh.currentVertCount;
        vh.AddVert(a, color, Vector2.zero);
        vh.AddVert(b, color, Vector2.zero);
        vh.AddVert(c, color, Vector2.zero);
        vh.AddTriangle(start, start + 1, start + 2);
    }

    /// <summary>
    /// The segment is widened into a quad by moving its ends half the thickness along the
    /// perpendicular. For a direction of (4,4) and thickness 2, the offset is about (-0.707,
    /// 0.707). Segments shorter than about 0.01 are skipped, because a zero vector cannot be
    /// normalized.
    /// </summary>
    private static void AddLine(VertexHelper vh, Vector2 a, Vector2 b, float thickness, Color color)
    {
        Vector2 dir = b - a;
        if (dir.sqrMagnitude <= 0.0001f)
            return;

        Vector2 normal = new Vector2(-dir.normalized.y, dir.normalized.x) * (thickness * 0.5f);
        int start = vh.currentVertCount;
        vh.AddVert(a - normal, color, Vector2.zero);
        vh.AddVert(a + normal, color, Vector2.zero);
        vh.AddVert(b + normal, color, Vector2.zero);
        vh.AddVert(b - normal, color, Vector2.zero);
        vh.AddTriangle(start, start + 1, start + 2);
        vh.AddTriangle(start, start + 2, start + 3);
    }
}
