/*
 * Builds 4D cellular shapes of the H4 family from two shared base topologies and returns each as
 * an H4UniformCellularShape4D that holds a model plus two parallel, index-aligned lists: the
 * vertex indices of each 3D cell and the face indices of each cell. The two regular shapes reuse
 * the base data directly. The derived shapes follow one pipeline: place new vertices from base
 * edges, directed edges, face corners or face edges; add faces through AddFace with one shared
 * faceLookup; then assemble cells group by group. Vertices are rescaled only at the end, and edges
 * are rebuilt from the faces.
 */
using System.Collections.Generic;
using UnityEngine;
using TriangleKey = ShapeModelFactory4D.TriangleKey;

public static partial class H4UniformIncidence4D
{
    /// <summary>
    /// Returns the Invalid placeholder when the base topology fails its check; otherwise every
    /// tetrahedral cell becomes one cell whose faces are found through the base triangles.
    /// </summary>
    public static H4UniformCellularShape4D CreateRegularSixHundredCell(float scale = 1f)
    {
        var baseTopology = BuildBaseSixHundredTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("600-Cell");
        }

        // Maps each base triangle to its face index, so that BuildBaseTetrahedralCellFaces can
        // turn a cell's four vertices into face indices.
        var triangleFaceLookup = BuildBaseTriangleFaceLookup(baseTopology.Model.FacePolygons);
        // Capacity is only a hint. The loop adds exactly one face list per tetrahedral cell, so
        // faces line up with baseTopology.TetrahedralCells by index.
        var cells = new List<int[]>(baseTopology.TetrahedralCells.Count);
        for (var i = 0; i < baseTopology.TetrahedralCells.Count; i++)
        {
            cells.Add(BuildBaseTetrahedralCellFaces(triangleFaceLookup, baseTopology.TetrahedralCells[i]));
        }

        // The base TetrahedralCells list serves unchanged as the per-cell vertex list. Only the
        // model is rescaled, and the cell lists keep the same indices.
        return new H4UniformCellularShape4D(
            "600-Cell",
            CreateScaledModel(baseTopology.Model, scale),
            baseTopology.TetrahedralCells,
            cells);
    }

    /// <summary>
    /// One dodecahedral cell is built for each vertex of baseTopology.Primal.Model, so the cell
    /// count follows the primal vertex count, not the number of vertices of the resulting model.
    /// </summary>
    public static H4UniformCellularShape4D CreateRegularHundredTwentyCell(float scale = 1f)
    {
        var baseTopology = BuildBaseHundredTwentyTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("120-Cell");
        }

        // Both lists are filled in the same loop iteration, which keeps cellVertices[k] and
        // cells[k] describing the same cell k.
        var cells = new List<int[]>(baseTopology.Primal.Model.VertexCount);
        var cellVertices = new List<int[]>(baseTopology.Primal.Model.VertexCount);
        for (var cell = 0; cell < baseTopology.Primal.Model.VertexCount; cell++)
        {
            cellVertices.Add(BuildBaseHundredTwentyDodecahedralCellVertices(baseTopology, cell));
            cells.Add(BuildBaseHundredTwentyDodecahedralCellFaces(baseTopology, cell));
        }

        // The scaled model is built from the topology's own Vertices, Edges and Faces arrays, not
        // from Primal.Model.
        return new H4UniformCellularShape4D(
            "120-Cell",
            CreateScaledModel(baseTopology.Vertices, baseTopology.Edges, baseTopology.Faces, scale),
            cellVertices,
            cells);
    }

    /// <summary>
    /// Places one new vertex at the midpoint of each base edge. Faces are added in two passes: one
    /// triangle per base triangle, then one triangle per (vertex, tetrahedral cell) pair. Cells are
    /// added as vertex cells first, then tetrahedral cells.
    /// </summary>
    public static H4UniformCellularShape4D CreateRectifiedSixHundredCell(float scale = 1f)
    {
        var baseTopology = BuildBaseSixHundredTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("Rectified 600-Cell");
        }

        // New vertex i belongs to base edge i, so the vertex count equals
        // baseTopology.Edges.Count.
        var vertices = new Vector4[baseTopology.Edges.Count];
        var vertexLookup = new Dictionary<Vector2Int, int>();
        for (var i = 0; i < baseTopology.Edges.Count; i++)
        {
            // The key uses the Ordered endpoint pair. This lets ResolveEdgeVertex be called later
            // with endpoints in either order, as with (a, b), (b, c) and (c, a).
            var edge = Ordered(baseTopology.Edges[i].x, baseTopology.Edges[i].y);
            vertexLookup[edge] = i;
            // Midpoint of the two endpoints. For example, endpoints (2,0,0,0) and (0,2,0,0) give
            // (1,1,0,0). These are unscaled positions; NormalizeVertices rescales them after all
            // topology is built.
            vertices[i] = (baseTopology.Model.Vertices[edge.x] + baseTopology.Model.Vertices[edge.y]) * 0.5f;
        }

        // The capacity is only an initial size. Faces are appended and deduplicated through
        // faceLookup whatever their final count.
        var faces = new List<int[]>(120 * 30);
        var faceLookup = new Dictionary<string, int>();
        var triangleFaceLookup = new Dictionary<TriangleKey, int>();
        // Base polygons that are null or not triangles are skipped. They get no face and no
        // triangleFaceLookup entry.
        for (var i = 0; i < baseTopology.Model.FacePolygons.Count; i++)
        {
            var polygon = baseTopology.Model.FacePolygons[i];
            if (polygon == null || polygon.Length != 3)
            {
                continue;
            }

            var a = polygon[0];
            var b = polygon[1];
            var c = polygon[2];
            // Each base triangle becomes a smaller triangle through the midpoints of its three
            // edges. The index AddFace returns is recorded, not faces.Count, so a face that
            // matches an earlier one keeps a single index.
            var index = AddFace(
                faces,
                faceLookup,
                new[]
                {
                    ResolveEdgeVertex(vertexLookup, a, b),
                    ResolveEdgeVertex(vertexLookup, b, c),
                    ResolveEdgeVertex(vertexLookup, c, a)
                });
            // Keyed by the base corners. BuildRectifiedTetrahedralCellFaces uses this key to find
            // the new face lying in each side triangle of a tetrahedral cell.
            triangleFaceLookup[new TriangleKey(a, b, c)] = index;
        }

        // For each corner of each tetrahedral cell, adds a triangle through the midpoints of the
        // three cell edges that meet at that corner. The key (vertex, cell) lets both the vertex
        // cells and the tetrahedral cells share these faces.
        var vertexCellFaces = new Dictionary<VertexCellKey, int>();
        for (var cell = 0; cell < baseTopology.TetrahedralCells.Count; cell++)
        {
            var cellVertices = baseTopology.TetrahedralCells[cell];
            for (var i = 0; i < cellVertices.Length; i++)
            {
                var vertex = cellVertices[i];
                // OtherCellVertices yields the three corners of the cell other than vertex. Its
                // first three entries are indexed directly, which relies on cells having four
                // corners.
                var others = OtherCellVertices(cellVertices, vertex);
                var index = AddFace(
                    faces,
                    faceLookup,
                    new[]
                {
                    ResolveEdgeVertex(vertexLookup, vertex, others[0]),
                    ResolveEdgeVertex(vertexLookup, vertex, others[1]),
                    ResolveEdgeVertex(vertexLookup, vertex, others[2])
                });
                vertexCellFaces[new VertexCellKey(vertex, cell)] = index;
            }
        }

        // Vertex cells are appended before tetrahedral cells. Cell k for k below the base vertex
        // count therefore belongs to base vertex k, and the tetrahedral cells follow in base cell
        // order.
        var cellVertices322 = new List<int[]>(720);
        var cells = new List<int[]>(720);
        // A vertex cell takes its vertices from the midpoints of all edges incident to the base
        // vertex. Its faces are the corner triangles from every tetrahedral cell listed for that
        // vertex in VertexToCells.
        for (var vertex = 0; vertex < baseTopology.Model.VertexCount; vertex++)
        {
            var edges = BuildIncidentEdgeVertices(baseTopology.Adjacency[vertex], vertexLookup, vertex);
            var polyhedron = BuildVertexCellFaces(baseTopology.VertexToCells[vertex], vertexCellFaces, vertex);
            cellVertices322.Add(edges);
            cells.Add(polyhedron);
        }

        // Each tetrahedral cell keeps its vertices as the midpoints of its edges. Its faces
        // combine the shrunken side triangles with the four corner triangles.
        for (var cell = 0; cell < baseTopology.TetrahedralCells.Count; cell++)
        {
            var cellVertices = baseTopology.TetrahedralCells[cell];
            cellVertices322.Add(BuildUndirectedPairVertices(cellVertices, vertexLookup));
            cells.Add(BuildRectifiedTetrahedralCellFaces(cellVertices, cell, triangleFaceLookup, vertexCellFaces));
        }

        // Scaling happens only here. Every earlier step works with indices into vertices, never
        // with the scaled positions, and BuildEdgesFromFaces derives the edge list from the
        // finished faces.
        NormalizeVertices(vertices, scale);
        return new H4UniformCellularShape4D(
            "Rectified 600-Cell",
            new ShapeModel4D(vertices, BuildEdgesFromFaces(faces), faces),
            cellVertices322,
            cells);
    }

    /// <summary>
    /// Like the rectified builder, but each base edge yields two new vertices, one per direction.
    /// Base triangles therefore become six-sided faces and corner faces use directed points.
    /// </summary>
    public static H4UniformCellularShape4D CreateTruncatedSixHundredCell(float scale = 1f)
    {
        var baseTopology = BuildBaseSixHundredTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("Truncated 600-Cell");
        }

        // The array is sized for two vertices per edge. vertexIndex is passed by ref so
        // AddDirectedTruncationVertex can advance it, and it stores the (from, to) key in
        // directedVertexLookup.
        var vertices = new Vector4[baseTopology.Edges.Count * 2];
        var directedVertexLookup = new Dictionary<DirectedEdgeKey, int>();
        var vertexIndex = 0;
        for (var i = 0; i < baseTopology.Edges.Count; i++)
        {
            var edge = Ordered(baseTopology.Edges[i].x, baseTopology.Edges[i].y);
            // Both directions of the same Ordered edge are added back to back: first from edge.x
            // toward edge.y, then the reverse.
            AddDirectedTruncationVertex(baseTopology.Model.Vertices, edge.x, edge.y, vertices, directedVertexLookup, ref vertexIndex);
            AddDirectedTruncationVertex(baseTopology.Model.Vertices, edge.y, edge.x, vertices, directedVertexLookup, ref vertexIndex);
        }

        var faces = new List<int[]>(120 * 30);
        var faceLookup = new Dictionary<string, int>();
        var triangleFaceLookup = new Dictionary<TriangleKey, int>();
        for (var i = 0; i < baseTopology.Model.FacePolygons.Count; i++)
        {
            var polygon = baseTopology.Model.FacePolygons[i];
            if (polygon == null || polygon.Length != 3)
            {
                continue;
            }

            var a = polygon[0];
            var b = polygon[1];
            var c = polygon[2];
            // The six points follow the triangle's boundary: two points on edge ab (a→b then b→a),
            // then two on bc, then two on ca. Keeping this order gives a non-self-crossing hexagon
            // in face order.
            var index = AddFace(
                faces,
                faceLookup,
                new[]
                {
                    ResolveDirectedVertex(directedVertexLookup, a, b),
                    ResolveDirectedVertex(directedVertexLookup, b, a),
                    ResolveDirectedVertex(directedVertexLookup, b, c),
                    ResolveDirectedVertex(directedVertexLookup, c, b),
                    ResolveDirectedVertex(directedVertexLookup, c, a),
                    ResolveDirectedVertex(directedVertexLookup, a, c)
                });
            // The hexagon is keyed by its base triangle, so BuildRectifiedTetrahedralCellFaces can
            // use it as a cell side in the same way as in the rectified shape.
            triangleFaceLookup[new TriangleKey(a, b, c)] = index;
        }

        var vertexCellFaces = new Dictionary<VertexCellKey, int>();
        for (var cell = 0; cell < baseTopology.TetrahedralCells.Count; cell++)
        {
            var cellVertices = baseTopology.TetrahedralCells[cell];
            for (var i = 0; i < cellVertices.Length; i++)
            {
                var vertex = cellVertices[i];
                var others = OtherCellVertices(cellVertices, vertex);
                // The corner face at vertex uses the three directed points that start at vertex
                // and point toward the cell's other corners.
                var index = AddFace(
                    faces,
                    faceLookup,
                    new[]
                    {
                        ResolveDirectedVertex(directedVertexLookup, vertex, others[0]),
                        ResolveDirectedVertex(directedVertexLookup, vertex, others[1]),
                        ResolveDirectedVertex(directedVertexLookup, vertex, others[2])
                    });
                vertexCellFaces[new VertexCellKey(vertex, cell)] = index;
            }
        }

        var cellVertices322 = new List<int[]>(720);
        var cells = new List<int[]>(720);
        for (var vertex = 0; vertex < baseTopology.Model.VertexCount; vertex++)
        {
            // A vertex cell is bounded by the directed points that leave the base vertex along
            // each incident edge, and by the corner faces from its tetrahedral cells.
            var directed = BuildIncidentDirectedVertices(baseTopology.Adjacency[vertex], directedVertexLookup, vertex);
            var polyhedron = BuildVertexCellFaces(baseTopology.VertexToCells[vertex], vertexCellFaces, vertex);
            cellVertices322.Add(directed);
            cells.Add(polyhedron);
        }

        for (var cell = 0; cell < baseTopology.TetrahedralCells.Count; cell++)
        {
            var cellVertices = baseTopology.TetrahedralCells[cell];
            // BuildDirectedPairVertices collects the cell's directed points from its corners. The
            // faces reuse BuildRectifiedTetrahedralCellFaces because the keys have the same shape:
            // hexagons keyed by triangle, corner faces keyed by (vertex, cell).
            cellVertices322.Add(BuildDirectedPairVertices(cellVertices, directedVertexLookup));
            cells.Add(BuildRectifiedTetrahedralCellFaces(cellVertices, cell, triangleFaceLookup, vertexCellFaces));
        }

        NormalizeVertices(vertices, scale);
        return new H4UniformCellularShape4D(
            "Truncated 600-Cell",
            new ShapeModel4D(vertices, BuildEdgesFromFaces(faces), faces),
            cellVertices322,
            cells);
    }

    /// <summary>
    /// Places one new vertex per (base triangle, corner), then builds four face kinds: a triangle
    /// per base triangle, a corner triangle per (vertex, cell), a quad per (cell edge, cell), and
    /// two edge faces per base edge. Cells come in three groups: vertex cells, tetrahedral cells,
    /// then edge cells.
    /// </summary>
    public static H4UniformCellularShape4D CreateCantellatedSixHundredCell(float scale = 1f)
    {
        var baseTopology = BuildBaseSixHundredTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("Cantellated 600-Cell");
        }

        var triangleFaces = baseTopology.Model.FacePolygons;
        var triangleFaceLookup = BuildBaseTriangleFaceLookup(triangleFaces);
        // Adjacency maps for base edges and vertices, keyed as their builders define. Together
        // with triangleFaceLookup they let later steps move from base vertices, edges and cells to
        // base triangles.
        var edgeToFaces = BuildBaseEdgeToFaces(triangleFaces);
        var edgeToCells = BuildBaseEdgeToCells(baseTopology.TetrahedralCells);
        var vertexToFaces = BuildBaseVertexToFaces(baseTopology.Model.VertexCount, triangleFaces);
        // Three slots per base triangle. Skipped triangles leave their slots unset, and later
        // indices stay packed because vertexIndex only advances on written vertices.
        var vertices = new Vector4[triangleFaces.Count * 3];
        var vertexLookup = new Dictionary<FaceVertexKey, int>(vertices.Length);
        var vertexIndex = 0;
        for (var face = 0; face < triangleFaces.Count; face++)
        {
            var polygon = triangleFaces[face];
            if (polygon == null || polygon.Length != 3)
            {
                continue;
            }

            for (var i = 0; i < polygon.Length; i++)
            {
                var vertex = polygon[i];
                var next = polygon[(i + 1) % polygon.Length];
                // In a triangle, (i + 2) % 3 is the corner before i. With i = 0 on [a, b, c], next
                // is b and previous is c.
                var previous = polygon[(i + 2) % polygon.Length];
                vertexLookup[new FaceVertexKey(face, vertex)] = vertexIndex;
                // The corner is weighted one half toward itself and one quarter toward each of the
                // other two corners. For example, a = (4,0,0,0), b = (0,4,0,0) and c = (0,0,4,0)
                // give (2,1,1,0) for corner a.
                vertices[vertexIndex] =
                    baseTopology.Model.Vertices[vertex] * 0.5f +
                    baseTopology.Model.Vertices[next] * 0.25f +
                    baseTopology.Model.Vertices[previous] * 0.25f;
                vertexIndex++;
            }
        }

        // triangleMidFaces[face] records the shrunken triangle of base face face. It is indexed by
        // base face position, so it stays aligned with triangleFaces.
        var faces = new List<int[]>(8640);
        var faceLookup = new Dictionary<string, int>();
        var triangleMidFaces = new int[triangleFaces.Count];
        for (var face = 0; face < triangleFaces.Count; face++)
        {
            var polygon = triangleFaces[face];
            triangleMidFaces[face] = AddFace(
                faces,
                faceLookup,
                new[]
                {
                    ResolveFaceVertex(vertexLookup, face, polygon[0]),
                    ResolveFaceVertex(vertexLookup, face, polygon[1]),
                    ResolveFaceVertex(vertexLookup, face, polygon[2])
                });
        }

        var tetraMidFaces = new Dictionary<VertexCellKey, int>();
        var taFaces = new Dictionary<EdgeCellKey, int>();
        for (var cell = 0; cell < baseTopology.TetrahedralCells.Count; cell++)
        {
            var cellVertices = baseTopology.TetrahedralCells[cell];
            for (var i = 0; i < cellVertices.Length; i++)
            {
                var vertex = cellVertices[i];
                var others = OtherCellVertices(cellVertices, vertex);
                // These are the three base triangles of the cell that contain vertex. In each one
                // the point belonging to vertex is taken, which gives a small triangle around that
                // corner inside the cell.
                var faceA = ResolveTriangleFace(triangleFaceLookup, vertex, others[0], others[1]);
                var faceB = ResolveTriangleFace(triangleFaceLookup, vertex, others[1], others[2]);
                var faceC = ResolveTriangleFace(triangleFaceLookup, vertex, others[2], others[0]);
                var index = AddFace(
                    faces,
                    faceLookup,
                    new[]
                    {
                        ResolveFaceVertex(vertexLookup, faceA, vertex),
                        ResolveFaceVertex(vertexLookup, faceB, vertex),
                        ResolveFaceVertex(vertexLookup, faceC, vertex)
                    });
                tetraMidFaces[new VertexCellKey(vertex, cell)] = index;
            }

            for (var i = 0; i < cellVertices.Length; i++)
            {
                for (var j = i + 1; j < cellVertices.Length; j++)
                {
                    var a = cellVertices[i];
                    var b = cellVertices[j];
                    // OtherEdgeVertices returns the two cell corners not on edge ab. These
                    // identify the two cell triangles that share ab.
                    var others = OtherEdgeVertices(cellVertices, a, b);
                    var faceA = ResolveTriangleFace(triangleFaceLookup, a, b, others[0]);
                    var faceB = ResolveTriangleFace(triangleFaceLookup, a, b, others[1]);
                    // The quad runs a→b inside faceA, then b→a inside faceB. This walks around the
                    // rim once and does not cross itself. It is keyed by (a, b, cell) with a
                    // before b in the cell's own corner order.
                    var index = AddFace(
                        faces,
                        faceLookup,
                        new[]
                        {
                            ResolveFaceVertex(vertexLookup, faceA, a),
                            ResolveFaceVertex(vertexLookup, faceA, b),
                            ResolveFaceVertex(vertexLookup, faceB, b),
                            ResolveFaceVertex(vertexLookup, faceB, a)
                        });
                    taFaces[new EdgeCellKey(a, b, cell)] = index;
                }
            }
        }

        var edgeCellFaces = new Dictionary<Vector2Int, int[]>();
        var edgeRectangles = new Dictionary<DirectedEdgeKey, int>();
        for (var edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            var edge = Ordered(baseTopology.Edges[edgeIndex].x, baseTopology.Edges[edgeIndex].y);
            // The triangles around each edge are ordered by OrderTriangleFacesAroundEdge using
            // base vertex positions. This is the only step in the method that reads positions
            // rather than indices, and the ordered array is kept for the edge cells.
            var orderedTriangles = OrderTriangleFacesAroundEdge(edge, edgeToFaces[edge], triangleFaces, baseTopology.Model.Vertices);
            edgeCellFaces[edge] = orderedTriangles;
            // One face per end of the edge, keyed by the directed pair (end, other end). The
            // vertex cells look these faces up from the vertex side.
            edgeRectangles[new DirectedEdgeKey(edge.x, edge.y)] = AddCantellatedPentagonFace(faces, faceLookup, vertexLookup, orderedTriangles, edge.x);
            edgeRectangles[new DirectedEdgeKey(edge.y, edge.x)] = AddCantellatedPentagonFace(faces, faceLookup, vertexLookup, orderedTriangles, edge.y);
        }

        var cellVertices322 = new List<int[]>(720 * 2);
        var cells = new List<int[]>(720 * 2);
        // Each vertex cell takes the corner points of every base triangle at that vertex, with
        // faces from tetraMidFaces and the directed edgeRectangles.
        for (var vertex = 0; vertex < baseTopology.Model.VertexCount; vertex++)
        {
            cellVertices322.Add(BuildCantellatedVertexCellVertices(vertexToFaces[vertex], vertexLookup, vertex));
            cells.Add(BuildCantellatedVertexCellFaces(baseTopology, tetraMidFaces, edgeRectangles, vertex));
        }

        // A tetrahedral cell is bounded by its four shrunken triangles, four corner triangles and
        // six edge quads, all looked up by base triangle, (vertex, cell) and (edge, cell).
        for (var cell = 0; cell < baseTopology.TetrahedralCells.Count; cell++)
        {
            var cellVertices = baseTopology.TetrahedralCells[cell];
            cellVertices322.Add(BuildCantellatedTetrahedralCellVertices(triangleFaceLookup, vertexLookup, cellVertices));
            cells.Add(BuildCantellatedTetrahedralCellFaces(
                triangleFaceLookup,
                triangleMidFaces,
                tetraMidFaces,
                taFaces,
                cellVertices,
                cell));
        }

        // Edge cells come last. Their vertices come from the ordered triangles stored earlier, and
        // their faces pair the two end faces with the edge quads of every cell that shares the
        // edge.
        for (var edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            var edge = Ordered(baseTopology.Edges[edgeIndex].x, baseTopology.Edges[edgeIndex].y);
            cellVertices322.Add(BuildCantellatedEdgeCellVertices(edgeCellFaces[edge], vertexLookup, edge));
            cells.Add(BuildCantellatedEdgeCellFaces(edgeToCells[edge], edgeRectangles, taFaces, edge));
        }

        // Rescales the vertex array once all three cell groups refer to it by index.
        NormalizeVertices(vertices, scale);
        return new H4UniformCellularShape4D(
            "Cantellated 600-Cell",
            new ShapeModel4D(vertices, BuildEdgesFromFaces(faces), faces),
            cellVertices322,
            cells);
    }

    /// <summary>
    /// Builds one vertex per edge midpoint of the base topology. Each base polygon becomes a face
    /// through the midpoints of its consecutive edges, and each (primal cell, vertex) pair gets a
    /// triangle. Cells are added per base vertex, then per primal model vertex.
    /// </summary>
    public static H4UniformCellularShape4D CreateRectifiedHundredTwentyCell(float scale = 1f)
    {
        var baseTopology = BuildBaseHundredTwentyTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("Rectified 120-Cell");
        }

        // Vertex i is the midpoint of base edge i. edgeVertices is keyed by the Ordered pair so
        // that the polygon walk below can look edges up in either direction.
        var vertices = new Vector4[baseTopology.Edges.Count];
        var edgeVertices = new Dictionary<Vector2Int, int>();
        for (var i = 0; i < baseTopology.Edges.Count; i++)
        {
            var edge = Ordered(baseTopology.Edges[i].x, baseTopology.Edges[i].y);
            edgeVertices[edge] = i;
            vertices[i] = (baseTopology.Vertices[edge.x] + baseTopology.Vertices[edge.y]) * 0.5f;
        }

        var faces = new List<int[]>(3120);
        var faceLookup = new Dictionary<string, int>();
        var rhombicDodecahedronFaces = new int[baseTopology.Faces.Count];
        for (var i = 0; i < baseTopology.Faces.Count; i++)
        {
            var face = baseTopology.Faces[i];
            var vertexIndices = new int[face.Length];
            for (var j = 0; j < face.Length; j++)
            {
                // Corner j of the new face is the midpoint of the edge from face[j] to face[j +
                // 1], wrapping to face[0] at the end. A pentagon therefore yields a pentagon
                // rotated onto its edge midpoints.
                vertexIndices[j] = ResolveEdgeVertex(edgeVertices, face[j], face[(j + 1) % face.Length]);
            }

            // Indexed by base face position, so the dodecahedral cell builder can find the new
            // face for each base face.
            rhombicDodecahedronFaces[i] = AddFace(faces, faceLookup, vertexIndices);
        }

        var vertexCellFaces = new Dictionary<VertexCellKey, int>();
        for (var cell = 0; cell < baseTopology.Primal.TetrahedralCells.Count; cell++)
        {
            var cellVertices = baseTopology.Primal.TetrahedralCells[cell];
            foreach (var vertex in cellVertices)
            {
                // BuildRectifiedHundredTwentyVertexTriangle builds this triangle from the primal
                // cell and one of its vertices. It is keyed by (vertex, cell) for both cell
                // groups.
                var triangle = BuildRectifiedHundredTwentyVertexTriangle(baseTopology, edgeVertices, cell, cellVertices, vertex);
                var index = AddFace(faces, faceLookup, triangle);
                vertexCellFaces[new VertexCellKey(vertex, cell)] = index;
            }
        }

        var normalizedCellVertices = new List<int[]>(720);
        var normalizedCells = new List<int[]>(720);
        // Runs over baseTopology.Vertices.Length. The primal tetrahedral cell list and Adjacency
        // are indexed with the same vertex number, so both must have at least that many entries.
        for (var vertex = 0; vertex < baseTopology.Vertices.Length; vertex++)
        {
            var cellVertices = baseTopology.Primal.TetrahedralCells[vertex];
            normalizedCellVertices.Add(BuildIncidentEdgeVertices(baseTopology.Adjacency[vertex], edgeVertices, vertex));
            normalizedCells.Add(BuildRectifiedHundredTwentyTetrahedralCellFaces(cellVertices, vertex, vertexCellFaces));
        }

        // The second group adds one cell per primal model vertex. It places these after every
        // per-vertex cell in both parallel lists.
        for (var cell = 0; cell < baseTopology.Primal.Model.VertexCount; cell++)
        {
            normalizedCellVertices.Add(BuildRectifiedHundredTwentyDodecahedralCellVertices(baseTopology, edgeVertices, cell));
            normalizedCells.Add(BuildRectifiedHundredTwentyDodecahedralCellFaces(baseTopology, rhombicDodecahedronFaces, vertexCellFaces, cell));
        }

        // Only the midpoint array is rescaled. Edges come from the finished faces, not from the
        // base edge list.
        NormalizeVertices(vertices, scale);
        return new H4UniformCellularShape4D(
            "Rectified 120-Cell",
            new ShapeModel4D(vertices, BuildEdgesFromFaces(faces), faces),
            normalizedCellVertices,
            normalizedCells);
    }

    /// <summary>
    /// Builds one vertex per (base face, edge of that face). Each base face becomes a face through
    /// its own points, each base edge becomes a face through the points of all faces around it, and
    /// each (primal cell, vertex) pair gets a face from a helper. Cells are added per primal model
    /// vertex, then per base vertex.
    /// </summary>
    public static H4UniformCellularShape4D CreateBitruncatedHundredTwentyCell(float scale = 1f)
    {
        var baseTopology = BuildBaseHundredTwentyTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("Bitruncated 120-Cell");
        }

        // Maps each Ordered base edge to the list of base faces that contain it. The lists are
        // read below in the order they were stored.
        var edgeToFaces = BuildPolygonEdgeToFaces(baseTopology.Faces);
        var vertexToFaces = BuildBaseVertexToFaces(baseTopology.Vertices.Length, baseTopology.Faces);
        // The array holds five slots per base face, and vertexIndex advances once per polygon
        // edge.
        var vertices = new Vector4[baseTopology.Faces.Count * 5];
        var faceEdgeVertices = new Dictionary<FaceEdgeKey, int>(vertices.Length);
        var vertexIndex = 0;
        for (var face = 0; face < baseTopology.Faces.Count; face++)
        {
            var polygon = baseTopology.Faces[face];
            var faceCenter = Vector4.zero;
            for (var i = 0; i < polygon.Length; i++)
            {
                faceCenter += baseTopology.Vertices[polygon[i]];
            }

            // Mathf.Max guards the division, so an empty polygon leaves faceCenter at zero instead
            // of dividing by zero.
            faceCenter /= Mathf.Max(1, polygon.Length);
            for (var i = 0; i < polygon.Length; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Length];
                var edge = Ordered(a, b);
                faceEdgeVertices[new FaceEdgeKey(face, edge)] = vertexIndex;
                var midpoint = (baseTopology.Vertices[a] + baseTopology.Vertices[b]) * 0.5f;
                // A point two thirds of the way from the face center to the edge midpoint. For
                // example, a midpoint of (3,0,0,0) with a center at the origin gives (2,0,0,0).
                vertices[vertexIndex] = midpoint * (2f / 3f) + faceCenter * (1f / 3f);
                vertexIndex++;
            }
        }

        var faces = new List<int[]>(4320);
        var faceLookup = new Dictionary<string, int>();
        var pentagonFaces = new int[baseTopology.Faces.Count];
        for (var i = 0; i < baseTopology.Faces.Count; i++)
        {
            var polygon = baseTopology.Faces[i];
            var vertexIndices = new int[polygon.Length];
            for (var j = 0; j < polygon.Length; j++)
            {
                // The face's own points are taken in polygon order, one per edge, so the new face
                // follows the base face's winding.
                vertexIndices[j] = ResolveFaceEdgeVertex(
                    faceEdgeVertices,
                    i,
                    Ordered(polygon[j], polygon[(j + 1) % polygon.Length]));
            }

            pentagonFaces[i] = AddFace(faces, faceLookup, vertexIndices);
        }

        var edgeHexagonFaces = new Dictionary<Vector2Int, int>();
        for (var edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            var edge = baseTopology.Edges[edgeIndex];
            var orderedEdge = Ordered(edge.x, edge.y);
            // Read with [] rather than TryGetValue, so every base edge is expected to have an
            // entry built from baseTopology.Faces.
            var facesAroundEdge = edgeToFaces[orderedEdge];
            var vertexIndices = new int[facesAroundEdge.Count];
            for (var i = 0; i < facesAroundEdge.Count; i++)
            {
                // One point per base face around the edge, each the point that face placed on this
                // edge. The corner order is the order of facesAroundEdge.
                vertexIndices[i] = ResolveFaceEdgeVertex(faceEdgeVertices, facesAroundEdge[i], orderedEdge);
            }

            edgeHexagonFaces[orderedEdge] = AddFace(faces, faceLookup, vertexIndices);
        }

        var vertexCellFaces = new Dictionary<VertexCellKey, int>();
        for (var cell = 0; cell < baseTopology.Primal.TetrahedralCells.Count; cell++)
        {
            var cellVertices = baseTopology.Primal.TetrahedralCells[cell];
            foreach (var vertex in cellVertices)
            {
                var vertexIndices = BuildBitruncatedHundredTwentyVertexCellHexagon(
                    baseTopology,
                    faceEdgeVertices,
                    cell,
                    vertex);
                var index = AddFace(faces, faceLookup, vertexIndices);
                // The key here is built as VertexCellKey(cell, vertex). The truncated-tetrahedron
                // and truncated-icosahedron builders read it back through vertexCellFaces.
                vertexCellFaces[new VertexCellKey(cell, vertex)] = index;
            }
        }

        var normalizedCellVertices = new List<int[]>(720);
        var normalizedCells = new List<int[]>(720);
        // The first cell group is one cell per primal model vertex. Each uses the per-face base
        // faces in pentagonFaces together with the corner faces.
        for (var cell = 0; cell < baseTopology.Primal.Model.VertexCount; cell++)
        {
            normalizedCellVertices.Add(BuildBitruncatedHundredTwentyTruncatedIcosahedronVertices(baseTopology, faceEdgeVertices, cell));
            normalizedCells.Add(BuildBitruncatedHundredTwentyTruncatedIcosahedronFaces(baseTopology, pentagonFaces, vertexCellFaces, cell));
        }

        // The second group is one cell per base vertex. Its vertices are gathered from the base
        // faces around that vertex, and its faces from the edge faces and corner faces.
        for (var vertex = 0; vertex < baseTopology.Vertices.Length; vertex++)
        {
            normalizedCellVertices.Add(BuildBitruncatedHundredTwentyTruncatedTetrahedronVertices(
                baseTopology,
                faceEdgeVertices,
                vertexToFaces[vertex],
                vertex));
            normalizedCells.Add(BuildBitruncatedHundredTwentyTruncatedTetrahedronFaces(
                baseTopology,
                edgeHexagonFaces,
                vertexCellFaces,
                vertex));
        }

        // Rescales the points only after every face and cell has been built from vertex indices.
        NormalizeVertices(vertices, scale);
        return new H4UniformCellularShape4D(
            "Bitruncated 120-Cell",
            new ShapeModel4D(vertices, BuildEdgesFromFaces(faces), faces),
            normalizedCellVertices,
            normalizedCells);
    }
}
