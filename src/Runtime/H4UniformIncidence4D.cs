/*
 * Builds index data for the uniform polytopes derived from the 600-cell by working only from the
 * 600-cell's vertices, tetrahedra and triangles. It first makes a 120-cell topology from the
 * 600-cell: one vertex per tetrahedron, an edge wherever two tetrahedra share a triangle, and a
 * face around every 600-cell edge that lies in five tetrahedra. Helper builders turn face and cell
 * lists into lookups, such as vertex to faces, edge to faces or cells, and face to cells, and
 * compute centers. The cantellated and cantitruncated builders index keyed dictionaries that are
 * filled elsewhere, so those dictionaries must be complete before these methods run. Each of those
 * builders returns its index list sorted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TriangleKey = ShapeModelFactory4D.TriangleKey;
using DualFaceSortEntry = ShapeModelFactory4D.DualFaceSortEntry;

public static partial class H4UniformIncidence4D
{
    /// <summary>
    /// Returns HundredTwentyCellTopology.Invalid when the 600-cell cannot be built. Otherwise each
    /// 600-cell tetrahedron becomes a vertex at its normalized corner sum. Each triangle shared by
    /// exactly two tetrahedra becomes an edge between them. Each 600-cell edge in exactly five
    /// tetrahedra becomes a five-sided face, whose corners OrderDualFaceAroundPrimalEdge puts in
    /// order. The triangle-to-cell map and the edge-to-face map go into the result along with the
    /// adjacency.
    /// </summary>
    private static HundredTwentyCellTopology BuildBaseHundredTwentyTopology()
    {
        SixHundredCellTopology baseTopology = BuildBaseSixHundredTopology();
        if (!baseTopology.IsValid)
        {
            return HundredTwentyCellTopology.Invalid;
        }

        Vector4[] baseCellCenters = new Vector4[baseTopology.TetrahedralCells.Count];
        for (int cellIndex = 0; cellIndex < baseTopology.TetrahedralCells.Count; cellIndex++)
        {
            int[] cell = baseTopology.TetrahedralCells[cellIndex];
            Vector4 center = Vector4.zero;
            for (int vertexSlot = 0; vertexSlot < cell.Length; vertexSlot++)
            {
                center += baseTopology.Model.Vertices[cell[vertexSlot]];
            }

            // The corner sum is passed through SafeNormalize instead of being divided by the
            // corner count as in BuildCellCenters, so these centers differ from BuildCellCenters
            // by that normalization.
            baseCellCenters[cellIndex] = SafeNormalize(center);
        }

        // Both maps collect, for every triangle and every edge of every tetrahedron, the list of
        // tetrahedra that contain it. Each tetrahedron adds four triangle keys and six edge keys.
        Dictionary<TriangleKey, List<int>> baseTriangleCells = new Dictionary<TriangleKey, List<int>>();
        Dictionary<Vector2Int, List<int>> baseEdgeCells = new Dictionary<Vector2Int, List<int>>();
        for (int cellIndex = 0; cellIndex < baseTopology.TetrahedralCells.Count; cellIndex++)
        {
            int[] cell = baseTopology.TetrahedralCells[cellIndex];
            AddTriangleCellMembership(baseTriangleCells, new TriangleKey(cell[0], cell[1], cell[2]), cellIndex);
            AddTriangleCellMembership(baseTriangleCells, new TriangleKey(cell[0], cell[1], cell[3]), cellIndex);
            AddTriangleCellMembership(baseTriangleCells, new TriangleKey(cell[0], cell[2], cell[3]), cellIndex);
            AddTriangleCellMembership(baseTriangleCells, new TriangleKey(cell[1], cell[2], cell[3]), cellIndex);

            AddEdgeCellMembership(baseEdgeCells, Ordered(cell[0], cell[1]), cellIndex);
            AddEdgeCellMembership(baseEdgeCells, Ordered(cell[0], cell[2]), cellIndex);
            AddEdgeCellMembership(baseEdgeCells, Ordered(cell[0], cell[3]), cellIndex);
            AddEdgeCellMembership(baseEdgeCells, Ordered(cell[1], cell[2]), cellIndex);
            AddEdgeCellMembership(baseEdgeCells, Ordered(cell[1], cell[3]), cellIndex);
            AddEdgeCellMembership(baseEdgeCells, Ordered(cell[2], cell[3]), cellIndex);
        }

        // The capacity is only a starting size; the list grows if more edges arrive.
        List<Vector2Int> primalEdges = new List<Vector2Int>(1200);
        foreach (KeyValuePair<TriangleKey, List<int>> entry in baseTriangleCells)
        {
            // Only triangles lying in exactly two cells make an edge. A triangle seen in one cell,
            // or in three or more, contributes nothing.
            if (entry.Value != null && entry.Value.Count == 2)
            {
                primalEdges.Add(Ordered(entry.Value[0], entry.Value[1]));
            }
        }

        // Removes repeated cell pairs so each pair appears once before the adjacency is built from
        // this list.
        DeduplicateEdges(primalEdges);
        List<int[]> primalFaces = new List<int[]>(720);
        Dictionary<Vector2Int, int> primalEdgeToFace = new Dictionary<Vector2Int, int>();
        foreach (KeyValuePair<Vector2Int, List<int>> entry in baseEdgeCells)
        {
            // Edges that lie in any number of cells other than five are skipped, so they get no
            // face and no entry in primalEdgeToFace.
            if (entry.Value == null || entry.Value.Count != 5)
            {
                continue;
            }

            // The count is read before the Add, so the stored index is the position the new face
            // is about to take.
            primalEdgeToFace[entry.Key] = primalFaces.Count;
            primalFaces.Add(OrderDualFaceAroundPrimalEdge(entry.Key, entry.Value, baseTopology.Model.Vertices, baseCellCenters));
        }

        return new HundredTwentyCellTopology(baseTopology, baseCellCenters, primalEdges, primalFaces, BuildAdjacency(baseCellCenters.Length, primalEdges), baseTriangleCells, primalEdgeToFace);
    }

    /// <summary>
    /// Maps each three-corner face to its index. Faces that are null or not triangles are skipped.
    /// If two faces give the same key, the later index wins. A null list gives an empty map.
    /// </summary>
    private static Dictionary<TriangleKey, int> BuildBaseTriangleFaceLookup(IReadOnlyList<int[]> faces)
    {
        Dictionary<TriangleKey, int> lookup = new Dictionary<TriangleKey, int>();
        if (faces == null)
        {
            return lookup;
        }

        for (int faceIndex = 0; faceIndex < faces.Count; faceIndex++)
        {
            int[] face = faces[faceIndex];
            if (face != null && face.Length == 3)
            {
                lookup[new TriangleKey(face[0], face[1], face[2])] = faceIndex;
            }
        }

        return lookup;
    }

    /// <summary>
    /// Lists, for every vertex, the faces that use it. Every vertex gets a list even when faces is
    /// null, so callers can index any vertex in range. The capacity of 30 is only a starting size.
    /// </summary>
    private static List<int>[] BuildBaseVertexToFaces(int vertexCount, IReadOnlyList<int[]> faces)
    {
        List<int>[] incidence = new List<int>[vertexCount];
        for (int vertex = 0; vertex < incidence.Length; vertex++)
        {
            incidence[vertex] = new List<int>(30);
        }

        if (faces == null)
        {
            return incidence;
        }

        for (int faceIndex = 0; faceIndex < faces.Count; faceIndex++)
        {
            int[] face = faces[faceIndex];
            if (face == null)
            {
                continue;
            }

            for (int vertexSlot = 0; vertexSlot < face.Length; vertexSlot++)
            {
                int vertex = face[vertexSlot];
                // Indices outside the vertex range are skipped instead of throwing. A face that
                // names the same vertex twice adds its index twice.
                if (vertex < 0 || vertex >= incidence.Length)
                {
                    continue;
                }

                incidence[vertex].Add(faceIndex);
            }
        }

        return incidence;
    }

    /// <summary>
    /// Triangles only: each of the three edges is stored as an ordered pair, so (5,2) and (2,5)
    /// share one list. Faces that are null or not triangles are skipped.
    /// </summary>
    private static Dictionary<Vector2Int, List<int>> BuildBaseEdgeToFaces(IReadOnlyList<int[]> faces)
    {
        Dictionary<Vector2Int, List<int>> lookup = new Dictionary<Vector2Int, List<int>>();
        if (faces == null)
        {
            return lookup;
        }

        for (int faceIndex = 0; faceIndex < faces.Count; faceIndex++)
        {
            int[] face = faces[faceIndex];
            if (face == null || face.Length != 3)
            {
                continue;
            }

            AddEdgeCellMembership(lookup, Ordered(face[0], face[1]), faceIndex);
            AddEdgeCellMembership(lookup, Ordered(face[1], face[2]), faceIndex);
            AddEdgeCellMembership(lookup, Ordered(face[2], face[0]), faceIndex);
        }

        return lookup;
    }

    /// <summary>
    /// Same as BuildBaseEdgeToFaces, but for polygons of any size from three corners up. The modulo
    /// joins the last corner back to the first. For a face {4,7,9,1} the edges are (4,7), (7,9),
    /// (1,9) and (1,4).
    /// </summary>
    private static Dictionary<Vector2Int, List<int>> BuildPolygonEdgeToFaces(IReadOnlyList<int[]> faces)
    {
        Dictionary<Vector2Int, List<int>> lookup = new Dictionary<Vector2Int, List<int>>();
        if (faces == null)
        {
            return lookup;
        }

        for (int faceIndex = 0; faceIndex < faces.Count; faceIndex++)
        {
            int[] face = faces[faceIndex];
            if (face == null || face.Length < 3)
            {
                continue;
            }

            for (int slot = 0; slot < face.Length; slot++)
            {
                AddEdgeCellMembership(lookup, Ordered(face[slot], face[(slot + 1) % face.Length]), faceIndex);
            }
        }

        return lookup;
    }

    /// <summary>
    /// Lists the tetrahedra that hold each edge. Only four-corner cells count, and each adds its
    /// six corner pairs in ordered form.
    /// </summary>
    private static Dictionary<Vector2Int, List<int>> BuildBaseEdgeToCells(IReadOnlyList<int[]> cells)
    {
        Dictionary<Vector2Int, List<int>> lookup = new Dictionary<Vector2Int, List<int>>();
        if (cells == null)
        {
            return lookup;
        }

        for (int cellIndex = 0; cellIndex < cells.Count; cellIndex++)
        {
            int[] cell = cells[cellIndex];
            if (cell == null || cell.Length != 4)
            {
                continue;
            }

            for (int i = 0; i < cell.Length; i++)
            {
                for (int j = i + 1; j < cell.Length; j++)
                {
                    AddEdgeCellMembership(lookup, Ordered(cell[i], cell[j]), cellIndex);
                }
            }
        }

        return lookup;
    }

    /// <summary>
    /// For each edge of the 120-cell, the ordered vertex pair is the key. The value is a copy of
    /// the array that ResolvePrimalTriangleForBaseEdge returns for that edge. An invalid topology
    /// gives an empty map.
    /// </summary>
    private static Dictionary<Vector2Int, List<int>> BuildHundredTwentyEdgeToCells(HundredTwentyCellTopology baseTopology)
    {
        Dictionary<Vector2Int, List<int>> lookup = new Dictionary<Vector2Int, List<int>>();
        if (!baseTopology.IsValid)
        {
            return lookup;
        }

        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int baseEdge = Ordered(baseTopology.Edges[edgeIndex].x, baseTopology.Edges[edgeIndex].y);
            int[] triangle = ResolvePrimalTriangleForBaseEdge(baseTopology, baseEdge);
            List<int> incidentFaces = new List<int>(triangle.Length);
            for (int slot = 0; slot < triangle.Length; slot++)
            {
                incidentFaces.Add(triangle[slot]);
            }

            lookup[baseEdge] = incidentFaces;
        }

        return lookup;
    }

    /// <summary>
    /// Uses faceLookup to find the index of each tetrahedron triangle and records the tetrahedra
    /// that contain it. A triangle that faceLookup does not match is silently skipped.
    /// </summary>
    private static Vector2Int[] BuildBaseFaceToCells(SixHundredCellTopology baseTopology, Dictionary<TriangleKey, int> faceLookup)
    {
        List<int>[] cellLists = new List<int>[baseTopology.Model.FaceCount];
        for (int faceIndex = 0; faceIndex < cellLists.Length; faceIndex++)
        {
            cellLists[faceIndex] = new List<int>(2);
        }

        for (int cellIndex = 0; cellIndex < baseTopology.TetrahedralCells.Count; cellIndex++)
        {
            int[] cell = baseTopology.TetrahedralCells[cellIndex];
            AddBaseFaceCellMembership(faceLookup, cellLists, cellIndex, cell[0], cell[1], cell[2]);
            AddBaseFaceCellMembership(faceLookup, cellLists, cellIndex, cell[0], cell[1], cell[3]);
            AddBaseFaceCellMembership(faceLookup, cellLists, cellIndex, cell[0], cell[2], cell[3]);
            AddBaseFaceCellMembership(faceLookup, cellLists, cellIndex, cell[1], cell[2], cell[3]);
        }

        Vector2Int[] result = new Vector2Int[cellLists.Length];
        for (int faceIndex = 0; faceIndex < cellLists.Length; faceIndex++)
        {
            List<int> cells = cellLists[faceIndex];
            // Only the first two cells recorded are kept. A face seen by fewer than two cells gets
            // (-1,-1), so callers must check for that value before using it as a cell index.
            result[faceIndex] = cells.Count >= 2 ? new Vector2Int(cells[0], cells[1]) : new Vector2Int(-1, -1);
        }

        return result;
    }

    private static void AddBaseFaceCellMembership(Dictionary<TriangleKey, int> faceLookup, List<int>[] cellLists, int cellIndex, int a, int b, int c)
    {
        int faceIndex;
        if (!faceLookup.TryGetValue(new TriangleKey(a, b, c), out faceIndex))
        {
            return;
        }

        cellLists[faceIndex].Add(cellIndex);
    }

    /// <summary>
    /// Each center is the plain mean of a tetrahedron's corners. Mathf.Max(1, …) keeps an empty
    /// cell from dividing by zero; such a cell gets the zero vector.
    /// </summary>
    private static Vector4[] BuildCellCenters(SixHundredCellTopology baseTopology)
    {
        Vector4[] centers = new Vector4[baseTopology.TetrahedralCells.Count];
        for (int cellIndex = 0; cellIndex < baseTopology.TetrahedralCells.Count; cellIndex++)
        {
            int[] cell = baseTopology.TetrahedralCells[cellIndex];
            Vector4 center = Vector4.zero;
            for (int vertexSlot = 0; vertexSlot < cell.Length; vertexSlot++)
            {
                center += baseTopology.Model.Vertices[cell[vertexSlot]];
            }

            centers[cellIndex] = center / Mathf.Max(1, cell.Length);
        }

        return centers;
    }

    /// <summary>
    /// Gives one center per 600-cell vertex. For each vertex it takes the indices in
    /// Primal.VertexToCells, averages the matching entries of baseTopology.Vertices, and uses
    /// Max(1, …) so a vertex with no incident cells yields zero.
    /// </summary>
    private static Vector4[] BuildHundredTwentyCellCenters(HundredTwentyCellTopology baseTopology)
    {
        Vector4[] centers = new Vector4[baseTopology.Primal.Model.VertexCount];
        for (int cellIndex = 0; cellIndex < centers.Length; cellIndex++)
        {
            Vector4 center = Vector4.zero;
            List<int> incidentFaces = baseTopology.Primal.VertexToCells[cellIndex];
            for (int faceSlot = 0; faceSlot < incidentFaces.Count; faceSlot++)
            {
                center += baseTopology.Vertices[incidentFaces[faceSlot]];
            }

            centers[cellIndex] = center / Mathf.Max(1, incidentFaces.Count);
        }

        return centers;
    }

    /// <summary>
    /// The array is sized to the face count before the null check, so a null vertex array still
    /// returns one zero vector per face. Null or empty faces also stay at zero.
    /// </summary>
    private static Vector4[] BuildHundredTwentyFaceCenters(Vector4[] vertices, IReadOnlyList<int[]> faces)
    {
        Vector4[] centers = new Vector4[faces != null ? faces.Count : 0];
        if (vertices == null || faces == null)
        {
            return centers;
        }

        for (int faceIndex = 0; faceIndex < faces.Count; faceIndex++)
        {
            int[] face = faces[faceIndex];
            if (face == null || face.Length == 0)
            {
                continue;
            }

            Vector4 center = Vector4.zero;
            for (int slot = 0; slot < face.Length; slot++)
            {
                center += vertices[face[slot]];
            }

            centers[faceIndex] = center / face.Length;
        }

        return centers;
    }

    /// <summary>
    /// Inverts PrimalEdgeToFace so each 120-cell face index gives back the 600-cell edge it was
    /// built around. Faces with no entry keep (0,0), as does every slot when the topology is
    /// invalid.
    /// </summary>
    private static Vector2Int[] BuildHundredTwentyFaceToCells(HundredTwentyCellTopology baseTopology)
    {
        Vector2Int[] result = new Vector2Int[baseTopology.Faces != null ? baseTopology.Faces.Count : 0];
        if (!baseTopology.IsValid)
        {
            return result;
        }

        foreach (KeyValuePair<Vector2Int, int> entry in baseTopology.PrimalEdgeToFace)
        {
            int primalFaceIndex = entry.Value;
            result[primalFaceIndex] = entry.Key;
        }

        return result;
    }

    /// <summary>
    /// Replaces each face in orderedFaces with the vertex made for that face's corner at the given
    /// vertex, keeping the order so the polygon follows the face order. The returned index is
    /// whatever AddFace gives for that vertex list.
    /// </summary>
    private static int AddCantellatedPentagonFace(List<int[]> faces, Dictionary<string, int> faceLookup, Dictionary<FaceVertexKey, int> cornerToVertex, int[] orderedFaces, int vertex)
    {
        int[] ordered = new int[orderedFaces.Length];
        for (int slot = 0; slot < orderedFaces.Length; slot++)
        {
            ordered[slot] = ResolveFaceVertex(cornerToVertex, orderedFaces[slot], vertex);
        }

        return AddFace(faces, faceLookup, ordered);
    }

    /// <summary>
    /// Same as AddCantellatedPentagonFace, but each slot takes the vertex keyed by the face and the
    /// directed edge from `from` to `to`. Swapping from and to therefore selects a different set of
    /// vertices.
    /// </summary>
    private static int AddCantitruncatedPentagonFace(List<int[]> faces, Dictionary<string, int> faceLookup, Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeToVertex, int[] orderedFaces, int from, int to)
    {
        int[] ordered = new int[orderedFaces.Length];
        for (int slot = 0; slot < orderedFaces.Length; slot++)
        {
            ordered[slot] = ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, orderedFaces[slot], from, to);
        }

        return AddFace(faces, faceLookup, ordered);
    }

    /// <summary>
    /// Collects one corner vertex per incident face at this vertex. Duplicates are not removed, and
    /// the sort makes the result independent of the order of incidentFaces.
    /// </summary>
    private static int[] BuildCantellatedVertexCellVertices(List<int> incidentFaces, Dictionary<FaceVertexKey, int> cornerToVertex, int vertex)
    {
        List<int> output = new List<int>(incidentFaces != null ? incidentFaces.Count : 0);
        if (incidentFaces != null)
        {
            for (int slot = 0; slot < incidentFaces.Count; slot++)
            {
                output.Add(ResolveFaceVertex(cornerToVertex, incidentFaces[slot], vertex));
            }
        }

        output.Sort();
        return output.ToArray();
    }

    /// <summary>
    /// One triangle face per tetrahedron around the vertex, then one pentagon per neighbour along
    /// the outgoing directed edge. Dictionary indexers throw KeyNotFoundException if either lookup
    /// lacks a key, so both must be filled first.
    /// </summary>
    private static int[] BuildCantellatedVertexCellFaces(SixHundredCellTopology baseTopology, Dictionary<VertexCellKey, int> vertexCellTriangleFaceLookup, Dictionary<DirectedEdgeKey, int> vertexEdgePentagonFaceLookup, int vertex)
    {
        List<int> output = new List<int>(32);
        for (int slot = 0; slot < baseTopology.VertexToCells[vertex].Count; slot++)
        {
            output.Add(vertexCellTriangleFaceLookup[new VertexCellKey(vertex, baseTopology.VertexToCells[vertex][slot])]);
        }

        foreach (int neighbour in baseTopology.Adjacency[vertex])
        {
            output.Add(vertexEdgePentagonFaceLookup[new DirectedEdgeKey(vertex, neighbour)]);
        }

        output.Sort();
        return output.ToArray();
    }

    /// <summary>
    /// Walks the tetrahedron's four triangles and takes each triangle's three corner vertices, up
    /// to twelve. The seen set keeps any vertex from being added twice.
    /// </summary>
    private static int[] BuildCantellatedTetrahedralCellVertices(Dictionary<TriangleKey, int> baseFaceLookup, Dictionary<FaceVertexKey, int> cornerToVertex, int[] cell)
    {
        List<int> output = new List<int>(12);
        HashSet<int> seen = new HashSet<int>();
        AddCantellatedTriangleCornerVertices(baseFaceLookup, cornerToVertex, output, seen, cell[0], cell[1], cell[2]);
        AddCantellatedTriangleCornerVertices(baseFaceLookup, cornerToVertex, output, seen, cell[0], cell[1], cell[3]);
        AddCantellatedTriangleCornerVertices(baseFaceLookup, cornerToVertex, output, seen, cell[0], cell[2], cell[3]);
        AddCantellatedTriangleCornerVertices(baseFaceLookup, cornerToVertex, output, seen, cell[1], cell[2], cell[3]);
        output.Sort();
        return output.ToArray();
    }

    /// <summary>
    /// Four faces from the tetrahedron's own triangles, four vertex-cell triangles (one per corner)
    /// and six edge-cell squares (one per corner pair), fourteen in all, which matches the
    /// capacity. Any missing key throws.
    /// </summary>
    private static int[] BuildCantellatedTetrahedralCellFaces(Dictionary<TriangleKey, int> baseFaceLookup, int[] baseFaceToCantellatedFace, Dictionary<VertexCellKey, int> vertexCellTriangleFaceLookup, Dictionary<EdgeCellKey, int> edgeCellSquareFaceLookup, int[] cell, int cellIndex)
    {
        List<int> output = new List<int>(14)
        {
            baseFaceToCantellatedFace[ResolveTriangleFace(baseFaceLookup, cell[0], cell[1], cell[2])],
            baseFaceToCantellatedFace[ResolveTriangleFace(baseFaceLookup, cell[0], cell[1], cell[3])],
            baseFaceToCantellatedFace[ResolveTriangleFace(baseFaceLookup, cell[0], cell[2], cell[3])],
            baseFaceToCantellatedFace[ResolveTriangleFace(baseFaceLookup, cell[1], cell[2], cell[3])]
        };

        for (int slot = 0; slot < cell.Length; slot++)
        {
            output.Add(vertexCellTriangleFaceLookup[new VertexCellKey(cell[slot], cellIndex)]);
        }

        for (int slot = 0; slot < cell.Length; slot++)
        {
            for (int otherSlot = slot + 1; otherSlot < cell.Length; otherSlot++)
            {
                output.Add(edgeCellSquareFaceLookup[new EdgeCellKey(cell[slot], cell[otherSlot], cellIndex)]);
            }
        }

        output.Sort();
        return output.ToArray();
    }

    /// <summary>
    /// For each face around the edge, adds its corner vertex at both ends of the edge, so n faces
    /// give 2n entries.
    /// </summary>
    private static int[] BuildCantellatedEdgeCellVertices(int[] orderedFaces, Dictionary<FaceVertexKey, int> cornerToVertex, Vector2Int edge)
    {
        List<int> output = new List<int>(orderedFaces.Length * 2);
        for (int slot = 0; slot < orderedFaces.Length; slot++)
        {
            output.Add(ResolveFaceVertex(cornerToVertex, orderedFaces[slot], edge.x));
            output.Add(ResolveFaceVertex(cornerToVertex, orderedFaces[slot], edge.y));
        }

        output.Sort();
        return output.ToArray();
    }

    /// <summary>
    /// Both pentagons, one for each direction of the edge, plus one square per incident cell. An
    /// edge in five cells gives seven entries. A null cell list leaves just the two pentagons.
    /// </summary>
    private static int[] BuildCantellatedEdgeCellFaces(List<int> incidentCells, Dictionary<DirectedEdgeKey, int> vertexEdgePentagonFaceLookup, Dictionary<EdgeCellKey, int> edgeCellSquareFaceLookup, Vector2Int edge)
    {
        List<int> output = new List<int>(7)
        {
            vertexEdgePentagonFaceLookup[new DirectedEdgeKey(edge.x, edge.y)],
            vertexEdgePentagonFaceLookup[new DirectedEdgeKey(edge.y, edge.x)]
        };

        if (incidentCells != null)
        {
            for (int slot = 0; slot < incidentCells.Count; slot++)
            {
                output.Add(edgeCellSquareFaceLookup[new EdgeCellKey(edge.x, edge.y, incidentCells[slot])]);
            }
        }

        output.Sort();
        return output.ToArray();
    }

    /// <summary>
    /// Resolves the triangle's face index once, then adds its three corner vertices, skipping any
    /// already in seen.
    /// </summary>
    private static void AddCantellatedTriangleCornerVertices(Dictionary<TriangleKey, int> baseFaceLookup, Dictionary<FaceVertexKey, int> cornerToVertex, List<int> output, HashSet<int> seen, int a, int b, int c)
    {
        int face = ResolveTriangleFace(baseFaceLookup, a, b, c);
        AddUnique(output, seen, ResolveFaceVertex(cornerToVertex, face, a));
        AddUnique(output, seen, ResolveFaceVertex(cornerToVertex, face, b));
        AddUnique(output, seen, ResolveFaceVertex(cornerToVertex, face, c));
    }

    /// <summary>
    /// HashSet.Add returns false for a value already present, so output keeps first-seen order with
    /// no repeats.
    /// </summary>
    private static void AddUnique(List<int> output, HashSet<int> seen, int value)
    {
        if (seen.Add(value))
        {
            output.Add(value);
        }
    }

    /// <summary>
    /// Returns the cell's corners other than a and b. The cell must hold exactly two such corners:
    /// with fewer the unfilled slot stays 0, and with more the write runs past the two-slot array.
    /// </summary>
    private static int[] OtherEdgeVertices(int[] cell, int a, int b)
    {
        int[] others = new int[2];
        int slot = 0;
        for (int i = 0; i < cell.Length; i++)
        {
            int vertex = cell[i];
            if (vertex == a || vertex == b)
            {
                continue;
            }

            others[slot++] = vertex;
        }

        return others;
    }

    /// <summary>
    /// Sorts the triangles around an edge into angular order. With two or fewer faces, any order is
    /// cyclic, so the input is copied as is, and null gives an empty array.
    /// </summary>
    private static int[] OrderTriangleFacesAroundEdge(Vector2Int edge, List<int> incidentFaces, IReadOnlyList<int[]> faces, Vector4[] vertices)
    {
        if (incidentFaces == null || incidentFaces.Count <= 2)
        {
            return incidentFaces != null ? incidentFaces.ToArray() : Array.Empty<int>();
        }

        // Builds a frame from the edge: axisA comes from the first endpoint, and axisB from the
        // second endpoint after RejectFromBasis against axisA. Both are normalized, and basisU and
        // basisV are then derived from the pair.
        Vector4 axisA = SafeNormalize(vertices[edge.x]);
        Vector4 axisB = RejectFromBasis(vertices[edge.y], new[] { axisA });
        axisB = SafeNormalize(axisB);

        Vector4 basisU;
        Vector4 basisV;
        BuildOrthogonalComplementBasis(axisA, axisB, out basisU, out basisV);

        List<DualFaceSortEntry> entries = new List<DualFaceSortEntry>(incidentFaces.Count);
        for (int slot = 0; slot < incidentFaces.Count; slot++)
        {
            int faceIndex = incidentFaces[slot];
            int third = FindThirdFaceVertex(faces[faceIndex], edge);
            // The third vertex goes through RejectFromBasis against both edge axes, and Atan2 of
            // its dot products with basisV and basisU gives an angle in the range -π to π.
            Vector4 projected = RejectFromBasis(vertices[third], new[] { axisA, axisB });
            float angle = Mathf.Atan2(Vector4.Dot(projected, basisV), Vector4.Dot(projected, basisU));
            entries.Add(new DualFaceSortEntry(faceIndex, angle));
        }

        // Sorting by ascending angle gives a cyclic order that starts just above -π. List.Sort is
        // not stable, so faces with equal angles may come out in either order.
        entries.Sort((a, b) => a.angle.CompareTo(b.angle));
        int[] ordered = new int[entries.Count];
        for (int slot = 0; slot < entries.Count; slot++)
        {
            // The sort entry's cellIndex field carries the face index here.
            ordered[slot] = entries[slot].cellIndex;
        }

        return ordered;
    }

    /// <summary>
    /// Returns the first corner that is not on the edge. If every corner lies on the edge, edge.x
    /// is returned instead.
    /// </summary>
    private static int FindThirdFaceVertex(int[] face, Vector2Int edge)
    {
        for (int slot = 0; slot < face.Length; slot++)
        {
            int vertex = face[slot];
            if (vertex != edge.x && vertex != edge.y)
            {
                return vertex;
            }
        }

        return edge.x;
    }

    /// <summary>
    /// Creates at most one vertex per (face, from, to) key. Repeat calls return early without
    /// moving nextVertex, and the caller's vertices array must have room at nextVertex.
    /// </summary>
    private static void AddFaceDirectedEdgeVertex(Vector4[] baseVertices, Vector4 faceCenter, int faceIndex, int from, int to, Vector4[] vertices, Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeToVertex, ref int nextVertex)
    {
        FaceDirectedEdgeKey key = new FaceDirectedEdgeKey(faceIndex, from, to);
        if (faceDirectedEdgeToVertex.ContainsKey(key))
        {
            return;
        }

        faceDirectedEdgeToVertex[key] = nextVertex;
        // The weights 0.54, 0.28 and 0.18 sum to 1. For from=(1,0,0,0), to=(0,1,0,0) and a center
        // of (0,0,1,0), the new point is (0.54,0.28,0.18,0).
        vertices[nextVertex] = baseVertices[from] * 0.54f + baseVertices[to] * 0.28f + faceCenter * 0.18f;
        nextVertex++;
    }

    /// <summary>
    /// For each face at this vertex, finds the vertex's slot and adds the directed-edge vertices
    /// toward the next and the previous corner of that face.
    /// </summary>
    private static int[] BuildCantitruncatedVertexCellVertices(List<int> incidentFaces, IReadOnlyList<int[]> baseFaces, Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeToVertex, int vertex)
    {
        List<int> output = new List<int>(60);
        HashSet<int> seen = new HashSet<int>();
        if (incidentFaces != null)
        {
            for (int faceSlot = 0; faceSlot < incidentFaces.Count; faceSlot++)
            {
                int faceIndex = incidentFaces[faceSlot];
                int[] face = baseFaces[faceIndex];
                for (int slot = 0; slot < face.Length; slot++)
                {
                    if (face[slot] != vertex)
                    {
                        continue;
                    }

                    AddUnique(output, seen, ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, faceIndex, vertex, face[(slot + 1) % face.Length]));
                    // Adding face.Length before the modulo keeps the index non-negative. At slot 0
                    // of a pentagon it gives 4, the last corner. The break stops at the first
                    // match, so a repeated corner is used once.
                    AddUnique(output, seen, ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, faceIndex, vertex, face[(slot + face.Length - 1) % face.Length]));
                    break;
                }
            }
        }

        output.Sort();
        return output.ToArray();
    }

    /// <summary>
    /// Same as BuildCantellatedVertexCellFaces, but each incident tetrahedron contributes its
    /// hexagon instead of a triangle. Any missing key throws.
    /// </summary>
    private static int[] BuildCantitruncatedVertexCellFaces(SixHundredCellTopology baseTopology, Dictionary<VertexCellKey, int> vertexCellHexagonFaceLookup, Dictionary<DirectedEdgeKey, int> vertexEdgePentagonFaceLookup, int vertex)
    {
        List<int> output = new List<int>(32);
        for (int slot = 0; slot < baseTopology.VertexToCells[vertex].Count; slot++)
        {
            output.Add(vertexCellHexagonFaceLookup[new VertexCellKey(vertex, baseTopology.VertexToCells[vertex][slot])]);
        }

        foreach (int neighbour in baseTopology.Adjacency[vertex])
        {
            output.Add(vertexEdgePentagonFaceLookup[new DirectedEdgeKey(vertex, neighbour)]);
        }

        output.Sort();
        return output.ToArray();
    }

    /// <summary>
    /// For each face around the edge, adds the vertex on that face for each direction of the edge,
    /// x→y and y→x, giving two per face.
    /// </summary>
    private static int[] BuildCantitruncatedEdgeCellVertices(int[] orderedFaces, Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeToVertex, Vector2Int edge)
    {
        List<int> output = new List<int>(orderedFaces.Length * 2);
        for (int slot = 0; slot < orderedFaces.Length; slot++)
        {
            output.Add(ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, orderedFaces[slot], edge.x, edge.y));
            output.Add(ResolveFaceDirectedEdgeVertex(faceDirectedEdgeToVertex, orderedFaces[slot], edge.y, edge.x));
        }

        output.Sort();
        return output.ToArray();
    }

    /// <summary>
    /// Two pentagons, one per edge direction, and one square per incident cell. An edge in five
    /// cells gives seven entries, and a null cell list leaves two.
    /// </summary>
    private static int[] BuildCantitruncatedEdgeCellFaces(List<int> incidentCells, Dictionary<DirectedEdgeKey, int> vertexEdgePentagonFaceLookup, Dictionary<EdgeCellKey, int> edgeCellSquareFaceLookup, Vector2Int edge)
    {
        List<int> output = new List<int>(7)
        {
            vertexEdgePentagonFaceLookup[new DirectedEdgeKey(edge.x, edge.y)],
            vertexEdgePentagonFaceLookup[new DirectedEdgeKey(edge.y, edge.x)]
        };

        if (incidentCells != null)
        {
            for (int slot = 0; slot < incidentCells.Count; slot++)
            {
                output.Add(edgeCellSquareFaceLookup[new EdgeCellKey(edge.x, edge.y, incidentCells[slot])]);
            }
        }

        output.Sort();
        return output.ToArray();
    }

    /// <summary>
    /// Collects the directed-edge vertices of the tetrahedron's four triangles. The shared seen set
    /// drops vertices repeated across triangles, and the result is returned sorted.
    /// </summary>
    private static int[] BuildCantitruncatedTetrahedralCellVertices(Dictionary<TriangleKey, int> baseFaceLookup, Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeToVertex, int[] cell)
    {
        List<int> output = new List<int>(24);
        HashSet<int> seen = new HashSet<int>();
        AddCantitruncatedTriangleDirectedEdgeVertices(baseFaceLookup, faceDirectedEdgeToVertex, output, seen, cell[0], cell[1], cell[2]);
        AddCantitruncatedTriangleDirectedEdgeVertices(baseFaceLookup, faceDirectedEdgeToVertex, output, seen, cell[0], cell[1], cell[3]);
        AddCantitruncatedTriangleDirectedEdgeVertices(baseFaceLookup, faceDirectedEdgeToVertex, output, seen, cell[0], cell[2], cell[3]);
        AddCantitruncatedTriangleDirectedEdgeVertices(baseFaceLookup, faceDirectedEdgeToVertex, output, seen, cell[1], cell[2], cell[3]);
        output.Sort();
        return output.ToArray();
    }
}
