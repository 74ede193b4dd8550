/*
 * Builds the vertex and face index lists of single cells for polytopes derived from a
 * HundredTwentyCellTopology (runcitruncated, cantellated, bitruncated and rectified forms), plus
 * general edge, adjacency and face helpers. The base topology ties each base vertex to a primal
 * tetrahedral cell (Primal.TetrahedralCells), each primal vertex to the base vertices around it
 * (Primal.VertexToCells), and each primal edge to a base face (PrimalEdgeToFace). The builders
 * walk these maps and turn each incidence into a new vertex or face index through dictionaries the
 * caller fills beforehand. Dictionary indexers throw KeyNotFoundException on a missing key, so
 * those lookups must be complete before any builder runs. Most list builders sort their output
 * into a canonical set, while the square and hexagon builders return corners in boundary order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TriangleKey = ShapeModelFactory4D.TriangleKey;
using DualFaceSortEntry = ShapeModelFactory4D.DualFaceSortEntry;

public static partial class H4UniformIncidence4D
{
    /// <summary>
    /// Collects the faces of the cell that grows from one base face. It takes the two decagons
    /// keyed by this face and each of its two incident cells, then for every corner one square
    /// keyed by that corner vertex and one square keyed by the edge leaving it. A face with n
    /// corners gives 2 + 2n entries, so a 5-corner face gives 12.
    /// </summary>
    private static int[] BuildRuncitruncatedHundredTwentyFaceCellFaces(
        int[] face,
        int faceIndex,
        Vector2Int incidentCells,
        Dictionary<VertexCellKey, int> cellFaceDecagonFaceLookup,
        Dictionary<FaceVertexKey, int> faceVertexSquareFaceLookup,
        Dictionary<FaceEdgeKey, int> faceEdgeSquareFaceLookup)
    {
        List<int> faces = new List<int>(face.Length * 2 + 2)
        {
            cellFaceDecagonFaceLookup[new VertexCellKey(faceIndex, incidentCells.x)],
            cellFaceDecagonFaceLookup[new VertexCellKey(faceIndex, incidentCells.y)]
        };

        for (int corner = 0; corner < face.Length; corner++)
        {
            int vertex = face[corner];
            faces.Add(faceVertexSquareFaceLookup[new FaceVertexKey(faceIndex, vertex)]);
            // The modulo sends the last corner back to corner 0, which closes the loop. Ordered
            // makes the edge key the same whichever way the face is wound.
            faces.Add(faceEdgeSquareFaceLookup[new FaceEdgeKey(faceIndex, Ordered(vertex, face[(corner + 1) % face.Length]))]);
        }

        // Sorting turns the list into a canonical set, so it can be compared or keyed regardless
        // of the order in which faces were gathered.
        faces.Sort();
        return faces.ToArray();
    }

    /// <summary>
    /// Each cell around the edge gives two vertices, one for each direction along the edge (x to y
    /// and y to x), resolved inside that cell. k cells give 2k entries. The final sort means the
    /// order of orderedCells does not change the result.
    /// </summary>
    private static int[] BuildRuncitruncatedHundredTwentyEdgeCellVertices(
        Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
        int[] orderedCells,
        Vector2Int edge)
    {
        List<int> vertices = new List<int>(orderedCells.Length * 2);
        for (int position = 0; position < orderedCells.Length; position++)
        {
            vertices.Add(ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, orderedCells[position], edge.x, edge.y));
            vertices.Add(ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, orderedCells[position], edge.y, edge.x));
        }

        vertices.Sort();
        return vertices.ToArray();
    }

    /// <summary>
    /// The faces are the two triangles keyed by the edge in both directions, plus one square per
    /// base face that contains the edge. An edge on 3 faces gives 5 entries.
    /// </summary>
    private static int[] BuildRuncitruncatedHundredTwentyEdgeCellFaces(
        List<int> incidentFaces,
        Dictionary<DirectedEdgeKey, int> directedEdgeTriangleFaceLookup,
        Dictionary<FaceEdgeKey, int> faceEdgeSquareFaceLookup,
        Vector2Int edge)
    {
        List<int> faces = new List<int>(incidentFaces.Count + 2)
        {
            directedEdgeTriangleFaceLookup[new DirectedEdgeKey(edge.x, edge.y)],
            directedEdgeTriangleFaceLookup[new DirectedEdgeKey(edge.y, edge.x)]
        };

        for (int position = 0; position < incidentFaces.Count; position++)
        {
            faces.Add(faceEdgeSquareFaceLookup[new FaceEdgeKey(incidentFaces[position], edge)]);
        }

        faces.Sort();
        return faces.ToArray();
    }

    /// <summary>
    /// For each primal vertex of the tetrahedral cell that belongs to baseVertex, finds the base
    /// neighbours of baseVertex that lie in that primal vertex's cell. It then resolves one vertex
    /// per directed edge baseVertex to neighbour within that cell. The seen set drops any index
    /// that was already added.
    /// </summary>
    private static int[] BuildRuncitruncatedHundredTwentyVertexCellVertices(
        HundredTwentyCellTopology baseTopology,
        Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
        int baseVertex)
    {
        List<int> vertices = new List<int>(12);
        HashSet<int> seen = new HashSet<int>();
        SixHundredCellTopology primalTopology = baseTopology.Primal;
        IReadOnlyList<int> incidentCells = primalTopology.TetrahedralCells[baseVertex];

        foreach (int primalVertex in incidentCells)
        {
            List<int> neighbors = BuildHundredTwentyDodecahedralVertexNeighbors(baseTopology, primalVertex, baseVertex);
            for (int position = 0; position < neighbors.Count; position++)
            {
                AddUnique(
                    vertices,
                    seen,
                    ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, primalVertex, baseVertex, neighbors[position]));
            }
        }

        vertices.Sort();
        return vertices.ToArray();
    }

    /// <summary>
    /// Gathers three groups with no de-duplication, so the keys of the three groups must lead to
    /// distinct faces. The groups are one triangle per primal cell vertex, one triangle per
    /// outgoing directed edge and one square per incident base face at baseVertex.
    /// </summary>
    private static int[] BuildRuncitruncatedHundredTwentyVertexCellFaces(
        HundredTwentyCellTopology baseTopology,
        List<int> incidentFaces,
        Dictionary<VertexCellKey, int> cellVertexTriangleFaceLookup,
        Dictionary<DirectedEdgeKey, int> directedEdgeTriangleFaceLookup,
        Dictionary<FaceVertexKey, int> faceVertexSquareFaceLookup,
        int baseVertex)
    {
        List<int> faces = new List<int>(14);

        int[] incidentCells = baseTopology.Primal.TetrahedralCells[baseVertex];
        for (int position = 0; position < incidentCells.Length; position++)
        {
            faces.Add(cellVertexTriangleFaceLookup[new VertexCellKey(baseVertex, incidentCells[position])]);
        }

        foreach (int neighbor in baseTopology.Adjacency[baseVertex])
        {
            faces.Add(directedEdgeTriangleFaceLookup[new DirectedEdgeKey(baseVertex, neighbor)]);
        }

        for (int position = 0; position < incidentFaces.Count; position++)
        {
            faces.Add(faceVertexSquareFaceLookup[new FaceVertexKey(incidentFaces[position], baseVertex)]);
        }

        faces.Sort();
        return faces.ToArray();
    }

    /// <summary>
    /// Orders cells cyclically by the angle of each cell centre around their common centroid,
    /// measured in the z/w coordinate plane only. A null list returns an empty array, and one or
    /// two cells come back unchanged because any order is already cyclic.
    /// </summary>
    private static int[] OrderHundredTwentyCellsAroundEdge(Vector2Int edge, List<int> incidentCells, Vector4[] cellCenters)
    {
        if (incidentCells == null || incidentCells.Count <= 2)
        {
            return incidentCells != null ? incidentCells.ToArray() : Array.Empty<int>();
        }

        List<DualFaceSortEntry> entries = new List<DualFaceSortEntry>(incidentCells.Count);
        Vector4 planeCenter = Vector4.zero;
        for (int position = 0; position < incidentCells.Count; position++)
        {
            planeCenter += cellCenters[incidentCells[position]];
        }

        // The count is above 2 at this point. Mathf.Max only keeps the division defined.
        planeCenter /= Mathf.Max(1, incidentCells.Count);
        for (int position = 0; position < incidentCells.Count; position++)
        {
            int index = incidentCells[position];
            // Atan2(dz, dw) lies in [-π, π]. Offsets (dz, dw) of (0,1), (1,0), (0,-1) and (-1,0)
            // give angles 0, π/2, π and -π/2, so the sorted order is (-1,0), (0,1), (1,0), (0,-1).
            float angle = Mathf.Atan2(
                cellCenters[index].z - planeCenter.z,
                cellCenters[index].w - planeCenter.w);
            entries.Add(new DualFaceSortEntry(index, angle));
        }

        entries.Sort((a, b) => a.angle.CompareTo(b.angle));
        int[] ordered = new int[entries.Count];
        for (int position = 0; position < entries.Count; position++)
        {
            ordered[position] = entries[position].cellIndex;
        }

        return ordered;
    }

    /// <summary>
    /// Returns the base neighbours of baseVertex that also belong to the set of base vertices
    /// around primalVertex (Primal.VertexToCells). The result is sorted so callers see a fixed
    /// order.
    /// </summary>
    private static List<int> BuildHundredTwentyDodecahedralVertexNeighbors(
        HundredTwentyCellTopology baseTopology,
        int primalVertex,
        int baseVertex)
    {
        List<int> neighbors = new List<int>(3);
        HashSet<int> dodecahedralVertexSet = new HashSet<int>(baseTopology.Primal.VertexToCells[primalVertex]);
        foreach (int neighbor in baseTopology.Adjacency[baseVertex])
        {
            if (dodecahedralVertexSet.Contains(neighbor))
            {
                neighbors.Add(neighbor);
            }
        }

        neighbors.Sort();
        return neighbors;
    }

    /// <summary>
    /// Each other vertex of baseVertex's primal cell forms a primal edge with primalVertex. That
    /// edge maps to a base face, and the corner of that face at baseVertex gives one triangle
    /// vertex. When primalVertex is one of 4 cell vertices, the result has 3 corners.
    /// </summary>
    private static int[] BuildCantellatedHundredTwentyVertexCellTriangle(
        HundredTwentyCellTopology baseTopology,
        Dictionary<FaceVertexKey, int> cornerToVertex,
        int baseVertex,
        int primalVertex)
    {
        int[] primalCell = baseTopology.Primal.TetrahedralCells[baseVertex];
        List<int> corners = new List<int>(3);
        for (int position = 0; position < primalCell.Length; position++)
        {
            int otherPrimalVertex = primalCell[position];
            if (otherPrimalVertex == primalVertex)
            {
                continue;
            }

            int baseFace = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, otherPrimalVertex)];
            corners.Add(ResolveFaceVertex(cornerToVertex, baseFace, baseVertex));
        }

        corners.Sort();
        return corners.ToArray();
    }

    /// <summary>
    /// Returns a quad in boundary order rather than sorted. The order is face A at x, face A at y,
    /// face B at y, face B at x, so neighbouring entries share either a face or an edge endpoint.
    /// </summary>
    private static int[] BuildCantellatedHundredTwentyEdgeCellSquare(
        HundredTwentyCellTopology baseTopology,
        Dictionary<FaceVertexKey, int> cornerToVertex,
        Vector2Int edge,
        int primalVertex,
        int[] incidentCells)
    {
        int incidentCellA = -1;
        int incidentCellB = -1;
        // Takes the entries other than primalVertex: the first one becomes A and any later one
        // overwrites B. For {7, 3, 9} with primalVertex 3, A is 7 and B is 9. At least two such
        // entries must exist, otherwise -1 reaches the PrimalEdgeToFace lookup.
        for (int position = 0; position < incidentCells.Length; position++)
        {
            int otherPrimalVertex = incidentCells[position];
            if (otherPrimalVertex == primalVertex)
            {
                continue;
            }

            if (incidentCellA < 0)
            {
                incidentCellA = otherPrimalVertex;
            }
            else
            {
                incidentCellB = otherPrimalVertex;
            }
        }

        int baseFaceA = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, incidentCellA)];
        int baseFaceB = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, incidentCellB)];
        return new[]
        {
            ResolveFaceVertex(cornerToVertex, baseFaceA, edge.x),
            ResolveFaceVertex(cornerToVertex, baseFaceA, edge.y),
            ResolveFaceVertex(cornerToVertex, baseFaceB, edge.y),
            ResolveFaceVertex(cornerToVertex, baseFaceB, edge.x)
        };
    }

    /// <summary>
    /// Visits the base face of every primal edge at primalVertex and resolves a corner vertex for
    /// each of that face's vertices. The seen set keeps each resolved index once.
    /// </summary>
    private static int[] BuildCantellatedHundredTwentyDodecahedralCellVertices(
        HundredTwentyCellTopology baseTopology,
        Dictionary<FaceVertexKey, int> cornerToVertex,
        int primalVertex)
    {
        List<int> vertices = new List<int>(60);
        HashSet<int> seen = new HashSet<int>();
        foreach (int adjacentPrimalVertex in baseTopology.Primal.Adjacency[primalVertex])
        {
            int baseFace = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, adjacentPrimalVertex)];
            int[] baseFaceVertices = baseTopology.Faces[baseFace];
            for (int position = 0; position < baseFaceVertices.Length; position++)
            {
                AddUnique(vertices, seen, ResolveFaceVertex(cornerToVertex, baseFace, baseFaceVertices[position]));
            }
        }

        vertices.Sort();
        return vertices.ToArray();
    }

    /// <summary>
    /// Faces are one pentagon per primal edge at primalVertex, one triangle per surrounding base
    /// vertex and one square per base edge inside the cell. The triangle key (baseVertex,
    /// primalVertex) is the same one BuildCantellatedHundredTwentyVertexCellFaces uses, so the same
    /// triangle index appears in both cells' lists.
    /// </summary>
    private static int[] BuildCantellatedHundredTwentyDodecahedralCellFaces(
        HundredTwentyCellTopology baseTopology,
        int[] baseFaceToPentagonFace,
        Dictionary<VertexCellKey, int> baseVertexCellTriangleFaceLookup,
        Dictionary<EdgeCellKey, int> edgeCellSquareFaceLookup,
        int primalVertex)
    {
        List<int> faces = new List<int>(62);

        foreach (int adjacentPrimalVertex in baseTopology.Primal.Adjacency[primalVertex])
        {
            int baseFace = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, adjacentPrimalVertex)];
            faces.Add(baseFaceToPentagonFace[baseFace]);
        }

        for (int position = 0; position < baseTopology.Primal.VertexToCells[primalVertex].Count; position++)
        {
            int baseVertex = baseTopology.Primal.VertexToCells[primalVertex][position];
            faces.Add(baseVertexCellTriangleFaceLookup[new VertexCellKey(baseVertex, primalVertex)]);
        }

        List<Vector2Int> dodecahedralEdges = BuildHundredTwentyDodecahedralCellEdges(baseTopology, primalVertex);
        for (int position = 0; position < dodecahedralEdges.Count; position++)
        {
            Vector2Int dodecahedralEdge = dodecahedralEdges[position];
            faces.Add(edgeCellSquareFaceLookup[new EdgeCellKey(dodecahedralEdge.x, dodecahedralEdge.y, primalVertex)]);
        }

        faces.Sort();
        return faces.ToArray();
    }

    /// <summary>
    /// Faces are one triangle per vertex of baseVertex's primal cell, keyed (baseVertex, primal
    /// vertex), and one triangle per outgoing directed edge of baseVertex.
    /// </summary>
    private static int[] BuildCantellatedHundredTwentyVertexCellFaces(
        HundredTwentyCellTopology baseTopology,
        Dictionary<VertexCellKey, int> baseVertexCellTriangleFaceLookup,
        Dictionary<DirectedEdgeKey, int> vertexEdgeTriangleFaceLookup,
        int baseVertex)
    {
        List<int> faces = new List<int>(8);
        int[] primalCell = baseTopology.Primal.TetrahedralCells[baseVertex];
        for (int position = 0; position < primalCell.Length; position++)
        {
            faces.Add(baseVertexCellTriangleFaceLookup[new VertexCellKey(baseVertex, primalCell[position])]);
        }

        foreach (int outgoingNeighbor in baseTopology.Adjacency[baseVertex])
        {
            faces.Add(vertexEdgeTriangleFaceLookup[new DirectedEdgeKey(baseVertex, outgoingNeighbor)]);
        }

        faces.Sort();
        return faces.ToArray();
    }

    /// <summary>
    /// Lists the base edges whose two ends are both among the base vertices around primalVertex.
    /// The check primalCellVertex &lt; adjacentVertex records each edge once. The result is sorted
    /// by x, then by y.
    /// </summary>
    private static List<Vector2Int> BuildHundredTwentyDodecahedralCellEdges(
        HundredTwentyCellTopology baseTopology,
        int primalVertex)
    {
        List<Vector2Int> edges = new List<Vector2Int>(30);
        HashSet<int> cellVertices = new HashSet<int>(baseTopology.Primal.VertexToCells[primalVertex]);
        foreach (int primalCellVertex in cellVertices)
        {
            foreach (int adjacentVertex in baseTopology.Adjacency[primalCellVertex])
            {
                if (primalCellVertex >= adjacentVertex || !cellVertices.Contains(adjacentVertex))
                {
                    continue;
                }

                edges.Add(Ordered(primalCellVertex, adjacentVertex));
            }
        }

        edges.Sort((a, b) =>
        {
            if (a.x != b.x)
            {
                return a.x.CompareTo(b.x);
            }

            return a.y.CompareTo(b.y);
        });

        return edges;
    }

    /// <summary>
    /// Intersects the primal cells of the edge's two endpoints and returns the shared primal
    /// vertices in ascending order. For example, {1,2,3,4} and {2,3,4,9} give {2,3,4}. The nested
    /// scan costs the product of the two lengths.
    /// </summary>
    private static int[] ResolvePrimalTriangleForBaseEdge(
        HundredTwentyCellTopology baseTopology,
        Vector2Int edge)
    {
        int[] cellsA = baseTopology.Primal.TetrahedralCells[edge.x];
        int[] cellsB = baseTopology.Primal.TetrahedralCells[edge.y];
        List<int> shared = new List<int>(3);
        for (int position = 0; position < cellsA.Length; position++)
        {
            int primalVertex = cellsA[position];
            for (int other = 0; other < cellsB.Length; other++)
            {
                if (cellsB[other] == primalVertex)
                {
                    shared.Add(primalVertex);
                    break;
                }
            }
        }

        shared.Sort();
        return shared.ToArray();
    }

    /// <summary>
    /// Builds a hexagon in boundary order. The three base faces come from the primal edges between
    /// primalVertex and the other cell vertices A, B and C. The three connector edges run from
    /// baseVertex across the primal triangles (primalVertex, A, B), (primalVertex, B, C) and
    /// (primalVertex, C, A).
    /// </summary>
    private static int[] BuildBitruncatedHundredTwentyVertexCellHexagon(
        HundredTwentyCellTopology baseTopology,
        Dictionary<FaceEdgeKey, int> faceEdgeToVertex,
        int baseVertex,
        int primalVertex)
    {
        // Indices 0 to 2 are read, so the cell must have three vertices other than primalVertex.
        int[] others = OtherCellVertices(baseTopology.Primal.TetrahedralCells[baseVertex], primalVertex);
        int primalOtherA = others[0];
        int primalOtherB = others[1];
        int primalOtherC = others[2];

        int edgeFaceAB = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, primalOtherA)];
        int edgeFaceBC = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, primalOtherB)];
        int edgeFaceCA = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, primalOtherC)];

        Vector2Int connectorAB = ResolveBaseEdgeAcrossPrimalTriangle(
            baseTopology,
            baseVertex,
            primalVertex,
            primalOtherA,
            primalOtherB);
        Vector2Int connectorBC = ResolveBaseEdgeAcrossPrimalTriangle(
            baseTopology,
            baseVertex,
            primalVertex,
            primalOtherB,
            primalOtherC);
        Vector2Int connectorCA = ResolveBaseEdgeAcrossPrimalTriangle(
            baseTopology,
            baseVertex,
            primalVertex,
            primalOtherC,
            primalOtherA);

        // Each pair of neighbouring corners shares either a face (faceBC at connectorAB and at
        // connectorBC) or a connector (connectorAB in faceAB and in faceBC). Walking this sequence
        // therefore traces the hexagon's boundary, and the last corner closes back to the first.
        return new[]
        {
            ResolveFaceEdgeVertex(faceEdgeToVertex, edgeFaceAB, connectorAB),
            ResolveFaceEdgeVertex(faceEdgeToVertex, edgeFaceBC, connectorAB),
            ResolveFaceEdgeVertex(faceEdgeToVertex, edgeFaceBC, connectorBC),
            ResolveFaceEdgeVertex(faceEdgeToVertex, edgeFaceCA, connectorBC),
            ResolveFaceEdgeVertex(faceEdgeToVertex, edgeFaceCA, connectorCA),
            ResolveFaceEdgeVertex(faceEdgeToVertex, edgeFaceAB, connectorCA)
        };
    }

    /// <summary>
    /// Finds the base vertex on the other side of the primal triangle (a, b, c) and returns the
    /// ordered base edge to it. When the triangle is not in PrimalTriangleToCells, otherBaseVertex
    /// keeps its start value and the result is Ordered(baseVertex, baseVertex).
    /// </summary>
    private static Vector2Int ResolveBaseEdgeAcrossPrimalTriangle(
        HundredTwentyCellTopology baseTopology,
        int baseVertex,
        int a,
        int b,
        int c)
    {
        int otherBaseVertex = baseVertex;
        if (baseTopology.PrimalTriangleToCells.TryGetValue(new TriangleKey(a, b, c), out List<int> cells))
        {
            otherBaseVertex = ResolveOtherCell(cells, baseVertex);
        }

        return Ordered(baseVertex, otherBaseVertex);
    }

    /// <summary>
    /// For every incident base face, resolves a vertex for each edge of that face that has
    /// baseVertex as an endpoint. That is up to two edges per face. Shared indices are kept once,
    /// and a null incidentFaces gives an empty array.
    /// </summary>
    private static int[] BuildBitruncatedHundredTwentyTruncatedTetrahedronVertices(
        HundredTwentyCellTopology baseTopology,
        Dictionary<FaceEdgeKey, int> faceEdgeToVertex,
        List<int> incidentFaces,
        int baseVertex)
    {
        List<int> vertices = new List<int>(12);
        HashSet<int> seen = new HashSet<int>();

        if (incidentFaces != null)
        {
            for (int faceSlot = 0; faceSlot < incidentFaces.Count; faceSlot++)
            {
                int baseFace = incidentFaces[faceSlot];
                int[] face = baseTopology.Faces[baseFace];
                for (int position = 0; position < face.Length; position++)
                {
                    int faceVertex = face[position];
                    int nextFaceVertex = face[(position + 1) % face.Length];
                    // Skips edges that do not touch baseVertex, because only edges at this vertex
                    // contribute to its cell.
                    if (faceVertex != baseVertex && nextFaceVertex != baseVertex)
                    {
                        continue;
                    }

                    AddUnique(
                        vertices,
                        seen,
                        ResolveFaceEdgeVertex(faceEdgeToVertex, baseFace, Ordered(faceVertex, nextFaceVertex)));
                }
            }
        }

        vertices.Sort();
        return vertices.ToArray();
    }

    /// <summary>
    /// Faces are one triangle per undirected base edge at baseVertex and one hexagon per primal
    /// cell vertex. The hexagon key (baseVertex, primal vertex) matches the one in
    /// BuildBitruncatedHundredTwentyTruncatedIcosahedronFaces, so each hexagon index appears in
    /// both neighbouring cells.
    /// </summary>
    private static int[] BuildBitruncatedHundredTwentyTruncatedTetrahedronFaces(
        HundredTwentyCellTopology baseTopology,
        Dictionary<Vector2Int, int> baseEdgeToTriangleFace,
        Dictionary<VertexCellKey, int> baseVertexCellHexagonFaceLookup,
        int baseVertex)
    {
        List<int> faces = new List<int>(8);

        foreach (int outgoingNeighbor in baseTopology.Adjacency[baseVertex])
        {
            faces.Add(baseEdgeToTriangleFace[Ordered(baseVertex, outgoingNeighbor)]);
        }

        int[] incidentCells = baseTopology.Primal.TetrahedralCells[baseVertex];
        for (int position = 0; position < incidentCells.Length; position++)
        {
            faces.Add(baseVertexCellHexagonFaceLookup[new VertexCellKey(baseVertex, incidentCells[position])]);
        }

        faces.Sort();
        return faces.ToArray();
    }

    /// <summary>
    /// Visits the base face of every primal edge at primalVertex and resolves one vertex per edge
    /// of that face, walking the face cyclically. Edges shared by two faces can resolve to the same
    /// index, which the seen set keeps once.
    /// </summary>
    private static int[] BuildBitruncatedHundredTwentyTruncatedIcosahedronVertices(
        HundredTwentyCellTopology baseTopology,
        Dictionary<FaceEdgeKey, int> faceEdgeToVertex,
        int primalVertex)
    {
        List<int> vertices = new List<int>(60);
        HashSet<int> seen = new HashSet<int>();
        foreach (int adjacentPrimalVertex in baseTopology.Primal.Adjacency[primalVertex])
        {
            int baseFace = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, adjacentPrimalVertex)];
            int[] face = baseTopology.Faces[baseFace];
            for (int position = 0; position < face.Length; position++)
            {
                int edgeVertex = ResolveFaceEdgeVertex(
                    faceEdgeToVertex,
                    baseFace,
                    Ordered(face[position], face[(position + 1) % face.Length]));
                AddUnique(vertices, seen, edgeVertex);
            }
        }

        vertices.Sort();
        return vertices.ToArray();
    }

    /// <summary>
    /// Faces are one pentagon per primal edge at primalVertex and one hexagon per base vertex
    /// around it, with the hexagon keyed (baseVertex, primalVertex).
    /// </summary>
    private static int[] BuildBitruncatedHundredTwentyTruncatedIcosahedronFaces(
        HundredTwentyCellTopology baseTopology,
        int[] baseFaceToPentagonFace,
        Dictionary<VertexCellKey, int> baseVertexCellHexagonFaceLookup,
        int primalVertex)
    {
        List<int> faces = new List<int>(32);

        foreach (int adjacentPrimalVertex in baseTopology.Primal.Adjacency[primalVertex])
        {
            int baseFace = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, adjacentPrimalVertex)];
            faces.Add(baseFaceToPentagonFace[baseFace]);
        }

        for (int position = 0; position < baseTopology.Primal.VertexToCells[primalVertex].Count; position++)
        {
            int baseVertex = baseTopology.Primal.VertexToCells[primalVertex][position];
            faces.Add(baseVertexCellHexagonFaceLookup[new VertexCellKey(baseVertex, primalVertex)]);
        }

        faces.Sort();
        return faces.ToArray();
    }

    /// <summary>
    /// Lists every 4-clique of the graph exactly once, each as an ascending array a &lt; b &lt; c
    /// &lt; d. Inputs with fewer than 4 vertices or 6 edges cannot hold one, so they return an
    /// empty list. For the complete graph on 0..3 the only result is {0,1,2,3}. Cells are ordered
    /// by a, and within one a by HashSet iteration order.
    /// </summary>
    private static List<int[]> BuildTetrahedralCellsFromEdges(int vertexCount, IReadOnlyList<Vector2Int> edges)
    {
        List<int[]> cells = new List<int[]>(600);
        if (vertexCount < 4 || edges == null || edges.Count < 6)
        {
            return cells;
        }

        HashSet<int>[] adjacency = BuildAdjacency(vertexCount, edges);
        for (int a = 0; a < vertexCount; a++)
        {
            foreach (int b in adjacency[a])
            {
                if (b <= a)
                {
                    continue;
                }

                // b, c and d are all taken from a's neighbours, so only b to c, b to d and c to d
                // remain to be checked.
                foreach (int c in adjacency[a])
                {
                    if (c <= b || !adjacency[b].Contains(c))
                    {
                        continue;
                    }

                    foreach (int d in adjacency[a])
                    {
                        if (d <= c || !adjacency[b].Contains(d) || !adjacency[c].Contains(d))
                        {
                            continue;
                        }

                        cells.Add(new[] { a, b, c, d });
                    }
                }
            }
        }

        return cells;
    }

    /// <summary>
    /// Builds symmetric neighbour sets. Edges with an endpoint outside [0, vertexCount) or with
    /// equal endpoints are ignored, and repeated edges collapse in the sets. A null edge list gives
    /// empty sets.
    /// </summary>
    private static HashSet<int>[] BuildAdjacency(int vertexCount, IReadOnlyList<Vector2Int> edges)
    {
        HashSet<int>[] adjacency = new HashSet<int>[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            adjacency[i] = new HashSet<int>();
        }

        if (edges == null)
        {
            return adjacency;
        }

        for (int position = 0; position < edges.Count; position++)
        {
            Vector2Int edge = edges[position];
            if (edge.x < 0 || edge.y < 0 || edge.x >= vertexCount || edge.y >= vertexCount || edge.x == edge.y)
            {
                continue;
            }

            adjacency[edge.x].Add(edge.y);
            adjacency[edge.y].Add(edge.x);
        }

        return adjacency;
    }

    /// <summary>
    /// Adds a face only when its FaceKey string is new and returns its index. When the key already
    /// exists, the stored index is returned and the array passed in is not kept.
    /// </summary>
    private static int AddFace(List<int[]> faces, Dictionary<string, int> lookup, int[] face)
    {
        string key = FaceKey(face);
        if (lookup.TryGetValue(key, out int index))
        {
            return index;
        }

        index = faces.Count;
        faces.Add(face);
        lookup[key] = index;
        return index;
    }

    /// <summary>
    /// Collects each face's boundary edges, including the wrap from last to first, as ordered pairs
    /// in a set, then sorts them by x and then by y. The face {4,1,7} gives (1,4), (1,7) and (4,7).
    /// Null faces and faces with fewer than 2 entries are skipped.
    /// </summary>
    private static List<Vector2Int> BuildEdgesFromFaces(IReadOnlyList<int[]> faces)
    {
        HashSet<Vector2Int> edgeSet = new HashSet<Vector2Int>();
        if (faces != null)
        {
            for (int faceIndex = 0; faceIndex < faces.Count; faceIndex++)
            {
                int[] face = faces[faceIndex];
                if (face == null || face.Length < 2)
                {
                    continue;
                }

                for (int position = 0; position < face.Length; position++)
                {
                    int a = face[position];
                    int b = face[(position + 1) % face.Length];
                    edgeSet.Add(Ordered(a, b));
                }
            }
        }

        List<Vector2Int> edges = new List<Vector2Int>(edgeSet);
        edges.Sort((a, b) =>
        {
            if (a.x != b.x)
            {
                return a.x.CompareTo(b.x);
            }

            return a.y.CompareTo(b.y);
        });
        return edges;
    }

    /// <summary>
    /// Works in place: normalises each edge to Ordered form, removes repeats, then sorts by x and
    /// then by y. The loop runs backwards so that RemoveAt does not shift entries not yet visited.
    /// A list of zero or one edge is returned as given, without normalising.
    /// </summary>
    private static void DeduplicateEdges(List<Vector2Int> edges)
    {
        if (edges == null || edges.Count <= 1)
        {
            return;
        }

        HashSet<Vector2Int> seen = new HashSet<Vector2Int>();
        for (int i = edges.Count - 1; i >= 0; i--)
        {
            Vector2Int normalized = Ordered(edges[i].x, edges[i].y);
            if (!seen.Add(normalized))
            {
                edges.RemoveAt(i);
                continue;
            }

            edges[i] = normalized;
        }

        edges.Sort((a, b) =>
        {
            if (a.x != b.x)
            {
                return a.x.CompareTo(b.x);
            }

            return a.y.CompareTo(b.y);
        });
    }

    /// <summary>
    /// Resolves one vertex per neighbour on the undirected edge from vertex to that neighbour, and
    /// returns them sorted. A null neighbour set gives an empty array.
    /// </summary>
    private static int[] BuildIncidentEdgeVertices(HashSet<int> neighbors, Dictionary<Vector2Int, int> edgeToVertex, int vertex)
    {
        List<int> edgeVertices = new List<int>(neighbors != null ? neighbors.Count : 0);
        if (neighbors != null)
        {
            foreach (int neighbor in neighbors)
            {
                edgeVertices.Add(ResolveEdgeVertex(edgeToVertex, vertex, neighbor));
            }
        }

        edgeVertices.Sort();
        return edgeVertices.ToArray();
    }

    /// <summary>
    /// Works like BuildIncidentEdgeVertices but resolves the directed edge from vertex to each
    /// neighbour.
    /// </summary>
    private static int[] BuildIncidentDirectedVertices(
        HashSet<int> neighbors,
        Dictionary<DirectedEdgeKey, int> directedEdgeToVertex,
        int vertex)
    {
        List<int> directedVertices = new List<int>(neighbors != null ? neighbors.Count : 0);
        if (neighbors != null)
        {
            foreach (int neighbor in neighbors)
            {
                directedVertices.Add(ResolveDirectedVertex(directedEdgeToVertex, vertex, neighbor));
            }
        }

        directedVertices.Sort();
        return directedVertices.ToArray();
    }

    /// <summary>
    /// Tries every 3-vertex subset of the primal cell that includes primalVertex. With 4 cell
    /// vertices that is 3 of the 4 subsets. For each one it finds the base vertex across that
    /// triangle and resolves the vertex on the base edge to it. For the cell {2,5,8,9} with
    /// primalVertex 5, it uses (2,5,8), (2,5,9) and (5,8,9) and skips (2,8,9). Triangles with no
    /// entry in PrimalTriangleToCells add nothing.
    /// </summary>
    private static int[] BuildRectifiedHundredTwentyVertexTriangle(
        HundredTwentyCellTopology baseTopology,
        Dictionary<Vector2Int, int> edgeToVertex,
        int baseVertex,
        int[] primalCell,
        int primalVertex)
    {
        List<int> triangle = new List<int>(3);
        for (int indexA = 0; indexA < primalCell.Length; indexA++)
        {
            for (int indexB = indexA + 1; indexB < primalCell.Length; indexB++)
            {
                for (int indexC = indexB + 1; indexC < primalCell.Length; indexC++)
                {
                    if (primalCell[indexA] != primalVertex &&
                        primalCell[indexB] != primalVertex &&
                        primalCell[indexC] != primalVertex)
                    {
                        continue;
                    }

                    if (!baseTopology.PrimalTriangleToCells.TryGetValue(
                            new TriangleKey(primalCell[indexA], primalCell[indexB], primalCell[indexC]),
                            out List<int> neighborCells))
                    {
                        continue;
                    }

                    int otherBaseVertex = ResolveOtherCell(neighborCells, baseVertex);
                    triangle.Add(ResolveEdgeVertex(edgeToVertex, baseVertex, otherBaseVertex));
                }
            }
        }

        triangle.Sort();
        return triangle.ToArray();
    }

    /// <summary>
    /// One face per primal cell vertex, keyed (primal vertex, baseVertex).
    /// BuildRectifiedHundredTwentyDodecahedralCellFaces uses the same key order, so the same face
    /// index appears in both cells' lists.
    /// </summary>
    private static int[] BuildRectifiedHundredTwentyTetrahedralCellFaces(
        int[] primalCell,
        int baseVertex,
        Dictionary<VertexCellKey, int> primalVertexCellFaceLookup)
    {
        List<int> faces = new List<int>(4);
        for (int slot = 0; slot < primalCell.Length; slot++)
        {
            faces.Add(primalVertexCellFaceLookup[new VertexCellKey(primalCell[slot], baseVertex)]);
        }

        faces.Sort();
        return faces.ToArray();
    }

    /// <summary>
    /// Resolves one vertex for each base edge whose two ends both lie among the base vertices
    /// around primalVertex. Each edge is counted once by requiring baseVertex &lt; neighbor, and
    /// the seen set drops repeated indices.
    /// </summary>
    private static int[] BuildRectifiedHundredTwentyDodecahedralCellVertices(
        HundredTwentyCellTopology baseTopology,
        Dictionary<Vector2Int, int> edgeToVertex,
        int primalVertex)
    {
        List<int> vertices = new List<int>(30);
        HashSet<int> seen = new HashSet<int>();
        HashSet<int> cellVertices = new HashSet<int>(baseTopology.Primal.VertexToCells[primalVertex]);
        foreach (int baseVertex in cellVertices)
        {
            foreach (int neighbor in baseTopology.Adjacency[baseVertex])
            {
                if (baseVertex >= neighbor || !cellVertices.Contains(neighbor))
                {
                    continue;
                }

                int edgeVertex = ResolveEdgeVertex(edgeToVertex, baseVertex, neighbor);
                if (seen.Add(edgeVertex))
                {
                    vertices.Add(edgeVertex);
                }
            }
        }

        vertices.Sort();
        return vertices.ToArray();
    }

    /// <summary>
    /// Faces are one face per surrounding base vertex, keyed (primalVertex, baseVertex), plus the
    /// rectified face that replaces each base face lying on a primal edge at primalVertex.
    /// </summary>
    private static int[] BuildRectifiedHundredTwentyDodecahedralCellFaces(
        HundredTwentyCellTopology baseTopology,
        int[] baseFaceToRectifiedFace,
        Dictionary<VertexCellKey, int> primalVertexCellFaceLookup,
        int primalVertex)
    {
        List<int> faces = new List<int>(32);
        for (int position = 0; position < baseTopology.Primal.VertexToCells[primalVertex].Count; position++)
        {
            int baseVertex = baseTopology.Primal.VertexToCells[primalVertex][position];
            faces.Add(primalVertexCellFaceLookup[new VertexCellKey(primalVertex, baseVertex)]);
        }

        foreach (int adjacentPrimalVertex in baseTopology.Primal.Adjacency[primalVertex])
        {
            int baseFace = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, adjacentPrimalVertex)];
            faces.Add(baseFaceToRectifiedFace[baseFace]);
        }

        faces.Sort();
        return faces.ToArray();
    }
}
