/*
 * Builds 4D shape models, and supplies the geometry and combinatorics helpers they rely on. Each
 * surface generator clamps its parameters and fills a flat vertex array in row-major order through
 * a local Index(row, column) = row * columnCount + column. A second pass walks the same grid to
 * emit edges through Ordered and quad faces, then passes the edge list to DeduplicateEdges before
 * constructing a ShapeModel4D. The remaining helpers enumerate permutations, find tetrahedral
 * cells as 4-cliques of an adjacency graph, sort dual faces by angle around a primal edge, build
 * hexahedral grid cells and produce simple 3D solids.
 */
using System.Collections.Generic;
using UnityEngine;

public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Samples a tube whose cross-section turns by half an angle per full trip around the major
    /// circle, on a uCount by vCount grid. At the seam, the last row is joined back to row 0 with
    /// the tube index shifted by half a ring.
    /// </summary>
    public static ShapeModel4D CreateMoebiusTube(int majorSegments = 36, int tubeSegments = 16, float majorRadius = 1.2f, float tubeRadius = 0.4f)
    {
        int uCount = Mathf.Max(4, majorSegments);
        int vCount = Mathf.Max(4, tubeSegments);
        // vCount must be even so that the seam shift vCount / 2 in NextUIndex lands on a whole
        // vertex. For example, tubeSegments 15 becomes vCount 16, giving a shift of 8.
        if ((vCount & 1) != 0)
            vCount++;
        // Radii are kept positive so that a zero or negative argument still yields a
        // non-degenerate ring.
        float R = Mathf.Max(0.0001f, majorRadius);
        float r = Mathf.Max(0.0001f, tubeRadius);

        var vertices = new Vector4[uCount * vCount];
        var edgeSet = new List<Vector2Int>(uCount * vCount * 2);
        var faces = new List<int[]>(uCount * vCount);

        int Index(int u, int v)
        {
            // The tube index is wrapped here, so callers may pass v + vCount / 2 or other values
            // outside 0..vCount-1.
            return u * vCount + WrapV(v);
        }

        int WrapV(int v)
        {
            // The double modulo also maps negative input into range. For example, v = -1 with
            // vCount = 16 gives (-1 + 16) % 16 = 15.
            return (v % vCount + vCount) % vCount;
        }

        for (int u = 0; u < uCount; u++)
        {
            float major = Mathf.PI * 2f * u / uCount;
            // The cross-section angle is half the major angle, so it reaches only π after a full
            // trip around the major circle, not 2π.
            float half = major * 0.5f;
            float cosMajor = Mathf.Cos(major);
            float sinMajor = Mathf.Sin(major);
            float cosHalf = Mathf.Cos(half);
            float sinHalf = Mathf.Sin(half);
            for (int v = 0; v < vCount; v++)
            {
                float angle = Mathf.PI * 2f * v / vCount;
                float cosTube = Mathf.Cos(angle);
                float sinTube = Mathf.Sin(angle);
                // At u = 0, half is 0, so cosHalf = 1 and sinHalf = 0. The point then lies at z =
                // 0 with ring radius R + r·cosTube; as u grows, part of the tube offset rotates
                // into z.
                float ring = R + r * cosHalf * cosTube;
                vertices[Index(u, v)] = new Vector4(ring * cosMajor, ring * sinMajor, r * sinHalf * cosTube, r * sinTube);
            }
        }

        for (int u = 0; u < uCount; u++)
        {
            for (int v = 0; v < vCount; v++)
            {
                int vNext = (v + 1) % vCount;
                int p00 = Index(u, v);
                // NextUIndex handles the last row specially, so the quad leaving u = uCount - 1
                // closes onto row 0 rather than running past the array.
                int p10 = NextUIndex(u, v);
                int p11 = NextUIndex(u, vNext);
                int p01 = Index(u, vNext);
                edgeSet.Add(Ordered(p00, p10));
                edgeSet.Add(Ordered(p00, p01));
                // Quads are listed as p00, p10, p11, p01, so consecutive entries always share a
                // grid edge.
                faces.Add(new[] { p00, p10, p11, p01 });
            }
        }

        DeduplicateEdges(edgeSet);
        return new ShapeModel4D(vertices, edgeSet, faces);

        // Only the final row takes the shifted seam. For example, with uCount 36 and vCount 16, u
        // = 35 and v = 3 map to Index(0, 11) = 11.
        int NextUIndex(int u, int v)
        {
            if (u + 1 < uCount)
                return Index(u + 1, v);
            return Index(0, v + vCount / 2);
        }
    }

    /// <summary>
    /// Samples a grid in which u runs from pole to pole, inclusive of both ends, and v wraps around
    /// a full circle. Unlike the closed surfaces here, the first and last rows are not joined.
    /// </summary>
    public static ShapeModel4D CreateWelsatecSurface(int uSegments = 32, int vSegments = 32)
    {
        int uCount = Mathf.Max(4, uSegments);
        int vCount = Mathf.Max(4, vSegments);
        var vertices = new Vector4[uCount * vCount];
        var edgeSet = new List<Vector2Int>(uCount * vCount * 2);
        var faces = new List<int[]>(uCount * vCount);

        int Index(int u, int v)
        {
            return u * vCount + v;
        }

        for (int u = 0; u < uCount; u++)
        {
            // The denominator uCount - 1 makes the last row land exactly on θ = π/2. For example,
            // uCount 32 gives θ = -π/2 at u = 0 and θ = π/2 at u = 31.
            float theta = Mathf.PI * ((float)u / (uCount - 1) - 0.5f);
            float ct = Mathf.Cos(theta);
            float st = Mathf.Sin(theta);
            for (int v = 0; v < vCount; v++)
            {
                // The z and w components use 2φ, so they complete two turns while x and y complete
                // one. At the poles, ct = 0, and only that doubled circle remains.
                float phi = Mathf.PI * 2f * v / vCount;
                vertices[Index(u, v)] = new Vector4(
                    ct * Mathf.Cos(phi),
                    ct * Mathf.Sin(phi),
                    st * Mathf.Cos(2f * phi),
                    st * Mathf.Sin(2f * phi));
            }
        }

        for (int u = 0; u < uCount; u++)
        {
            // Clamping keeps nextU inside the array on the last row. That row's p10 would then
            // equal p00, so the guard below skips its u-edge and face.
            int nextU = Mathf.Min(u + 1, uCount - 1);
            for (int v = 0; v < vCount; v++)
            {
                int nextV = (v + 1) % vCount;
                int p00 = Index(u, v);
                int p10 = Index(nextU, v);
                int p11 = Index(nextU, nextV);
                int p01 = Index(u, nextV);
                // Every row, including the last, gets its wrapped ring edge. This gives
                // uCount·vCount ring edges but only (uCount - 1)·vCount faces.
                edgeSet.Add(Ordered(p00, p01));
                if (u < uCount - 1)
                {
                    edgeSet.Add(Ordered(p00, p10));
                    faces.Add(new[] { p00, p10, p11, p01 });
                }
            }
        }

        DeduplicateEdges(edgeSet);
        return new ShapeModel4D(vertices, edgeSet, faces);
    }

    /// <summary>
    /// Sweeps a trefoil curve in xyz, shifted along its unit tangent, and spins each shifted point
    /// around the yz plane through spinCount steps into w.
    /// </summary>
    public static ShapeModel4D CreateSpunTrefoil(int knotSegments = 48, int spinSegments = 24, float knotRadius = 1f, float tubeRadius = 0.35f)
    {
        // At least 8 samples are taken along the knot, regardless of the knotSegments argument.
        int uCount = Mathf.Max(8, knotSegments);
        int spinCount = Mathf.Max(4, spinSegments);
        float R = Mathf.Max(0.0001f, knotRadius);
        float r = Mathf.Max(0.0001f, tubeRadius);

        var vertices = new Vector4[uCount * spinCount];
        var edgeSet = new List<Vector2Int>(uCount * spinCount * 2);
        var faces = new List<int[]>(uCount * spinCount);

        int Index(int u, int spin)
        {
            return u * spinCount + spin;
        }

        for (int u = 0; u < uCount; u++)
        {
            float t = Mathf.PI * 2f * u / uCount;
            // R scales the whole trefoil curve, not just a radius. At t = 0, the point is (0, R·(1
            // - 2), 0) = (0, -R, 0).
            float x = R * (Mathf.Sin(t) + 2f * Mathf.Sin(2f * t));
            float y = R * (Mathf.Cos(t) - 2f * Mathf.Cos(2f * t));
            float z = R * -Mathf.Sin(3f * t);

            // These are the t-derivatives of the curve before scaling by R, so they give the
            // tangent direction. They are normalized below, so r becomes an actual distance.
            float dx = Mathf.Cos(t) + 4f * Mathf.Cos(2f * t);
            float dy = -Mathf.Sin(t) + 4f * Mathf.Sin(2f * t);
            float dz = -3f * Mathf.Cos(3f * t);
            float dLength = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
            // Near-zero tangents are left unnormalized to avoid dividing by a tiny length.
            if (dLength > 0.0001f)
            {
                dx /= dLength;
                dy /= dLength;
                dz /= dLength;
            }

            for (int spin = 0; spin < spinCount; spin++)
            {
                float angle = Mathf.PI * 2f * spin / spinCount;
                float ca = Mathf.Cos(angle);
                float sa = Mathf.Sin(angle);
                // The offset does not depend on the spin, so all spinCount vertices of one row
                // come from the same 3D point.
                float localX = x + r * dx;
                float localY = y + r * dy;
                float localZ = z + r * dz;
                // Spinning moves x into the xw plane while y and z stay fixed. Spin 0 gives
                // (localX, localY, localZ, 0), and a quarter turn gives (0, localY, localZ,
                // localX).
                vertices[Index(u, spin)] = new Vector4(localX * ca, localY, localZ, localX * sa);
            }
        }

        for (int u = 0; u < uCount; u++)
        {
            // Both directions wrap, so the quad grid closes on itself in u as well as in spin.
            int nextU = (u + 1) % uCount;
            for (int spin = 0; spin < spinCount; spin++)
            {
                int nextSpin = (spin + 1) % spinCount;
                int p00 = Index(u, spin);
                int p10 = Index(nextU, spin);
                int p11 = Index(nextU, nextSpin);
                int p01 = Index(u, nextSpin);
                edgeSet.Add(Ordered(p00, p10));
                edgeSet.Add(Ordered(p00, p01));
                faces.Add(new[] { p00, p10, p11, p01 });
            }
        }

        DeduplicateEdges(edgeSet);
        return new ShapeModel4D(vertices, edgeSet, faces);
    }

    /// <summary>
    /// Samples a (p, q) torus-knot curve, pushes it out along the torus normal by tubeRadius, and
    /// spins the result through w, in the same way as CreateSpunTrefoil.
    /// </summary>
    public static ShapeModel4D CreateSpunTorusKnot(int p, int q, int knotSegments = 72, int spinSegments = 24, float majorRadius = 1f, float minorRadius = 0.38f, float tubeRadius = 0.18f)
    {
        // p and q below 1 are raised to 1; the knot winds pAbs times around the major circle and
        // qAbs times through the tube.
        int pAbs = Mathf.Max(1, p);
        int qAbs = Mathf.Max(1, q);
        int uCount = Mathf.Max(MaxSweepTubeRadialSegments, knotSegments);
        int spinCount = Mathf.Max(4, spinSegments);
        float R = Mathf.Max(0.0001f, majorRadius);
        float r = Mathf.Max(0.0001f, minorRadius);
        float tube = Mathf.Max(0.0001f, tubeRadius);

        var vertices = new Vector4[uCount * spinCount];
        var edgeSet = new List<Vector2Int>(uCount * spinCount * 2);
        var faces = new List<int[]>(uCount * spinCount);

        int Index(int u, int spin)
        {
            return u * spinCount + spin;
        }

        for (int u = 0; u < uCount; u++)
        {
            float t = Mathf.PI * 2f * u / uCount;
            // With p = 2 and q = 3, one full t sweep gives the longitude 4π and the meridian 6π,
            // so the curve closes back on itself at t = 2π.
            float longitude = pAbs * t;
            float meridian = qAbs * t;
            float cl = Mathf.Cos(longitude);
            float sl = Mathf.Sin(longitude);
            float cm = Mathf.Cos(meridian);
            float sm = Mathf.Sin(meridian);
            float ringRadius = R + r * cm;
            Vector3 torusPoint = new Vector3(ringRadius * cl, ringRadius * sl, r * sm);

            // This is the outward normal of the torus at torusPoint. The fallback applies only
            // when its squared length drops below 1e-6; it then uses the point's own direction, or
            // the x axis when the point is also near the origin.
            Vector3 normal = new Vector3(cl * cm, sl * cm, sm);
            if (normal.sqrMagnitude < 0.000001f)
                normal = torusPoint.sqrMagnitude > 0.000001f ? torusPoint.normalized : Vector3.right;
            else
                normal.Normalize();
            // The centerline sits tube units off the torus surface, and is then spun exactly like
            // the trefoil's offset point.
            Vector3 centerline = torusPoint + tube * normal;

            for (int spin = 0; spin < spinCount; spin++)
            {
                float angle = Mathf.PI * 2f * spin / spinCount;
                float ca = Mathf.Cos(angle);
                float sa = Mathf.Sin(angle);
                vertices[Index(u, spin)] = new Vector4(centerline.x * ca, centerline.y, centerline.z, centerline.x * sa);
            }
        }

        for (int u = 0; u < uCount; u++)
        {
            int nextU = (u + 1) % uCount;
            for (int spin = 0; spin < spinCount; spin++)
            {
                int nextSpin = (spin + 1) % spinCount;
                int p00 = Index(u, spin);
                int p10 = Index(nextU, spin);
                int p11 = Index(nextU, nextSpin);
                int p01 = Index(u, nextSpin);
                edgeSet.Add(Ordered(p00, p10));
                edgeSet.Add(Ordered(p00, p01));
                faces.Add(new[] { p00, p10, p11, p01 });
            }
        }

        DeduplicateEdges(edgeSet);
        return new ShapeModel4D(vertices, edgeSet, faces);
    }

    /// <summary>
    /// Sweeps the eight corners of a cube, with half-extent cubeExtent, around circleCount angular
    /// steps. It then links each corner to itself across consecutive steps and links the cube's
    /// edges at every step.
    /// </summary>
    public static ShapeModel4D CreateCubinder(int circleSegments = 16, int edgeSubdivisions = 1, float cubeExtent = 0.8f, float circleRadius = 0.8f)
    {
        int circleCount = Mathf.Max(4, circleSegments);
        float half = Mathf.Max(0.0001f, cubeExtent);
        float R = Mathf.Max(0.0001f, circleRadius);

        // The corner index encodes the signs in its bits: bit 2 is x, bit 1 is y and bit 0 is z.
        // So index 0 is (-,-,-), 4 is (+,-,-) and 7 is (+,+,+).
        var corners = new[]
        {
            new Vector3(-half, -half, -half), new Vector3(-half, -half, half), new Vector3(-half, half, -half), new Vector3(-half, half, half),
            new Vector3(half, -half, -half), new Vector3(half, -half, half), new Vector3(half, half, -half), new Vector3(half, half, half)
        };
        var vertices = new Vector4[8 * circleCount];
        var edgeSet = new List<Vector2Int>(8 * circleCount * 2);
        var faces = new List<int[]>(8 * circleCount);

        int Index(int cube, int circle)
        {
            return cube * circleCount + circle;
        }

        for (int cube = 0; cube < 8; cube++)
        {
            Vector3 p = corners[cube];
            for (int circle = 0; circle < circleCount; circle++)
            {
                float phi = Mathf.PI * 2f * circle / circleCount;
                float c = Mathf.Cos(phi);
                float s = Mathf.Sin(phi);
                // At step 0, a corner sits at (p.x, p.y, p.z, 0). At a quarter turn (c = 0, s =
                // 1), it sits at (0, p.y, p.z, p.x + R).
                vertices[Index(cube, circle)] = new Vector4(p.x * c, p.y, p.z, p.x * s + R * s);
            }
        }

        // Each pair differs in exactly one bit of the corner index, which makes these the 12 edges
        // of the cube.
        var cubeEdges = new[]
        {
            new[] { 0, 1 }, new[] { 0, 2 }, new[] { 0, 4 }, new[] { 1, 3 }, new[] { 1, 5 }, new[] { 2, 3 },
            new[] { 2, 6 }, new[] { 3, 7 }, new[] { 4, 5 }, new[] { 4, 6 }, new[] { 5, 7 }, new[] { 6, 7 }
        };
        // This gives one closed loop of circleCount edges for each of the 8 corners.
        for (int cube = 0; cube < 8; cube++)
        {
            for (int circle = 0; circle < circleCount; circle++)
            {
                int next = (circle + 1) % circleCount;
                edgeSet.Add(Ordered(Index(cube, circle), Index(cube, next)));
            }
        }
        // Every cube edge gets one edge per step and one quad to the next step. That makes
        // 12·circleCount faces, and the faces wrap around because next is taken modulo
        // circleCount.
        foreach (int[] cubeEdge in cubeEdges)
        {
            for (int circle = 0; circle < circleCount; circle++)
            {
                int next = (circle + 1) % circleCount;
                edgeSet.Add(Ordered(Index(cubeEdge[0], circle), Index(cubeEdge[1], circle)));
                faces.Add(new[] { Index(cubeEdge[0], circle), Index(cubeEdge[1], circle), Index(cubeEdge[1], next), Index(cubeEdge[0], next) });
            }
        }

        DeduplicateEdges(edgeSet);
        return new ShapeModel4D(vertices, edgeSet, faces);
    }

    /// <summary>
    /// Fills in defaults. A null or empty vertex array becomes a single origin vertex, and a
    /// missing or empty edge list becomes a chain through the vertices in order.
    /// </summary>
    public static ShapeModel4D CreateCustom(Vector4[] vertices = null, IEnumerable<Vector2Int> edges = null)
    {
        if (vertices == null || vertices.Length == 0)
            vertices = new[] { Vector4.zero };

        var edgeList = edges != null ? new List<Vector2Int>(edges) : new List<Vector2Int>();
        // For example, 4 vertices with no edges give (0,1), (1,2) and (2,3). A single vertex gets
        // no edges.
        if (edgeList.Count == 0 && vertices.Length > 1)
        {
            for (int i = 0; i < vertices.Length - 1; i++)
                edgeList.Add(new Vector2Int(i, i + 1));
        }

        return new ShapeModel4D(vertices, edgeList);
    }

    private static ShapeModel4D CreateUnsupportedRouteModel()
    {
        // Returns a model with an empty vertex array and a null edge list.
        return new ShapeModel4D(System.Array.Empty<Vector4>(), null);
    }

    /// <summary>
    /// t is clamped to 0..1 before interpolation, and the result is rounded. For example, min 8,
    /// max 24 and t 0.5 give 16, while t = 2 gives 24.
    /// </summary>
    private static int LerpInt(int min, int max, float t)
    {
        return Mathf.RoundToInt(Mathf.Lerp(min, max, Mathf.Clamp01(t)));
    }

    /// <summary>
    /// Adds every ordering of (a, b, c, d) combined with sign flips chosen by the bits of the sign
    /// counter. Because the target is a set, orderings that produce equal vectors, such as swapping
    /// equal values, are stored once.
    /// </summary>
    private static void AddAllPermutationsWithSigns(HashSet<Vector4> set, float a, float b, float c, float d)
    {
        float[] src = { a, b, c, d };
        int[][] perms = GetAllPermutations4();
        for (int p = 0; p < perms.Length; p++)
        {
            var perm = perms[p];
            float va = src[perm[0]], vb = src[perm[1]], vc = src[perm[2]], vd = src[perm[3]];
            // Bits 1, 2, 4 and 8 of sign decide whether the first, second, third and fourth
            // components are negated.
            for (int sign = 0; sign < MaxSweepTubeRadialSegments; sign++)
            {
                float sa = (sign & 1) == 0 ? va : -va;
                float sb = (sign & 2) == 0 ? vb : -vb;
                float sc = (sign & 4) == 0 ? vc : -vc;
                float sd = (sign & 8) == 0 ? vd : -vd;
                set.Add(new Vector4(sa, sb, sc, sd));
            }
        }
    }

    /// <summary>
    /// Returns all 24 orderings of the indices 0..3, generated by Permute4.
    /// </summary>
    private static int[][] GetAllPermutations4()
    {
        var outPerms = new List<int[]>(24);
        int[] buffer = { 0, 1, 2, 3 };
        Permute4(buffer, 0, outPerms);
        return outPerms.ToArray();
    }

    /// <summary>
    /// Keeps the orderings with an even inversion count, which gives 12 of the 24.
    /// </summary>
    private static int[][] GetEvenPermutations4()
    {
        int[][] all = GetAllPermutations4();
        var evenOnly = new List<int[]>(12);
        for (int i = 0; i < all.Length; i++)
        {
            if (IsEvenPermutation(all[i]))
                evenOnly.Add(all[i]);
        }

        return evenOnly.ToArray();
    }

    private static bool IsEvenPermutation(int[] values)
    {
        if (values == null)
            return false;

        // Counts the pairs that appear out of order. For example, {1,0,3,2} has 2 inversions and
        // is even, while {1,0,2,3} has 1 and is odd. A null array counts as odd.
        int inversions = 0;
        for (int i = 0; i < values.Length; i++)
        {
            for (int j = i + 1; j < values.Length; j++)
            {
                if (values[i] > values[j])
                    inversions++;
            }
        }

        return inversions % 2 == 0;
    }

    /// <summary>
    /// Generates permutations in place by swapping each remaining index into position start and
    /// recursing on the tail. Every full ordering is recorded when start reaches the end.
    /// </summary>
    private static void Permute4(int[] values, int start, List<int[]> output)
    {
        if (start >= values.Length)
        {
            // A copy is stored because the same buffer keeps being swapped after this point.
            output.Add((int[])values.Clone());
            return;
        }

        for (int i = start; i < values.Length; i++)
        {
            int tmp = values[start]; values[start] = values[i]; values[i] = tmp;
            Permute4(values, start + 1, output);
            // Swapping back restores the buffer, so the next loop iteration starts from the same
            // ordering.
            tmp = values[start]; values[start] = values[i]; values[i] = tmp;
        }
    }

    /// <summary>
    /// Finds every set of four mutually connected vertices in the edge graph and returns each set
    /// once, in ascending order.
    /// </summary>
    private static List<int[]> BuildTetrahedralCellsFromEdges(int vertexCount, IReadOnlyList<Vector2Int> edges)
    {
        var cellSet = new List<int[]>(600);
        // A tetrahedron needs 4 vertices and 6 edges, so smaller inputs return an empty list.
        if (vertexCount < 4 || edges == null || edges.Count < 6)
            return cellSet;

        var adjacency = BuildAdjacency(vertexCount, edges);
        for (int a = 0; a < vertexCount; a++)
        {
            foreach (int b in adjacency[a])
            {
                // Requiring a < b < c < d means each 4-clique is found only through its smallest
                // vertex, in a single order, so there are no duplicates.
                if (b <= a)
                    continue;
                foreach (int c in adjacency[a])
                {
                    if (c <= b || !adjacency[b].Contains(c))
                        continue;
                    // b, c and d are all neighbours of a. The checks then confirm the remaining
                    // edges b–c, b–d and c–d.
                    foreach (int d in adjacency[a])
                    {
                        if (d <= c || !adjacency[b].Contains(d) || !adjacency[c].Contains(d))
                            continue;
                        cellSet.Add(new[] { a, b, c, d });
                    }
                }
            }
        }

        return cellSet;
    }

    /// <summary>
    /// Builds a symmetric neighbour set for each vertex. Each edge is added in both directions, and
    /// the sets absorb repeated edges.
    /// </summary>
    private static HashSet<int>[] BuildAdjacency(int vertexCount, IReadOnlyList<Vector2Int> edges)
    {
        var adjacency = new HashSet<int>[vertexCount];
        for (int i = 0; i < vertexCount; i++)
            adjacency[i] = new HashSet<int>();

        for (int i = 0; i < edges.Count; i++)
        {
            Vector2Int edge = edges[i];
            // Edges with out-of-range endpoints and self-loops are dropped instead of throwing.
            if (edge.x < 0 || edge.y < 0 || edge.x >= vertexCount || edge.y >= vertexCount || edge.x == edge.y)
                continue;

            adjacency[edge.x].Add(edge.y);
            adjacency[edge.y].Add(edge.x);
        }

        return adjacency;
    }

    /// <summary>
    /// Records cellIndex under the triangle, creating the list the first time that triangle is
    /// seen. The same cell can be added twice if it is called twice.
    /// </summary>
    internal static void AddTriangleCellMembership(Dictionary<TriangleKey, List<int>> map, TriangleKey triangle, int cellIndex)
    {
        if (!map.TryGetValue(triangle, out List<int> cells))
        {
            cells = new List<int>(2);
            map[triangle] = cells;
        }

        cells.Add(cellIndex);
    }

    /// <summary>
    /// Records cellIndex under the edge, creating its list on first use. The key is used as given,
    /// so (1,2) and (2,1) are separate entries.
    /// </summary>
    internal static void AddEdgeCellMembership(Dictionary<Vector2Int, List<int>> map, Vector2Int edge, int cellIndex)
    {
        if (!map.TryGetValue(edge, out List<int> cells))
        {
            cells = new List<int>(5);
            map[edge] = cells;
        }

        cells.Add(cellIndex);
    }

    /// <summary>
    /// Sorts the dual vertices of the cells around a primal edge by angle in the plane orthogonal
    /// to the plane that spans the two endpoint vectors.
    /// </summary>
    internal static int[] OrderDualFaceAroundPrimalEdge(Vector2Int primalEdge, List<int> incidentCells, Vector4[] primalVertices, Vector4[] dualVertices)
    {
        // With two or fewer cells there is nothing to order, so the input order is returned as a
        // new array. Null input gives an empty array.
        if (incidentCells == null || incidentCells.Count <= 2)
            return incidentCells != null ? incidentCells.ToArray() : System.Array.Empty<int>();

        Vector4 basisX = SafeNormalize4D(primalVertices[primalEdge.x]);
        // Removing the basisX component leaves the part of the second endpoint orthogonal to the
        // first. If both endpoints lie on one line through the origin, basisY becomes zero and is
        // skipped by RejectFromBasis.
        Vector4 basisYRaw = RejectFromBasis(primalVertices[primalEdge.y], basisX);
        Vector4 basisY = SafeNormalize4D(basisYRaw);
        // basisU and basisV span the two directions left over once the edge plane is removed, and
        // provide the axes for atan2 below.
        BuildOrthogonalComplementBasis(basisX, basisY, out Vector4 basisU, out Vector4 basisV);

        var entries = new List<DualFaceSortEntry>(incidentCells.Count);
        for (int i = 0; i < incidentCells.Count; i++)
        {
            int cellIndex = incidentCells[i];
            // Project the dual point into the orthogonal complement of the primal edge plane.
            Vector4 projected = RejectFromBasis(dualVertices[cellIndex], basisX, basisY);
            // Atan2 returns angles in -π..π, so the sort starts from the -basisU direction and
            // moves toward basisV.
            float angle = Mathf.Atan2(Vector4.Dot(projected, basisV), Vector4.Dot(projected, basisU));
            entries.Add(new DualFaceSortEntry(cellIndex, angle));
        }

        // Sorting by angle puts neighbouring cells next to each other, so the array can be read as
        // one polygon.
        entries.Sort((a, b) => a.angle.CompareTo(b.angle));
        var ordered = new int[entries.Count];
        for (int i = 0; i < entries.Count; i++)
            ordered[i] = entries[i].cellIndex;
        return ordered;
    }

    /// <summary>
    /// Picks two unit vectors orthogonal to axisA and axisB by projecting the standard axes away
    /// from them. For example, the x and y axes as inputs give U = z and V = w.
    /// </summary>
    internal static void BuildOrthogonalComplementBasis(Vector4 axisA, Vector4 axisB, out Vector4 basisU, out Vector4 basisV)
    {
        basisU = Vector4.zero;
        basisV = Vector4.zero;

        Vector4[] candidates =
        {
            new Vector4(1f, 0f, 0f, 0f),
            new Vector4(0f, 1f, 0f, 0f),
            new Vector4(0f, 0f, 1f, 0f),
            new Vector4(0f, 0f, 0f, 1f)
        };

        for (int i = 0; i < candidates.Length; i++)
        {
            // The first standard axis with anything left after the projection becomes U. An axis
            // lying in the span of A and B gives zero and is passed over.
            Vector4 candidate = RejectFromBasis(candidates[i], axisA, axisB);
            if (candidate.sqrMagnitude > 1e-6f)
            {
                basisU = SafeNormalize4D(candidate);
                break;
            }
        }

        for (int i = 0; i < candidates.Length; i++)
        {
            // The candidate already used for U projects to zero against U itself, so V comes from
            // a different axis.
            Vector4 candidate = RejectFromBasis(candidates[i], axisA, axisB, basisU);
            if (candidate.sqrMagnitude > 1e-6f)
            {
                basisV = SafeNormalize4D(candidate);
                break;
            }
        }

        // If no candidate survives, for example with degenerate input, fixed x and y axes are used
        // so callers never receive zero vectors.
        if (basisU.sqrMagnitude <= 1e-6f)
            basisU = new Vector4(1f, 0f, 0f, 0f);
        if (basisV.sqrMagnitude <= 1e-6f)
            basisV = new Vector4(0f, 1f, 0f, 0f);
    }

    /// <summary>
    /// Subtracts the component along each axis in turn. For example, (1,1,0,0) with basis (1,0,0,0)
    /// gives (0,1,0,0). The result is orthogonal to all axes only if the axes are mutually
    /// orthogonal.
    /// </summary>
    internal static Vector4 RejectFromBasis(Vector4 value, params Vector4[] basis)
    {
        Vector4 result = value;
        if (basis == null)
            return result;

        for (int i = 0; i < basis.Length; i++)
        {
            Vector4 axis = basis[i];
            float axisSqr = axis.sqrMagnitude;
            if (axisSqr <= 1e-6f)
                continue;
            // Dividing by axisSqr means the axes do not need to be unit length. Axes whose squared
            // length is at most 1e-6 are skipped above to avoid dividing by near zero.
            result -= axis * (Vector4.Dot(result, axis) / axisSqr);
        }

        return result;
    }

    /// <summary>
    /// Returns the zero vector instead of dividing when the length is 1e-6 or less.
    /// </summary>
    internal static Vector4 SafeNormalize4D(Vector4 value)
    {
        float magnitude = value.magnitude;
        if (magnitude <= 1e-6f)
            return Vector4.zero;
        return value / magnitude;
    }

    private static bool ApproximatelyOpposite(Vector4 a, Vector4 b)
    {
        // For example, (1,0,0,0) and (-1,0,0,0) sum to zero and pass. Two zero vectors also pass.
        return (a + b).sqrMagnitude <= 1e-6f;
    }

    /// <summary>
    /// Builds an 8-vertex cell for each step of a 3D index grid. c and t never wrap, and p wraps
    /// only when wrapPhi is set.
    /// </summary>
    private static List<Cell4D> BuildSphereGridCells(int cCount, int tCount, int pCount, System.Func<int, int, int, int> indexOf, bool wrapPhi)
    {
        // The capacity is computed before the guard, so the Max keeps it at least 1 even when the
        // counts are too small. For example, cCount 3, tCount 4 and pCount 6 wrapped give 2·3·6 =
        // 36 cells.
        var cells = new List<Cell4D>(Mathf.Max(1, (cCount - 1) * (tCount - 1) * pCount));
        if (indexOf == null || cCount < 2 || tCount < 2 || pCount < 3)
            return cells;

        for (int c = 0; c < cCount - 1; c++)
        {
            for (int t = 0; t < tCount - 1; t++)
            {
                for (int p = 0; p < pCount; p++)
                {
                    // Without wrapping, the last p has no neighbour and is skipped, so each (c, t)
                    // layer yields pCount - 1 cells.
                    int nextP = wrapPhi ? (p + 1) % pCount : p + 1;
                    if (nextP >= pCount)
                        continue;

                    // The first four indices trace the quad at layer c and the last four the
                    // matching quad at layer c + 1, each in the same rotational order.
                    cells.Add(new Cell4D(new[]
                    {
                        indexOf(c, t, p),
                        indexOf(c, t + 1, p),
                        indexOf(c, t + 1, nextP),
                        indexOf(c, t, nextP),
                        indexOf(c + 1, t, p),
                        indexOf(c + 1, t + 1, p),
                        indexOf(c + 1, t + 1, nextP),
                        indexOf(c + 1, t, nextP)
                    }));
                }
            }
        }

        return cells;
    }

    /// <summary>
    /// Like BuildSphereGridCells, but all three axes wrap, so every grid point starts a cell and
    /// the count is axisA·axisB·axisC.
    /// </summary>
    private static List<Cell4D> BuildWrappedGridCells3D(int axisA, int axisB, int axisC, System.Func<int, int, int, int> indexOf)
    {
        var cells = new List<Cell4D>(Mathf.Max(1, axisA * axisB * axisC));
        if (indexOf == null || axisA < 2 || axisB < 2 || axisC < 2)
            return cells;

        for (int a = 0; a < axisA; a++)
        {
            // Taking the modulo makes the last slot along each axis connect back to slot 0.
            int nextA = (a + 1) % axisA;
            for (int b = 0; b < axisB; b++)
            {
                int nextB = (b + 1) % axisB;
                for (int c = 0; c < axisC; c++)
                {
                    int nextC = (c + 1) % axisC;
                    cells.Add(new Cell4D(new[]
                    {
                        indexOf(a, b, c),
                        indexOf(nextA, b, c),
                        indexOf(nextA, nextB, c),
                        indexOf(a, nextB, c),
                        indexOf(a, b, nextC),
                        indexOf(nextA, b, nextC),
                        indexOf(nextA, nextB, nextC),
                        indexOf(a, nextB, nextC)
                    }));
                }
            }
        }

        return cells;
    }

    /// <summary>
    /// Maps every vertex through transform and rebuilds the model from the same edge pairs, faces
    /// and cells. A null source or transform gives CreateCustom's single origin vertex.
    /// </summary>
    private static ShapeModel4D TransformModel(ShapeModel4D source, System.Func<Vector4, Vector4> transform)
    {
        if (source == null || transform == null)
            return CreateCustom(null, null);

        // The results are written into the array returned by source.Vertices before that array is
        // passed on.
        Vector4[] transformed = source.Vertices;
        for (int i = 0; i < transformed.Length; i++)
            transformed[i] = transform(transformed[i]);

        return new ShapeModel4D(transformed, source.EdgePairs, source.FacePolygons, source.Cells);
    }

    /// <summary>
    /// Lists every pair i &lt; j, which is n(n-1)/2 edges. For example, 4 vertices give 6 edges.
    /// </summary>
    private static List<Vector2Int> BuildCompleteGraphEdges(int vertexCount)
    {
        var edges = new List<Vector2Int>();
        for (int i = 0; i < vertexCount; i++)
        {
            for (int j = i + 1; j < vertexCount; j++)
                edges.Add(new Vector2Int(i, j));
        }

        return edges;
    }

    private static void BuildTetrahedron3D(out Vector3[] vertices, out List<Vector2Int> edges, out List<int[]> faces)
    {
        // These are alternate corners of the ±1 cube, so every pair is the same distance apart and
        // the complete graph is exactly the tetrahedron's edge set.
        vertices = new[]
        {
            new Vector3(1f, 1f, 1f),
            new Vector3(1f, -1f, -1f),
            new Vector3(-1f, 1f, -1f),
            new Vector3(-1f, -1f, 1f)
        };
        edges = BuildCompleteGraphEdges(vertices.Length);
        faces = new List<int[]>
        {
            new[] { 0, 2, 1 },
            new[] { 0, 1, 3 },
            new[] { 0, 3, 2 },
            new[] { 1, 2, 3 }
        };
    }

    private static void BuildCube3D(out Vector3[] vertices, out List<Vector2Int> edges, out List<int[]> faces)
    {
        // Vertices 0–3 form the z = -1 square and 4–7 the z = +1 square, in matching order, so
        // vertex i and i + 4 sit above each other.
        vertices = new[]
        {
            new Vector3(-1f, -1f, -1f), new Vector3(1f, -1f, -1f), new Vector3(1f, 1f, -1f), new Vector3(-1f, 1f, -1f),
            new Vector3(-1f, -1f, 1f), new Vector3(1f, -1f, 1f), new Vector3(1f, 1f, 1f), new Vector3(-1f, 1f, 1f)
        };
        // The list holds the two square rings, followed by the four vertical edges i to i + 4.
        edges = new List<Vector2Int>
        {
            new Vector2Int(0, 1), new Vector2Int(1, 2), new Vector2Int(2, 3), new Vector2Int(3, 0),
            new Vector2Int(4, 5), new Vector2Int(5, 6), new Vector2Int(6, 7), new Vector2Int(7, 4),
            new Vector2Int(0, 4), new Vector2Int(1, 5), new Vector2Int(2, 6), new Vector2Int(3, 7)
        };
        faces = new List<int[]>
        {
            new[] { 0, 1, 2, 3 },
            new[] { 4, 7, 6, 5 },
            new[] { 0, 4, 5, 1 },
            new[] { 1, 5, 6, 2 },
            new[] { 2, 6, 7, 3 },
            new[] { 3, 7, 4, 0 }
        };
    }

    private static void BuildOctahedron3D(out Vector3[] vertices, out List<Vector2Int> edges, out List<int[]> faces)
    {
        // Vertices come in ± pairs along x, y and z. Each face joins one vertex from each axis.
        vertices = new[]
        {
            new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f),
            new Vector3(0f, 1f, 0f), new Vector3(0f, -1f, 0f),
            new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f)
        };
        faces = new List<int[]>
        {
            new[] { 0, 2, 4 }, new[] { 2, 1, 4 }, new[] { 1, 3, 4 }, new[] { 3, 0, 4 },
            new[] { 2, 0, 5 }, new[] { 1, 2, 5 }, new[] { 3, 1, 5 }, new[] { 0, 3, 5 }
        };
        // Edges are derived from the faces here, so the face list has to be built before this
        // line.
        edges = BuildEdgesFromFaces(faces);
    }

    private static void BuildIcosahedron3D(out Vector3[] vertices, out List<Vector2Int> edges, out List<int[]> faces)
    {
        // Each step feeds the next: edges are built from the vertex positions and faces from those
        // edges, so this order has to be kept.
        vertices = CreateIcosahedronVertices();
        edges = BuildShortestDistanceEdges(vertices);
        faces = BuildTriangleFacesFromEdges(vertices.Length, edges);
    }
}
