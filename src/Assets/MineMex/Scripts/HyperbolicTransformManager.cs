/*
 * Each frame, this projects a target shape into the geometry space that geometryManager reports.
 * It moves the shape's direct children, and rewrites the points of its LineRenderers, its
 * line-topology meshes and its selected surface meshes. Update first runs four Sync passes, which
 * start tracking objects that have newly appeared and drop ones that were destroyed or moved away.
 * It then runs four Apply passes, which recompute render coordinates from the stored raw values,
 * and finally refreshes vertex labels. Every tracked object has a raw entry and an applied entry.
 * When the value now on the object differs from the last applied value, it was edited elsewhere,
 * so it becomes the new raw value and a projected value is not fed back in as input. SetTarget
 * writes raw geometry back to the old shape before it clears all tracking and syncs the new one.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Applies geometry-space projection on top of the existing skeleton .geo shape.
/// It keeps the original Euclidean vertex positions as the source of truth and
/// only rewrites the current render coordinates each frame.
/// </summary>
public class HyperbolicTransformManager : MonoBehaviour
{
    [Header("Managers")]
    public GeometryManager geometryManager;
    /// <summary>
    /// Optional: when it is null, UpdateLabelPositions returns at once and vertex labels are left
    /// alone.
    /// </summary>
    public LabelManager labelManager;

    /// <summary>
    /// Update does nothing while targetShape or geometryManager is null; only direct children are
    /// repositioned, but line renderers and meshes are gathered from all descendants, inactive ones
    /// included.
    /// </summary>
    [Header("Hyperbolic Target")]
    public GameObject targetShape;

    [Header("Hyperbolic Parameters")]
    public float poincareScale = 1.5f;
    /// <summary>
    /// Multiplied by the curvature in the Klein case; OnValidate keeps it at zero or above.
    /// </summary>
    public float kleinDistortion = 0.7f;

    /// <summary>
    /// Unprojected local positions of targetShape's direct children, which are the input to every
    /// projection.
    /// </summary>
    private readonly Dictionary<Transform, Vector3> rawLocalPositions = new Dictionary<Transform, Vector3>();
    /// <summary>
    /// Positions last written by ApplyHyperbolicTransform; a mismatch with the live value marks an
    /// outside edit.
    /// </summary>
    private readonly Dictionary<Transform, Vector3> appliedLocalPositions = new Dictionary<Transform, Vector3>();
    /// <summary>
    /// Line points in the line's own space, which is world space or local space depending on
    /// useWorldSpace.
    /// </summary>
    private readonly Dictionary<LineRenderer, Vector3[]> rawLinePositions = new Dictionary<LineRenderer, Vector3[]>();
    private readonly Dictionary<LineRenderer, Vector3[]> appliedLinePositions = new Dictionary<LineRenderer, Vector3[]>();
    /// <summary>
    /// Vertex pairs for meshes whose first submesh has Lines or LineStrip topology.
    /// </summary>
    private readonly Dictionary<MeshFilter, Vector3[]> rawMeshVertices = new Dictionary<MeshFilter, Vector3[]>();
    private readonly Dictionary<MeshFilter, Vector3[]> appliedMeshVertices = new Dictionary<MeshFilter, Vector3[]>();
    /// <summary>
    /// Vertex pairs for meshes accepted by ShouldTransformSurfaceMesh.
    /// </summary>
    private readonly Dictionary<MeshFilter, Vector3[]> rawSurfaceMeshVertices = new Dictionary<MeshFilter, Vector3[]>();
    private readonly Dictionary<MeshFilter, Vector3[]> appliedSurfaceMeshVertices = new Dictionary<MeshFilter, Vector3[]>();

    /// <summary>
    /// Without a geometry manager this is Euclidean4D, which TransformBySpace handles through its
    /// default case, returning points unchanged.
    /// </summary>
    public Shape4D.GeometrySpaceType spaceType => geometryManager != null
        ? geometryManager.currentSpace
        : Shape4D.GeometrySpaceType.Euclidean4D;

    private void Update()
    {
        if (targetShape == null || geometryManager == null)
            return;

        // Sync runs first so that the Apply passes, which iterate the raw dictionaries' keys,
        // include objects created since the last frame.
        SyncTrackedChildren();
        SyncTrackedLineRenderers();
        SyncTrackedLineMeshes();
        SyncTrackedSurfaceMeshes();

        ApplyHyperbolicTransform();
        ApplyLineRendererTransforms();
        ApplyLineMeshTransforms();
        ApplySurfaceMeshTransforms();
        // Runs last so the labels read vertex positions after this frame's projection.
        UpdateLabelPositions();
    }

    private void ApplyHyperbolicTransform()
    {
        foreach (Transform child in targetShape.transform)
        {
            Vector3 currentLocalPosition = child.localPosition;
            // Example: the last applied value is (0.6,0,0) and a script sets (1,0,0); these differ
            // by more than 1e-4, so (1,0,0) becomes the new raw source.
            if (appliedLocalPositions.TryGetValue(child, out Vector3 previousAppliedPosition))
            {
                if (!Approximately(currentLocalPosition, previousAppliedPosition))
                    rawLocalPositions[child] = currentLocalPosition;
            }
            else
            {
                rawLocalPositions[child] = currentLocalPosition;
            }

            // Always projecting from raw gives the same output every frame instead of compounding
            // the transform.
            Vector3 sourcePosition = rawLocalPositions[child];
            Vector3 transformedPosition = TransformBySpace(sourcePosition, spaceType);
            child.localPosition = transformedPosition;
            appliedLocalPositions[child] = transformedPosition;
        }
    }

    private void ApplyLineRendererTransforms()
    {
        // Keys are copied because the loop removes dictionary entries while it iterates.
        List<LineRenderer> keys = new List<LineRenderer>(rawLinePositions.Keys);
        for (int i = 0; i < keys.Count; i++)
        {
            LineRenderer line = keys[i];
            // Dictionary keys cannot be C# null, so this catches destroyed components, which
            // Unity's == reports as null.
            if (line == null)
            {
                rawLinePositions.Remove(line);
                appliedLinePositions.Remove(line);
                continue;
            }

            int count = line.positionCount;
            // A line with no points keeps its old raw entry and is not written to.
            if (count <= 0)
                continue;

            Vector3[] currentPositions = ReadLinePositions(line, count);
            // Raw is replaced when there is no applied record, when the point count has changed,
            // or when the points were edited after the last write.
            if (!appliedLinePositions.TryGetValue(line, out Vector3[] previousPositions) ||
                previousPositions == null ||
                previousPositions.Length != count ||
                !Approximately(currentPositions, previousPositions))
            {
                rawLinePositions[line] = currentPositions;
            }

            Vector3[] sourcePositions = rawLinePositions[line];
            if (sourcePositions == null || sourcePositions.Length != count)
                sourcePositions = rawLinePositions[line] = currentPositions;

            Vector3[] transformed = new Vector3[count];
            Transform shapeRoot = targetShape.transform;
            Transform lineTransform = line.transform;
            for (int p = 0; p < count; p++)
            {
                // Points are brought into targetShape's local space, so the projection is centred
                // on the shape root wherever the line sits, and are then returned to the line's
                // own space.
                Vector3 worldPoint = line.useWorldSpace ? sourcePositions[p] : lineTransform.TransformPoint(sourcePositions[p]);
                Vector3 localInShape = shapeRoot.InverseTransformPoint(worldPoint);
                Vector3 projectedLocal = TransformBySpace(localInShape, spaceType);
                Vector3 projectedWorld = shapeRoot.TransformPoint(projectedLocal);
                transformed[p] = line.useWorldSpace ? projectedWorld : lineTransform.InverseTransformPoint(projectedWorld);
            }

            line.SetPositions(transformed);
            // This is the same array handed to SetPositions; Apply only ever assigns new arrays
            // and never writes into a stored one.
            appliedLinePositions[line] = transformed;
        }
    }

    private void ApplyLineMeshTransforms()
    {
        List<MeshFilter> keys = new List<MeshFilter>(rawMeshVertices.Keys);
        for (int i = 0; i < keys.Count; i++)
        {
            MeshFilter filter = keys[i];
            if (filter == null)
            {
                rawMeshVertices.Remove(filter);
                appliedMeshVertices.Remove(filter);
                continue;
            }

            // Writes go to sharedMesh, so every MeshFilter that uses the same Mesh shows the
            // projected vertices.
            Mesh mesh = filter.sharedMesh;
            if (mesh == null || !IsLineMesh(mesh))
                continue;

            // mesh.vertices returns a fresh array; Clone below keeps the raw copy separate from
            // the arrays handed back to the mesh.
            Vector3[] currentVertices = mesh.vertices;
            if (currentVertices == null || currentVertices.Length == 0)
                continue;

            if (!appliedMeshVertices.TryGetValue(filter, out Vector3[] previousVertices) ||
                previousVertices == null ||
                previousVertices.Length != currentVertices.Length ||
                !Approximately(currentVertices, previousVertices))
            {
                rawMeshVertices[filter] = (Vector3[])currentVertices.Clone();
            }

            Vector3[] sourceVertices = rawMeshVertices[filter];
            if (sourceVertices == null || sourceVertices.Length != currentVertices.Length)
                sourceVertices = rawMeshVertices[filter] = (Vector3[])currentVertices.Clone();

            Vector3[] transformed = new Vector3[sourceVertices.Length];
            Transform shapeRoot = targetShape.transform;
            Transform meshTransform = filter.transform;
            for (int v = 0; v < sourceVertices.Length; v++)
            {
                Vector3 worldPoint = meshTransform.TransformPoint(sourceVertices[v]);
                Vector3 localInShape = shapeRoot.InverseTransformPoint(worldPoint);
                Vector3 projectedLocal = TransformBySpace(localInShape, spaceType);
                Vector3 projectedWorld = shapeRoot.TransformPoint(projectedLocal);
                transformed[v] = meshTransform.InverseTransformPoint(projectedWorld);
            }

            mesh.vertices = transformed;
            // Bounds are recomputed so culling matches the moved vertices; line meshes do not get
            // their normals recalculated.
            mesh.RecalculateBounds();
            appliedMeshVertices[filter] = transformed;
        }
    }

    private void ApplySurfaceMeshTransforms()
    {
        List<MeshFilter> keys = new List<MeshFilter>(rawSurfaceMeshVertices.Keys);
        for (int i = 0; i < keys.Count; i++)
        {
            MeshFilter filter = keys[i];
            if (filter == null)
            {
                rawSurfaceMeshVertices.Remove(filter);
                appliedSurfaceMeshVertices.Remove(filter);
                continue;
            }

            Mesh mesh = filter.sharedMesh;
            // Mirrors the line pass but excludes line topology; the tracked set was already
            // filtered by ShouldTransformSurfaceMesh during Sync.
            if (mesh == null || IsLineMesh(mesh))
                continue;

            Vector3[] currentVertices = mesh.vertices;
            if (currentVertices == null || currentVertices.Length == 0)
                continue;

            if (!appliedSurfaceMeshVertices.TryGetValue(filter, out Vector3[] previousVertices) ||
                previousVertices == null ||
                previousVertices.Length != currentVertices.Length ||
                !Approximately(currentVertices, previousVertices))
            {
                rawSurfaceMeshVertices[filter] = (Vector3[])currentVertices.Clone();
            }

            Vector3[] sourceVertices = rawSurfaceMeshVertices[filter];
            if (sourceVertices == null || sourceVertices.Length != currentVertices.Length)
                sourceVertices = rawSurfaceMeshVertices[filter] = (Vector3[])currentVertices.Clone();

            Vector3[] transformed = new Vector3[sourceVertices.Length];
            Transform shapeRoot = targetShape.transform;
            Transform meshTransform = filter.transform;
            for (int v = 0; v < sourceVertices.Length; v++)
            {
                Vector3 worldPoint = meshTransform.TransformPoint(sourceVertices[v]);
                Vector3 localInShape = shapeRoot.InverseTransformPoint(worldPoint);
                Vector3 projectedLocal = TransformBySpace(localInShape, spaceType);
                Vector3 projectedWorld = shapeRoot.TransformPoint(projectedLocal);
                transformed[v] = meshTransform.InverseTransformPoint(projectedWorld);
            }

            mesh.vertices = transformed;
            mesh.RecalculateBounds();
            // Surface shading depends on normals, and these change when the vertices move
            // nonuniformly.
            mesh.RecalculateNormals();
            appliedSurfaceMeshVertices[filter] = transformed;
        }
    }

    private Vector3 TransformBySpace(Vector3 source, Shape4D.GeometrySpaceType activeSpace)
    {
        // Curvature scales both projections; the 1.0 fallback is only reached when geometryManager
        // is null, and spaceType is then Euclidean4D anyway.
        float curvature = geometryManager != null ? geometryManager.GetHyperbolicCurvature() : 1.0f;

        switch (activeSpace)
        {
            case Shape4D.GeometrySpaceType.Hyperbolic3D_Poincare:
            {
                float squaredDistance = source.sqrMagnitude;

                // Example: source (1,0,0) with curvature 1 gives r²=1 and a factor of 0.5, so with
                // poincareScale 1.5 the result is (0.75,0,0); the origin is only scaled by 1.5.
                float conformalFactor = 1f / (1f + (squaredDistance * curvature));
                
                return source * conformalFactor * poincareScale;
            }
            case Shape4D.GeometrySpaceType.Hyperbolic3D_Klein:
            {
                float magnitude = Mathf.Sqrt(source.sqrMagnitude);
                // Points at or beyond radius 1 get a multiplier of exactly 1, so they are left in
                // place.
                float clamped = magnitude > 1f ? 1f : magnitude;
                float distortion = kleinDistortion * curvature;
                // Example: magnitude 0.5, kleinDistortion 0.7 and curvature 1 give a multiplier of
                // 1+0.7×0.5=1.35, so (0.5,0,0) becomes (0.675,0,0).
                return source * (1f + distortion * (1f - clamped));
            }
            default:
                return source;
        }
    }

    private void SyncTrackedChildren()
    {
        if (targetShape == null)
            return;

        // Stale keys are gathered first because a Dictionary cannot be modified while it is being
        // enumerated.
        List<Transform> stale = null;
        foreach (Transform child in rawLocalPositions.Keys)
        {
            // Children that were destroyed or reparented stop being tracked; their positions are
            // not restored.
            if (child == null || child.parent != targetShape.transform)
            {
                if (stale == null)
                    stale = new List<Transform>();
                stale.Add(child);
            }
        }

        if (stale != null)
        {
            foreach (Transform child in stale)
            {
                rawLocalPositions.Remove(child);
                appliedLocalPositions.Remove(child);
            }
        }

        foreach (Transform child in targetShape.transform)
        {
            // New children start with their current position as both raw and applied, so the next
            // Apply treats that position as the source.
            if (!rawLocalPositions.ContainsKey(child))
                rawLocalPositions[child] = child.localPosition;
            if (!appliedLocalPositions.ContainsKey(child))
                appliedLocalPositions[child] = child.localPosition;
        }
    }

    private void SyncTrackedLineRenderers()
    {
        if (targetShape == null)
            return;

        // The true argument includes inactive descendants, so hidden lines are tracked too.
        LineRenderer[] lines = targetShape.GetComponentsInChildren<LineRenderer>(true);
        HashSet<LineRenderer> current = new HashSet<LineRenderer>(lines);
        List<LineRenderer> stale = null;

        foreach (LineRenderer line in rawLinePositions.Keys)
        {
            if (line == null || !current.Contains(line))
            {
                if (stale == null)
                    stale = new List<LineRenderer>();
                stale.Add(line);
            }
        }

        if (stale != null)
        {
            for (int i = 0; i < stale.Count; i++)
            {
                rawLinePositions.Remove(stale[i]);
                appliedLinePositions.Remove(stale[i]);
            }
        }

        for (int i = 0; i < lines.Length; i++)
        {
            LineRenderer line = lines[i];
            // A line with no points is not tracked until it has some.
            if (line == null || line.positionCount <= 0)
                continue;
            if (rawLinePositions.ContainsKey(line))
                continue;

            Vector3[] positions = ReadLinePositions(line, line.positionCount);
            rawLinePositions[line] = positions;
            // Raw and applied start as the same array; this is harmless because Apply replaces
            // these entries rather than mutating them.
            appliedLinePositions[line] = positions;
        }
    }

    private void SyncTrackedLineMeshes()
    {
        if (targetShape == null)
            return;

        MeshFilter[] filters = targetShape.GetComponentsInChildren<MeshFilter>(true);
        HashSet<MeshFilter> current = new HashSet<MeshFilter>();
        for (int i = 0; i < filters.Length; i++)
        {
            MeshFilter filter = filters[i];
            if (filter == null || filter.sharedMesh == null)
                continue;
            // Only line-topology meshes are counted as current, so a mesh whose topology changes
            // is dropped below.
            if (!IsLineMesh(filter.sharedMesh))
                continue;

            current.Add(filter);
            if (!rawMeshVertices.ContainsKey(filter))
            {
                Vector3[] vertices = filter.sharedMesh.vertices;
                // A null vertex array is stored as an empty array; Apply skips meshes with zero
                // vertices.
                rawMeshVertices[filter] = vertices != null ? (Vector3[])vertices.Clone() : System.Array.Empty<Vector3>();
                appliedMeshVertices[filter] = vertices != null ? (Vector3[])vertices.Clone() : System.Array.Empty<Vector3>();
            }
        }

        List<MeshFilter> stale = null;
        foreach (MeshFilter filter in rawMeshVertices.Keys)
        {
            if (filter == null || !current.Contains(filter))
            {
                if (stale == null)
                    stale = new List<MeshFilter>();
                stale.Add(filter);
            }
        }

        if (stale != null)
        {
            for (int i = 0; i < stale.Count; i++)
            {
                rawMeshVertices.Remove(stale[i]);
                appliedMeshVertices.Remove(stale[i]);
            }
        }
    }

    private void SyncTrackedSurfaceMeshes()
    {
        if (targetShape == null)
            return;

        MeshFilter[] filters = targetShape.GetComponentsInChildren<MeshFilter>(true);
        HashSet<MeshFilter> current = new HashSet<MeshFilter>();
        for (int i = 0; i < filters.Length; i++)
        {
            MeshFilter filter = filters[i];
            // Null filters, line meshes and name-excluded meshes are left out, so any existing
            // entries for them are removed below.
            if (!ShouldTransformSurfaceMesh(filter))
                continue;

            current.Add(filter);
            if (!rawSurfaceMeshVertices.ContainsKey(filter))
            {
                Vector3[] vertices = filter.sharedMesh.vertices;
                rawSurfaceMeshVertices[filter] = vertices != null ? (Vector3[])vertices.Clone() : System.Array.Empty<Vector3>();
                appliedSurfaceMeshVertices[filter] = vertices != null ? (Vector3[])vertices.Clone() : System.Array.Empty<Vector3>();
            }
        }

        List<MeshFilter> stale = null;
        foreach (MeshFilter filter in rawSurfaceMeshVertices.Keys)
        {
            if (filter == null || !current.Contains(filter))
            {
                if (stale == null)
                    stale = new List<MeshFilter>();
                stale.Add(filter);
            }
        }

        if (stale == null)
            return;

        for (int i = 0; i < stale.Count; i++)
        {
            rawSurfaceMeshVertices.Remove(stale[i]);
            appliedSurfaceMeshVertices.Remove(stale[i]);
        }
    }

    private static Vector3[] ReadLinePositions(LineRenderer line, int count)
    {
        Vector3[] positions = new Vector3[count];
        // GetPositions fills the array up to its length, which the callers set to positionCount.
        line.GetPositions(positions);
        return positions;
    }

    /// <summary>
    /// Only submesh 0's topology is checked; any exception from GetTopology is treated as not a
    /// line mesh.
    /// </summary>
    internal static bool IsLineMesh(Mesh mesh)
    {
        if (mesh == null || mesh.subMeshCount <= 0)
            return false;

        try
        {
            MeshTopology topology = mesh.GetTopology(0);
            return topology == MeshTopology.Lines || topology == MeshTopology.LineStrip;
        }
        catch
        {
            return false;
        }
    }

    private static bool ShouldTransformSurfaceMesh(MeshFilter filter)
    {
        if (filter == null || filter.sharedMesh == null)
            return false;
        if (IsLineMesh(filter.sharedMesh))
            return false;

        // Name checks are case-insensitive; example: "FaceEdge" contains "edge" and is rejected
        // before the face check.
        string lowerName = filter.gameObject.name.ToLowerInvariant();
        // The vertex, edge and line exclusions come before the VisualOverrideExempt check, so that
        // component cannot bring back a mesh with those names.
        if (lowerName.Contains("vertex"))
            return false;
        
        if (lowerName.Contains("edge") || lowerName.Contains("line"))
            return false;

        if (filter.GetComponent<VisualOverrideExempt>() != null)
            return true;

        // With no VisualOverrideExempt component, a mesh qualifies only if its name contains
        // "face" or "surface".
        return lowerName.Contains("face") || lowerName.Contains("surface");
    }

    private static bool Approximately(Vector3 a, Vector3 b)
    {
        // The tolerance is a distance of 1e-4, compared in squared form as 1e-8 to avoid a square
        // root.
        return (a - b).sqrMagnitude <= 0.0001f * 0.0001f;
    }

    private static bool Approximately(Vector3[] a, Vector3[] b)
    {
        // A null array or a length mismatch counts as different, which makes callers take a new
        // raw copy.
        if (a == null || b == null)
            return false;
        if (a.Length != b.Length)
            return false;

        for (int i = 0; i < a.Length; i++)
        {
            if (!Approximately(a[i], b[i]))
                return false;
        }
        return true;
    }

    private void UpdateLabelPositions()
    {
        if (labelManager == null || targetShape == null)
            return;

        // The label group is keyed by the target's instance ID, written in invariant culture so
        // the key is the same in every locale.
        string groupId = targetShape.GetInstanceID().ToString(CultureInfo.InvariantCulture);
        Transform[] vertexTargets = CollectRuntimeVertexTargets(targetShape.transform);
        if (vertexTargets.Length == 0)
        {
            // With no vertex targets, this group's vertex labels are cleared instead of updated
            // with an empty array.
            labelManager.ClearLabels(LabelType.Vertex, groupId);
            return;
        }

        labelManager.UpdateLabelPositions(LabelType.Vertex, vertexTargets, groupId);
    }

    public void SetTarget(GameObject shape)
    {
        // Setting the same target again keeps the raw data and only re-syncs membership.
        if (targetShape == shape)
        {
            SyncTrackedChildren();
            SyncTrackedLineRenderers();
            SyncTrackedLineMeshes();
            SyncTrackedSurfaceMeshes();
            return;
        }

        // This must run before the dictionaries are cleared, since it reads the raw values to put
        // the old shape back.
        RestoreRawGeometry();
        targetShape = shape;
        rawLocalPositions.Clear();
        appliedLocalPositions.Clear();
        rawLinePositions.Clear();
        appliedLinePositions.Clear();
        rawMeshVertices.Clear();
        appliedMeshVertices.Clear();
        rawSurfaceMeshVertices.Clear();
        appliedSurfaceMeshVertices.Clear();

        SyncTrackedChildren();
        SyncTrackedLineRenderers();
        SyncTrackedLineMeshes();
        SyncTrackedSurfaceMeshes();
    }

    private void RestoreRawGeometry()
    {
        foreach (KeyValuePair<Transform, Vector3> entry in rawLocalPositions)
        {
            if (entry.Key != null)
                entry.Key.localPosition = entry.Value;
        }

        foreach (KeyValuePair<LineRenderer, Vector3[]> entry in rawLinePositions)
        {
            // A line whose point count has changed since it was recorded is left as it is.
            if (entry.Key != null && entry.Value != null && entry.Value.Length == entry.Key.positionCount)
                entry.Key.SetPositions(entry.Value);
        }

        RestoreRawMeshes(rawMeshVertices, false);
        RestoreRawMeshes(rawSurfaceMeshVertices, true);
    }

    private static void RestoreRawMeshes(Dictionary<MeshFilter, Vector3[]> source, bool recalculateNormals)
    {
        foreach (KeyValuePair<MeshFilter, Vector3[]> entry in source)
        {
            if (entry.Key == null || entry.Value == null)
                continue;
            Mesh mesh = entry.Key.sharedMesh;
            // A mesh whose vertex count no longer matches the stored copy is not restored.
            if (mesh == null || mesh.vertexCount != entry.Value.Length)
                continue;

            mesh.vertices = entry.Value;
            mesh.RecalculateBounds();
            if (recalculateNormals)
                mesh.RecalculateNormals();
        }
    }

    private void OnValidate()
    {
        if (poincareScale < 0f)
            poincareScale = 0f;
        if (kleinDistortion < 0f)
            kleinDistortion = 0f;
    }

    /// <summary>
    /// The result includes root itself if its name starts with "Vertex_", because
    /// GetComponentsInChildren covers the root; inactive objects are included as well.
    /// </summary>
    private static Transform[] CollectRuntimeVertexTargets(Transform root)
    {
        if (root == null)
            return System.Array.Empty<Transform>();

        return root.GetComponentsInChildren<Transform>(true)
            .Where(t => t != null && IsRuntimeVertexName(t.name))
            .OrderBy(t => ParseVertexIndex(t.name))
            .ThenBy(t => t.name, System.StringComparer.Ordinal)
            .ToArray();
    }

    private static bool IsRuntimeVertexName(string name)
    {
        return !string.IsNullOrEmpty(name) &&
               name.StartsWith("Vertex_", System.StringComparison.OrdinalIgnoreCase);
    }

    private static int ParseVertexIndex(string name)
    {
        if (string.IsNullOrEmpty(name))
            return int.MaxValue;

        // Only the first underscore is used; "Vertex_3_a" tries to parse "3_a", fails, and sorts
        // last.
        int separator = name.IndexOf('_');
        if (separator < 0 || separator + 1 >= name.Length)
            return int.MaxValue;

        return int.TryParse(name.Substring(separator + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
            ? v
            : int.MaxValue;
    }
}
