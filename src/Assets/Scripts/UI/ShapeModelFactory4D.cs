/*
 * Builds ShapeModel4D instances (vertices, edge pairs, polygon faces and sometimes cells) for star
 * and uniform polychora and for two toroidal 3-manifolds embedded in four dimensions. Most public
 * creators hand off to RegularStarPolychoronIncidence4D, H4UniformIncidence4D or
 * CreateCoxeterUniformModel, and the shell variants rebuild the full model and keep only faces of
 * one vertex count. The grand antiprism and the legacy 600-cell and dual 120-cell seeds are built
 * here from coordinates: vertices first, then edges from distances or cell adjacency, then faces
 * from those edges. The tori index a wrapped 3D parameter grid so that edges and quads close up
 * across the seam.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Each star creator builds an incidence object for the requested scale and returns only its
    /// Model, so every call constructs the structure anew.
    /// </summary>
    public static ShapeModel4D CreateGreatStellatedHundredTwentyCell(float scale = 1f)
    {
        return RegularStarPolychoronIncidence4D
            .CreateGreatStellatedHundredTwentyCell(scale)
            .Model;
    }

    public static ShapeModel4D CreateGrandStellatedHundredTwentyCell(float scale = 1f)
    {
        return RegularStarPolychoronIncidence4D
            .CreateGrandStellatedHundredTwentyCell(scale)
            .Model;
    }

    public static ShapeModel4D CreateGreatGrandHundredTwentyCell(float scale = 1f)
    {
        return RegularStarPolychoronIncidence4D
            .CreateGreatGrandHundredTwentyCell(scale)
            .Model;
    }

    public static ShapeModel4D CreateGreatIcosahedralHundredTwentyCell(float scale = 1f)
    {
        return RegularStarPolychoronIncidence4D
            .CreateGreatIcosahedralHundredTwentyCell(scale)
            .Model;
    }

    public static ShapeModel4D CreateGrandSixHundredCell(float scale = 1f)
    {
        return RegularStarPolychoronIncidence4D
            .CreateGrandSixHundredCell(scale)
            .Model;
    }

    public static ShapeModel4D CreateGreatGrandStellatedHundredTwentyCell(float scale = 1f)
    {
        return RegularStarPolychoronIncidence4D
            .CreateGreatGrandStellatedHundredTwentyCell(scale)
            .Model;
    }

    /// <summary>
    /// Returns the smallest non-zero squared distance between any two vertices by checking all
    /// n·(n−1)/2 pairs. Pairs closer than 1e-6 squared count as coincident and are ignored, so
    /// duplicated points do not make the result zero. Null, fewer than two vertices, or all points
    /// coincident return 0 rather than float.MaxValue.
    /// </summary>
    private static float FindShortestDistanceSquared(Vector4[] vertices)
    {
        if (vertices == null || vertices.Length < 2)
            return 0f;

        float best = float.MaxValue;

        for (int i = 0; i < vertices.Length; i++)
        {
            for (int j = i + 1; j < vertices.Length; j++)
            {
                float distanceSquared = (vertices[i] - vertices[j]).sqrMagnitude;
                if (distanceSquared > 0.000001f && distanceSquared < best)
                    best = distanceSquared;
            }
        }

        return best < float.MaxValue ? best : 0f;
    }

    public static ShapeModel4D CreateHundredTwentyCell(float scale = 1f)
    {
        return H4UniformIncidence4D
            .CreateRegularHundredTwentyCell(scale)
            .Model;
    }

    public static ShapeModel4D CreateSixHundredCell(float scale = 1f)
    {
        return H4UniformIncidence4D
            .CreateRegularSixHundredCell(scale)
            .Model;
    }

    /// <summary>
    /// Builds the 600-cell on the unit 3-sphere from three coordinate families, scales it, then
    /// links every pair whose squared distance matches the edge length. Triangles come only from
    /// the edge graph, and no cells are attached.
    /// </summary>
    internal static ShapeModel4D CreateLegacySixHundredCellSeedModel(float scale = 1f)
    {
        // A zero or negative scale is clamped so the edge tolerance below never falls to zero.
        float radius = Mathf.Max(0.0001f, scale);
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        float invPhi = 1f / phi;
        List<Vector4> vertices = new List<Vector4>(120);

        // Eight vertices with a single coordinate of ±1.
        for (int axis = 0; axis < 4; axis++)
        {
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector4 vertex = Vector4.zero;
                vertex[axis] = sign;
                vertices.Add(vertex);
            }
        }

        // Sixteen vertices (±½, ±½, ±½, ±½), one per sign bit pattern of i; each has squared
        // length 4·¼ = 1.
        for (int i = 0; i < 16; i++)
        {
            vertices.Add(new Vector4(
                (i & 1) == 0 ? 0.5f : -0.5f,
                (i & 2) == 0 ? 0.5f : -0.5f,
                (i & 4) == 0 ? 0.5f : -0.5f,
                (i & 8) == 0 ? 0.5f : -0.5f
            ));
        }

        // Indexed by each permutation below. Any ordering of these four values has squared length
        // (φ² + 1 + φ⁻²)/4 = (3 + 1)/4 = 1, because φ² + φ⁻² = 3.
        float[] values = { phi * 0.5f, 0.5f, invPhi * 0.5f, 0f };

        foreach (int[] permutation in GetEvenPermutations4())
        {
            float a = values[permutation[0]];
            float b = values[permutation[1]];
            float c = values[permutation[2]];
            float d = values[permutation[3]];

            // Sixteen sign patterns per permutation. The zero component makes patterns that differ
            // only in its sign produce equal vectors, since −0 equals 0, and the duplicate scan
            // below drops those repeats.
            for (int i = 0; i < 16; i++)
            {
                Vector4 candidate = new Vector4(
                    (i & 1) == 0 ? a : -a,
                    (i & 2) == 0 ? b : -b,
                    (i & 4) == 0 ? c : -c,
                    (i & 8) == 0 ? d : -d
                );

                // Keeps only points on the unit sphere, with a 0.01 tolerance on the squared
                // length.
                if (Mathf.Abs(candidate.sqrMagnitude - 1f) >= 0.01f)
                    continue;

                bool duplicate = false;

                // Linear scan against every vertex so far, done before scaling, so the 0.0001
                // squared threshold is in unit-radius terms.
                for (int v = 0; v < vertices.Count; v++)
                {
                    if ((vertices[v] - candidate).sqrMagnitude < 0.0001f)
                    {
                        duplicate = true;
                        break;
                    }
                }

                if (!duplicate)
                    vertices.Add(candidate);
            }
        }

        for (int i = 0; i < vertices.Count; i++)
        {
            vertices[i] = vertices[i] * radius;
        }

        // Squared edge length is (radius/φ)². For example, (1,0,0,0) and (φ/2, ½, 1/(2φ), 0)
        // differ by squared distance (1 − 0.809)² + 0.25 + 0.0955 ≈ 0.382 ≈ 1/φ².
        float edgeLength = invPhi * invPhi * radius * radius;
        // Tolerance scales with radius² so the same relative band applies at every scale.
        float tolerance = 0.01f * radius * radius;

        List<Vector2Int> edges = new List<Vector2Int>(720);

        for (int i = 0; i < vertices.Count; i++)
        {
            for (int j = i + 1; j < vertices.Count; j++)
            {
                float distanceSquared = (vertices[i] - vertices[j]).sqrMagnitude;

                if (Mathf.Abs(distanceSquared - edgeLength) < tolerance)
                    edges.Add(new Vector2Int(i, j));
            }
        }

        List<int[]> triangles = BuildTriangleFacesFromEdges(vertices.Count, edges);

        return new ShapeModel4D(vertices.ToArray(), edges, triangles, null);
    }

    /// <summary>
    /// Forms the dual of a tetrahedral 600-cell: one vertex per tetrahedral cell, an edge for each
    /// triangle shared by two cells, and a pentagonal face for each primal edge with exactly five
    /// cells around it. Dual vertex k always corresponds to entry k of tetrahedralCells.
    /// </summary>
    private static ShapeModel4D CreateLegacyDualHundredTwentyCellSeedModel(
        ShapeModel4D sixHundredCell,
        float scale
    )
    {
        // A null or invalid input yields a one-vertex model at the origin instead of throwing.
        if (sixHundredCell == null || !sixHundredCell.IsValid())
            return new ShapeModel4D(new[] { Vector4.zero }, null, null, null);

        float radius = Mathf.Max(0.0001f, scale);
        // Tetrahedra are recovered from the edge graph alone; the input model's own faces and
        // cells are not read.
        List<int[]> tetrahedralCells = BuildTetrahedralCellsFromEdges(
            sixHundredCell.VertexCount,
            sixHundredCell.EdgePairs
        );
        Vector4[] vertices = new Vector4[tetrahedralCells.Count];

        for (int cellIndex = 0; cellIndex < tetrahedralCells.Count; cellIndex++)
        {
            int[] cell = tetrahedralCells[cellIndex];
            Vector4 centroid = Vector4.zero;

            for (int i = 0; i < cell.Length; i++)
            {
                centroid += sixHundredCell.Vertices[cell[i]];
            }

            // The centroid is pushed out to the chosen radius, so every dual vertex lies on the
            // same sphere whatever the primal scale.
            vertices[cellIndex] = SafeNormalize4D(centroid) * radius;
        }

        Dictionary<TriangleKey, List<int>> cellsByTriangle =
            new Dictionary<TriangleKey, List<int>>();
        Dictionary<Vector2Int, List<int>> cellsByEdge =
            new Dictionary<Vector2Int, List<int>>();

        // Records, for every triangle and every edge of each tetrahedron, which cells contain it.
        // The four triangles are the four ways to choose three of the cell's corners, and the six
        // edges are all corner pairs.
        for (int cellIndex = 0; cellIndex < tetrahedralCells.Count; cellIndex++)
        {
            int[] cell = tetrahedralCells[cellIndex];

            AddTriangleCellMembership(
                cellsByTriangle,
                new TriangleKey(cell[0], cell[1], cell[2]),
                cellIndex
            );

            AddTriangleCellMembership(
                cellsByTriangle,
                new TriangleKey(cell[0], cell[1], cell[3]),
                cellIndex
            );

            AddTriangleCellMembership(
                cellsByTriangle,
                new TriangleKey(cell[0], cell[2], cell[3]),
                cellIndex
            );

            AddTriangleCellMembership(
                cellsByTriangle,
                new TriangleKey(cell[1], cell[2], cell[3]),
                cellIndex
            );

            // Edge keys go through Ordered so both vertex orders map to one dictionary entry.
            AddEdgeCellMembership(cellsByEdge, Ordered(cell[0], cell[1]), cellIndex);
            AddEdgeCellMembership(cellsByEdge, Ordered(cell[0], cell[2]), cellIndex);
            AddEdgeCellMembership(cellsByEdge, Ordered(cell[0], cell[3]), cellIndex);
            AddEdgeCellMembership(cellsByEdge, Ordered(cell[1], cell[2]), cellIndex);
            AddEdgeCellMembership(cellsByEdge, Ordered(cell[1], cell[3]), cellIndex);
            AddEdgeCellMembership(cellsByEdge, Ordered(cell[2], cell[3]), cellIndex);
        }

        List<Vector2Int> edges = new List<Vector2Int>(1200);

        // Only triangles shared by exactly two cells produce a dual edge; triangles seen once or
        // more than twice are skipped.
        foreach (List<int> cellPair in cellsByTriangle.Values)
        {
            if (cellPair != null && cellPair.Count == 2)
                edges.Add(Ordered(cellPair[0], cellPair[1]));
        }

        // Two cells can share more than one triangle key path to the same pair, so repeated pairs
        // are removed before the model is built.
        DeduplicateEdges(edges);

        List<int[]> faces = new List<int[]>(720);

        foreach (KeyValuePair<Vector2Int, List<int>> pair in cellsByEdge)
        {
            // Only primal edges ringed by exactly five tetrahedra become faces. Each face is a
            // ring of five dual vertices ordered around that edge using both vertex sets.
            if (pair.Value == null || pair.Value.Count != 5)
                continue;

            faces.Add(
                OrderDualFaceAroundPrimalEdge(
                    pair.Key,
                    pair.Value,
                    sixHundredCell.Vertices,
                    vertices
                )
            );
        }

        return new ShapeModel4D(vertices, edges, faces, null);
    }
    public static ShapeModel4D CreateGrandAntiprism(float scale = 1f)
    {
        // Scale is clamped, then halved. Every generated point has length 2 (for example (1,1,1,1)
        // or (φ,0,1,1/φ), with φ² + 1 + φ⁻² = 4), so halving places the vertices at radius equal
        // to scale.
        Vector4[] vertices = CreateGrandAntiprismVertices(Mathf.Max(0.0001f, scale) * 0.5f);

        // Edges link vertex pairs at the shortest distance found, and both face families are then
        // derived from that edge graph.
        List<Vector2Int> edges = BuildShortestDistanceEdges(vertices);

        List<int[]> faces = BuildGrandAntiprismFaces(vertices, edges);

        // Compares the built counts with 100 vertices, 500 edges and 720 faces and warns if any
        // differ; the model is returned either way.
        WarnIfUnexpectedWythoffCounts(
            "Grand Antiprism",
            vertices.Length,
            edges.Count,
            faces.Count,
            100,
            500,
            720
        );

        return new ShapeModel4D(vertices, edges, faces, null);
    }
    /// <summary>
    /// Generates the vertex set at radius 2·scale; a rounded string key per unscaled point rejects
    /// repeats.
    /// </summary>
    private static Vector4[] CreateGrandAntiprismVertices(float scale)
    {
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        float inversePhi = 1f / phi;

        List<Vector4> vertices = new List<Vector4>(100);
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

        // Each of the four vW/cyclicSign combinations adds four points. The x or y sign follows
        // vW·cyclicSign, and z and w follow vW, giving 16 distinct points in total.
        for (int vWSign = -1; vWSign <= 1; vWSign += 2)
        {
            for (int cyclicSign = -1; cyclicSign <= 1; cyclicSign += 2)
            {
                AddGrandAntiprismVertex(
                    vertices,
                    seen,
                    new Vector4(
                        vWSign * cyclicSign * phi,
                        0f,
                        vWSign,
                        -vWSign * inversePhi
                    ),
                    scale
                );

                AddGrandAntiprismVertex(
                    vertices,
                    seen,
                    new Vector4(
                        vWSign * cyclicSign * inversePhi,
                        0f,
                        vWSign * phi,
                        -vWSign
                    ),
                    scale
                );

                AddGrandAntiprismVertex(
                    vertices,
                    seen,
                    new Vector4(
                        0f,
                        vWSign * cyclicSign * phi,
                        vWSign * inversePhi,
                        vWSign
                    ),
                    scale
                );

                AddGrandAntiprismVertex(
                    vertices,
                    seen,
                    new Vector4(
                        0f,
                        vWSign * cyclicSign * inversePhi,
                        vWSign,
                        vWSign * phi
                    ),
                    scale
                );
            }
        }

        // Sign changes of (0,0,2,0) and (0,0,0,2) collapse to two points each, because flipping a
        // zero yields the same rounded key.
        AddGrandAntiprismSignChanges(
            vertices,
            seen,
            new Vector4(0f, 0f, 2f, 0f),
            scale
        );
        AddGrandAntiprismSignChanges(
            vertices,
            seen,
            new Vector4(0f, 0f, 0f, 2f),
            scale
        );

        // (1,1,1,1) gives all 16 sign patterns. Each of the eight bases after it has one zero and
        // so gives 8 distinct points, 64 in all; with the earlier 16 + 2 + 2 this makes 100.
        AddGrandAntiprismSignChanges(
            vertices,
            seen,
            new Vector4(1f, 1f, 1f, 1f),
            scale
        );
        AddGrandAntiprismSignChanges(
            vertices,
            seen,
            new Vector4(1f, 0f, inversePhi, phi),
            scale
        );
        AddGrandAntiprismSignChanges(
            vertices,
            seen,
            new Vector4(0f, 1f, phi, inversePhi),
            scale
        );
        AddGrandAntiprismSignChanges(
            vertices,
            seen,
            new Vector4(1f, inversePhi, phi, 0f),
            scale
        );
        AddGrandAntiprismSignChanges(
            vertices,
            seen,
            new Vector4(phi, 1f, inversePhi, 0f),
            scale
        );
        AddGrandAntiprismSignChanges(
            vertices,
            seen,
            new Vector4(inversePhi, phi, 1f, 0f),
            scale
        );
        AddGrandAntiprismSignChanges(
            vertices,
            seen,
            new Vector4(phi, inversePhi, 0f, 1f),
            scale
        );
        AddGrandAntiprismSignChanges(
            vertices,
            seen,
            new Vector4(inversePhi, 1f, 0f, phi),
            scale
        );
        AddGrandAntiprismSignChanges(
            vertices,
            seen,
            new Vector4(1f, phi, 0f, inversePhi),
            scale
        );

        return vertices.ToArray();
    }

    /// <summary>
    /// Emits the 16 sign patterns of baseVertex, one per bit of i, through the same de-duplicating
    /// add.
    /// </summary>
    private static void AddGrandAntiprismSignChanges(
        List<Vector4> vertices,
        HashSet<string> seen,
        Vector4 baseVertex,
        float scale
    )
    {
        for (int i = 0; i < 16; i++)
        {
            AddGrandAntiprismVertex(
                vertices,
                seen,
                new Vector4(
                    (i & 1) == 0 ? baseVertex.x : -baseVertex.x,
                    (i & 2) == 0 ? baseVertex.y : -baseVertex.y,
                    (i & 4) == 0 ? baseVertex.z : -baseVertex.z,
                    (i & 8) == 0 ? baseVertex.w : -baseVertex.w
                ),
                scale
            );
        }
    }

    /// <summary>
    /// The key rounds each coordinate to 1/10000 before scaling, so de-duplication does not depend
    /// on scale and −0 and 0 give the same key. Only a first-seen key adds the scaled point.
    /// </summary>
    private static void AddGrandAntiprismVertex(
        List<Vector4> vertices,
        HashSet<string> seen,
        Vector4 vertex,
        float scale
    )
    {
        string key = string.Format(
            "{0},{1},{2},{3}",
            Mathf.RoundToInt(vertex.x * 10000f),
            Mathf.RoundToInt(vertex.y * 10000f),
            Mathf.RoundToInt(vertex.z * 10000f),
            Mathf.RoundToInt(vertex.w * 10000f)
        );

        if (seen.Add(key))
            vertices.Add(vertex * scale);
    }

    /// <summary>
    /// Returns all edge-graph triangles followed by the pentagons. The pentagon search needs the
    /// per-edge triangle counts, so triangles must be built first.
    /// </summary>
    private static List<int[]> BuildGrandAntiprismFaces(
        Vector4[] vertices,
        List<Vector2Int> edges
    )
    {
        List<int[]> triangles = BuildTriangleFacesFromEdges(vertices.Length, edges);

        Dictionary<Vector2Int, int> triangleUseCounts =
            CountTriangleUsesByEdge(triangles);

        List<int[]> pentagons = BuildGrandAntiprismPentagonalFaces(
            vertices,
            edges,
            triangleUseCounts
        );

        triangles.AddRange(pentagons);

        return triangles;
    }

    /// <summary>
    /// Counts how many triangles contain each edge, keyed by Ordered pairs. Null input gives an
    /// empty map, and entries that are null or not three long are skipped.
    /// </summary>
    private static Dictionary<Vector2Int, int> CountTriangleUsesByEdge(
        List<int[]> triangles
    )
    {
        Dictionary<Vector2Int, int> counts =
            new Dictionary<Vector2Int, int>();

        if (triangles == null)
            return counts;

        for (int i = 0; i < triangles.Count; i++)
        {
            int[] triangle = triangles[i];

            if (triangle == null || triangle.Length != 3)
                continue;

            for (int j = 0; j < 3; j++)
            {
                Vector2Int edge = Ordered(
                    triangle[j],
                    triangle[(j + 1) % 3]
                );

                // TryGetValue leaves existing at 0 for a new edge, so the first use stores 1.
                int existing;
                counts.TryGetValue(edge, out existing);
                counts[edge] = existing + 1;
            }
        }

        return counts;
    }


    /// <summary>
    /// Finds pentagonal faces by depth-first search for 5-cycles in the edge graph, then keeps only
    /// those passing geometric and incidence tests. Fewer than five vertices or edges returns an
    /// empty list.
    /// </summary>
    private static List<int[]> BuildGrandAntiprismPentagonalFaces(
        Vector4[] vertices,
        List<Vector2Int> edges,
        Dictionary<Vector2Int, int> triangleUseCounts
    )
    {
        List<int[]> faces = new List<int[]>(20);

        if (vertices == null || vertices.Length < 5 || edges == null || edges.Count < 5)
            return faces;

        HashSet<int>[] adjacency = BuildAdjacency(vertices.Length, edges);
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

        int[] path = new int[5];
        bool[] visited = new bool[vertices.Length];

        // The local search shares path, visited and adjacency with the outer loop;
        // path[0..depth−1] holds the current walk.
        void Search(int start, int current, int depth)
        {
            // At five vertices the walk must close back to start to count as a cycle. It is copied
            // out because path is reused by later branches.
            if (depth == path.Length)
            {
                if (!adjacency[current].Contains(start))
                    return;

                int[] cycle = new int[path.Length];
                Array.Copy(path, cycle, path.Length);

                // The tests run cheapest first and reject at the first failure: no chords, all
                // five points in one plane, equal edge lengths, equal distance from the origin,
                // and then the triangle-count signature.
                if (!CycleIsChordless(cycle, adjacency))
                    return;

                if (!CycleIsPlanar(vertices, cycle))
                    return;

                if (!CycleHasUniformEdgeLength(vertices, cycle))
                    return;

                if (!CycleHasUniformRadius(vertices, cycle))
                    return;

                if (!CycleHasGrandAntiprismPentagonEdgeSignature(cycle, triangleUseCounts))
                    return;

                string key = CycleVertexSetKey(cycle);

                // The same cycle is reached in both walking directions, so a repeated key is
                // dropped and only the first copy is kept.
                if (seen.Add(key))
                    faces.Add(cycle);

                return;
            }

            foreach (int next in adjacency[current])
            {
                // Skipping indices below start means each cycle is found only from its smallest
                // vertex. visited blocks reuse within the walk, including a return to start before
                // depth five.
                if (next < start || visited[next])
                    continue;

                // Mark, recurse, then unmark, so sibling branches can use this vertex again.
                visited[next] = true;
                path[depth] = next;
                Search(start, next, depth + 1);
                visited[next] = false;
            }
        }

        for (int start = 0; start < vertices.Length; start++)
        {
            visited[start] = true;
            path[0] = start;
            Search(start, start, 1);
            visited[start] = false;
        }

        return faces;
    }

    /// <summary>
    /// True only if all five cycle edges exist in the count map and each lies in exactly three
    /// triangles. A missing edge or any other count rejects the cycle.
    /// </summary>
    private static bool CycleHasGrandAntiprismPentagonEdgeSignature(
        int[] cycle,
        Dictionary<Vector2Int, int> triangleUseCounts
    )
    {
        if (cycle == null || cycle.Length != 5 || triangleUseCounts == null)
            return false;

        for (int j = 0; j < cycle.Length; j++)
        {
            Vector2Int edge = Ordered(
                cycle[j],
                cycle[(j + 1) % cycle.Length]
            );

            int count;

            if (!triangleUseCounts.TryGetValue(edge, out count))
                return false;

            if (count != 3)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Uniform tesseract-family models are looked up by string identifier in
    /// CreateCoxeterUniformModel, so the identifier must match one it recognizes.
    /// </summary>
    public static ShapeModel4D CreateTruncatedTesseract(float scale = 1f)
    {
        return CreateCoxeterUniformModel(
            "truncated-tesseract",
            scale
        );
    }

    /// <summary>
    /// Shell variants build the full model and then keep only faces with the listed vertex counts,
    /// here triangles.
    /// </summary>
    public static ShapeModel4D CreateTruncatedTesseractTriangleShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateTruncatedTesseract(scale),
            new[] { 3 }
        );
    }

    /// <summary>
    /// Keeps only the eight-vertex faces of a freshly built truncated tesseract.
    /// </summary>
    public static ShapeModel4D CreateTruncatedTesseractOctagonShell(float scale = 1f)
    {
        return FilterModelByFaceVertexCounts(
            CreateTruncatedTesseract(scale),
            new[] { 8 }
        );
    }

    public static ShapeModel4D CreateTruncatedSixteenCell(float scale = 1f)
    {
        return CreateCoxeterUniformModel(
            "truncated-16-cell",
            scale
        );
    }

    public static ShapeModel4D CreateRectifiedTesseract(float scale = 1f)
    {
        return CreateCoxeterUniformModel(
            "rectified-tesseract",
            scale
        );
    }

    public static ShapeModel4D CreateRectifiedTesseractTriangleShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateRectifiedTesseract(scale),
            new[] { 3 }
        );
    }

    public static ShapeModel4D CreateRectifiedTesseractSquareShell(float scale = 1f)
    {
        return FilterModelByFaceVertexCounts(
            CreateRectifiedTesseract(scale),
            new[] { 4 }
        );
    }

    public static ShapeModel4D CreateBitruncatedTesseract(float scale = 1f)
    {
        return CreateCoxeterUniformModel(
            "bitruncated-tesseract",
            scale
        );
    }

    public static ShapeModel4D CreateBitruncatedTesseractTriangleShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateBitruncatedTesseract(scale),
            new[] { 3 }
        );
    }

    public static ShapeModel4D CreateBitruncatedTesseractSquareShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateBitruncatedTesseract(scale),
            new[] { 4 }
        );
    }

    public static ShapeModel4D CreateBitruncatedTesseractHexagonShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateBitruncatedTesseract(scale),
            new[] { 6 }
        );
    }

    public static ShapeModel4D CreateRuncinatedTesseract(float scale = 1f)
    {
        return CreateCoxeterUniformModel(
            "runcinated-tesseract",
            scale
        );
    }

    public static ShapeModel4D CreateRuncinatedTesseractTriangleShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateRuncinatedTesseract(scale),
            new[] { 3 }
        );
    }

    public static ShapeModel4D CreateRuncinatedTesseractSquareShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateRuncinatedTesseract(scale),
            new[] { 4 }
        );
    }

    public static ShapeModel4D CreateCantellatedTesseract(float scale = 1f)
    {
        return CreateCoxeterUniformModel(
            "cantellated-tesseract",
            scale
        );
    }

    public static ShapeModel4D CreateCantellatedTesseractTriangleShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateCantellatedTesseract(scale),
            new[] { 3 }
        );
    }

    public static ShapeModel4D CreateCantellatedTesseractSquareShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateCantellatedTesseract(scale),
            new[] { 4 }
        );
    }

    public static ShapeModel4D CreateRuncitruncatedSixteenCell(float scale = 1f)
    {
        return CreateCoxeterUniformModel(
            "runcitruncated-16-cell",
            scale
        );
    }

    public static ShapeModel4D CreateRuncitruncatedTesseract(float scale = 1f)
    {
        return CreateCoxeterUniformModel(
            "runcitruncated-tesseract",
            scale
        );
    }

    public static ShapeModel4D CreateRuncitruncatedTesseractTriangleShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateRuncitruncatedTesseract(scale),
            new[] { 3 }
        );
    }

    public static ShapeModel4D CreateRuncitruncatedTesseractSquareShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateRuncitruncatedTesseract(scale),
            new[] { 4 }
        );
    }

    public static ShapeModel4D CreateRuncitruncatedTesseractOctagonShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateRuncitruncatedTesseract(scale),
            new[] { 8 }
        );
    }

    public static ShapeModel4D CreateCantitruncatedTesseract(float scale = 1f)
    {
        return CreateCoxeterUniformModel(
            "cantitruncated-tesseract",
            scale
        );
    }

    public static ShapeModel4D CreateCantitruncatedTesseractTriangleShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateCantitruncatedTesseract(scale),
            new[] { 3 }
        );
    }

    public static ShapeModel4D CreateCantitruncatedTesseractSquareShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateCantitruncatedTesseract(scale),
            new[] { 4 }
        );
    }

    public static ShapeModel4D CreateCantitruncatedTesseractHexagonShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateCantitruncatedTesseract(scale),
            new[] { 6 }
        );
    }

    public static ShapeModel4D CreateCantitruncatedTesseractOctagonShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateCantitruncatedTesseract(scale),
            new[] { 8 }
        );
    }

    public static ShapeModel4D CreateOmnitruncatedTesseract(float scale = 1f)
    {
        return CreateCoxeterUniformModel(
            "omnitruncated-tesseract",
            scale
        );
    }

    public static ShapeModel4D CreateOmnitruncatedTesseractSquareShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateOmnitruncatedTesseract(scale),
            new[] { 4 }
        );
    }

    public static ShapeModel4D CreateOmnitruncatedTesseractHexagonShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateOmnitruncatedTesseract(scale),
            new[] { 6 }
        );
    }

    public static ShapeModel4D CreateOmnitruncatedTesseractOctagonShell(
        float scale = 1f
    )
    {
        return FilterModelByFaceVertexCounts(
            CreateOmnitruncatedTesseract(scale),
            new[] { 8 }
        );
    }

    /// <summary>
    /// Samples a torus-like 3-manifold on a wrapped θ×φ×ψ grid. Each grid vertex links forward
    /// along all three axes and owns three quads, one per axis pair, with modulo wrap closing each
    /// seam. Segment counts are clamped to at least 4 and radii to at least 0.0001.
    /// </summary>
    public static ShapeModel4D CreateTiger(
        int thetaSegments = 20,
        int phiSegments = 20,
        int psiSegments = 12,
        float majorRadiusA = 1f,
        float majorRadiusB = 1f,
        float tubeRadius = 0.4f
    )
    {
        int NTheta = Mathf.Max(4, thetaSegments);
        int NPhi = Mathf.Max(4, phiSegments);
        int NPsi = Mathf.Max(4, psiSegments);

        // psi varies fastest. For example, with defaults (NPhi 20, NPsi 12), θ=1, φ=2, ψ=3 gives
        // (1·20 + 2)·12 + 3 = 267.
        int Index(int theta, int phiIndex, int psi)
        {
            return (theta * NPhi + phiIndex) * NPsi + psi;
        }

        float RA = Mathf.Max(0.0001f, majorRadiusA);
        float RB = Mathf.Max(0.0001f, majorRadiusB);
        float r = Mathf.Max(0.0001f, tubeRadius);
        int vertexCount = NTheta * NPhi * NPsi;
        Vector4[] vertices = new Vector4[vertexCount];
        List<Vector2Int> edges = new List<Vector2Int>(vertexCount * 3);
        List<int[]> faces = new List<int[]>(vertexCount * 3);

        for (int theta = 0; theta < NTheta; theta++)
        {
            float theta1 = Mathf.PI * 2f * theta / NTheta;
            float cosTheta = Mathf.Cos(theta1);
            float sinTheta = Mathf.Sin(theta1);

            for (int phiIndex = 0; phiIndex < NPhi; phiIndex++)
            {
                float phi1 = Mathf.PI * 2f * phiIndex / NPhi;
                float cosPhi = Mathf.Cos(phi1);
                float sinPhi = Mathf.Sin(phi1);

                for (int psi = 0; psi < NPsi; psi++)
                {
                    float psi1 = Mathf.PI * 2f * psi / NPsi;
                    float cosPsi = Mathf.Cos(psi1);
                    float sinPsi = Mathf.Sin(psi1);

                    // θ turns a circle of radius RA + r·cosψ in the x–y plane, and φ turns a
                    // circle of radius RB + r·sinψ in the z–w plane, so ψ trades radius between
                    // the two circles.
                    float x1 = (RA + r * cosPsi) * cosTheta;
                    float y1 = (RA + r * cosPsi) * sinTheta;
                    float x2 = (RB + r * sinPsi) * cosPhi;
                    float y2 = (RB + r * sinPsi) * sinPhi;

                    vertices[Index(theta, phiIndex, psi)] = new Vector4(x1, y1, x2, y2);
                }
            }
        }

        // With the default 20×20×12 grid this emits 4800 vertices, 14400 edges and 14400 quads:
        // three of each per vertex.
        for (int theta = 0; theta < NTheta; theta++)
        {
            int theta2 = (theta + 1) % NTheta;

            for (int phiIndex = 0; phiIndex < NPhi; phiIndex++)
            {
                int phiIndex2 = (phiIndex + 1) % NPhi;

                for (int psi = 0; psi < NPsi; psi++)
                {
                    int psi2 = (psi + 1) % NPsi;
                    int i = Index(theta, phiIndex, psi);

                    edges.Add(Ordered(i, Index(theta2, phiIndex, psi)));
                    edges.Add(Ordered(i, Index(theta, phiIndex2, psi)));
                    edges.Add(Ordered(i, Index(theta, phiIndex, psi2)));

                    // Quad in the θ–ψ direction.
                    faces.Add(new[]
                    {
                        i,
                        Index(theta2, phiIndex, psi),
                        Index(theta2, phiIndex, psi2),
                        Index(theta, phiIndex, psi2)
                    });

                    // Quad in the φ–ψ direction.
                    faces.Add(new[]
                    {
                        i,
                        Index(theta, phiIndex2, psi),
                        Index(theta, phiIndex2, psi2),
                        Index(theta, phiIndex, psi2)
                    });

                    // Quad in the θ–φ direction.
                    faces.Add(new[]
                    {
                        i,
                        Index(theta2, phiIndex, psi),
                        Index(theta2, phiIndex2, psi),
                        Index(theta, phiIndex2, psi)
                    });
                }
            }
        }

        DeduplicateEdges(edges);
        return new ShapeModel4D(vertices, edges, faces, null);
    }

    /// <summary>
    /// Builds a nested torus on a wrapped a×b×c grid: angle a sweeps the outer circle of radius r0,
    /// b sweeps a circle of radius r1 around it, and c sweeps a circle of radius r around that.
    /// Edges and quads follow the same three-per-vertex pattern as the grid torus above, and 3D
    /// cells are also attached.
    /// </summary>
    public static ShapeModel4D CreateThreeTorus(
        int thetaSegments = 24,
        int phiSegments = 12,
        int psiSegments = 12,
        float majorRadius = 1.2f,
        float midRadius = 0.5f,
        float minorRadius = 0.2f
    )
    {
        int n1 = Mathf.Max(4, thetaSegments);
        int n2 = Mathf.Max(4, phiSegments);
        int n3 = Mathf.Max(4, psiSegments);
        float r0 = Mathf.Max(0.0001f, majorRadius);
        float r1 = Mathf.Max(0.0001f, midRadius);
        float r = Mathf.Max(0.0001f, minorRadius);
        int vertexCount = n1 * n2 * n3;
        Vector4[] vertices = new Vector4[vertexCount];
        List<Vector2Int> edges = new List<Vector2Int>(vertexCount * 3);
        List<int[]> faces = new List<int[]>(vertexCount * 3);

        // c varies fastest. With defaults (n2 = 12, n3 = 12), a=1, b=0, c=5 gives (1·12 + 0)·12 +
        // 5 = 149.
        int Index(int a, int b, int c)
        {
            return (a * n2 + b) * n3 + c;
        }

        for (int a = 0; a < n1; a++)
        {
            float a1 = Mathf.PI * 2f * a / n1;
            float ca = Mathf.Cos(a1);
            float sa = Mathf.Sin(a1);

            for (int b = 0; b < n2; b++)
            {
                float b1 = Mathf.PI * 2f * b / n2;
                float cb = Mathf.Cos(b1);
                float sb = Mathf.Sin(b1);

                for (int c = 0; c < n3; c++)
                {
                    float c1 = Mathf.PI * 2f * c / n3;
                    float cc = Mathf.Cos(c1);
                    float sc = Mathf.Sin(c1);
                    // In-plane distance from the centre for the x–y circle. z carries the b
                    // circle's sine term and w carries the c circle's sine term.
                    float innerXY = r0 + (r1 + r * cc) * cb;

                    vertices[Index(a, b, c)] = new Vector4(
                        innerXY * ca,
                        innerXY * sa,
                        (r1 + r * cc) * sb,
                        r * sc
                    );
                }
            }
        }

        for (int a = 0; a < n1; a++)
        {
            int a2 = (a + 1) % n1;

            for (int b = 0; b < n2; b++)
            {
                int b2 = (b + 1) % n2;

                for (int c = 0; c < n3; c++)
                {
                    int c2 = (c + 1) % n3;
                    int i = Index(a, b, c);

                    edges.Add(Ordered(i, Index(a2, b, c)));
                    edges.Add(Ordered(i, Index(a, b2, c)));
                    edges.Add(Ordered(i, Index(a, b, c2)));

                    faces.Add(new[] { i, Index(a2, b, c), Index(a2, b2, c), Index(a, b2, c) });
                    faces.Add(new[] { i, Index(a, b2, c), Index(a, b2, c2), Index(a, b, c2) });
                    faces.Add(new[] { i, Index(a2, b, c), Index(a2, b, c2), Index(a, b, c2) });
                }
            }
        }

        // The local Index is passed in so the cells use the same vertex numbering as the vertices,
        // edges and faces built above.
        List<Cell4D> cells =
            BuildWrappedGridCells3D(
                n1,
                n2,
                n3,
                Index
            );

        DeduplicateEdges(edges);

        return new ShapeModel4D(vertices, edges, faces, cells);
    }
}
