/*
 * Builds and cleans 4D shape models. Welding snaps vertices to a rounded grid, merges those that
 * land in the same cell, and rewrites edges, faces and cells onto the merged indices.
 * Wythoff-style models start from signed permutations of seed coordinates, scaled to a fixed
 * radius. Their faces are found by depth-first search for closed cycles of length 3, 4, 6 or 8 in
 * the edge graph, each kept only if chordless, planar and accepted by a per-shape filter. Those
 * filters classify squares by per-axis absolute coordinate values and sign masks. Faces are
 * deduplicated with string keys built from sorted or canonicalized vertex lists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Two vertices merge only when all four coordinates round to the same integer after
    /// multiplying by 1/epsilon. Points closer than epsilon can still stay apart: with epsilon
    /// 1E-04, x = 0.12344 rounds to 1234 and x = 0.12346 rounds to 1235. The first vertex seen in a
    /// cell keeps its exact position.
    /// </summary>
    private static ShapeModel4D WeldCoincidentVertices(ShapeModel4D source, float epsilon = 1E-04f)
    {
        // Without vertices there is nothing to remap, so an empty model is returned even if edges,
        // faces or cells exist.
        if (source == null || source.Vertices == null || source.Vertices.Length == 0)
            return new ShapeModel4D(Array.Empty<Vector4>(), null, null, null);

        // Clamping keeps a zero or negative epsilon from dividing by zero or flipping signs;
        // either gives a scale of 1E+07.
        float scale = 1f / Mathf.Max(1E-07f, epsilon);
        List<Vector4> weldedVertices = new List<Vector4>(source.Vertices.Length);
        int[] remap = new int[source.Vertices.Length];
        Dictionary<string, int> indexByKey = new Dictionary<string, int>(source.Vertices.Length, StringComparer.Ordinal);

        for (int i = 0; i < source.Vertices.Length; i++)
        {
            Vector4 vertex = source.Vertices[i];
            string key = string.Format(
                "{0},{1},{2},{3}",
                Mathf.RoundToInt(vertex.x * scale),
                Mathf.RoundToInt(vertex.y * scale),
                Mathf.RoundToInt(vertex.z * scale),
                Mathf.RoundToInt(vertex.w * scale));
            // remap gets an entry for every source vertex, so later steps can translate any
            // original index in constant time.
            if (!indexByKey.TryGetValue(key, out int welded))
            {
                welded = weldedVertices.Count;
                weldedVertices.Add(vertex);
                indexByKey[key] = welded;
            }
            remap[i] = welded;
        }

        List<Vector2Int> edges = new List<Vector2Int>();
        if (source.EdgePairs != null)
        {
            for (int i = 0; i < source.EdgePairs.Count; i++)
            {
                Vector2Int edge = source.EdgePairs[i];
                // Edge endpoints index remap directly, so they must be valid source vertex
                // indices.
                int a = remap[edge.x];
                int b = remap[edge.y];
                // An edge whose two ends welded into one vertex would be a loop and is dropped.
                // Ordering the pair makes (5,2) and (2,5) equal for the later deduplication.
                if (a == b)
                    continue;
                edges.Add(Ordered(a, b));
            }
        }

        List<int[]> faces = new List<int[]>();
        HashSet<string> seenFaces = new HashSet<string>(StringComparer.Ordinal);
        Dictionary<string, int> indexByFaceKey = new Dictionary<string, int>(StringComparer.Ordinal);
        // -1 marks a source face that produced no output face. Cells read this map and skip such
        // entries.
        int[] faceRemap = source.FacePolygons != null ? new int[source.FacePolygons.Count] : Array.Empty<int>();
        for (int i = 0; i < faceRemap.Length; i++)
            faceRemap[i] = -1;
        if (source.FacePolygons != null)
        {
            for (int faceIndex = 0; faceIndex < source.FacePolygons.Count; faceIndex++)
            {
                int[] face = source.FacePolygons[faceIndex];
                // Faces with fewer than three indices are skipped and keep -1 in faceRemap.
                if (face == null || face.Length < 3)
                    continue;

                List<int> welded = new List<int>(face.Length);
                HashSet<int> localSeen = new HashSet<int>();
                int previous = -1;
                // Repeats are dropped whether adjacent or not, and the first occurrence keeps its
                // place. Example: [0,1,1,2,0] becomes [0,1,2].
                for (int i = 0; i < face.Length; i++)
                {
                    int mapped = remap[face[i]];
                    if (welded.Count > 0 && mapped == previous)
                        continue;
                    if (!localSeen.Add(mapped))
                        continue;
                    welded.Add(mapped);
                    previous = mapped;
                }

                if (welded.Count >= 2 && welded[0] == welded[welded.Count - 1])
                    welded.RemoveAt(welded.Count - 1);
                // Welding can collapse a polygon to a segment or point. Such faces are dropped and
                // stay -1 in faceRemap.
                if (new HashSet<int>(welded).Count < 3)
                    continue;

                // The canonical cycle makes one polygon listed from any start or in either
                // direction give one key. Several source faces can therefore share one output face
                // index.
                int[] mappedFace = CanonicalizeFaceCycle(welded);
                string key = BuildFaceKey(mappedFace);
                if (!indexByFaceKey.TryGetValue(key, out int mappedFaceIndex))
                {
                    mappedFaceIndex = faces.Count;
                    indexByFaceKey[key] = mappedFaceIndex;
                    seenFaces.Add(key);
                    faces.Add(mappedFace);
                }

                faceRemap[faceIndex] = mappedFaceIndex;
            }
        }

        List<Cell4D> cells = new List<Cell4D>();
        if (source.Cells != null)
        {
            for (int cellIndex = 0; cellIndex < source.Cells.Count; cellIndex++)
            {
                Cell4D cell = source.Cells[cellIndex];
                // Cells with fewer than four vertex indices are dropped. Kept cells list remapped
                // vertices without removing duplicates created by welding.
                if (cell?.VertexIndices == null || cell.VertexIndices.Length < 4)
                    continue;

                List<int> mappedCellVertices = new List<int>(cell.VertexIndices.Length);
                for (int i = 0; i < cell.VertexIndices.Length; i++)
                    mappedCellVertices.Add(remap[cell.VertexIndices[i]]);
                List<int> mappedCellFaces = null;
                // Face indices outside the source range, or pointing at dropped faces, are left
                // out silently. A cell can end with an empty face list.
                if (cell.FaceIndices != null && cell.FaceIndices.Length > 0 && faceRemap.Length > 0)
                {
                    mappedCellFaces = new List<int>(cell.FaceIndices.Length);
                    for (int faceArrayIndex = 0; faceArrayIndex < cell.FaceIndices.Length; faceArrayIndex++)
                    {
                        int faceIndex = cell.FaceIndices[faceArrayIndex];
                        if (faceIndex >= 0 && faceIndex < faceRemap.Length)
                        {
                            int mapped = faceRemap[faceIndex];
                            if (mapped >= 0)
                                mappedCellFaces.Add(mapped);
                        }
                    }
                }

                cells.Add(new Cell4D(mappedCellVertices, null, mappedCellFaces));
            }
        }

        // Deduplication runs after remapping because distinct source edges can weld onto the same
        // pair.
        DeduplicateEdges(edges);
        return new ShapeModel4D(weldedVertices.ToArray(), edges, faces, cells);
    }

    /// <summary>
    /// Returns the lexicographically smallest reading of the cycle over every start and both
    /// directions. minIndex starts the smallest forward reading and maxIndex starts the smallest
    /// backward reading; the two winners are then compared. Example: [3,1,2] and [3,2,1] both
    /// become [1,2,3]. For [3,2,1], both indices are 2, the backward reading 1,2,3 beats the
    /// forward 1,3,2, and it is copied out.
    /// </summary>
    private static int[] CanonicalizeFaceCycle(List<int> face)
    {
        if (face == null || face.Count == 0)
            return Array.Empty<int>();

        int count = face.Count;
        int minIndex = 0;
        int maxIndex = 0;
        for (int i = 1; i < count; i++)
        {
            if (CompareFaceRotation(face, i, minIndex, reverse: false) < 0)
                minIndex = i;
            if (CompareFaceRotation(face, i, maxIndex, reverse: true) < 0)
                maxIndex = i;
        }

        bool reverse = CompareReverseAgainstForward(face, maxIndex, minIndex) < 0;
        int[] canonical = new int[count];
        for (int i = 0; i < count; i++)
        {
            int sourceIndex = reverse ? (maxIndex - i + count) % count : (minIndex + i) % count;
            canonical[i] = face[sourceIndex];
        }
        return canonical;
    }

    /// <summary>
    /// Compares two readings of the cycle element by element, both forward or both backward, from
    /// the given starts. Modulo wrap lets any start read the whole cycle.
    /// </summary>
    private static int CompareFaceRotation(List<int> face, int leftStart, int rightStart, bool reverse)
    {
        int count = face.Count;
        for (int i = 0; i < count; i++)
        {
            int left = reverse ? (leftStart - i + count) % count : (leftStart + i) % count;
            int right = reverse ? (rightStart - i + count) % count : (rightStart + i) % count;
            int comparison = face[left].CompareTo(face[right]);
            if (comparison != 0)
                return comparison;
        }
        return 0;
    }

    /// <summary>
    /// Compares the backward reading from reverseStart with the forward reading from forwardStart.
    /// A negative result means the backward reading is smaller.
    /// </summary>
    private static int CompareReverseAgainstForward(List<int> face, int reverseStart, int forwardStart)
    {
        int count = face.Count;
        for (int i = 0; i < count; i++)
        {
            int left = (reverseStart - i + count) % count;
            int right = (forwardStart + i) % count;
            int comparison = face[left].CompareTo(face[right]);
            if (comparison != 0)
                return comparison;
        }
        return 0;
    }

    /// <summary>
    /// Joins indices with commas in their given order. Equal keys need equal order, which
    /// canonicalization provides.
    /// </summary>
    private static string BuildFaceKey(int[] face)
    {
        if (face == null || face.Length == 0)
            return string.Empty;
        StringBuilder builder = new StringBuilder(face.Length * 4);
        for (int i = 0; i < face.Length; i++)
        {
            if (i > 0)
                builder.Append(',');
            builder.Append(face[i]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// One seen set is shared by all lengths, and faces come out grouped in the order triangles,
    /// squares, hexagons, octagons. Null inputs give an empty list.
    /// </summary>
    private static List<int[]> BuildTesseractWythoffFaces(
        Vector4[] vertices,
        List<Vector2Int> edges,
        List<float[]> coordinates,
        bool includeTriangles,
        bool includeSquares,
        bool includeHexagons,
        bool includeOctagons,
        TesseractWythoffFaceFilter faceFilter)
    {
        List<int[]> faces = new List<int[]>();
        if (vertices == null || edges == null || coordinates == null)
            return faces;

        HashSet<int>[] adjacency = BuildAdjacency(vertices.Length, edges);
        HashSet<string> seen = new HashSet<string>();
        if (includeTriangles)
            CollectTesseractWythoffCycles(3, vertices, coordinates, adjacency, faceFilter, seen, faces);
        if (includeSquares)
            CollectTesseractWythoffCycles(4, vertices, coordinates, adjacency, faceFilter, seen, faces);
        if (includeHexagons)
            CollectTesseractWythoffCycles(6, vertices, coordinates, adjacency, faceFilter, seen, faces);
        if (includeOctagons)
            CollectTesseractWythoffCycles(8, vertices, coordinates, adjacency, faceFilter, seen, faces);
        return faces;
    }

    private static void CollectTesseractWythoffCycles(
        int length,
        Vector4[] vertices,
        List<float[]> coordinates,
        HashSet<int>[] adjacency,
        TesseractWythoffFaceFilter faceFilter,
        HashSet<string> seen,
        List<int[]> faces)
    {
        // A cycle needs at least three vertices and cannot be longer than the vertex count.
        if (length < 3 || vertices.Length < length)
            return;

        int[] path = new int[length];
        bool[] visited = new bool[vertices.Length];

        // depth counts the vertices placed in path so far. When path is full, the last vertex must
        // connect back to start to close the cycle.
        void Search(int start, int current, int depth)
        {
            if (depth == length)
            {
                if (!adjacency[current].Contains(start))
                    return;
                int[] cycle = new int[length];
                Array.Copy(path, cycle, length);
                if (!CycleIsChordless(cycle, adjacency) || !CycleIsPlanar(vertices, cycle) || !PassesTesseractWythoffFaceFilter(cycle, coordinates, faceFilter))
                    return;
                // The key is the sorted vertex set, so the two traversal directions of one cycle,
                // or different cycles on the same vertices, keep only the first found.
                string key = CycleVertexSetKey(cycle);
                if (seen.Add(key))
                    faces.Add(cycle);
                return;
            }

            foreach (int next in adjacency[current])
            {
                // Only vertices with index at least start may join, so each cycle is found only
                // from its lowest vertex. visited stops a vertex from appearing twice on the path.
                if (next < start || visited[next])
                    continue;
                visited[next] = true;
                path[depth] = next;
                Search(start, next, depth + 1);
                visited[next] = false;
            }
        }

        // Each start is marked visited during its own search so the path cannot return to it
        // before closing. It is unmarked afterwards so later searches with higher starts skip it
        // only by the index rule.
        for (int start = 0; start < vertices.Length; start++)
        {
            visited[start] = true;
            path[0] = start;
            Search(start, start, 1);
            visited[start] = false;
        }
    }

    /// <summary>
    /// Only four-cycles under the CantellatedTesseract filter are tested. Those matching the
    /// interior pattern are rejected, and every other cycle passes.
    /// </summary>
    private static bool PassesTesseractWythoffFaceFilter(int[] cycle, List<float[]> coordinates, TesseractWythoffFaceFilter faceFilter)
    {
        return faceFilter != TesseractWythoffFaceFilter.CantellatedTesseract
            || cycle.Length != 4
            || !IsCantellatedTesseractInteriorDiagonalSquare(cycle, coordinates);
    }

    /// <summary>
    /// Checks each axis across the four vertices. An axis is ignored when its absolute value is
    /// constant and its signs do not cross. If the absolute value is constant but signs cross, it
    /// counts as a matching axis. If the absolute value varies between exactly two levels with one
    /// sign, its sign is recorded. Any other axis rejects the square.
    /// </summary>
    private static bool IsCantellatedTesseractInteriorDiagonalSquare(int[] cycle, List<float[]> coordinates)
    {
        int matchingAxisCount = 0;
        List<int> edgeAxisSigns = new List<int>(2);
        for (int axis = 0; axis < 4; axis++)
        {
            float minAbs = float.MaxValue;
            float maxAbs = 0f;
            bool hasNegative = false;
            bool hasPositive = false;
            for (int i = 0; i < cycle.Length; i++)
            {
                float coordinateValue = coordinates[cycle[i]][axis];
                float absoluteValue = Mathf.Abs(coordinateValue);
                minAbs = Mathf.Min(minAbs, absoluteValue);
                maxAbs = Mathf.Max(maxAbs, absoluteValue);
                if (coordinateValue < -1E-04f)
                    hasNegative = true;
                else if (coordinateValue > 1E-04f)
                    hasPositive = true;
            }

            // True when the absolute values differ along this axis, despite the name.
            bool interiorConstant = !ApproximatelyFloat(minAbs, maxAbs);
            bool edgeTransition = hasNegative && hasPositive;
            if (!interiorConstant && !edgeTransition)
                continue;

            bool vertexMatchesPattern = true;
            bool hasMaxAbsAxisVertex = false;
            bool hasOtherAbsAxisVertex = false;
            for (int i = 0; i < cycle.Length; i++)
            {
                float absoluteValue = Mathf.Abs(coordinates[cycle[i]][axis]);
                // hasMaxAbsAxisVertex is set for vertices at the minimum absolute value, as the
                // names stand. A third distinct level clears vertexMatchesPattern.
                if (ApproximatelyFloat(absoluteValue, minAbs))
                    hasMaxAbsAxisVertex = true;
                else if (ApproximatelyFloat(absoluteValue, maxAbs))
                    hasOtherAbsAxisVertex = true;
                else
                    vertexMatchesPattern = false;
            }

            if (!interiorConstant && edgeTransition && vertexMatchesPattern && hasMaxAbsAxisVertex)
            {
                matchingAxisCount++;
            }
            else if (interiorConstant && !edgeTransition && hasMaxAbsAxisVertex && hasOtherAbsAxisVertex)
            {
                edgeAxisSigns.Add(hasPositive ? 1 : -1);
            }
            else
            {
                return false;
            }
        }

        // Example that returns true: axis 0 is ±1, axis 1 takes 1 and 2, axis 2 takes -1 and -2,
        // and axis 3 stays at 3. That gives one matching axis and recorded signs +1 and -1.
        return matchingAxisCount == 1 && edgeAxisSigns.Count == 2 && edgeAxisSigns[0] != edgeAxisSigns[1];
    }

    /// <summary>
    /// The raw coordinates, together with orbit ids, are what the face filters read. The scaled
    /// vertices drive edges and planarity. Scaling puts the farthest vertex at
    /// MaxCustomPolyhedralScale times the scale, with scale clamped to at least 1E-04. The model is
    /// built without cells, and a count mismatch only logs a warning.
    /// </summary>
    private static ShapeModel4D CreateTwentyFourCellWythoffSignedPermutation(
        string shapeName,
        float[][] seeds,
        float scale,
        bool evenPermutationsOnly,
        bool includeTriangles,
        bool includeSquares,
        bool includeHexagons,
        bool includeOctagons,
        TwentyFourCellWythoffFaceFilter faceFilter,
        int expectedVertices,
        int expectedEdges,
        int expectedFaces)
    {
        float resolvedScale = Mathf.Max(1E-04f, scale);
        List<float[]> coordinates = GenerateUniqueTwentyFourCellSignedPermutations(seeds, evenPermutationsOnly, out List<int> orbitIds);
        Vector4[] vertices = new Vector4[coordinates.Count];
        float maxMagnitude = 0f;
        for (int i = 0; i < coordinates.Count; i++)
        {
            float[] value = coordinates[i];
            vertices[i] = new Vector4(value[0], value[1], value[2], value[3]);
            maxMagnitude = Mathf.Max(maxMagnitude, vertices[i].magnitude);
        }

        // If every point sits at the origin there is no magnitude to normalize against, so only
        // the scale is applied.
        float normalization = maxMagnitude > 1E-04f
            ? MaxCustomPolyhedralScale * resolvedScale / maxMagnitude
            : resolvedScale;
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] *= normalization;

        List<Vector2Int> edges = BuildShortestDistanceEdges(vertices);
        List<int[]> faces = BuildTwentyFourCellWythoffFaces(
            vertices,
            edges,
            coordinates,
            orbitIds,
            includeTriangles,
            includeSquares,
            includeHexagons,
            includeOctagons,
            faceFilter);
        WarnIfUnexpectedWythoffCounts(shapeName, vertices.Length, edges.Count, faces.Count, expectedVertices, expectedEdges, expectedFaces);
        return new ShapeModel4D(vertices, edges, faces, null);
    }

    /// <summary>
    /// Every permutation of each seed is expanded into all sign choices for its nonzero components,
    /// and repeated points are kept once. Example: seed (1,1,0,0) with all 24 permutations yields
    /// 24 distinct points. orbitIds is parallel to the result and holds the seed's position in the
    /// array. Skipped seeds therefore still advance the ids, and a point reached by two seeds
    /// belongs to the first.
    /// </summary>
    private static List<float[]> GenerateUniqueTwentyFourCellSignedPermutations(float[][] seeds, bool evenPermutationsOnly, out List<int> orbitIds)
    {
        List<float[]> result = new List<float[]>();
        List<int> generatedOrbitIds = new List<int>();
        if (seeds == null || seeds.Length == 0)
        {
            orbitIds = generatedOrbitIds;
            return result;
        }

        int[][] permutations = evenPermutationsOnly ? GetEvenPermutations4() : GetAllPermutations4();
        HashSet<string> seen = new HashSet<string>();
        for (int orbit = 0; orbit < seeds.Length; orbit++)
        {
            float[] seed = seeds[orbit];
            if (seed == null || seed.Length != 4)
                continue;

            foreach (int[] permutation in permutations)
            {
                float[] permuted = new[]
                {
                    seed[permutation[0]],
                    seed[permutation[1]],
                    seed[permutation[2]],
                    seed[permutation[3]]
                };
                float[] signed = new float[4];

                // Recursion fills signed axis by axis, branching on + and - for each nonzero
                // component, so a seed with k nonzero entries yields up to 2^k sign variants per
                // permutation.
                void SignBacktrack(int axis)
                {
                    if (axis == 4)
                    {
                        string key = SignedPermutationKey(signed);
                        if (!seen.Add(key))
                            return;
                        float[] clone = new float[4];
                        Array.Copy(signed, clone, 4);
                        result.Add(clone);
                        generatedOrbitIds.Add(orbit);
                        return;
                    }

                    // Near-zero components get one branch set to exactly 0, so +0 and -0 never
                    // produce two sign variants.
                    if (Mathf.Abs(permuted[axis]) <= NonFiniteGeneralChainSolveEpsilon)
                    {
                        signed[axis] = 0f;
                        SignBacktrack(axis + 1);
                        return;
                    }

                    signed[axis] = permuted[axis];
                    SignBacktrack(axis + 1);
                    signed[axis] = -permuted[axis];
                    SignBacktrack(axis + 1);
                }

                SignBacktrack(0);
            }
        }

        orbitIds = generatedOrbitIds;
        return result;
    }

    /// <summary>
    /// Same flow as the tesseract builder, but orbit ids are passed through so the filter can tell
    /// which seed each vertex came from.
    /// </summary>
    private static List<int[]> BuildTwentyFourCellWythoffFaces(
        Vector4[] vertices,
        List<Vector2Int> edges,
        List<float[]> coordinates,
        List<int> orbitIds,
        bool includeTriangles,
        bool includeSquares,
        bool includeHexagons,
        bool includeOctagons,
        TwentyFourCellWythoffFaceFilter faceFilter)
    {
        List<int[]> faces = new List<int[]>();
        if (vertices == null || edges == null || coordinates == null || orbitIds == null)
            return faces;

        HashSet<int>[] adjacency = BuildAdjacency(vertices.Length, edges);
        HashSet<string> seen = new HashSet<string>();
        if (includeTriangles)
            CollectTwentyFourCellWythoffCycles(3, vertices, coordinates, orbitIds, adjacency, faceFilter, seen, faces);
        if (includeSquares)
            CollectTwentyFourCellWythoffCycles(4, vertices, coordinates, orbitIds, adjacency, faceFilter, seen, faces);
        if (includeHexagons)
            CollectTwentyFourCellWythoffCycles(6, vertices, coordinates, orbitIds, adjacency, faceFilter, seen, faces);
        if (includeOctagons)
            CollectTwentyFourCellWythoffCycles(8, vertices, coordinates, orbitIds, adjacency, faceFilter, seen, faces);
        return faces;
    }

    private static void CollectTwentyFourCellWythoffCycles(
        int length,
        Vector4[] vertices,
        List<float[]> coordinates,
        List<int> orbitIds,
        HashSet<int>[] adjacency,
        TwentyFourCellWythoffFaceFilter faceFilter,
        HashSet<string> seen,
        List<int[]> faces)
    {
        if (length < 3 || vertices.Length < length)
            return;

        int[] path = new int[length];
        bool[] visited = new bool[vertices.Length];

        // The search mirrors the tesseract one: a cycle is reached only from its lowest index,
        // must close back to start, and is kept once by its sorted vertex set.
        void Search(int start, int current, int depth)
        {
            if (depth == length)
            {
                if (!adjacency[current].Contains(start))
                    return;

                int[] cycle = new int[length];
                Array.Copy(path, cycle, length);
                if (!CycleIsChordless(cycle, adjacency)
                    || !CycleIsPlanar(vertices, cycle)
                    || !PassesTwentyFourCellWythoffFaceFilter(cycle, coordinates, orbitIds, faceFilter))
                {
                    return;
                }

                string key = CycleVertexSetKey(cycle);
                if (seen.Add(key))
                    faces.Add(cycle);
                return;
            }

            foreach (int next in adjacency[current])
            {
                if (next < start || visited[next])
                    continue;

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
    }

    /// <summary>
    /// Only four-cycles under the RuncinatedTwentyFourCell filter are tested. Unlike the tesseract
    /// filter, a square is kept only when it matches a boundary pattern.
    /// </summary>
    private static bool PassesTwentyFourCellWythoffFaceFilter(
        int[] cycle,
        List<float[]> coordinates,
        List<int> orbitIds,
        TwentyFourCellWythoffFaceFilter faceFilter)
    {
        return faceFilter != TwentyFourCellWythoffFaceFilter.RuncinatedTwentyFourCell
            || cycle.Length != 4
            || IsRuncinatedTwentyFourCellBoundarySquare(cycle, coordinates, orbitIds);
    }

    /// <summary>
    /// Squares made of two orbit-0 and two orbit-1 vertices go to the mixed test, and squares made
    /// only of orbit-1 vertices go to the second-orbit test. Any other mix, including orbit ids of
    /// 2 or more, is rejected.
    /// </summary>
    private static bool IsRuncinatedTwentyFourCellBoundarySquare(int[] cycle, List<float[]> coordinates, List<int> orbitIds)
    {
        int orbitZeroCount = 0;
        int orbitOneCount = 0;
        for (int i = 0; i < cycle.Length; i++)
        {
            if (orbitIds[cycle[i]] == 0)
                orbitZeroCount++;
            else if (orbitIds[cycle[i]] == 1)
                orbitOneCount++;
        }

        if (orbitZeroCount == 2 && orbitOneCount == 2)
            return IsRuncinatedTwentyFourCellMixedOrbitSquare(cycle, coordinates);

        return orbitZeroCount == 0
            && orbitOneCount == 4
            && IsRuncinatedTwentyFourCellSecondOrbitSquare(cycle, coordinates);
    }

    /// <summary>
    /// Needs all four axes classified: one axis with absolute values {0,1} that mixes zero with one
    /// sign (mask 6 or 3), one axis with {1+√2, 2+√2} all of one sign (mask 4 or 1), and two axes
    /// covering {0, 1, √2, 1+√2}, again mixing zero with one sign. With four vertices and four
    /// expected values, each value appears exactly once.
    /// </summary>
    private static bool IsRuncinatedTwentyFourCellMixedOrbitSquare(int[] cycle, List<float[]> coordinates)
    {
        float silverRatio = Mathf.Sqrt(2f);
        int zeroOneAxisCount = 0;
        int orSilverCount = 0;
        int bothSilverCount = 0;
        for (int axis = 0; axis < 4; axis++)
        {
            int signMask = AxisSignMask(cycle, coordinates, axis);
            bool maxSigned = signMask == 6 || signMask == 3;
            bool halfSigned = signMask == 4 || signMask == 1;
            if (AxisAbsValuesMatch(cycle, coordinates, axis, 0f, 1f) && maxSigned)
                zeroOneAxisCount++;
            else if (AxisAbsValuesMatch(cycle, coordinates, axis, 1f + silverRatio, 2f + silverRatio) && halfSigned)
                orSilverCount++;
            else if (AxisAbsValuesMatch(cycle, coordinates, axis, 0f, 1f, silverRatio, 1f + silverRatio) && maxSigned)
                bothSilverCount++;
            else
                return false;
        }

        return zeroOneAxisCount == 1 && orSilverCount == 1 && bothSilverCount == 2;
    }

    /// <summary>
    /// Needs one axis at absolute value 1 with both signs and no zero (mask 5), one axis all at
    /// 1+√2 with a single sign, and two axes taking both 1 and 1+√2 with a single sign.
    /// </summary>
    private static bool IsRuncinatedTwentyFourCellSecondOrbitSquare(int[] cycle, List<float[]> coordinates)
    {
        float silverRatio = Mathf.Sqrt(2f);
        int oneAxisCount = 0;
        int silverRatioCount = 0;
        int edgeCount = 0;
        for (int axis = 0; axis < 4; axis++)
        {
            int signMask = AxisSignMask(cycle, coordinates, axis);
            bool halfTimesPositivePhiSigned = signMask == 4 || signMask == 1;
            if (AxisAbsValuesMatch(cycle, coordinates, axis, 1f) && signMask == 5)
                oneAxisCount++;
            else if (AxisAbsValuesMatch(cycle, coordinates, axis, 1f + silverRatio) && halfTimesPositivePhiSigned)
                silverRatioCount++;
            else if (AxisAbsValuesMatch(cycle, coordinates, axis, 1f, 1f + silverRatio) && halfTimesPositivePhiSigned)
                edgeCount++;
            else
                return false;
        }

        return oneAxisCount == 1 && silverRatioCount == 1 && edgeCount == 2;
    }

    /// <summary>
    /// Bit 1 marks a negative value, 2 a value within 1E-04 of zero, and 4 a positive value.
    /// Example: -1, 0 and 0.5 give 7.
    /// </summary>
    private static int AxisSignMask(int[] cycle, List<float[]> coordinates, int axis)
    {
        int signMask = 0;
        for (int i = 0; i < cycle.Length; i++)
        {
            float value = coordinates[cycle[i]][axis];
            if (value < -1E-04f)
                signMask |= 1;
            else if (value > 1E-04f)
                signMask |= 4;
            else
                signMask |= 2;
        }
        return signMask;
    }

    /// <summary>
    /// Each vertex's absolute value must match some expected value within 1E-04, and every expected
    /// value must be hit at least once. An empty expectation list fails.
    /// </summary>
    private static bool AxisAbsValuesMatch(int[] cycle, List<float[]> coordinates, int axis, params float[] expectedValues)
    {
        if (expectedValues == null || expectedValues.Length == 0)
            return false;

        bool[] matched = new bool[expectedValues.Length];
        for (int i = 0; i < cycle.Length; i++)
        {
            float absoluteValue = Mathf.Abs(coordinates[cycle[i]][axis]);
            int matchIndex = -1;
            for (int j = 0; j < expectedValues.Length; j++)
            {
                if (ApproximatelyFloat(absoluteValue, Mathf.Abs(expectedValues[j])))
                {
                    matchIndex = j;
                    break;
                }
            }

            if (matchIndex < 0)
                return false;
            matched[matchIndex] = true;
        }

        for (int i = 0; i < matched.Length; i++)
        {
            if (!matched[i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// Uses an absolute tolerance, so large coordinates get no extra slack.
    /// </summary>
    private static bool ApproximatelyFloat(float a, float b)
    {
        return Mathf.Abs(a - b) <= 1E-04f;
    }

    /// <summary>
    /// Sorts a clone so the caller's cycle order is untouched. Any ordering of the same vertices
    /// gives the same key.
    /// </summary>
    private static string CycleVertexSetKey(int[] cycle)
    {
        int[] sorted = (int[])cycle.Clone();
        Array.Sort(sorted);
        StringBuilder builder = new StringBuilder(sorted.Length * 4);
        for (int i = 0; i < sorted.Length; i++)
        {
            if (i > 0)
                builder.Append(',');
            builder.Append(sorted[i]);
        }
        return builder.ToString();
    }

    private static void WarnIfUnexpectedWythoffCounts(
        string shapeName,
        int vertexCount,
        int edgeCount,
        int faceCount,
        int expectedVertices,
        int expectedEdges,
        int expectedFaces)
    {
        // Only logs. The model is returned unchanged either way.
        if (vertexCount == expectedVertices && edgeCount == expectedEdges && faceCount == expectedFaces)
            return;
        Debug.LogWarning($"{shapeName} generated {vertexCount}/{edgeCount}/{faceCount}, expected {expectedVertices}/{expectedEdges}/{expectedFaces} vertices/edges/faces.");
    }

    /// <summary>
    /// The high 32 bits hold from and the low 32 bits hold to's bits, taken as unsigned. Each
    /// ordered pair gets its own key, so (1,2) and (2,1) differ.
    /// </summary>
    private static long DirectedEdgeKey(int from, int to)
    {
        return ((long)from << 32) ^ (uint)to;
    }

    /// <summary>
    /// Puts the smaller index first so an undirected edge has one form. Equal indices are kept as a
    /// loop.
    /// </summary>
    internal static Vector2Int Ordered(int a, int b)
    {
        return a <= b ? new Vector2Int(a, b) : new Vector2Int(b, a);
    }

    /// <summary>
    /// Identical edges share two endpoints and return false.
    /// </summary>
    private static bool ShareExactlyOneEndpoint(Vector2Int left, Vector2Int right)
    {
        int shared = 0;
        if (left.x == right.x || left.x == right.y)
            shared++;
        if (left.y == right.x || left.y == right.y)
            shared++;
        return shared == 1;
    }

    /// <summary>
    /// Raises the magnitude and restores the sign, so -8 to the power 1/3 gives about -2. Zero
    /// returns 0 directly, which also avoids Pow(0, negative) giving infinity.
    /// </summary>
    private static float SignedPow(float value, float power)
    {
        float magnitude = Mathf.Abs(value);
        if (magnitude <= 0f)
            return 0f;
        return Mathf.Sign(value) * Mathf.Pow(magnitude, power);
    }

    /// <summary>
    /// Walking backward lets RemoveAt delete without skipping the next element. Among duplicates,
    /// the last occurrence in the list survives. Loops are removed, and (a,b) and (b,a) count as
    /// one only if already ordered.
    /// </summary>
    private static void DeduplicateEdges(List<Vector2Int> edges)
    {
        HashSet<Vector2Int> seen = new HashSet<Vector2Int>();
        for (int i = edges.Count - 1; i >= 0; i--)
        {
            Vector2Int edge = edges[i];
            if (edge.x == edge.y || !seen.Add(edge))
                edges.RemoveAt(i);
        }
    }

    /// <summary>
    /// Reports every triple a&lt;b&lt;c whose three ordered edges are all present, so each face
    /// lists ascending indices. Example: edges (0,1), (0,2) and (1,2) give [0,1,2]. Edges must be
    /// in Ordered form to be found.
    /// </summary>
    private static List<int[]> BuildTriangleFacesFromEdges(int vertexCount, List<Vector2Int> edges)
    {
        List<int[]> faces = new List<int[]>();
        if (vertexCount < 3 || edges == null || edges.Count < 3)
            return faces;

        HashSet<Vector2Int> edgeSet = new HashSet<Vector2Int>(edges);
        for (int a = 0; a < vertexCount; a++)
        {
            for (int b = a + 1; b < vertexCount; b++)
            {
                if (!edgeSet.Contains(Ordered(a, b)))
                    continue;
                for (int c = b + 1; c < vertexCount; c++)
                {
                    if (!edgeSet.Contains(Ordered(a, c)) || !edgeSet.Contains(Ordered(b, c)))
                        continue;
                    faces.Add(new[] { a, b, c });
                }
            }
        }
        return faces;
    }
}
