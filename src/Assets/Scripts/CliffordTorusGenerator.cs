/*
 * Builds a torus from many child objects under this object: one looped LineRenderer per angle
 * around the large circle (the wireframe), and one mesh covering the whole surface. Start calls
 * EnsureGenerated, which builds only when the current children don't match the counts, so repeated
 * calls keep existing children. Update can spin the whole object, rock each ring about its local Y
 * axis and pulse the surface colour, or otherwise reset that colour. It can also rebuild
 * everything each frame. The ring list and surface object are the shared state that ClearTorus
 * empties before each build and on destroy. Materials are created on first need and cached in the
 * public material fields.
 */
using UnityEngine;

public class CliffordTorusGenerator : MonoBehaviour
{
    public Material torusMaterial;
    public Material surfaceMaterial;
    [Header("Clifford Torus Settings")]
    public int segments = 160;
    public int circlePoints = 96;
    public float majorRadius = 1.2f;
    public float minorRadius = 0.4f;
    public bool enableRotation = false;
    public float rotationSpeed = 0.4f;
    public float lineWidth = 0.018f;
    /// <summary>
    /// Used for both the cap and the corner vertex counts of every ring's LineRenderer.
    /// </summary>
    [Range(0,8)] public int roundedLineSegments = 6;
    public bool generateWireframe = true;
    public bool generateSurface = true;
    public Color wireColor = new Color(0.68f, 0.94f, 1f, 0.95f);
    public Color surfaceColor = new Color(0.32f, 0.78f, 1f, 0.66f);
    public bool enableFlowMotion = false;
    public float flowSpeed = 1.2f;
    public float flowWaveDegrees = 22f;
    public bool regenerateEachFrame = false; // leave false once generated
    public bool debug = false;

    /// <summary>
    /// Rings in angle order; ApplyFlowMotion uses the list index as each ring's phase offset.
    /// </summary>
    private System.Collections.Generic.List<GameObject> torusRings = new System.Collections.Generic.List<GameObject>();
    private GameObject surfaceObject;

    void Start()
    {
        EnsureGenerated();
    }

    public void EnsureGenerated()
    {
        segments = Mathf.Max(8, segments);
        circlePoints = Mathf.Max(8, circlePoints);
        if (HasGeneratedTorus())
            return;

        GenerateTorus();
    }

    void Update()
    {
        // Transform.Rotate takes degrees, so the default 0.4 turns the object by only 0.4 degrees
        // per second about its local up axis.
        if (enableRotation) transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime);
        if (enableFlowMotion)
        {
            ApplyFlowMotion(Time.time * Mathf.Max(0f, flowSpeed));
        }
        else
        {
            // Runs every frame while flow is off, so the surface colour is reset each frame but
            // ring rotations left by an earlier flow stay as they were.
            RestoreSurfaceColor();
        }
        if (regenerateEachFrame)
        {
            // Clearing first keeps child objects and meshes from piling up, because GenerateTorus
            // appends to torusRings.
            ClearTorus();
            GenerateTorus();
        }
    }

    private void ApplyFlowMotion(float flowPhase)
    {
        for (int i = 0; i < torusRings.Count; i++)
        {
            GameObject ring = torusRings[i];
            if (ring == null) continue;
            // Each ring lags the one before it by 0.22 radians. With flowWaveDegrees 22 at phase
            // 0, ring 0 sits at 0 degrees and ring 1 at about 4.8 degrees. Assigning localRotation
            // replaces the ring's rotation rather than adding to it.
            float wave = Mathf.Sin(flowPhase + i * 0.22f) * flowWaveDegrees;
            ring.transform.localRotation = Quaternion.Euler(0f, wave, 0f);
        }

        if (surfaceObject != null)
        {
            var rr = surfaceObject.GetComponent<MeshRenderer>();
            // Only the _Color property is checked, so a material with only _BaseColor gets no
            // pulse.
            if (rr != null && rr.sharedMaterial != null && rr.sharedMaterial.HasProperty("_Color"))
            {
                Color base01 = surfaceColor;
                // Pulse runs from 0.7 to 1.0 and scales RGB only, keeping alpha. It writes to the
                // shared material, so every renderer using that material changes too.
                float pulse = 0.85f + 0.15f * Mathf.Sin(flowPhase * 0.9f);
                base01.r *= pulse;
                base01.g *= pulse;
                base01.b *= pulse;
                rr.sharedMaterial.color = base01;
            }
        }
    }

    private void RestoreSurfaceColor()
    {
        if (surfaceObject == null)
            return;
        var rr = surfaceObject.GetComponent<MeshRenderer>();
        if (rr == null || rr.sharedMaterial == null)
            return;
        ApplyMaterialColor(rr.sharedMaterial, surfaceColor);
    }

    [ContextMenu("Generate")]
    public void GenerateTorus()
    {
        segments = Mathf.Max(8, segments);
        circlePoints = Mathf.Max(8, circlePoints);

        // Clear previous
        ClearTorus();

        // After the clamps above, these equal segments and circlePoints.
        int ringCount = Mathf.Max(8, segments);
        int ringPoints = Mathf.Max(8, circlePoints);

        // Generate each ring as a separate GameObject with LineRenderer for visibility
        if (generateWireframe)
        {
            for (int i = 0; i < ringCount; i++)
            {
                GameObject ringGO = new GameObject($"CliffordTorusRing_{i}");
                ringGO.transform.parent = transform;
                ringGO.AddComponent<VisualOverrideExempt>().reason = "Edge color channel";
                torusRings.Add(ringGO);

                LineRenderer lr = ringGO.AddComponent<LineRenderer>();
                // loop closes each circle, joining the last point back to the first. Because phi
                // stops one step short of 2π, no point is duplicated.
                lr.positionCount = ringPoints;
                lr.useWorldSpace = false;
                lr.loop = true;
                lr.widthMultiplier = lineWidth;
                lr.numCapVertices = roundedLineSegments;
                lr.numCornerVertices = roundedLineSegments;
                lr.sharedMaterial = ResolveLineMaterial();
                lr.startColor = wireColor;
                lr.endColor = wireColor;

                // Ring angle is i/ringCount of a full turn; with 160 rings, ring 40 lies at π/2.
                float theta = (float)i / ringCount * Mathf.PI * 2f;

                for (int j = 0; j < ringPoints; j++)
                {
                    float phi = (float)j / ringPoints * Mathf.PI * 2f;
                    Vector3 point = GenerateTorusPoint(theta, phi);
                    lr.SetPosition(j, point);
                }

                if (debug) Debug.Log($"Generated torus ring {i} at θ={theta}");
            }
        }

        if (generateSurface)
        {
            GenerateSurfaceMesh(ringCount, ringPoints);
        }
    }

    /// <summary>
    /// Returns true only when every enabled part matches the current counts. With both parts
    /// disabled it returns false, so EnsureGenerated calls GenerateTorus, which then creates
    /// nothing.
    /// </summary>
    private bool HasGeneratedTorus()
    {
        int ringCount = Mathf.Max(8, segments);
        int ringPoints = Mathf.Max(8, circlePoints);

        if (generateWireframe)
        {
            if (torusRings == null || torusRings.Count != ringCount)
                return false;

            for (int i = 0; i < torusRings.Count; i++)
            {
                GameObject ring = torusRings[i];
                LineRenderer lr = ring != null ? ring.GetComponent<LineRenderer>() : null;
                // A ring destroyed from outside shows up as null here and counts as missing.
                if (lr == null || lr.positionCount != ringPoints)
                    return false;
            }
        }

        if (generateSurface)
        {
            MeshFilter mf = surfaceObject != null ? surfaceObject.GetComponent<MeshFilter>() : null;
            if (mf == null || mf.sharedMesh == null || mf.sharedMesh.vertexCount == 0)
                return false;
        }

        return generateWireframe || generateSurface;
    }

    void ClearTorus()
    {
        foreach (var ring in torusRings)
        {
            if (ring != null)
            {
                // Destroy can't be used in edit mode, so edit-time calls such as the context menu
                // need DestroyImmediate.
                if (Application.isPlaying)
                    Destroy(ring);
                else
                    DestroyImmediate(ring);
            }
        }
        torusRings.Clear();

        if (surfaceObject != null)
        {
            MeshFilter surfaceFilter = surfaceObject.GetComponent<MeshFilter>();
            if (surfaceFilter != null && surfaceFilter.sharedMesh != null)
            {
                // The mesh was made with new Mesh() and isn't freed along with its GameObject, so
                // it is destroyed explicitly.
                if (Application.isPlaying)
                    Destroy(surfaceFilter.sharedMesh);
                else
                    DestroyImmediate(surfaceFilter.sharedMesh);
            }
            if (Application.isPlaying)
                Destroy(surfaceObject);
            else
                DestroyImmediate(surfaceObject);
        }
        surfaceObject = null;
    }

    void OnDestroy()
    {
        ClearTorus();
    }

    /// <summary>
    /// Tube centre lies on a circle of majorRadius in the XY plane, and z gives the tube height.
    /// With the defaults, θ=0 and φ=0 give (1.6,0,0), while φ=π gives (0.8,0,0).
    /// </summary>
    Vector3 GenerateTorusPoint(float theta, float phi)
    {
        float R = majorRadius + minorRadius * Mathf.Cos(phi);
        float x = R * Mathf.Cos(theta);
        float y = R * Mathf.Sin(theta);
        float z = minorRadius * Mathf.Sin(phi);
        return new Vector3(x, y, z);
    }

    void GenerateSurfaceMesh(int segCount, int circleCount)
    {
        // Row-major flattening; with circleCount 96, Index(2,5) is 197.
        int Index(int seg, int point)
        {
            return seg * circleCount + point;
        }

        surfaceObject = new GameObject("CliffordTorusSurface");
        surfaceObject.transform.SetParent(transform, false);

        var mf = surfaceObject.AddComponent<MeshFilter>();
        var mr = surfaceObject.AddComponent<MeshRenderer>();
        surfaceObject.AddComponent<VisualOverrideExempt>().reason = "Clifford torus surface coloring";

        int vertexCount = segCount * circleCount;
        Vector3[] vertices = new Vector3[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];
        Vector2[] uv = new Vector2[vertexCount];
        // The wrap-around gives one quad per vertex, and each quad takes six indices.
        int[] triangles = new int[segCount * circleCount * 6];

        // Parameterize torus: theta = [0..2π] around the large circle (major radius), phi = [0..2π] around the small circle (tube)
        for (int i = 0; i < segCount; i++)
        {
            float theta = (float)i / segCount * Mathf.PI * 2f;
            // Centre of the tube's cross-section at this θ. The normal below comes out as (cosφ
            // cosθ, cosφ sinθ, sinφ) after normalising.
            Vector3 major = new Vector3(majorRadius * Mathf.Cos(theta), majorRadius * Mathf.Sin(theta), 0f);
            for (int j = 0; j < circleCount; j++)
            {
                float phi = (float)j / circleCount * Mathf.PI * 2f;
                int idx = Index(i, j);
                Vector3 vert = GenerateTorusPoint(theta, phi);
                vertices[idx] = vert;
                // Normal points from the major ring center toward the surface point.
                normals[idx] = (vert - major).normalized;
                uv[idx] = new Vector2((float)i / segCount, (float)j / circleCount);
            }
        }

        int tri = 0;
        for (int i = 0; i < segCount; i++)
        {
            // The modulo joins the last row to the first (and below, the last column to the
            // first), closing the surface with no seam vertices.
            int ip1 = (i + 1) % segCount;
            for (int j = 0; j < circleCount; j++)
            {
                int jp1 = (j + 1) % circleCount;
                int a = Index(i, j);
                int b = Index(ip1, j);
                int c = Index(ip1, jp1);
                int d = Index(i, jp1);

                // The quad a, b, c, d is split along the a–c diagonal into two triangles with the
                // same winding.
                triangles[tri++] = a;
                triangles[tri++] = b;
                triangles[tri++] = c;
                triangles[tri++] = a;
                triangles[tri++] = c;
                triangles[tri++] = d;
            }
        }

        Mesh mesh = new Mesh();
        mesh.name = "CliffordTorusSurfaceMesh";
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uv;
        mesh.triangles = triangles;
        // Bounds are computed from the vertices so the renderer culls correctly.
        mesh.RecalculateBounds();
        mf.sharedMesh = mesh;

        mr.sharedMaterial = ResolveSurfaceMaterial();
    }

    Material ResolveLineMaterial()
    {
        // A generated material is stored back into torusMaterial, so every ring and later rebuilds
        // reuse the same instance.
        if (torusMaterial != null)
            return torusMaterial;

        Shader shader = ResolveShader("Sprites/Default", "Universal Render Pipeline/Unlit", "Unlit/Color", "Standard");
        torusMaterial = new Material(shader);
        ApplyMaterialColor(torusMaterial, wireColor);
        // Culling off makes the thin line quads visible from both sides.
        if (torusMaterial.HasProperty("_Cull")) torusMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        return torusMaterial;
    }

    Material ResolveSurfaceMaterial()
    {
        if (surfaceMaterial != null)
            return surfaceMaterial;

        Shader shader = ResolveShader("Universal Render Pipeline/Unlit", "Universal Render Pipeline/Lit", "Standard", "Sprites/Default", "Unlit/Color");
        surfaceMaterial = new Material(shader);
        ApplyMaterialColor(surfaceMaterial, surfaceColor);
        // The default surface alpha of 0.66 is below the threshold, so the default material is set
        // up as transparent.
        ConfigureSurfaceMaterial(surfaceMaterial, surfaceColor.a < 0.999f);
        return surfaceMaterial;
    }

    /// <summary>
    /// Returns the first shader found among names, then tries a fixed fallback chain. It can still
    /// return null if none of them exist.
    /// </summary>
    internal static Shader ResolveShader(params string[] names)
    {
        for (int i = 0; i < names.Length; i++)
        {
            Shader shader = Shader.Find(names[i]);
            if (shader != null)
                return shader;
        }

        Shader fallback = Shader.Find("Sprites/Default");
        if (fallback == null) fallback = Shader.Find("Unlit/Color");
        if (fallback == null) fallback = Shader.Find("Standard");
        if (fallback == null) fallback = Shader.Find("Hidden/InternalErrorShader");
        return fallback;
    }

    internal static void ApplyMaterialColor(Material material, Color color)
    {
        if (material == null) return;
        // Setting both properties covers shaders that use _Color as well as URP shaders that use
        // _BaseColor.
        if (material.HasProperty("_Color")) material.color = color;
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
    }

    internal static void ConfigureSurfaceMaterial(Material material, bool transparent)
    {
        if (material == null) return;

        // Culling is turned off whether or not the material is transparent, so the inside of the
        // tube renders.
        if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        if (!transparent) return;

        // Turns off depth writes and uses standard alpha blending. _Surface 1 selects URP's
        // transparent surface type, and the Transparent queue draws the surface after opaque
        // geometry.
        if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
        if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);

        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
    }

    /// <summary>
    /// Returns the ring GameObjects (each is a circle at a fixed θ).
    /// </summary>
    public System.Collections.Generic.List<GameObject> GetRings()
    {
        // Returns the live internal list, so ClearTorus empties whatever a caller holds, and a
        // caller's edits change the state this class uses.
        return torusRings;
    }
}
