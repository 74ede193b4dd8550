/*
 * Builds 4D wireframe models as ShapeModel4D values made of vertices, index-pair edges and polygon
 * faces. The parametric surfaces sample a wrapped grid of angles or slices, link each grid point
 * to its next neighbours, and add one quad per cell. The named polytopes pass a key or a scale to
 * a builder elsewhere and keep only its Model. The private H4 pipeline expands phi-expression
 * seeds through coordinate permutations and sign changes, joins points at squared distance 4,
 * finds faces as cycles that pass geometric checks, and then rescales by the farthest vertex.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Creates sample 4D wireframe models.
/// </summary>
public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Surface: a 2-sphere in the YZW axes, extruded along X.
    /// </summary>
    public static ShapeModel4D CreateSpherinder(
        int heightSteps = 10,
        int latitudeSteps = 10,
        int longitudeSteps = 14,
        float radius = 0.9f,
        float halfLength = 1.25f)
    {
        // The minimums keep the divisors wCount - 1 and latCount - 1 above zero and give each ring
        // at least four points.
        int wCount = Mathf.Max(2, heightSteps);
        int latCount = Mathf.Max(3, latitudeSteps);
        int lonCount = Mathf.Max(4, longitudeSteps);
        // Slices are outermost and longitude innermost. With latCount 10 and lonCount 14, Index(1,
        // 2, 3) = (1*10 + 2)*14 + 3 = 171.
        int Index(int w, int lat, int lon) => (w * latCount + lat) * lonCount + lon;

        // Clamping keeps a zero or negative radius or length from collapsing or mirroring the
        // shape.
        float safeRadius = Mathf.Max(0.0001f, radius);
        float safeHalf = Mathf.Max(0.0001f, halfLength);
        int totalVertices = wCount * latCount * lonCount;
        var vertices = new Vector4[totalVertices];
        var edges = new List<Vector2Int>(totalVertices * 3);
        var faces = new List<int[]>(totalVertices * 3);

        for (int w = 0; w < wCount; w++)
        {
            // Slices run evenly along the first component from -half to +half. Because wCount is
            // at least 2, the zero branch is never taken; with 10 slices, w = 9 lands exactly on
            // +half.
            float yw = Mathf.Lerp(-safeHalf, safeHalf, wCount <= 1 ? 0f : (float)w / (wCount - 1));
            for (int lat = 0; lat < latCount; lat++)
            {
                // The angle runs from 0 to pi inclusive, so the first and last latitude rows are
                // poles, where ring is sin(a) and about zero. Every longitude point in those rows
                // nearly coincides.
                float a = Mathf.PI * lat / (latCount - 1);
                float x = Mathf.Cos(a), ring = Mathf.Sin(a);
                for (int lon = 0; lon < lonCount; lon++)
                {
                    // The angle stops one step short of 2*pi, so no seam column is duplicated; the
                    // modulo below closes the ring instead.
                    float b = lon / (float)lonCount * Mathf.PI * 2f;
                    // The sphere fills the last three components; the first component holds the
                    // slice position.
                    float y = safeRadius * x, z = safeRadius * ring * Mathf.Cos(b), wv = safeRadius * ring * Mathf.Sin(b);
                    vertices[Index(w, lat, lon)] = new Vector4(yw, y, z, wv);
                }
            }
        }

        for (int w = 0; w < wCount; w++)
        for (int lat = 0; lat < latCount; lat++)
        {
            // Clamping keeps c and d in range on the last latitude row. Edges and faces that use
            // them are added only when lat < latCount - 1.
            int latEnd = Mathf.Min(lat + 1, latCount - 1);
            for (int lon = 0; lon < lonCount; lon++)
            {
                int lonEnd = (lon + 1) % lonCount;
                int a = Index(w, lat, lon), b = Index(w, lat, lonEnd), c = Index(w, latEnd, lon), d = Index(w, latEnd, lonEnd);
                edges.Add(Ordered(a, b));
                // Adds the meridian edge to the next latitude and the quad between the two rows,
                // in the winding a, c, d, b.
                if (lat < latCount - 1) { edges.Add(Ordered(a, c)); faces.Add(new[] { a, c, d, b }); }
                // The last slice has no slice after it. Slices are joined by straight edges plus
                // two side quads, one along longitude and one along latitude.
                if (w < wCount - 1)
                {
                    int a2 = Index(w + 1, lat, lon), b2 = Index(w + 1, lat, lonEnd), c2 = Index(w + 1, latEnd, lon);
                    edges.Add(Ordered(a, a2)); faces.Add(new[] { a, a2, b2, b });
                    if (lat < latCount - 1) faces.Add(new[] { a, a2, c2, c });
                }
            }
        }

        DeduplicateEdges(edges);
        return new ShapeModel4D(vertices, edges, faces, null);
    }

    /// <summary>
    /// Surface: a torus whose tube cross-section turns through the ZW plane
    /// as it travels around the major circle.
    /// </summary>
    public static ShapeModel4D CreateTwistedTorus4D(
        int majorSegments = 24,
        int minorSegments = 18,
        float majorRadius = 1.2f,
        float minorRadius = 0.55f,
        float twist = 1.5f)
    {
        // At least four steps each way keep both circles from degenerating into a line or a
        // triangle.
        int majorCount = Mathf.Max(4, majorSegments);
        int minorCount = Mathf.Max(4, minorSegments);
        int Index(int major, int minor) => major * minorCount + minor;
        float safeMajor = Mathf.Max(0.0001f, majorRadius);
        float safeMinor = Mathf.Max(0.0001f, minorRadius);
        var vertices = new Vector4[majorCount * minorCount];
        var edges = new List<Vector2Int>(majorCount * minorCount * 2);
        var faces = new List<int[]>(majorCount * minorCount);

        for (int i = 0; i < majorCount; i++)
        {
            float u = Mathf.PI * 2f * i / majorCount;
            float cosU = Mathf.Cos(u), sinU = Mathf.Sin(u);
            for (int j = 0; j < minorCount; j++)
            {
                float v = Mathf.PI * 2f * j / minorCount;
                float cosV = Mathf.Cos(v), sinV = Mathf.Sin(v);
                // The distance from the origin in the XY plane, which the tube's cosine term
                // widens or narrows.
                float ring = safeMajor + safeMinor * cosV;
                // Rounding twist to a whole number makes the phase at u = 2*pi a whole number of
                // turns, so the last major ring joins the first; the default 1.5 rounds to 2. The
                // half turn from 0.5*v does not open the minor seam, because z and w are scaled by
                // sin v, which is zero at j = 0.
                float phase = Mathf.Round(twist) * u + 0.5f * v;
                vertices[Index(i, j)] = new Vector4(ring * cosU, ring * sinU, safeMinor * sinV * Mathf.Cos(phase), safeMinor * sinV * Mathf.Sin(phase));
            }
        }

        for (int i = 0; i < majorCount; i++)
        {
            // The modulo wraps the last ring back to ring 0, closing the torus.
            int iNext = (i + 1) % majorCount;
            for (int j = 0; j < minorCount; j++)
            {
                int jNext = (j + 1) % minorCount;
                // Each cell adds two edges and one quad. The defaults 24 by 18 give 432 vertices,
                // 864 edges and 432 faces.
                int v00 = Index(i, j), v10 = Index(iNext, j), v11 = Index(iNext, jNext), v01 = Index(i, jNext);
                edges.Add(Ordered(v00, v10));
                edges.Add(Ordered(v00, v01));
                faces.Add(new[] { v00, v10, v11, v01 });
            }
        }

        DeduplicateEdges(edges);
        return new ShapeModel4D(vertices, edges, faces, null);
    }

    /// <summary>
    /// Surface: two circles in separate planes joined into a doubly periodic grid.
    /// Each circle is shifted by a static braid driven by the other circle's angle.
    /// </summary>
    public static ShapeModel4D CreateBraidedDuocylinder(
        int segments = 22,
        float radiusA = 1f,
        float radiusB = 1f,
        float braidAmplitude = 0.22f,
        int braidFrequencyA = 2,
        int braidFrequencyB = 3)
    {
        int s = Mathf.Max(6, segments);
        int Index(int a, int b) => a * s + b;
        float ra = Mathf.Max(0.0001f, radiusA), rb = Mathf.Max(0.0001f, radiusB);
        // The braid is kept between 0 and 0.65. At 0 every vertex is the plain duocylinder point
        // (ra cos A, ra sin A, rb cos B, rb sin B).
        float braid = Mathf.Clamp(braidAmplitude, 0f, 0.65f);
        // Integer frequencies make sin(frequencyA * angleB) repeat exactly as b wraps, so the grid
        // seam closes.
        int frequencyA = Mathf.Max(1, braidFrequencyA);
        int frequencyB = Mathf.Max(1, braidFrequencyB);
        var vertices = new Vector4[s * s];
        var edges = new List<Vector2Int>(s * s * 2);
        var faces = new List<int[]>(s * s);

        for (int a = 0; a < s; a++)
        {
            float angleA = Mathf.PI * 2f * a / s;
            for (int b = 0; b < s; b++)
            {
                float angleB = Mathf.PI * 2f * b / s;
                // The coupling is crossed: the A circle is pushed by the B angle and the B circle
                // by the A angle.
                float phaseA = braid * Mathf.Sin(frequencyA * angleB);
                float phaseB = braid * Mathf.Cos(frequencyB * angleA);
                // The phase widens each radius by 0.35 of itself and turns the angle by 0.2 of
                // itself.
                float y = (ra + phaseA * 0.35f) * Mathf.Cos(angleA + phaseA * 0.2f);
                float z = (ra + phaseA * 0.35f) * Mathf.Sin(angleA + phaseA * 0.2f);
                float w = (rb + phaseB * 0.35f) * Mathf.Cos(angleB + phaseB * 0.2f);
                float v = (rb + phaseB * 0.35f) * Mathf.Sin(angleB + phaseB * 0.2f);
                // A second small circle of radius braid * 0.25 is added on top, turning at the
                // combined angle.
                y += braid * 0.25f * Mathf.Cos(frequencyA * angleB + angleA);
                z += braid * 0.25f * Mathf.Sin(frequencyA * angleB + angleA);
                w += braid * 0.25f * Mathf.Cos(frequencyB * angleA - angleB);
                v += braid * 0.25f * Mathf.Sin(frequencyB * angleA - angleB);
                vertices[Index(a, b)] = new Vector4(y, z, w, v);
            }
        }

        for (int a = 0; a < s; a++)
        {
            int an = (a + 1) % s;
            for (int b = 0; b < s; b++)
            {
                int bn = (b + 1) % s;
                // Both directions wrap. The default s = 22 gives 484 vertices, 968 edges and 484
                // faces.
                int v00 = Index(a, b), v10 = Index(an, b), v11 = Index(an, bn), v01 = Index(a, bn);
                edges.Add(Ordered(v00, v10));
                edges.Add(Ordered(v00, v01));
                faces.Add(new[] { v00, v10, v11, v01 });
            }
        }

        DeduplicateEdges(edges);
        return new ShapeModel4D(vertices, edges, faces, null);
    }

    /// <summary>
    /// Each member of this 24-cell family passes a fixed name key and the scale to
    /// CreateCoxeterUniformModel and returns its result unchanged.
    /// </summary>
    public static ShapeModel4D CreateTwentyFourCell(float scale = 1f)
    {
        return CreateCoxeterUniformModel("24-cell", scale);
    }

    public static ShapeModel4D CreateRectifiedTwentyFourCell(float scale = 1f)
    {
        return CreateCoxeterUniformModel("rectified-24-cell", scale);
    }

    public static ShapeModel4D CreateBitruncatedTwentyFourCell(float scale = 1f)
    {
        return CreateCoxeterUniformModel("bitruncated-24-cell", scale);
    }

    public static ShapeModel4D CreateRuncinatedTwentyFourCell(float scale = 1f)
    {
        return CreateCoxeterUniformModel("runcinated-24-cell", scale);
    }

    public static ShapeModel4D CreateCantellatedTwentyFourCell(float scale = 1f)
    {
        return CreateCoxeterUniformModel("cantellated-24-cell", scale);
    }

    public static ShapeModel4D CreateTruncatedTwentyFourCell(float scale = 1f)
    {
        return CreateCoxeterUniformModel("truncated-24-cell", scale);
    }

    public static ShapeModel4D CreateRuncitruncatedTwentyFourCell(float scale = 1f)
    {
        return CreateCoxeterUniformModel("runcitruncated-24-cell", scale);
    }

    public static ShapeModel4D CreateCantitruncatedTwentyFourCell(float scale = 1f)
    {
        return CreateCoxeterUniformModel("cantitruncated-24-cell", scale);
    }

    public static ShapeModel4D CreateOmnitruncatedTwentyFourCell(float scale = 1f)
    {
        return CreateCoxeterUniformModel("omnitruncated-24-cell", scale);
    }

    public static ShapeModel4D CreateSnubTwentyFourCell(float scale = 1f)
    {
        // Phi is the golden ratio, about 1.618, so the seed is about (0, 1, 1.618, 2.618).
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        return CreateTwentyFourCellWythoffSignedPermutation(
            "Snub 24-Cell",
            new[] { new[] { 0f, 1f, phi, phi * phi } },
            scale,
            true,
            true,
            false,
            false,
            false,
            TwentyFourCellWythoffFaceFilter.None,
            96,
            432,
            480);
    }

    /// <summary>
    /// Each wrapper in this H4 family returns only the Model from the builder's result and drops
    /// the rest.
    /// </summary>
    public static ShapeModel4D CreateRectifiedSixHundredCell(float scale = 1f)
    {
        return H4UniformIncidence4D.CreateRectifiedSixHundredCell(scale).Model;
    }

    public static ShapeModel4D CreateTruncatedSixHundredCell(float scale = 1f)
    {
        return H4UniformIncidence4D.CreateTruncatedSixHundredCell(scale).Model;
    }

    public static ShapeModel4D CreateRectifiedHundredTwentyCell(float scale = 1f)
    {
        return H4UniformIncidence4D.CreateRectifiedHundredTwentyCell(scale).Model;
    }

    public static ShapeModel4D CreateCantellatedSixHundredCell(float scale = 1f)
    {
        return H4UniformIncidence4D.CreateCantellatedSixHundredCell(scale).Model;
    }

    public static ShapeModel4D CreateBitruncatedHundredTwentyCell(float scale = 1f)
    {
        return H4UniformIncidence4D.CreateBitruncatedHundredTwentyCell(scale).Model;
    }

    public static ShapeModel4D CreateCantitruncatedSixHundredCell(float scale = 1f)
    {
        return H4UniformIncidence4D.CreateCantitruncatedSixHundredCell(scale).Model;
    }

    public static ShapeModel4D CreateRuncinatedHundredTwentyCell(float scale = 1f)
    {
        return H4UniformIncidence4D.CreateRuncinatedHundredTwentyCell(scale).Model;
    }

    public static ShapeModel4D CreateCantellatedHundredTwentyCell(float scale = 1f)
    {
        return H4UniformIncidence4D.CreateCantellatedHundredTwentyCell(scale).Model;
    }

    public static ShapeModel4D CreateRuncitruncatedSixHundredCell(float scale = 1f)
    {
        return H4UniformIncidence4D.CreateRuncitruncatedSixHundredCell(scale).Model;
    }

    public static ShapeModel4D CreateTruncatedHundredTwentyCell(float scale = 1f)
    {
        return H4UniformIncidence4D.CreateTruncatedHundredTwentyCell(scale).Model;
    }

    public static ShapeModel4D CreateRuncitruncatedHundredTwentyCell(float scale = 1f)
    {
        return H4UniformIncidence4D.CreateRuncitruncatedHundredTwentyCell(scale).Model;
    }

    public static ShapeModel4D CreateCantitruncatedHundredTwentyCell(float scale = 1f)
    {
        return H4UniformIncidence4D.CreateCantitruncatedHundredTwentyCell(scale).Model;
    }

    public static ShapeModel4D CreateOmnitruncatedHundredTwentyCell(float scale = 1f)
    {
        return H4UniformIncidence4D.CreateOmnitruncatedHundredTwentyCell(scale).Model;
    }

    private static ShapeModel4D CreateH4UniformWireframe(
        string shapeName,
        string[][] allPermutationSeeds,
        string[][] evenPermutationSeeds,
        float scale,
        int expectedVertices,
        int expectedEdges,
        H4UniformFaceMode faceMode = H4UniformFaceMode.None,
        int expectedFaces = 0)
    {
        // The clamp keeps a zero or negative scale from collapsing or flipping the model.
        float safeScale = Mathf.Max(0.0001f, scale);
        List<float[]> coordinates = GenerateH4UniformCoordinates(allPermutationSeeds, evenPermutationSeeds);
        Vector4[] v4 = new Vector4[coordinates.Count];
        // Tracks the farthest vertex from the origin, which later sets the normalizing factor.
        float maxRadius = 0f;
        for (int i = 0; i < coordinates.Count; i++)
        {
            float[] c = coordinates[i];
            v4[i] = new Vector4(c[0], c[1], c[2], c[3]);
            maxRadius = Mathf.Max(maxRadius, v4[i].magnitude);
        }

        // Edges and faces are found in raw seed units, before scaling, so the fixed squared length
        // 4 matches an edge length of 2.
        List<Vector2Int> edges = BuildFixedDistanceEdgesWithGrid(v4, 4f);
        List<int[]> faces = BuildH4UniformFaces(v4, edges, faceMode);
        // The farthest vertex is placed at MaxCustomPolyhedralScale times scale; if maxRadius is
        // 2, every vertex is multiplied by that product over 2. A near-zero radius falls back to
        // scale alone.
        float normalizeScale = maxRadius > 0.0001f ? MaxCustomPolyhedralScale * safeScale / maxRadius : safeScale;
        for (int i = 0; i < v4.Length; i++) v4[i] *= normalizeScale;
        // Counts are checked after scaling, which does not change them.
        WarnIfUnexpectedWythoffCounts(shapeName, v4.Length, edges.Count, faces.Count, expectedVertices, expectedEdges, expectedFaces);
        return new ShapeModel4D(v4, edges, faces, null);
    }

    /// <summary>
    /// Concatenates the faces of each length the mode allows. Each length is searched separately,
    /// so one polygon found under two lengths would not be merged.
    /// </summary>
    private static List<int[]> BuildH4UniformFaces(Vector4[] vertices, List<Vector2Int> edges, H4UniformFaceMode faceMode)
    {
        var faces = new List<int[]>();
        if (faceMode == H4UniformFaceMode.None)
        {
            return faces;
        }

        if (H4UniformFaceModeIncludes(faceMode, 3))
        {
            // Triangles come from edges alone. A null vertex array passes a count of zero.
            faces.AddRange(BuildTriangleFacesFromEdges(vertices != null ? vertices.Length : 0, edges));
        }

        if (H4UniformFaceModeIncludes(faceMode, 4))
        {
            // Square faces get the extra exposure test only in the
            // TrianglesExposedSquaresPentagons mode.
            faces.AddRange(BuildPlanarRegularFacesFromEdges(
                vertices, edges, 4, H4UniformFaceModeRequiresStrictExposure(faceMode, 4)));
        }

        if (H4UniformFaceModeIncludes(faceMode, 5))
        {
            faces.AddRange(BuildPlanarRegularPentagonalFacesFromEdges(vertices, edges));
        }

        if (H4UniformFaceModeIncludes(faceMode, 6))
        {
            faces.AddRange(BuildPlanarRegularFacesFromEdges(vertices, edges, 6));
        }

        // The decagon modes use DefaultSweepTubeRadialSegments as their face length.
        if (H4UniformFaceModeIncludes(faceMode, DefaultSweepTubeRadialSegments))
        {
            faces.AddRange(BuildPlanarRegularFacesFromEdges(vertices, edges, DefaultSweepTubeRadialSegments));
        }

        return faces;
    }

    /// <summary>
    /// Reports whether a mode admits faces of the given length; None and any unlisted mode admit
    /// none.
    /// </summary>
    private static bool H4UniformFaceModeIncludes(H4UniformFaceMode faceMode, int faceLength)
    {
        switch (faceMode)
        {
            case H4UniformFaceMode.Triangles:
                return faceLength == 3;
            case H4UniformFaceMode.TrianglesAndPentagons:
                return faceLength == 3 || faceLength == 5;
            case H4UniformFaceMode.TrianglesAndHexagons:
                return faceLength == 3 || faceLength == 6;
            case H4UniformFaceMode.TrianglesAndDecagons:
                return faceLength == 3 || faceLength == DefaultSweepTubeRadialSegments;
            case H4UniformFaceMode.TrianglesSquaresPentagons:
                return faceLength == 3 || faceLength == 4 || faceLength == 5;
            case H4UniformFaceMode.TrianglesPentagonsHexagons:
                return faceLength == 3 || faceLength == 5 || faceLength == 6;
            case H4UniformFaceMode.SquaresPentagonsHexagons:
                return faceLength == 4 || faceLength == 5 || faceLength == 6;
            case H4UniformFaceMode.TrianglesSquaresPentagonsHexagons:
                return faceLength == 3 || faceLength == 4 || faceLength == 5 || faceLength == 6;
            case H4UniformFaceMode.TrianglesSquaresHexagonsDecagons:
                return faceLength == 3 || faceLength == 4 || faceLength == 6 || faceLength == DefaultSweepTubeRadialSegments;
            case H4UniformFaceMode.TrianglesSquaresDecagons:
                return faceLength == 3 || faceLength == 4 || faceLength == DefaultSweepTubeRadialSegments;
            // This mode allows the same lengths as TrianglesSquaresPentagons; it differs only
            // through the strict-exposure check on squares.
            case H4UniformFaceMode.TrianglesExposedSquaresPentagons:
                return faceLength == 3 || faceLength == 4 || faceLength == 5;
            case H4UniformFaceMode.SquaresHexagonsDecagons:
                return faceLength == 4 || faceLength == 6 || faceLength == DefaultSweepTubeRadialSegments;
            default:
                return false;
        }
    }

    private static bool H4UniformFaceModeRequiresStrictExposure(H4UniformFaceMode faceMode, int faceLength)
    {
        return faceMode == H4UniformFaceMode.TrianglesExposedSquaresPentagons && faceLength == 4;
    }

    private static List<int[]> BuildPlanarRegularPentagonalFacesFromEdges(Vector4[] vertices, List<Vector2Int> edges)
    {
        return BuildPlanarRegularFacesFromEdges(vertices, edges, 5);
    }

    private static List<int[]> BuildPlanarRegularFacesFromEdges(
        Vector4[] vertices, List<Vector2Int> edges, int faceLength, bool requireStrictExposure = false)
    {
        var faces = new List<int[]>();
        // Fewer vertices or edges than one face needs gives an empty list without searching.
        if (vertices == null || vertices.Length < faceLength || edges == null || edges.Count < faceLength) return faces;
        var adjacency = BuildAdjacency(vertices.Length, edges);
        // The set is shared by every search of this call, so each vertex set is kept as a face at
        // most once.
        var seen = new HashSet<string>();
        CollectH4UniformCycles(faceLength, vertices, adjacency, seen, faces, requireStrictExposure);
        return faces;
    }

    /// <summary>
    /// A depth-first search lists simple cycles of exactly the given length; a cycle becomes a face
    /// only if it passes every check. The cost grows quickly with length and vertex degree.
    /// </summary>
    private static void CollectH4UniformCycles(
        int length, Vector4[] vertices, HashSet<int>[] adjacency, HashSet<string> seen,
        List<int[]> faces, bool requireStrictExposure = false)
    {
        if (length < 3 || vertices == null || vertices.Length < length || adjacency == null) return;
        var path = new int[length];
        var visited = new bool[vertices.Length];

        void Search(int start, int current, int depth)
        {
            if (depth == length)
            {
                // At full depth the path is a cycle only if its last vertex links back to the
                // start.
                if (!adjacency[current].Contains(start)) return;
                var cycle = new int[length];
                // The copy is needed because path is overwritten as the search goes on.
                System.Array.Copy(path, cycle, length);
                if (CycleIsChordless(cycle, adjacency) && CycleIsPlanar(vertices, cycle) &&
                    CycleHasUniformEdgeLength(vertices, cycle) && CycleHasUniformRadius(vertices, cycle) &&
                    (!requireStrictExposure || CycleIsStrictlyExposedConvexFace(vertices, cycle)))
                {
                    // Keying by the vertex set merges the two directions of one cycle: square
                    // 0-1-2-3 is reached as 0,1,2,3 and 0,3,2,1, and only the first is kept.
                    string key = CycleVertexSetKey(cycle);
                    if (seen.Add(key)) faces.Add(cycle);
                }
                return;
            }
            foreach (int next in adjacency[current])
            {
                // Skipping lower indices makes start the smallest vertex of every cycle it finds,
                // so each cycle is searched from one start only. The start is already marked
                // visited, so the path never steps back onto it early.
                if (next < start || visited[next]) continue;
                visited[next] = true;
                path[depth] = next;
                Search(start, next, depth + 1);
                visited[next] = false;
            }
        }

        // Each start is marked visited only while its own search runs.
        for (int start = 0; start < vertices.Length; start++)
        {
            visited[start] = true;
            path[0] = start;
            Search(start, start, 1);
            visited[start] = false;
        }
    }

    /// <summary>
    /// The test passes when the cycle spans exactly a plane and every other vertex, projected onto
    /// that plane's 2D normal complement, lies strictly inside an open half-plane. The largest
    /// angular gap between those projections must then exceed pi.
    /// </summary>
    private static bool CycleIsStrictlyExposedConvexFace(Vector4[] vertices, int[] cycle)
    {
        if (vertices == null || cycle == null || cycle.Length < 3) return false;

        Vector4 origin = vertices[cycle[0]];
        var tangent = new List<Vector4>(2);
        // Gram-Schmidt on offsets from the first vertex. A third independent direction means the
        // cycle is not planar.
        for (int i = 1; i < cycle.Length; i++)
        {
            Vector4 residual = vertices[cycle[i]] - origin;
            OrthogonalizeAgainstBasis(ref residual, tangent);
            if (residual.sqrMagnitude <= NonFiniteGeneralChainSolveEpsilon) continue;
            if (tangent.Count >= 2) return false;
            tangent.Add(residual.normalized);
        }
        if (tangent.Count != 2) return false;

        var normal = new List<Vector4>(2);
        // Projecting the four axes away from the tangent plane spans its 2D complement; the count
        // check guards against the threshold dropping one.
        AddNormalBasisCandidate(new Vector4(1f, 0f, 0f, 0f), tangent, normal);
        AddNormalBasisCandidate(new Vector4(0f, 1f, 0f, 0f), tangent, normal);
        AddNormalBasisCandidate(new Vector4(0f, 0f, 1f, 0f), tangent, normal);
        AddNormalBasisCandidate(new Vector4(0f, 0f, 0f, 1f), tangent, normal);
        if (normal.Count != 2) return false;

        var angles = new List<float>(Mathf.Max(0, vertices.Length - cycle.Length));
        for (int i = 0; i < vertices.Length; i++)
        {
            if (CycleContainsVertex(cycle, i)) continue;
            Vector4 r = vertices[i] - origin;
            float normalX = Vector4.Dot(r, normal[0]);
            float normalY = Vector4.Dot(r, normal[1]);
            float len2 = normalX * normalX + normalY * normalY;
            // A vertex whose projection is zero lies in the face's own plane.
            if (len2 <= 0.00000001f) return false; // A face plane cannot contain an off-face vertex.
            angles.Add(Mathf.Atan2(normalY, normalX));
        }
        if (angles.Count == 0) return false;

        // Example: angles 0.1, 0.5 and 1.0 leave a wrap gap of about 5.38, more than pi, so the
        // test passes. Angles 0 and pi leave two gaps of exactly pi, so it fails.
        angles.Sort();
        float largestGap = 0f;
        for (int i = 1; i < angles.Count; i++)
        {
            largestGap = Mathf.Max(largestGap, angles[i] - angles[i - 1]);
        }
        largestGap = Mathf.Max(largestGap, angles[0] + Mathf.PI * 2f - angles[angles.Count - 1]);
        return largestGap > Mathf.PI + 0.0001f;
    }

    private static void AddNormalBasisCandidate(
        Vector4 candidate, List<Vector4> tangentBasis, List<Vector4> normalBasis)
    {
        // No more than two normals are kept, and a candidate is dropped if it is almost entirely
        // in the span already found.
        if (normalBasis == null || normalBasis.Count >= 2) return;
        Vector4 residual = candidate;
        OrthogonalizeAgainstBasis(ref residual, tangentBasis);
        OrthogonalizeAgainstBasis(ref residual, normalBasis);
        if (residual.sqrMagnitude > 0.000001f) normalBasis.Add(residual.normalized);
    }

    /// <summary>
    /// One pass of projection removal. It is correct only for an orthonormal basis, which both
    /// callers build from normalized, mutually orthogonal vectors.
    /// </summary>
    private static void OrthogonalizeAgainstBasis(ref Vector4 residual, List<Vector4> basis)
    {
        if (basis == null) return;
        for (int i = 0; i < basis.Count; i++)
        {
            residual -= basis[i] * Vector4.Dot(residual, basis[i]);
        }
    }

    private static bool CycleContainsVertex(int[] cycle, int vertexIndex)
    {
        for (int i = 0; i < cycle.Length; i++)
        {
            if (cycle[i] == vertexIndex) return true;
        }
        return false;
    }

    private static List<float[]> GenerateH4UniformCoordinates(string[][] allPermutationSeeds, string[][] evenPermutationSeeds)
    {
        var result = new List<float[]>();
        // Both groups share one seen set, so a point produced by an even permutation and again by
        // the full set appears once.
        var seen = new HashSet<string>();
        AddH4SeedGroup(allPermutationSeeds, GetAllPermutations4(), result, seen);
        AddH4SeedGroup(evenPermutationSeeds, GetEvenPermutations4(), result, seen);
        return result;
    }

    private static void AddH4SeedGroup(string[][] seeds, int[][] permutations, List<float[]> result, HashSet<string> seen)
    {
        if (seeds == null || permutations == null) return;
        for (int s = 0; s < seeds.Length; s++)
        {
            string[] seed = seeds[s];
            // A seed must have exactly four entries; other lengths and null seeds are skipped.
            if (seed == null || seed.Length != 4) continue;
            float[] values = new float[] { EvaluatePhiExpression(seed[0]), EvaluatePhiExpression(seed[1]), EvaluatePhiExpression(seed[2]), EvaluatePhiExpression(seed[3]) };
            for (int p = 0; p < permutations.Length; p++)
            {
                int[] permutation = permutations[p];
                float[] permuted = new float[] { values[permutation[0]], values[permutation[1]], values[permutation[2]], values[permutation[3]] };
                float[] signed = new float[4];
                // Tries both signs on each non-zero coordinate. Zeros get a single 0 so +0 and -0
                // do not make two points. Example: seed 0, 0, 2, 2 yields 6 placements of the twos
                // times 4 sign patterns, 24 points after duplicates are dropped.
                void SignBacktrack(int axis)
                {
                    if (axis == 4)
                    {
                        string key = SignedPermutationKey(signed);
                        if (!seen.Add(key)) return;
                        var c = new float[4];
                        System.Array.Copy(signed, c, 4);
                        result.Add(c);
                        return;
                    }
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
    }

    /// <summary>
    /// Reads terms joined by '+'. Each term is an integer, or an optional integer coefficient, the
    /// letter p for phi, and an optional integer power. Example: "2p2+1" gives 2*2.618 + 1, about
    /// 6.236. Terms that do not parse add nothing.
    /// </summary>
    private static float EvaluatePhiExpression(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression)) return 0f;
        string[] terms = expression.Replace(" ", string.Empty).ToLowerInvariant().Split('+');
        float value = 0f;
        for (int t = 0; t < terms.Length; t++)
        {
            string term = terms[t];
            if (string.IsNullOrEmpty(term)) continue;
            int phiIndex = term.IndexOf('p');
            if (phiIndex < 0)
            {
                if (int.TryParse(term, out int constant)) value += constant;
                continue;
            }
            int coefficient = 1;
            if (phiIndex > 0 && int.TryParse(term.Substring(0, phiIndex), out int parsedCoefficient)) coefficient = parsedCoefficient;
            int power = 1;
            string powerText = phiIndex + 1 < term.Length ? term.Substring(phiIndex + 1) : string.Empty;
            if (!string.IsNullOrEmpty(powerText) && int.TryParse(powerText, out int parsedPower)) power = parsedPower;
            value += coefficient * PhiPower(power);
        }
        return value;
    }

    private static float PhiPower(int power)
    {
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        float result = 1f;
        // Powers of zero or below yield 1.
        int absPower = Mathf.Max(0, power);
        for (int i = 0; i < absPower; i++) result *= phi;
        return result;
    }

    private static List<Vector2Int> BuildFixedDistanceEdgesWithGrid(Vector4[] vertices, float targetDistanceSquared)
    {
        var edges = new List<Vector2Int>();
        if (vertices == null || vertices.Length < 2) return edges;
        float targetDistance = Mathf.Sqrt(Mathf.Max(0.0001f, targetDistanceSquared));
        // A cell slightly wider than the target distance means two points within that distance
        // differ by at most one cell index on every axis, so searching the 81 neighbouring cells
        // finds every pair.
        float cellSize = targetDistance * 1.01f;
        int Cell(float value) => Mathf.FloorToInt(value / cellSize);
        string Key(int x, int y, int z, int w) => string.Format("{0},{1},{2},{3}", x, y, z, w);
        // For a target of 4 the tolerance is 0.006, so squared distances from 3.994 to 4.006 count
        // as edges.
        float tolerance = Mathf.Max(0.001f, targetDistanceSquared * 0.0015f);
        var grid = new Dictionary<string, List<int>>();
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector4 v = vertices[i];
            string key = Key(Cell(v.x), Cell(v.y), Cell(v.z), Cell(v.w));
            if (!grid.TryGetValue(key, out List<int> bucket)) { bucket = new List<int>(); grid[key] = bucket; }
            bucket.Add(i);
        }
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector4 a = vertices[i];
            int ax = Cell(a.x), ay = Cell(a.y), az = Cell(a.z), aw = Cell(a.w);
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            for (int dw = -1; dw <= 1; dw++)
            {
                string key = Key(ax + dx, ay + dy, az + dz, aw + dw);
                if (!grid.TryGetValue(key, out List<int> bucket)) continue;
                for (int bi = 0; bi < bucket.Count; bi++)
                {
                    int j = bucket[bi];
                    // Only partners with a higher index are taken, so each pair is added once,
                    // with i < j, and a point is never paired with itself.
                    if (j <= i) continue;
                    float distanceSquared = (a - vertices[j]).sqrMagnitude;
                    if (Mathf.Abs(distanceSquared - targetDistanceSquared) <= tolerance)
                        edges.Add(new Vector2Int(i, j));
                }
            }
        }
        return edges;
    }

    /// <summary>
    /// Each star-polychoron wrapper returns only the Model from the builder's result.
    /// </summary>
    public static ShapeModel4D CreateIcosahedralHundredTwentyCell(float scale = 1f)
    {
        return RegularStarPolychoronIncidence4D.CreateIcosahedralHundredTwentyCell(scale).Model;
    }

    public static ShapeModel4D CreateSmallStellatedHundredTwentyCell(float scale = 1f)
    {
        return RegularStarPolychoronIncidence4D.CreateSmallStellatedHundredTwentyCell(scale).Model;
    }

    public static ShapeModel4D CreateGreatHundredTwentyCell(float scale = 1f)
    {
        return RegularStarPolychoronIncidence4D.CreateGreatHundredTwentyCell(scale).Model;
    }

    public static ShapeModel4D CreateGrandHundredTwentyCell(float scale = 1f)
    {
        return RegularStarPolychoronIncidence4D.CreateGrandHundredTwentyCell(scale).Model;
    }
}
