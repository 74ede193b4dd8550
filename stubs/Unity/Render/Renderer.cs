// Stand-in for Unity's renderers (not Unity): materials, bounds and line/trail data; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1
    }

    public class Renderer : Component
    {
        private Material[] materialArray = new Material[0];
        private Material instance;
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => materialArray.Length > 0 ? materialArray[0] : null;
            set
            {
                if (materialArray.Length == 0)
                {
                    materialArray = new Material[1];
                }

                materialArray[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materialArray.Clone();
            set => materialArray = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // Reading .material gives this renderer its own copy of the shared material, made once.
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared != null && shared != instance)
                {
                    instance = new Material(shared) { name = shared.name + " (Instance)" };
                    sharedMaterial = instance;
                }

                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        /// <summary>
        /// A zero-size box at the object's position in this stub, which is also what skinned and
        /// particle renderers get; Unity gives the box around what the renderer draws.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.colors.Clear();
            foreach (KeyValuePair<string, Color> pair in properties.colors)
            {
                dest.colors[pair.Key] = pair.Value;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock source)
        {
            properties.colors.Clear();
            foreach (KeyValuePair<string, Color> pair in source.colors)
            {
                properties.colors[pair.Key] = pair.Value;
            }
        }

        internal static Bounds TransformBounds(Matrix4x4 m, Bounds local)
        {
            Vector3 e = local.extents;
            Vector3 extents = new Vector3(
                Mathf.Abs(m[0, 0]) * e.x + Mathf.Abs(m[0, 1]) * e.y + Mathf.Abs(m[0, 2]) * e.z,
                Mathf.Abs(m[1, 0]) * e.x + Mathf.Abs(m[1, 1]) * e.y + Mathf.Abs(m[1, 2]) * e.z,
                Mathf.Abs(m[2, 0]) * e.x + Mathf.Abs(m[2, 1]) * e.y + Mathf.Abs(m[2, 2]) * e.z);
            return new Bounds(m.MultiplyPoint3x4(local.center), extents * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null
                    ? TransformBounds(transform.localToWorldMatrix, filter.sharedMesh.bounds)
                    : base.bounds;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        private Color start = Color.white;
        private Color end = Color.white;
        private Gradient gradient;

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public float startWidth
        {
            get => widthCurve.Evaluate(0f);
            set => widthCurve = AnimationCurve.Linear(0f, value, 1f, endWidth);
        }

        public float endWidth
        {
            get => widthCurve.Evaluate(1f);
            set => widthCurve = AnimationCurve.Linear(0f, startWidth, 1f, value);
        }

        public Color startColor
        {
            get => start;
            set
            {
                start = value;
                gradient = null;
            }
        }

        public Color endColor
        {
            get => end;
            set
            {
                end = value;
                gradient = null;
            }
        }

        public Gradient colorGradient
        {
            get
            {
                if (gradient == null)
                {
                    gradient = new Gradient();
                    gradient.SetKeys(
                        new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                        new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
                }

                return gradient;
            }
            set
            {
                gradient = value;
                if (value != null)
                {
                    start = value.Evaluate(0f);
                    end = value.Evaluate(1f);
                }
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < points.Length)
            {
                points[index] = position;
            }
        }

        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        }

        public int GetPositions(Vector3[] positions)
        {
            int count = Math.Min(positions.Length, points.Length);
            Array.Copy(points, positions, count);
            return count;
        }

        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0)
                {
                    return base.bounds;
                }

                Bounds result = new Bounds(points[0], Vector3.zero);
                foreach (Vector3 point in points)
                {
                    result.Encapsulate(point);
                }

                return useWorldSpace ? result : TransformBounds(transform.localToWorldMatrix, result);
            }
        }
    }

    public class TrailRenderer : Renderer
    {
        /// <summary>
        /// Only SetPositions and Clear change these points here. Unity adds points as the object
        /// moves while emitting and drops them once they are older than time, so time, emitting,
        /// minVertexDistance and autodestruct have no effect in this stub.
        /// </summary>
        private readonly List<Vector3> points = new List<Vector3>();

        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int positionCount => points.Count;

        public void Clear()
        {
            points.Clear();
        }

        public void SetPositions(Vector3[] positions)
        {
            points.Clear();
            points.AddRange(positions);
        }

        public int GetPositions(Vector3[] positions)
        {
            int count = Math.Min(positions.Length, points.Count);
            points.CopyTo(0, positions, 0, count);
            return count;
        }
    }
}
