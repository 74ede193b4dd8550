/*
 * Exports the selected shapes as a timestamped folder of interchange files. Roots come from the
 * geometry manager or a scene search. Their visible meshes are flattened into one world-space
 * MeshSnapshot with rebased indices, and any 4D source data under them is recorded too.
 * TryExportRootsToDirectory writes the format groups the scope picks, then always ends with an
 * unsupported-formats note and a manifest naming every file written before it. Builders turn the
 * snapshot into text or bytes; only WriteText and WriteBinary touch disk, each recording its file
 * name in a shared list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// MonoBehaviour front end. Its instance methods resolve the selection and a timestamped folder.
/// Every step from snapshot to files is static and needs no instance.
/// </summary>
public sealed class InterchangeExportController : MonoBehaviour
{
    /// <summary>
    /// Subfolder under persistentDataPath that receives one timestamped directory per export.
    /// </summary>
    private const string ExportFolderName = "CreatorExports";
    /// <summary>
    /// Reused for every export: TryResolveExportRoots clears and refills it, so its contents only
    /// describe the most recent call.
    /// </summary>
    private readonly List<GameObject> selectedShapeBuffer = new List<GameObject>();

    /// <summary>
    /// Optional reference; when null at export time it is looked up once with FindAnyObjectByType
    /// and then kept.
    /// </summary>
    public GeometryManager geometryManager;

    /// <summary>
    /// Rebuilt on each read from Application.persistentDataPath, so it follows the platform's
    /// per-user data location.
    /// </summary>
    public string ExportFolder => Path.Combine(Application.persistentDataPath, ExportFolderName);

    /// <summary>
    /// Parameterless wrappers: each exports one scope and reports the outcome as a status message
    /// rather than returning it.
    /// </summary>
    public void ExportInterchangeBundle()
    {
        ExportSelectedShapes(InterchangeExportScope.Bundle, "Interchange bundle");
    }

    public void ExportMeshFormats()
    {
        ExportSelectedShapes(InterchangeExportScope.MeshFormats, "Mesh formats");
    }

    public void ExportMathDataFormats()
    {
        ExportSelectedShapes(InterchangeExportScope.MathDataFormats, "Math/data formats");
    }

    public void ExportVectorPhysicsFormats()
    {
        ExportSelectedShapes(InterchangeExportScope.VectorPhysicsFormats, "Vector/physics formats");
    }

    /// <summary>
    /// Same as the bundle export but returns the result instead of publishing a message; the error
    /// text is discarded, so callers only see false on failure.
    /// </summary>
    public bool TryExportInterchangeBundle(out InterchangeExportResult result)
    {
        return TryExportSelectedShapes(InterchangeExportScope.Bundle, out result, out _);
    }

    /// <summary>
    /// Resolves roots into the shared buffer first. When no shape is found, no directory name is
    /// made, nothing touches disk, and result is an empty InterchangeExportResult.
    /// </summary>
    public bool TryExportSelectedShapes(InterchangeExportScope scope, out InterchangeExportResult result, out string error)
    {
        if (!TryResolveExportRoots(selectedShapeBuffer, out error))
        {
            result = new InterchangeExportResult();
            return false;
        }

        // Only the path is computed here; TryExportRootsToDirectory creates it.
        string directory = CreateExportDirectory(scope);
        return TryExportRootsToDirectory(selectedShapeBuffer, directory, scope, out result, out error);
    }

    /// <summary>
    /// Static core usable with any root list and target directory. Returns false with a message
    /// when the roots expose no mesh vertices or when any file operation throws; files written
    /// before a throw stay on disk.
    /// </summary>
    public static bool TryExportRootsToDirectory(
        IEnumerable<GameObject> roots,
        string directory,
        InterchangeExportScope scope,
        out InterchangeExportResult result,
        out string error)
    {
        result = new InterchangeExportResult();
        error = string.Empty;
        // Snapshot collection happens before any directory creation, so an empty selection leaves
        // no folder behind.
        if (!TryCollectSnapshot(roots, out MeshSnapshot snapshot, out error))
        {
            return false;
        }

        try
        {
            // No-op when the folder already exists; files with the same names are then overwritten
            // by WriteAllText and WriteAllBytes.
            Directory.CreateDirectory(directory);
            var written = new List<string>();
            // Built before writing so the same list feeds both the unsupported-formats report and
            // the manifest.
            var unsupported = BuildUnsupportedPackageFormatNotes();
            // MeshFormats and VectorPhysicsFormats both include the full mesh group, and
            // VectorPhysics adds the SVG and VTK files on top. Only Bundle and MathDataFormats get
            // the math/data group.
            bool includeMesh = scope == InterchangeExportScope.Bundle
                || scope == InterchangeExportScope.MeshFormats
                || scope == InterchangeExportScope.VectorPhysicsFormats;
            bool includeMath = scope == InterchangeExportScope.Bundle || scope == InterchangeExportScope.MathDataFormats;
            bool includeVector = scope == InterchangeExportScope.Bundle || scope == InterchangeExportScope.VectorPhysicsFormats;

            if (includeMesh)
            {
                WriteMeshInterchangeFiles(snapshot, directory, written);
            }

            if (includeMath)
            {
                WriteMathAndDataFiles(snapshot, directory, written);
            }

            if (includeVector)
            {
                WriteVectorAndPhysicsFiles(snapshot, directory, written);
            }

            // These two always run, whatever the scope. The manifest is written last so its
            // writtenFiles list includes every earlier file, the unsupported report among them.
            // Its own name is added to written only after its text is built, so it appears in
            // result.WrittenFiles but not inside itself.
            WriteUnsupportedPackageFormatReport(directory, unsupported, written);
            WriteManifest(snapshot, directory, scope, written, unsupported);
            // Triangles holds flat index triples, so 36 indices report as 12 triangles.
            result = new InterchangeExportResult
            {
                DirectoryPath = directory,
                VertexCount = snapshot.Vertices.Count,
                TriangleCount = snapshot.Triangles.Count / 3,
                EdgeCount = snapshot.Edges.Count,
                Source4DVertexCount = snapshot.Source4DVertices.Count,
                WrittenFiles = written.ToArray(),
                UnsupportedPackageFormats = unsupported.ToArray()
            };
            return true;
        }
        catch (Exception exception)
        {
            // Only the exception message survives; the type and stack are dropped.
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Turns the Try result into a single status string for GameEventBus.PublishMessage, prefixed
    /// with the human-readable label.
    /// </summary>
    private void ExportSelectedShapes(InterchangeExportScope scope, string label)
    {
        if (TryExportSelectedShapes(scope, out InterchangeExportResult result, out string error))
        {
            // Only the directory and the vertex and triangle counts appear in the message; edge
            // and 4D counts stay in the result.
            GameEventBus.PublishMessage($"{label} exported: {result.DirectoryPath} ({result.VertexCount} vertices, {result.TriangleCount} triangles)");
        }
        else
        {
            GameEventBus.PublishMessage(label + " export failed: " + error);
        }
    }

    /// <summary>
    /// Fills roots by a fallback chain: the manager's selected roots, else the manager's current
    /// shape, else the first Rotatable4DObject found anywhere in the scene. Each later step runs
    /// only while the list is still empty.
    /// </summary>
    private bool TryResolveExportRoots(List<GameObject> roots, out string error)
    {
        error = string.Empty;
        roots.Clear();
        if (geometryManager == null)
        {
            geometryManager = FindAnyObjectByType<GeometryManager>();
        }

        // Null-conditional: without a manager the list stays empty and the scene-wide fallback
        // below applies.
        geometryManager?.GetSelectedShapeRoots(roots);
        if (roots.Count == 0 && geometryManager != null)
        {
            // Fallback when nothing is selected: the manager's current shape, if any.
            GameObject current = geometryManager.GetCurrentShape();
            if (current != null)
            {
                roots.Add(current);
            }
        }

        if (roots.Count == 0)
        {
            // Last resort searches the whole scene and takes a single object, even when several
            // exist.
            Rotatable4DObject direct = FindAnyObjectByType<Rotatable4DObject>();
            if (direct != null)
            {
                roots.Add(direct.gameObject);
            }
        }

        // Unity's overloaded null check also matches destroyed objects, so entries destroyed since
        // selection are dropped here. Walking backwards keeps indices valid while removing.
        for (int i = roots.Count - 1; i >= 0; i--)
        {
            if (roots[i] == null)
            {
                roots.RemoveAt(i);
            }
        }

        // Removes duplicates and keeps the first occurrence. IndexOf returns the earliest match,
        // so for [A, B, A] the entry at index 2 finds A at 0 and is removed, giving [A, B].
        for (int i = roots.Count - 1; i >= 0; i--)
        {
            if (roots.IndexOf(roots[i]) != i)
            {
                roots.RemoveAt(i);
            }
        }

        // Reached when the selection, current shape and scene search all came up empty.
        if (roots.Count == 0)
        {
            error = "select or load a shape before exporting interchange files";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Names the folder by scope and UTC time to the second: a prefix, the scope suffix, then
    /// yyyyMMdd_HHmmss. Two exports of the same scope within one second resolve to the same path.
    /// </summary>
    private string CreateExportDirectory(InterchangeExportScope scope)
    {
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        // Bundle and any other scope value fall through to the Bundle suffix.
        string suffix = scope switch
        {
            InterchangeExportScope.MeshFormats => "Mesh",
            InterchangeExportScope.MathDataFormats => "MathData",
            InterchangeExportScope.VectorPhysicsFormats => "VectorPhysics",
            _ => "Bundle"
        };
        return Path.Combine(ExportFolder, "4DShapes_Interchange_" + suffix + "_" + stamp);
    }

    /// <summary>
    /// Appends every root's visible meshes and 4D sources into one fresh snapshot. Null roots are
    /// skipped rather than failing. The call fails only for a null enumerable or when no vertex was
    /// collected.
    /// </summary>
    private static bool TryCollectSnapshot(IEnumerable<GameObject> roots, out MeshSnapshot snapshot, out string error)
    {
        snapshot = new MeshSnapshot();
        error = string.Empty;
        if (roots == null)
        {
            error = "no shape roots were provided";
            return false;
        }

        foreach (GameObject root in roots)
        {
            if (root == null)
            {
                continue;
            }

            // Mesh data and 4D data go to separate lists, so calling one before the other per root
            // doesn't affect either index space.
            CollectMeshFilters(root, snapshot);
            CollectSource4D(root, snapshot);
        }

        // This check also guarantees the non-empty list that RecalculateBounds reads its first
        // element from. A root with only 4D sources and no visible mesh therefore fails here.
        if (snapshot.Vertices.Count == 0)
        {
            error = "selected shapes did not expose a mesh to export";
            return false;
        }

        // Bounds must be ready before any builder runs, since the glTF accessors and the SVG
        // projection read them.
        snapshot.RecalculateBounds();
        return true;
    }

    /// <summary>
    /// Flattens every qualifying MeshFilter under root into the snapshot's shared lists. It
    /// transforms vertices to world space and rebases indices by the number of vertices already
    /// collected.
    /// </summary>
    private static void CollectMeshFilters(GameObject root, MeshSnapshot snapshot)
    {
        // Inactive children are returned too, then filtered out below by activeInHierarchy.
        MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
        foreach (MeshFilter filter in filters)
        {
            if (filter == null || filter.sharedMesh == null || !filter.gameObject.activeInHierarchy)
            {
                continue;
            }

            // A missing Renderer doesn't exclude the mesh; only an explicitly disabled one does,
            // and a missing one also means a white fallback color.
            Renderer renderer = filter.GetComponent<Renderer>();
            if (renderer != null && !renderer.enabled)
            {
                continue;
            }

            Mesh mesh = filter.sharedMesh;
            Vector3[] sourceVertices = mesh.vertices;
            if (sourceVertices == null || sourceVertices.Length == 0)
            {
                continue;
            }

            // Index base for this mesh: its local index 0 becomes vertexOffset in the combined
            // list. For example, a mesh collected after a 24-vertex one maps its triangle (0,1,2)
            // to (24,25,26).
            int vertexOffset = snapshot.Vertices.Count;
            Matrix4x4 l2w = filter.transform.localToWorldMatrix;
            // Normals go through the inverse transpose of the local-to-world matrix so they stay
            // perpendicular to surfaces under non-uniform scale; positions use the matrix itself.
            Matrix4x4 normalMatrix = l2w.inverse.transpose;
            Vector3[] sourceNormals = mesh.normals;
            Color[] sourceColors = mesh.colors;
            // Used for vertices beyond the mesh's color array, including meshes with no vertex
            // colors at all.
            Color fallback = ResolveFallbackColor(renderer);
            for (int i = 0; i < sourceVertices.Length; i++)
            {
                snapshot.Vertices.Add(l2w.MultiplyPoint3x4(sourceVertices[i]));
                // Missing normals default to up. A normal that collapses to near zero length after
                // transforming is also replaced by up, so Normals holds one usable unit vector per
                // vertex.
                Vector3 normal = sourceNormals != null && i < sourceNormals.Length
                    ? normalMatrix.MultiplyVector(sourceNormals[i]).normalized
                    : Vector3.up;
                snapshot.Normals.Add(normal.sqrMagnitude > 0.000001f ? normal : Vector3.up);
                // Keeps Colors parallel to Vertices, one entry per vertex.
                snapshot.Colors.Add(sourceColors != null && i < sourceColors.Length ? sourceColors[i] : fallback);
            }

            // Measured in triangles, not indices, to match MeshPart.TriangleStart.
            int triangleOffset = snapshot.Triangles.Count / 3;
            // Runs at least once; with zero submeshes it reads mesh.triangles as a single triangle
            // list.
            for (int subMesh = 0; subMesh < Mathf.Max(1, mesh.subMeshCount); subMesh++)
            {
                // GetIndices returns indices in the submesh's own topology, so a quad submesh
                // yields four indices per quad.
                MeshTopology topology = mesh.subMeshCount > 0 ? mesh.GetTopology(subMesh) : MeshTopology.Triangles;
                int[] indices = mesh.subMeshCount > 0 ? mesh.GetIndices(subMesh) : mesh.triangles;
                CollectSubMeshTopology(snapshot, topology, indices, vertexOffset);
            }

            // Records which slice of the combined vertex and triangle lists came from this mesh.
            // TriangleCount is taken after topology collection, so dropped triangles and line-only
            // submeshes add nothing to it.
            snapshot.Parts.Add(new MeshPart
            {
                RootName = root.name,
                MeshName = filter.gameObject.name,
                VertexStart = vertexOffset,
                VertexCount = sourceVertices.Length,
                TriangleStart = triangleOffset,
                TriangleCount = (snapshot.Triangles.Count / 3) - triangleOffset
            });
        }
    }

    /// <summary>
    /// Converts one submesh's index buffer into triangles and edges. Triangles and quads produce
    /// both; Lines and LineStrip produce only edges; other topologies such as points add nothing.
    /// Trailing indices that don't fill a whole primitive are ignored.
    /// </summary>
    private static void CollectSubMeshTopology(MeshSnapshot snapshot, MeshTopology topology, int[] indices, int vertexOffset)
    {
        if (indices == null || indices.Length == 0)
        {
            return;
        }

        switch (topology)
        {
            case MeshTopology.Triangles:
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    AddTriangle(snapshot, vertexOffset + indices[i], vertexOffset + indices[i + 1], vertexOffset + indices[i + 2]);
                }
                break;
            case MeshTopology.Quads:
                // Quad (a,b,c,d) becomes (a,b,c) and (a,c,d), split along the a–c diagonal and
                // keeping the quad's winding.
                for (int i = 0; i + 3 < indices.Length; i += 4)
                {
                    AddTriangle(snapshot, vertexOffset + indices[i], vertexOffset + indices[i + 1], vertexOffset + indices[i + 2]);
                    AddTriangle(snapshot, vertexOffset + indices[i], vertexOffset + indices[i + 2], vertexOffset + indices[i + 3]);
                }
                break;
            case MeshTopology.Lines:
                for (int i = 0; i + 1 < indices.Length; i += 2)
                {
                    AddEdge(snapshot, vertexOffset + indices[i], vertexOffset + indices[i + 1]);
                }
                break;
            case MeshTopology.LineStrip:
                // Strip step is 1: indices 0,1,2,3 give edges (0,1), (1,2) and (2,3).
                for (int i = 0; i + 1 < indices.Length; i++)
                {
                    AddEdge(snapshot, vertexOffset + indices[i], vertexOffset + indices[i + 1]);
                }
                break;
        }
    }

    /// <summary>
    /// Appends one triangle and its three edges. A triangle that repeats an index is dropped
    /// entirely, while a zero-area triangle with three distinct indices is kept.
    /// </summary>
    private static void AddTriangle(MeshSnapshot snapshot, int a, int b, int c)
    {
        if (a == b || b == c || c == a)
        {
            return;
        }

        snapshot.Triangles.Add(a);
        snapshot.Triangles.Add(b);
        snapshot.Triangles.Add(c);
        AddEdge(snapshot, a, b);
        AddEdge(snapshot, b, c);
        AddEdge(snapshot, c, a);
    }

    /// <summary>
    /// Records an undirected edge once. The pair is stored smaller index first, so (7,3) and (3,7)
    /// share the key (3,7). EdgeSet rejects repeats and Edges keeps first-seen order, so an edge
    /// shared by adjacent triangles appears only once.
    /// </summary>
    private static void AddEdge(MeshSnapshot snapshot, int a, int b)
    {
        if (a == b)
        {
            return;
        }

        var edge = a < b ? new Vector2Int(a, b) : new Vector2Int(b, a);
        if (snapshot.EdgeSet.Add(edge))
        {
            snapshot.Edges.Add(edge);
        }
    }

    /// <summary>
    /// Copies each Rotatable4DObject's model and rotated 4D vertices, tagged with root and shape
    /// name. Edges, faces and a cell count are added when a freshly built model for its procedural
    /// shape has the same vertex count. Indices are rebased by offset into the combined
    /// Source4DVertices list, as mesh indices are.
    /// </summary>
    private static void CollectSource4D(GameObject root, MeshSnapshot snapshot)
    {
        Rotatable4DObject[] sources = root.GetComponentsInChildren<Rotatable4DObject>(true);
        foreach (Rotatable4DObject source in sources)
        {
            if (source == null)
            {
                continue;
            }

            int offset = snapshot.Source4DVertices.Count;
            Vector4[] model = source.GetVertices();
            Vector4[] rotated = source.GetRotatedVertices();
            // The enum name labels every vertex of this source in the CSV output.
            string shapeName = source.proceduralShape.ToString();
            for (int i = 0; i < model.Length; i++)
            {
                // When the rotated array is shorter than the model array, the model vertex stands
                // in for each missing rotated one.
                Vector4 rotatedVertex = i < rotated.Length ? rotated[i] : model[i];
                snapshot.Source4DVertices.Add(new Source4DVertex
                {
                    RootName = root.name,
                    ShapeName = shapeName,
                    LocalIndex = i,
                    Model = model[i],
                    Rotated = rotatedVertex
                });
            }

            // Topology is rebuilt from the shape enum rather than read from the component. Any
            // exception from the factory leaves the source with vertices but no topology.
            ShapeModel4D topology = null;
            try
            {
                topology = ShapeModelFactory4D.Create(source.proceduralShape);
            }
            catch
            {
                topology = null;
            }

            // If the component's vertex count differs from the factory model's, the factory
            // indices can't be matched to these vertices. Edges, faces and cells are then all
            // skipped for that source.
            if (topology != null && topology.VertexCount == model.Length)
            {
                foreach (Vector2Int edge in topology.EdgePairs)
                {
                    // Factory edge indices are local to the source, so adding offset points them
                    // at this source's rows in the combined list.
                    snapshot.Source4DEdges.Add(new Vector2Int(offset + edge.x, offset + edge.y));
                }

                foreach (int[] face in topology.FacePolygons)
                {
                    // Null faces and faces with fewer than three indices are not exported.
                    if (face != null && face.Length >= 3)
                    {
                        int[] remapped = new int[face.Length];
                        for (int i = 0; i < face.Length; i++)
                        {
                            remapped[i] = offset + face[i];
                        }

                        snapshot.Source4DFaces.Add(remapped);
                    }
                }

                // Summed across all sources; only the count is kept, not which vertices form each
                // cell.
                snapshot.Source4DCellCount += topology.CellCount;
            }
        }
    }

    /// <summary>
    /// Material tint for vertices without a vertex color. _BaseColor is checked before _Color, and
    /// white is returned when neither exists or there is no renderer or material.
    /// </summary>
    private static Color ResolveFallbackColor(Renderer renderer)
    {
        if (renderer == null || renderer.sharedMaterial == null)
        {
            return Color.white;
        }

        Material material = renderer.sharedMaterial;
        if (material.HasProperty("_BaseColor"))
        {
            return material.GetColor("_BaseColor");
        }

        if (material.HasProperty("_Color"))
        {
            return material.GetColor("_Color");
        }

        return Color.white;
    }

    /// <summary>
    /// Mesh group. Six text formats are always written; glTF and GLB are skipped when there are no
    /// triangles, and USDZ is written regardless.
    /// </summary>
    private static void WriteMeshInterchangeFiles(MeshSnapshot snapshot, string directory, List<string> written)
    {
        WriteText(directory, "mesh.obj", BuildObj(snapshot), written);
        WriteText(directory, "mesh.mtl", BuildMtl(), written);
        WriteText(directory, "mesh.stl", BuildStl(snapshot), written);
        WriteText(directory, "mesh.ply", BuildPly(snapshot), written);
        WriteText(directory, "mesh.usda", BuildUsda(snapshot), written);
        WriteText(directory, "mesh.fbx", BuildFbxAscii(snapshot), written);
        WriteGltf(snapshot, directory, written);
        WriteGlb(snapshot, directory, written);
        WriteUsdz(snapshot, directory, written);
    }

    /// <summary>
    /// Math/data group. The NPZ and MAT files are built in memory and written as bytes; everything
    /// else is UTF-8 text.
    /// </summary>
    private static void WriteMathAndDataFiles(MeshSnapshot snapshot, string directory, List<string> written)
    {
        WriteText(directory, "mesh.json", BuildMeshJson(snapshot), written);
        WriteText(directory, "mesh_vertices.csv", BuildVertexCsv(snapshot), written);
        WriteText(directory, "mesh_triangles.csv", BuildTriangleCsv(snapshot), written);
        WriteText(directory, "mesh_edges.csv", BuildEdgeCsv(snapshot), written);
        WriteText(directory, "source_4d_vertices.csv", BuildSource4DVertexCsv(snapshot), written);
        WriteText(directory, "source_4d_topology.json", BuildSource4DTopologyJson(snapshot), written);
        WriteText(directory, "mesh_numpy.py", BuildNumpyScript(snapshot), written);
        WriteText(directory, "mesh_matlab.m", BuildMatlabScript(snapshot), written);
        WriteText(directory, "mesh_wolfram.wl", BuildWolframScript(snapshot), written);
        // Binary containers are assembled fully in memory and written in one call each.
        WriteBinary(directory, "mesh.npz", BuildNpz(snapshot), written);
        WriteBinary(directory, "mesh.mat", BuildMatFile(snapshot), written);
    }

    private static void WriteVectorAndPhysicsFiles(MeshSnapshot snapshot, string directory, List<string> written)
    {
        WriteText(directory, "mesh_wire.svg", BuildSvg(snapshot), written);
        WriteText(directory, "mesh.vtk", BuildVtk(snapshot), written);
        WriteText(directory, "mesh.vtp", BuildVtp(snapshot), written);
    }

    /// <summary>
    /// Every text file is written as UTF-8 without a byte-order mark, and the file name is recorded
    /// only after the write succeeds.
    /// </summary>
    private static void WriteText(string directory, string fileName, string content, List<string> written)
    {
        File.WriteAllText(Path.Combine(directory, fileName), content, new UTF8Encoding(false));
        written.Add(fileName);
    }

    private static void WriteBinary(string directory, string fileName, byte[] content, List<string> written)
    {
        File.WriteAllBytes(Path.Combine(directory, fileName), content);
        written.Add(fileName);
    }

    /// <summary>
    /// Wavefront OBJ with per-vertex RGB appended to each v line, one vn per vertex, faces, then
    /// every unique edge as an l line. OBJ indices are 1-based, so each stored index gets +1.
    /// </summary>
    private static string BuildObj(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# 4D Shapes mesh interchange export");
        sb.AppendLine("mtllib mesh.mtl");
        sb.AppendLine("o 4D_Shapes_Export");
        for (int i = 0; i < snapshot.Vertices.Count; i++)
        {
            Vector3 v = snapshot.Vertices[i];
            Color c = i < snapshot.Colors.Count ? snapshot.Colors[i] : Color.white;
            sb.Append("v ").Append(F(v.x)).Append(' ').Append(F(v.y)).Append(' ').Append(F(v.z))
                .Append(' ').Append(F(c.r)).Append(' ').Append(F(c.g)).Append(' ').Append(F(c.b)).AppendLine();
        }

        for (int i = 0; i < snapshot.Normals.Count; i++)
        {
            Vector3 n = snapshot.Normals[i];
            sb.Append("vn ").Append(F(n.x)).Append(' ').Append(F(n.y)).Append(' ').Append(F(n.z)).AppendLine();
        }

        sb.AppendLine("usemtl 4DShapesDefault");
        for (int i = 0; i + 2 < snapshot.Triangles.Count; i += 3)
        {
            int a = snapshot.Triangles[i] + 1;
            int b = snapshot.Triangles[i + 1] + 1;
            int c = snapshot.Triangles[i + 2] + 1;
            // Uses the vertex//normal form with the same index twice, which holds because Normals
            // is parallel to Vertices. Triangle (0,1,2) becomes f 1//1 2//2 3//3.
            sb.Append("f ").Append(a).Append("//").Append(a).Append(' ')
                .Append(b).Append("//").Append(b).Append(' ')
                .Append(c).Append("//").Append(c).AppendLine();
        }

        // Edges include those of triangles as well as standalone line edges, so the l lines trace
        // the full wireframe.
        for (int i = 0; i < snapshot.Edges.Count; i++)
        {
            Vector2Int edge = snapshot.Edges[i];
            sb.Append("l ").Append(edge.x + 1).Append(' ').Append(edge.y + 1).AppendLine();
        }

        return sb.ToString();
    }

    private static string BuildMtl()
    {
        // Fixed material named by both the mtllib and usemtl lines of the OBJ; the same diffuse
        // and specular values are repeated in the FBX material.
        return "newmtl 4DShapesDefault\nKd 0.72 0.86 1.0\nKa 0.05 0.05 0.06\nKs 0.2 0.25 0.3\nNs 32\nd 1.0\n";
    }

    /// <summary>
    /// ASCII STL with one facet per triangle. Each facet normal is recomputed from the triangle's
    /// corners, not taken from the vertex normals, and edges and colors are not written.
    /// </summary>
    private static string BuildStl(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("solid 4D_Shapes_Export");
        for (int i = 0; i + 2 < snapshot.Triangles.Count; i += 3)
        {
            Vector3 a = snapshot.Vertices[snapshot.Triangles[i]];
            Vector3 b = snapshot.Vertices[snapshot.Triangles[i + 1]];
            Vector3 c = snapshot.Vertices[snapshot.Triangles[i + 2]];
            Vector3 n = CalculateNormal(a, b, c);
            sb.Append("  facet normal ").Append(F(n.x)).Append(' ').Append(F(n.y)).Append(' ').Append(F(n.z)).AppendLine();
            sb.AppendLine("    outer loop");
            sb.Append("      vertex ").Append(F(a.x)).Append(' ').Append(F(a.y)).Append(' ').Append(F(a.z)).AppendLine();
            sb.Append("      vertex ").Append(F(b.x)).Append(' ').Append(F(b.y)).Append(' ').Append(F(b.z)).AppendLine();
            sb.Append("      vertex ").Append(F(c.x)).Append(' ').Append(F(c.y)).Append(' ').Append(F(c.z)).AppendLine();
            sb.AppendLine("    endloop");
            sb.AppendLine("  endfacet");
        }

        sb.AppendLine("endsolid 4D_Shapes_Export");
        return sb.ToString();
    }

    /// <summary>
    /// ASCII PLY with vertex colors as 0–255 bytes, triangle faces as 3-index lists and a custom
    /// edge element; indices stay 0-based.
    /// </summary>
    private static string BuildPly(MeshSnapshot snapshot)
    {
        int faceCount = snapshot.Triangles.Count / 3;
        var sb = new StringBuilder();
        sb.AppendLine("ply");
        sb.AppendLine("format ascii 1.0");
        sb.AppendLine("comment 4D Shapes mesh interchange export");
        sb.Append("element vertex ").Append(snapshot.Vertices.Count).AppendLine();
        sb.AppendLine("property float x");
        sb.AppendLine("property float y");
        sb.AppendLine("property float z");
        sb.AppendLine("property uchar red");
        sb.AppendLine("property uchar green");
        sb.AppendLine("property uchar blue");
        sb.AppendLine("property uchar alpha");
        sb.Append("element face ").Append(faceCount).AppendLine();
        // Each face line starts with its vertex count (always 3 here) as an unsigned byte,
        // followed by int indices.
        sb.AppendLine("property list uchar int vertex_indices");
        // A custom element declared after faces; its rows follow the face rows in the body,
        // matching header order.
        sb.Append("element edge ").Append(snapshot.Edges.Count).AppendLine();
        sb.AppendLine("property int vertex1");
        sb.AppendLine("property int vertex2");
        sb.AppendLine("end_header");
        for (int i = 0; i < snapshot.Vertices.Count; i++)
        {
            Vector3 v = snapshot.Vertices[i];
            Color c = i < snapshot.Colors.Count ? snapshot.Colors[i] : Color.white;
            // ColorByte clamps before scaling, so 0.5 becomes 128 and 1.2 becomes 255.
            sb.Append(F(v.x)).Append(' ').Append(F(v.y)).Append(' ').Append(F(v.z)).Append(' ')
                .Append(ColorByte(c.r)).Append(' ').Append(ColorByte(c.g)).Append(' ').Append(ColorByte(c.b)).Append(' ').Append(ColorByte(c.a)).AppendLine();
        }

        // Body order must match header order: vertices, then faces, then edges.
        for (int i = 0; i + 2 < snapshot.Triangles.Count; i += 3)
        {
            sb.Append("3 ").Append(snapshot.Triangles[i]).Append(' ')
                .Append(snapshot.Triangles[i + 1]).Append(' ')
                .Append(snapshot.Triangles[i + 2]).AppendLine();
        }

        for (int i = 0; i < snapshot.Edges.Count; i++)
        {
            sb.Append(snapshot.Edges[i].x).Append(' ').Append(snapshot.Edges[i].y).AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Minimal USDA stage: one Mesh prim under an Xform holding world-space points, a 3 for each
    /// face and the flat triangle indices. Normals, colors and edges are not written, and
    /// subdivisionScheme none marks the mesh as a plain polygon mesh rather than a subdivision
    /// surface.
    /// </summary>
    private static string BuildUsda(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("#usda 1.0");
        sb.AppendLine("(");
        sb.AppendLine("    defaultPrim = \"Shapes4D\"");
        sb.AppendLine(")");
        sb.AppendLine();
        sb.AppendLine("def Xform \"Shapes4D\"");
        sb.AppendLine("{");
        sb.AppendLine("    def Mesh \"ProjectedMesh\"");
        sb.AppendLine("    {");
        sb.Append("        point3f[] points = [");
        // A separator goes before every element except the first; the list builders below repeat
        // this pattern.
        for (int i = 0; i < snapshot.Vertices.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            Vector3 v = snapshot.Vertices[i];
            sb.Append('(').Append(F(v.x)).Append(", ").Append(F(v.y)).Append(", ").Append(F(v.z)).Append(')');
        }
        sb.AppendLine("]");

        sb.Append("        int[] faceVertexCounts = [");
        // One entry per triangle, since every face here is a triangle.
        for (int i = 0; i < snapshot.Triangles.Count / 3; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            sb.Append('3');
        }
        sb.AppendLine("]");

        sb.Append("        int[] faceVertexIndices = [");
        for (int i = 0; i < snapshot.Triangles.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            sb.Append(snapshot.Triangles[i]);
        }
        sb.AppendLine("]");
        sb.AppendLine("        uniform token subdivisionScheme = \"none\"");
        sb.AppendLine("    }");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Hand-written ASCII FBX 7.4 document with one Geometry, one Model with identity transform and
    /// one Material, joined in the Connections block by their numeric IDs. Only positions, triangle
    /// indices and per-vertex normals are written.
    /// </summary>
    private static string BuildFbxAscii(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("; FBX 7.4.0 project file");
        sb.AppendLine("; 4D Shapes static mesh interchange export");
        sb.AppendLine("FBXHeaderExtension:  {");
        sb.AppendLine("    FBXHeaderVersion: 1003");
        sb.AppendLine("    FBXVersion: 7400");
        sb.AppendLine("    Creator: \"4D Shapes\"");
        sb.AppendLine("}");
        sb.AppendLine("GlobalSettings:  {");
        sb.AppendLine("    Version: 1000");
        sb.AppendLine("    Properties70:  {");
        sb.AppendLine("        P: \"UpAxis\", \"int\", \"Integer\", \"\",1");
        sb.AppendLine("        P: \"UpAxisSign\", \"int\", \"Integer\", \"\",1");
        sb.AppendLine("        P: \"FrontAxis\", \"int\", \"Integer\", \"\",2");
        sb.AppendLine("        P: \"FrontAxisSign\", \"int\", \"Integer\", \"\",1");
        sb.AppendLine("        P: \"CoordAxis\", \"int\", \"Integer\", \"\",0");
        sb.AppendLine("        P: \"CoordAxisSign\", \"int\", \"Integer\", \"\",1");
        sb.AppendLine("    }");
        sb.AppendLine("}");
        sb.AppendLine("Definitions:  {");
        sb.AppendLine("    Version: 100");
        sb.AppendLine("    Count: 3");
        sb.AppendLine("    ObjectType: \"Geometry\" { Count: 1 }");
        sb.AppendLine("    ObjectType: \"Model\" { Count: 1 }");
        sb.AppendLine("    ObjectType: \"Material\" { Count: 1 }");
        sb.AppendLine("}");
        sb.AppendLine("Objects:  {");
        // IDs 100000, 100001 and 100002 must match the C: lines at the end, which attach the
        // geometry and the material to the model.
        sb.AppendLine("    Geometry: 100000, \"Geometry::4DShapesMesh\", \"Mesh\" {");
        AppendFbxVector3Array(sb, "Vertices", snapshot.Vertices, "        ");
        AppendFbxPolygonVertexIndex(sb, snapshot);
        sb.AppendLine("        GeometryVersion: 124");
        sb.AppendLine("        LayerElementNormal: 0 {");
        sb.AppendLine("            Version: 101");
        sb.AppendLine("            Name: \"\"");
        // ByVertice with Direct reference means one normal per vertex in vertex order, which holds
        // because Normals is parallel to Vertices.
        sb.AppendLine("            MappingInformationType: \"ByVertice\"");
        sb.AppendLine("            ReferenceInformationType: \"Direct\"");
        AppendFbxVector3Array(sb, "Normals", snapshot.Normals, "            ");
        sb.AppendLine("        }");
        sb.AppendLine("        Layer: 0 {");
        sb.AppendLine("            Version: 100");
        sb.AppendLine("            LayerElement:  { Type: \"LayerElementNormal\" TypedIndex: 0 }");
        sb.AppendLine("        }");
        sb.AppendLine("    }");
        sb.AppendLine("    Model: 100001, \"Model::4D Shapes Export\", \"Mesh\" {");
        sb.AppendLine("        Version: 232");
        sb.AppendLine("        Properties70:  {");
        sb.AppendLine("            P: \"Lcl Translation\", \"Lcl Translation\", \"\", \"A\",0,0,0");
        sb.AppendLine("            P: \"Lcl Rotation\", \"Lcl Rotation\", \"\", \"A\",0,0,0");
        sb.AppendLine("            P: \"Lcl Scaling\", \"Lcl Scaling\", \"\", \"A\",1,1,1");
        sb.AppendLine("        }");
        sb.AppendLine("        Shading: T");
        sb.AppendLine("        Culling: \"CullingOff\"");
        sb.AppendLine("    }");
        sb.AppendLine("    Material: 100002, \"Material::4DShapesDefault\", \"\" {");
        sb.AppendLine("        Version: 102");
        sb.AppendLine("        ShadingModel: \"phong\"");
        sb.AppendLine("        Properties70:  {");
        sb.AppendLine("            P: \"DiffuseColor\", \"Color\", \"\", \"A\",0.72,0.86,1");
        sb.AppendLine("            P: \"SpecularColor\", \"Color\", \"\", \"A\",0.2,0.25,0.3");
        sb.AppendLine("        }");
        sb.AppendLine("    }");
        sb.AppendLine("}");
        sb.AppendLine("Connections:  {");
        sb.AppendLine("    C: \"OO\",100000,100001");
        sb.AppendLine("    C: \"OO\",100002,100001");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Writes a named FBX array. The *N count is the number of scalars, three per vector, and the
    /// values follow on one comma-separated a: line.
    /// </summary>
    private static void AppendFbxVector3Array(StringBuilder sb, string name, List<Vector3> values, string indent)
    {
        sb.Append(indent).Append(name).Append(": *").Append(values.Count * 3).AppendLine(" {");
        sb.Append(indent).Append("    a: ");
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            Vector3 v = values[i];
            sb.Append(F(v.x)).Append(',').Append(F(v.y)).Append(',').Append(F(v.z));
        }
        sb.AppendLine();
        sb.Append(indent).AppendLine("}");
    }

    /// <summary>
    /// FBX ends each polygon by writing its last index as its bitwise complement, -(i+1), so
    /// triangle (0,1,2) becomes 0,1,-3. The header count is the total number of indices.
    /// </summary>
    private static void AppendFbxPolygonVertexIndex(StringBuilder sb, MeshSnapshot snapshot)
    {
        sb.Append("        PolygonVertexIndex: *").Append(snapshot.Triangles.Count).AppendLine(" {");
        sb.Append("            a: ");
        for (int i = 0; i + 2 < snapshot.Triangles.Count; i += 3)
        {
            // i advances by 3, so this comma separates whole triangles; the commas inside a
            // triangle are added below.
            if (i > 0)
            {
                sb.Append(',');
            }
            sb.Append(snapshot.Triangles[i]).Append(',')
                .Append(snapshot.Triangles[i + 1]).Append(',')
                .Append(-(snapshot.Triangles[i + 2] + 1));
        }
        sb.AppendLine();
        sb.AppendLine("        }");
    }

    /// <summary>
    /// Separate-file glTF: the binary buffer goes to mesh.bin and the JSON points at it by relative
    /// uri. Nothing is written when there are no triangles, so a line-only selection produces
    /// neither mesh.bin nor mesh.gltf.
    /// </summary>
    private static void WriteGltf(MeshSnapshot snapshot, string directory, List<string> written)
    {
        if (snapshot.Triangles.Count == 0)
        {
            return;
        }

        // Offsets and lengths from the binary layout feed the bufferViews, keeping JSON and buffer
        // consistent.
        byte[] bin = BuildGltfBinary(snapshot, out int positionOffset, out int positionByteLength, out int indexOffset, out int indexByteLength);
        WriteBinary(directory, "mesh.bin", bin, written);
        string json = BuildGltfJson(snapshot, bin.Length, "mesh.bin", positionOffset, positionByteLength, indexOffset, indexByteLength);
        WriteText(directory, "mesh.gltf", json, written);
    }

    /// <summary>
    /// Binary glTF: same buffer and JSON as WriteGltf but with no uri, since the buffer is carried
    /// in the GLB's own binary chunk. The buffer is rebuilt here rather than shared with WriteGltf.
    /// </summary>
    private static void WriteGlb(MeshSnapshot snapshot, string directory, List<string> written)
    {
        if (snapshot.Triangles.Count == 0)
        {
            return;
        }

        byte[] bin = BuildGltfBinary(snapshot, out int positionOffset, out int positionByteLength, out int indexOffset, out int indexByteLength);
        string json = BuildGltfJson(snapshot, bin.Length, null, positionOffset, positionByteLength, indexOffset, indexByteLength);
        byte[] glb = BuildGlbBytes(json, bin);
        WriteBinary(directory, "mesh.glb", glb, written);
    }

    /// <summary>
    /// USDZ is a zip of uncompressed entries whose data starts on 64-byte boundaries, so the USDA
    /// text is packed with an alignment of 64.
    /// </summary>
    private static void WriteUsdz(MeshSnapshot snapshot, string directory, List<string> written)
    {
        byte[] usda = Encoding.UTF8.GetBytes(BuildUsda(snapshot));
        byte[] usdz = BuildStoredZip(new[] { new StoredZipEntry("mesh.usda", usda) }, 64);
        WriteBinary(directory, "mesh.usdz", usdz, written);
    }

    /// <summary>
    /// Lays out positions as little-endian float triples, then unsigned 32-bit indices, each block
    /// on a 4-byte boundary, and reports each block's offset and length. For 8 vertices and 12
    /// triangles: positions at 0 with 96 bytes, indices at 96 with 144 bytes, 240 bytes total.
    /// </summary>
    private static byte[] BuildGltfBinary(MeshSnapshot snapshot, out int positionOffset, out int positionByteLength, out int indexOffset, out int indexByteLength)
    {
        using var stream = new MemoryStream();
        using var bw = new BinaryWriter(stream);
        positionOffset = (int)stream.Position;
        for (int i = 0; i < snapshot.Vertices.Count; i++)
        {
            Vector3 value = snapshot.Vertices[i];
            // Non-finite coordinates become 0, so the buffer holds only finite floats.
            bw.Write(Clean(value.x));
            bw.Write(Clean(value.y));
            bw.Write(Clean(value.z));
        }
        positionByteLength = (int)stream.Position - positionOffset;
        // Twelve bytes per vertex already give a multiple of four, so this normally adds nothing;
        // it keeps the index block on the 4-byte boundary glTF accessors need.
        PadStream4(stream);

        indexOffset = (int)stream.Position;
        for (int i = 0; i < snapshot.Triangles.Count; i++)
        {
            // Indices are written as unsigned 32-bit values, matching componentType 5125 in the
            // index accessor.
            bw.Write((uint)snapshot.Triangles[i]);
        }
        indexByteLength = (int)stream.Position - indexOffset;
        PadStream4(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Emits a one-node, one-mesh glTF 2.0 document with two accessors: POSITION from bufferView 0
    /// and indices from bufferView 1. A null or empty bufferUri leaves out the uri, which is the
    /// GLB case.
    /// </summary>
    private static string BuildGltfJson(MeshSnapshot snapshot, int bufferLength, string bufferUri, int positionOffset, int positionByteLength, int indexOffset, int indexByteLength)
    {
        Bounds bounds = snapshot.Bounds;
        var sb = new StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine("  \"asset\": { \"version\": \"2.0\", \"generator\": \"4D Shapes Interchange Export\" },");
        sb.AppendLine("  \"scene\": 0,");
        sb.AppendLine("  \"scenes\": [{ \"nodes\": [0] }],");
        sb.AppendLine("  \"nodes\": [{ \"name\": \"4D Shapes Export\", \"mesh\": 0 }],");
        // mode 4 is the glTF code for a triangle list.
        sb.AppendLine("  \"meshes\": [{ \"primitives\": [{ \"attributes\": { \"POSITION\": 0 }, \"indices\": 1, \"mode\": 4 }] }],");
        sb.Append("  \"buffers\": [{ ");
        if (!string.IsNullOrEmpty(bufferUri))
        {
            sb.Append("\"uri\": \"").Append(EscapeJson(bufferUri)).Append("\", ");
        }
        sb.Append("\"byteLength\": ").Append(bufferLength).AppendLine(" }],");
        sb.AppendLine("  \"bufferViews\": [");
        // 34962 and 34963 are the glTF bufferView targets for vertex attribute data and index
        // data.
        sb.Append("    { \"buffer\": 0, \"byteOffset\": ").Append(positionOffset).Append(", \"byteLength\": ").Append(positionByteLength).AppendLine(", \"target\": 34962 },");
        sb.Append("    { \"buffer\": 0, \"byteOffset\": ").Append(indexOffset).Append(", \"byteLength\": ").Append(indexByteLength).AppendLine(", \"target\": 34963 }");
        sb.AppendLine("  ],");
        sb.AppendLine("  \"accessors\": [");
        // componentType 5126 is float and 5125 unsigned int in glTF. glTF requires min and max on
        // POSITION accessors; they come from snapshot.Bounds, which must already be recalculated.
        sb.Append("    { \"bufferView\": 0, \"componentType\": 5126, \"count\": ").Append(snapshot.Vertices.Count).Append(", \"type\": \"VEC3\", \"min\": [")
            .Append(F(bounds.min.x)).Append(", ").Append(F(bounds.min.y)).Append(", ").Append(F(bounds.min.z)).Append("], \"max\": [")
            .Append(F(bounds.max.x)).Append(", ").Append(F(bounds.max.y)).Append(", ").Append(F(bounds.max.z)).AppendLine("] },");
        // count is the number of indices, not triangles.
        sb.Append("    { \"bufferView\": 1, \"componentType\": 5125, \"count\": ").Append(snapshot.Triangles.Count).AppendLine(", \"type\": \"SCALAR\" }");
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Packs JSON and binary into one GLB: a 12-byte header (magic, version 2, total length), then
    /// a JSON chunk and a BIN chunk, each with an 8-byte header and padded to 4 bytes. For 1,001
    /// bytes of JSON and 240 of binary: chunk lengths 1,004 and 240, total 12+8+1004+8+240 = 1,272.
    /// </summary>
    private static byte[] BuildGlbBytes(string json, byte[] bin)
    {
        byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
        int jsonLength = Align4(jsonBytes.Length);
        int binLength = Align4(bin.Length);
        // 20 covers the 12-byte file header plus the JSON chunk header; the second 8 is the BIN
        // chunk header.
        int total = 12 + 8 + jsonLength + 8 + binLength;
        using var stream = new MemoryStream(total);
        using var bw = new BinaryWriter(stream);
        bw.Write(0x46546C67u);
        bw.Write(2u);
        bw.Write((uint)total);
        // JSON chunk header: padded length, then the chunk type.
        bw.Write((uint)jsonLength);
        bw.Write(0x4E4F534Au);
        bw.Write(jsonBytes);
        // The JSON chunk is padded with spaces, which still parse as JSON whitespace; the binary
        // chunk below is padded with zeros.
        for (int i = jsonBytes.Length; i < jsonLength; i++)
        {
            bw.Write((byte)0x20);
        }
        // BIN chunk header with the same layout: padded length, then chunk type.
        bw.Write((uint)binLength);
        bw.Write(0x004E4942u);
        bw.Write(bin);
        for (int i = bin.Length; i < binLength; i++)
        {
            bw.Write((byte)0);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Self-describing JSON of the combined mesh: counts, one object per vertex with position and
    /// RGBA, 0-based triangle and edge lists, and the per-mesh parts with their slices. Normals are
    /// left out here; the vertex CSV carries them.
    /// </summary>
    private static string BuildMeshJson(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine("  \"generator\": \"4D Shapes Interchange Export\",");
        sb.AppendLine("  \"coordinateSystem\": \"Unity world coordinates for projected mesh; source4D uses model and rotated XYZW\",");
        sb.Append("  \"vertexCount\": ").Append(snapshot.Vertices.Count).AppendLine(",");
        sb.Append("  \"triangleCount\": ").Append(snapshot.Triangles.Count / 3).AppendLine(",");
        sb.Append("  \"edgeCount\": ").Append(snapshot.Edges.Count).AppendLine(",");
        sb.AppendLine("  \"vertices\": [");
        for (int i = 0; i < snapshot.Vertices.Count; i++)
        {
            Vector3 v = snapshot.Vertices[i];
            Color c = i < snapshot.Colors.Count ? snapshot.Colors[i] : Color.white;
            sb.Append("    { \"index\": ").Append(i)
                .Append(", \"x\": ").Append(F(v.x))
                .Append(", \"y\": ").Append(F(v.y))
                .Append(", \"z\": ").Append(F(v.z))
                .Append(", \"r\": ").Append(F(c.r))
                .Append(", \"g\": ").Append(F(c.g))
                .Append(", \"b\": ").Append(F(c.b))
                .Append(", \"a\": ").Append(F(c.a)).Append(" }");
            // A trailing comma on every element but the last keeps the array valid JSON; the same
            // pattern repeats for edges, parts and the other lists.
            sb.AppendLine(i + 1 < snapshot.Vertices.Count ? "," : string.Empty);
        }
        sb.AppendLine("  ],");
        AppendIntTriples(sb, "triangles", snapshot.Triangles);
        sb.AppendLine(",");
        sb.AppendLine("  \"edges\": [");
        for (int i = 0; i < snapshot.Edges.Count; i++)
        {
            Vector2Int edge = snapshot.Edges[i];
            sb.Append("    [").Append(edge.x).Append(", ").Append(edge.y).Append(']');
            sb.AppendLine(i + 1 < snapshot.Edges.Count ? "," : string.Empty);
        }
        sb.AppendLine("  ],");
        sb.AppendLine("  \"parts\": [");
        for (int i = 0; i < snapshot.Parts.Count; i++)
        {
            MeshPart part = snapshot.Parts[i];
            sb.Append("    { \"root\": \"").Append(EscapeJson(part.RootName)).Append("\", \"mesh\": \"").Append(EscapeJson(part.MeshName))
                .Append("\", \"vertexStart\": ").Append(part.VertexStart).Append(", \"vertexCount\": ").Append(part.VertexCount)
                .Append(", \"triangleStart\": ").Append(part.TriangleStart).Append(", \"triangleCount\": ").Append(part.TriangleCount).Append(" }");
            sb.AppendLine(i + 1 < snapshot.Parts.Count ? "," : string.Empty);
        }
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Writes a JSON array of index triples but stops after the closing bracket without a newline,
    /// leaving the caller to decide what follows; BuildMeshJson adds a comma.
    /// </summary>
    private static void AppendIntTriples(StringBuilder sb, string propertyName, List<int> values)
    {
        sb.Append("  \"").Append(propertyName).AppendLine("\": [");
        for (int i = 0; i + 2 < values.Count; i += 3)
        {
            sb.Append("    [").Append(values[i]).Append(", ").Append(values[i + 1]).Append(", ").Append(values[i + 2]).Append(']');
            sb.AppendLine(i + 3 < values.Count ? "," : string.Empty);
        }
        sb.Append("  ]");
    }

    /// <summary>
    /// One row per vertex with position, normal and color; a missing normal or color falls back to
    /// up or white.
    /// </summary>
    private static string BuildVertexCsv(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("index,x,y,z,nx,ny,nz,r,g,b,a");
        for (int i = 0; i < snapshot.Vertices.Count; i++)
        {
            Vector3 v = snapshot.Vertices[i];
            Vector3 n = i < snapshot.Normals.Count ? snapshot.Normals[i] : Vector3.up;
            Color c = i < snapshot.Colors.Count ? snapshot.Colors[i] : Color.white;
            sb.Append(i).Append(',').Append(F(v.x)).Append(',').Append(F(v.y)).Append(',').Append(F(v.z)).Append(',')
                .Append(F(n.x)).Append(',').Append(F(n.y)).Append(',').Append(F(n.z)).Append(',')
                .Append(F(c.r)).Append(',').Append(F(c.g)).Append(',').Append(F(c.b)).Append(',').Append(F(c.a)).AppendLine();
        }
        return sb.ToString();
    }

    private static string BuildTriangleCsv(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("triangle,a,b,c");
        for (int i = 0; i + 2 < snapshot.Triangles.Count; i += 3)
        {
            sb.Append(i / 3).Append(',').Append(snapshot.Triangles[i]).Append(',')
                .Append(snapshot.Triangles[i + 1]).Append(',').Append(snapshot.Triangles[i + 2]).AppendLine();
        }
        return sb.ToString();
    }

    private static string BuildEdgeCsv(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("edge,a,b");
        for (int i = 0; i < snapshot.Edges.Count; i++)
        {
            sb.Append(i).Append(',').Append(snapshot.Edges[i].x).Append(',').Append(snapshot.Edges[i].y).AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Each row keeps the global index next to root, shape name and the index within its source, so
    /// rows can be traced back to their Rotatable4DObject. Text fields go through Csv for quoting.
    /// </summary>
    private static string BuildSource4DVertexCsv(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("index,root,shape,localIndex,x,y,z,w,rotatedX,rotatedY,rotatedZ,rotatedW");
        for (int i = 0; i < snapshot.Source4DVertices.Count; i++)
        {
            Source4DVertex vertex = snapshot.Source4DVertices[i];
            sb.Append(i).Append(',').Append(Csv(vertex.RootName)).Append(',').Append(Csv(vertex.ShapeName)).Append(',').Append(vertex.LocalIndex).Append(',')
                .Append(F(vertex.Model.x)).Append(',').Append(F(vertex.Model.y)).Append(',').Append(F(vertex.Model.z)).Append(',').Append(F(vertex.Model.w)).Append(',')
                .Append(F(vertex.Rotated.x)).Append(',').Append(F(vertex.Rotated.y)).Append(',').Append(F(vertex.Rotated.z)).Append(',').Append(F(vertex.Rotated.w)).AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Topology indices here refer to the global index column of source_4d_vertices.csv. Faces are
    /// variable-length polygons, so the face arrays can differ in length.
    /// </summary>
    private static string BuildSource4DTopologyJson(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("{");
        sb.Append("  \"source4DVertexCount\": ").Append(snapshot.Source4DVertices.Count).AppendLine(",");
        sb.Append("  \"source4DEdgeCount\": ").Append(snapshot.Source4DEdges.Count).AppendLine(",");
        sb.Append("  \"source4DFaceCount\": ").Append(snapshot.Source4DFaces.Count).AppendLine(",");
        sb.Append("  \"source4DCellCount\": ").Append(snapshot.Source4DCellCount).AppendLine(",");
        sb.AppendLine("  \"edges\": [");
        for (int i = 0; i < snapshot.Source4DEdges.Count; i++)
        {
            Vector2Int edge = snapshot.Source4DEdges[i];
            sb.Append("    [").Append(edge.x).Append(", ").Append(edge.y).Append(']');
            sb.AppendLine(i + 1 < snapshot.Source4DEdges.Count ? "," : string.Empty);
        }
        sb.AppendLine("  ],");
        sb.AppendLine("  \"faces\": [");
        for (int i = 0; i < snapshot.Source4DFaces.Count; i++)
        {
            int[] face = snapshot.Source4DFaces[i];
            sb.Append("    [");
            for (int j = 0; j < face.Length; j++)
            {
                if (j > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(face[j]);
            }
            sb.Append(']');
            sb.AppendLine(i + 1 < snapshot.Source4DFaces.Count ? "," : string.Empty);
        }
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Python script that embeds the arrays as literals; run as a script, it writes mesh.npz with
    /// the same array names BuildNpz uses. Indices stay 0-based.
    /// </summary>
    private static string BuildNumpyScript(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("import numpy as np");
        sb.AppendLine();
        sb.Append("vertices = np.array(").Append(BuildPythonVector3List(snapshot.Vertices)).AppendLine(", dtype=np.float32)");
        // dtype int32 matches the integer .npy arrays that BuildNpz writes.
        sb.Append("triangles = np.array(").Append(BuildPythonTriangleList(snapshot.Triangles)).AppendLine(", dtype=np.int32)");
        sb.Append("edges = np.array(").Append(BuildPythonEdgeList(snapshot.Edges)).AppendLine(", dtype=np.int32)");
        sb.Append("source4d_vertices = np.array(").Append(BuildPythonVector4List(snapshot.Source4DVertices, false)).AppendLine(", dtype=np.float32)");
        sb.Append("source4d_rotated = np.array(").Append(BuildPythonVector4List(snapshot.Source4DVertices, true)).AppendLine(", dtype=np.float32)");
        sb.AppendLine();
        sb.AppendLine("if __name__ == \"__main__\":");
        // The main guard means importing the script only defines the arrays; the npz file is
        // written only when it is run directly.
        sb.AppendLine("    np.savez(\"mesh.npz\", vertices=vertices, triangles=triangles, edges=edges, source4d_vertices=source4d_vertices, source4d_rotated=source4d_rotated)");
        return sb.ToString();
    }

    /// <summary>
    /// MATLAB script assigning matrices; triangle and edge indices are shifted to 1-based because
    /// MATLAB indexes from 1.
    /// </summary>
    private static string BuildMatlabScript(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("% 4D Shapes mesh interchange export");
        AppendMatlabMatrix(sb, "vertices", snapshot.Vertices);
        AppendMatlabTriangles(sb, "triangles", snapshot.Triangles, true);
        AppendMatlabEdges(sb, "edges", snapshot.Edges, true);
        AppendMatlabSource4D(sb, "source4d_vertices", snapshot.Source4DVertices, false);
        AppendMatlabSource4D(sb, "source4d_rotated", snapshot.Source4DVertices, true);
        return sb.ToString();
    }

    /// <summary>
    /// Wolfram Language assignments as nested brace lists; indices become 1-based, as in the MATLAB
    /// output.
    /// </summary>
    private static string BuildWolframScript(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("(* 4D Shapes mesh interchange export *)");
        sb.Append("vertices = ").Append(BuildWolframVector3List(snapshot.Vertices)).AppendLine(";");
        sb.Append("triangles = ").Append(BuildWolframTriangleList(snapshot.Triangles, true)).AppendLine(";");
        sb.Append("edges = ").Append(BuildWolframEdgeList(snapshot.Edges, true)).AppendLine(";");
        sb.Append("source4DVertices = ").Append(BuildWolframVector4List(snapshot.Source4DVertices, false)).AppendLine(";");
        sb.Append("source4DRotated = ").Append(BuildWolframVector4List(snapshot.Source4DVertices, true)).AppendLine(";");
        return sb.ToString();
    }

    /// <summary>
    /// NPZ is a zip of .npy files, so each array becomes a stored entry; alignment 0 means no
    /// padding field. Arrays are 2D: vertices N×3, triangles T×3, edges E×2, and the two 4D arrays
    /// V×4.
    /// </summary>
    private static byte[] BuildNpz(MeshSnapshot snapshot)
    {
        return BuildStoredZip(new[]
        {
            new StoredZipEntry("vertices.npy", BuildNpyFloat32(BuildFloatArray(snapshot.Vertices), snapshot.Vertices.Count, 3)),
            new StoredZipEntry("triangles.npy", BuildNpyInt32(BuildTriangleArray(snapshot.Triangles), snapshot.Triangles.Count / 3, 3)),
            new StoredZipEntry("edges.npy", BuildNpyInt32(BuildEdgeArray(snapshot.Edges), snapshot.Edges.Count, 2)),
            new StoredZipEntry("source4d_vertices.npy", BuildNpyFloat32(BuildSource4DArray(snapshot.Source4DVertices, false), snapshot.Source4DVertices.Count, 4)),
            new StoredZipEntry("source4d_rotated.npy", BuildNpyFloat32(BuildSource4DArray(snapshot.Source4DVertices, true), snapshot.Source4DVertices.Count, 4))
        }, 0);
    }

    /// <summary>
    /// Header first, then raw little-endian float32 values in row-major order, matching
    /// fortran_order False in the header. Non-finite values are written as 0.
    /// </summary>
    private static byte[] BuildNpyFloat32(float[] values, int rows, int columns)
    {
        using var stream = new MemoryStream();
        WriteNpyHeader(stream, "<f4", rows, columns);
        // The header writer is created with leaveOpen, so disposing it inside WriteNpyHeader
        // leaves this stream usable here.
        using var bw = new BinaryWriter(stream);
        for (int i = 0; i < values.Length; i++)
        {
            bw.Write(Clean(values[i]));
        }
        return stream.ToArray();
    }

    private static byte[] BuildNpyInt32(int[] values, int rows, int columns)
    {
        using var stream = new MemoryStream();
        WriteNpyHeader(stream, "<i4", rows, columns);
        using var bw = new BinaryWriter(stream);
        for (int i = 0; i < values.Length; i++)
        {
            bw.Write(values[i]);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Writes the .npy version 1.0 preamble: magic, two version bytes, a 2-byte little-endian
    /// header length, then an ASCII dict padded with spaces and ending in a newline so data starts
    /// on a 16-byte boundary. The 10 in the padding formula is those six magic, two version and two
    /// length bytes.
    /// </summary>
    private static void WriteNpyHeader(Stream stream, string descriptor, int rows, int columns)
    {
        byte[] magic = { 0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y' };
        stream.Write(magic, 0, magic.Length);
        stream.WriteByte(1);
        stream.WriteByte(0);
        // Dict text in the Python-literal form numpy reads; fortran_order False declares row-major
        // data.
        string header = "{'descr': '" + descriptor + "', 'fortran_order': False, 'shape': (" + rows.ToString(CultureInfo.InvariantCulture) + ", " + columns.ToString(CultureInfo.InvariantCulture) + "), }";
        int totalBeforePadding = header.Length + 1;
        // Example: <f4 with shape (8, 3) gives a 59-character dict, 60 with the newline; 10 + 60 =
        // 70 and 70 % 16 = 6, so 10 spaces are inserted and the data starts at byte 80.
        int padding = (16 - ((10 + totalBeforePadding) % 16)) % 16;
        while (padding-- > 0)
        {
            header += " ";
        }
        header += "\n";
        // ASCII keeps one byte per character, so padding computed from the string length matches
        // the byte count.
        byte[] headerBytes = Encoding.ASCII.GetBytes(header);
        using var bw = new BinaryWriter(stream, Encoding.ASCII, true);
        // The header length is a 2-byte value, which caps the header at 65,535 bytes.
        bw.Write((ushort)headerBytes.Length);
        bw.Write(headerBytes);
    }

    /// <summary>
    /// Builds a version 5 MAT-file in memory: a 128-byte header, then one double matrix element per
    /// array. Triangle and edge indices are stored 1-based as doubles, as MATLAB indexing expects.
    /// </summary>
    private static byte[] BuildMatFile(MeshSnapshot snapshot)
    {
        using var stream = new MemoryStream();
        byte[] header = new byte[128];
        string text = "MATLAB 5.0 MAT-file, 4D Shapes interchange export";
        byte[] textBytes = Encoding.ASCII.GetBytes(text);
        // Descriptive text fills at most the first 116 bytes; the rest stays zero up to the
        // version and endian fields.
        Array.Copy(textBytes, header, Mathf.Min(116, textBytes.Length));
        // Bytes 124–125 hold the version and 126–127 the two-character endian indicator that
        // readers use to detect byte order.
        header[124] = 0;
        header[125] = 1;
        header[126] = (byte)'I';
        header[127] = (byte)'M';
        stream.Write(header, 0, header.Length);
        // Each array becomes a named variable in the file, in this order.
        WriteMatDoubleMatrix(stream, "vertices", BuildDoubleRows(snapshot.Vertices), snapshot.Vertices.Count, 3);
        WriteMatDoubleMatrix(stream, "triangles", BuildDoubleTriangleRows(snapshot.Triangles, true), snapshot.Triangles.Count / 3, 3);
        WriteMatDoubleMatrix(stream, "edges", BuildDoubleEdgeRows(snapshot.Edges, true), snapshot.Edges.Count, 2);
        WriteMatDoubleMatrix(stream, "source4d_vertices", BuildDoubleSource4DRows(snapshot.Source4DVertices, false), snapshot.Source4DVertices.Count, 4);
        WriteMatDoubleMatrix(stream, "source4d_rotated", BuildDoubleSource4DRows(snapshot.Source4DVertices, true), snapshot.Source4DVertices.Count, 4);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes one real double matrix element: array-flags, dimensions, name and data subelements,
    /// each padded to 8 bytes. They are built in a scratch stream first so the outer tag can carry
    /// their total byte count.
    /// </summary>
    private static void WriteMatDoubleMatrix(Stream output, string name, double[] rowMajorValues, int rows, int columns)
    {
        using var ms = new MemoryStream();
        // Array-flags subelement: an 8-byte payload holding the class word and a flags word.
        WriteMatTag(ms, 6, 8);
        using (var bw = new BinaryWriter(ms, Encoding.ASCII, true))
        {
            bw.Write((uint)6);
            bw.Write((uint)0);
        }
        PadStream8(ms);
        // Dimensions subelement: rows, then columns, as 32-bit ints.
        WriteMatTag(ms, 5, 8);
        using (var bw = new BinaryWriter(ms, Encoding.ASCII, true))
        {
            bw.Write(rows);
            bw.Write(columns);
        }
        PadStream8(ms);
        byte[] nameBytes = Encoding.ASCII.GetBytes(name);
        // Name bytes are followed by zero padding up to the next multiple of 8.
        WriteMatTag(ms, 1, nameBytes.Length);
        ms.Write(nameBytes, 0, nameBytes.Length);
        PadStream8(ms);
        // Real part: rows × columns doubles at 8 bytes each.
        WriteMatTag(ms, 9, rows * columns * 8);
        using (var bw = new BinaryWriter(ms, Encoding.ASCII, true))
        {
            // MAT data is column-major, so the row-major input is transposed while writing: a 2×3
            // vertex matrix goes out as x0, x1, y0, y1, z0, z1. Indices past the input's end are
            // written as 0.
            for (int c = 0; c < columns; c++)
            {
                for (int r = 0; r < rows; r++)
                {
                    int index = r * columns + c;
                    bw.Write(index >= 0 && index < rowMajorValues.Length ? rowMajorValues[index] : 0.0);
                }
            }
        }
        PadStream8(ms);
        byte[] matrix = ms.ToArray();
        // The outer matrix tag's byte count covers every padded subelement written above.
        WriteMatTag(output, 14, matrix.Length);
        output.Write(matrix, 0, matrix.Length);
        PadStream8(output);
    }

    /// <summary>
    /// Each MAT data element starts with a 32-bit type and a 32-bit byte count, both little-endian.
    /// </summary>
    private static void WriteMatTag(Stream stream, int type, int byteCount)
    {
        using var bw = new BinaryWriter(stream, Encoding.ASCII, true);
        bw.Write(type);
        bw.Write(byteCount);
    }

    /// <summary>
    /// Flattens vectors row-major: vertex i fills slots 3i, 3i+1 and 3i+2. No Clean here, since
    /// BuildNpyFloat32 cleans while writing.
    /// </summary>
    private static float[] BuildFloatArray(List<Vector3> values)
    {
        float[] data = new float[values.Count * 3];
        for (int i = 0; i < values.Count; i++)
        {
            data[i * 3] = values[i].x;
            data[i * 3 + 1] = values[i].y;
            data[i * 3 + 2] = values[i].z;
        }
        return data;
    }

    private static int[] BuildTriangleArray(List<int> triangles)
    {
        // Triangles only ever grows by whole triples in AddTriangle, so the copy has exactly three
        // values per row.
        return triangles == null ? Array.Empty<int>() : triangles.ToArray();
    }

    private static int[] BuildEdgeArray(List<Vector2Int> edges)
    {
        int[] data = new int[edges.Count * 2];
        for (int i = 0; i < edges.Count; i++)
        {
            data[i * 2] = edges[i].x;
            data[i * 2 + 1] = edges[i].y;
        }
        return data;
    }

    private static float[] BuildSource4DArray(List<Source4DVertex> values, bool rotated)
    {
        float[] data = new float[values.Count * 4];
        for (int i = 0; i < values.Count; i++)
        {
            // rotated selects which of the two 4D positions fills the array.
            Vector4 v = rotated ? values[i].Rotated : values[i].Model;
            data[i * 4] = v.x;
            data[i * 4 + 1] = v.y;
            data[i * 4 + 2] = v.z;
            data[i * 4 + 3] = v.w;
        }
        return data;
    }

    private static double[] BuildDoubleRows(List<Vector3> values)
    {
        double[] data = new double[values.Count * 3];
        for (int i = 0; i < values.Count; i++)
        {
            // Non-finite values become 0 before widening to double.
            data[i * 3] = Clean(values[i].x);
            data[i * 3 + 1] = Clean(values[i].y);
            data[i * 3 + 2] = Clean(values[i].z);
        }
        return data;
    }

    /// <summary>
    /// Array length rounds down to whole triangles, and offset turns 0-based indices into 1-based
    /// ones when oneBased is set.
    /// </summary>
    private static double[] BuildDoubleTriangleRows(List<int> values, bool oneBased)
    {
        double[] data = new double[(values.Count / 3) * 3];
        int offset = oneBased ? 1 : 0;
        for (int i = 0; i < data.Length && i < values.Count; i++)
        {
            data[i] = values[i] + offset;
        }
        return data;
    }

    private static double[] BuildDoubleEdgeRows(List<Vector2Int> values, bool oneBased)
    {
        double[] data = new double[values.Count * 2];
        int offset = oneBased ? 1 : 0;
        for (int i = 0; i < values.Count; i++)
        {
            data[i * 2] = values[i].x + offset;
            data[i * 2 + 1] = values[i].y + offset;
        }
        return data;
    }

    private static double[] BuildDoubleSource4DRows(List<Source4DVertex> values, bool rotated)
    {
        double[] data = new double[values.Count * 4];
        for (int i = 0; i < values.Count; i++)
        {
            Vector4 v = rotated ? values[i].Rotated : values[i].Model;
            data[i * 4] = Clean(v.x);
            data[i * 4 + 1] = Clean(v.y);
            data[i * 4 + 2] = Clean(v.z);
            data[i * 4 + 3] = Clean(v.w);
        }
        return data;
    }

    /// <summary>
    /// Orthographic wireframe seen down the Z axis. X and Y share one scale so the larger bounds
    /// extent fills the 1024 square minus a 48-unit margin, and Y is flipped because SVG y grows
    /// downward. Z is ignored.
    /// </summary>
    private static string BuildSvg(MeshSnapshot snapshot)
    {
        float minX = snapshot.Bounds.min.x;
        float maxX = snapshot.Bounds.max.x;
        float minY = snapshot.Bounds.min.y;
        float maxY = snapshot.Bounds.max.y;
        // A minimum extent avoids dividing by zero for flat or single-point bounds.
        float width = Mathf.Max(0.0001f, maxX - minX);
        float height = Mathf.Max(0.0001f, maxY - minY);
        const float viewSize = 1024f;
        const float pad = 48f;
        // One scale for both axes keeps proportions.
        float scale = (viewSize - pad * 2f) / Mathf.Max(width, height);

        float X(float x) => pad + (x - minX) * scale;
        // Example: X from -1 to 1 and Y from -0.5 to 0.5 give scale 928 / 2 = 464, so X(-1) = 48,
        // X(1) = 976, Y(-0.5) = 976 and Y(0.5) = 512; the shorter axis doesn't fill the square.
        float Y(float y) => viewSize - (pad + (y - minY) * scale);

        var sb = new StringBuilder();
        sb.AppendLine("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 1024 1024\" width=\"1024\" height=\"1024\">");
        sb.AppendLine("  <rect width=\"1024\" height=\"1024\" fill=\"none\"/>");
        sb.AppendLine("  <g stroke=\"#72d7ff\" stroke-width=\"2\" stroke-linecap=\"round\" fill=\"none\">");
        for (int i = 0; i < snapshot.Edges.Count; i++)
        {
            Vector2Int edge = snapshot.Edges[i];
            if (edge.x < 0 || edge.y < 0 || edge.x >= snapshot.Vertices.Count || edge.y >= snapshot.Vertices.Count)
            {
                continue;
            }
            Vector3 a = snapshot.Vertices[edge.x];
            Vector3 b = snapshot.Vertices[edge.y];
            sb.Append("    <line x1=\"").Append(F(X(a.x))).Append("\" y1=\"").Append(F(Y(a.y)))
                .Append("\" x2=\"").Append(F(X(b.x))).Append("\" y2=\"").Append(F(Y(b.y))).AppendLine("\"/>");
        }
        sb.AppendLine("  </g>");
        sb.AppendLine("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Legacy ASCII VTK polydata with points, triangles and lines. The second number after POLYGONS
    /// and LINES is the total integer count of that section, each cell's leading size included: 4
    /// per triangle and 3 per edge.
    /// </summary>
    private static string BuildVtk(MeshSnapshot snapshot)
    {
        int faceCount = snapshot.Triangles.Count / 3;
        var sb = new StringBuilder();
        sb.AppendLine("# vtk DataFile Version 3.0");
        sb.AppendLine("4D Shapes mesh interchange export");
        sb.AppendLine("ASCII");
        sb.AppendLine("DATASET POLYDATA");
        sb.Append("POINTS ").Append(snapshot.Vertices.Count).AppendLine(" float");
        for (int i = 0; i < snapshot.Vertices.Count; i++)
        {
            Vector3 v = snapshot.Vertices[i];
            sb.Append(F(v.x)).Append(' ').Append(F(v.y)).Append(' ').Append(F(v.z)).AppendLine();
        }

        sb.Append("POLYGONS ").Append(faceCount).Append(' ').Append(faceCount * 4).AppendLine();
        for (int i = 0; i + 2 < snapshot.Triangles.Count; i += 3)
        {
            sb.Append("3 ").Append(snapshot.Triangles[i]).Append(' ')
                .Append(snapshot.Triangles[i + 1]).Append(' ')
                .Append(snapshot.Triangles[i + 2]).AppendLine();
        }

        sb.Append("LINES ").Append(snapshot.Edges.Count).Append(' ').Append(snapshot.Edges.Count * 3).AppendLine();
        for (int i = 0; i < snapshot.Edges.Count; i++)
        {
            sb.Append("2 ").Append(snapshot.Edges[i].x).Append(' ').Append(snapshot.Edges[i].y).AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// XML VTK PolyData with ASCII arrays; polys and lines each use a connectivity array plus an
    /// offsets array of cumulative end positions.
    /// </summary>
    private static string BuildVtp(MeshSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\"?>");
        sb.AppendLine("<VTKFile type=\"PolyData\" version=\"0.1\" byte_order=\"LittleEndian\">");
        // The counts on Piece must match the arrays written below.
        sb.Append("  <PolyData><Piece NumberOfPoints=\"").Append(snapshot.Vertices.Count)
            .Append("\" NumberOfPolys=\"").Append(snapshot.Triangles.Count / 3)
            .Append("\" NumberOfLines=\"").Append(snapshot.Edges.Count).AppendLine("\">");
        sb.AppendLine("    <Points>");
        sb.Append("      <DataArray type=\"Float32\" NumberOfComponents=\"3\" format=\"ascii\">");
        for (int i = 0; i < snapshot.Vertices.Count; i++)
        {
            Vector3 v = snapshot.Vertices[i];
            sb.Append(' ').Append(F(v.x)).Append(' ').Append(F(v.y)).Append(' ').Append(F(v.z));
        }
        sb.AppendLine(" </DataArray>");
        sb.AppendLine("    </Points>");
        AppendVtpConnectivity(sb, "Polys", snapshot.Triangles, 3);
        AppendVtpEdges(sb, snapshot.Edges);
        sb.AppendLine("  </Piece></PolyData>");
        sb.AppendLine("</VTKFile>");
        return sb.ToString();
    }

    /// <summary>
    /// Offsets are end positions, not start positions: three triangles give 3 6 9.
    /// </summary>
    private static void AppendVtpConnectivity(StringBuilder sb, string element, List<int> values, int tupleSize)
    {
        sb.Append("    <").Append(element).AppendLine(">");
        sb.Append("      <DataArray type=\"Int32\" Name=\"connectivity\" format=\"ascii\">");
        for (int i = 0; i < values.Count; i++)
        {
            sb.Append(' ').Append(values[i]);
        }
        sb.AppendLine(" </DataArray>");
        sb.Append("      <DataArray type=\"Int32\" Name=\"offsets\" format=\"ascii\">");
        // Integer division drops any partial tuple.
        int offsetTuples = values.Count / tupleSize;
        for (int i = 1; i <= offsetTuples; i++)
        {
            sb.Append(' ').Append(i * tupleSize);
        }
        sb.AppendLine(" </DataArray>");
        sb.Append("    </").Append(element).AppendLine(">");
    }

    /// <summary>
    /// Same layout as AppendVtpConnectivity for two-index lines; three edges give offsets 2 4 6.
    /// </summary>
    private static void AppendVtpEdges(StringBuilder sb, List<Vector2Int> edges)
    {
        sb.AppendLine("    <Lines>");
        sb.Append("      <DataArray type=\"Int32\" Name=\"connectivity\" format=\"ascii\">");
        for (int i = 0; i < edges.Count; i++)
        {
            sb.Append(' ').Append(edges[i].x).Append(' ').Append(edges[i].y);
        }
        sb.AppendLine(" </DataArray>");
        sb.Append("      <DataArray type=\"Int32\" Name=\"offsets\" format=\"ascii\">");
        for (int i = 1; i <= edges.Count; i++)
        {
            sb.Append(' ').Append(i * 2);
        }
        sb.AppendLine(" </DataArray>");
        sb.AppendLine("    </Lines>");
    }

    /// <summary>
    /// Writes the formats this export doesn't produce, with the note text, as its own JSON file.
    /// </summary>
    private static void WriteUnsupportedPackageFormatReport(string directory, List<string> unsupported, List<string> written)
    {
        var sb = new StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine("  \"note\": \"These formats are not faked by 4D Shapes. They require native/package exporters or encoder integrations before they can be emitted as valid files.\",");
        sb.AppendLine("  \"formats\": [");
        for (int i = 0; i < unsupported.Count; i++)
        {
            sb.Append("    \"").Append(EscapeJson(unsupported[i])).Append('"');
            sb.AppendLine(i + 1 < unsupported.Count ? "," : string.Empty);
        }
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        WriteText(directory, "unsupported_package_exports.json", sb.ToString(), written);
    }

    /// <summary>
    /// Summary JSON for the folder: scope, counts, the files written so far and the same
    /// unsupported-format notes.
    /// </summary>
    private static void WriteManifest(MeshSnapshot snapshot, string directory, InterchangeExportScope scope, List<string> written, List<string> unsupported)
    {
        var sb = new StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine("  \"product\": \"4D Shapes\",");
        // Scope appears by enum name, such as Bundle or MeshFormats.
        sb.Append("  \"scope\": \"").Append(scope).AppendLine("\",");
        sb.AppendLine("  \"coordinateSystem\": \"Unity world XYZ for projected mesh; source_4d files preserve model and rotated XYZW when available\",");
        sb.Append("  \"vertexCount\": ").Append(snapshot.Vertices.Count).AppendLine(",");
        sb.Append("  \"triangleCount\": ").Append(snapshot.Triangles.Count / 3).AppendLine(",");
        sb.Append("  \"edgeCount\": ").Append(snapshot.Edges.Count).AppendLine(",");
        sb.Append("  \"source4DVertexCount\": ").Append(snapshot.Source4DVertices.Count).AppendLine(",");
        sb.AppendLine("  \"writtenFiles\": [");
        for (int i = 0; i < written.Count; i++)
        {
            sb.Append("    \"").Append(EscapeJson(written[i])).Append('"');
            sb.AppendLine(i + 1 < written.Count ? "," : string.Empty);
        }
        sb.AppendLine("  ],");
        sb.AppendLine("  \"packageFormatBoundaries\": [");
        for (int i = 0; i < unsupported.Count; i++)
        {
            sb.Append("    \"").Append(EscapeJson(unsupported[i])).Append('"');
            sb.AppendLine(i + 1 < unsupported.Count ? "," : string.Empty);
        }
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        WriteText(directory, "export_manifest.json", sb.ToString(), written);
    }

    /// <summary>
    /// Fixed text list; any entry added here appears in both the report and the manifest.
    /// </summary>
    private static List<string> BuildUnsupportedPackageFormatNotes()
    {
        return new List<string>
        {
            "Alembic ABC: requires Unity Alembic package and sampled animation baking; PNG sequences and static FBX/glTF/GLB/USDZ export are available today.",
            "HDF5: requires a native HDF5 writer; use CSV/JSON/VTK/VTP today.",
            "MP4/WebM: require a video encoder integration; transparent PNG sequences remain the shipped frame export."
        };
    }

    /// <summary>
    /// Face normal from the cross product of two edges, so its direction follows the triangle's
    /// winding. Zero-area triangles fall back to up instead of a zero vector.
    /// </summary>
    private static Vector3 CalculateNormal(Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 n = Vector3.Cross(b - a, c - a);
        return n.sqrMagnitude > 0.000001f ? n.normalized : Vector3.up;
    }

    /// <summary>
    /// Python list-of-lists literal; an empty list gives [].
    /// </summary>
    private static string BuildPythonVector3List(List<Vector3> values)
    {
        var sb = new StringBuilder();
        sb.Append('[');
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            Vector3 v = values[i];
            sb.Append('[').Append(F(v.x)).Append(", ").Append(F(v.y)).Append(", ").Append(F(v.z)).Append(']');
        }
        sb.Append(']');
        return sb.ToString();
    }

    private static string BuildPythonTriangleList(List<int> values)
    {
        var sb = new StringBuilder();
        sb.Append('[');
        for (int i = 0; i + 2 < values.Count; i += 3)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            sb.Append('[').Append(values[i]).Append(", ").Append(values[i + 1]).Append(", ").Append(values[i + 2]).Append(']');
        }
        sb.Append(']');
        return sb.ToString();
    }

    private static string BuildPythonEdgeList(List<Vector2Int> values)
    {
        var sb = new StringBuilder();
        sb.Append('[');
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            sb.Append('[').Append(values[i].x).Append(", ").Append(values[i].y).Append(']');
        }
        sb.Append(']');
        return sb.ToString();
    }

    private static string BuildPythonVector4List(List<Source4DVertex> values, bool rotated)
    {
        var sb = new StringBuilder();
        sb.Append('[');
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            Vector4 v = rotated ? values[i].Rotated : values[i].Model;
            sb.Append('[').Append(F(v.x)).Append(", ").Append(F(v.y)).Append(", ").Append(F(v.z)).Append(", ").Append(F(v.w)).Append(']');
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Each row ends with a semicolon so MATLAB builds an N×3 matrix.
    /// </summary>
    private static void AppendMatlabMatrix(StringBuilder sb, string name, List<Vector3> values)
    {
        sb.Append(name).AppendLine(" = [");
        for (int i = 0; i < values.Count; i++)
        {
            Vector3 v = values[i];
            sb.Append("  ").Append(F(v.x)).Append(' ').Append(F(v.y)).Append(' ').Append(F(v.z)).AppendLine(";");
        }
        sb.AppendLine("];");
    }

    private static void AppendMatlabTriangles(StringBuilder sb, string name, List<int> values, bool oneBased)
    {
        sb.Append(name).AppendLine(" = [");
        int offset = oneBased ? 1 : 0;
        for (int i = 0; i + 2 < values.Count; i += 3)
        {
            sb.Append("  ").Append(values[i] + offset).Append(' ').Append(values[i + 1] + offset).Append(' ').Append(values[i + 2] + offset).AppendLine(";");
        }
        sb.AppendLine("];");
    }

    private static void AppendMatlabEdges(StringBuilder sb, string name, List<Vector2Int> values, bool oneBased)
    {
        sb.Append(name).AppendLine(" = [");
        int offset = oneBased ? 1 : 0;
        for (int i = 0; i < values.Count; i++)
        {
            sb.Append("  ").Append(values[i].x + offset).Append(' ').Append(values[i].y + offset).AppendLine(";");
        }
        sb.AppendLine("];");
    }

    private static void AppendMatlabSource4D(StringBuilder sb, string name, List<Source4DVertex> values, bool rotated)
    {
        sb.Append(name).AppendLine(" = [");
        for (int i = 0; i < values.Count; i++)
        {
            Vector4 v = rotated ? values[i].Rotated : values[i].Model;
            sb.Append("  ").Append(F(v.x)).Append(' ').Append(F(v.y)).Append(' ').Append(F(v.z)).Append(' ').Append(F(v.w)).AppendLine(";");
        }
        sb.AppendLine("];");
    }

    private static string BuildWolframVector3List(List<Vector3> values)
    {
        var sb = new StringBuilder();
        sb.Append('{');
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            Vector3 v = values[i];
            sb.Append('{').Append(F(v.x)).Append(", ").Append(F(v.y)).Append(", ").Append(F(v.z)).Append('}');
        }
        sb.Append('}');
        return sb.ToString();
    }

    private static string BuildWolframTriangleList(List<int> values, bool oneBased)
    {
        var sb = new StringBuilder();
        int offset = oneBased ? 1 : 0;
        sb.Append('{');
        for (int i = 0; i + 2 < values.Count; i += 3)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            sb.Append('{').Append(values[i] + offset).Append(", ").Append(values[i + 1] + offset).Append(", ").Append(values[i + 2] + offset).Append('}');
        }
        sb.Append('}');
        return sb.ToString();
    }

    private static string BuildWolframEdgeList(List<Vector2Int> values, bool oneBased)
    {
        var sb = new StringBuilder();
        int offset = oneBased ? 1 : 0;
        sb.Append('{');
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            sb.Append('{').Append(values[i].x + offset).Append(", ").Append(values[i].y + offset).Append('}');
        }
        sb.Append('}');
        return sb.ToString();
    }

    private static string BuildWolframVector4List(List<Source4DVertex> values, bool rotated)
    {
        var sb = new StringBuilder();
        sb.Append('{');
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            Vector4 v = rotated ? values[i].Rotated : values[i].Model;
            sb.Append('{').Append(F(v.x)).Append(", ").Append(F(v.y)).Append(", ").Append(F(v.z)).Append(", ").Append(F(v.w)).Append('}');
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Rounds up to a multiple of 4: 13 becomes 16, and 16 stays 16.
    /// </summary>
    private static int Align4(int value)
    {
        return (value + 3) & ~3;
    }

    /// <summary>
    /// Zero-pads the stream to its next 4-byte position and writes nothing when it is already
    /// aligned.
    /// </summary>
    private static void PadStream4(Stream stream)
    {
        while (stream.Position % 4 != 0)
        {
            stream.WriteByte(0);
        }
    }

    /// <summary>
    /// Same as PadStream4 but with an 8-byte boundary, as MAT-file subelements use.
    /// </summary>
    private static void PadStream8(Stream stream)
    {
        while (stream.Position % 8 != 0)
        {
            stream.WriteByte(0);
        }
    }

    /// <summary>
    /// Writes a zip whose entries are all stored uncompressed. Each entry gets a local header, an
    /// optional alignment extra field and its raw data; a central directory with one record per
    /// entry and an end record follow. Sizes and offsets are 32-bit fields with no ZIP64 records,
    /// and times and attributes are zero.
    /// </summary>
    private static byte[] BuildStoredZip(IReadOnlyList<StoredZipEntry> entries, int dataAlignment)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        var central = new List<CentralZipEntry>();
        for (int i = 0; i < entries.Count; i++)
        {
            StoredZipEntry entry = entries[i];
            byte[] nameBytes = Encoding.UTF8.GetBytes(entry.Name);
            byte[] data = entry.Data ?? Array.Empty<byte>();
            // The CRC of the raw data goes into both the local and the central header.
            uint crc = Crc32(data);
            long offset = ms.Position;
            // The extra field's length is chosen from the current position so that this entry's
            // data lands on the requested alignment.
            byte[] extra = BuildZipExtra(ResolveLocalExtraLength(ms.Position, nameBytes.Length, dataAlignment));

            // Local file header: signature, version needed, flags, compression method 0 (stored),
            // time and date, CRC, compressed and uncompressed sizes (equal when stored), then name
            // and extra lengths.
            bw.Write(0x04034B50);
            bw.Write((ushort)20);
            bw.Write((ushort)0);
            bw.Write((ushort)0);
            bw.Write((ushort)0);
            bw.Write((ushort)0);
            bw.Write(crc);
            bw.Write((uint)data.Length);
            bw.Write((uint)data.Length);
            bw.Write((ushort)nameBytes.Length);
            bw.Write((ushort)extra.Length);
            bw.Write(nameBytes);
            bw.Write(extra);
            bw.Write(data);

            central.Add(new CentralZipEntry
            {
                NameBytes = nameBytes,
                Crc = crc,
                Size = data.Length,
                LocalHeaderOffset = offset
            });
        }

        // The central directory starts right after the last entry's data; its offset and size go
        // into the end record.
        long centralStart = ms.Position;
        for (int i = 0; i < central.Count; i++)
        {
            CentralZipEntry entry = central[i];
            // Central record: signature, version made by and needed, flags, method, time, date,
            // CRC, sizes and name length, then zero extra, comment, disk and attribute fields, and
            // the local header offset. Its extra length is 0, so alignment padding exists only in
            // local headers.
            bw.Write(0x02014B50);
            bw.Write((ushort)20);
            bw.Write((ushort)20);
            bw.Write((ushort)0);
            bw.Write((ushort)0);
            bw.Write((ushort)0);
            bw.Write((ushort)0);
            bw.Write(entry.Crc);
            bw.Write((uint)entry.Size);
            bw.Write((uint)entry.Size);
            bw.Write((ushort)entry.NameBytes.Length);
            bw.Write((ushort)0);
            bw.Write((ushort)0);
            bw.Write((ushort)0);
            bw.Write((ushort)0);
            bw.Write((uint)0);
            bw.Write((uint)entry.LocalHeaderOffset);
            bw.Write(entry.NameBytes);
        }

        long centralSize = ms.Position - centralStart;
        // End record: disk numbers 0, entry counts for this disk and in total, directory size and
        // offset, and an empty comment.
        bw.Write(0x06054B50);
        bw.Write((ushort)0);
        bw.Write((ushort)0);
        bw.Write((ushort)central.Count);
        bw.Write((ushort)central.Count);
        bw.Write((uint)centralSize);
        bw.Write((uint)centralStart);
        bw.Write((ushort)0);
        return ms.ToArray();
    }

    /// <summary>
    /// Returns how many extra-field bytes put the data at a multiple of dataAlignment. A gap of 1
    /// to 3 bytes is too small for an extra field's 4-byte header, so a full alignment step is
    /// added. With 64: a header at 0 and a 9-byte name put data at 39, needing 25; data at 126
    /// needs 2, raised to 66.
    /// </summary>
    private static int ResolveLocalExtraLength(long localHeaderOffset, int nameLength, int dataAlignment)
    {
        if (dataAlignment <= 0)
        {
            return 0;
        }

        // 30 is the fixed size of a zip local file header before the name.
        long dataOffset = localHeaderOffset + 30 + nameLength;
        int padding = (int)((dataAlignment - (dataOffset % dataAlignment)) % dataAlignment);
        if (padding > 0 && padding < 4)
        {
            padding += dataAlignment;
        }

        return padding;
    }

    /// <summary>
    /// Builds the padding extra field: two header-ID bytes, a little-endian 2-byte length of the
    /// remaining bytes, then zeros; for 25 bytes the length field is 21. Counts under 4 would give
    /// a bare zero array, which ResolveLocalExtraLength never requests with the alignments used
    /// here, 0 and 64.
    /// </summary>
    private static byte[] BuildZipExtra(int byteCount)
    {
        if (byteCount <= 0)
        {
            return Array.Empty<byte>();
        }

        var extra = new byte[byteCount];
        if (byteCount >= 4)
        {
            extra[0] = 0xFF;
            extra[1] = 0xFF;
            ushort length = (ushort)Mathf.Max(0, byteCount - 4);
            extra[2] = (byte)(length & 0xFF);
            extra[3] = (byte)((length >> 8) & 0xFF);
        }

        return extra;
    }

    /// <summary>
    /// Bit-at-a-time CRC-32 as zip headers use: start from all ones, shift through eight bits per
    /// byte with the reflected polynomial, then invert. An empty array yields 0.
    /// </summary>
    private static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        for (int i = 0; i < data.Length; i++)
        {
            crc ^= data[i];
            for (int j = 0; j < 8; j++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
        }
        return ~crc;
    }

    /// <summary>
    /// Maps a 0–1 channel to a byte with rounding; out-of-range values are clamped first, so -0.2
    /// gives 0.
    /// </summary>
    private static byte ColorByte(float value)
    {
        return (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(value) * 255f), 0, 255);
    }

    /// <summary>
    /// Replaces NaN and infinities with 0 so that neither text nor binary output contains them.
    /// </summary>
    private static float Clean(float value)
    {
        return float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
    }

    /// <summary>
    /// Invariant-culture number with up to six decimals and no trailing zeros: 1.23456789 becomes
    /// 1.234568, 2.5 stays 2.5 and NaN prints 0. The decimal separator is a point whatever the
    /// device locale.
    /// </summary>
    private static string F(float value)
    {
        return Clean(value).ToString("0.######", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Escapes only backslash, quote, newline and carriage return. Backslashes go first so the ones
    /// added for quotes aren't doubled again. Null and empty both give an empty string.
    /// </summary>
    private static string EscapeJson(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
    }

    /// <summary>
    /// A value containing a comma, quote or line break is wrapped in quotes with inner quotes
    /// doubled, so a"b,c becomes "a""b,c"; null is written as an empty field.
    /// </summary>
    private static string Csv(string value)
    {
        if (value == null)
        {
            value = string.Empty;
        }

        // Values without a comma, quote or line break pass through unquoted.
        if (!value.Contains(",") && !value.Contains("\"") && !value.Contains("\n") && !value.Contains("\r"))
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Name and bytes for one zip entry; null Data is written as an empty entry.
    /// </summary>
    private readonly struct StoredZipEntry
    {
        public readonly string Name;
        public readonly byte[] Data;

        public StoredZipEntry(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }
    }

    /// <summary>
    /// Per-entry values kept from the local-header pass so the central directory can repeat them.
    /// </summary>
    private struct CentralZipEntry
    {
        public byte[] NameBytes;
        public uint Crc;
        public int Size;
        public long LocalHeaderOffset;
    }

    /// <summary>
    /// Slice of the combined lists taken from one MeshFilter; TriangleStart and TriangleCount count
    /// triangles, not indices.
    /// </summary>
    private struct MeshPart
    {
        public string RootName;
        public string MeshName;
        public int VertexStart;
        public int VertexCount;
        public int TriangleStart;
        public int TriangleCount;
    }

    /// <summary>
    /// One exported 4D vertex. LocalIndex is its position in its own source's array, while its
    /// position in Source4DVertices is the global index the topology lists use.
    /// </summary>
    private struct Source4DVertex
    {
        public string RootName;
        public string ShapeName;
        public int LocalIndex;
        public Vector4 Model;
        public Vector4 Rotated;
    }

    /// <summary>
    /// Combined export data. Vertices, Normals and Colors are parallel, one entry per vertex;
    /// Triangles holds flat index triples into Vertices; Edges holds unique pairs with the smaller
    /// index first. The Source4D lists form a separate index space.
    /// </summary>
    private sealed class MeshSnapshot
    {
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Vector3> Normals = new List<Vector3>();
        public readonly List<Color> Colors = new List<Color>();
        public readonly List<int> Triangles = new List<int>();
        public readonly List<Vector2Int> Edges = new List<Vector2Int>();
        /// <summary>
        /// Used only for duplicate checks and never exported; AddEdge keeps it in step with Edges.
        /// </summary>
        public readonly HashSet<Vector2Int> EdgeSet = new HashSet<Vector2Int>();
        public readonly List<MeshPart> Parts = new List<MeshPart>();
        public readonly List<Source4DVertex> Source4DVertices = new List<Source4DVertex>();
        public readonly List<Vector2Int> Source4DEdges = new List<Vector2Int>();
        public readonly List<int[]> Source4DFaces = new List<int[]>();
        public int Source4DCellCount;
        /// <summary>
        /// Valid only after RecalculateBounds; holds the default value until then.
        /// </summary>
        public Bounds Bounds;

        /// <summary>
        /// Starts a zero-size box at the first vertex and grows it over the rest. It throws on an
        /// empty Vertices list, which TryCollectSnapshot rules out before calling it.
        /// </summary>
        public void RecalculateBounds()
        {
            Bounds = new Bounds(Vertices[0], Vector3.zero);
            for (int i = 1; i < Vertices.Count; i++)
            {
                Bounds.Encapsulate(Vertices[i]);
            }
        }
    }
}
