/*
 * Keeps a 4D vertex model, its current 4D rotation and the perspective projection of the rotated
 * vertices into this object's local 3D space, and builds the vertex objects, edges and faces that
 * show it. Generate clears everything, loads the assigned model or else the procedural shape,
 * projects once, creates vertices, edges and faces, then fills edge geometry and face colours.
 * Later changes flow through UpdateProjection, which refreshes currentProjectedVertices and moves
 * vertex objects, edges and faces from it; ApplyRotation calls it directly, LateUpdate when scale
 * or projection distance change. Edges use one batched line mesh or a LineRenderer per edge, and
 * the visibility-mode filter applies to both and to CopyProjectedEdgeSegments.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class Rotatable4DObject : MonoBehaviour, IRotatable4D
{
    /// <summary>
    /// A per-vertex highlight request: active scales the vertex from its base size and tints it,
    /// inactive restores the saved look.
    /// </summary>
    public struct VertexVisualState
    {
        public bool active;
        public Color color;
        public float scaleMultiplier;
    }

    private struct ShellTriangleCandidate
    {
        public int faceIndex;
        public int sourceA;
        public int sourceB;
        public int sourceC;
        public Vector3 localA;
        public Vector3 localB;
        public Vector3 localC;
        public float depthA;
        public float depthB;
        public float depthC;
        public Vector2 uvA;
        public Vector2 uvB;
        public Vector2 uvC;
    }

    private struct ShellFaceCandidate
    {
        public int faceIndex;
        public List<int> polygon;
        public Vector3 centroid;
        public Vector3 normal;
        public float depth;
    }

    private struct CellFacePlane
    {
        public Vector3 point;
        public Vector3 normal;
    }

    private const int ShellDepthRasterSize = 128;
    private const float ShellDepthEpsilon = 0.02f;
    private const int ShellVoxelResolution = 40;
    private const float ShellVoxelPadding = 0.04f;

    [Header("Shape")]
    public Shape4D.Shape4DType proceduralShape = Shape4D.Shape4DType.Tesseract;
    public bool generateOnStart = true;
    public float scale = 1f;
    public float projectionDistance = 4f;

    [Header("Vertices and Edges")]
    public GameObject vertexPrefab;
    public GameObject edgePrefab;
    public int maxGeneratedVertexVisualObjects = 1024;
    public bool useBatchedLineMesh = true;
    public Material batchedEdgeMaterial;

    [Header("Faces")]
    public bool generateModelFaces = true;
    public bool generateTesseractFaces = true;
    public bool generateFaceColliders = true;
    public bool combineContinuousFaceMeshes = true;
    public int maxSeparateFaceRenderers = 64;
    public bool useSmoothContinuousSurface;
    public bool useSmoothShellSurface;
    public Material faceMaterial;
    [SerializeField] private float faceColliderRefreshIntervalSeconds = 0.1f;

    [Header("Face Colors")]
    public bool animatePsychedelicFaces = true;
    public float psychedelicCycleSpeed = 0.1f;
    [SerializeField] private float psychedelicFaceHueStride = 0.083f;
    [SerializeField] private float psychedelicVertexHueStride = 0.061f;
    public FaceColorEffectMode faceColorEffectMode = FaceColorEffectMode.Off;
    [Range(0f, 1f)] public float faceOpacity = 0.35f;
    [Range(0f, 1f)] public float faceSaturation = 0.9f;
    [Range(0f, 1f)] public float faceBrightness = 1f;
    [Range(0f, 1f)] public float faceHueOffset;
    [Range(0f, 1f)] public float duocylinderColorContinuity;
    public Color[] faceColorRamp;
    public Color[] facePaletteColors;

    /// <summary>
    /// Set by SetModel; while null, Generate builds proceduralShape instead.
    /// </summary>
    private ShapeModel4D assignedModel;
    private Vector4[] vertices;
    private readonly List<Vector2Int> edgePairs = new List<Vector2Int>();
    private readonly List<int[]> facePolygons = new List<int[]>();
    private readonly List<Cell4D> modelCells = new List<Cell4D>();

    private Matrix4x4 currentRotation = Matrix4x4.identity;
    /// <summary>
    /// The current rotation plane, axes 0 and 1 by default, changed only through SetRotationPlane's
    /// checks.
    /// </summary>
    private int rotationAxisA;
    private int rotationAxisB = 1;
    private Vector3[] currentProjectedVertices;
    /// <summary>
    /// The scale and distance used by the last projection, kept so LateUpdate can tell when scale
    /// or projectionDistance changed.
    /// </summary>
    private float projectedScale;
    private float projectedDistance;

    private readonly List<GameObject> vertexObjects = new List<GameObject>();
    /// <summary>
    /// Index-aligned with vertexObjects: the scale and property block saved when a highlight
    /// starts; a null block means the vertex is not highlighted.
    /// </summary>
    private readonly List<Vector3> vertexVisualBaseScales = new List<Vector3>();
    private readonly List<MaterialPropertyBlock> vertexVisualBaseBlocks = new List<MaterialPropertyBlock>();
    private readonly List<LineRenderer> edgeLines = new List<LineRenderer>();
    private bool edgesVisible = true;
    private EdgeVisibilityMode edgeVisibilityMode = EdgeVisibilityMode.All;

    private GameObject batchedEdgeObject;
    private Mesh batchedEdgeMesh;
    private Vector3[] batchedEdgeExpandedVertices;
    private Color[] batchedEdgeColorBuffer;
    private int[] batchedEdgeExpandedIndices;
    private bool batchedEdgeEffectsEnabled;
    private EdgeColorEffectMode batchedEdgeColorEffectMode = EdgeColorEffectMode.Off;
    private float batchedEdgeRainbowBaseHue;
    private float batchedEdgeRainbowPhase;
    private float batchedEdgeRainbowAlpha = 1f;
    private Material runtimeBatchedEdgeVertexColorMaterial;
    private Material runtimeBatchedEdgeSolidMaterial;

    private readonly List<GameObject> faceObjects = new List<GameObject>();
    private readonly List<Mesh> faceMeshes = new List<Mesh>();
    private readonly List<Vector3[]> faceVertexBuffers = new List<Vector3[]>();
    private readonly List<Color[]> faceColorBuffers = new List<Color[]>();
    private readonly List<Material> runtimeFaceMaterials = new List<Material>();
    private int[] combinedFaceVertexSourceIndices = System.Array.Empty<int>();
    private int[] combinedFaceVertexFaceIndices = System.Array.Empty<int>();
    private bool usingCombinedFaceMesh;
    private bool usingProjectionAwareContinuousFaceMesh;
    private bool faceColliderSyncPending;
    private float nextFaceColliderSyncAt;

    public int VertexCount => vertices != null ? vertices.Length : 0;
    public int EdgeCount => edgePairs.Count;
    public int FaceCount => facePolygons.Count;
    public int VertexVisualCount => vertexObjects.Count;
    public Matrix4x4 CurrentRotation => currentRotation;

    private void Start()
    {
        if (generateOnStart)
        {
            Generate();
        }
    }

    private void LateUpdate()
    {
        // Nothing to do before the first Generate or for an empty model.
        if (vertices == null || vertices.Length == 0)
        {
            return;
        }

        // Re-projects only when scale or projectionDistance differ from the last projected values;
        // rotation changes project through ApplyRotation instead.
        if (projectedScale != scale || projectedDistance != projectionDistance)
        {
            UpdateProjection();
        }

        if (animatePsychedelicFaces)
        {
            // Face colours update every frame while animation is on.
            RefreshPsychedelicFaceColors();
        }

        FlushFaceColliderSyncIfNeeded();
    }

    private void OnDestroy()
    {
        // Destroys the generated objects, meshes and runtime materials along with this component.
        ClearGeneratedVisuals();
    }

    public void SetModel(ShapeModel4D model, bool generateOnAssign = true)
    {
        // An assigned model takes priority over proceduralShape in Generate until
        // SetProceduralShape clears it; unlike that method, this regenerates by default.
        assignedModel = model;
        if (generateOnAssign)
        {
            Generate();
        }
    }

    public void SetProceduralShape(Shape4D.Shape4DType shape, bool generateOnAssign = false)
    {
        proceduralShape = shape;
        // Clearing the model lets Generate fall back to the procedural shape; without
        // generateOnAssign the old visuals stay until the next Generate.
        assignedModel = null;
        if (generateOnAssign)
        {
            Generate();
        }
    }

    public void Generate()
    {
        // Clearing first also empties edgePairs, facePolygons and modelCells, so the AddRange
        // calls below start from empty lists.
        ClearGeneratedVisuals();

        ShapeModel4D model = assignedModel ?? ShapeModelFactory4D.Create(proceduralShape);
        // The array is cloned, so later writes to this object's vertices do not reach the model's
        // array.
        vertices = model != null ? (Vector4[])model.Vertices.Clone() : System.Array.Empty<Vector4>();
        if (model != null)
        {
            edgePairs.AddRange(model.EdgePairs);
            modelCells.AddRange(model.Cells);
        }

        // Projection must come before the creation calls, which position vertices and edges from
        // currentProjectedVertices.
        currentProjectedVertices = ProjectVertices();
        CreateVertexObjects();
        CreateEdgeVisuals();
        // Model faces are tried first; tesseract faces are the fallback when those are not
        // generated.
        if (!TryGenerateModelFaces(model, currentProjectedVertices))
        {
            TryGenerateTesseractFaces(model, currentProjectedVertices);
        }

        // Fills edge geometry now that the edge objects exist, then sets the starting face
        // colours.
        UpdateEdgeVisuals();
        RefreshPsychedelicFaceColors();
    }

    public Vector4[] GetVertices()
    {
        // A copy of the unrotated vertices.
        return vertices != null ? (Vector4[])vertices.Clone() : System.Array.Empty<Vector4>();
    }

    public Vector4[] GetRotatedVertices()
    {
        if (vertices == null)
        {
            return System.Array.Empty<Vector4>();
        }

        Vector4[] rotated = new Vector4[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            // Applies the full 4×4 rotation to each unrotated vertex; the stored vertices never
            // change.
            rotated[i] = currentRotation * vertices[i];
        }

        return rotated;
    }

    public bool TryGetVertex(int index, out Vector4 vertex)
    {
        vertex = default;
        if (vertices == null || index < 0 || index >= vertices.Length)
        {
            return false;
        }

        vertex = vertices[index];
        return true;
    }

    public void SetRotationPlane(int axisA, int axisB)
    {
        // Axes run 0..3 and must differ; an invalid pair logs a warning and keeps the previous
        // plane.
        if (axisA < 0 || axisA > 3 || axisB < 0 || axisB > 3 || axisA == axisB)
        {
            Debug.LogWarning($"Invalid rotation plane ({axisA}, {axisB}). Expected two distinct axes in [0..3].");
            return;
        }

        rotationAxisA = axisA;
        rotationAxisB = axisB;
    }

    public void ApplyRotation(Vector2Int plane, float angle)
    {
        SetRotationPlane(plane.x, plane.y);
        // The plane rotation multiplies the accumulated one from the left, so it acts after
        // earlier rotations; if the plane was rejected, the previous rotationAxisA and
        // rotationAxisB are used.
        ApplyRotation(Quaternion4D.FromPlaneAngle(rotationAxisA, rotationAxisB, angle).ToMatrix() * currentRotation);
    }

    // The matrix is the whole 4D rotation (Rotatable4DController passes its accumulated rotation).
    public void ApplyRotation(Matrix4x4 matrix)
    {
        // The stored rotation is replaced outright and everything is re-projected at once.
        currentRotation = matrix;
        UpdateProjection();
    }

    public void SetVertexVisualStates(VertexVisualState[] states)
    {
        // Only vertices with visual objects are visited; a states array shorter than that leaves
        // the rest inactive, and null resets them all.
        for (int i = 0; i < vertexObjects.Count; i++)
        {
            GameObject vertexObject = vertexObjects[i];
            if (vertexObject == null)
            {
                continue;
            }

            VertexVisualState state = states != null && i < states.Length ? states[i] : default;
            Renderer vertexRenderer = vertexObject.GetComponent<Renderer>();
            if (!state.active)
            {
                // A null saved block means nothing was applied, so vertices already at rest are
                // skipped.
                if (vertexVisualBaseBlocks[i] == null)
                {
                    continue;
                }

                // Restores the saved scale and block once, then clears the saved block so the next
                // activation captures the look afresh.
                vertexObject.transform.localScale = vertexVisualBaseScales[i];
                if (vertexRenderer != null)
                {
                    vertexRenderer.SetPropertyBlock(vertexVisualBaseBlocks[i]);
                }

                vertexVisualBaseBlocks[i] = null;
                continue;
            }

            // The base look is captured only on the first active call, so repeated calls scale
            // from the original size; e.g. multiplier 1.5 twice still gives 1.5 × base, not 2.25
            // ×.
            if (vertexVisualBaseBlocks[i] == null)
            {
                var baseBlock = new MaterialPropertyBlock();
                vertexRenderer?.GetPropertyBlock(baseBlock);
                vertexVisualBaseBlocks[i] = baseBlock;
                vertexVisualBaseScales[i] = vertexObject.transform.localScale;
            }

            vertexObject.transform.localScale = vertexVisualBaseScales[i] * state.scaleMultiplier;
            if (vertexRenderer != null)
            {
                var block = new MaterialPropertyBlock();
                vertexRenderer.GetPropertyBlock(block);
                // Both colour property names are set so shaders using either name pick up the
                // tint.
                block.SetColor("_Color", state.color);
                block.SetColor("_BaseColor", state.color);
                vertexRenderer.SetPropertyBlock(block);
            }
        }
    }

    public void ResetVertexVisualStates()
    {
        SetVertexVisualStates(null);
    }

    public void SetEdgePresentation(bool visible, EdgeVisibilityMode mode)
    {
        edgesVisible = visible;
        edgeVisibilityMode = mode;
        if (batchedEdgeObject != null)
        {
            // The batched edge object is shown or hidden as a whole; LineRenderers and the W
            // filter are handled in UpdateEdgeVisuals.
            batchedEdgeObject.SetActive(visible);
        }

        UpdateEdgeVisuals();
    }

    public void SetBatchedEdgeRainbowColors(bool enabled, float baseHue, float phase, float alpha)
    {
        SetBatchedEdgeEffectColors(enabled ? EdgeColorEffectMode.RainbowEdges : EdgeColorEffectMode.Off, baseHue, phase, alpha);
    }

    public void SetBatchedEdgeEffectColors(EdgeColorEffectMode mode, float baseHue, float phase, float alpha)
    {
        batchedEdgeColorEffectMode = mode;
        batchedEdgeEffectsEnabled = mode != EdgeColorEffectMode.Off;
        // Hue wraps into 0..1 and alpha is clamped; effects count as enabled for every mode except
        // Off.
        batchedEdgeRainbowBaseHue = Mathf.Repeat(baseHue, 1f);
        batchedEdgeRainbowPhase = phase;
        batchedEdgeRainbowAlpha = Mathf.Clamp01(alpha);
        // Before edges exist only the settings are stored; CreateEdgeVisuals picks the material
        // from them later.
        if (batchedEdgeObject == null)
        {
            return;
        }

        // Effect colours need the vertex-colour material, while plain edges use
        // batchedEdgeMaterial or the runtime solid one, so the material is swapped with the mode.
        batchedEdgeObject.GetComponent<MeshRenderer>().sharedMaterial = ResolveBatchedEdgeMaterial();
        UpdateEdgeVisuals();
    }

    public void SetPsychedelicAnimation(bool enabled)
    {
        animatePsychedelicFaces = enabled;
        RefreshPsychedelicFaceColors();
    }

    public void RefreshPsychedelicFaceColors()
    {
        if (faceMeshes.Count == 0)
        {
            return;
        }

        // The projection-aware shell is rebuilt with its colours for the current phase.
        if (usingProjectionAwareContinuousFaceMesh)
        {
            UpdateFaceMeshes(currentProjectedVertices);
        }
        else if (animatePsychedelicFaces)
        {
            // Phase comes from unscaled time, so animation runs even when timeScale is 0; negative
            // speeds count as 0.
            ApplyPsychedelicFaceColors(Time.unscaledTime * Mathf.Max(0f, psychedelicCycleSpeed));
        }
        else
        {
            ApplyNeutralFaceVertexColors();
        }
    }

    public int CountProjectedEdgeSegments()
    {
        // Passing null lists makes the copy routine only count.
        return CopyProjectedEdgeSegments(null, null);
    }

    public int CopyProjectedEdgeSegments(List<Vector3> starts, List<Vector3> ends)
    {
        // Hidden edges, or no projection yet, give 0 segments.
        if (!edgesVisible || currentProjectedVertices == null)
        {
            return 0;
        }

        // For modes other than All, the rotated W range is resolved once and each edge is tested
        // against it.
        bool filterByW = edgeVisibilityMode != EdgeVisibilityMode.All;
        float minW = 0f;
        float maxW = 0f;
        if (filterByW)
        {
            ResolveRotatedWBounds(out minW, out maxW);
        }

        int count = 0;
        for (int i = 0; i < edgePairs.Count; i++)
        {
            Vector2Int pair = edgePairs[i];
            // Edges with an endpoint outside the projected array are skipped, as are edges the
            // mode filters out; the count matches exactly what is added to the lists.
            if (!IsValidProjectedVertexIndex(pair.x, currentProjectedVertices.Length) ||
                !IsValidProjectedVertexIndex(pair.y, currentProjectedVertices.Length) ||
                (filterByW && !ShouldShowEdgeInCurrentMode(pair, minW, maxW)))
            {
                continue;
            }

            starts?.Add(currentProjectedVertices[pair.x]);
            ends?.Add(currentProjectedVertices[pair.y]);
            count++;
        }

        return count;
    }

    private Vector3[] ProjectVertices()
    {
        // Records the values used so LateUpdate can spot later changes.
        projectedScale = scale;
        projectedDistance = projectionDistance;
        return Projection4D.ProjectPerspective(vertices, currentRotation, projectionDistance, scale);
    }

    private void UpdateProjection()
    {
        if (vertices == null || vertices.Length == 0)
        {
            return;
        }

        currentProjectedVertices = ProjectVertices();
        // Vertex object i sits at projected vertex i; there can be fewer objects than vertices
        // because creation is capped.
        for (int i = 0; i < vertexObjects.Count; i++)
        {
            if (vertexObjects[i] != null)
            {
                vertexObjects[i].transform.localPosition = currentProjectedVertices[i];
            }
        }

        UpdateEdgeVisuals();
        UpdateFaceMeshes(currentProjectedVertices);
    }

    private void CreateVertexObjects()
    {
        if (vertexPrefab == null)
        {
            return;
        }

        // Capped at maxGeneratedVertexVisualObjects; e.g. 2000 vertices with the default 1024 give
        // objects for vertices 0 to 1023 only.
        int count = Mathf.Min(vertices.Length, Mathf.Max(0, maxGeneratedVertexVisualObjects));
        for (int i = 0; i < count; i++)
        {
            GameObject vertexObject = Instantiate(vertexPrefab, transform);
            vertexObject.name = $"Vertex_{i}";
            vertexObject.SetActive(true);
            vertexObject.transform.localPosition = currentProjectedVertices[i];
            vertexObjects.Add(vertexObject);
            // The three lists grow together and stay index-aligned; the null block marks the
            // vertex as not highlighted.
            vertexVisualBaseScales.Add(vertexObject.transform.localScale);
            vertexVisualBaseBlocks.Add(null);
        }
    }

    private void CreateEdgeVisuals()
    {
        // The batched mesh is used when requested or when no edge prefab exists; one GameObject
        // and one mesh then stand for every edge.
        if (useBatchedLineMesh || edgePrefab == null)
        {
            batchedEdgeObject = new GameObject("BatchedEdges");
            batchedEdgeObject.transform.SetParent(transform, false);
            batchedEdgeMesh = new Mesh { name = "BatchedEdges" };
            // Marked dynamic because it is rebuilt whenever the projection or edge settings
            // change.
            batchedEdgeMesh.MarkDynamic();
            batchedEdgeObject.AddComponent<MeshFilter>().sharedMesh = batchedEdgeMesh;
            batchedEdgeObject.AddComponent<MeshRenderer>().sharedMaterial = ResolveBatchedEdgeMaterial();
            batchedEdgeObject.SetActive(edgesVisible);
            return;
        }

        for (int i = 0; i < edgePairs.Count; i++)
        {
            GameObject edgeObject = Instantiate(edgePrefab, transform);
            edgeObject.name = $"Edge_{i}";
            edgeObject.SetActive(true);
            // edgeLines[i] draws edgePairs[i]; a prefab without a LineRenderer adds null, which
            // UpdateEdgeVisuals skips.
            edgeLines.Add(edgeObject.GetComponent<LineRenderer>());
        }
    }

    private Material ResolveBatchedEdgeMaterial()
    {
        // Effect colours need the vertex-colour material; otherwise an assigned
        // batchedEdgeMaterial wins over the runtime solid material.
        if (batchedEdgeEffectsEnabled)
        {
            return ResolveBatchedEdgeVertexColorMaterial();
        }

        return batchedEdgeMaterial != null ? batchedEdgeMaterial : ResolveBatchedEdgeSolidMaterial();
    }

    private void UpdateEdgeVisuals()
    {
        if (currentProjectedVertices == null)
        {
            return;
        }

        if (batchedEdgeMesh != null)
        {
            // The batched mesh is rebuilt in full each time, either with effect colours or as
            // plain lines.
            if (batchedEdgeEffectsEnabled)
            {
                RebuildBatchedEdgeRainbowMesh(currentProjectedVertices);
            }
            else
            {
                RebuildBatchedEdgeLineMesh(currentProjectedVertices);
            }
        }

        // Without per-edge LineRenderers there is nothing more to update.
        if (edgeLines.Count == 0)
        {
            return;
        }

        bool filterByW = edgeVisibilityMode != EdgeVisibilityMode.All;
        float minW = 0f;
        float maxW = 0f;
        if (filterByW)
        {
            ResolveRotatedWBounds(out minW, out maxW);
        }

        for (int i = 0; i < edgeLines.Count; i++)
        {
            LineRenderer line = edgeLines[i];
            if (line == null)
            {
                continue;
            }

            Vector2Int pair = edgePairs[i];
            // A line shows only if edges are on and, outside All mode, it passes the W filter.
            bool shown = edgesVisible && (!filterByW || ShouldShowEdgeInCurrentMode(pair, minW, maxW));
            // SetActive is called only when the state actually changes.
            if (line.gameObject.activeSelf != shown)
            {
                line.gameObject.SetActive(shown);
            }

            // Positions are written only for shown lines.
            if (shown)
            {
                line.SetPosition(0, currentProjectedVertices[pair.x]);
                line.SetPosition(1, currentProjectedVertices[pair.y]);
            }
        }
    }

    private void RebuildBatchedEdgeLineMesh(Vector3[] projectedVertices)
    {
        bool filterByW = edgeVisibilityMode != EdgeVisibilityMode.All;
        float minW = 0f;
        float maxW = 0f;
        if (filterByW)
        {
            ResolveRotatedWBounds(out minW, out maxW);
        }

        // Indices come in pairs for MeshTopology.Lines; the vertex buffer is the whole projected
        // array, so filtered edges simply have no index pair.
        var indices = new List<int>(edgePairs.Count * 2);
        for (int i = 0; i < edgePairs.Count; i++)
        {
            Vector2Int pair = edgePairs[i];
            if (!IsValidProjectedVertexIndex(pair.x, projectedVertices.Length) ||
                !IsValidProjectedVertexIndex(pair.y, projectedVertices.Length) ||
                (filterByW && !ShouldShowEdgeInCurrentMode(pair, minW, maxW)))
            {
                continue;
            }

            indices.Add(pair.x);
            indices.Add(pair.y);
        }

        // Clearing first drops the old indices so they never refer past a new, shorter vertex
        // array.
        batchedEdgeMesh.Clear();
        // Above 65535 vertices 16-bit indices cannot reach every vertex, so the mesh switches to
        // 32-bit indices.
        if (projectedVertices.Length > 65535)
        {
            batchedEdgeMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }

        batchedEdgeMesh.vertices = projectedVertices;
        batchedEdgeMesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
        batchedEdgeMesh.RecalculateBounds();
    }

    private void ClearGeneratedVisuals()
    {
        // Destroys the generated GameObjects, face meshes, runtime face materials and the batched
        // edge object with its mesh, then resets every buffer and flag and the model data lists,
        // so Generate can refill them.
        for (int i = 0; i < vertexObjects.Count; i++)
        {
            Destroy(vertexObjects[i]);
        }

        for (int i = 0; i < edgeLines.Count; i++)
        {
            if (edgeLines[i] != null)
            {
                Destroy(edgeLines[i].gameObject);
            }
        }

        for (int i = 0; i < faceObjects.Count; i++)
        {
            Destroy(faceObjects[i]);
        }

        for (int i = 0; i < faceMeshes.Count; i++)
        {
            Destroy(faceMeshes[i]);
        }

        for (int i = 0; i < runtimeFaceMaterials.Count; i++)
        {
            Destroy(runtimeFaceMaterials[i]);
        }

        if (batchedEdgeObject != null)
        {
            Destroy(batchedEdgeObject);
            Destroy(batchedEdgeMesh);
        }

        batchedEdgeObject = null;
        batchedEdgeMesh = null;
        batchedEdgeExpandedVertices = null;
        batchedEdgeColorBuffer = null;
        batchedEdgeExpandedIndices = null;

        vertexObjects.Clear();
        vertexVisualBaseScales.Clear();
        vertexVisualBaseBlocks.Clear();
        edgeLines.Clear();
        faceObjects.Clear();
        faceMeshes.Clear();
        faceVertexBuffers.Clear();
        faceColorBuffers.Clear();
        runtimeFaceMaterials.Clear();
        combinedFaceVertexSourceIndices = System.Array.Empty<int>();
        combinedFaceVertexFaceIndices = System.Array.Empty<int>();
        usingCombinedFaceMesh = false;
        usingProjectionAwareContinuousFaceMesh = false;
        faceColliderSyncPending = false;
        edgePairs.Clear();
        facePolygons.Clear();
        modelCells.Clear();
    }

    private static void ApplyFaceMaterialTint(Material material, Color color) => CliffordTorusGenerator.ApplyMaterialColor(material, color);

    private static float Angle01(float x, float y)
    {
        // Maps the angle of (x, y) to turns in 0..1; e.g. (0, 1) gives 0.25, (-1, 0) gives 0.5 and
        // (0, -1) gives -0.25 wrapped to 0.75.
        return Mathf.Repeat(Mathf.Atan2(y, x) / (Mathf.PI * 2f), 1f);
    }

    // Duocylinder-family points take their hue from their two ring angles (XY and ZW), which wrap
    // together seamlessly; other round shapes from the XY angle shaded by Z and W.
    private bool TryEvaluateContinuousPointHue(Vector4 point, bool preferDuocylinderRings, float phase, out float hue)
    {
        hue = 0f;
        float radius = point.magnitude;
        // A point at the origin has no direction, so the method reports false and hue stays 0.
        if (radius <= 0.00001f)
        {
            return false;
        }

        Vector4 direction = point / radius;
        float ringA = Angle01(direction.x, direction.y);
        // For a unit direction the non-duocylinder shade stays within about ±0.35, since z + w
        // lies within ±√2; e.g. duocylinder point (1, 0, 0, 1) normalises to (0.707, 0, 0, 0.707),
        // ring angle 0 and shade 0.25, so its hue is 0.25 plus phase.
        float shade = preferDuocylinderRings
            ? Angle01(direction.z, direction.w)
            : (direction.z + direction.w) * 0.25f;
        hue = Mathf.Repeat(ringA + shade + phase, 1f);
        return true;
    }
}
