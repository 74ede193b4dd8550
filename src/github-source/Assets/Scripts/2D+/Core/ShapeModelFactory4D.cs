/*
 * Builds vertex, edge and face data for a dodecahedron and for 4D shapes made from permuted seeds.
 * The dodecahedron comes from a fixed icosahedron: triangle centroids become its vertices,
 * triangles sharing a side become its edges, and the triangles around each icosahedron vertex
 * become a face. The 4D paths expand a seed into its distinct permutations (signed ones for the
 * float path) and turn each into a Vector4. They rescale so the farthest vertex lies at
 * MaxCustomPolyhedralScale times the requested scale, join the closest pairs as edges, and search
 * the edge graph for short chordless planar cycles to use as faces. Vertex i and permutation
 * record i stay paired throughout, and the face filters depend on that pairing.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Returns the 12 points (0, ±1, ±phi) and their cyclic shifts, with phi the golden ratio. The
    /// six Vector3 values of each row share one zero axis.
    /// </summary>
    private static Vector3[] CreateIcosahedronVertices()
    {
        // phi = (1 + √5) / 2 ≈ 1.618. With this value the two points (0, 1, phi) and (0, -1, phi)
        // are 2 apart, which is the shortest spacing in the set.
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        return new[]
        {
            new Vector3(0f, 1f, phi), new Vector3(0f, -1f, phi), new Vector3(0f, 1f, -phi), new Vector3(0f, -1f, -phi),
            new Vector3(1f, phi, 0f), new Vector3(-1f, phi, 0f), new Vector3(1f, -phi, 0f), new Vector3(-1f, -phi, 0f),
            new Vector3(phi, 0f, 1f), new Vector3(-phi, 0f, 1f), new Vector3(phi, 0f, -1f), new Vector3(-phi, 0f, -1f)
        };
    }

    /// <summary>
    /// Joins every pair whose squared distance is within 5% of the smallest non-zero squared
    /// distance. For the icosahedron the smallest is 4, so the threshold is 4.2.
    /// </summary>
    private static List<Vector2Int> BuildShortestDistanceEdges(Vector3[] vertices)
    {
        var edges = new List<Vector2Int>();
        // With fewer than two points there are no pairs, so an empty list is returned.
        if (vertices == null || vertices.Length < 2) return edges;
        var minSq = float.MaxValue;
        for (int i = 0; i < vertices.Length; i++)
            for (int j = i + 1; j < vertices.Length; j++)
            {
                float d = (vertices[i] - vertices[j]).sqrMagnitude;
                // Pairs at squared distance 0.0001 or less are left out of the minimum, so
                // coincident points cannot set it to zero.
                if (d > 0.0001f && d < minSq) minSq = d;
            }
        // The 5% margin applies to squared lengths, which is about 2.5% on the length itself. It
        // absorbs float error without reaching the next distance class.
        float threshold = minSq * 1.05f;
        for (int i = 0; i < vertices.Length; i++)
            for (int j = i + 1; j < vertices.Length; j++)
                if ((vertices[i] - vertices[j]).sqrMagnitude <= threshold) edges.Add(new Vector2Int(i, j));
        return edges;
    }

    /// <summary>
    /// The dodecahedron is built as the dual of the icosahedron. Output vertex i is the unit-length
    /// centroid of triangle i, so triangle indices and dodecahedron vertex indices coincide.
    /// </summary>
    private static void BuildDodecahedronFromIcosahedron(out Vector3[] dodecaVertices, out List<Vector2Int> dodecaEdges, out List<int[]> dodecaFaces)
    {
        var icosaVertices = CreateIcosahedronVertices();
        var icosaEdges = BuildShortestDistanceEdges(icosaVertices);
        var icosaTriangles = BuildTriangleFacesFromEdges(icosaVertices.Length, icosaEdges);
        dodecaVertices = new Vector3[icosaTriangles.Count];
        for (int i = 0; i < icosaTriangles.Count; i++)
        {
            var t = icosaTriangles[i];
            // Dividing by 3 gives the centroid, and normalizing puts every dodecahedron vertex on
            // the unit sphere.
            dodecaVertices[i] = ((icosaVertices[t[0]] + icosaVertices[t[1]] + icosaVertices[t[2]]) / 3f).normalized;
        }

        dodecaEdges = new List<Vector2Int>();
        for (int i = 0; i < icosaTriangles.Count; i++)
            for (int j = i + 1; j < icosaTriangles.Count; j++)
                if (CountSharedIndices(icosaTriangles[i], icosaTriangles[j]) == 2)
                    dodecaEdges.Add(new Vector2Int(i, j));

        dodecaFaces = new List<int[]>();
        for (int i = 0; i < icosaVertices.Length; i++)
        {
            var incident = new List<int>();
            for (int j = 0; j < icosaTriangles.Count; j++)
                if (ContainsIndex(icosaTriangles[j], i)) incident.Add(j);
            // Each icosahedron vertex yields one face made of the triangles that touch it. The
            // face is ordered around that vertex's direction so the indices form a cycle. Fewer
            // than three incident triangles yields no face.
            if (incident.Count >= 3) dodecaFaces.Add(OrderFaceCycle(incident, dodecaVertices, icosaVertices[i].normalized));
        }
    }

    /// <summary>
    /// Counts equal pairs across the two arrays. When neither array repeats an index, this is the
    /// number of shared indices.
    /// </summary>
    private static int CountSharedIndices(int[] a, int[] b)
    {
        int count = 0;
        for (int i = 0; i < a.Length; i++)
            for (int j = 0; j < b.Length; j++)
                if (a[i] == b[j]) count++;
        return count;
    }
    private static bool ContainsIndex(int[] values, int target)
    {
        for (int i=0;i<values.Length;i++) if (values[i]==target) return true;
        return false;
    }
    /// <summary>
    /// Sorts the list in place by angle around the normal and returns it as an array. The angle
    /// comes from projecting each unit-length center onto two axes perpendicular to the normal.
    /// Positions are not shifted by a centroid first, so the points must surround the normal's own
    /// axis.
    /// </summary>
    private static int[] OrderFaceCycle(List<int> faceIndices, Vector3[] centers, Vector3 normal)
    {
        var axisU = Vector3.Cross(normal, Vector3.up);
        // When the normal is nearly parallel to Vector3.up, the cross product is close to zero, so
        // Vector3.right supplies the first in-plane axis instead.
        if (axisU.sqrMagnitude < 0.0001f) axisU = Vector3.Cross(normal, Vector3.right);
        axisU.Normalize();
        var axisV = Vector3.Cross(normal, axisU).normalized;
        faceIndices.Sort((left,right)=>{
            var l=centers[left].normalized; var r=centers[right].normalized;
            float leftAngle=Mathf.Atan2(Vector3.Dot(l,axisV),Vector3.Dot(l,axisU));
            float rightAngle=Mathf.Atan2(Vector3.Dot(r,axisV),Vector3.Dot(r,axisU));
            // Atan2 returns angles in (-π, π], so the order starts just past the negative axisU
            // direction and runs toward axisV.
            return leftAngle.CompareTo(rightAngle);
        });
        return faceIndices.ToArray();
    }

    /// <summary>
    /// Uses Newell's method, which sums per-edge terms around the polygon. This gives a normal that
    /// tolerates slightly non-planar faces; its direction flips when the winding is reversed. Null
    /// input or fewer than three indices returns Vector3.forward.
    /// </summary>
    private static Vector3 ComputeFaceNormal(int[] face, Vector3[] vertices)
    {
        if (face == null || vertices == null || face.Length < 3) return Vector3.forward;
        var normal = Vector3.zero;
        for (int i = 0; i < face.Length; i++)
        {
            var a = vertices[face[i]];
            var b = vertices[face[(i + 1) % face.Length]];
            normal += new Vector3((a.y - b.y) * (a.z + b.z), (a.z - b.z) * (a.x + b.x), (a.x - b.x) * (a.y + b.y));
        }
        // The check is on the unnormalized sum, whose length scales with face area. A very small
        // or degenerate face therefore falls back to the fan of cross products from the first
        // vertex, and the first fan triangle with enough area is used.
        if (normal.sqrMagnitude < 0.0001f)
        {
            var origin = vertices[face[0]];
            for (int i = 1; i + 1 < face.Length; i++)
            {
                normal = Vector3.Cross(vertices[face[i]] - origin, vertices[face[i + 1]] - origin);
                if (normal.sqrMagnitude >= 0.0001f) break;
            }
        }
        // If every attempt stays below the threshold, Vector3.forward is returned in place of a
        // zero vector.
        return normal.sqrMagnitude >= 0.0001f ? normal.normalized : Vector3.forward;
    }

    /// <summary>
    /// Returns the mean length of the edges whose two indices lie inside the array. For example,
    /// edges of length 2 and 4 give 3. If there are no usable edges, 1 is returned so callers still
    /// get a non-zero scale.
    /// </summary>
    private static float EstimateAverageEdgeLength(Vector3[] vertices, List<Vector2Int> edges)
    {
        if (vertices == null || edges == null || edges.Count == 0) return 1f;
        float total = 0f;
        int count = 0;
        foreach (var edge in edges)
        {
            if (edge.x < 0 || edge.y < 0 || edge.x >= vertices.Length || edge.y >= vertices.Length) continue;
            total += Vector3.Distance(vertices[edge.x], vertices[edge.y]);
            count++;
        }
        return count > 0 ? total / count : 1f;
    }

    /// <summary>
    /// Emits each pair of consecutive face indices, including the closing pair from last to first,
    /// passes it through Ordered, and then hands the list to DeduplicateEdges. A two-index face
    /// adds its pair twice, once in each direction.
    /// </summary>
    private static List<Vector2Int> BuildEdgesFromFaces(List<int[]> faces)
    {
        var edges = new List<Vector2Int>();
        if (faces == null) return edges;
        foreach (var face in faces)
        {
            if (face == null || face.Length < 2) continue;
            for (int i=0;i<face.Length;i++)
                edges.Add(Ordered(face[i], face[(i+1)%face.Length]));
        }
        DeduplicateEdges(edges);
        return edges;
    }

    /// <summary>
    /// Sorts the indices in place by angle around the normal, measured from their centroid, and
    /// returns them as an array. Because the centroid is subtracted first, the points may lie
    /// anywhere in space. An empty or null list returns an empty array.
    /// </summary>
    private static int[] OrderPointIndicesAroundAxis(List<int> pointIndices, Vector3[] points, Vector3 normal)
    {
        if (pointIndices == null || pointIndices.Count == 0) return System.Array.Empty<int>();
        var center = Vector3.zero;
        foreach (var ix in pointIndices) center += points[ix];
        center /= pointIndices.Count;
        // A normal too short to normalize is replaced by Vector3.forward before the in-plane axes
        // are derived.
        var n = normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.forward;
        var axisU = Vector3.Cross(n, Vector3.up);
        if (axisU.sqrMagnitude < 0.0001f) axisU = Vector3.Cross(n, Vector3.right);
        axisU.Normalize();
        var axisV = Vector3.Cross(n, axisU).normalized;

        pointIndices.Sort((left, right) =>
        {
            var vl = points[left] - center;
            var vr = points[right] - center;
            float al = Mathf.Atan2(Vector3.Dot(vl, axisV), Vector3.Dot(vl, axisU));
            float ar = Mathf.Atan2(Vector3.Dot(vr, axisV), Vector3.Dot(vr, axisU));
            return al.CompareTo(ar);
        });
        return pointIndices.ToArray();
    }

    /// <summary>
    /// The seed must hold at least five values, because each permutation is read at axes 0 to 4.
    /// For example, the seed {0,0,0,1,2} has 5!/3! = 20 distinct permutations, so it gives 20
    /// vertices.
    /// </summary>
    private static ShapeModel4D CreateFiveCellWythoffPermutation(
        string shapeName,
        int[] seed,
        float scale,
        bool includeTriangles,
        bool includeSquares,
        bool includeHexagons,
        FiveCellWythoffFaceFilter faceFilter,
        int expectedVertices,
        int expectedEdges,
        int expectedFaces)
    {
        // Clamping keeps a zero or negative scale from collapsing the shape to a point or
        // mirroring it.
        var clampedScale = Mathf.Max(0.0001f, scale);
        var permutationRecords = GenerateUniquePermutations(seed);
        var simplexVertices = CreateFiveCell(1f);
        var vertices = new Vector4[permutationRecords.Count];
        var maxRadius = 0f;
        for (int i = 0; i < permutationRecords.Count; i++)
        {
            var v = Vector4.zero;
            for (int axis = 0; axis < 5; axis++)
                v += simplexVertices.Vertices[axis] * permutationRecords[i][axis];
            vertices[i] = v;
            maxRadius = Mathf.Max(maxRadius, v.magnitude);
        }
        // Dividing by the largest radius puts the farthest vertex at MaxCustomPolyhedralScale ×
        // scale. If every vertex sits within 0.0001 of the origin, only the clamped scale is
        // applied.
        var normalization = maxRadius > 0.0001f
            ? MaxCustomPolyhedralScale * clampedScale / maxRadius
            : clampedScale;
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] *= normalization;

        var edges = BuildShortestDistanceEdges(vertices);
        var faces = BuildFiveCellWythoffFaces(
            vertices,
            edges,
            permutationRecords,
            includeTriangles,
            includeSquares,
            includeHexagons,
            faceFilter);
        // Receives the actual vertex, edge and face counts alongside the expected ones passed in
        // by the caller.
        WarnIfUnexpectedWythoffCounts(
            shapeName,
            vertices.Length,
            edges.Count,
            faces.Count,
            expectedVertices,
            expectedEdges,
            expectedFaces);
        return new ShapeModel4D(vertices, edges, faces);
    }

    /// <summary>
    /// Sorting first places equal values next to each other. At each depth, a value equal to the
    /// one just tried is skipped, so each distinct arrangement appears once, in ascending
    /// lexicographic order. For example, {1,0,0} yields 001, 010 and 100 rather than six
    /// arrangements.
    /// </summary>
    private static List<int[]> GenerateUniquePermutations(int[] seed)
    {
        var result = new List<int[]>();
        if (seed == null || seed.Length == 0) return result;
        var sortedSeed = (int[])seed.Clone();
        System.Array.Sort(sortedSeed);
        var current = new int[sortedSeed.Length];
        var used = new bool[sortedSeed.Length];
        Backtrack(0);
        return result;

        void Backtrack(int depth)
        {
            if (depth == sortedSeed.Length)
            {
                var permutation = new int[current.Length];
                // current is reused by every branch, so each finished permutation is copied before
                // it is stored.
                System.Array.Copy(current, permutation, current.Length);
                result.Add(permutation);
                return;
            }
            int previousValue = int.MinValue;
            for (int i = 0; i < sortedSeed.Length; i++)
            {
                if (used[i] || sortedSeed[i] == previousValue) continue;
                used[i] = true;
                current[depth] = sortedSeed[i];
                Backtrack(depth + 1);
                used[i] = false;
                // previousValue is set only after a branch returns, so only later equal values at
                // the same depth are skipped.
                previousValue = sortedSeed[i];
            }
        }
    }

    /// <summary>
    /// This is the Vector4 overload of the edge builder and uses the same rule: pairs within 5% of
    /// the smallest non-zero squared distance.
    /// </summary>
    private static List<Vector2Int> BuildShortestDistanceEdges(Vector4[] vertices)
    {
        var edges = new List<Vector2Int>();
        if (vertices == null || vertices.Length < 2) return edges;
        var minSq = float.MaxValue;
        for (int i = 0; i < vertices.Length; i++)
            for (int j = i + 1; j < vertices.Length; j++)
            {
                var d = (vertices[i] - vertices[j]).sqrMagnitude;
                if (d > 0.0001f && d < minSq) minSq = d;
            }
        var threshold = minSq * 1.05f;
        for (int i = 0; i < vertices.Length; i++)
            for (int j = i + 1; j < vertices.Length; j++)
                if ((vertices[i] - vertices[j]).sqrMagnitude <= threshold) edges.Add(new Vector2Int(i, j));
        return edges;
    }

    /// <summary>
    /// The same seen set is shared by all three cycle lengths. Triangles are collected first, then
    /// squares, then hexagons, so faces appear in that order.
    /// </summary>
    private static List<int[]> BuildFiveCellWythoffFaces(
        Vector4[] vertices,
        List<Vector2Int> edges,
        List<int[]> permutations,
        bool includeTriangles,
        bool includeSquares,
        bool includeHexagons,
        FiveCellWythoffFaceFilter faceFilter)
    {
        var faces = new List<int[]>();
        if (vertices == null || edges == null || permutations == null) return faces;
        var adjacency = BuildAdjacency(vertices.Length, edges);
        var seen = new HashSet<string>();
        if (includeTriangles) CollectFiveCellWythoffCycles(3, vertices, permutations, adjacency, faceFilter, seen, faces);
        if (includeSquares) CollectFiveCellWythoffCycles(4, vertices, permutations, adjacency, faceFilter, seen, faces);
        if (includeHexagons) CollectFiveCellWythoffCycles(6, vertices, permutations, adjacency, faceFilter, seen, faces);
        return faces;
    }

    /// <summary>
    /// Builds a symmetric neighbour set for each vertex. Out-of-range indices and self-loops are
    /// skipped, and repeated edges collapse in the HashSet. A negative count yields an empty array.
    /// </summary>
    private static HashSet<int>[] BuildAdjacency(int vertexCount, List<Vector2Int> edges)
    {
        var result = new HashSet<int>[Mathf.Max(0, vertexCount)];
        for (int i = 0; i < result.Length; i++) result[i] = new HashSet<int>();
        if (edges == null) return result;
        for (int i = 0; i < edges.Count; i++)
        {
            var edge = edges[i];
            if (edge.x < 0 || edge.x >= result.Length || edge.y < 0 || edge.y >= result.Length || edge.x == edge.y) continue;
            result[edge.x].Add(edge.y);
            result[edge.y].Add(edge.x);
        }
        return result;
    }

    /// <summary>
    /// Runs a depth-first search from each vertex for closed paths of exactly length vertices. Only
    /// neighbours with a larger index than the start are followed, so each cycle is found only from
    /// its smallest vertex. It is then found once in each direction, and the vertex-set key drops
    /// the second copy.
    /// </summary>
    private static void CollectFiveCellWythoffCycles(
        int length,
        Vector4[] vertices,
        List<int[]> permutations,
        HashSet<int>[] adjacency,
        FiveCellWythoffFaceFilter faceFilter,
        HashSet<string> seen,
        List<int[]> faces)
    {
        if (length < 3 || vertices.Length < length) return;
        var path = new int[length];
        var visited = new bool[vertices.Length];

        for (int start = 0; start < vertices.Length; start++)
        {
            // Marking the start stops the path from revisiting it before the closing check.
            visited[start] = true;
            path[0] = start;
            Search(start, start, 1);
            visited[start] = false;
        }

        void Search(int start, int current, int depth)
        {
            if (depth == length)
            {
                // The path closes into a cycle only if its last vertex is adjacent to the start.
                // For example, 0→3→7→4 becomes a square only when 4 and 0 share an edge.
                if (!adjacency[current].Contains(start)) return;
                var cycle = new int[length];
                System.Array.Copy(path, cycle, length);
                // The checks run from cheapest to most specific: no chords, then all points in one
                // plane, then the shape-specific filter, then the duplicate check.
                if (!CycleIsChordless(cycle, adjacency)) return;
                if (!CycleIsPlanar(vertices, cycle)) return;
                if (!PassesFiveCellWythoffFaceFilter(cycle, permutations, faceFilter)) return;
                var key = CycleVertexSetKey(cycle);
                if (!seen.Add(key)) return;
                faces.Add(cycle);
                return;
            }

            foreach (var next in adjacency[current])
            {
                // Since next cannot be below start and start is already visited, this also rules
                // out stepping back to the start early.
                if (next < start || visited[next]) continue;
                visited[next] = true;
                path[depth] = next;
                Search(start, next, depth + 1);
                visited[next] = false;
            }
        }
    }

    /// <summary>
    /// Rejects a cycle if any two non-consecutive members are adjacent. Such a chord would split it
    /// into smaller faces. Pairs with separation 1 or length − 1, including the wrap from last to
    /// first, are cycle edges and are skipped. A triangle has only such pairs, so it always passes.
    /// </summary>
    private static bool CycleIsChordless(int[] cycle, HashSet<int>[] adjacency)
    {
        int length = cycle.Length;
        for (int i = 0; i < length; i++)
        {
            for (int j = i + 1; j < length; j++)
            {
                int separation = j - i;
                if (separation == 1 || separation == length - 1) continue;
                if (adjacency[cycle[i]].Contains(cycle[j])) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds an orthonormal basis from the offsets to the first vertex, removing from each offset
    /// its components along the basis found so far. A residual with squared length at or below
    /// NonFiniteGeneralChainSolveEpsilon adds no new direction. A third independent direction means
    /// the cycle is not planar.
    /// </summary>
    private static bool CycleIsPlanar(Vector4[] vertices, int[] cycle)
    {
        var basis = new List<Vector4>(2);
        var origin = vertices[cycle[0]];
        for (int i = 1; i < cycle.Length; i++)
        {
            var v = vertices[cycle[i]] - origin;
            for (int b = 0; b < basis.Count; b++) v -= basis[b] * Vector4.Dot(v, basis[b]);
            if (v.sqrMagnitude <= NonFiniteGeneralChainSolveEpsilon) continue;
            if (basis.Count >= 2) return false;
            basis.Add(v.normalized);
        }
        return true;
    }

    /// <summary>
    /// Compares each squared edge length with the first edge, within the larger of 0.0001 and 0.15%
    /// of it. For example, a first edge of 4 gives a tolerance of 0.006, so an edge of 4.01 fails.
    /// Fewer than three vertices returns false.
    /// </summary>
    private static bool CycleHasUniformEdgeLength(Vector4[] vertices, int[] cycle)
    {
        if (vertices == null || cycle == null || cycle.Length < 3) return false;
        float first = (vertices[cycle[0]] - vertices[cycle[1]]).sqrMagnitude;
        float tolerance = Mathf.Max(0.0001f, first * 0.0015f);
        for (int i = 1; i < cycle.Length; i++)
        {
            float length = (vertices[cycle[i]] - vertices[cycle[(i + 1) % cycle.Length]]).sqrMagnitude;
            if (Mathf.Abs(length - first) > tolerance) return false;
        }
        return true;
    }

    /// <summary>
    /// Compares each vertex's squared distance from the cycle centroid with the first vertex's,
    /// using the same tolerance rule as the edge-length check. Fewer than three vertices returns
    /// false.
    /// </summary>
    private static bool CycleHasUniformRadius(Vector4[] vertices, int[] cycle)
    {
        if (vertices == null || cycle == null || cycle.Length < 3) return false;
        var center = Vector4.zero;
        for (int i = 0; i < cycle.Length; i++) center += vertices[cycle[i]];
        center /= cycle.Length;
        float first = (vertices[cycle[0]] - center).sqrMagnitude;
        float tolerance = Mathf.Max(0.0001f, first * 0.0015f);
        for (int i = 1; i < cycle.Length; i++)
        {
            float radius = (vertices[cycle[i]] - center).sqrMagnitude;
            if (Mathf.Abs(radius - first) > tolerance) return false;
        }
        return true;
    }

    /// <summary>
    /// Cycle indices are also indices into permutations, because vertex i was built from
    /// permutation record i. Only two cases are restricted: squares under CantellatedFiveCell and
    /// hexagons under RuncitruncatedFiveCell. All other combinations pass.
    /// </summary>
    private static bool PassesFiveCellWythoffFaceFilter(
        int[] cycle,
        List<int[]> permutations,
        FiveCellWythoffFaceFilter faceFilter)
    {
        // A cantellated square is kept only if one axis takes exactly the values {0,1} across its
        // vertices and some axis takes exactly {1,2}.
        if (faceFilter == FiveCellWythoffFaceFilter.CantellatedFiveCell && cycle.Length == 4)
            return CycleHasCoordinateValuePair(cycle, permutations, 0, 1) &&
                   CycleHasCoordinateValuePair(cycle, permutations, 1, 2);
        return faceFilter != FiveCellWythoffFaceFilter.RuncitruncatedFiveCell ||
               cycle.Length != 6 ||
               CycleVaryingCoordinatesUseExactValues(cycle, permutations, 0, 1, 2);
    }

    /// <summary>
    /// An axis qualifies when both values appear on it across the cycle and no other value does.
    /// For example, 0,1,1,0 matches (0,1), but 0,1,2,0 does not. Only axes 0 to 4 are checked.
    /// </summary>
    private static bool CycleHasCoordinateValuePair(
        int[] cycle,
        List<int[]> permutations,
        int valueA,
        int valueB)
    {
        for (int axis = 0; axis < 5; axis++)
        {
            bool hasA = false;
            bool hasB = false;
            bool hasOther = false;
            for (int i = 0; i < cycle.Length; i++)
            {
                int value = permutations[cycle[i]][axis];
                if (value == valueA) hasA = true;
                else if (value == valueB) hasB = true;
                else hasOther = true;
            }
            if (hasA && hasB && !hasOther) return true;
        }
        return false;
    }

    /// <summary>
    /// Every axis whose values vary over the cycle must use all three values and nothing else, and
    /// at least one axis must vary. For example, 0,1,2,2,1,0 qualifies, while 0,1,1,0,0,1 fails
    /// because 2 is missing.
    /// </summary>
    private static bool CycleVaryingCoordinatesUseExactValues(
        int[] cycle,
        List<int[]> permutations,
        int valueA,
        int valueB,
        int valueC)
    {
        bool hasVariedCoordinate = false;
        for (int axis = 0; axis < 5; axis++)
        {
            bool hasA = false;
            bool hasB = false;
            bool hasC = false;
            bool hasOther = false;
            for (int i = 0; i < cycle.Length; i++)
            {
                int value = permutations[cycle[i]][axis];
                if (value == valueA) hasA = true;
                else if (value == valueB) hasB = true;
                else if (value == valueC) hasC = true;
                else hasOther = true;
            }
            // Each flag counts as one kind, so a constant axis counts as one kind and is skipped.
            int coordinateKinds = (hasA ? 1 : 0) + (hasB ? 1 : 0) + (hasC ? 1 : 0) + (hasOther ? 1 : 0);
            if (coordinateKinds <= 1) continue;
            if (!hasA || !hasB || !hasC || hasOther) return false;
            hasVariedCoordinate = true;
        }
        return hasVariedCoordinate;
    }

    /// <summary>
    /// The seed must hold at least four values, because each signed permutation is read at indices
    /// 0 to 3. For example, {0,0,1,1} has 6 arrangements, each with 4 sign choices, giving 24
    /// vertices.
    /// </summary>
    private static ShapeModel4D CreateTesseractWythoffSignedPermutation(
        string shapeName,
        float[] seed,
        float scale,
        bool includeTriangles,
        bool includeSquares,
        bool includeHexagons,
        bool includeOctagons,
        TesseractWythoffFaceFilter faceFilter,
        int expectedVertices,
        int expectedEdges,
        int expectedFaces)
    {
        var clampedScale = Mathf.Max(0.0001f, scale);
        var permutations = GenerateUniqueSignedPermutations(seed);
        var vertices = new Vector4[permutations.Count];
        float maxRadius = 0f;
        for (int i = 0; i < permutations.Count; i++)
        {
            float[] p = permutations[i];
            vertices[i] = new Vector4(p[0], p[1], p[2], p[3]);
            maxRadius = Mathf.Max(maxRadius, vertices[i].magnitude);
        }
        // As in the five-cell path, the farthest vertex is scaled to MaxCustomPolyhedralScale ×
        // scale unless every vertex lies at the origin within 0.0001.
        float normalization = maxRadius > 0.0001f
            ? MaxCustomPolyhedralScale * clampedScale / maxRadius
            : clampedScale;
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] *= normalization;

        var edges = BuildShortestDistanceEdges(vertices);
        var faces = BuildTesseractWythoffFaces(
            vertices,
            edges,
            permutations,
            includeTriangles,
            includeSquares,
            includeHexagons,
            includeOctagons,
            faceFilter);
        WarnIfUnexpectedWythoffCounts(
            shapeName,
            vertices.Length,
            edges.Count,
            faces.Count,
            expectedVertices,
            expectedEdges,
            expectedFaces);
        return new ShapeModel4D(vertices, edges, faces);
    }

    /// <summary>
    /// Produces the distinct arrangements of the seed and then every sign choice for their non-zero
    /// entries. The seen set of rounded keys drops any repeat left after the approximate-equality
    /// skip. For example, {1,2} gives 2 arrangements × 4 sign choices = 8 vertices.
    /// </summary>
    private static List<float[]> GenerateUniqueSignedPermutations(float[] seed)
    {
        var result = new List<float[]>();
        if (seed == null || seed.Length == 0) return result;
        var sortedSeed = (float[])seed.Clone();
        System.Array.Sort(sortedSeed);
        var current = new float[sortedSeed.Length];
        var used = new bool[sortedSeed.Length];
        var seen = new HashSet<string>();
        PermuteBacktrack(0);
        return result;

        void PermuteBacktrack(int depth)
        {
            if (depth == sortedSeed.Length)
            {
                var absolutePermutation = new float[current.Length];
                System.Array.Copy(current, absolutePermutation, current.Length);
                AddSignedVariants(absolutePermutation);
                return;
            }

            bool hasPrevious = false;
            float previousValue = 0f;
            for (int i = 0; i < sortedSeed.Length; i++)
            {
                if (used[i]) continue;
                // Values that ApproximatelyFloat treats as equal count as repeats at the same
                // depth, so near-identical seed entries do not multiply the arrangements.
                if (hasPrevious && ApproximatelyFloat(sortedSeed[i], previousValue)) continue;
                used[i] = true;
                current[depth] = sortedSeed[i];
                PermuteBacktrack(depth + 1);
                used[i] = false;
                previousValue = sortedSeed[i];
                hasPrevious = true;
            }
        }

        void AddSignedVariants(float[] permutation)
        {
            var signed = new float[permutation.Length];
            SignBacktrack(0);

            void SignBacktrack(int axis)
            {
                if (axis == permutation.Length)
                {
                    string key = SignedPermutationKey(signed);
                    if (!seen.Add(key)) return;
                    var stored = new float[signed.Length];
                    System.Array.Copy(signed, stored, signed.Length);
                    result.Add(stored);
                    return;
                }

                // An entry within NonFiniteGeneralChainSolveEpsilon of zero is written as exactly
                // 0 and gets no sign split. This avoids a separate +0 and −0 variant.
                if (Mathf.Abs(permutation[axis]) <= NonFiniteGeneralChainSolveEpsilon)
                {
                    signed[axis] = 0f;
                    SignBacktrack(axis + 1);
                    return;
                }

                // The positive sign is tried before the negative one, so within each arrangement
                // the variants are ordered with positive before negative, axis by axis.
                signed[axis] = permutation[axis];
                SignBacktrack(axis + 1);
                signed[axis] = -permutation[axis];
                SignBacktrack(axis + 1);
            }
        }
    }

    /// <summary>
    /// Turns each value into an integer count of 1/100000 steps and joins them with commas. For
    /// example, {1, −0.5} becomes "100000,-50000", and values within about 0.000005 of each other
    /// share a key.
    /// </summary>
    private static string SignedPermutationKey(float[] values)
    {
        var builder = new StringBuilder(values.Length * 8);
        for (int i = 0; i < values.Length; i++)
        {
            if (i > 0) builder.Append(',');
            builder.Append(Mathf.RoundToInt(values[i] * 100000f));
        }
        return builder.ToString();
    }

    /// <summary>
    /// With no source vertices, an empty model is returned. With no allowed counts given, a new
    /// model is built on the source's own vertex, edge and face references.
    /// </summary>
    private static ShapeModel4D FilterModelByFaceVertexCounts(ShapeModel4D source, params int[] allowedFaceVertexCounts)
    {
        if (source == null || source.Vertices == null || source.Vertices.Length == 0)
            return new ShapeModel4D(System.Array.Empty<Vector4>());
        if (allowedFaceVertexCounts == null || allowedFaceVertexCounts.Length == 0)
            return new ShapeModel4D(source.Vertices, source.EdgePairs, source.FacePolygons);

        var allowed = new HashSet<int>(allowedFaceVertexCounts);
        var keptFaces = new List<int[]>();
        var usedVertices = new HashSet<int>();
        var usedEdges = new HashSet<Vector2Int>();
        foreach (var face in source.FacePolygons)
        {
            // Faces that are null, have fewer than three indices, or have a vertex count outside
            // the allowed set are dropped.
            if (face == null || face.Length < 3 || !allowed.Contains(face.Length)) continue;
            var copy = new int[face.Length];
            System.Array.Copy(face, copy, face.Length);
            keptFaces.Add(copy);
            for (int j = 0; j < copy.Length; j++)
            {
                int a = copy[j];
                int b = copy[(j + 1) % copy.Length];
                usedVertices.Add(a);
                usedVertices.Add(b);
                // Edges are taken only from kept faces, so source edges that lie on no kept face
                // are removed. The HashSet merges a side shared by two faces.
                usedEdges.Add(Ordered(a, b));
            }
        }
        if (keptFaces.Count == 0) return new ShapeModel4D(System.Array.Empty<Vector4>());

        // Sorting the old indices keeps the survivors in their original relative order. For
        // example, kept vertices 2, 5 and 9 become 0, 1 and 2, so face {5,2,9} becomes {1,0,2}.
        var oldIndices = new List<int>(usedVertices);
        oldIndices.Sort();
        var remap = new Dictionary<int, int>(oldIndices.Count);
        var vertices = new Vector4[oldIndices.Count];
        for (int i = 0; i < oldIndices.Count; i++)
        {
            int oldIndex = oldIndices[i];
            remap[oldIndex] = i;
            vertices[i] = source.Vertices[oldIndex];
        }

        var faces = new List<int[]>(keptFaces.Count);
        foreach (var face in keptFaces)
        {
            var remapped = new int[face.Length];
            for (int i = 0; i < face.Length; i++) remapped[i] = remap[face[i]];
            faces.Add(remapped);
        }

        var edges = new List<Vector2Int>(usedEdges.Count);
        foreach (var edge in usedEdges) edges.Add(Ordered(remap[edge.x], remap[edge.y]));
        // Sorting by x and then y makes the edge order independent of HashSet enumeration.
        edges.Sort((a, b) =>
        {
            int c = a.x.CompareTo(b.x);
            return c != 0 ? c : a.y.CompareTo(b.y);
        });
        return new ShapeModel4D(vertices, edges, faces);
    }
}
