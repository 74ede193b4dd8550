/*
 * Builds regular star polychora as RegularStarPolychoronShape4D values from the vertices of the
 * unit-scale model that ShapeModelFactory4D.CreateSixHundredCell returns, and checks each one
 * against fixed incidence counts. Edges come from that model's own edge list or from the all-pairs
 * squared-distance class whose size and per-vertex degree match a target. Faces are found as
 * triangles or as flat, chordless, equal-sided pentagons in that edge graph, and cells as vertex
 * neighbourhoods, distance shells or tetrahedral 4-cliques. Three shapes are built by CreateDual
 * from another shape here, which swaps vertices with cells and edges with faces. Apart from one
 * early fallback in CreateGrandSixHundredCell, each public factory returns through
 * ValidateExpectedProfile, which throws InvalidOperationException at the first mismatch. Scale is
 * applied only to the final coordinates, because every distance test assumes unit-scale vertices.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Incidence-aware regular 4D star/polychoron descriptors for exact
/// Schlafli/Hess naming.
/// </summary>
public static class RegularStarPolychoronIncidence4D
{
    /// <summary>
    /// Each cell is one vertex's edge neighbourhood in the base model's own edge list. With 720
    /// edges spread evenly over 120 vertices, every vertex has degree 1440 / 120 = 12, so each cell
    /// has 12 vertices and the 20 triangles among them. Scale only multiplies the final
    /// coordinates. Validation compares edge lengths only with each other, so any scale passes it.
    /// </summary>
    public static RegularStarPolychoronShape4D CreateIcosahedralHundredTwentyCell(float scale = 1f)
    {
        // Building and validating in one expression means a bad base model surfaces as an
        // InvalidOperationException here rather than as a partly filled shape.
        return ValidateExpectedProfile(
            CreateIcosahedralCellShape(
                "Icosahedral 120-Cell",
                StarEdgeArrangement.ConvexSixHundred,
                scale),
            new RegularStarIncidenceExpectation(
                "Icosahedral 120-Cell",
                vertices: 120,
                edges: 720,
                faces: 1200,
                cells: 120,
                faceVertices: 3,
                cellVertices: 12,
                cellFaces: 20));
    }

    /// <summary>
    /// Dual of the icosahedral shape built at unit scale, so the counts swap. Its 120 cells become
    /// vertices, its 1200 triangles become edges, its 720 edges become faces and its 120 vertices
    /// become cells. A face gets one vertex per cell around a primal edge (5 expected), and a cell
    /// gets one face per primal edge at that vertex (12).
    /// </summary>
    public static RegularStarPolychoronShape4D CreateSmallStellatedHundredTwentyCell(float scale = 1f)
    {
        return ValidateExpectedProfile(
            CreateDual(
                "Small Stellated 120-Cell",
                CreateIcosahedralHundredTwentyCell(1f),
                scale),
            new RegularStarIncidenceExpectation(
                "Small Stellated 120-Cell",
                vertices: 120,
                edges: 1200,
                faces: 720,
                cells: 120,
                faceVertices: 5,
                cellVertices: 12,
                cellFaces: 12));
    }

    /// <summary>
    /// Pentagonal faces are searched in the base edge list. Each cell is the set of vertices on the
    /// given squared-distance shell around one vertex, together with every pentagon lying wholly
    /// inside that set.
    /// </summary>
    public static RegularStarPolychoronShape4D CreateGreatHundredTwentyCell(float scale = 1f)
    {
        // The cell shell has distance^2 = 1 / phi^2.
        return ValidateExpectedProfile(
            CreatePentagonalCellShape(
                "Great 120-Cell",
                StarEdgeArrangement.ConvexSixHundred,
                InvPhiSquared(),
                scale),
            new RegularStarIncidenceExpectation(
                "Great 120-Cell",
                vertices: 120,
                edges: 720,
                faces: 720,
                cells: 120,
                faceVertices: 5,
                cellVertices: 12,
                cellFaces: 12));
    }

    /// <summary>
    /// Uses the same edges and pentagons as the great shape, but a shell at squared distance 1,
    /// which the expectation requires to hold 20 vertices per cell.
    /// </summary>
    public static RegularStarPolychoronShape4D CreateGrandHundredTwentyCell(float scale = 1f)
    {
        return ValidateExpectedProfile(
            CreatePentagonalCellShape(
                "Grand 120-Cell",
                StarEdgeArrangement.ConvexSixHundred,
                1f,
                scale),
            new RegularStarIncidenceExpectation(
                "Grand 120-Cell",
                vertices: 120,
                edges: 720,
                faces: 720,
                cells: 120,
                faceVertices: 5,
                cellVertices: 20,
                cellFaces: 12));
    }

    /// <summary>
    /// Swaps in the distance class nearest 1 + phi (about 2.618) as edges, preferring the longest
    /// class on ties. It keeps the shell at squared distance 1, so only the edge graph, and hence
    /// the pentagons found, differ from the grand shape.
    /// </summary>
    public static RegularStarPolychoronShape4D CreateGreatStellatedHundredTwentyCell(float scale = 1f)
    {
        return ValidateExpectedProfile(
            CreatePentagonalCellShape(
                "Great Stellated 120-Cell",
                StarEdgeArrangement.GrandSixHundred,
                1f,
                scale),
            new RegularStarIncidenceExpectation(
                "Great Stellated 120-Cell",
                vertices: 120,
                edges: 720,
                faces: 720,
                cells: 120,
                faceVertices: 5,
                cellVertices: 20,
                cellFaces: 12));
    }

    /// <summary>
    /// Same grand edge graph, but with a shell at squared distance 1 + 1/phi^2, about 1.382, which
    /// the expectation requires to give 12-vertex cells.
    /// </summary>
    public static RegularStarPolychoronShape4D CreateGrandStellatedHundredTwentyCell(float scale = 1f)
    {
        return ValidateExpectedProfile(
            CreatePentagonalCellShape(
                "Grand Stellated 120-Cell",
                StarEdgeArrangement.GrandSixHundred,
                1f + InvPhiSquared(),
                scale),
            new RegularStarIncidenceExpectation(
                "Grand Stellated 120-Cell",
                vertices: 120,
                edges: 720,
                faces: 720,
                cells: 120,
                faceVertices: 5,
                cellVertices: 12,
                cellFaces: 12));
    }

    /// <summary>
    /// Icosahedral neighbourhood cells on the grand edge graph. The neighbourhoods have 12 vertices
    /// only if the chosen class has degree 1440 / 120 = 12, which BuildDistanceClassEdges requires
    /// of any class it accepts.
    /// </summary>
    public static RegularStarPolychoronShape4D CreateGreatIcosahedralHundredTwentyCell(float scale = 1f)
    {
        return ValidateExpectedProfile(
            CreateIcosahedralCellShape(
                "Great Icosahedral 120-Cell",
                StarEdgeArrangement.GrandSixHundred,
                scale),
            new RegularStarIncidenceExpectation(
                "Great Icosahedral 120-Cell",
                vertices: 120,
                edges: 720,
                faces: 1200,
                cells: 120,
                faceVertices: 3,
                cellVertices: 12,
                cellFaces: 20));
    }

    /// <summary>
    /// Dual of the great icosahedral shape. As with the small stellated shape, its 1200 triangles
    /// become 1200 edges and its 720 edges become pentagonal faces.
    /// </summary>
    public static RegularStarPolychoronShape4D CreateGreatGrandHundredTwentyCell(float scale = 1f)
    {
        return ValidateExpectedProfile(
            CreateDual(
                "Great Grand 120-Cell",
                CreateGreatIcosahedralHundredTwentyCell(1f),
                scale),
            new RegularStarIncidenceExpectation(
                "Great Grand 120-Cell",
                vertices: 120,
                edges: 1200,
                faces: 720,
                cells: 120,
                faceVertices: 5,
                cellVertices: 12,
                cellFaces: 12));
    }

    /// <summary>
    /// Uses the grand edge graph with triangles and tetrahedra found as 3- and 4-cliques. With
    /// every vertex of degree 12, 720 edges yield 1200 triangles and 600 tetrahedra when the graph
    /// has the expected shape; the expectation checks exactly those counts.
    /// </summary>
    public static RegularStarPolychoronShape4D CreateGrandSixHundredCell(float scale = 1f)
    {
        ShapeModel4D primal = ShapeModelFactory4D.CreateSixHundredCell(1f);
        // This early return skips validation and yields a placeholder with a single vertex and no
        // cells. The dual factory below does validate it, and would throw, because one vertex
        // cannot meet its counts.
        if (primal == null || !primal.IsValid())
        {
            return new RegularStarPolychoronShape4D(
                "Grand 600-Cell",
                new ShapeModel4D(new[] { Vector4.zero }, null, null, null),
                null,
                null);
        }

        // The copy is a new array, so sorting edges or scaling later never writes into the base
        // model's vertex storage.
        Vector4[] vertices = CloneVertices(primal.Vertices);
        List<Vector2Int> edges = BuildStarEdges(
            vertices,
            StarEdgeArrangement.GrandSixHundred,
            primal.EdgePairs);
        // Faces and cells are both built from the same edge list, so every triangle of a
        // tetrahedron is already among the faces when it is looked up.
        List<int[]> faces = BuildTriangleFacesFromEdges(vertices.Length, edges);
        List<int[]> cells = BuildTetrahedralCellsFromEdges(vertices.Length, edges);
        // The lookup keys triangles by their sorted vertex triple, so a cell can find its face in
        // any vertex order.
        Dictionary<TriangleKey, int> triangleLookup = BuildTriangleFaceLookup(faces);
        List<int[]> cellFaces = new List<int[]>(cells.Count);
        for (int i = 0; i < cells.Count; i++)
        {
            // The four faces of each tetrahedron are the four ways to drop one of its vertices;
            // see ResolveTetrahedralCellFaces.
            cellFaces.Add(ResolveTetrahedralCellFaces(cells[i], triangleLookup));
        }

        return ValidateExpectedProfile(
            new RegularStarPolychoronShape4D(
                "Grand 600-Cell",
                new ShapeModel4D(ScaleVertices(vertices, scale), edges, faces, null),
                cells,
                cellFaces),
            new RegularStarIncidenceExpectation(
                "Grand 600-Cell",
                vertices: 120,
                edges: 720,
                faces: 1200,
                cells: 600,
                faceVertices: 3,
                cellVertices: 4,
                cellFaces: 4));
    }

    /// <summary>
    /// Dual of the grand 600-cell: its 600 tetrahedra become vertices, its 1200 triangles edges,
    /// its 720 edges faces and its 120 vertices cells. Each cell collects the 20 tetrahedra meeting
    /// at a vertex, and each face the 5 tetrahedra around an edge.
    /// </summary>
    public static RegularStarPolychoronShape4D CreateGreatGrandStellatedHundredTwentyCell(float scale = 1f)
    {
        return ValidateExpectedProfile(
            CreateDual(
                "Great Grand Stellated 120-Cell",
                CreateGrandSixHundredCell(1f),
                scale),
            new RegularStarIncidenceExpectation(
                "Great Grand Stellated 120-Cell",
                vertices: 600,
                edges: 1200,
                faces: 720,
                cells: 120,
                faceVertices: 5,
                cellVertices: 20,
                cellFaces: 12));
    }

    /// <summary>
    /// Shared by the two icosahedral factories, which differ only in edge arrangement. Every vertex
    /// yields exactly one cell, namely its sorted neighbour list, with no deduplication, so the
    /// cell count always equals the vertex count.
    /// </summary>
    private static RegularStarPolychoronShape4D CreateIcosahedralCellShape(
        string name,
        StarEdgeArrangement arrangement,
        float scale)
    {
        ShapeModel4D primal = ShapeModelFactory4D.CreateSixHundredCell(1f);
        // A missing or invalid base model yields a one-vertex placeholder, which the caller's
        // validation rejects with an exception.
        if (primal == null || !primal.IsValid())
        {
            return new RegularStarPolychoronShape4D(
                name,
                new ShapeModel4D(new[] { Vector4.zero }, null, null, null),
                null,
                null);
        }

        Vector4[] vertices = CloneVertices(primal.Vertices);
        List<Vector2Int> edges = BuildStarEdges(vertices, arrangement, primal.EdgePairs);
        List<int[]> faces = BuildTriangleFacesFromEdges(vertices.Length, edges);
        Dictionary<TriangleKey, int> triangleLookup = BuildTriangleFaceLookup(faces);
        // Adjacency uses the same edges as the triangles, so any triangle found among a vertex's
        // neighbours is present in the lookup.
        HashSet<int>[] adjacency = BuildAdjacency(vertices.Length, edges);
        List<int[]> cells = new List<int[]>(vertices.Length);
        List<int[]> cellFaces = new List<int[]>(vertices.Length);
        for (int index = 0; index < vertices.Length; index++)
        {
            // Sorting keeps the triple search in ResolveIcosahedralCellFaces ascending and keeps
            // cell vertex lists deterministic.
            int[] neighbors = SortedNeighbors(adjacency[index]);
            int[] cellFaceIndices = ResolveIcosahedralCellFaces(neighbors, adjacency, triangleLookup);
            cells.Add(neighbors);
            cellFaces.Add(cellFaceIndices);
        }

        return new RegularStarPolychoronShape4D(
            name,
            new ShapeModel4D(ScaleVertices(vertices, scale), edges, faces, null),
            cells,
            cellFaces);
    }

    /// <summary>
    /// Shared by the four pentagonal-face factories. Cells come from a distance shell rather than
    /// from edges, so the same edge graph can give different cells under different shell distances.
    /// </summary>
    private static RegularStarPolychoronShape4D CreatePentagonalCellShape(
        string name,
        StarEdgeArrangement arrangement,
        float cellShellDistanceSquared,
        float scale)
    {
        ShapeModel4D primal = ShapeModelFactory4D.CreateSixHundredCell(1f);
        if (primal == null || !primal.IsValid())
        {
            return new RegularStarPolychoronShape4D(
                name,
                new ShapeModel4D(new[] { Vector4.zero }, null, null, null),
                null,
                null);
        }

        Vector4[] vertices = CloneVertices(primal.Vertices);
        List<Vector2Int> edges = BuildStarEdges(vertices, arrangement, primal.EdgePairs);
        // Faces must exist before cells, because a cell is defined here as a shell vertex set plus
        // every face wholly inside it.
        List<int[]> faces = BuildPlanarPentagonalFacesFromEdges(vertices, edges);
        // The shell distance is compared on unscaled vertices, which is why scaling waits until
        // the model is assembled.
        BuildDistanceShellCells(
            vertices,
            faces,
            cellShellDistanceSquared,
            out List<int[]> cells,
            out List<int[]> cellFaces);

        return new RegularStarPolychoronShape4D(
            name,
            new ShapeModel4D(ScaleVertices(vertices, scale), edges, faces, null),
            cells,
            cellFaces);
    }

    /// <summary>
    /// One incident cell and its angle around a primal edge, used to sort the vertices of a dual
    /// face into a ring.
    /// </summary>
    private readonly struct DualSortEntry
    {
        public readonly int index;
        /// <summary>
        /// Result of Mathf.Atan2, so it lies in (-pi, pi]; sorting by it gives one turn around the
        /// edge.
        /// </summary>
        public readonly float angle;

        public DualSortEntry(int index, float angle)
        {
            this.index = index;
            this.angle = angle;
        }
    }

    /// <summary>
    /// Counts a generated shape must meet: totals for each element kind, plus the exact vertex
    /// count of every face and the exact vertex and face counts of every cell.
    /// </summary>
    private readonly struct RegularStarIncidenceExpectation
    {
        public readonly string name;
        public readonly int vertices;
        public readonly int edges;
        public readonly int faces;
        public readonly int cells;
        public readonly int faceVertices;
        public readonly int cellVertices;
        public readonly int cellFaces;

        public RegularStarIncidenceExpectation(
            string name,
            int vertices,
            int edges,
            int faces,
            int cells,
            int faceVertices,
            int cellVertices,
            int cellFaces)
        {
            this.name = name;
            this.vertices = vertices;
            this.edges = edges;
            this.faces = faces;
            this.cells = cells;
            this.faceVertices = faceVertices;
            this.cellVertices = cellVertices;
            this.cellFaces = cellFaces;
        }
    }

    /// <summary>
    /// Runs checks from cheap totals to full incidence and throws at the first failure. The name in
    /// each message identifies which factory failed. Returns the same shape instance so a factory
    /// can return the call directly.
    /// </summary>
    private static RegularStarPolychoronShape4D ValidateExpectedProfile(
        RegularStarPolychoronShape4D shape,
        RegularStarIncidenceExpectation expected)
    {
        Require(shape != null, expected.name + " regular-star generator returned no shape.");
        // Checked before any count is read, because every later check dereferences shape.Model.
        Require(shape.Model != null && shape.Model.IsValid(), expected.name + " regular-star generator returned an invalid model.");
        Require(shape.Model.VertexCount == expected.vertices, expected.name + " generated unexpected vertex count.");
        Require(shape.Model.EdgeCount == expected.edges, expected.name + " generated unexpected edge count.");
        Require(shape.Model.FaceCount == expected.faces, expected.name + " generated unexpected face count.");
        Require(shape.CellCount == expected.cells, expected.name + " generated unexpected cell count.");
        // Both per-cell lists must hold one entry per cell before ValidateCellProfiles indexes
        // them in parallel.
        Require(
            shape.CellVertexIndices.Count == expected.cells,
            expected.name + " should retain one vertex list per cell.");
        Require(
            shape.CellFaceIndices.Count == expected.cells,
            expected.name + " should retain one face list per cell.");

        // Derived incidence is checked last, because its symmetry test indexes neighbour buckets
        // and needs cell counts and ranges confirmed first.
        ValidateUniqueEdges(shape, expected);
        ValidateFaceProfiles(shape, expected);
        ValidateCellProfiles(shape, expected);
        ValidateDerivedIncidence(shape, expected);
        return shape;
    }

    /// <summary>
    /// Edges are normalised so (5,2) and (2,5) collide. All squared lengths must stay within 0.015
    /// of the first edge's squared length, which makes the check independent of scale.
    /// </summary>
    private static void ValidateUniqueEdges(
        RegularStarPolychoronShape4D shape,
        RegularStarIncidenceExpectation expected)
    {
        HashSet<Vector2Int> unique = new HashSet<Vector2Int>();
        // A value of -1 marks that no reference length has been taken yet; squared lengths are
        // never negative.
        float edgeLength = -1f;
        for (int i = 0; i < shape.Model.EdgePairs.Count; i++)
        {
            Vector2Int edge = Ordered(shape.Model.EdgePairs[i].x, shape.Model.EdgePairs[i].y);
            Require(edge.x >= 0 && edge.y >= 0 &&
                    edge.x < shape.Model.VertexCount && edge.y < shape.Model.VertexCount &&
                    edge.x != edge.y,
                expected.name + " edge index should stay in range.");
            Require(unique.Add(edge), expected.name + " should not contain duplicate rendered edges.");

            float length = (shape.Model.Vertices[edge.x] - shape.Model.Vertices[edge.y]).sqrMagnitude;
            // Rejects pairs whose endpoints coincide within a squared length of 0.0001.
            Require(length > 0.0001f, expected.name + " should not contain zero-length rendered edges.");
            if (edgeLength < 0f)
            {
                edgeLength = length;
            }
            else
            {
                Require(
                    Mathf.Abs(length - edgeLength) <= 0.015f,
                    expected.name + " should keep a single regular edge-length class.");
            }
        }
    }

    /// <summary>
    /// Checks that every face has exactly the expected vertex count, indices in range with no
    /// repeats, and a vertex set no other face shares, whatever its order.
    /// </summary>
    private static void ValidateFaceProfiles(
        RegularStarPolychoronShape4D shape,
        RegularStarIncidenceExpectation expected)
    {
        HashSet<string> faceSets = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < shape.Model.FacePolygons.Count; i++)
        {
            int[] face = shape.Model.FacePolygons[i];
            Require(face != null && face.Length == expected.faceVertices,
                expected.name + " should have the expected face vertex count.");
            ValidateUniqueRange(face, 0, shape.Model.VertexCount, expected.name + " face vertices");
            // SetKey sorts a copy, so pentagon (3,1,4,0,2) and (0,1,2,3,4) map to the same key and
            // count as a duplicate.
            Require(faceSets.Add(SetKey(face)),
                expected.name + " should not contain duplicate face vertex sets.");
        }
    }

    /// <summary>
    /// Per cell: exact vertex and face counts, with vertex indices in range of the model's vertices
    /// and face indices in range of its faces.
    /// </summary>
    private static void ValidateCellProfiles(
        RegularStarPolychoronShape4D shape,
        RegularStarIncidenceExpectation expected)
    {
        for (int i = 0; i < shape.CellCount; i++)
        {
            int[] vertices = shape.CellVertexIndices[i];
            int[] faces = shape.CellFaceIndices[i];
            Require(vertices != null && vertices.Length == expected.cellVertices,
                expected.name + " should have the expected cell vertex count.");
            Require(faces != null && faces.Length == expected.cellFaces,
                expected.name + " should have the expected cell face count.");
            ValidateUniqueRange(vertices, 0, shape.Model.VertexCount, expected.name + " cell vertices");
            ValidateUniqueRange(faces, 0, shape.Model.FaceCount, expected.name + " cell faces");
        }
    }

    /// <summary>
    /// Reads the incidence buckets exposed by the shape itself. It requires one bucket per face,
    /// edge and cell, every face shared by exactly two cells, no orphan edges, and symmetric
    /// neighbour links between cells.
    /// </summary>
    private static void ValidateDerivedIncidence(
        RegularStarPolychoronShape4D shape,
        RegularStarIncidenceExpectation expected)
    {
        Require(
            shape.FaceCellIndices.Count == expected.faces,
            expected.name + " should expose one face-cell bucket per face.");
        Require(
            shape.EdgeCellIndices.Count == expected.edges,
            expected.name + " should expose one edge-cell bucket per edge.");
        Require(
            shape.FaceAdjacentCellIndices.Count == expected.cells,
            expected.name + " should expose one adjacency bucket per cell.");
        Require(
            shape.Incidence.IsClosedOnFaces,
            expected.name + " should close every face between exactly two cells.");
        Require(shape.Incidence.boundaryFaceCount == 0, expected.name + " should not report boundary faces.");
        Require(shape.Incidence.interiorFaceCount == expected.faces, expected.name + " should classify every face as interior.");
        Require(shape.Incidence.minEdgeCellCount > 0, expected.name + " should not contain orphan rendered edges.");
        Require(shape.Incidence.maxFaceAdjacentCellCount > 0, expected.name + " should expose face-adjacent cells.");

        for (int i = 0; i < shape.FaceCellIndices.Count; i++)
        {
            ValidateUniqueRange(
                shape.FaceCellIndices[i],
                0,
                expected.cells,
                expected.name + " face-cell incidence");
        }

        for (int i = 0; i < shape.EdgeCellIndices.Count; i++)
        {
            ValidateUniqueRange(
                shape.EdgeCellIndices[i],
                0,
                expected.cells,
                expected.name + " edge-cell incidence");
        }

        for (int i = 0; i < shape.FaceAdjacentCellIndices.Count; i++)
        {
            int[] neighbors = shape.FaceAdjacentCellIndices[i];
            // The range check runs before the loop, so neighbors is non-null and each neighbour is
            // below the cell count, which makes FaceAdjacentCellIndices[neighbor] a valid index.
            ValidateUniqueRange(
                neighbors,
                0,
                expected.cells,
                expected.name + " face-adjacent cell incidence");
            for (int j = 0; neighbors != null && j < neighbors.Length; j++)
            {
                int neighbor = neighbors[j];
                Require(neighbor != i, expected.name + " should not include self-neighbor cell links.");
                // If cell i lists cell j, then cell j must list cell i.
                Require(
                    Contains(shape.FaceAdjacentCellIndices[neighbor], i),
                    expected.name + " face adjacency should be symmetric.");
            }
        }
    }

    /// <summary>
    /// Throws when values is null, any entry falls outside [minInclusive, maxExclusive), or an
    /// entry repeats. An empty array passes.
    /// </summary>
    private static void ValidateUniqueRange(int[] values, int minInclusive, int maxExclusive, string label)
    {
        Require(values != null, label + " should not be null.");
        HashSet<int> unique = new HashSet<int>();
        for (int i = 0; i < values.Length; i++)
        {
            int value = values[i];
            Require(value >= minInclusive && value < maxExclusive,
                label + " entry should stay in range.");
            Require(unique.Add(value), label + " entries should be unique.");
        }
    }

    /// <summary>
    /// Linear scan; a null array contains nothing.
    /// </summary>
    private static bool Contains(int[] values, int target)
    {
        if (values == null)
        {
            return false;
        }

        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] == target)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sorting a clone leaves the caller's face order intact. For example, {4,0,2} gives the key
    /// "0,2,4".
    /// </summary>
    private static string SetKey(int[] values)
    {
        int[] copy = (int[])values.Clone();
        Array.Sort(copy);
        return string.Join(",", copy);
    }

    /// <summary>
    /// Every validation failure ends here as an InvalidOperationException carrying the message.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Builds the dual from cells. Each primal cell becomes a dual vertex at its normalised
    /// centroid, and each primal face becomes a dual edge joining its two cells. Each primal edge
    /// becomes a dual face ringing the cells that contain it, and each primal vertex becomes a dual
    /// cell made of the cells at that vertex. Dual faces are numbered in primal edge order, which
    /// the cell step looks up through dualFaceIndexByPrimalEdge.
    /// </summary>
    private static RegularStarPolychoronShape4D CreateDual(
        string name,
        RegularStarPolychoronShape4D primal,
        float scale)
    {
        // A null or cell-less primal, such as the one-vertex placeholder, yields another
        // placeholder, which the caller's validation then rejects.
        if (primal == null || primal.Model == null || primal.CellCount == 0)
        {
            return new RegularStarPolychoronShape4D(
                name,
                new ShapeModel4D(new[] { Vector4.zero }, null, null, null),
                null,
                null);
        }

        Vector4[] dualVertices = CreateDualVertices(primal, scale);
        Dictionary<int, List<int>> faceToCells = BuildPrimalFaceToCellMap(primal);
        Dictionary<Vector2Int, List<int>> edgeToCells = BuildPrimalEdgeToCellMap(primal);
        Dictionary<Vector2Int, int> dualFaceIndexByPrimalEdge = new Dictionary<Vector2Int, int>();

        List<Vector2Int> dualEdges = new List<Vector2Int>(primal.Model.FaceCount);
        for (int faceIndex = 0; faceIndex < primal.Model.FacePolygons.Count; faceIndex++)
        {
            // A face not shared by exactly two cells has no single dual edge, so it stops
            // construction rather than dropping the edge.
            if (!faceToCells.TryGetValue(faceIndex, out List<int> incidentCells) ||
                incidentCells.Count != 2)
            {
                throw new InvalidOperationException(name + " dual references a primal face without exactly two incident cells.");
            }

            // Dual edges keep the primal face order, so dual edge k comes from primal face k.
            dualEdges.Add(Ordered(incidentCells[0], incidentCells[1]));
        }

        HashSet<Vector2Int> dualEdgeSet = BuildEdgeSet(dualEdges);
        List<int[]> dualFaces = new List<int[]>(primal.Model.EdgeCount);
        for (int edgeIndex = 0; edgeIndex < primal.Model.EdgePairs.Count; edgeIndex++)
        {
            Vector2Int primalEdge = Ordered(primal.Model.EdgePairs[edgeIndex].x, primal.Model.EdgePairs[edgeIndex].y);
            // At least three cells must surround a primal edge for the dual face to be a polygon;
            // fewer stop construction.
            if (!edgeToCells.TryGetValue(primalEdge, out List<int> incidentCells) ||
                incidentCells.Count < 3)
            {
                throw new InvalidOperationException(name + " dual references a primal edge without a face orbit.");
            }

            // Recorded before Add, so the stored value is the new face's index.
            dualFaceIndexByPrimalEdge[primalEdge] = dualFaces.Count;
            // Angle sorting gives a ring, and OrderAlongDualEdges then reorders it so consecutive
            // vertices are joined by dual edges where possible. For a star face, the angle order
            // and the edge order can differ.
            dualFaces.Add(OrderAlongDualEdges(
                OrderDualFaceAroundPrimalEdge(
                    primalEdge,
                    incidentCells,
                    primal.Model.Vertices,
                    dualVertices),
                dualEdgeSet));
        }

        // Each neighbour of a primal vertex gives one primal edge, and so one dual face for that
        // vertex's cell. This is why the cell face count equals the primal vertex degree.
        HashSet<int>[] primalVertexAdjacency = BuildAdjacency(primal.Model.VertexCount, primal.Model.EdgePairs);
        List<int[]> dualCellVertices = new List<int[]>(primal.Model.VertexCount);
        List<int[]> dualCellFaces = new List<int[]>(primal.Model.VertexCount);
        for (int vertex = 0; vertex < primal.Model.VertexCount; vertex++)
        {
            dualCellVertices.Add(ResolvePrimalVertexIncidentCells(vertex, primal));

            List<int> dualFaceIndices = new List<int>(primalVertexAdjacency[vertex].Count);
            foreach (int neighbor in primalVertexAdjacency[vertex])
            {
                dualFaceIndices.Add(dualFaceIndexByPrimalEdge[Ordered(vertex, neighbor)]);
            }
            // Sorted so each dual cell's face list is independent of HashSet enumeration order.
            dualFaceIndices.Sort();
            dualCellFaces.Add(dualFaceIndices.ToArray());
        }

        return new RegularStarPolychoronShape4D(
            name,
            new ShapeModel4D(dualVertices, dualEdges, dualFaces, null),
            dualCellVertices,
            dualCellFaces);
    }

    /// <summary>
    /// Greedy walk: it starts at ring[0], then repeatedly takes the first remaining vertex joined
    /// to the previous one by a dual edge. If a step finds none, the input angle order is returned
    /// unchanged. The step from the last vertex back to the first is not tested.
    /// </summary>
    private static int[] OrderAlongDualEdges(int[] ring, HashSet<Vector2Int> edgeSet)
    {
        List<int> remaining = new List<int>(ring);
        int[] result = new int[ring.Length];
        for (int i = 0; i < ring.Length; i++)
        {
            // The first slot always takes ring[0]. Later slots search only the vertices not yet
            // placed.
            int next = i == 0 ? 0 : remaining.FindIndex(v => edgeSet.Contains(Ordered(result[i - 1], v)));
            if (next < 0)
            {
                return ring;
            }

            result[i] = remaining[next];
            remaining.RemoveAt(next);
        }

        return result;
    }

    /// <summary>
    /// Each dual vertex is the direction of its cell's vertex sum, scaled to length safeScale. A
    /// cell whose vertices sum to near zero gets the zero vector from SafeNormalize.
    /// </summary>
    private static Vector4[] CreateDualVertices(RegularStarPolychoronShape4D primal, float scale)
    {
        // Same clamp as ScaleVertices: a scale of 0 or -2 becomes 0.0001.
        float safeScale = Mathf.Max(0.0001f, scale);
        Vector4[] dualVertices = new Vector4[primal.CellCount];
        for (int i = 0; i < primal.CellCount; i++)
        {
            Vector4 sum = Vector4.zero;
            int[] cellVertices = primal.CellVertexIndices[i];
            for (int j = 0; j < cellVertices.Length; j++)
            {
                sum += primal.Model.Vertices[cellVertices[j]];
            }

            dualVertices[i] = SafeNormalize(sum) * safeScale;
        }

        return dualVertices;
    }

    /// <summary>
    /// Inverts each cell's face list. A face listed by two cells ends with both cell indices, and
    /// CreateDual requires exactly two.
    /// </summary>
    private static Dictionary<int, List<int>> BuildPrimalFaceToCellMap(
        RegularStarPolychoronShape4D primal)
    {
        Dictionary<int, List<int>> faceToCells = new Dictionary<int, List<int>>();
        for (int cellIndex = 0; cellIndex < primal.CellFaceIndices.Count; cellIndex++)
        {
            int[] cellFaces = primal.CellFaceIndices[cellIndex];
            for (int i = 0; i < cellFaces.Length; i++)
            {
                int faceIndex = cellFaces[i];
                if (!faceToCells.TryGetValue(faceIndex, out List<int> incidentCells))
                {
                    incidentCells = new List<int>(2);
                    faceToCells[faceIndex] = incidentCells;
                }

                incidentCells.Add(cellIndex);
            }
        }

        return faceToCells;
    }

    /// <summary>
    /// An edge is credited to a cell when both endpoints are among that cell's vertices. Only pairs
    /// that are actual primal edges are kept, so non-edges among cell vertices are ignored.
    /// </summary>
    private static Dictionary<Vector2Int, List<int>> BuildPrimalEdgeToCellMap(
        RegularStarPolychoronShape4D primal)
    {
        Dictionary<Vector2Int, List<int>> edgeToCells = new Dictionary<Vector2Int, List<int>>();
        HashSet<Vector2Int> primalEdges = BuildEdgeSet(primal.Model.EdgePairs);
        for (int cellIndex = 0; cellIndex < primal.CellVertexIndices.Count; cellIndex++)
        {
            int[] cellVertices = primal.CellVertexIndices[cellIndex];
            for (int i = 0; i < cellVertices.Length; i++)
            {
                for (int j = i + 1; j < cellVertices.Length; j++)
                {
                    Vector2Int edge = Ordered(cellVertices[i], cellVertices[j]);
                    if (!primalEdges.Contains(edge))
                    {
                        continue;
                    }

                    if (!edgeToCells.TryGetValue(edge, out List<int> incidentCells))
                    {
                        incidentCells = new List<int>();
                        edgeToCells[edge] = incidentCells;
                    }

                    incidentCells.Add(cellIndex);
                }
            }
        }

        return edgeToCells;
    }

    /// <summary>
    /// Normalises direction so membership tests work whichever way an edge was stored. Null input
    /// gives an empty set.
    /// </summary>
    private static HashSet<Vector2Int> BuildEdgeSet(IReadOnlyList<Vector2Int> edges)
    {
        HashSet<Vector2Int> result = new HashSet<Vector2Int>();
        if (edges == null)
        {
            return result;
        }

        for (int i = 0; i < edges.Count; i++)
        {
            result.Add(Ordered(edges[i].x, edges[i].y));
        }

        return result;
    }

    /// <summary>
    /// Scans every cell for the vertex and stops at the first match within a cell, so each cell
    /// appears once. The list is sorted ascending.
    /// </summary>
    private static int[] ResolvePrimalVertexIncidentCells(
        int vertex,
        RegularStarPolychoronShape4D primal)
    {
        List<int> cells = new List<int>();
        for (int cellIndex = 0; cellIndex < primal.CellVertexIndices.Count; cellIndex++)
        {
            int[] cellVertices = primal.CellVertexIndices[cellIndex];
            for (int i = 0; i < cellVertices.Length; i++)
            {
                if (cellVertices[i] == vertex)
                {
                    cells.Add(cellIndex);
                    break;
                }
            }
        }

        cells.Sort();
        return cells.ToArray();
    }

    /// <summary>
    /// Returns a fresh array of the same length; null input gives an empty array.
    /// </summary>
    private static Vector4[] CloneVertices(Vector4[] source)
    {
        Vector4[] result = new Vector4[source != null ? source.Length : 0];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = source[i];
        }

        return result;
    }

    /// <summary>
    /// Multiplies every vertex by the scale clamped to at least 0.0001, so zero or negative scales
    /// still give a non-degenerate, unflipped model.
    /// </summary>
    private static Vector4[] ScaleVertices(Vector4[] source, float scale)
    {
        float safeScale = Mathf.Max(0.0001f, scale);
        Vector4[] result = new Vector4[source != null ? source.Length : 0];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = source[i] * safeScale;
        }

        return result;
    }

    /// <summary>
    /// Copies edges with each pair put in ascending order, for example (9,3) becomes (3,9). Null
    /// input gives an empty list.
    /// </summary>
    private static List<Vector2Int> CloneEdges(IReadOnlyList<Vector2Int> source)
    {
        List<Vector2Int> result = new List<Vector2Int>(source != null ? source.Count : 0);
        if (source == null)
        {
            return result;
        }

        for (int i = 0; i < source.Count; i++)
        {
            result.Add(Ordered(source[i].x, source[i].y));
        }

        return result;
    }

    /// <summary>
    /// Copies each face array and skips null faces and faces with fewer than three vertices.
    /// </summary>
    private static List<int[]> CloneFaces(IReadOnlyList<int[]> source)
    {
        List<int[]> result = new List<int[]>(source != null ? source.Count : 0);
        if (source == null)
        {
            return result;
        }

        for (int i = 0; i < source.Count; i++)
        {
            int[] face = source[i];
            if (face == null || face.Length < 3)
            {
                continue;
            }

            int[] copy = new int[face.Length];
            Array.Copy(face, copy, face.Length);
            result.Add(copy);
        }

        return result;
    }

    /// <summary>
    /// Chooses how BuildStarEdges picks edges: keep the base model's edge list, or pick a pairwise
    /// distance class near a given squared length.
    /// </summary>
    private enum StarEdgeArrangement
    {
        ConvexSixHundred,
        StellatedHundredTwenty,
        GrandSixHundred
    }

    /// <summary>
    /// The convex arrangement reuses the base edges. The others search all vertex pairs for a
    /// distance class with the required count and regular degree, and fall back to a fixed-distance
    /// filter when no class qualifies.
    /// </summary>
    private static List<Vector2Int> BuildStarEdges(
        Vector4[] vertices,
        StarEdgeArrangement arrangement,
        IReadOnlyList<Vector2Int> convexEdges)
    {
        if (arrangement == StarEdgeArrangement.ConvexSixHundred)
        {
            return CloneEdges(convexEdges);
        }

        // phi is about 1.618, so the targets are 1/phi^2 ≈ 0.382, 1 and 1 + phi ≈ 2.618.
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        float targetDistanceSquared;
        int expectedEdgeCount;
        bool preferLargestDistanceClass;
        switch (arrangement)
        {
            case StarEdgeArrangement.StellatedHundredTwenty:
                targetDistanceSquared = 1f;
                expectedEdgeCount = 1200;
                preferLargestDistanceClass = false;
                break;
            case StarEdgeArrangement.GrandSixHundred:
                targetDistanceSquared = 1f + phi;
                expectedEdgeCount = 720;
                preferLargestDistanceClass = true;
                break;
            default:
                targetDistanceSquared = 1f / (phi * phi);
                expectedEdgeCount = 720;
                preferLargestDistanceClass = false;
                break;
        }

        List<Vector2Int> edges = BuildDistanceClassEdges(
            vertices,
            expectedEdgeCount,
            targetDistanceSquared,
            preferLargestDistanceClass);
        // BuildDistanceClassEdges returns either a class with exactly the expected count or an
        // empty list, so the fallback runs only when no class matched. Its count is then checked
        // later by validation.
        return edges.Count == expectedEdgeCount
            ? edges
            : BuildFixedDistanceEdges(vertices, targetDistanceSquared);
    }

    /// <summary>
    /// Groups all pairs by squared distance and keeps classes in which every vertex has the same
    /// degree, expectedEdgeCount * 2 / vertexCount. From those it picks the one whose mean is
    /// nearest the target. Returns an empty list when the count cannot divide evenly or nothing
    /// qualifies.
    /// </summary>
    private static List<Vector2Int> BuildDistanceClassEdges(
        Vector4[] vertices,
        int expectedEdgeCount,
        float targetDistanceSquared,
        bool preferLargestDistanceClass)
    {
        List<Vector2Int> edges = new List<Vector2Int>();
        if (vertices == null || vertices.Length < 2 || expectedEdgeCount <= 0)
        {
            return edges;
        }

        int vertexCount = vertices.Length;
        // The degree must be a whole number. For example, 1440 % 120 == 0 gives degree 12, and
        // 2400 / 120 gives degree 20.
        if (expectedEdgeCount * 2 % vertexCount != 0)
        {
            return edges;
        }

        int expectedDegree = expectedEdgeCount * 2 / vertexCount;
        Dictionary<int, EdgeDistanceBucket> buckets = new Dictionary<int, EdgeDistanceBucket>();
        // All 120 * 119 / 2 = 7140 pairs are bucketed for a 120-vertex input.
        for (int i = 0; i < vertexCount; i++)
        {
            for (int j = i + 1; j < vertexCount; j++)
            {
                float distanceSquared = (vertices[i] - vertices[j]).sqrMagnitude;
                // Rounding to 1e-5 merges float noise into one class; for example, 0.381966 maps
                // to key 38197.
                int key = Mathf.RoundToInt(distanceSquared * 100000f);
                if (!buckets.TryGetValue(key, out EdgeDistanceBucket bucket))
                {
                    bucket = new EdgeDistanceBucket();
                    buckets[key] = bucket;
                }

                bucket.Add(i, j, distanceSquared);
            }
        }

        EdgeDistanceBucket best = null;
        foreach (EdgeDistanceBucket candidate in buckets.Values)
        {
            // Only classes with the exact count and uniform degree compete.
            if (!candidate.MatchesRegularDegree(vertexCount, expectedEdgeCount, expectedDegree))
            {
                continue;
            }

            if (best == null)
            {
                best = candidate;
                continue;
            }

            float distanceError = Mathf.Abs(candidate.MeanDistanceSquared - targetDistanceSquared);
            float bestError = Mathf.Abs(best.MeanDistanceSquared - targetDistanceSquared);
            // A candidate replaces the best only if it is closer by more than 0.0001, so
            // near-equal errors fall through to the tie rule below.
            if (distanceError < bestError - 0.0001f)
            {
                best = candidate;
            }
            else if (Mathf.Abs(distanceError - bestError) <= 0.0001f)
            {
                // On a tie, a larger mean wins when the flag is set and a smaller mean wins
                // otherwise. This keeps the result from depending on dictionary enumeration order.
                if (preferLargestDistanceClass)
                {
                    if (candidate.MeanDistanceSquared > best.MeanDistanceSquared)
                    {
                        best = candidate;
                    }
                }
                else if (candidate.MeanDistanceSquared < best.MeanDistanceSquared)
                {
                    best = candidate;
                }
            }
        }

        if (best == null)
        {
            return edges;
        }

        edges.AddRange(best.Edges);
        // Sorted by x, then y, so the edge order is the same on every run regardless of bucket
        // insertion order.
        edges.Sort((left, right) =>
        {
            int result = left.x.CompareTo(right.x);
            return result != 0 ? result : left.y.CompareTo(right.y);
        });
        return edges;
    }

    /// <summary>
    /// Keeps every pair whose squared distance is within 0.01 of the target, with i &lt; j, and
    /// enforces no count or degree.
    /// </summary>
    private static List<Vector2Int> BuildFixedDistanceEdges(Vector4[] vertices, float targetDistanceSquared)
    {
        List<Vector2Int> edges = new List<Vector2Int>();
        if (vertices == null || vertices.Length < 2)
        {
            return edges;
        }

        for (int i = 0; i < vertices.Length; i++)
        {
            for (int j = i + 1; j < vertices.Length; j++)
            {
                float distanceSquared = (vertices[i] - vertices[j]).sqrMagnitude;
                if (Mathf.Abs(distanceSquared - targetDistanceSquared) <= 0.01f)
                {
                    edges.Add(new Vector2Int(i, j));
                }
            }
        }

        return edges;
    }

    /// <summary>
    /// Builds undirected neighbour sets. Out-of-range indices and self-loops are skipped, and
    /// repeated edges collapse in the sets. A negative vertexCount gives an empty array.
    /// </summary>
    private static HashSet<int>[] BuildAdjacency(int vertexCount, IReadOnlyList<Vector2Int> edges)
    {
        HashSet<int>[] adjacency = new HashSet<int>[Mathf.Max(0, vertexCount)];
        for (int i = 0; i < adjacency.Length; i++)
        {
            adjacency[i] = new HashSet<int>();
        }

        if (edges == null)
        {
            return adjacency;
        }

        for (int i = 0; i < edges.Count; i++)
        {
            Vector2Int edge = edges[i];
            if (edge.x < 0 || edge.y < 0 || edge.x >= adjacency.Length || edge.y >= adjacency.Length || edge.x == edge.y)
            {
                continue;
            }

            adjacency[edge.x].Add(edge.y);
            adjacency[edge.y].Add(edge.x);
        }

        return adjacency;
    }

    /// <summary>
    /// Maps each triangle's sorted vertex triple to its face index. Non-triangles are skipped, and
    /// if a triple repeats, the later index wins.
    /// </summary>
    private static Dictionary<TriangleKey, int> BuildTriangleFaceLookup(IReadOnlyList<int[]> faces)
    {
        Dictionary<TriangleKey, int> lookup = new Dictionary<TriangleKey, int>();
        if (faces == null)
        {
            return lookup;
        }

        for (int i = 0; i < faces.Count; i++)
        {
            int[] face = faces[i];
            if (face == null || face.Length != 3)
            {
                continue;
            }

            lookup[new TriangleKey(face[0], face[1], face[2])] = i;
        }

        return lookup;
    }

    /// <summary>
    /// One squared-distance class: its vertex pairs and a running sum for the mean. Pairs are added
    /// with i &lt; j, so no pair is stored twice.
    /// </summary>
    private sealed class EdgeDistanceBucket
    {
        private readonly List<Vector2Int> edges = new List<Vector2Int>();
        private float distanceSum;
        private int sampleCount;

        public EdgeDistanceBucket()
        {
            distanceSum = 0f;
            sampleCount = 0;
        }

        public IReadOnlyList<Vector2Int> Edges
        {
            get { return edges; }
        }

        public float MeanDistanceSquared
        {
            // An empty bucket reports a mean of 0 instead of dividing by zero.
            get { return sampleCount > 0 ? distanceSum / sampleCount : 0f; }
        }

        public void Add(int a, int b, float distanceSquared)
        {
            edges.Add(new Vector2Int(a, b));
            distanceSum += distanceSquared;
            sampleCount++;
        }

        /// <summary>
        /// True only when the bucket holds exactly expectedEdgeCount pairs and every vertex appears
        /// in exactly expectedDegree of them. For example, 720 pairs with every vertex used 12
        /// times passes, while 720 pairs with one vertex used 13 times fails.
        /// </summary>
        public bool MatchesRegularDegree(int vertexCount, int expectedEdgeCount, int expectedDegree)
        {
            if (edges.Count != expectedEdgeCount)
            {
                return false;
            }

            int[] degrees = new int[vertexCount];
            for (int i = 0; i < edges.Count; i++)
            {
                Vector2Int edge = edges[i];
                if (edge.x < 0 || edge.y < 0 || edge.x >= vertexCount || edge.y >= vertexCount || edge.x == edge.y)
                {
                    return false;
                }

                degrees[edge.x]++;
                degrees[edge.y]++;
            }

            for (int i = 0; i < vertexCount; i++)
            {
                if (degrees[i] != expectedDegree)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Order-free triangle identity. The constructor sorts the three indices, so any permutation of
    /// a triangle gives equal keys and equal hashes.
    /// </summary>
    private readonly struct TriangleKey : IEquatable<TriangleKey>
    {
        private readonly int a;
        private readonly int b;
        private readonly int c;

        /// <summary>
        /// Three compare-and-swap steps sort the values. For (7,2,5): swapping x and y gives
        /// (2,7,5), swapping y and z gives (2,5,7), and the last test leaves it unchanged.
        /// </summary>
        public TriangleKey(int x, int y, int z)
        {
            int swap;
            if (x > y)
            {
                swap = y;
                y = x;
                x = swap;
            }

            if (y > z)
            {
                swap = z;
                z = y;
                y = swap;
            }

            if (x > y)
            {
                swap = y;
                y = x;
                x = swap;
            }

            a = x;
            b = y;
            c = z;
        }

        public bool Equals(TriangleKey other)
        {
            return a == other.a && b == other.b && c == other.c;
        }

        public override bool Equals(object obj)
        {
            return obj is TriangleKey key && Equals(key);
        }

        public override int GetHashCode()
        {
            return (((a * 397) ^ b) * 397) ^ c;
        }
    }

    /// <summary>
    /// Order-free pentagon identity, built from a sorted copy of exactly five indices; the caller's
    /// array is left unsorted.
    /// </summary>
    private readonly struct PentagonKey : IEquatable<PentagonKey>
    {
        private readonly int a;
        private readonly int b;
        private readonly int c;
        private readonly int d;
        private readonly int e;

        public PentagonKey(int[] vertices)
        {
            int[] sorted = new int[5];
            // Reads only the first five entries, so the array passed in must hold at least five.
            Array.Copy(vertices, sorted, 5);
            Array.Sort(sorted);
            a = sorted[0];
            b = sorted[1];
            c = sorted[2];
            d = sorted[3];
            e = sorted[4];
        }

        public bool Equals(PentagonKey other)
        {
            return a == other.a && b == other.b && c == other.c && d == other.d && e == other.e;
        }

        public override bool Equals(object obj)
        {
            return obj is PentagonKey key && Equals(key);
        }

        public override int GetHashCode()
        {
            return (((((a * 397) ^ b) * 397) ^ c) * 397 ^ d) * 397 ^ e;
        }
    }

    /// <summary>
    /// Enumerates every 3-clique once, with a &lt; b &lt; c, so each face's vertices are stored in
    /// ascending order. Fewer than three vertices or edges gives no faces.
    /// </summary>
    private static List<int[]> BuildTriangleFacesFromEdges(int vertexCount, IReadOnlyList<Vector2Int> edges)
    {
        List<int[]> faces = new List<int[]>();
        if (vertexCount < 3 || edges == null || edges.Count < 3)
        {
            return faces;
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

                foreach (int c in adjacency[b])
                {
                    if (c <= b || !adjacency[a].Contains(c))
                    {
                        continue;
                    }

                    faces.Add(new[] { a, b, c });
                }
            }
        }

        return faces;
    }

    /// <summary>
    /// Searches 5-cycles a-b-c-d-e-a in which a is the smallest index. Each pentagon is therefore
    /// reached only from its lowest vertex, once in each direction. The seen set keeps the first of
    /// those two traversals, stored in cycle order.
    /// </summary>
    private static List<int[]> BuildPlanarPentagonalFacesFromEdges(
        Vector4[] vertices,
        IReadOnlyList<Vector2Int> edges)
    {
        List<int[]> faces = new List<int[]>();
        if (vertices == null || vertices.Length < 5 || edges == null || edges.Count < 5)
        {
            return faces;
        }

        HashSet<int>[] adjacency =
            BuildAdjacency(vertices.Length, edges);
        int[][] sortedNeighbors = new int[adjacency.Length][];
        for (int i = 0; i < sortedNeighbors.Length; i++)
        {
            sortedNeighbors[i] = SortedNeighbors(adjacency[i]);
        }

        HashSet<PentagonKey> seen = new HashSet<PentagonKey>();
        int[] pentagon = new int[5];
        for (int a = 0; a < vertices.Length; a++)
        {
            pentagon[0] = a;
            foreach (int b in sortedNeighbors[a])
            {
                if (b <= a)
                {
                    continue;
                }

                pentagon[1] = b;
                foreach (int c in sortedNeighbors[b])
                {
                    // Every later vertex must exceed a, which fixes a as the minimum and rules out
                    // rotated copies of the same cycle.
                    if (c <= a || c == b)
                    {
                        continue;
                    }

                    pentagon[2] = c;
                    foreach (int d in sortedNeighbors[c])
                    {
                        if (d <= a || d == b || d == c)
                        {
                            continue;
                        }

                        pentagon[3] = d;
                        foreach (int e in sortedNeighbors[d])
                        {
                            if (e <= a || e == b || e == c || e == d ||
                                !adjacency[e].Contains(a))
                            {
                                continue;
                            }

                            pentagon[4] = e;
                            if (!IsPlanarRegularPentagonalCycle(
                                    vertices,
                                    pentagon,
                                    adjacency))
                            {
                                continue;
                            }

                            PentagonKey key = new PentagonKey(pentagon);
                            if (seen.Add(key))
                            {
                                // The pentagon buffer is reused across iterations, so a fresh
                                // array is stored.
                                faces.Add(new[]
                                {
                                    pentagon[0],
                                    pentagon[1],
                                    pentagon[2],
                                    pentagon[3],
                                    pentagon[4]
                                });
                            }
                        }
                    }
                }
            }
        }

        return faces;
    }

    /// <summary>
    /// For each vertex, collects every vertex whose squared distance lies within 0.01 of the shell
    /// value as a cell. It adds every face lying wholly inside that set. Centres with an empty
    /// shell or no enclosed face are skipped, and identical vertex sets from different centres are
    /// kept once.
    /// </summary>
    private static void BuildDistanceShellCells(
        Vector4[] vertices,
        IReadOnlyList<int[]> faces,
        float cellShellDistanceSquared,
        out List<int[]> cellVertices,
        out List<int[]> cellFaces)
    {
        cellVertices = new List<int[]>();
        cellFaces = new List<int[]>();
        if (vertices == null || vertices.Length == 0 || faces == null || faces.Count == 0)
        {
            return;
        }

        HashSet<string> seenCells = new HashSet<string>();
        for (int centerIndex = 0; centerIndex < vertices.Length; centerIndex++)
        {
            List<int> cell = new List<int>();
            for (int neighborIndex = 0; neighborIndex < vertices.Length; neighborIndex++)
            {
                float distanceSquared = (vertices[centerIndex] - vertices[neighborIndex]).sqrMagnitude;
                // Every caller's shell distance is at least 0.38, so the centre vertex itself
                // (distance 0) is never included.
                if (Mathf.Abs(distanceSquared - cellShellDistanceSquared) <= 0.01f)
                {
                    cell.Add(neighborIndex);
                }
            }

            if (cell.Count == 0)
            {
                continue;
            }

            cell.Sort();
            HashSet<int> cellVertexSet = new HashSet<int>(cell);
            List<int> faceIndices = new List<int>();
            for (int faceIndex = 0; faceIndex < faces.Count; faceIndex++)
            {
                if (FaceIsContainedInVertexSet(faces[faceIndex], cellVertexSet))
                {
                    faceIndices.Add(faceIndex);
                }
            }

            if (faceIndices.Count == 0)
            {
                continue;
            }

            // The cell list is sorted first, so equal vertex sets give equal keys.
            string key = string.Join(",", cell);
            if (!seenCells.Add(key))
            {
                continue;
            }

            cellVertices.Add(cell.ToArray());
            cellFaces.Add(faceIndices.ToArray());
        }
    }

    /// <summary>
    /// True when every vertex of the face is in the set. A null face or set gives false.
    /// </summary>
    private static bool FaceIsContainedInVertexSet(int[] face, HashSet<int> vertices)
    {
        if (face == null || vertices == null)
        {
            return false;
        }

        for (int i = 0; i < face.Length; i++)
        {
            if (!vertices.Contains(face[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Accepts a 5-cycle only if its consecutive vertices are edges and no diagonal is an edge. All
    /// five sides must be equal within 0.01, all vertices equidistant from the centroid within
    /// 0.01, and all five vertices must lie in one 2D plane.
    /// </summary>
    private static bool IsPlanarRegularPentagonalCycle(
        Vector4[] vertices,
        int[] cycle,
        HashSet<int>[] adjacency)
    {
        if (vertices == null || cycle == null || cycle.Length != 5)
        {
            return false;
        }

        for (int i = 0; i < cycle.Length; i++)
        {
            int a = cycle[i];
            int b = cycle[(i + 1) % cycle.Length];
            if (a < 0 || b < 0 || a >= vertices.Length || b >= vertices.Length || !adjacency[a].Contains(b))
            {
                return false;
            }
        }

        for (int i = 0; i < cycle.Length; i++)
        {
            int vertex = cycle[i];
            for (int j = i + 1; j < cycle.Length; j++)
            {
                // Pairs (0,1), (1,2), (2,3), (3,4) and (0,4) are sides. The remaining pairs (0,2),
                // (0,3), (1,3), (1,4) and (2,4) are diagonals, and any diagonal that is an edge
                // rejects the cycle.
                bool cycleEdge = j == i + 1 || (i == 0 && j == cycle.Length - 1);
                if (!cycleEdge && adjacency[vertex].Contains(cycle[j]))
                {
                    return false;
                }
            }
        }

        float edgeLengthSquared = (vertices[cycle[0]] - vertices[cycle[1]]).sqrMagnitude;
        if (edgeLengthSquared <= 0.0001f)
        {
            return false;
        }

        // Compares sides 1 to 4 against side 0, including the closing side from vertex 4 back to
        // vertex 0.
        for (int i = 1; i < cycle.Length; i++)
        {
            float length = (vertices[cycle[i]] - vertices[cycle[(i + 1) % cycle.Length]]).sqrMagnitude;
            if (Mathf.Abs(length - edgeLengthSquared) > 0.01f)
            {
                return false;
            }
        }

        Vector4 centroid = Vector4.zero;
        for (int i = 0; i < cycle.Length; i++)
        {
            centroid += vertices[cycle[i]];
        }
        centroid /= cycle.Length;

        float vertexRadiusSquared = (vertices[cycle[0]] - centroid).sqrMagnitude;
        for (int i = 1; i < cycle.Length; i++)
        {
            float radiusSquared = (vertices[cycle[i]] - centroid).sqrMagnitude;
            if (Mathf.Abs(radiusSquared - vertexRadiusSquared) > 0.01f)
            {
                return false;
            }
        }

        // Gram-Schmidt on offsets from vertex 0: the first two independent offsets form an
        // orthonormal basis of the plane. Any later offset with a residual squared length above
        // 0.0005 lies off that plane.
        Vector4 origin = vertices[cycle[0]];
        Vector4 basisU = Vector4.zero;
        Vector4 basisV = Vector4.zero;
        for (int i = 1; i < cycle.Length; i++)
        {
            Vector4 relative = RejectFromBasis(vertices[cycle[i]] - origin, basisU, basisV);
            if (basisU.sqrMagnitude < 0.0001f)
            {
                basisU = SafeNormalize(relative);
            }
            else if (basisV.sqrMagnitude < 0.0001f)
            {
                basisV = SafeNormalize(relative);
            }
            else if (relative.sqrMagnitude > 0.0005f)
            {
                return false;
            }
        }

        // Fewer than two independent directions means the points are collinear, not a pentagon.
        return basisU.sqrMagnitude > 0.0001f && basisV.sqrMagnitude > 0.0001f;
    }

    /// <summary>
    /// Enumerates every 4-clique once with a &lt; b &lt; c &lt; d. Each d must be joined to a, b
    /// and c, so all six edges of the tetrahedron are present.
    /// </summary>
    private static List<int[]> BuildTetrahedralCellsFromEdges(int vertexCount, IReadOnlyList<Vector2Int> edges)
    {
        List<int[]> cells = new List<int[]>();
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

                foreach (int c in adjacency[b])
                {
                    if (c <= b || !adjacency[a].Contains(c))
                    {
                        continue;
                    }

                    foreach (int d in adjacency[c])
                    {
                        if (d <= c || !adjacency[a].Contains(d) || !adjacency[b].Contains(d))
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
    /// The four faces are the four vertex triples of the tetrahedron, in a fixed order. Anything
    /// other than four vertices gives an empty array.
    /// </summary>
    private static int[] ResolveTetrahedralCellFaces(
        int[] cell,
        Dictionary<TriangleKey, int> faceLookup)
    {
        if (cell == null || cell.Length != 4)
        {
            return Array.Empty<int>();
        }

        return new[]
        {
            ResolveTriangleFace(cell[0], cell[1], cell[2], faceLookup),
            ResolveTriangleFace(cell[0], cell[1], cell[3], faceLookup),
            ResolveTriangleFace(cell[0], cell[2], cell[3], faceLookup),
            ResolveTriangleFace(cell[1], cell[2], cell[3], faceLookup)
        };
    }

    /// <summary>
    /// Finds a triangle's face index in any vertex order, and throws when the triangle is absent.
    /// </summary>
    private static int ResolveTriangleFace(
        int a,
        int b,
        int c,
        Dictionary<TriangleKey, int> faceLookup)
    {
        if (!faceLookup.TryGetValue(new TriangleKey(a, b, c), out int faceIndex))
        {
            throw new InvalidOperationException(
                "Regular star polychoron cell references a missing triangular face.");
        }

        return faceIndex;
    }

    /// <summary>
    /// Collects every triangle formed among a vertex's neighbours, so a cell's faces are exactly
    /// the triangles of its vertex neighbourhood. Indices are tested in ascending order over the
    /// sorted neighbours, so each triangle is found once.
    /// </summary>
    private static int[] ResolveIcosahedralCellFaces(
        int[] neighbors,
        HashSet<int>[] adjacency,
        Dictionary<TriangleKey, int> faceLookup)
    {
        List<int> result = new List<int>(20);
        for (int a = 0; a < neighbors.Length; a++)
        {
            int va = neighbors[a];
            for (int b = a + 1; b < neighbors.Length; b++)
            {
                int vb = neighbors[b];
                if (!adjacency[va].Contains(vb))
                {
                    continue;
                }

                for (int c = b + 1; c < neighbors.Length; c++)
                {
                    int vc = neighbors[c];
                    if (!adjacency[va].Contains(vc) || !adjacency[vb].Contains(vc))
                    {
                        continue;
                    }

                    if (!faceLookup.TryGetValue(new TriangleKey(va, vb, vc), out int faceIndex))
                    {
                        throw new InvalidOperationException(
                            "Icosahedral 120-cell cell references a missing triangular face.");
                    }

                    result.Add(faceIndex);
                }
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// Sorts the cells around a primal edge by angle. It projects each dual vertex onto the plane
    /// orthogonal to both edge endpoints and measures its atan2 angle in an orthonormal basis of
    /// that plane. Two or fewer cells are returned as they are.
    /// </summary>
    private static int[] OrderDualFaceAroundPrimalEdge(
        Vector2Int primalEdge,
        List<int> incidentCells,
        Vector4[] primalVertices,
        Vector4[] dualVertices)
    {
        if (incidentCells == null || incidentCells.Count <= 2)
        {
            return incidentCells?.ToArray() ?? Array.Empty<int>();
        }

        Vector4 a0 = SafeNormalize(primalVertices[primalEdge.x]);
        // Subtracting the a0 component makes a1 orthogonal to a0, so a0 and a1 form an orthonormal
        // pair spanning the edge's plane through the origin.
        Vector4 a1 = RejectFromBasis(primalVertices[primalEdge.y], a0);
        a1 = SafeNormalize(a1);
        BuildOrthogonalComplementBasis(a0, a1, out Vector4 basisU, out Vector4 basisV);

        List<DualSortEntry> order = new List<DualSortEntry>(incidentCells.Count);
        for (int i = 0; i < incidentCells.Count; i++)
        {
            int cell = incidentCells[i];
            Vector4 v = RejectFromBasis(dualVertices[cell], a0, a1);
            float angle = Mathf.Atan2(Vector4.Dot(v, basisV), Vector4.Dot(v, basisU));
            order.Add(new DualSortEntry(cell, angle));
        }

        // Sorting by angle gives a single counter-clockwise turn starting nearest -pi.
        order.Sort((a, b) => a.angle.CompareTo(b.angle));
        int[] result = new int[order.Count];
        for (int i = 0; i < order.Count; i++)
        {
            result[i] = order[i].index;
        }

        return result;
    }

    /// <summary>
    /// Gram-Schmidt of standard axes against the two given axes. Basis U tries x, then y, then z
    /// until one leaves more than 0.0001 squared length. V tries w, then z, and is also made
    /// orthogonal to U.
    /// </summary>
    private static void BuildOrthogonalComplementBasis(
        Vector4 axisA,
        Vector4 axisB,
        out Vector4 basisU,
        out Vector4 basisV)
    {
        basisU = RejectFromBasis(new Vector4(1f, 0f, 0f, 0f), axisA, axisB);
        if (basisU.sqrMagnitude < 0.0001f)
        {
            basisU = RejectFromBasis(new Vector4(0f, 1f, 0f, 0f), axisA, axisB);
        }

        if (basisU.sqrMagnitude < 0.0001f)
        {
            basisU = RejectFromBasis(new Vector4(0f, 0f, 1f, 0f), axisA, axisB);
        }

        basisU = SafeNormalize(basisU);
        basisV = RejectFromBasis(new Vector4(0f, 0f, 0f, 1f), axisA, axisB, basisU);
        if (basisV.sqrMagnitude < 0.0001f)
        {
            basisV = RejectFromBasis(new Vector4(0f, 0f, 1f, 0f), axisA, axisB, basisU);
        }

        basisV = SafeNormalize(basisV);
    }

    /// <summary>
    /// Subtracts the component along each basis axis in turn, skipping axes with squared length of
    /// 0.0001 or less. The result is orthogonal to all of them only when the axes are mutually
    /// orthogonal, as the callers arrange.
    /// </summary>
    private static Vector4 RejectFromBasis(Vector4 value, params Vector4[] basis)
    {
        Vector4 result = value;
        if (basis == null)
        {
            return result;
        }

        for (int i = 0; i < basis.Length; i++)
        {
            Vector4 axis = basis[i];
            float axisSq = axis.sqrMagnitude;
            if (axisSq <= 0.0001f)
            {
                continue;
            }

            result -= axis * (Vector4.Dot(result, axis) / axisSq);
        }

        return result;
    }

    /// <summary>
    /// Vectors of length 0.0001 or less become zero instead of being divided by a near-zero length.
    /// </summary>
    private static Vector4 SafeNormalize(Vector4 value)
    {
        float length = value.magnitude;
        return length > 0.0001f ? value / length : Vector4.zero;
    }

    /// <summary>
    /// Copies a neighbour set into an ascending array; a null set gives an empty array.
    /// </summary>
    private static int[] SortedNeighbors(HashSet<int> neighbors)
    {
        int[] result = new int[neighbors != null ? neighbors.Count : 0];
        if (neighbors == null)
        {
            return result;
        }

        neighbors.CopyTo(result);
        Array.Sort(result);
        return result;
    }

    /// <summary>
    /// Puts an index pair in ascending order, for example (5,2) becomes (2,5), so edges compare and
    /// hash the same in either direction.
    /// </summary>
    private static Vector2Int Ordered(int a, int b)
    {
        return a < b ? new Vector2Int(a, b) : new Vector2Int(b, a);
    }

    /// <summary>
    /// 1/phi^2 with phi = (1 + sqrt 5) / 2 ≈ 1.618, giving about 0.381966.
    /// </summary>
    private static float InvPhiSquared()
    {
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        float invPhi = 1f / phi;
        return invPhi * invPhi;
    }
}
