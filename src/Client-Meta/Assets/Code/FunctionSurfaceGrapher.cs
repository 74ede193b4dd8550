/*
 * Builds and animates a grid mesh whose height at each point is a function of x, y and a time
 * phase, using either a built-in formula or a user expression compiled by MathExpressionCompiler.
 * GenerateMesh samples an n by n grid over a square domain, builds the triangles and replaces the
 * previous mesh. UpdateHeights only rewrites the heights of that existing mesh, which is the
 * per-frame path when animating. Evaluate picks the formula from functionType and, for custom
 * equations, recompiles only when the normalized text differs from the cached text. EnsureMaterial
 * supplies a fallback material when none is assigned and tints it per function type.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class FunctionSurfaceGrapher : MonoBehaviour
{
    [Header("Function")]
    public GraphFunctionType functionType = GraphFunctionType.SineCosine;
    public float animateSpeed = 1f;
    public bool animate;
    public bool regenerateEachFrame;

    [TextArea(2, 5)]
    public string customExpression = "sin(x)*cos(y)";

    [Header("Surface")]
    public int resolution = 72;
    public float domainExtent = 4f;
    public float verticalScale = 1.1f;
    public Material surfaceMaterial;

    [Header("Styling")]
    public Color sineColor = new Color(0.28f, 0.84f, 1f, 0.86f);
    public Color gaussianColor = new Color(0.48f, 1f, 0.66f, 0.86f);
    public Color saddleColor = new Color(1f, 0.65f, 0.38f, 0.86f);
    public Color rippleColor = new Color(0.98f, 0.47f, 1f, 0.86f);
    public Color mexicanHatColor = new Color(0.96f, 0.96f, 0.62f, 0.86f);
    public Color customEquationColor = new Color(0.98f, 0.88f, 0.36f, 0.9f);

    private MeshFilter meshFilter;
    private MeshRenderer meshRenderer;
    private Mesh mesh;
    /// <summary>
    /// Holds the compiled custom expression and the normalized text it was built from;
    /// EnsureCustomExpressionCompiled compares against that text to skip recompiling.
    /// </summary>
    private MathExpressionCompiler.CompiledMathExpression compiledCustomExpression;
    private string compiledExpressionCache = string.Empty;

    private void Start()
    {
        CacheComponents();
        EnsureCustomExpressionCompiled();
        EnsureMaterial();
        GenerateMesh();
    }

    private void Update()
    {
        // A full rebuild takes precedence over animate; GenerateMesh reads Time.time itself when
        // animate is set, so motion still shows.
        if (regenerateEachFrame)
        {
            GenerateMesh();
            return;
        }

        if (animate && mesh != null)
        {
            // Phase is seconds times speed, and a negative speed clamps to 0, which freezes the
            // surface.
            float phase = Time.time * Mathf.Max(0f, animateSpeed);
            UpdateHeights(phase);
        }
    }

    public void SetFunction(GraphFunctionType nextType)
    {
        functionType = nextType;
        EnsureCustomExpressionCompiled();
        EnsureMaterial();
        GenerateMesh();
    }

    /// <summary>
    /// Normalizes, then compiles, and commits fields and switches to CustomEquation only when both
    /// succeed; on failure the grapher's state is unchanged, though normalizedExpression is still
    /// returned.
    /// </summary>
    public bool TrySetCustomExpression(string rawExpression, out string normalizedExpression, out string error)
    {
        normalizedExpression = EquationTextNormalizer.NormalizeToExpression(rawExpression);
        if (string.IsNullOrWhiteSpace(normalizedExpression))
        {
            error = "No valid equation found after normalization.";
            return false;
        }

        MathExpressionCompiler.CompiledMathExpression compiled;
        if (!MathExpressionCompiler.TryCompile(normalizedExpression, out compiled, out error))
        {
            return false;
        }

        customExpression = normalizedExpression;
        // Setting the cache together with the compiled result makes the next
        // EnsureCustomExpressionCompiled call see a match and return early.
        compiledExpressionCache = normalizedExpression;
        compiledCustomExpression = compiled;
        functionType = GraphFunctionType.CustomEquation;
        EnsureMaterial();
        GenerateMesh();
        return true;
    }

    [ContextMenu("Generate Mesh")]
    public void GenerateMesh()
    {
        CacheComponents();
        EnsureMaterial();

        // The grid is never coarser than 12 per side, whatever the inspector holds; Index maps a
        // cell to a row-major vertex slot.
        int n = Mathf.Max(12, resolution);
        int Index(int x, int y)
        {
            return y * n + x;
        }

        int vertexCount = n * n;
        // For the default n = 72 this gives 5184 vertices and 71 * 71 * 6 = 30246 triangle
        // indices.
        int triangleCount = (n - 1) * (n - 1) * 6;

        float extent = Mathf.Max(0.2f, domainExtent);

        Vector3[] vertices = new Vector3[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];
        Vector2[] uvs = new Vector2[vertexCount];
        int[] triangles = new int[triangleCount];
        // Sampling the current phase keeps a rebuilt, animated surface in step with time instead
        // of jumping back to phase 0.
        float t = animate ? Time.time * Mathf.Max(0f, animateSpeed) : 0f;

        for (int iy = 0; iy < n; iy++)
        {
            float v = iy / (float)(n - 1);
            float yc = Mathf.Lerp(-extent, extent, v);

            for (int ix = 0; ix < n; ix++)
            {
                float u = ix / (float)(n - 1);
                float xc = Mathf.Lerp(-extent, extent, u);

                // Domain x becomes world x, domain y becomes world z, and the scaled function
                // value becomes world height.
                float yHeight = Evaluate(xc, yc, t) * Mathf.Max(0.05f, verticalScale);
                int p = Index(ix, iy);
                vertices[p] = new Vector3(xc, yHeight, yc);
                uvs[p] = new Vector2(u, v);
            }
        }

        int tri = 0;
        for (int iy = 0; iy < n - 1; iy++)
        {
            for (int ix = 0; ix < n - 1; ix++)
            {
                int a0 = Index(ix, iy);
                int b0 = Index(ix + 1, iy);
                int c0 = Index(ix, iy + 1);
                int d0 = Index(ix + 1, iy + 1);

                // Each grid cell is split along its a0 to d0 diagonal into the triangles (a0, c0,
                // d0) and (a0, d0, b0).
                triangles[tri++] = a0;
                triangles[tri++] = c0;
                triangles[tri++] = d0;

                triangles[tri++] = a0;
                triangles[tri++] = d0;
                triangles[tri++] = b0;
            }
        }

        // Every rebuild allocates a new Mesh, so the previous one is destroyed here or each
        // regeneration would leave one behind.
        if (mesh != null)
        {
            UnityEngine.Object.Destroy(mesh);
        }

        mesh = new Mesh { name = "FunctionSurfaceMesh" };
        // 16-bit indices reach at most 65535 vertices; from n = 256 upward (256 * 256 = 65536)
        // 32-bit indices are needed.
        mesh.indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        // The normals array is only a placeholder; normals are recomputed from the triangles, and
        // bounds must follow the new heights.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        meshFilter.sharedMesh = mesh;
    }

    /// <summary>
    /// Only heights change here: x and z come from the existing vertices, so changes to resolution
    /// or domainExtent appear only after GenerateMesh runs again.
    /// </summary>
    public void UpdateHeights(float phase)
    {
        if (mesh == null)
        {
            return;
        }

        // Unity's mesh.vertices returns a copy, so the edited array has to be assigned back for
        // the change to apply.
        Vector3[] vertices = mesh.vertices;
        float scale = Mathf.Max(0.05f, verticalScale);

        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 v = vertices[i];
            v.y = Evaluate(v.x, v.z, phase) * scale;
            vertices[i] = v;
        }

        mesh.vertices = vertices;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    private float Evaluate(float x, float y, float phase)
    {
        switch (functionType)
        {
            case GraphFunctionType.Gaussian:
            {
                float d = x * x + y * y;
                return Mathf.Exp(-0.28f * d);
            }
            case GraphFunctionType.Saddle:
            {
                return 0.15f * (x * x - y * y);
            }
            case GraphFunctionType.Ripple:
            {
                // The small offset keeps the division finite at the origin; there, with phase 0,
                // the value is about sin(0.00036) / 0.0001, roughly 3.6.
                float radius = Mathf.Sqrt(x * x + y * y) + 0.0001f;
                return Mathf.Sin(3.6f * radius - phase) / radius;
            }
            case GraphFunctionType.MexicanHat:
            {
                float d = x * x + y * y;
                float a = 1f - 0.32f * d;
                return a * Mathf.Exp(-0.18f * d);
            }
            case GraphFunctionType.CustomEquation:
            {
                // Called for each sample; once compiled, the cache match returns early, and a
                // failed compile yields a flat surface at height 0.
                EnsureCustomExpressionCompiled();
                if (compiledCustomExpression == null)
                {
                    return 0f;
                }

                return compiledCustomExpression.Evaluate(x, y, phase);
            }
            default:
            {
                // Covers SineCosine and any other value; phase shifts the x wave at full rate and
                // the y wave at 0.6 times it, in the opposite direction.
                return Mathf.Sin(1.7f * x + phase) * Mathf.Cos(1.4f * y - phase * 0.6f);
            }
        }
    }

    private void CacheComponents()
    {
        if (meshFilter == null)
        {
            meshFilter = GetComponent<MeshFilter>();
        }

        if (meshRenderer == null)
        {
            meshRenderer = GetComponent<MeshRenderer>();
        }
    }

    /// <summary>
    /// Returns without effect until CacheComponents has found the renderer; GenerateMesh caches
    /// first, so its call works.
    /// </summary>
    private void EnsureMaterial()
    {
        if (meshRenderer == null)
        {
            return;
        }

        if (surfaceMaterial == null)
        {
            surfaceMaterial = CreateRuntimeSurfaceMaterial(GetFunctionColor(functionType));
        }

        // The tint is written into surfaceMaterial itself, so an inspector-assigned material is
        // recolored on every function change.
        meshRenderer.sharedMaterial = surfaceMaterial;

        Color targetColor = GetFunctionColor(functionType);
        if (surfaceMaterial.HasProperty("_Color"))
        {
            surfaceMaterial.color = targetColor;
        }

        if (surfaceMaterial.HasProperty("_BaseColor"))
        {
            surfaceMaterial.SetColor("_BaseColor", targetColor);
        }
    }

    private Color GetFunctionColor(GraphFunctionType type)
    {
        switch (type)
        {
            case GraphFunctionType.Gaussian:
                return gaussianColor;
            case GraphFunctionType.Saddle:
                return saddleColor;
            case GraphFunctionType.Ripple:
                return rippleColor;
            case GraphFunctionType.MexicanHat:
                return mexicanHatColor;
            case GraphFunctionType.CustomEquation:
                return customEquationColor;
            default:
                return sineColor;
        }
    }

    private void EnsureCustomExpressionCompiled()
    {
        // Only the custom type needs a compiled expression; other types leave any cached one in
        // place.
        if (functionType != GraphFunctionType.CustomEquation)
        {
            return;
        }

        string normalized = EquationTextNormalizer.NormalizeToExpression(customExpression);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            compiledCustomExpression = null;
            return;
        }

        if (compiledCustomExpression != null && normalized == compiledExpressionCache)
        {
            return;
        }

        if (MathExpressionCompiler.TryCompile(normalized, out MathExpressionCompiler.CompiledMathExpression compiled, out string error))
        {
            compiledExpressionCache = normalized;
            compiledCustomExpression = compiled;
            // After a successful compile the stored text is replaced by its normalized form.
            customExpression = normalized;
            return;
        }

        compiledCustomExpression = null;
        Debug.LogWarning("FunctionSurfaceGrapher: failed to compile custom expression '" + normalized + "'. " + error);
    }

    internal static Material CreateRuntimeSurfaceMaterial(Color color)
    {
        // Tries the built-in Standard shader, then the URP Lit shader, then Sprites/Default, so
        // that some shader is found under either pipeline.
        Shader shader = Shader.Find("Standard");
        if (shader == null)
        {
            shader = Shader.Find("Universal Render Pipeline/Lit");
        }

        if (shader == null)
        {
            shader = Shader.Find("Sprites/Default");
        }

        Material material = new Material(shader);
        // Both color names are set because the shaders tried here differ in which one they expose,
        // and only the present one takes effect.
        if (material.HasProperty("_Color"))
        {
            material.color = color;
        }

        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }

        return material;
    }

    /// <summary>
    /// Releases the runtime-created mesh along with the component.
    /// </summary>
    private void OnDestroy()
    {
        if (mesh != null)
        {
            UnityEngine.Object.Destroy(mesh);
        }
    }

    /// <summary>
    /// Applies the same minimums that GenerateMesh and UpdateHeights enforce, so the inspector
    /// shows the values actually used; it does not rebuild the mesh.
    /// </summary>
    private void OnValidate()
    {
        if (resolution < 12)
        {
            resolution = 12;
        }

        if (domainExtent < 0.2f)
        {
            domainExtent = 0.2f;
        }

        if (verticalScale < 0.05f)
        {
            verticalScale = 0.05f;
        }

        if (animateSpeed < 0f)
        {
            animateSpeed = 0f;
        }
    }
}
