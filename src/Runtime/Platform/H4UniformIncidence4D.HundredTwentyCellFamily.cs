/*
 * Builds the cantitruncated, omnitruncated, cantellated and truncated variants of a 120-cell from
 * a shared base topology, plus small helpers for scaled models, base cell face lists and a
 * 600-cell topology. Each factory follows the same path. It fetches the base topology and returns
 * a placeholder if that topology is invalid. It places new vertices derived from base vertices,
 * face centres or cell centres, and registers every polygon through AddFace into one face list,
 * recording the returned indices in keyed dictionaries. It then assembles per-cell vertex and face
 * index lists from those dictionaries. The face passes must therefore run before the cell passes,
 * and normalization comes last.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TriangleKey = ShapeModelFactory4D.TriangleKey;

public static partial class H4UniformIncidence4D
{
    /// <summary>
    /// Places one vertex per base face and directed edge of that face. It emits one polygon per
    /// base face, one per tetrahedral cell and primal face pair, one per base edge and primal
    /// triangle, and two per base edge (one per direction). It then groups them into cells for each
    /// primal vertex, each base vertex and each base edge.
    /// </summary>
    public static H4UniformCellularShape4D CreateCantitruncatedHundredTwentyCell(float scale = 1f)
    {
        // The topology is rebuilt on every call. An invalid one short-circuits to the
        // single-vertex placeholder from Invalid, with no cells.
        HundredTwentyCellTopology baseTopology = BuildBaseHundredTwentyTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("Cantitruncated 120-Cell");
        }

        // These three incidence maps are built once and only read later. The later indexer lookups
        // throw KeyNotFoundException if a base edge is missing from them.
        Dictionary<Vector2Int, List<int>> polygonEdgeToFaces =
            BuildPolygonEdgeToFaces(baseTopology.Faces);
        Dictionary<Vector2Int, List<int>> edgeToCells =
            BuildHundredTwentyEdgeToCells(baseTopology);
        List<int>[] vertexToFaces =
            BuildBaseVertexToFaces(baseTopology.Vertices.Length, baseTopology.Faces);

        // Ten slots per base face, because the loop below writes two vertices for each edge of a
        // face. The count fits only while no face has more than five edges.
        Vector4[] vertices =
            new Vector4[baseTopology.Faces.Count * 10];
        Dictionary<FaceDirectedEdgeKey, int> directedEdgeVertices =
            new Dictionary<FaceDirectedEdgeKey, int>(vertices.Length);
        int vertexIndex = 0;

        for (int faceIndex = 0; faceIndex < baseTopology.Faces.Count; faceIndex++)
        {
            int[] face = baseTopology.Faces[faceIndex];
            // The face centre is the plain average of the face's vertices. A five-vertex face sums
            // five positions and divides by 5.
            Vector4 faceCenter = Vector4.zero;
            for (int i = 0; i < face.Length; i++)
            {
                faceCenter += baseTopology.Vertices[face[i]];
            }

            // The Max(1, …) guard keeps an empty face from dividing by zero; its centre then stays
            // at the origin.
            faceCenter /= Mathf.Max(1, face.Length);
            for (int i = 0; i < face.Length; i++)
            {
                int a = face[i];
                // The modulo closes the loop: on the last index, b wraps to face[0], so every side
                // of the face is visited once.
                int b = face[(i + 1) % face.Length];
                // Both directions of each side are added within this face. The cursor goes by
                // reference so the helper can advance it, which makes vertex indices follow this
                // loop order.
                AddFaceDirectedEdgeVertex(
                    baseTopology.Vertices,
                    faceCenter,
                    faceIndex,
                    a,
                    b,
                    vertices,
                    directedEdgeVertices,
                    ref vertexIndex);
                AddFaceDirectedEdgeVertex(
                    baseTopology.Vertices,
                    faceCenter,
                    faceIndex,
                    b,
                    a,
                    vertices,
                    directedEdgeVertices,
                    ref vertexIndex);
            }
        }

        // Every AddFace call in this method shares this list and this string-keyed lookup. All
        // indices stored in the keyed dictionaries therefore point into the list that becomes the
        // model's faces.
        List<int[]> faces = new List<int[]>(9120);
        Dictionary<string, int> faceLookup = new Dictionary<string, int>();
        // Holds, for each base face, the index AddFace returned for its derived polygon. The
        // dodecahedral cell builder reads it later.
        int[] primalFaceBaseFaces = new int[baseTopology.Faces.Count];
        for (int faceIndex = 0; faceIndex < baseTopology.Faces.Count; faceIndex++)
        {
            primalFaceBaseFaces[faceIndex] = AddFace(
                faces,
                faceLookup,
                BuildCantitruncatedHundredTwentyBaseFaceDecagon(
                    directedEdgeVertices,
                    faceIndex,
                    baseTopology.Faces[faceIndex]));
        }

        Dictionary<VertexCellKey, int> vertexCellFaces =
            new Dictionary<VertexCellKey, int>();
        // The loop index serves both as a tetrahedral cell index and as the vertex-side key. The
        // vertex-cell pass further down reads vertexCellFaces by base vertex.
        for (int vertexIndexInCell = 0;
            vertexIndexInCell < baseTopology.Primal.TetrahedralCells.Count;
            vertexIndexInCell++)
        {
            foreach (int primalFaceIndex in
                     baseTopology.Primal.TetrahedralCells[vertexIndexInCell])
            {
                int faceIndex = AddFace(
                    faces,
                    faceLookup,
                    BuildCantitruncatedHundredTwentyVertexCellHexagon(
                        baseTopology,
                        directedEdgeVertices,
                        vertexIndexInCell,
                        primalFaceIndex));
                // The key is (tetrahedral cell index, primal face), and it must be built in the
                // same order by the cell-face builders that read it.
                vertexCellFaces[
                    new VertexCellKey(vertexIndexInCell, primalFaceIndex)] = faceIndex;
            }
        }

        Dictionary<EdgeCellKey, int> edgeCellFaces =
            new Dictionary<EdgeCellKey, int>();
        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            // Ordered normalizes the pair, so the same edge produces the same key here as in the
            // edge maps built above, whatever order Edges stores it in.
            Vector2Int edge = Ordered(
                baseTopology.Edges[edgeIndex].x,
                baseTopology.Edges[edgeIndex].y);
            // One square is emitted per primal face returned for this edge. The whole array is
            // also passed in, so each builder can see the other entries.
            int[] triangles = ResolvePrimalTriangleForBaseEdge(
                baseTopology,
                edge);
            for (int i = 0; i < triangles.Length; i++)
            {
                int primalFaceIndex = triangles[i];
                int faceIndex = AddFace(
                    faces,
                    faceLookup,
                    BuildCantitruncatedHundredTwentyEdgeCellSquare(
                        baseTopology,
                        directedEdgeVertices,
                        edge,
                        primalFaceIndex,
                        triangles));
                edgeCellFaces[new EdgeCellKey(edge.x, edge.y, primalFaceIndex)] =
                    faceIndex;
            }
        }

        // The around-edge face order is computed once here and cached. The edge-cell pass at the
        // end reuses it instead of sorting again.
        Dictionary<Vector2Int, int[]> orderedFacesByEdge =
            new Dictionary<Vector2Int, int[]>();
        Dictionary<DirectedEdgeKey, int> directedEdgeCellFaces =
            new Dictionary<DirectedEdgeKey, int>();
        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(
                baseTopology.Edges[edgeIndex].x,
                baseTopology.Edges[edgeIndex].y);
            int[] ordered = OrderTriangleFacesAroundEdge(
                edge,
                polygonEdgeToFaces[edge],
                baseTopology.Faces,
                baseTopology.Vertices);
            orderedFacesByEdge[edge] = ordered;
            // Each base edge yields two triangles keyed by direction. (x, y) and (y, x) are
            // distinct keys, so neither overwrites the other.
            directedEdgeCellFaces[new DirectedEdgeKey(edge.x, edge.y)] =
                AddFace(
                    faces,
                    faceLookup,
                    BuildCantitruncatedHundredTwentyDirectedEdgeTriangle(
                        directedEdgeVertices,
                        ordered,
                        edge.x,
                        edge.y));
            directedEdgeCellFaces[new DirectedEdgeKey(edge.y, edge.x)] =
                AddFace(
                    faces,
                    faceLookup,
                    BuildCantitruncatedHundredTwentyDirectedEdgeTriangle(
                        directedEdgeVertices,
                        ordered,
                        edge.y,
                        edge.x));
        }

        // cellVertices and cellFaces grow in lockstep, so entry k of each describes the same cell.
        // The order is: primal-vertex cells, then base-vertex cells, then base-edge cells.
        List<int[]> cellVertices = new List<int[]>(1920);
        List<int[]> cellFaces = new List<int[]>(1920);
        // One cell per primal model vertex. Its face list draws on primalFaceBaseFaces,
        // vertexCellFaces and edgeCellFaces, so all three earlier passes must already have run.
        for (int baseVertex = 0;
            baseVertex < baseTopology.Primal.Model.VertexCount;
            baseVertex++)
        {
            cellVertices.Add(
                BuildCantitruncatedHundredTwentyDodecahedralCellVertices(
                    baseTopology,
                    directedEdgeVertices,
                    baseVertex));
            cellFaces.Add(
                BuildCantitruncatedHundredTwentyDodecahedralCellFaces(
                    baseTopology,
                    primalFaceBaseFaces,
                    vertexCellFaces,
                    edgeCellFaces,
                    baseVertex));
        }

        // Base-vertex cells gather the vertices of every face touching the vertex and the hexagons
        // and triangles recorded for it.
        for (int vertex = 0; vertex < baseTopology.Vertices.Length; vertex++)
        {
            cellVertices.Add(
                BuildCantitruncatedVertexCellVertices(
                    vertexToFaces[vertex],
                    baseTopology.Faces,
                    directedEdgeVertices,
                    vertex));
            cellFaces.Add(
                BuildCantitruncatedHundredTwentyVertexCellFaces(
                    baseTopology,
                    vertexCellFaces,
                    directedEdgeCellFaces,
                    vertex));
        }

        // Edge cells reuse the cached ordering, so edgeToCells and orderedFacesByEdge must both
        // contain every base edge.
        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(
                baseTopology.Edges[edgeIndex].x,
                baseTopology.Edges[edgeIndex].y);
            int[] orderedFaces = orderedFacesByEdge[edge];
            cellVertices.Add(
                BuildCantitruncatedEdgeCellVertices(
                    orderedFaces,
                    directedEdgeVertices,
                    edge));
            cellFaces.Add(
                BuildCantitruncatedEdgeCellFaces(
                    edgeToCells[edge],
                    directedEdgeCellFaces,
                    edgeCellFaces,
                    edge));
        }

        // Normalization only moves positions, so every index recorded above stays valid. The edge
        // list is derived from the emitted polygons, not from the base edges.
        NormalizeVertices(vertices, scale);
        ShapeModel4D model = new ShapeModel4D(
            vertices,
            BuildEdgesFromFaces(faces),
            faces);
        return new H4UniformCellularShape4D(
            "Cantitruncated 120-Cell",
            model,
            cellVertices,
            cellFaces);
    }

    /// <summary>
    /// Vertices are keyed by cell, face and directed edge. Each base face is processed once for
    /// each of its two incident cells, using that cell's centre, so the two sides get separate
    /// vertices. Cells are produced per primal vertex, per base face, per base edge and per base
    /// vertex, in that order.
    /// </summary>
    public static H4UniformCellularShape4D CreateOmnitruncatedHundredTwentyCell(
        float scale = 1f)
    {
        HundredTwentyCellTopology baseTopology = BuildBaseHundredTwentyTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("Omnitruncated 120-Cell");
        }

        Dictionary<Vector2Int, List<int>> polygonEdgeToFaces =
            BuildPolygonEdgeToFaces(baseTopology.Faces);
        Dictionary<Vector2Int, List<int>> edgeToCells =
            BuildHundredTwentyEdgeToCells(baseTopology);
        // Each entry holds the two cells sharing a base face, as x and y. Cell and face centres
        // are precomputed here for the flag placement below.
        Vector2Int[] faceToCells = BuildHundredTwentyFaceToCells(baseTopology);
        List<int>[] vertexToFaces =
            BuildBaseVertexToFaces(baseTopology.Vertices.Length, baseTopology.Faces);
        Vector4[] cellCenters =
            BuildHundredTwentyCellCenters(baseTopology);
        Vector4[] faceCenters = BuildHundredTwentyFaceCenters(
            baseTopology.Vertices,
            baseTopology.Faces);

        // Fixed capacity; the two flag calls per face fill it through the shared vertexIndex
        // cursor.
        Vector4[] vertices = new Vector4[2400 * 6];
        Dictionary<CellFaceDirectedEdgeKey, int> cellFaceToVertex =
            new Dictionary<CellFaceDirectedEdgeKey, int>(vertices.Length);
        int vertexIndex = 0;
        for (int faceIndex = 0; faceIndex < baseTopology.Faces.Count; faceIndex++)
        {
            int[] face = baseTopology.Faces[faceIndex];
            Vector2Int incidentCells = faceToCells[faceIndex];
            // The same face is processed with the x cell and then with the y cell. The cell index
            // is part of the vertex key, so the two sides never share vertices.
            AddOmnitruncatedHundredTwentyFaceFlags(
                    baseTopology.Vertices,
                    faceCenters[faceIndex],
                    cellCenters[incidentCells.x],
                    incidentCells.x,
                    faceIndex,
                    face,
                    vertices,
                    cellFaceToVertex,
                    ref vertexIndex);
            AddOmnitruncatedHundredTwentyFaceFlags(
                    baseTopology.Vertices,
                    faceCenters[faceIndex],
                    cellCenters[incidentCells.y],
                    incidentCells.y,
                    faceIndex,
                    face,
                    vertices,
                    cellFaceToVertex,
                    ref vertexIndex);
        }

        List<int[]> faces = new List<int[]>(17040);
        Dictionary<string, int> faceLookup = new Dictionary<string, int>();
        Dictionary<VertexCellKey, int> vertexCellFaces =
            new Dictionary<VertexCellKey, int>();
        Dictionary<FaceVertexKey, int> faceVertexFaces =
            new Dictionary<FaceVertexKey, int>();
        Dictionary<FaceEdgeKey, int> faceEdgeFaces =
            new Dictionary<FaceEdgeKey, int>();
        for (int faceIndex = 0; faceIndex < baseTopology.Faces.Count; faceIndex++)
        {
            int[] face = baseTopology.Faces[faceIndex];
            Vector2Int incidentCells = faceToCells[faceIndex];
            // In this dictionary the VertexCellKey holds (base face, incident cell). The
            // tetrahedral pass below stores (cell index, primal face) in the separate
            // vertexToCellFaces dictionary.
            vertexCellFaces[
                    new VertexCellKey(faceIndex, incidentCells.x)] =
                AddFace(
                    faces,
                    faceLookup,
                    BuildOmnitruncatedHundredTwentyCellFaceDecagon(
                        cellFaceToVertex,
                        incidentCells.x,
                        faceIndex,
                        face));
            vertexCellFaces[
                    new VertexCellKey(faceIndex, incidentCells.y)] =
                AddFace(
                    faces,
                    faceLookup,
                    BuildOmnitruncatedHundredTwentyCellFaceDecagon(
                        cellFaceToVertex,
                        incidentCells.y,
                        faceIndex,
                        face));
            for (int i = 0; i < face.Length; i++)
            {
                int current = face[i];
                // Adding face.Length before the modulo keeps the index non-negative; for a
                // five-vertex face, i = 0 gives previous = face[4].
                int previous = face[(i + face.Length - 1) % face.Length];
                int next = face[(i + 1) % face.Length];
                // One square per face corner, keyed by (face, corner vertex). The face-cell and
                // vertex-cell builders read it later.
                faceVertexFaces[new FaceVertexKey(faceIndex, current)] =
                    AddFace(
                        faces,
                        faceLookup,
                        BuildOmnitruncatedHundredTwentyFaceVertexSquare(
                            cellFaceToVertex,
                            incidentCells,
                            faceIndex,
                            current,
                            previous,
                            next));
                // Each pass handles only the side current→next, so every side of the face gets
                // exactly one square, keyed by the normalized edge.
                Vector2Int edge = Ordered(current, next);
                faceEdgeFaces[new FaceEdgeKey(faceIndex, edge)] =
                    AddFace(
                        faces,
                        faceLookup,
                        BuildOmnitruncatedHundredTwentyFaceEdgeSquare(
                            cellFaceToVertex,
                            incidentCells,
                            faceIndex,
                            current,
                            next));
            }
        }

        Dictionary<VertexCellKey, int> vertexToCellFaces =
            new Dictionary<VertexCellKey, int>();
        for (int vertexIndexInCell = 0;
            vertexIndexInCell < baseTopology.Primal.TetrahedralCells.Count;
            vertexIndexInCell++)
        {
            foreach (int primalFaceIndex in
                     baseTopology.Primal.TetrahedralCells[vertexIndexInCell])
            {
                int faceIndex = AddFace(
                    faces,
                    faceLookup,
                    BuildOmnitruncatedHundredTwentyCellVertexHexagon(
                        baseTopology,
                        cellFaceToVertex,
                        vertexIndexInCell,
                        primalFaceIndex));
                vertexToCellFaces[
                        new VertexCellKey(vertexIndexInCell, primalFaceIndex)] =
                    faceIndex;
            }
        }

        Dictionary<DirectedEdgeKey, int> directedEdgeCellFaces =
            new Dictionary<DirectedEdgeKey, int>();
        Dictionary<EdgeCellKey, int> edgeCellFaces =
            new Dictionary<EdgeCellKey, int>();
        // The face/cell cycle around each edge is cached here. The edge-cell pass needs it again
        // after all faces exist.
        Dictionary<Vector2Int, Vector2Int[]> orderedFaceCyclesByEdge =
            new Dictionary<Vector2Int, Vector2Int[]>();
        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(
                baseTopology.Edges[edgeIndex].x,
                baseTopology.Edges[edgeIndex].y);
            int[] orderedFaces = OrderTriangleFacesAroundEdge(
                edge,
                polygonEdgeToFaces[edge],
                baseTopology.Faces,
                baseTopology.Vertices);
            // Pairs the faces ordered around the edge with their incident cells from faceToCells,
            // giving a cycle the directed-edge hexagons and edge cells both follow.
            Vector2Int[] orderedFaceCycle =
                BuildOmnitruncatedHundredTwentyEdgeFaceCellCycle(
                    orderedFaces,
                    faceToCells);
            orderedFaceCyclesByEdge[edge] = orderedFaceCycle;
            directedEdgeCellFaces[
                    new DirectedEdgeKey(edge.x, edge.y)] =
                AddFace(
                    faces,
                    faceLookup,
                    BuildOmnitruncatedHundredTwentyDirectedEdgeHexagon(
                        cellFaceToVertex,
                        orderedFaceCycle,
                        edge.x,
                        edge.y));
            directedEdgeCellFaces[
                    new DirectedEdgeKey(edge.y, edge.x)] =
                AddFace(
                    faces,
                    faceLookup,
                    BuildOmnitruncatedHundredTwentyDirectedEdgeHexagon(
                        cellFaceToVertex,
                        orderedFaceCycle,
                        edge.y,
                        edge.x));

            // The edge squares are built in the same pass as the directed hexagons, one per primal
            // face returned for the edge.
            int[] triangles = ResolvePrimalTriangleForBaseEdge(
                baseTopology,
                edge);
            for (int i = 0; i < triangles.Length; i++)
            {
                int primalFaceIndex = triangles[i];
                int faceIndex = AddFace(
                    faces,
                    faceLookup,
                    BuildOmnitruncatedHundredTwentyEdgeCellSquare(
                        baseTopology,
                        cellFaceToVertex,
                        edge,
                        primalFaceIndex,
                        triangles));
                edgeCellFaces[new EdgeCellKey(
                        edge.x,
                        edge.y,
                        primalFaceIndex)] = faceIndex;
            }
        }

        // The two lists stay in lockstep. The order is: primal-vertex cells, face cells, edge
        // cells, vertex cells.
        List<int[]> cellVertices =
            new List<int[]>(2640);
        List<int[]> cellFaces =
            new List<int[]>(2640);
        for (int baseVertex = 0;
            baseVertex < baseTopology.Primal.Model.VertexCount;
            baseVertex++)
        {
            cellVertices.Add(
                BuildOmnitruncatedHundredTwentyDodecahedralCellVertices(
                    baseTopology,
                    cellFaceToVertex,
                    baseVertex));
            cellFaces.Add(
                BuildOmnitruncatedHundredTwentyDodecahedralCellFaces(
                    baseTopology,
                    vertexCellFaces,
                    vertexToCellFaces,
                    edgeCellFaces,
                    baseVertex));
        }

        // Face cells combine the two side decagons with the corner and side squares of the same
        // base face.
        for (int faceIndex = 0; faceIndex < baseTopology.Faces.Count; faceIndex++)
        {
            int[] face = baseTopology.Faces[faceIndex];
            Vector2Int incidentCells = faceToCells[faceIndex];
            cellVertices.Add(
                BuildOmnitruncatedHundredTwentyFaceCellVertices(
                    cellFaceToVertex,
                    face,
                    faceIndex,
                    incidentCells));
            cellFaces.Add(
                BuildOmnitruncatedHundredTwentyFaceCellFaces(
                    face,
                    faceIndex,
                    incidentCells,
                    vertexCellFaces,
                    faceVertexFaces,
                    faceEdgeFaces));
        }

        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(
                baseTopology.Edges[edgeIndex].x,
                baseTopology.Edges[edgeIndex].y);
            cellVertices.Add(
                BuildOmnitruncatedHundredTwentyEdgeCellVertices(
                    cellFaceToVertex,
                    orderedFaceCyclesByEdge[edge],
                    edge));
            // Edge cells read faceEdgeFaces from the face pass as well as the edge-pass
            // dictionaries, so every face pass must finish first.
            cellFaces.Add(
                BuildOmnitruncatedHundredTwentyEdgeCellFaces(
                    polygonEdgeToFaces[edge],
                    edgeToCells[edge],
                    directedEdgeCellFaces,
                    edgeCellFaces,
                    faceEdgeFaces,
                    edge));
        }

        // Vertex cells collect the faces around the base vertex from three dictionaries, and use
        // faceToCells to reach the cell-specific vertices.
        for (int vertex = 0; vertex < baseTopology.Vertices.Length; vertex++)
        {
            cellVertices.Add(
                BuildOmnitruncatedHundredTwentyVertexCellVertices(
                    baseTopology,
                    cellFaceToVertex,
                    faceToCells,
                    vertexToFaces[vertex],
                    vertex));
            cellFaces.Add(
                BuildOmnitruncatedHundredTwentyVertexCellFaces(
                    baseTopology,
                    vertexToFaces[vertex],
                    vertexToCellFaces,
                    directedEdgeCellFaces,
                    faceVertexFaces,
                    vertex));
        }

        // Only positions change here; the indices recorded in cells and faces are unaffected.
        NormalizeVertices(vertices, scale);
        ShapeModel4D model = new ShapeModel4D(
            vertices,
            BuildEdgesFromFaces(faces),
            faces);
        return new H4UniformCellularShape4D(
            "Omnitruncated 120-Cell",
            model,
            cellVertices,
            cellFaces);
    }

    /// <summary>
    /// Gives each base face its own contracted copy of each corner. It then builds the contracted
    /// base faces, triangles per tetrahedral cell and primal face, squares per edge and primal
    /// triangle, and two pentagons per edge, before grouping them into cells.
    /// </summary>
    public static H4UniformCellularShape4D CreateCantellatedHundredTwentyCell(float scale = 1f)
    {
        HundredTwentyCellTopology baseTopology = BuildBaseHundredTwentyTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("Cantellated 120-Cell");
        }

        Dictionary<Vector2Int, List<int>> polygonEdgeToFaces =
            BuildPolygonEdgeToFaces(baseTopology.Faces);
        Dictionary<Vector2Int, List<int>> edgeToCells =
            BuildHundredTwentyEdgeToCells(baseTopology);
        List<int>[] vertexToFaces =
            BuildBaseVertexToFaces(baseTopology.Vertices.Length, baseTopology.Faces);

        // Five slots per face, one per corner, so the count fits only while no face has more than
        // five corners.
        Vector4[] vertices = new Vector4[baseTopology.Faces.Count * 5];
        Dictionary<FaceVertexKey, int> contractedVertices =
            new Dictionary<FaceVertexKey, int>(vertices.Length);
        int vertexIndex = 0;

        for (int faceIndex = 0; faceIndex < baseTopology.Faces.Count; faceIndex++)
        {
            int[] face = baseTopology.Faces[faceIndex];
            Vector4 faceCenter = Vector4.zero;
            for (int i = 0; i < face.Length; i++)
            {
                faceCenter += baseTopology.Vertices[face[i]];
            }

            faceCenter /= Mathf.Max(1, face.Length);
            for (int i = 0; i < face.Length; i++)
            {
                int current = face[i];
                int previous = face[(i + face.Length - 1) % face.Length];
                int next = face[(i + 1) % face.Length];
                // The key is stored before the cursor advances, so it records the slot written
                // just below.
                contractedVertices[new FaceVertexKey(faceIndex, current)] = vertexIndex;
                // The weights 0.56 + 2×0.16 + 0.12 sum to 1, so the result is an affine blend
                // pulled toward both neighbours and the face centre. With current (1,0,0,0),
                // neighbours (0,1,0,0) and (0,0,1,0), and centre at the origin, the result is
                // (0.56, 0.16, 0.16, 0).
                vertices[vertexIndex] =
                    baseTopology.Vertices[current] * 0.560f +
                    (baseTopology.Vertices[previous] +
                     baseTopology.Vertices[next]) * 0.160f +
                    faceCenter * 0.120f;
                vertexIndex++;
            }
        }

        List<int[]> faces = new List<int[]>(9120);
        Dictionary<string, int> faceLookup = new Dictionary<string, int>();
        int[] primalFaceBaseFaces = new int[baseTopology.Faces.Count];
        for (int faceIndex = 0; faceIndex < baseTopology.Faces.Count; faceIndex++)
        {
            // Each base face is rebuilt corner by corner from its own contracted vertices, so the
            // polygon keeps the base face's vertex count and order.
            int[] source = baseTopology.Faces[faceIndex];
            int[] mapped = new int[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                mapped[i] = ResolveFaceVertex(
                    contractedVertices,
                    faceIndex,
                    source[i]);
            }

            primalFaceBaseFaces[faceIndex] = AddFace(
                faces,
                faceLookup,
                mapped);
        }

        // Keyed by (tetrahedral cell index, primal face), as in the cantitruncated build. The
        // dodecahedral and vertex cells read it.
        Dictionary<VertexCellKey, int> vertexCellFaces = new Dictionary<VertexCellKey, int>();
        for (int vertexIndexInCell = 0;
            vertexIndexInCell < baseTopology.Primal.TetrahedralCells.Count;
            vertexIndexInCell++)
        {
            foreach (int primalFaceIndex in
                     baseTopology.Primal.TetrahedralCells[vertexIndexInCell])
            {
                int faceIndex = AddFace(
                    faces,
                    faceLookup,
                    BuildCantellatedHundredTwentyVertexCellTriangle(
                        baseTopology,
                        contractedVertices,
                        vertexIndexInCell,
                        primalFaceIndex));
                vertexCellFaces[new VertexCellKey(vertexIndexInCell, primalFaceIndex)] =
                    faceIndex;
            }
        }

        Dictionary<EdgeCellKey, int> edgeCellFaces = new Dictionary<EdgeCellKey, int>();
        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(
                baseTopology.Edges[edgeIndex].x,
                baseTopology.Edges[edgeIndex].y);
            int[] triangles = ResolvePrimalTriangleForBaseEdge(
                baseTopology,
                edge);
            for (int i = 0; i < triangles.Length; i++)
            {
                int primalFaceIndex = triangles[i];
                int faceIndex = AddFace(
                    faces,
                    faceLookup,
                    BuildCantellatedHundredTwentyEdgeCellSquare(
                        baseTopology,
                        contractedVertices,
                        edge,
                        primalFaceIndex,
                        triangles));
                edgeCellFaces[new EdgeCellKey(edge.x, edge.y, primalFaceIndex)] = faceIndex;
            }
        }

        Dictionary<Vector2Int, int[]> orderedFacesByEdge =
            new Dictionary<Vector2Int, int[]>();
        Dictionary<DirectedEdgeKey, int> directedEdgeCellFaces =
            new Dictionary<DirectedEdgeKey, int>();
        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(
                baseTopology.Edges[edgeIndex].x,
                baseTopology.Edges[edgeIndex].y);
            int[] ordered = OrderTriangleFacesAroundEdge(
                edge,
                polygonEdgeToFaces[edge],
                baseTopology.Faces,
                baseTopology.Vertices);
            orderedFacesByEdge[edge] = ordered;
            // One pentagon per endpoint of each edge, keyed by the direction that starts at that
            // endpoint, with the cached face order around the edge.
            directedEdgeCellFaces[new DirectedEdgeKey(edge.x, edge.y)] =
                AddCantellatedPentagonFace(faces, faceLookup, contractedVertices, ordered, edge.x);
            directedEdgeCellFaces[new DirectedEdgeKey(edge.y, edge.x)] =
                AddCantellatedPentagonFace(faces, faceLookup, contractedVertices, ordered, edge.y);
        }

        // The order is: primal-vertex cells, then base-vertex cells, then base-edge cells,
        // appended to both lists together.
        List<int[]> cellVertices = new List<int[]>(1920);
        List<int[]> cellFaces = new List<int[]>(1920);
        for (int baseVertex = 0; baseVertex < baseTopology.Primal.Model.VertexCount;
             baseVertex++)
        {
            cellVertices.Add(
                BuildCantellatedHundredTwentyDodecahedralCellVertices(
                    baseTopology,
                    contractedVertices,
                    baseVertex));
            cellFaces.Add(
                BuildCantellatedHundredTwentyDodecahedralCellFaces(
                    baseTopology,
                    primalFaceBaseFaces,
                    vertexCellFaces,
                    edgeCellFaces,
                    baseVertex));
        }

        // Vertex cells take their vertices from the contracted copies in every face around the
        // vertex.
        for (int vertex = 0; vertex < baseTopology.Vertices.Length; vertex++)
        {
            cellVertices.Add(
                BuildCantellatedVertexCellVertices(
                    vertexToFaces[vertex],
                    contractedVertices,
                    vertex));
            cellFaces.Add(
                BuildCantellatedHundredTwentyVertexCellFaces(
                    baseTopology,
                    vertexCellFaces,
                    directedEdgeCellFaces,
                    vertex));
        }

        // Edge cells reuse orderedFacesByEdge from the pentagon pass rather than reordering.
        for (int edgeIndex = 0; edgeIndex < baseTopology.Edges.Count; edgeIndex++)
        {
            Vector2Int edge = Ordered(
                baseTopology.Edges[edgeIndex].x,
                baseTopology.Edges[edgeIndex].y);
            int[] orderedFaces = orderedFacesByEdge[edge];
            cellVertices.Add(
                BuildCantellatedEdgeCellVertices(
                    orderedFaces,
                    contractedVertices,
                    edge));
            cellFaces.Add(
                BuildCantellatedEdgeCellFaces(
                    edgeToCells[edge],
                    directedEdgeCellFaces,
                    edgeCellFaces,
                    edge));
        }

        NormalizeVertices(vertices, scale);
        ShapeModel4D model = new ShapeModel4D(vertices, BuildEdgesFromFaces(faces), faces);
        return new H4UniformCellularShape4D(
            "Cantellated 120-Cell",
            model,
            cellVertices,
            cellFaces);
    }



    /// <summary>
    /// Puts two vertices on every base edge, one per direction. It emits a doubled polygon per base
    /// face and a triangle per tetrahedral cell and primal face. Cells come per base vertex and
    /// then per primal vertex, reusing the rectified cell-face builders.
    /// </summary>
    public static H4UniformCellularShape4D CreateTruncatedHundredTwentyCell(float scale = 1f)
    {
        HundredTwentyCellTopology baseTopology = BuildBaseHundredTwentyTopology();
        if (!baseTopology.IsValid)
        {
            return Invalid("Truncated 120-Cell");
        }

        // Exactly two vertices per edge, matching the two AddDirectedTruncationVertex calls made
        // for each edge.
        Vector4[] vertices = new Vector4[baseTopology.Edges.Count * 2];
        Dictionary<DirectedEdgeKey, int> vertexIndices = new Dictionary<DirectedEdgeKey, int>();
        int vertexCursor = 0;
        for (int i = 0; i < baseTopology.Edges.Count; i++)
        {
            Vector2Int edge = baseTopology.Edges[i];
            Vector2Int ordered = Ordered(edge.x, edge.y);
            // Both directions of the normalized edge are added, so DirectedEdgeKey(x, y) and (y,
            // x) each get their own vertex.
            AddDirectedTruncationVertex(baseTopology.Vertices, ordered.x, ordered.y, vertices, vertexIndices, ref vertexCursor);
            AddDirectedTruncationVertex(baseTopology.Vertices, ordered.y, ordered.x, vertices, vertexIndices, ref vertexCursor);
        }

        List<int[]> faces = new List<int[]>(3120);
        Dictionary<string, int> faceLookup = new Dictionary<string, int>();
        int[] primalFaceBaseFaces = new int[baseTopology.Faces.Count];
        for (int i = 0; i < baseTopology.Faces.Count; i++)
        {
            int[] face = baseTopology.Faces[i];
            // Each side a→b contributes the a-side vertex and then the b-side vertex, so a
            // five-vertex face becomes a ten-entry polygon in the same winding.
            int[] mapped = new int[face.Length * 2];
            int cursor = 0;
            for (int j = 0; j < face.Length; j++)
            {
                int a = face[j];
                int b = face[(j + 1) % face.Length];
                mapped[cursor++] = ResolveDirectedVertex(vertexIndices, a, b);
                mapped[cursor++] = ResolveDirectedVertex(vertexIndices, b, a);
            }

            primalFaceBaseFaces[i] = AddFace(faces, faceLookup, mapped);
        }

        Dictionary<VertexCellKey, int> vertexCellFaces = new Dictionary<VertexCellKey, int>();
        for (int vertexIndex = 0; vertexIndex < baseTopology.Primal.TetrahedralCells.Count; vertexIndex++)
        {
            int[] tetrahedralCell = baseTopology.Primal.TetrahedralCells[vertexIndex];
            for (int j = 0; j < tetrahedralCell.Length; j++)
            {
                int primalFaceIndex = tetrahedralCell[j];
                int[] vertexCellFace = BuildTruncatedHundredTwentyVertexTriangle(
                    baseTopology,
                    vertexIndices,
                    vertexIndex,
                    tetrahedralCell,
                    primalFaceIndex);
                int faceIndex = AddFace(faces, faceLookup, vertexCellFace);
                // This key puts the primal face first and the tetrahedral cell second, the reverse
                // of the other factories. Readers of this dictionary must build keys the same way.
                vertexCellFaces[new VertexCellKey(primalFaceIndex, vertexIndex)] = faceIndex;
            }
        }

        List<int[]> cellVertices = new List<int[]>(720);
        List<int[]> cellFaces = new List<int[]>(720);
        for (int i = 0; i < baseTopology.Vertices.Length; i++)
        {
            // The tetrahedral cell list is indexed by base vertex here, so it needs at least as
            // many entries as there are base vertices.
            int[] tetrahedralCell = baseTopology.Primal.TetrahedralCells[i];
            // The cell's vertices are the directed-edge vertices leaving vertex i toward each
            // neighbour in its adjacency set.
            cellVertices.Add(BuildIncidentDirectedVertices(baseTopology.Adjacency[i], vertexIndices, i));
            cellFaces.Add(BuildRectifiedHundredTwentyTetrahedralCellFaces(tetrahedralCell, i, vertexCellFaces));
        }

        // One cell per primal model vertex, whose faces combine the doubled base-face polygons and
        // the triangles.
        for (int i = 0; i < baseTopology.Primal.Model.VertexCount; i++)
        {
            cellVertices.Add(BuildTruncatedHundredTwentyDodecahedralCellVertices(
                baseTopology,
                vertexIndices,
                i));
            cellFaces.Add(BuildRectifiedHundredTwentyDodecahedralCellFaces(
                baseTopology,
                primalFaceBaseFaces,
                vertexCellFaces,
                i));
        }

        // Normalization follows all index work, so the cell and face lists stay valid.
        NormalizeVertices(vertices, scale);
        ShapeModel4D model = new ShapeModel4D(vertices, BuildEdgesFromFaces(faces), faces);
        return new H4UniformCellularShape4D(
            "Truncated 120-Cell",
            model,
            cellVertices,
            cellFaces);
    }

    /// <summary>
    /// Used when the base topology fails. It returns a model with one vertex at the origin, and
    /// null cell lists that callers must handle.
    /// </summary>
    private static H4UniformCellularShape4D Invalid(string name)
    {
        return new H4UniformCellularShape4D(
            name,
            new ShapeModel4D(new[] { Vector4.zero }),
            null,
            null);
    }

    private static ShapeModel4D CreateScaledModel(ShapeModel4D source, float scale)
    {
        // A null source yields an empty model instead of throwing.
        if (source == null)
        {
            return new ShapeModel4D(Array.Empty<Vector4>());
        }

        return CreateScaledModel(
            source.Vertices,
            source.EdgePairs,
            source.FacePolygons,
            scale);
    }

    private static ShapeModel4D CreateScaledModel(
        Vector4[] sourceVertices,
        IEnumerable<Vector2Int> edges,
        IEnumerable<int[]> faces,
        float scale)
    {
        // The array is cloned before scaling, so the source model's vertex array is not mutated; a
        // null array becomes empty.
        Vector4[] source = sourceVertices != null
            ? (Vector4[])sourceVertices.Clone()
            : Array.Empty<Vector4>();
        // The scale is clamped to at least 0.0001: a scale of 0 or −2 both become 0.0001, which
        // avoids collapsed or mirrored output.
        float safeScale = Mathf.Max(0.0001f, scale);
        for (int i = 0; i < source.Length; i++)
        {
            source[i] *= safeScale;
        }

        // Edges and faces are passed through unchanged; only the vertex positions are scaled.
        return new ShapeModel4D(source, edges, faces);
    }

    private static int[] BuildBaseTetrahedralCellFaces(
        Dictionary<TriangleKey, int> faceLookup,
        int[] cell)
    {
        // The four triangles are the four 3-vertex subsets of the cell. The cell must hold at
        // least four vertices, or the indexing throws.
        List<int> result = new List<int>(4)
        {
            ResolveTriangleFace(faceLookup, cell[0], cell[1], cell[2]),
            ResolveTriangleFace(faceLookup, cell[0], cell[1], cell[3]),
            ResolveTriangleFace(faceLookup, cell[0], cell[2], cell[3]),
            ResolveTriangleFace(faceLookup, cell[1], cell[2], cell[3])
        };
        // Sorting makes the result independent of which triangle was resolved first, so equal
        // cells give equal arrays.
        result.Sort();
        return result.ToArray();
    }

    private static int[] BuildBaseHundredTwentyDodecahedralCellVertices(
        HundredTwentyCellTopology baseTopology,
        int primalVertex)
    {
        // The list constructor copies the topology's list, so sorting here leaves the shared
        // VertexToCells entry in its original order.
        List<int> result = new List<int>(baseTopology.Primal.VertexToCells[primalVertex]);
        result.Sort();
        return result.ToArray();
    }

    private static int[] BuildBaseHundredTwentyDodecahedralCellFaces(
        HundredTwentyCellTopology baseTopology,
        int primalVertex)
    {
        List<int> result = new List<int>(12);
        // One face per neighbour, found by the normalized primal edge. The dictionary indexer
        // throws if an edge has no face.
        foreach (int neighbor in baseTopology.Primal.Adjacency[primalVertex])
        {
            result.Add(baseTopology.PrimalEdgeToFace[
                Ordered(primalVertex, neighbor)]);
        }

        result.Sort();
        return result.ToArray();
    }

    private static SixHundredCellTopology BuildBaseSixHundredTopology()
    {
        // The seed model is built at scale 1; only its topology is used here.
        ShapeModel4D model = ShapeModelFactory4D.CreateLegacySixHundredCellSeedModel(1f);
        if (model == null || !model.IsValid())
        {
            // A missing or invalid seed returns the shared Invalid topology without building
            // anything.
            return SixHundredCellTopology.Invalid;
        }

        // Cells and adjacency are derived from the edge pairs alone; no face data from the seed is
        // used.
        List<int[]> tetrahedralCells =
            BuildTetrahedralCellsFromEdges(model.VertexCount, model.EdgePairs);
        HashSet<int>[] adjacency = BuildAdjacency(
            model.VertexCount,
            model.EdgePairs);
        // Inverse index from each vertex to the cells containing it. The 20 is only a capacity
        // hint.
        List<int>[] vertexToCells = new List<int>[model.VertexCount];
        for (int i = 0; i < vertexToCells.Length; i++)
        {
            vertexToCells[i] = new List<int>(20);
        }

        // Cells are visited in ascending order, so every per-vertex list ends up sorted by cell
        // index.
        for (int i = 0; i < tetrahedralCells.Count; i++)
        {
            int[] cell = tetrahedralCells[i];
            for (int j = 0; j < cell.Length; j++)
            {
                vertexToCells[cell[j]].Add(i);
            }
        }

        // The edge pairs are copied into a new list before being stored in the topology.
        return new SixHundredCellTopology(
            model,
            new List<Vector2Int>(model.EdgePairs),
            tetrahedralCells,
            adjacency,
            vertexToCells);
    }
}
