// Stand-in for Unity's UnityEngine.UI graphics and layout components (not Unity): they hold their values;
// a dirty Graphic builds its vertices through OnPopulateMesh when the canvases update. Nothing is drawn and
// layout groups do not move their children.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow
    }

    public enum VerticalWrapMode
    {
        Truncate,
        Overflow
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector2 uv0;
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        private readonly List<UIVertex> verts = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => verts.Count;

        public void Clear()
        {
            verts.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Graphic()
        {
            StandIn.Host.OnReset(dirtyGraphics.Clear);
        }

        private static readonly HashSet<Graphic> dirtyGraphics = new HashSet<Graphic>();
        private static readonly VertexHelper sharedVertexHelper = new VertexHelper();

        [SerializeField] private Color m_Color = Color.white;
        private RectTransform m_RectTransform;

        public bool raycastTarget { get; set; } = true;

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                if (m_Color != value)
                {
                    m_Color = value;
                    SetVerticesDirty();
                }
            }
        }

        public RectTransform rectTransform => m_RectTransform != null ? m_RectTransform : (m_RectTransform = transform as RectTransform);

        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer renderer = GetComponent<CanvasRenderer>();
                return renderer != null ? renderer : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        protected override void OnEnable()
        {
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            dirtyGraphics.Remove(this);
        }

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
        }

        public virtual void SetVerticesDirty()
        {
            if (IsActive())
            {
                dirtyGraphics.Add(this);
                CanvasUpdate.Ensure();
            }
        }

        /// <summary>
        /// Image and Text inherit this single rectangle of two triangles here. Unity builds sprite
        /// geometry for images and glyph quads for text.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector2(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector2(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector2(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector2(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        // Canvas update: every dirty, still active Graphic fills its vertices once.
        internal static void RebuildDirty()
        {
            var pending = new List<Graphic>(dirtyGraphics);
            dirtyGraphics.Clear();
            foreach (Graphic graphic in pending)
            {
                if (graphic != null && graphic.IsActive())
                {
                    sharedVertexHelper.Clear();
                    graphic.OnPopulateMesh(sharedVertexHelper);
                }
            }
        }
    }

    // Unity rebuilds dirty graphics after every LateUpdate of the frame; this hidden behaviour runs last.
    [DefaultExecutionOrder(int.MaxValue)]
    internal sealed class CanvasUpdate : MonoBehaviour
    {
        private static CanvasUpdate instance;

        internal static void Ensure()
        {
            if (instance == null)
            {
                var go = new GameObject("UI Canvas Update");
                go.hideFlags = HideFlags.HideAndDontSave;
                instance = go.AddComponent<CanvasUpdate>();
            }
        }

        private void LateUpdate()
        {
            Canvas.ForceUpdateCanvases();
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Setting the sprite here marks nothing dirty. Unity's Image marks itself for rebuild when
        /// the sprite changes.
        /// </summary>
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        private string m_Text = string.Empty;

        /// <summary>
        /// Changing the font, size, style, alignment or overflow here marks nothing dirty; only
        /// text and color do. Unity's Text rebuilds when any of these change.
        /// </summary>
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? string.Empty;
                if (m_Text != value)
                {
                    m_Text = value;
                    SetVerticesDirty();
                }
            }
        }
    }

    public class RectMask2D : UIBehaviour { }

    public abstract class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    /// <summary>
    /// This stub only holds the two values. Unity's CanvasScaler also sets the canvas scale factor
    /// and pixels per unit every frame.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        public override Camera eventCamera
        {
            get
            {
                // A ScreenSpaceCamera canvas with no world camera falls back to Camera.main here.
                // Unity's GraphicRaycaster returns null for that case, as it does for overlay
                // canvases.
                Canvas canvas = GetComponent<Canvas>();
                if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    return null;
                }
                return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
            }
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    // Layout is not computed here: rebuild requests have nothing to move.
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
