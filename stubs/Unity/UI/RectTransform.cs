// Stand-in for Unity's RectTransform, Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility (not Unity):
// a rect computed from anchors, pivot and size against the parent's rect (a root screen-space canvas takes the
// Screen size), kept in step with the Transform's local position so world maths and screen points agree.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_AnchoredPosition;

        // The parent and local position last written from the anchored position; a difference means the
        // Transform was moved or re-parented directly since.
        private Transform m_SyncParent;
        private Vector3 m_SyncLocal;

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set { Change(() => m_AnchorMin = value); }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set { Change(() => m_AnchorMax = value); }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set { Change(() => m_Pivot = value); }
        }

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set { Change(() => m_SizeDelta = value); }
        }

        public Vector2 anchoredPosition
        {
            get { Sync(); return m_AnchoredPosition; }
            set { Change(() => m_AnchoredPosition = value); }
        }

        public Vector3 anchoredPosition3D
        {
            get
            {
                Vector2 a = anchoredPosition;
                return new Vector3(a.x, a.y, localPosition.z);
            }
            set
            {
                Vector3 p = localPosition;
                localPosition = new Vector3(p.x, p.y, value.z);
                anchoredPosition = new Vector2(value.x, value.y);
            }
        }

        public Vector2 offsetMin
        {
            get
            {
                Vector2 a = anchoredPosition;
                Vector2 s = sizeDelta;
                return new Vector2(a.x - s.x * m_Pivot.x, a.y - s.y * m_Pivot.y);
            }
            set
            {
                Vector2 offset = value - offsetMin;
                Change(() =>
                {
                    m_SizeDelta -= offset;
                    m_AnchoredPosition += new Vector2(offset.x * (1f - m_Pivot.x), offset.y * (1f - m_Pivot.y));
                });
            }
        }

        public Vector2 offsetMax
        {
            get
            {
                Vector2 a = anchoredPosition;
                Vector2 s = sizeDelta;
                return new Vector2(a.x + s.x * (1f - m_Pivot.x), a.y + s.y * (1f - m_Pivot.y));
            }
            set
            {
                Vector2 offset = value - offsetMax;
                Change(() =>
                {
                    m_SizeDelta += offset;
                    m_AnchoredPosition += new Vector2(offset.x * m_Pivot.x, offset.y * m_Pivot.y);
                });
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 parentSize = ParentRect().size;
                float w = parentSize.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x;
                float h = parentSize.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentRect().size;
            Change(() =>
            {
                if (axis == Axis.Horizontal)
                {
                    m_SizeDelta.x = size - parentSize.x * (m_AnchorMax.x - m_AnchorMin.x);
                }
                else
                {
                    m_SizeDelta.y = size - parentSize.y * (m_AnchorMax.y - m_AnchorMin.y);
                }
            });
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            SyncUpward();
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
            }
        }

        private Rect ParentRect()
        {
            if (parent is RectTransform parentRect)
            {
                return parentRect.rect;
            }
            Canvas canvas = GetComponent<Canvas>();
            if (canvas != null && canvas.renderMode != RenderMode.WorldSpace)
            {
                canvas.DriveRootRect(this);
            }
            return new Rect(0f, 0f, 0f, 0f);
        }

        // Where the pivot sits in the parent's space when the anchored position is zero.
        private Vector2 AnchorReference()
        {
            Rect p = ParentRect();
            return new Vector2(
                p.xMin + p.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                p.yMin + p.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
        }

        // Takes in a move made through the Transform (position set or new parent keeping the world position);
        // after a plain re-parenting it places the pivot again from the anchored position.
        internal void Sync()
        {
            Vector3 local = localPosition;
            if (local != m_SyncLocal)
            {
                Vector2 reference = AnchorReference();
                m_AnchoredPosition = new Vector2(local.x - reference.x, local.y - reference.y);
                m_SyncParent = parent;
                m_SyncLocal = local;
            }
            else if (parent != m_SyncParent)
            {
                WriteLocalPosition();
            }
        }

        internal void SyncUpward()
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                (t as RectTransform)?.Sync();
            }
        }

        private void WriteLocalPosition()
        {
            Vector2 reference = AnchorReference();
            Vector3 local = localPosition;
            local = new Vector3(m_AnchoredPosition.x + reference.x, m_AnchoredPosition.y + reference.y, local.z);
            localPosition = local;
            m_SyncParent = parent;
            m_SyncLocal = local;
        }

        // Applies a change to this rect's values, keeping the anchored positions of this rect and of every rect
        // below it, and tells the components of each rect whose size changed.
        private void Change(System.Action change)
        {
            var below = new List<RectTransform>();
            CollectBelow(this, below);
            var sizes = new Vector2[below.Count];
            for (int i = 0; i < below.Count; i++)
            {
                sizes[i] = below[i].rect.size;
            }

            change();
            for (int i = 0; i < below.Count; i++)
            {
                below[i].WriteLocalPosition();
            }
            for (int i = 0; i < below.Count; i++)
            {
                if (below[i].rect.size != sizes[i])
                {
                    below[i].SendDimensionsChanged();
                }
            }
        }

        private static void CollectBelow(RectTransform rt, List<RectTransform> list)
        {
            rt.Sync();
            list.Add(rt);
            for (int i = 0; i < rt.childCount; i++)
            {
                if (rt.GetChild(i) is RectTransform child)
                {
                    CollectBelow(child, list);
                }
            }
        }

        private static readonly Dictionary<System.Type, MethodInfo> dimensionsMessages = new Dictionary<System.Type, MethodInfo>();

        private void SendDimensionsChanged()
        {
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                if (behaviour != null && behaviour.isActiveAndEnabled)
                {
                    StandIn.Engine.Send(behaviour, DimensionsMessage(behaviour.GetType()));
                }
            }
        }

        private static MethodInfo DimensionsMessage(System.Type behaviourType)
        {
            if (!dimensionsMessages.TryGetValue(behaviourType, out MethodInfo method))
            {
                for (System.Type type = behaviourType; method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    method = type.GetMethod("OnRectTransformDimensionsChange",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                }
                dimensionsMessages[behaviourType] = method;
            }
            return method;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        private float m_ScaleFactor = 1f;
        private bool driving;

        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }

        public RenderMode renderMode
        {
            get { return m_RenderMode; }
            set { m_RenderMode = value; Drive(); }
        }

        public float scaleFactor
        {
            get { return m_ScaleFactor; }
            set { m_ScaleFactor = Mathf.Max(0.0001f, value); Drive(); }
        }

        private void Drive()
        {
            if (transform is RectTransform rt && rt.parent == null && m_RenderMode != RenderMode.WorldSpace)
            {
                DriveRootRect(rt);
            }
        }

        // A root screen-space canvas covers the screen: its size is the Screen size over the scale factor,
        // its pivot at the screen's centre, so a world point on it is a screen pixel.
        internal void DriveRootRect(RectTransform rt)
        {
            if (driving)
            {
                return;
            }
            driving = true;
            var size = new Vector2(Screen.width / m_ScaleFactor, Screen.height / m_ScaleFactor);
            var scale = new Vector3(m_ScaleFactor, m_ScaleFactor, m_ScaleFactor);
            // In Unity, a Screen Space - Camera canvas with a worldCamera is placed in front of
            // that camera at its plane distance. Here every non-world root canvas is driven like
            // an overlay at screen-pixel coordinates, and worldCamera is never read.
            var center = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            if (rt.anchorMin != Vector2.zero || rt.anchorMax != Vector2.zero || rt.sizeDelta != size || rt.pivot != new Vector2(0.5f, 0.5f))
            {
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.zero;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = size;
            }
            if (rt.localPosition != center || rt.localScale != scale || rt.localRotation != Quaternion.identity)
            {
                rt.localPosition = center;
                rt.localRotation = Quaternion.identity;
                rt.localScale = scale;
                rt.Sync();
            }
            driving = false;
        }

        /// <summary>
        /// Unity raises Canvas.willRenderCanvases here, which its canvas update registry uses to
        /// rebuild layouts and graphics. This stub has no such event and calls Graphic.RebuildDirty
        /// instead.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
            Graphic.RebuildDirty();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    /// <summary>
    /// An empty component in this stub. Unity's CanvasRenderer holds the mesh, colour, materials
    /// and clipping that a Graphic hands it to draw.
    /// </summary>
    public sealed class CanvasRenderer : Component { }

    public static class RectTransformUtility
    {
        private static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null)
            {
                return cam.ScreenPointToRay(screenPos);
            }
            return new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
        }

        /// <summary>
        /// Private here, though Unity's RectTransformUtility exposes
        /// ScreenPointToWorldPointInRectangle publicly.
        /// </summary>
        private static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Ray ray = ScreenPointToRay(cam, screenPoint);
            rect.SyncUpward();
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float distance))
            {
                return false;
            }
            worldPoint = ray.origin + ray.direction * distance;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 worldPoint))
            {
                return false;
            }
            Vector3 local = rect.InverseTransformPoint(worldPoint);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null)
            {
                return new Vector2(worldPoint.x, worldPoint.y);
            }
            Vector3 screen = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(screen.x, screen.y);
        }

        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var corners = new Vector3[4];
            bool any = false;
            Vector3 min = Vector3.zero;
            Vector3 max = Vector3.zero;
            foreach (RectTransform rt in child.GetComponentsInChildren<RectTransform>(false))
            {
                rt.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    Vector3 p = root.InverseTransformPoint(corner);
                    min = any ? Vector3.Min(min, p) : p;
                    max = any ? Vector3.Max(max, p) : p;
                    any = true;
                }
            }
            var bounds = new Bounds(min, Vector3.zero);
            bounds.Encapsulate(max);
            return bounds;
        }
    }
}
