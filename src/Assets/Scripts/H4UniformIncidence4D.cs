/*
 * Builds four uniform 4D polytopes of the H4 family (cantitruncated 600-cell, runcinated 120-cell,
 * runcitruncated 600-cell, runcitruncated 120-cell) from the incidence data of a base 600-cell or
 * 120-cell. Each method builds its base topology and returns an Invalid shape if that fails.
 * Otherwise it places new vertices in maps keyed by pairs or triples of base elements. It then
 * emits faces through AddFace, storing the returned indices in dictionaries keyed by base
 * elements. It assembles cells by appending a vertex list and a face-index list in step. It
 * finishes by normalizing positions, deriving edges from faces and wrapping the result. Face
 * caches must be complete before any cell assembly reads them.
 */
using System.Collections.Generic;
using UnityEngine;
using TriangleKey = ShapeModelFactory4D.TriangleKey;

public static partial class H4UniformIncidence4D
{
    /// <summary>
    /// Works from the base 600-cell. Each triangular face gets one point per side per direction.
    /// Those points form a hexagon per face, a hexagon per (vertex, tetrahedron), a quad per (edge,
    /// tetrahedron) and two faces per base edge. Cells are then built for every base vertex, edge
    /// and tetrahedron. scale is passed on to NormalizeVertices at the very end.
    /// </summary>
    public static H4UniformCellularShape4D CreateCantitruncatedSixHundredCell(float scale = 1f)
    {
        SixHundredCellTopology baseTopology = BuildBaseSixHundredTopology();
        // A failed base build returns the named Invalid shape before any lookup is created, so
        // later steps never run against partial topology.
        if (!baseTopology.IsValid)
        {
            return Invalid("Cantitruncated 600-Cell");
        }

        // Each base face is treated as a triangle: the centre below reads only face[0..2], and the
        // face hexagons use exactly three corners.
        IReadOnlyList<int[]> baseFaces = baseTopology.Model.FacePolygons;
        // Maps three vertex indices to the base face they span. ResolveTriangleFace uses it to
        // find the triangle inside a tetrahedron that a pair of corners and a third vertex define.
        Dictionary<TriangleKey, int> baseTriangleToFace = BuildBaseTriangleFaceLookup(baseFaces);
        // Edge-to-face and edge-to-cell maps feed the pentagon ordering and the edge cells. The
        // vertex-to-face lists feed the vertex cells.
        Dictionary<Vector2Int, List<int>> edgeToFaces = BuildBaseEdgeToFaces(baseFaces);
        Dictionary<Vector2Int, List<int>> edgeToCells = BuildBaseEdgeToCells(baseTopology.TetrahedralCells);
        List<int>[] vertexToFaces = BuildBaseVertexToFaces(baseTopology.Model.VertexCount, baseFaces);

        // Six slots per face, because a triangle has three sides and each side gets one point per
        // direction. For example, the 1200 triangles of a 600-cell give 7200 slots.
        Vector4[] vertices = new Vector4[baseFaces.Count * 6];
        // Keyed by face index plus an ordered endpoint pair, so (f, a, b) and (f, b, a) are two
        // distinct points on the same side. Every later step reaches vertices only through this
        // map, never by position.
        Dictionary<FaceDirectedEdgeKey, int> faceEdgeVertex = new Dictionary<FaceDirectedEdgeKey, int>(vertices.Length);
        int vertexCount = 0;
        for (int faceIndex = 0; faceIndex < baseFaces.Count; faceIndex++)
        {
            int[] face = baseFaces[faceIndex];
            // Centroid of the three corners, handed to AddFaceDirectedEdgeVertex together with the
            // face index and endpoints.
            Vector4 faceCenter = (baseTopology.Model.Vertices[face[0]] + baseTopology.Model.Vertices[face[1]] + baseTopology.Model.Vertices[face[2]]) / 3f;
            for (int i = 0; i < face.Length; i++)
            {
                int a = face[i];
                int b = face[(i + 1) % face.Length];
                // Both directions of each side are registered. The reversed call supplies the
                // points that the (b, a) lookups in the hexagons and quads below depend on.
                AddFaceDirectedEdgeVertex(baseTopology.Model.Vertices, faceCenter, faceIndex, a, b, vertices, faceEdgeVertex, ref vertexCount);
                AddFaceDirectedEdgeVertex(baseTopology.Model.Vertices, faceCenter, faceIndex, b, a, vertices, faceEdgeVertex, ref vertexCount);
            }
        }

        // 8640 is only an initial capacity; the list grows if more faces are added.
        List<int[]> faces = new List<int[]>(8640);
        // Every AddFace call in this method passes this same lookup, and callers record the index
        // AddFace returns rather than the list position.
        Dictionary<string, int> sharedFaceLookup = new Dictionary<string, int>();
        // Indexed by base face; holds the face-hexagon index of each base triangle, read later by
        // the tetrahedral cells.
        int[] ellipsoidFaces = new int[baseFaces.Count];
        for (int faceIndex = 0; faceIndex < baseFaces.Count; faceIndex++)
        {
            int[] face = baseFaces[faceIndex];
            int a = face[0];
            int b = face[1];
            int c = face[2];
            // The corners alternate between the two points of one side and a step to the next side
            // at a shared corner. (a,b) and (b,a) lie on side ab, then (b,a) and (b,c) both start
            // at b, and the ring closes from (a,c) back to (a,b) at a.
            ellipsoidFaces[faceIndex] = AddFace(faces, sharedFaceLookup, new[]
            {
                ResolveFaceDirectedEdgeVertex(faceEdgeVertex, faceIndex, a, b),
                ResolveFaceDirectedEdgeVertex(faceEdgeVertex, faceIndex, b, a),
                ResolveFaceDirectedEdgeVertex(faceEdgeVertex, faceIndex, b, c),
                ResolveFaceDirectedEdgeVertex(faceEdgeVertex, faceIndex, c, b),
                ResolveFaceDirectedEdgeVertex(faceEdgeVertex, faceIndex, c, a),
                ResolveFaceDirectedEdgeVertex(faceEdgeVertex, faceIndex, a, c)
            });
        }

        // Two caches filled here are read by the cell builders below. The first holds the hexagon
        // of each (vertex, tetrahedron) and the second the quad of each (edge, tetrahedron).
        Dictionary<VertexCellKey, int> vertexCellFaceCache = new Dictionary<VertexCellKey, int>();
        Dictionary<EdgeCellKey, int> edgeCellFaceCache = new Dictionary<EdgeCellKey, int>();
        for (int cellIndex = 0; cellIndex < baseTopology.TetrahedralCells.Count; cellIndex++)
        {
            int[] cell = baseTopology.TetrahedralCells[cellIndex];
            // For each corner of the tetrahedron, the three base triangles meeting at that corner
            // inside the cell give a hexagon around it.
            for (int removedIndex = 0; removedIndex < cell.Length; removedIndex++)
            {
                int removed = cell[removedIndex];
                int[] others = OtherCellVertices(cell, removed);
                // face0, face1 and face2 are the triangles {removed, o0, o1}, {removed, o1, o2}
                // and {removed, o2, o0}, so consecutive ones share one of the other vertices.
                int face0 = ResolveTriangleFace(baseTriangleToFace, removed, others[0], others[1]);
                int face1 = ResolveTriangleFace(baseTriangleToFace, removed, others[1], others[2]);
                int face2 = ResolveTriangleFace(baseTriangleToFace, removed, others[2], others[0]);
                // Every point here starts at removed. Neighbours alternate between sharing a
                // triangle and sharing a target vertex: (face0, o0) to (face0, o1) share face0,
                // then (face0, o1) to (face1, o1) share o1.
                int index = AddFace(faces, sharedFaceLookup, new[]
                {
                    ResolveFaceDirectedEdgeVertex(faceEdgeVertex, face0, removed, others[0]),
                    ResolveFaceDirectedEdgeVertex(faceEdgeVertex, face0, removed, others[1]),
                    ResolveFaceDirectedEdgeVertex(faceEdgeVertex, face1, removed, others[1]),
                    ResolveFaceDirectedEdgeVertex(faceEdgeVertex, face1, removed, others[2]),
                    ResolveFaceDirectedEdgeVertex(faceEdgeVertex, face2, removed, others[2]),
                    ResolveFaceDirectedEdgeVertex(faceEdgeVertex, face2, removed, others[0])
                });
                // Key order is (vertex, cell); the vertex-cell and tetrahedral-cell face builders
                // read this cache.
                vertexCellFaceCache[new VertexCellKey(removed, cellIndex)] = index;
            }

            for (int firstRemovedIndex = 0; firstRemovedIndex < cell.Length; firstRemovedIndex++)
            {
                // Starting at firstRemovedIndex + 1 visits each of the tetrahedron's six edges
                // once, with endpoints in the cell's own array order.
                for (int secondRemovedIndex = firstRemovedIndex + 1; secondRemovedIndex < cell.Length; secondRemovedIndex++)
                {
                    int firstRemoved = cell[firstRemovedIndex];
                    int secondRemoved = cell[secondRemovedIndex];
                    int[] others = OtherEdgeVertices(cell, firstRemoved, secondRemoved);
                    // The two triangles of this cell containing the edge, one through each of the
                    // remaining corners.
                    int faceA = ResolveTriangleFace(baseTriangleToFace, firstRemoved, secondRemoved, others[0]);
                    int faceB = ResolveTriangleFace(baseTriangleToFace, firstRemoved, secondRemoved, others[1]);
                    // The quad walks both points of the edge in faceA, then both points in faceB
                    // in the reverse direction, so consecutive corners stay adjacent around the
                    // outline.
                    int index = AddFace(faces, sharedFaceLookup, new[]
                    {
                        ResolveFaceDirectedEdgeVertex(faceEdgeVertex, faceA, firstRemoved, secondRemoved),
                        ResolveFaceDirectedEdgeVertex(faceEdgeVertex, faceA, secondRemoved, firstRemoved),
                        ResolveFaceDirectedEdgeVertex(faceEdgeVertex, faceB, secondRemoved, firstRemoved),
                        ResolveFaceDirectedEdgeVertex(faceEdgeVertex, faceB, firstRemoved, secondRemoved)
                    });
                    // The key keeps the endpoints in cell array order, not sorted, so lookups must
                    // pass the pair in the same order the cell lists them.
                    edgeCellFaceCache[new EdgeCellKey(firstRemoved, secondRemoved, cellIndex)] = index;
                }
            }
        }

        Dictionary<Vector2Int, int[]> cantitruncatedEdgeFaces = new Dictionary<Vector2Int, int[]>();
        Dictionary<DirectedEdgeKey, int> directedEdgeFaces = new Dictionary<DirectedEdgeKey, int>();
        // Runs only after the hexagons and quads, adding one face per direction of every base
        // edge.
        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            // Ordered gives one key per undirected edge whichever way Edges stores the endpoints.
            Vector2Int edge = Ordered(baseTopology.Edges[edgeIndex].x, baseTopology.Edges[edgeIndex].y);
            // Puts the triangles around the edge in cyclic order using vertex positions. The array
            // is stored so the edge cells below list points in the same order the pentagons used.
            int[] orderedEdgeFaces = OrderTriangleFacesAroundEdge(edge, edgeToFaces[edge], baseFaces, baseTopology.Model.Vertices);
            cantitruncatedEdgeFaces[edge] = orderedEdgeFaces;
            // Keys (x, y) and (y, x) hold the face at each end of the edge; the vertex and edge
            // cells pick the one for their end.
            directedEdgeFaces[new DirectedEdgeKey(edge.x, edge.y)] = AddCantitruncatedPentagonFace(
                faces, sharedFaceLookup, faceEdgeVertex, orderedEdgeFaces, edge.x, edge.y);
            directedEdgeFaces[new DirectedEdgeKey(edge.y, edge.x)] = AddCantitruncatedPentagonFace(
                faces, sharedFaceLookup, faceEdgeVertex, orderedEdgeFaces, edge.y, edge.x);
        }

        // Initial capacity only. The real count is the base vertex count plus edge count plus
        // tetrahedron count.
        List<int[]> cells = new List<int[]>(720 + 240 + 120 + 360);
        // cells and cellFaceIndices are appended together, so index i in each describes the same
        // cell.
        List<int[]> cellFaceIndices = new List<int[]>(720 + 240 + 120 + 360);

        // Vertex cells come first, then edge cells, then tetrahedral cells, and any consumer
        // indexing cells sees this order.
        for (int vertexIndex = 0; vertexIndex < baseTopology.Model.VertexCount; vertexIndex++)
        {
            cells.Add(BuildCantitruncatedVertexCellVertices(vertexToFaces[vertexIndex], baseFaces, faceEdgeVertex, vertexIndex));
            cellFaceIndices.Add(BuildCantitruncatedVertexCellFaces(
                baseTopology, vertexCellFaceCache, directedEdgeFaces, vertexIndex));
        }

        // Reuses the stored ordering instead of recomputing it, so the edge cell's vertex order
        // matches its pentagons.
        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(baseTopology.Edges[edgeIndex].x, baseTopology.Edges[edgeIndex].y);
            int[] orderedEdgeFaces = cantitruncatedEdgeFaces[edge];
            cells.Add(BuildCantitruncatedEdgeCellVertices(orderedEdgeFaces, faceEdgeVertex, edge));
            cellFaceIndices.Add(BuildCantitruncatedEdgeCellFaces(
                edgeToCells[edge], directedEdgeFaces, edgeCellFaceCache, edge));
        }

        for (int cellIndex = 0; cellIndex < baseTopology.TetrahedralCells.Count; cellIndex++)
        {
            int[] cell = baseTopology.TetrahedralCells[cellIndex];
            // The tetrahedral cells combine the face hexagons, vertex-cell hexagons and edge quads
            // gathered above.
            cells.Add(BuildCantitruncatedTetrahedralCellVertices(
                baseTriangleToFace, faceEdgeVertex, cell));
            cellFaceIndices.Add(BuildCantitruncatedTetrahedralCellFaces(
                baseTriangleToFace, ellipsoidFaces, vertexCellFaceCache, edgeCellFaceCache,
                cell, cellIndex));
        }

        // Positions are adjusted only after every face and cell has been built from indices, so
        // this step changes geometry without touching topology.
        NormalizeVertices(vertices, scale);
        // Edges are derived from the face list rather than tracked while faces are added.
        ShapeModel4D model = new ShapeModel4D(vertices, BuildEdgesFromFaces(faces), faces);
        return new H4UniformCellularShape4D(
            "Cantitruncated 600-Cell", model, cells, cellFaceIndices);
    }

    /// <summary>
    /// Starts from the base 120-cell and its primal tetrahedral complex. It places four points
    /// around each base vertex, one toward each corner of the matching primal tetrahedron. It adds
    /// two triangles per base edge, and per base face two pentagons plus one square per side. Cells
    /// are then built for base vertices, edges, faces and primal vertices.
    /// </summary>
    public static H4UniformCellularShape4D CreateRuncinatedHundredTwentyCell(float scale = 1f)
    {
        HundredTwentyCellTopology baseTopology = BuildBaseHundredTwentyTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("Runcinated 120-Cell");
        }

        Dictionary<Vector2Int, List<int>> edgeToFaces = BuildPolygonEdgeToFaces(baseTopology.Faces);
        Dictionary<Vector2Int, List<int>> edgeToCells = BuildHundredTwentyEdgeToCells(baseTopology);
        // Each base face gets the two base cells on either side of it, as x and y.
        Vector2Int[] faceToCells = BuildHundredTwentyFaceToCells(baseTopology);

        // Four points per base vertex, because each base vertex index also indexes a primal
        // tetrahedron with four corners.
        Vector4[] vertices = new Vector4[baseTopology.Vertices.Length * 4];
        // The key here is (base vertex / tetrahedron index, primal vertex), unlike the (vertex,
        // cell) order used by the other methods.
        Dictionary<VertexCellKey, int> vertexCellVertex = new Dictionary<VertexCellKey, int>(vertices.Length);
        int vertexCount = 0;
        for (int cellCenterIndex = 0; cellCenterIndex < baseTopology.Primal.TetrahedralCells.Count; cellCenterIndex++)
        {
            foreach (int vertexIndex in baseTopology.Primal.TetrahedralCells[cellCenterIndex])
            {
                // The index is recorded before vertexCount increments, so each tetrahedron's four
                // points sit in consecutive slots.
                vertexCellVertex[new VertexCellKey(cellCenterIndex, vertexIndex)] = vertexCount;
                // The point lies 30% of the way from the base vertex toward the primal corner. For
                // example, a base vertex at (1,0,0,0) and a corner at (0,1,0,0) give (0.7,0.3,0,0)
                // before NormalizeVertices.
                vertices[vertexCount] = baseTopology.Vertices[cellCenterIndex] * 0.7f
                    + baseTopology.Primal.Model.Vertices[vertexIndex] * 0.3f;
                vertexCount++;
            }
        }

        List<int[]> faces = new List<int[]>(2400 + 1440 + 3600);
        Dictionary<string, int> sharedFaceLookup = new Dictionary<string, int>();
        Dictionary<DirectedEdgeKey, int> triangularDirectedEdgeFaces = new Dictionary<DirectedEdgeKey, int>();
        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(baseTopology.Edges[edgeIndex].x, baseTopology.Edges[edgeIndex].y);
            // One primal triangle per base edge, shared by the triangles built at both endpoints.
            int[] primalTriangle = ResolvePrimalTriangleForBaseEdge(baseTopology, edge);
            // Each endpoint gets its own triangle, made from that endpoint's points, and is keyed
            // by the edge directed away from it.
            triangularDirectedEdgeFaces[new DirectedEdgeKey(edge.x, edge.y)] = AddFace(
                faces, sharedFaceLookup, BuildRuncinatedHundredTwentyDirectedEdgeTriangle(vertexCellVertex, edge.x, primalTriangle));
            triangularDirectedEdgeFaces[new DirectedEdgeKey(edge.y, edge.x)] = AddFace(
                faces, sharedFaceLookup, BuildRuncinatedHundredTwentyDirectedEdgeTriangle(vertexCellVertex, edge.y, primalTriangle));
        }

        Dictionary<FaceEdgeKey, int> faceEdgeFaces = new Dictionary<FaceEdgeKey, int>();
        // Reuses VertexCellKey to hold a (face index, cell index) pair for the pentagons.
        Dictionary<VertexCellKey, int> faceCellFaceCache = new Dictionary<VertexCellKey, int>();
        for (int faceIndex = 0; faceIndex < baseTopology.Faces.Count; faceIndex++)
        {
            int[] face = baseTopology.Faces[faceIndex];
            Vector2Int faceCells = faceToCells[faceIndex];
            // One pentagon for each side of the base face, facing cell x and cell y respectively.
            faceCellFaceCache[new VertexCellKey(faceIndex, faceCells.x)] = AddFace(
                faces, sharedFaceLookup, BuildRuncinatedHundredTwentyFaceCellPentagon(vertexCellVertex, face, faceCells.x));
            faceCellFaceCache[new VertexCellKey(faceIndex, faceCells.y)] = AddFace(
                faces, sharedFaceLookup, BuildRuncinatedHundredTwentyFaceCellPentagon(vertexCellVertex, face, faceCells.y));
            for (int i = 0; i < face.Length; i++)
            {
                // Sides are walked cyclically, with the last side joining face[Length-1] back to
                // face[0]. Ordering the edge makes the FaceEdgeKey match the ordered lookups in
                // the edge cells.
                Vector2Int edge = Ordered(face[i], face[(i + 1) % face.Length]);
                int index = AddFace(faces, sharedFaceLookup, BuildRuncinatedHundredTwentyFaceEdgeSquare(
                    vertexCellVertex, edge, faceCells));
                // A base edge lies on several faces, so squares are keyed by face and edge
                // together, not by edge alone.
                faceEdgeFaces[new FaceEdgeKey(faceIndex, edge)] = index;
            }
        }

        List<int[]> cells = new List<int[]>(600 + 1200 + 720 + 120);
        List<int[]> cellFaceIndices = new List<int[]>(600 + 1200 + 720 + 120);
        // Cell order is base vertices, base edges, base faces, then primal vertices.
        for (int vertexIndex = 0; vertexIndex < baseTopology.Vertices.Length; vertexIndex++)
        {
            cells.Add(BuildRuncinatedHundredTwentyVertexCellVertices(vertexCellVertex, baseTopology, vertexIndex));
            cellFaceIndices.Add(BuildRuncinatedHundredTwentyVertexCellFaces(
                baseTopology, triangularDirectedEdgeFaces, vertexIndex));
        }

        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(baseTopology.Edges[edgeIndex].x, baseTopology.Edges[edgeIndex].y);
            // The edge cell takes its points from the cells around the edge and its faces from the
            // base faces around it.
            cells.Add(BuildRuncinatedHundredTwentyEdgeCellVertices(vertexCellVertex, edgeToCells[edge], edge));
            cellFaceIndices.Add(BuildRuncinatedHundredTwentyEdgeCellFaces(
                edgeToFaces[edge], triangularDirectedEdgeFaces, faceEdgeFaces, edge));
        }

        for (int faceIndex = 0; faceIndex < baseTopology.Faces.Count; faceIndex++)
        {
            int[] face = baseTopology.Faces[faceIndex];
            Vector2Int faceCells = faceToCells[faceIndex];
            cells.Add(BuildRuncinatedHundredTwentyFaceCellVertices(vertexCellVertex, face, faceCells));
            cellFaceIndices.Add(BuildRuncinatedHundredTwentyFaceCellFaces(
                face, faceIndex, faceCells, faceCellFaceCache, faceEdgeFaces));
        }

        // Loops over primal vertices, each standing for one base cell in the dodecahedral
        // builders.
        for (int vertexIndex = 0; vertexIndex < baseTopology.Primal.Model.VertexCount; vertexIndex++)
        {
            cells.Add(BuildRuncinatedHundredTwentyDodecahedralCellVertices(
                vertexCellVertex, baseTopology, vertexIndex));
            cellFaceIndices.Add(BuildRuncinatedHundredTwentyDodecahedralCellFaces(
                baseTopology, faceCellFaceCache, vertexIndex));
        }

        // Runs after all indices are fixed; scale is applied here.
        NormalizeVertices(vertices, scale);
        ShapeModel4D model = new ShapeModel4D(vertices, BuildEdgesFromFaces(faces), faces);
        return new H4UniformCellularShape4D(
            "Runcinated 120-Cell", model, cells, cellFaceIndices);
    }

    /// <summary>
    /// Works from the base 600-cell. Every tetrahedron gets twelve points, one per ordered pair of
    /// its corners. Faces are a triangle per (vertex, tetrahedron), hexagons per tetrahedron, a
    /// pentagon per directed edge and squares per face corner and face side. Cells follow for base
    /// vertices, edges, faces and tetrahedra.
    /// </summary>
    public static H4UniformCellularShape4D CreateRuncitruncatedSixHundredCell(float scale = 1f)
    {
        SixHundredCellTopology baseTopology = BuildBaseSixHundredTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("Runcitruncated 600-Cell");
        }

        IReadOnlyList<int[]> baseFaces = baseTopology.Model.FacePolygons;
        Dictionary<TriangleKey, int> baseTriangleToFace = BuildBaseTriangleFaceLookup(baseFaces);
        Dictionary<Vector2Int, List<int>> edgeToFaces = BuildBaseEdgeToFaces(baseFaces);
        Dictionary<Vector2Int, List<int>> edgeToCells = BuildBaseEdgeToCells(baseTopology.TetrahedralCells);
        // The two tetrahedra on either side of each base face.
        Vector2Int[] faceToCells = BuildBaseFaceToCells(baseTopology, baseTriangleToFace);
        List<int>[] vertexToFaces = BuildBaseVertexToFaces(baseTopology.Model.VertexCount, baseFaces);
        // Per-tetrahedron centres, used both to place points and to order cells around edges.
        Vector4[] cellCenters = BuildCellCenters(baseTopology);

        // Twelve points per tetrahedron, one for every ordered pair of distinct corners: 4 x 3 =
        // 12.
        Vector4[] vertices = new Vector4[baseTopology.TetrahedralCells.Count * 12];
        // In this method the first part of each key is a tetrahedron index, not a face index.
        Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeVertex = new Dictionary<FaceDirectedEdgeKey, int>(vertices.Length);
        int vertexCount = 0;
        for (int cellIndex = 0; cellIndex < baseTopology.TetrahedralCells.Count; cellIndex++)
        {
            int[] cell = baseTopology.TetrahedralCells[cellIndex];
            // Despite its name, this holds the tetrahedron's centre.
            Vector4 faceCenter = cellCenters[cellIndex];
            for (int i = 0; i < cell.Length; i++)
            {
                for (int j = 0; j < cell.Length; j++)
                {
                    // A corner paired with itself is no direction, so i == j is skipped.
                    if (i == j)
                    {
                        continue;
                    }

                    AddFaceDirectedEdgeVertex(baseTopology.Model.Vertices, faceCenter, cellIndex,
                        cell[i], cell[j], vertices, faceDirectedEdgeVertex, ref vertexCount);
                }
            }
        }

        List<int[]> faces = new List<int[]>(13440);
        Dictionary<string, int> sharedFaceLookup = new Dictionary<string, int>();
        Dictionary<VertexCellKey, int> vertexCellFaceCache = new Dictionary<VertexCellKey, int>();
        Dictionary<VertexCellKey, int> cellFaceCache = new Dictionary<VertexCellKey, int>();
        for (int cellIndex = 0; cellIndex < baseTopology.TetrahedralCells.Count; cellIndex++)
        {
            int[] cell = baseTopology.TetrahedralCells[cellIndex];
            for (int vertexInCellIndex = 0; vertexInCellIndex < cell.Length; vertexInCellIndex++)
            {
                int vertexIndex = cell[vertexInCellIndex];
                // One triangle per corner of the tetrahedron, cached under (vertex, cell).
                int index = AddFace(faces, sharedFaceLookup,
                    BuildRuncitruncatedCellVertexTriangle(faceDirectedEdgeVertex, cell, cellIndex, vertexIndex));
                vertexCellFaceCache[new VertexCellKey(vertexIndex, cellIndex)] = index;
            }

            // Fills cellFaceCache with the hexagons of this tetrahedron, read by the face cells
            // and tetrahedral cells.
            AddRuncitruncatedCellFaceHexagons(baseTriangleToFace, faceDirectedEdgeVertex, faces,
                sharedFaceLookup, cellFaceCache, cell, cellIndex);
        }

        Dictionary<DirectedEdgeKey, int> directedEdgeFaces = new Dictionary<DirectedEdgeKey, int>();
        Dictionary<Vector2Int, int[]> runcitruncatedEdgeFaces = new Dictionary<Vector2Int, int[]>();
        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(baseTopology.Edges[edgeIndex].x, baseTopology.Edges[edgeIndex].y);
            // Orders the tetrahedra around the edge by their centres. The entries are cell
            // indices, which serve as the first part of the point keys.
            int[] orderedEdgeFaces = OrderDualFaceAroundPrimalEdge(
                edge, edgeToCells[edge], baseTopology.Model.Vertices, cellCenters);
            runcitruncatedEdgeFaces[edge] = orderedEdgeFaces;
            directedEdgeFaces[new DirectedEdgeKey(edge.x, edge.y)] = AddFace(faces, sharedFaceLookup,
                BuildRuncitruncatedDirectedEdgePentagon(faceDirectedEdgeVertex, orderedEdgeFaces, edge.x, edge.y));
            directedEdgeFaces[new DirectedEdgeKey(edge.y, edge.x)] = AddFace(faces, sharedFaceLookup,
                BuildRuncitruncatedDirectedEdgePentagon(faceDirectedEdgeVertex, orderedEdgeFaces, edge.y, edge.x));
        }

        Dictionary<FaceVertexKey, int> faceVertexFaces = new Dictionary<FaceVertexKey, int>();
        Dictionary<FaceEdgeKey, int> faceEdgeFaces = new Dictionary<FaceEdgeKey, int>();
        for (int faceIndex = 0; faceIndex < baseFaces.Count; faceIndex++)
        {
            int[] face = baseFaces[faceIndex];
            Vector2Int faceCells = faceToCells[faceIndex];
            for (int i = 0; i < face.Length; i++)
            {
                int vertexIndex = face[i];
                // Adding face.Length before subtracting keeps the index non-negative: for i = 0 in
                // a triangle, (0 + 3 - 1) % 3 = 2.
                int previousVertex = face[(i + face.Length - 1) % face.Length];
                int nextVertex = face[(i + 1) % face.Length];
                // Square at this face corner, built from the points of both neighbouring
                // tetrahedra toward the previous and next corners.
                int index = AddFace(faces, sharedFaceLookup,
                    BuildRuncitruncatedFaceVertexSquare(faceDirectedEdgeVertex, faceCells, vertexIndex, previousVertex, nextVertex));
                faceVertexFaces[new FaceVertexKey(faceIndex, vertexIndex)] = index;

                Vector2Int edge = Ordered(vertexIndex, nextVertex);
                // Named edgeIndex but holds the face index of the square along side (vertexIndex,
                // nextVertex).
                int edgeIndex = AddFace(faces, sharedFaceLookup,
                    BuildRuncitruncatedFaceEdgeSquare(faceDirectedEdgeVertex, faceCells, vertexIndex, nextVertex));
                faceEdgeFaces[new FaceEdgeKey(faceIndex, edge)] = edgeIndex;
            }
        }

        // Cell order is base vertices, edges, faces, then tetrahedra.
        List<int[]> cells = new List<int[]>(120 + 720 + 1200 + 600);
        List<int[]> cellFaceIndices = new List<int[]>(120 + 720 + 1200 + 600);
        for (int vertexIndex = 0; vertexIndex < baseTopology.Model.VertexCount; vertexIndex++)
        {
            cells.Add(BuildRuncitruncatedVertexCellVertices(baseTopology, faceDirectedEdgeVertex, vertexIndex));
            cellFaceIndices.Add(BuildRuncitruncatedVertexCellFaces(
                baseTopology, vertexToFaces[vertexIndex], vertexCellFaceCache,
                faceVertexFaces, directedEdgeFaces, vertexIndex));
        }

        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(baseTopology.Edges[edgeIndex].x, baseTopology.Edges[edgeIndex].y);
            cells.Add(BuildRuncitruncatedEdgeCellVertices(faceDirectedEdgeVertex, runcitruncatedEdgeFaces[edge], edge));
            cellFaceIndices.Add(BuildRuncitruncatedEdgeCellFaces(
                edgeToFaces[edge], directedEdgeFaces, faceEdgeFaces, edge));
        }

        for (int faceIndex = 0; faceIndex < baseFaces.Count; faceIndex++)
        {
            int[] face = baseFaces[faceIndex];
            Vector2Int faceCells = faceToCells[faceIndex];
            cells.Add(BuildRuncitruncatedFaceCellVertices(faceDirectedEdgeVertex, face, faceCells));
            cellFaceIndices.Add(BuildRuncitruncatedFaceCellFaces(
                face, faceIndex, faceCells, cellFaceCache, faceVertexFaces, faceEdgeFaces));
        }

        for (int cellIndex = 0; cellIndex < baseTopology.TetrahedralCells.Count; cellIndex++)
        {
            int[] cell = baseTopology.TetrahedralCells[cellIndex];
            cells.Add(BuildRuncitruncatedTetrahedralCellVertices(
                faceDirectedEdgeVertex, cell, cellIndex));
            cellFaceIndices.Add(BuildRuncitruncatedTetrahedralCellFaces(
                baseTriangleToFace, vertexCellFaceCache, cellFaceCache,
                cell, cellIndex));
        }

        NormalizeVertices(vertices, scale);
        ShapeModel4D model = new ShapeModel4D(vertices, BuildEdgesFromFaces(faces), faces);
        return new H4UniformCellularShape4D(
            "Runcitruncated 600-Cell", model, cells, cellFaceIndices);
    }

    /// <summary>
    /// Works from the base 120-cell. Each cell gets two points per edge it contains. Faces are a
    /// triangle per (vertex, cell), two decagons and squares per base face, and a triangle per
    /// directed edge. Cells follow for base cells, faces, edges and vertices.
    /// </summary>
    public static H4UniformCellularShape4D CreateRuncitruncatedHundredTwentyCell(float scale = 1f)
    {
        HundredTwentyCellTopology baseTopology = BuildBaseHundredTwentyTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("Runcitruncated 120-Cell");
        }

        Dictionary<Vector2Int, List<int>> edgeToFaces = BuildPolygonEdgeToFaces(baseTopology.Faces);
        Dictionary<Vector2Int, List<int>> edgeToCells = BuildHundredTwentyEdgeToCells(baseTopology);
        Vector2Int[] faceToCells = BuildHundredTwentyFaceToCells(baseTopology);
        List<int>[] vertexToFaces = BuildBaseVertexToFaces(
            baseTopology.Vertices.Length, baseTopology.Faces);
        Vector4[] cellCenters = BuildHundredTwentyCellCenters(baseTopology);

        // A fixed size, not derived from the base. It must hold two points for every edge returned
        // for every cell.
        Vector4[] vertices = new Vector4[7200];
        Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeVertex = new Dictionary<FaceDirectedEdgeKey, int>(vertices.Length);
        int vertexCount = 0;
        // cellIndex runs over primal vertices, and the same index selects the base cell's centre
        // and edge list.
        for (int cellIndex = 0; cellIndex < baseTopology.Primal.Model.VertexCount; cellIndex++)
        {
            // The edges of this base cell. Each one yields two points keyed by (cell, endpoint,
            // endpoint).
            List<Vector2Int> incidentEdges = BuildHundredTwentyDodecahedralCellEdges(
                baseTopology, cellIndex);
            for (int i = 0; i < incidentEdges.Count; i++)
            {
                Vector2Int edge = incidentEdges[i];
                AddFaceDirectedEdgeVertex(baseTopology.Vertices, cellCenters[cellIndex], cellIndex,
                    edge.x, edge.y, vertices, faceDirectedEdgeVertex, ref vertexCount);
                AddFaceDirectedEdgeVertex(baseTopology.Vertices, cellCenters[cellIndex], cellIndex,
                    edge.y, edge.x, vertices, faceDirectedEdgeVertex, ref vertexCount);
            }
        }

        List<int[]> faces = new List<int[]>(13440);
        Dictionary<string, int> sharedFaceLookup = new Dictionary<string, int>();
        Dictionary<VertexCellKey, int> vertexCellFaceCache = new Dictionary<VertexCellKey, int>();
        for (int cellIndex = 0; cellIndex < baseTopology.Primal.Model.VertexCount; cellIndex++)
        {
            // Lists the primal tetrahedra around this primal vertex. Their indices are used as
            // base vertex indices, as in the runcinated method.
            List<int> cellVertices = baseTopology.Primal.VertexToCells[cellIndex];
            for (int localIndex = 0; localIndex < cellVertices.Count; localIndex++)
            {
                int vertexIndex = cellVertices[localIndex];
                int index = AddFace(faces, sharedFaceLookup,
                    BuildRuncitruncatedHundredTwentyCellVertexTriangle(
                        baseTopology, faceDirectedEdgeVertex, cellIndex, vertexIndex));
                vertexCellFaceCache[new VertexCellKey(vertexIndex, cellIndex)] = index;
            }
        }

        Dictionary<VertexCellKey, int> faceCellFaceCache = new Dictionary<VertexCellKey, int>();
        Dictionary<FaceVertexKey, int> faceVertexFaces = new Dictionary<FaceVertexKey, int>();
        Dictionary<FaceEdgeKey, int> faceEdgeFaces = new Dictionary<FaceEdgeKey, int>();
        for (int faceIndex = 0; faceIndex < baseTopology.Faces.Count; faceIndex++)
        {
            int[] face = baseTopology.Faces[faceIndex];
            Vector2Int faceCells = faceToCells[faceIndex];
            // One decagon for each side of the base face, facing cell x and cell y.
            faceCellFaceCache[new VertexCellKey(faceIndex, faceCells.x)] = AddFace(faces, sharedFaceLookup,
                BuildRuncitruncatedHundredTwentyCellFaceDecagon(faceDirectedEdgeVertex, face, faceCells.x));
            faceCellFaceCache[new VertexCellKey(faceIndex, faceCells.y)] = AddFace(faces, sharedFaceLookup,
                BuildRuncitruncatedHundredTwentyCellFaceDecagon(faceDirectedEdgeVertex, face, faceCells.y));

            for (int faceVertexInFaceIndex = 0; faceVertexInFaceIndex < face.Length; faceVertexInFaceIndex++)
            {
                int vertexIndex = face[faceVertexInFaceIndex];
                // The same non-negative wraparound as above gives the previous corner of the
                // pentagon.
                int previousVertex = face[(faceVertexInFaceIndex + face.Length - 1) % face.Length];
                int nextVertex = face[(faceVertexInFaceIndex + 1) % face.Length];
                int index = AddFace(faces, sharedFaceLookup,
                    BuildRuncitruncatedHundredTwentyFaceVertexSquare(
                        faceDirectedEdgeVertex, faceCells, vertexIndex, previousVertex, nextVertex));
                faceVertexFaces[new FaceVertexKey(faceIndex, vertexIndex)] = index;

                Vector2Int edge = Ordered(vertexIndex, nextVertex);
                // Named edgeIndex but holds the face index of the square along this side.
                int edgeIndex = AddFace(faces, sharedFaceLookup,
                    BuildRuncitruncatedHundredTwentyFaceEdgeSquare(
                        faceDirectedEdgeVertex, faceCells, vertexIndex, nextVertex));
                faceEdgeFaces[new FaceEdgeKey(faceIndex, edge)] = edgeIndex;
            }
        }

        Dictionary<DirectedEdgeKey, int> directedEdgeFaces = new Dictionary<DirectedEdgeKey, int>();
        Dictionary<Vector2Int, int[]> runcitruncatedEdgeFaces = new Dictionary<Vector2Int, int[]>();
        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(baseTopology.Edges[edgeIndex].x, baseTopology.Edges[edgeIndex].y);
            // Orders the base cells around the edge by their centres; the same array later gives
            // the edge cell's vertex order.
            int[] orderedEdgeFaces = OrderHundredTwentyCellsAroundEdge(edge, edgeToCells[edge], cellCenters);
            runcitruncatedEdgeFaces[edge] = orderedEdgeFaces;
            // One triangle per direction of the edge, keyed by the directed endpoint pair.
            directedEdgeFaces[new DirectedEdgeKey(edge.x, edge.y)] = AddFace(faces, sharedFaceLookup,
                BuildRuncitruncatedHundredTwentyDirectedEdgeTriangle(
                    faceDirectedEdgeVertex, orderedEdgeFaces, edge.x, edge.y));
            directedEdgeFaces[new DirectedEdgeKey(edge.y, edge.x)] = AddFace(faces, sharedFaceLookup,
                BuildRuncitruncatedHundredTwentyDirectedEdgeTriangle(
                    faceDirectedEdgeVertex, orderedEdgeFaces, edge.y, edge.x));
        }

        // Cell order here is base cells, faces, edges, then vertices, unlike the 600-cell variant.
        List<int[]> cells = new List<int[]>(120 + 720 + 1200 + 600);
        List<int[]> cellFaceIndices = new List<int[]>(120 + 720 + 1200 + 600);
        for (int cellIndex = 0; cellIndex < baseTopology.Primal.Model.VertexCount; cellIndex++)
        {
            cells.Add(BuildRuncitruncatedHundredTwentyDodecahedralCellVertices(
                baseTopology, faceDirectedEdgeVertex, cellIndex));
            cellFaceIndices.Add(BuildRuncitruncatedHundredTwentyDodecahedralCellFaces(
                baseTopology, vertexCellFaceCache, faceCellFaceCache, cellIndex));
        }

        for (int faceIndex = 0; faceIndex < baseTopology.Faces.Count; faceIndex++)
        {
            int[] face = baseTopology.Faces[faceIndex];
            Vector2Int faceCells = faceToCells[faceIndex];
            cells.Add(BuildRuncitruncatedHundredTwentyFaceCellVertices(
                faceDirectedEdgeVertex, face, faceCells));
            cellFaceIndices.Add(BuildRuncitruncatedHundredTwentyFaceCellFaces(
                face, faceIndex, faceCells, faceCellFaceCache, faceVertexFaces, faceEdgeFaces));
        }

        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(baseTopology.Edges[edgeIndex].x, baseTopology.Edges[edgeIndex].y);
            cells.Add(BuildRuncitruncatedHundredTwentyEdgeCellVertices(
                faceDirectedEdgeVertex, runcitruncatedEdgeFaces[edge], edge));
            cellFaceIndices.Add(BuildRuncitruncatedHundredTwentyEdgeCellFaces(
                edgeToFaces[edge], directedEdgeFaces, faceEdgeFaces, edge));
        }

        for (int vertexIndex = 0; vertexIndex < baseTopology.Vertices.Length; vertexIndex++)
        {
            cells.Add(BuildRuncitruncatedHundredTwentyVertexCellVertices(
                baseTopology, faceDirectedEdgeVertex, vertexIndex));
            cellFaceIndices.Add(BuildRuncitruncatedHundredTwentyVertexCellFaces(
                baseTopology, vertexToFaces[vertexIndex], vertexCellFaceCache,
                directedEdgeFaces, faceVertexFaces, vertexIndex));
        }

        // Positions are normalized only once all topology has been built from indices.
        NormalizeVertices(vertices, scale);
        ShapeModel4D model = new ShapeModel4D(vertices, BuildEdgesFromFaces(faces), faces);
        return new H4UniformCellularShape4D(
            "Runcitruncated 120-Cell", model, cells, cellFaceIndices);
    }
}
