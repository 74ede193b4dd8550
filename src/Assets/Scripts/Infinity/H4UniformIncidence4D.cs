/*
 * Builds sorted index lists and ordered polygon corner lists for the cells and faces of polytopes
 * derived from two base topologies. The cantitruncated and runcitruncated builders start from a
 * tetrahedral SixHundredCellTopology, and the runcinated and cantitruncated HundredTwenty builders
 * start from a HundredTwentyCellTopology and its Primal. Every builder turns base elements
 * (vertices, directed edges, faces, cells) into derived indices by looking them up in dictionaries
 * keyed by small key structs, so callers must fill those dictionaries first. A missing key throws
 * KeyNotFoundException from the Dictionary indexer. Polygon builders return corners in boundary
 * order, while cell builders sort their output so it can be compared as a set.
 */
using System.Collections.Generic;
using UnityEngine;
using TriangleKey = ShapeModelFactory4D.TriangleKey;

/// <summary>
/// Builds a queryable incidence manifold for the regular and uniform 4D polytopes that share the
/// same H4 vertex, edge, and Petrie-cycle arrangement as the 600-cell.
/// </summary>
public static partial class H4UniformIncidence4D
{
    /// <summary>
    /// Collects every face of the derived cell for one base tetrahedron: one hexagon per base
    /// triangle of the cell, one hexagon per cell vertex, and one square per cell edge. For a
    /// four-vertex cell that is 4 + 4 + 6 = 14 entries, which matches the list capacity.
    /// </summary>
    private static int[] BuildCantitruncatedTetrahedralCellFaces(
        Dictionary<TriangleKey, int> baseFaceLookup,
        int[] baseFaceToHexagonFace,
        Dictionary<VertexCellKey, int> vertexCellHexagonFaceLookup,
        Dictionary<EdgeCellKey, int> edgeCellSquareFaceLookup,
        int[] cell,
        int cellIndex)
    {
        List<int> values = new(14);
        // The four triples are the four 3-subsets of cell[0..3]. Each triple names one base
        // triangle, whose index baseFaceToHexagonFace turns into the hexagon face that replaces
        // it.
        values.Add(baseFaceToHexagonFace[ResolveTriangleFace(baseFaceLookup, cell[0], cell[1], cell[2])]);
        values.Add(baseFaceToHexagonFace[ResolveTriangleFace(baseFaceLookup, cell[0], cell[1], cell[3])]);
        values.Add(baseFaceToHexagonFace[ResolveTriangleFace(baseFaceLookup, cell[0], cell[2], cell[3])]);
        values.Add(baseFaceToHexagonFace[ResolveTriangleFace(baseFaceLookup, cell[1], cell[2], cell[3])]);

        // The hexagon standing in for a cell vertex is keyed by (vertex, cellIndex), so each
        // (vertex, cell) pair needs its own entry.
        for (int i = 0; i < cell.Length; i++)
        {
            values.Add(vertexCellHexagonFaceLookup[new VertexCellKey(cell[i], cellIndex)]);
        }

        // Starting j at i + 1 visits each unordered edge once, in cell order, giving 6 pairs for 4
        // vertices. The EdgeCellKey is therefore built with the lower-positioned cell vertex
        // first.
        for (int i = 0; i < cell.Length; i++)
        {
            for (int j = i + 1; j < cell.Length; j++)
            {
                values.Add(edgeCellSquareFaceLookup[new EdgeCellKey(cell[i], cell[j], cellIndex)]);
            }
        }

        // The sort makes the result independent of traversal order, so two builds of the same cell
        // produce equal arrays.
        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// Adds the six derived vertices that sit on the sides of base triangle (a, b, c), taking both
    /// directions of each side within that face. The calls run side ab, then bc, then ca. The same
    /// output and seen pair is handed to AddUnique on every call, so the caller can share them
    /// across several triangles.
    /// </summary>
    private static void AddCantitruncatedTriangleDirectedEdgeVertices(
        Dictionary<TriangleKey, int> baseFaceLookup,
        Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeToVertex,
        List<int> output,
        HashSet<int> seen,
        int a,
        int b,
        int c)
    {
        int face = ResolveTriangleFace(baseFaceLookup, a, b, c);
        AddUnique(output, seen, ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, face, a, b));
        AddUnique(output, seen, ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, face, b, a));
        AddUnique(output, seen, ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, face, b, c));
        AddUnique(output, seen, ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, face, c, b));
        AddUnique(output, seen, ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, face, c, a));
        AddUnique(output, seen, ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, face, a, c));
    }

    /// <summary>
    /// Gathers, for one vertex of a tetrahedral cell, the derived vertex on each directed edge
    /// leaving that vertex inside the cell, which gives three entries for a four-vertex cell. Here
    /// FaceDirectedEdgeKey carries a cell index in its first slot, so the dictionary is keyed per
    /// cell, not per face.
    /// </summary>
    private static int[] BuildRuncitruncatedCellVertexTriangle(
        Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
        int[] cell,
        int cellIndex,
        int vertex)
    {
        List<int> values = new(3);
        for (int i = 0; i < cell.Length; i++)
        {
            int other = cell[i];
            if (other != vertex)
            {
                values.Add(ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, cellIndex, vertex, other));
            }
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// Emits one hexagon for each of the cell's four triangles, using the same four 3-subsets as
    /// the cantitruncated cell builder. Each call also records the hexagon in
    /// cellFaceHexagonFaceLookup.
    /// </summary>
    private static void AddRuncitruncatedCellFaceHexagons(
        Dictionary<TriangleKey, int> baseFaceLookup,
        Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
        List<int[]> faces,
        Dictionary<string, int> faceLookup,
        Dictionary<VertexCellKey, int> cellFaceHexagonFaceLookup,
        int[] cell,
        int cellIndex)
    {
        AddRuncitruncatedCellFaceHexagon(
            baseFaceLookup,
            cellDirectedEdgeToVertex,
            faces,
            faceLookup,
            cellFaceHexagonFaceLookup,
            cellIndex,
            cell[0],
            cell[1],
            cell[2]);
        AddRuncitruncatedCellFaceHexagon(
            baseFaceLookup,
            cellDirectedEdgeToVertex,
            faces,
            faceLookup,
            cellFaceHexagonFaceLookup,
            cellIndex,
            cell[0],
            cell[1],
            cell[3]);
        AddRuncitruncatedCellFaceHexagon(
            baseFaceLookup,
            cellDirectedEdgeToVertex,
            faces,
            faceLookup,
            cellFaceHexagonFaceLookup,
            cellIndex,
            cell[0],
            cell[2],
            cell[3]);
        AddRuncitruncatedCellFaceHexagon(
            baseFaceLookup,
            cellDirectedEdgeToVertex,
            faces,
            faceLookup,
            cellFaceHexagonFaceLookup,
            cellIndex,
            cell[1],
            cell[2],
            cell[3]);
    }

    /// <summary>
    /// Builds the hexagon that replaces base triangle (a, b, c) inside one cell and registers it.
    /// The corners take side ab, then bc, then ca, with both directions of each side, so
    /// consecutive corners follow the triangle's boundary.
    /// </summary>
    private static void AddRuncitruncatedCellFaceHexagon(
        Dictionary<TriangleKey, int> baseFaceLookup,
        Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
        List<int[]> faces,
        Dictionary<string, int> faceLookup,
        Dictionary<VertexCellKey, int> cellFaceHexagonFaceLookup,
        int cellIndex,
        int a,
        int b,
        int c)
    {
        // The base triangle index is needed only as the key under which the hexagon is recorded.
        int baseFace = ResolveTriangleFace(baseFaceLookup, a, b, c);
        int[] hexagon =
        {
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, cellIndex, a, b),
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, cellIndex, b, a),
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, cellIndex, b, c),
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, cellIndex, c, b),
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, cellIndex, c, a),
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, cellIndex, a, c)
        };

        // The lookup is keyed by (baseFace, cellIndex) through VertexCellKey, with a face index in
        // the first slot. An indexer assignment overwrites an earlier entry for the same pair.
        // BuildRuncitruncatedFaceCellFaces and BuildRuncitruncatedTetrahedralCellFaces read these
        // entries, so this must run before them.
        int hexagonFace = AddFace(faces, faceLookup, hexagon);
        cellFaceHexagonFaceLookup[new VertexCellKey(baseFace, cellIndex)] = hexagonFace;
    }

    /// <summary>
    /// Builds the polygon for directed edge from→to with one corner per cell in orderedCells, kept
    /// in the given order. The caller's ordering of the cells around the edge therefore fixes the
    /// winding, and the corner count equals orderedCells.Length.
    /// </summary>
    private static int[] BuildRuncitruncatedDirectedEdgePentagon(
        Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
        int[] orderedCells,
        int from,
        int to)
    {
        int[] pentagon = new int[orderedCells.Length];
        for (int i = 0; i < orderedCells.Length; i++)
        {
            pentagon[i] = ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, orderedCells[i], from, to);
        }

        return pentagon;
    }

    /// <summary>
    /// Builds the square at a base vertex between the two cells sharing a face. The corners go
    /// previous→next in cell x, then next→previous in cell y, so the four corners close as a cycle
    /// without crossing.
    /// </summary>
    private static int[] BuildRuncitruncatedFaceVertexSquare(
        Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
        Vector2Int incidentCells,
        int vertex,
        int previous,
        int next)
    {
        return new[]
        {
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.x, vertex, previous),
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.x, vertex, next),
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.y, vertex, next),
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.y, vertex, previous)
        };
    }

    /// <summary>
    /// Builds the square along edge (a, b) between the two cells on either side of a face. Cell x
    /// contributes a→b then b→a, and cell y contributes b→a then a→b, so each cell's pair is
    /// adjacent and the loop closes.
    /// </summary>
    private static int[] BuildRuncitruncatedFaceEdgeSquare(
        Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
        Vector2Int incidentCells,
        int a,
        int b)
    {
        return new[]
        {
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.x, a, b),
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.x, b, a),
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.y, b, a),
            ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.y, a, b)
        };
    }

    /// <summary>
    /// Collects the derived vertices around one base vertex: for each incident tetrahedron and each
    /// of its other vertices, the vertex on the directed edge leaving the base vertex in that cell.
    /// The keys differ on every iteration, and routing through AddUnique with one seen set keeps
    /// the result a set even if two keys map to the same index.
    /// </summary>
    private static int[] BuildRuncitruncatedVertexCellVertices(
        SixHundredCellTopology baseTopology,
        Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
        int vertex)
    {
        List<int> values = new(60);
        HashSet<int> seen = new();

        for (int i = 0; i < baseTopology.VertexToCells[vertex].Count; i++)
        {
            int cellIndex = baseTopology.VertexToCells[vertex][i];
            int[] cell = baseTopology.TetrahedralCells[cellIndex];
            for (int j = 0; j < cell.Length; j++)
            {
                int other = cell[j];
                if (other == vertex)
                {
                    continue;
                }

                AddUnique(values, seen, ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, cellIndex, vertex, other));
            }
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// Collects the faces of the cell that replaces a base vertex: one triangle per incident
    /// tetrahedron, one square per incident base face, and one pentagon per neighbour.
    /// incidentFaces must be exactly the base faces containing the vertex, because each (face,
    /// vertex) key has to exist in the square lookup.
    /// </summary>
    private static int[] BuildRuncitruncatedVertexCellFaces(
        SixHundredCellTopology baseTopology,
        List<int> incidentFaces,
        Dictionary<VertexCellKey, int> cellVertexTriangleFaceLookup,
        Dictionary<FaceVertexKey, int> faceVertexSquareFaceLookup,
        Dictionary<DirectedEdgeKey, int> directedEdgePentagonFaceLookup,
        int vertex)
    {
        List<int> values = new(62);
        for (int i = 0; i < baseTopology.VertexToCells[vertex].Count; i++)
        {
            values.Add(cellVertexTriangleFaceLookup[new VertexCellKey(vertex, baseTopology.VertexToCells[vertex][i])]);
        }

        for (int i = 0; i < incidentFaces.Count; i++)
        {
            values.Add(faceVertexSquareFaceLookup[new FaceVertexKey(incidentFaces[i], vertex)]);
        }

        // Only the outgoing direction (vertex, other) belongs here. The reverse pentagon, keyed
        // (other, vertex), belongs to the neighbour's cell.
        foreach (int other in baseTopology.Adjacency[vertex])
        {
            values.Add(directedEdgePentagonFaceLookup[new DirectedEdgeKey(vertex, other)]);
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// The cell around a base edge takes both directed-edge vertices in each cell around the edge,
    /// so it holds twice as many entries as orderedCells.
    /// </summary>
    private static int[] BuildRuncitruncatedEdgeCellVertices(
        Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
        int[] orderedCells,
        Vector2Int edge)
    {
        List<int> values = new(orderedCells.Length * 2);
        for (int i = 0; i < orderedCells.Length; i++)
        {
            values.Add(ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, orderedCells[i], edge.x, edge.y));
            values.Add(ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, orderedCells[i], edge.y, edge.x));
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// The edge cell's faces are the two pentagons, one per direction of the edge, plus one square
    /// per base face containing the edge.
    /// </summary>
    private static int[] BuildRuncitruncatedEdgeCellFaces(
        List<int> incidentFaces,
        Dictionary<DirectedEdgeKey, int> directedEdgePentagonFaceLookup,
        Dictionary<FaceEdgeKey, int> faceEdgeSquareFaceLookup,
        Vector2Int edge)
    {
        List<int> values = new(7)
        {
            directedEdgePentagonFaceLookup[new DirectedEdgeKey(edge.x, edge.y)],
            directedEdgePentagonFaceLookup[new DirectedEdgeKey(edge.y, edge.x)]
        };

        for (int i = 0; i < incidentFaces.Count; i++)
        {
            values.Add(faceEdgeSquareFaceLookup[new FaceEdgeKey(incidentFaces[i], edge)]);
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// The cell around a base face is the union of the face's side vertices in both adjacent cells,
    /// cell x first and then cell y. For a triangle that is 6 + 6 = 12 entries.
    /// </summary>
    private static int[] BuildRuncitruncatedFaceCellVertices(
        Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
        int[] face,
        Vector2Int incidentCells)
    {
        List<int> values = new(12);
        AddRuncitruncatedFaceCellSideVertices(cellDirectedEdgeToVertex, values, incidentCells.x, face);
        AddRuncitruncatedFaceCellSideVertices(cellDirectedEdgeToVertex, values, incidentCells.y, face);
        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// Walks the face boundary with wraparound. For face [p, q, r] the sides are (p, q), (q, r) and
    /// (r, p), and each contributes both directions. Duplicates are not filtered here.
    /// </summary>
    private static void AddRuncitruncatedFaceCellSideVertices(
        Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
        List<int> output,
        int cellIndex,
        int[] face)
    {
        for (int i = 0; i < face.Length; i++)
        {
            int a = face[i];
            int b = face[(i + 1) % face.Length];
            output.Add(ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, cellIndex, a, b));
            output.Add(ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, cellIndex, b, a));
        }
    }

    /// <summary>
    /// Collects the faces of a base face's cell: the hexagon from each adjacent cell, plus one
    /// vertex square and one edge square per face corner. For a triangle that is 2 + 3 + 3 = 8
    /// entries.
    /// </summary>
    private static int[] BuildRuncitruncatedFaceCellFaces(
        int[] face,
        int faceIndex,
        Vector2Int incidentCells,
        Dictionary<VertexCellKey, int> cellFaceHexagonFaceLookup,
        Dictionary<FaceVertexKey, int> faceVertexSquareFaceLookup,
        Dictionary<FaceEdgeKey, int> faceEdgeSquareFaceLookup)
    {
        List<int> values = new(8)
        {
            cellFaceHexagonFaceLookup[new VertexCellKey(faceIndex, incidentCells.x)],
            cellFaceHexagonFaceLookup[new VertexCellKey(faceIndex, incidentCells.y)]
        };

        for (int i = 0; i < face.Length; i++)
        {
            int vertex = face[i];
            values.Add(faceVertexSquareFaceLookup[new FaceVertexKey(faceIndex, vertex)]);
            // Each side is passed through Ordered before building the FaceEdgeKey, so the lookup
            // must have been filled with edges in that same form.
            values.Add(faceEdgeSquareFaceLookup[new FaceEdgeKey(faceIndex, Ordered(vertex, face[(i + 1) % face.Length]))]);
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// Takes every ordered pair i ≠ j, giving 4 × 3 = 12 directed-edge vertices for a four-vertex
    /// cell. Both directions of each edge are kept because they map to different derived vertices.
    /// </summary>
    private static int[] BuildRuncitruncatedTetrahedralCellVertices(
        Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
        int[] cell,
        int cellIndex)
    {
        List<int> values = new(12);
        for (int i = 0; i < cell.Length; i++)
        {
            for (int j = 0; j < cell.Length; j++)
            {
                if (i != j)
                {
                    values.Add(ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, cellIndex, cell[i], cell[j]));
                }
            }
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// A cell's faces are one triangle per vertex and one hexagon per triangle, giving 4 + 4 = 8
    /// entries. This only succeeds after AddRuncitruncatedCellFaceHexagons has filled
    /// cellFaceHexagonFaceLookup for this cell.
    /// </summary>
    private static int[] BuildRuncitruncatedTetrahedralCellFaces(
        Dictionary<TriangleKey, int> baseFaceLookup,
        Dictionary<VertexCellKey, int> cellVertexTriangleFaceLookup,
        Dictionary<VertexCellKey, int> cellFaceHexagonFaceLookup,
        int[] cell,
        int cellIndex)
    {
        List<int> values = new(8);
        for (int i = 0; i < cell.Length; i++)
        {
            values.Add(cellVertexTriangleFaceLookup[new VertexCellKey(cell[i], cellIndex)]);
        }

        values.Add(cellFaceHexagonFaceLookup[new VertexCellKey(ResolveTriangleFace(baseFaceLookup, cell[0], cell[1], cell[2]), cellIndex)]);
        values.Add(cellFaceHexagonFaceLookup[new VertexCellKey(ResolveTriangleFace(baseFaceLookup, cell[0], cell[1], cell[3]), cellIndex)]);
        values.Add(cellFaceHexagonFaceLookup[new VertexCellKey(ResolveTriangleFace(baseFaceLookup, cell[0], cell[2], cell[3]), cellIndex)]);
        values.Add(cellFaceHexagonFaceLookup[new VertexCellKey(ResolveTriangleFace(baseFaceLookup, cell[1], cell[2], cell[3]), cellIndex)]);

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// Derived vertices of the runcinated HundredTwenty build are keyed by a (base vertex, primal
    /// vertex) pair stored in a VertexCellKey.
    /// </summary>
    private static int ResolveVertexCellVertex(
        Dictionary<VertexCellKey, int> vertexCellToVertex,
        int baseVertex,
        int primalVertex)
    {
        return vertexCellToVertex[new VertexCellKey(baseVertex, primalVertex)];
    }

    /// <summary>
    /// Builds a triangle with one corner per entry of incidentCells, each paired with baseVertex,
    /// keeping the given order as the winding.
    /// </summary>
    private static int[] BuildRuncinatedHundredTwentyDirectedEdgeTriangle(
        Dictionary<VertexCellKey, int> vertexCellToVertex,
        int baseVertex,
        int[] incidentCells)
    {
        int[] triangle = new int[incidentCells.Length];
        for (int i = 0; i < incidentCells.Length; i++)
        {
            triangle[i] = ResolveVertexCellVertex(vertexCellToVertex, baseVertex, incidentCells[i]);
        }

        return triangle;
    }

    /// <summary>
    /// Builds the pentagon for one face and one primal vertex, with one corner per face vertex in
    /// the face's boundary order.
    /// </summary>
    private static int[] BuildRuncinatedHundredTwentyFaceCellPentagon(
        Dictionary<VertexCellKey, int> vertexCellToVertex,
        int[] face,
        int primalVertex)
    {
        int[] pentagon = new int[face.Length];
        for (int i = 0; i < face.Length; i++)
        {
            pentagon[i] = ResolveVertexCellVertex(vertexCellToVertex, face[i], primalVertex);
        }

        return pentagon;
    }

    /// <summary>
    /// The square over an edge between two cells visits (x end, cell x), (y end, cell x), (y end,
    /// cell y), (x end, cell y), so the corners form a cycle.
    /// </summary>
    private static int[] BuildRuncinatedHundredTwentyFaceEdgeSquare(
        Dictionary<VertexCellKey, int> vertexCellToVertex,
        Vector2Int edge,
        Vector2Int incidentCells)
    {
        return new int[]
        {
            ResolveVertexCellVertex(vertexCellToVertex, edge.x, incidentCells.x),
            ResolveVertexCellVertex(vertexCellToVertex, edge.y, incidentCells.x),
            ResolveVertexCellVertex(vertexCellToVertex, edge.y, incidentCells.y),
            ResolveVertexCellVertex(vertexCellToVertex, edge.x, incidentCells.y)
        };
    }

    /// <summary>
    /// The base vertex index selects a primal tetrahedron, and that tetrahedron's vertices serve as
    /// the primal vertices paired with baseVertex.
    /// </summary>
    private static int[] BuildRuncinatedHundredTwentyVertexCellVertices(
        Dictionary<VertexCellKey, int> vertexCellToVertex,
        HundredTwentyCellTopology baseTopology,
        int baseVertex)
    {
        // Base vertices and primal tetrahedra share one index space here: TetrahedralCells is
        // indexed by baseVertex.
        int[] incidentCells = baseTopology.Primal.TetrahedralCells[baseVertex];
        int[] values = new int[incidentCells.Length];
        for (int i = 0; i < incidentCells.Length; i++)
        {
            values[i] = ResolveVertexCellVertex(vertexCellToVertex, baseVertex, incidentCells[i]);
        }

        System.Array.Sort(values);
        return values;
    }

    /// <summary>
    /// One triangle per neighbour, using only the outgoing (baseVertex, other) direction.
    /// </summary>
    private static int[] BuildRuncinatedHundredTwentyVertexCellFaces(
        HundredTwentyCellTopology baseTopology,
        Dictionary<DirectedEdgeKey, int> directedEdgeTriangleFaceLookup,
        int baseVertex)
    {
        List<int> values = new(4);
        foreach (int other in baseTopology.Adjacency[baseVertex])
        {
            values.Add(directedEdgeTriangleFaceLookup[new DirectedEdgeKey(baseVertex, other)]);
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// Each incident cell contributes both edge endpoints, giving twice incidentCells.Count
    /// entries.
    /// </summary>
    private static int[] BuildRuncinatedHundredTwentyEdgeCellVertices(
        Dictionary<VertexCellKey, int> vertexCellToVertex,
        List<int> incidentCells,
        Vector2Int edge)
    {
        List<int> values = new(6);
        for (int i = 0; i < incidentCells.Count; i++)
        {
            int cell = incidentCells[i];
            values.Add(ResolveVertexCellVertex(vertexCellToVertex, edge.x, cell));
            values.Add(ResolveVertexCellVertex(vertexCellToVertex, edge.y, cell));
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// Both directed-edge triangles are added, followed by one square per base face that contains
    /// the edge.
    /// </summary>
    private static int[] BuildRuncinatedHundredTwentyEdgeCellFaces(
        List<int> incidentFaces,
        Dictionary<DirectedEdgeKey, int> directedEdgeTriangleFaceLookup,
        Dictionary<FaceEdgeKey, int> faceEdgeSquareFaceLookup,
        Vector2Int edge)
    {
        List<int> values = new(5)
        {
            directedEdgeTriangleFaceLookup[new DirectedEdgeKey(edge.x, edge.y)],
            directedEdgeTriangleFaceLookup[new DirectedEdgeKey(edge.y, edge.x)]
        };
        for (int i = 0; i < incidentFaces.Count; i++)
        {
            values.Add(faceEdgeSquareFaceLookup[new FaceEdgeKey(incidentFaces[i], edge)]);
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// Every face vertex is paired with both adjacent cells, giving twice face.Length entries.
    /// </summary>
    private static int[] BuildRuncinatedHundredTwentyFaceCellVertices(
        Dictionary<VertexCellKey, int> vertexCellToVertex,
        int[] face,
        Vector2Int incidentCells)
    {
        List<int> values = new(face.Length * 2);
        for (int i = 0; i < face.Length; i++)
        {
            values.Add(ResolveVertexCellVertex(vertexCellToVertex, face[i], incidentCells.x));
            values.Add(ResolveVertexCellVertex(vertexCellToVertex, face[i], incidentCells.y));
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// Collects the two pentagons of the face (one per adjacent cell) and one square per side. The
    /// sides are wrapped and canonicalised with Ordered to match the square lookup's keys.
    /// </summary>
    private static int[] BuildRuncinatedHundredTwentyFaceCellFaces(
        int[] face,
        int faceIndex,
        Vector2Int incidentCells,
        Dictionary<VertexCellKey, int> faceCellPentagonFaceLookup,
        Dictionary<FaceEdgeKey, int> faceEdgeSquareFaceLookup)
    {
        List<int> values = new(7)
        {
            faceCellPentagonFaceLookup[new VertexCellKey(faceIndex, incidentCells.x)],
            faceCellPentagonFaceLookup[new VertexCellKey(faceIndex, incidentCells.y)]
        };

        for (int i = 0; i < face.Length; i++)
        {
            values.Add(faceEdgeSquareFaceLookup[new FaceEdgeKey(faceIndex, Ordered(face[i], face[(i + 1) % face.Length]))]);
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// Mirrors BuildRuncinatedHundredTwentyVertexCellVertices. The primal cells around primalVertex
    /// are used as base vertices in the first key slot, so one vertex is produced per incident
    /// primal cell.
    /// </summary>
    private static int[] BuildRuncinatedHundredTwentyDodecahedralCellVertices(
        Dictionary<VertexCellKey, int> vertexCellToVertex,
        HundredTwentyCellTopology baseTopology,
        int primalVertex)
    {
        List<int> values = new(20);
        for (int i = 0; i < baseTopology.Primal.VertexToCells[primalVertex].Count; i++)
        {
            int cell = baseTopology.Primal.VertexToCells[primalVertex][i];
            values.Add(ResolveVertexCellVertex(vertexCellToVertex, cell, primalVertex));
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// Each primal neighbour gives a primal edge, and PrimalEdgeToFace maps that edge to a base
    /// face. The pentagon for that face at primalVertex becomes one face of the dodecahedral cell.
    /// </summary>
    private static int[] BuildRuncinatedHundredTwentyDodecahedralCellFaces(
        HundredTwentyCellTopology baseTopology,
        Dictionary<VertexCellKey, int> faceCellPentagonFaceLookup,
        int primalVertex)
    {
        List<int> values = new(12);
        foreach (int other in baseTopology.Primal.Adjacency[primalVertex])
        {
            int face = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, other)];
            values.Add(faceCellPentagonFaceLookup[new VertexCellKey(face, primalVertex)]);
        }

        values.Sort();
        return values.ToArray();
    }

    /// <summary>
    /// Builds the polygon replacing a base face by walking its boundary with wraparound. Each side
    /// contributes its two directed entries in a→b then b→a order. For face [p, q, r, s, t] the
    /// result runs (p, q), (q, p), (q, r), (r, q), … , (t, p), (p, t), giving 10 corners.
    /// </summary>
    private static int[] BuildCantitruncatedHundredTwentyBaseFaceDecagon(
        Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeToVertex,
        int faceIndex,
        int[] face)
    {
        int[] decagon = new int[face.Length * 2];
        int count = 0;
        for (int i = 0; i < face.Length; i++)
        {
            int a = face[i];
            int b = face[(i + 1) % face.Length];
            decagon[count++] = ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, faceIndex, a, b);
            decagon[count++] = ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, faceIndex, b, a);
        }

        return decagon;
    }

    /// <summary>
    /// Builds the hexagon at a (base vertex, primal vertex) pair. The three other vertices a, b, c
    /// of the base vertex's primal tetrahedron give three primal edges from primalVertex, and these
    /// map to base faces ab, bc and ca. Consecutive corners share either a face or a base
    /// neighbour: (ab, aBaseEdge), (bc, aBaseEdge), (bc, bBaseEdge), and so on back to (ab,
    /// cBaseEdge). This sharing is what lets the hexagon close.
    /// </summary>
    private static int[] BuildCantitruncatedHundredTwentyVertexCellHexagon(
        HundredTwentyCellTopology baseTopology,
        Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeToVertex,
        int baseVertex,
        int primalVertex)
    {
        int[] cell = baseTopology.Primal.TetrahedralCells[baseVertex];
        int[] otherVertices = OtherCellVertices(cell, primalVertex);
        int a = otherVertices[0];
        int b = otherVertices[1];
        int c = otherVertices[2];

        int ab = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, a)];
        int bc = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, b)];
        int ca = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, c)];

        // Each base edge is reduced with ResolveOtherEndpoint to the neighbour of baseVertex at
        // its far end, because the directed-edge keys below start at baseVertex.
        int aBaseEdge = ResolveOtherEndpoint(ResolveBaseEdgeAcrossPrimalTriangle(baseTopology, baseVertex, primalVertex, a, b), baseVertex);
        int bBaseEdge = ResolveOtherEndpoint(ResolveBaseEdgeAcrossPrimalTriangle(baseTopology, baseVertex, primalVertex, b, c), baseVertex);
        int cBaseEdge = ResolveOtherEndpoint(ResolveBaseEdgeAcrossPrimalTriangle(baseTopology, baseVertex, primalVertex, c, a), baseVertex);

        return new[]
        {
            ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, ab, baseVertex, aBaseEdge),
            ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, bc, baseVertex, aBaseEdge),
            ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, bc, baseVertex, bBaseEdge),
            ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, ca, baseVertex, bBaseEdge),
            ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, ca, baseVertex, cBaseEdge),
            ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, ab, baseVertex, cBaseEdge)
        };
    }

    /// <summary>
    /// Picks the two entries of incidentCells that are not primalVertex. The first one found
    /// becomes firstOrigin and any later one becomes secondOrigin. The method needs at least two
    /// such entries; if there are more, secondOrigin holds the last one.
    /// </summary>
    private static int[] BuildCantitruncatedHundredTwentyEdgeCellSquare(
        HundredTwentyCellTopology baseTopology,
        Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeToVertex,
        Vector2Int edge,
        int primalVertex,
        int[] incidentCells)
    {
        int firstOrigin = -1;
        int secondOrigin = -1;
        for (int i = 0; i < incidentCells.Length; i++)
        {
            int origin = incidentCells[i];
            if (origin == primalVertex)
            {
                continue;
            }

            if (firstOrigin < 0)
            {
                firstOrigin = origin;
            }
            else
            {
                secondOrigin = origin;
            }
        }

        // Each chosen primal edge maps to a base face. The square then takes edge x→y and y→x in
        // the first face, and y→x and x→y in the second, so the corners form a cycle.
        int firstFace = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, firstOrigin)];
        int secondFace = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, secondOrigin)];
        return new[]
        {
            ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, firstFace, edge.x, edge.y),
            ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, firstFace, edge.y, edge.x),
            ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, secondFace, edge.y, edge.x),
            ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, secondFace, edge.x, edge.y)
        };
    }

    /// <summary>
    /// One triangle corner per face in orderedFaces, all for the same directed edge, so the
    /// caller's face ordering sets the winding.
    /// </summary>
    private static int[] BuildCantitruncatedHundredTwentyDirectedEdgeTriangle(
        Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeToVertex,
        int[] orderedFaces,
        int from,
        int to)
    {
        int[] triangle = new int[orderedFaces.Length];
        for (int i = 0; i < orderedFaces.Length; i++)
        {
            triangle[i] = ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, orderedFaces[i], from, to);
        }

        return triangle;
    }

    /// <summary>
    /// Collects the vertices of the cell around a primal vertex by walking the boundary of each
    /// base face reached through a primal edge, taking both directions of every side. Neighbouring
    /// faces share sides, and the shared seen set passed to AddUnique keeps the result a set.
    /// </summary>
    private static int[] BuildCantitruncatedHundredTwentyDodecahedralCellVertices(
        HundredTwentyCellTopology baseTopology,
        Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeToVertex,
        int primalVertex)
    {
        List<int> values = new(120);
        HashSet<int> seen = new();
        foreach (int other in baseTopology.Primal.Adjacency[primalVertex])
        {
            int face = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, other)];
            int[] faceVertices = baseTopology.Faces[face];
            for (int j = 0; j < faceVertices.Length; j++)
            {
                int a = faceVertices[j];
                int b = faceVertices[(j + 1) % faceVertices.Length];
                AddUnique(values, seen, ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, face, a, b));
                AddUnique(values, seen, ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, face, b, a));
            }
        }

        values.Sort();
        return values.ToArray();
    }
}
