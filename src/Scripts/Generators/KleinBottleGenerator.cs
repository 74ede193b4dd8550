/*
 * Builds a Klein bottle under this object as child objects: a wireframe of LineRenderer rings, a
 * single triangle mesh, or both, all sampled from the same parametric function and multiplied by
 * scale. Start calls EnsureGenerated, which rebuilds only when HasGeneratedBottle finds the
 * children missing or incomplete, while Generate always clears and rebuilds. The rings list and
 * surfaceObject are the shared state: Generate fills them, Update animates them and Clear destroys
 * them. Missing materials are created on first use and stored back into the public material
 * fields, so later builds reuse them.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// 克莱因瓶生成器。
/// 以参数化方式生成克莱因瓶的线框环与曲面网格。
/// </summary>
public class KleinBottleGenerator : MonoBehaviour
{
    /// <summary>
    /// uSegments and vSegments are raised to at least 8 by EnsureGenerated, Generate and
    /// OnValidate; uSegments sets the number of u rings and the point count of every v ring, and
    /// vSegments the reverse.
    /// </summary>
    [Header("Klein Bottle Settings")]
    public int uSegments = 64;
    public int vSegments = 28;
    public float scale = 0.12f;
    public float lineWidth = 0.018f;
    /// <summary>
    /// Feeds both numCapVertices and numCornerVertices of every ring, rounding line ends and
    /// joints.
    /// </summary>
    [Range(0, 8)]
    public int roundedLineSegments = 6;
    public bool generateWireframe = true;
    public bool generateSurface = true;
    public Color wireColor = new Color(0.60f, 0.88f, 1f, 0.95f);
    /// <summary>
    /// An alpha below 0.999 makes the material built by ResolveSurfaceMaterial transparent.
    /// </summary>
    public Color surfaceColor = new Color(0.08f, 0.55f, 0.72f, 0.62f);

    [Header("Animation")]
    public bool rotate;
    public bool enableFlowMotion;
    public float rotationSpeed = 15f;
    public float flowSpeed = 1f;
    /// <summary>
    /// Peak yaw in degrees that ApplyFlowMotion gives each ring.
    /// </summary>
    public float flowWaveDegrees = 24f;

    /// <summary>
    /// When left empty, the resolve methods create these materials and keep them here, so every
    /// ring and later rebuild shares one instance.
    /// </summary>
    public Material lineMaterial;
    public Material surfaceMaterial;

    /// <summary>
    /// Holds the u rings first, then the v rings; ApplyFlowMotion uses each list index as a phase
    /// offset.
    /// </summary>
    private readonly List<GameObject> rings = new List<GameObject>();
    private GameObject surfaceObject;

    private void Start()
    {
        EnsureGenerated();
    }

    public void EnsureGenerated()
    {
        // The clamped values are written back to the fields, so the inspector shows what is
        // actually built.
        uSegments = Mathf.Max(8, uSegments);
        vSegments = Mathf.Max(8, vSegments);

        // Skips the rebuild when the existing children already match the current settings.
        if (HasGeneratedBottle())
        {
            return;
        }

        Generate();
    }

    private void Update()
    {
        if (rotate)
        {
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.Self);
        }

        if (enableFlowMotion)
        {
            // A negative flowSpeed is treated as zero, which freezes the phase at 0 and leaves the
            // rings at fixed offset angles.
            ApplyFlowMotion(Time.time * Mathf.Max(0.0f, flowSpeed));
            return;
        }

        // Runs every frame while flow motion is off, undoing any brightness pulse left on the
        // shared surface material.
        RestoreSurfaceColor();
    }

    [ContextMenu("Generate")]
    public void Generate()
    {
        uSegments = Mathf.Max(8, uSegments);
        vSegments = Mathf.Max(8, vSegments);
        // Clearing first keeps repeated calls from stacking duplicate children.
        Clear();
        int uCount = Mathf.Max(8, uSegments);
        int vCount = Mathf.Max(8, vSegments);

        if (generateWireframe)
        {
            // 参数化克莱因瓶，方便在教学场景中直接查看。
            for (int i = 0; i < uCount; i++)
            {
                float u0 = (i / (float)uCount) * Mathf.PI * 2f;
                // Each u ring has vCount points with v in [0, 2π); the point at 2π is left out
                // because the looped line closes back onto v = 0.
                AddRing($"Klein_U_{i}", vCount, v =>
                {
                    float v0 = (v / (float)vCount) * Mathf.PI * 2f;
                    return SampleKlein(u0, v0);
                });
            }

            for (int j = 0; j < vCount; j++)
            {
                float v0 = (j / (float)vCount) * Mathf.PI * 2f;
                // A v ring takes uCount + 1 points so it reaches u = 2π, where the surface does
                // not meet its start: at v = 0 the unscaled ring begins at (4, 0, 0) and ends at
                // (2, 0, 0).
                AddRing($"Klein_V_{j}", uCount + 1, u =>
                {
                    float u0 = (u / (float)uCount) * Mathf.PI * 2f;
                    return SampleKlein(u0, v0);
                });
                // AddRing always enables looping, so it is turned off here to avoid a closing
                // chord between the two unequal ends.
                rings[rings.Count - 1].GetComponent<LineRenderer>().loop = false;
            }
        }

        if (generateSurface)
        {
            GenerateSurfaceMesh(uCount, vCount);
        }
    }

    private bool HasGeneratedBottle()
    {
        int uCount = Mathf.Max(8, uSegments);
        int vCount = Mathf.Max(8, vSegments);

        if (generateWireframe)
        {
            // Matches the u rings plus v rings added by Generate.
            int expectedRings = uCount + vCount;
            if (rings == null || rings.Count != expectedRings)
            {
                return false;
            }

            for (int i = 0; i < rings.Count; i++)
            {
                GameObject ring = rings[i];
                LineRenderer line = ring != null ? ring.GetComponent<LineRenderer>() : null;
                if (line == null || line.positionCount < 8)
                {
                    return false;
                }
            }
        }

        if (generateSurface)
        {
            MeshFilter meshFilter = surfaceObject != null ? surfaceObject.GetComponent<MeshFilter>() : null;
            if (meshFilter == null || meshFilter.sharedMesh == null || meshFilter.sharedMesh.vertexCount == 0)
            {
                return false;
            }
        }

        // With both flags off this returns false, so EnsureGenerated calls Generate, which only
        // clears.
        return generateWireframe || generateSurface;
    }

    /// <summary>
    /// The sampler maps a point index to an unscaled position; scale is applied here.
    /// </summary>
    private void AddRing(string name, int segments, System.Func<int, Vector3> sampler)
    {
        GameObject ringObj = new GameObject(name);
        ringObj.transform.SetParent(transform, false);
        ringObj.AddComponent<VisualOverrideExempt>().reason = "Edge color channel";

        LineRenderer lr = ringObj.AddComponent<LineRenderer>();
        // Positions stay local, so rotating this object or a ring's localRotation moves the lines
        // with it.
        lr.useWorldSpace = false;
        lr.loop = true;
        lr.positionCount = segments;
        lr.widthMultiplier = lineWidth;
        lr.numCapVertices = roundedLineSegments;
        lr.numCornerVertices = roundedLineSegments;
        lr.sharedMaterial = ResolveLineMaterial();
        lr.startColor = wireColor;
        lr.endColor = wireColor;

        for (int i = 0; i < segments; i++)
        {
            Vector3 pos = sampler.Invoke(i) * scale;
            lr.SetPosition(i, pos);
        }

        rings.Add(ringObj);
    }

    private void GenerateSurfaceMesh(int uCount, int vCount)
    {
        surfaceObject = new GameObject("Klein_Surface");
        surfaceObject.transform.SetParent(transform, false);

        MeshFilter meshFilter = surfaceObject.AddComponent<MeshFilter>();
        MeshRenderer meshRenderer = surfaceObject.AddComponent<MeshRenderer>();
        surfaceObject.AddComponent<VisualOverrideExempt>().reason = "Klein surface coloring";

        // The grid has uCount + 1 columns so the last column has u = 1 in its UVs, while v wraps
        // by modulo instead; with 64 by 28 segments this gives 1820 vertices and 10752 triangle
        // indices.
        int vertexCount = (uCount + 1) * vCount;
        Vector3[] vertices = new Vector3[vertexCount];
        Vector2[] uvs = new Vector2[vertexCount];
        int indexCount = uCount * vCount * 6;
        int[] triangles = new int[indexCount];

        for (int i = 0; i <= uCount; i++)
        {
            float u01 = i / (float)uCount;
            float u0 = u01 * Mathf.PI * 2f;

            for (int j = 0; j < vCount; j++)
            {
                float v01 = j / (float)vCount;
                float v0 = v01 * Mathf.PI * 2f;
                // Index is the local function defined at the end of this method.
                int index = Index(i, j);
                vertices[index] = SampleKlein(u0, v0) * scale;
                uvs[index] = new Vector2(u01, v01);
            }
        }

        int tri = 0;
        for (int i = 0; i < uCount; i++)
        {
            int i1 = i + 1;
            for (int j = 0; j < vCount; j++)
            {
                // Wrapping j1 joins the last row of each strip back to the first.
                int j1 = (j + 1) % vCount;

                // Each grid cell a, b, c, d is split into triangles abc and acd.
                int a = Index(i, j);
                int b = Index(i1, j);
                int c = Index(i1, j1);
                int d = Index(i, j1);

                triangles[tri++] = a;
                triangles[tri++] = b;
                triangles[tri++] = c;

                triangles[tri++] = a;
                triangles[tri++] = c;
                triangles[tri++] = d;
            }
        }

        Mesh mesh = new Mesh
        {
            name = "KleinSurfaceMesh"
        };
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.uv = uvs;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        meshFilter.sharedMesh = mesh;
        meshRenderer.sharedMaterial = ResolveSurfaceMaterial();

        // Column-major layout: each u column holds vCount consecutive vertices.
        int Index(int x, int y)
        {
            return x * vCount + y;
        }
    }

    private Material ResolveLineMaterial()
    {
        if (lineMaterial != null)
        {
            return lineMaterial;
        }

        // Shader names are tried in order; the first one found wins.
        Shader shader = ResolveShader("Sprites/Default", "Universal Render Pipeline/Unlit", "Unlit/Color", "Standard");
        lineMaterial = new Material(shader);
        ApplyMaterialColor(lineMaterial, wireColor);
        // Culling is turned off when the shader exposes _Cull, so both faces of the line strips
        // are drawn.
        if (lineMaterial.HasProperty("_Cull"))
        {
            lineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        }
        return lineMaterial;
    }

    private Material ResolveSurfaceMaterial()
    {
        if (surfaceMaterial != null)
        {
            return surfaceMaterial;
        }

        Shader shader = ResolveShader("Universal Render Pipeline/Unlit", "Universal Render Pipeline/Lit", "Standard", "Sprites/Default", "Unlit/Color");
        surfaceMaterial = new Material(shader);
        ApplyMaterialColor(surfaceMaterial, surfaceColor);
        ConfigureSurfaceMaterial(surfaceMaterial, surfaceColor.a < 0.999f);
        return surfaceMaterial;
    }

    /// <summary>
    /// Returns the first shader found among names, else the first found from a fixed fallback list,
    /// or null if none of those exist.
    /// </summary>
    private static Shader ResolveShader(params string[] names)
    {
        for (int i = 0; i < names.Length; i++)
        {
            Shader shader = Shader.Find(names[i]);
            if (shader != null)
            {
                return shader;
            }
        }

        Shader fallback = Shader.Find("Sprites/Default");
        if (fallback == null)
        {
            fallback = Shader.Find("Unlit/Color");
        }
        if (fallback == null)
        {
            fallback = Shader.Find("Standard");
        }
        if (fallback == null)
        {
            fallback = Shader.Find("Hidden/InternalErrorShader");
        }
        return fallback;
    }

    /// <summary>
    /// Sets whichever of _Color and _BaseColor the shader has, covering both built-in and URP color
    /// property names.
    /// </summary>
    private static void ApplyMaterialColor(Material material, Color color)
    {
        if (material == null)
        {
            return;
        }

        if (material.HasProperty("_Color"))
        {
            material.color = color;
        }
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }
    }

    /// <summary>
    /// Culling is turned off in all cases because the Klein bottle shows both of its faces; the
    /// remaining steps only run for transparency.
    /// </summary>
    private static void ConfigureSurfaceMaterial(Material material, bool transparent)
    {
        if (material == null)
        {
            return;
        }

        if (material.HasProperty("_Cull"))
        {
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        }

        if (!transparent)
        {
            return;
        }

        // Transparent setup: no depth writes, standard alpha blending, the URP _Surface flag set
        // to transparent, matching keywords, and render queue 3000.
        if (material.HasProperty("_ZWrite"))
        {
            material.SetInt("_ZWrite", 0);
        }
        if (material.HasProperty("_SrcBlend"))
        {
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        }
        if (material.HasProperty("_DstBlend"))
        {
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        }
        if (material.HasProperty("_Surface"))
        {
            material.SetFloat("_Surface", 1f);
        }

        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.renderQueue = 3000;
    }

    /// <summary>
    /// Each ring is yawed about its local y axis by a sine wave shifted 0.19 rad per index; at
    /// flowPhase π/2 ring 0 turns the full flowWaveDegrees, 24 by default. The surface mesh itself
    /// is not rotated.
    /// </summary>
    private void ApplyFlowMotion(float flowPhase)
    {
        for (int i = 0; i < rings.Count; i++)
        {
            GameObject ring = rings[i];
            if (ring == null)
            {
                continue;
            }

            float yaw = Mathf.Sin(flowPhase + i * 0.19f) * flowWaveDegrees;
            ring.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        if (surfaceObject != null)
        {
            MeshRenderer renderer = surfaceObject.GetComponent<MeshRenderer>();
            if (renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty("_Color"))
            {
                Color mixed = surfaceColor;
                // Brightness swings between 0.68 and 1.0 times surfaceColor's RGB, leaving alpha
                // unchanged; writing to sharedMaterial changes every renderer that uses that
                // material.
                float pulse = 0.84f + 0.16f * Mathf.Sin(flowPhase * 0.8f);
                mixed.r *= pulse;
                mixed.g *= pulse;
                mixed.b *= pulse;
                renderer.sharedMaterial.color = mixed;
            }
        }
    }

    private void RestoreSurfaceColor()
    {
        if (surfaceObject == null)
        {
            return;
        }

        MeshRenderer renderer = surfaceObject.GetComponent<MeshRenderer>();
        if (renderer == null || renderer.sharedMaterial == null)
        {
            return;
        }

        // Only the color is reset; ring rotations set by flow motion stay where they were.
        ApplyMaterialColor(renderer.sharedMaterial, surfaceColor);
    }

    /// <summary>
    /// The parametrization switches formula at u = π; y is shared by both halves. At u = 0, v = 0
    /// it yields (4, 0, 0) and at u = π/2, v = 0 it yields (0, 0, -10), before scale.
    /// </summary>
    private Vector3 SampleKlein(float u, float v)
    {
        float cu = Mathf.Cos(u);
        float su = Mathf.Sin(u);
        float cv = Mathf.Cos(v);
        float sv = Mathf.Sin(v);

        float x;
        float z;
        if (u < Mathf.PI)
        {
            x = 3f * cu * (1f + su) + (2f * (1f - 0.5f * cu) * cu * cv);
            z = -8f * su - (2f * (1f - 0.5f * cu) * su * cv);
        }
        else
        {
            // Cos(v + π) equals -cos v, so this half lacks the cos u factor of the first half's v
            // term, and its z term has no v part at all.
            x = 3f * cu * (1f + su) + (2f * (1f - 0.5f * cu) * Mathf.Cos(v + Mathf.PI));
            z = -8f * su;
        }

        float y = 2f * (1f - 0.5f * cu) * sv;
        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Destroy is deferred and only allowed in play mode, so edit mode uses DestroyImmediate. The
    /// generated mesh is destroyed separately because destroying its GameObject does not free a
    /// mesh created with new Mesh. Materials are kept for reuse.
    /// </summary>
    private void Clear()
    {
        for (int i = 0; i < rings.Count; i++)
        {
            if (rings[i] != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(rings[i]);
                }
                else
                {
                    DestroyImmediate(rings[i]);
                }
            }
        }

        if (surfaceObject != null)
        {
            MeshFilter surfaceFilter = surfaceObject.GetComponent<MeshFilter>();
            if (surfaceFilter != null && surfaceFilter.sharedMesh != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(surfaceFilter.sharedMesh);
                }
                else
                {
                    DestroyImmediate(surfaceFilter.sharedMesh);
                }
            }

            if (Application.isPlaying)
            {
                Destroy(surfaceObject);
            }
            else
            {
                DestroyImmediate(surfaceObject);
            }
        }

        // The list and reference are reset even where Destroy is still pending, so
        // HasGeneratedBottle sees no bottle.
        rings.Clear();
        surfaceObject = null;
    }

    private void OnDestroy()
    {
        Clear();
    }

    /// <summary>
    /// Only clamps inspector values; nothing is rebuilt until EnsureGenerated or Generate runs.
    /// </summary>
    private void OnValidate()
    {
        if (uSegments < 8)
        {
            uSegments = 8;
        }
        if (vSegments < 8)
        {
            vSegments = 8;
        }
        if (lineWidth < 0.001f)
        {
            lineWidth = 0.001f;
        }
        if (scale < 0.01f)
        {
            scale = 0.01f;
        }
    }
}
