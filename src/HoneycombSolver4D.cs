/*
 * Builds finite patches of the three regular 4D honeycombs as chunks that share vertices, and
 * makes cropped and separated versions of them. All lattice work is done in doubled integer
 * coordinates so that half-integer points stay exact. BuildWindow collects the candidate centres
 * in a box and filters them for each lattice. Build then turns each centre into vertices taken
 * from a fixed 24-offset table and faces taken from a cached convex-hull template, merging shared
 * geometry as it goes. Build records each chunk it makes, with its lattice, spacing and origin, in
 * a weak side table. The crop and preview methods need that record and return their input
 * unchanged when it is missing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Shape4D;

/// <summary>
/// Finite windows of the regular 4D honeycombs, in lattice units scaled by the spacing:
/// {4,3,3,4} unit tesseracts centred on Z^4; {3,3,4,3} 16-cells with vertices on the D4 lattice
/// (its Delaunay cells, centred on odd integer points and on (Z + 1/2)^4); {3,4,3,3} 24-cells around
/// the D4 points (its Voronoi cells). Cells share their vertices, edges and faces inside a chunk.
/// </summary>
public static class HoneycombSolver4D
{
    /// <summary>
    /// Holds what is needed to rebuild or re-lay a chunk: the lattice, the clamped full spacing
    /// (twice the half-spacing used by Build), and the integer window origin in lattice units.
    /// </summary>
    private sealed class ChunkLattice
    {
        public HoneycombLattice4D lattice;
        public float spacing;
        public Vector4Int origin;
    }

    /// <summary>
    /// Keyed weakly by chunk, so a record lives only as long as its chunk; only Build adds entries,
    /// so chunks from CreateSeparatedCellPreview have none.
    /// </summary>
    private static readonly ConditionalWeakTable<HoneycombChunk4D, ChunkLattice> chunkLattices =
        new ConditionalWeakTable<HoneycombChunk4D, ChunkLattice>();
    /// <summary>
    /// Face templates cached by the comma-joined list of selected offset indices, so a hull is
    /// computed once for each distinct offset set rather than once per cell.
    /// </summary>
    private static readonly Dictionary<string, int[][]> cellFaceTemplates = new Dictionary<string, int[][]>();

    // Candidate vertex offsets of a cell, in doubled lattice coordinates.
    private static readonly Vector4Int[] VertexOffsets = BuildVertexOffsets();

    /// <summary>
    /// cellsPerAxis is the tesseract count along each axis, clamped to at least 1; for example, 2
    /// keeps lattice offsets 0 and 1 on each axis, giving 2^4 = 16 tesseracts.
    /// </summary>
    public static HoneycombChunk4D CreateTesseracticChunk(int cellsPerAxis, float spacing)
    {
        int extent = Mathf.Max(1, cellsPerAxis);
        return BuildWindow(HoneycombLattice4D.Tesseractic, new Vector4Int(0, 0, 0, 0), extent, Uniform(extent), spacing);
    }

    /// <summary>
    /// Keeps centres within extent lattice units both along each axis and in Euclidean distance;
    /// for example, extent 1 keeps the 16 centres (±1/2)^4 plus the 8 points (±1,0,0,0) and their
    /// permutations, which is 24 16-cells.
    /// </summary>
    public static HoneycombChunk4D CreateSixteenCellChunk(int extent, float spacing)
    {
        int radius = Mathf.Max(1, extent);
        return BuildWindow(HoneycombLattice4D.SixteenCell, new Vector4Int(0, 0, 0, 0), radius, Uniform(radius), spacing);
    }

    /// <summary>
    /// extent is the D4 root distance from the origin; 0 keeps only the 24-cell at the origin, and
    /// 1 adds its 24 neighbours one root away.
    /// </summary>
    public static HoneycombChunk4D CreateTwentyFourCellChunk(int extent, float spacing)
    {
        int rootDistance = Mathf.Max(0, extent);
        return BuildWindow(HoneycombLattice4D.TwentyFourCell, new Vector4Int(0, 0, 0, 0), rootDistance, Uniform(Mathf.Max(1, rootDistance)), spacing);
    }

    /// <summary>
    /// Recovers each centre's doubled key by undoing Build's scaling and keeps the keys inside the
    /// new box around origin. It then rebuilds from scratch, so shared vertices and faces are
    /// re-indexed. Only cells already in the chunk can survive; nothing new is added.
    /// </summary>
    public static HoneycombChunk4D CropLocalWindowByAxisExtents(HoneycombChunk4D chunk, Vector4Int origin, Vector4Int axisExtents)
    {
        if (chunk == null || !chunkLattices.TryGetValue(chunk, out ChunkLattice info))
        {
            return chunk;
        }

        List<Vector4Int> kept = new List<Vector4Int>();
        foreach (Vector4 center in chunk.CellCenters)
        {
            // Build placed centres at key times spacing/2; for example, at spacing 2 a centre at
            // (1,1,1,1) maps back to key (1,1,1,1), the point (1/2,1/2,1/2,1/2) in lattice units,
            // and rounding absorbs float error.
            Vector4 doubled = center * (2f / info.spacing);
            Vector4Int key = new Vector4Int(
                Mathf.RoundToInt(doubled.x),
                Mathf.RoundToInt(doubled.y),
                Mathf.RoundToInt(doubled.z),
                Mathf.RoundToInt(doubled.w));
            if (InsideAxisExtents(info.lattice, key, origin, axisExtents))
            {
                kept.Add(key);
            }
        }

        // The recorded spacing is reused, but the crop origin replaces the old one, so later
        // previews centre on it.
        return Build(info.lattice, kept, info.spacing, origin);
    }

    /// <summary>
    /// Checks run in the order lattice, spacing, extent, and the first failure sets the reason. The
    /// bounds are tested on the raw request, while the build uses request.Normalized. On any
    /// failure chunk is null.
    /// </summary>
    public static bool TryCreateLocalWindow(
        HoneycombLocalWindowRequest4D request,
        out HoneycombChunk4D chunk,
        out string failureReason)
    {
        chunk = null;
        if (!request.IsSupportedLattice)
        {
            failureReason = "Unsupported honeycomb lattice " + request.Lattice + ".";
            return false;
        }

        if (float.IsNaN(request.Spacing) || float.IsInfinity(request.Spacing) || request.Spacing <= 0f)
        {
            failureReason = "Honeycomb spacing must be a positive finite number.";
            return false;
        }

        if (request.Extent < request.MinExtent || request.Extent > HoneycombLocalWindowRequest4D.MaxExactExtent)
        {
            failureReason = "Extent " + request.Extent + " is outside the exact local window range " +
                request.MinExtent + "-" + HoneycombLocalWindowRequest4D.MaxExactExtent + ".";
            return false;
        }

        HoneycombLocalWindowRequest4D normalized = request.Normalized;
        chunk = BuildWindow(
            normalized.Lattice,
            normalized.Origin,
            normalized.Extent,
            normalized.AxisExtents,
            normalized.Spacing);
        // A window can pass every check yet hold no centres; for example, a tesseractic box with a
        // zero axis extent admits no offset, since 0 > 0 fails.
        if (chunk.CellCount == 0)
        {
            failureReason = "The local window around " + normalized.Origin + " contains no cells.";
            chunk = null;
            return false;
        }

        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Gives every cell its own copy of its vertices and sets the cell centres out from the window origin at
    /// the given spacing per lattice unit, the cells keeping the size they have at the chunk's tight spacing
    /// (a smaller spacing leaves them touching); the window origin lands on the model origin.
    /// </summary>
    public static HoneycombChunk4D CreateSeparatedCellPreview(HoneycombChunk4D chunk, float spacing)
    {
        // Null, empty and unrecorded chunks, including any earlier preview, are returned as they
        // are.
        if (chunk?.Model == null || chunk.CellCount == 0 || !chunkLattices.TryGetValue(chunk, out ChunkLattice info))
        {
            return chunk;
        }

        // focus is the window origin in model space: the origin lattice point times the recorded
        // spacing.
        Vector4 focus = new Vector4(info.origin.x, info.origin.y, info.origin.z, info.origin.w) * info.spacing;
        // push is the extra fraction by which centre distances from focus grow; a spacing below
        // the recorded one clamps it to 0, so cells are only translated and never overlap.
        float push = Mathf.Max(0f, spacing / info.spacing - 1f);
        ShapeModel4D model = chunk.Model;
        List<Vector4> vertices = new List<Vector4>();
        List<int[]> faces = new List<int[]>();
        List<int[]> cellVertices = new List<int[]>(chunk.CellCount);
        List<int[]> cellFaces = new List<int[]>(chunk.CellCount);
        List<Vector4> centers = new List<Vector4>(chunk.CellCount);
        Dictionary<int, int> local = new Dictionary<int, int>();
        for (int cell = 0; cell < chunk.CellCount; cell++)
        {
            // Example: with recorded spacing 1, spacing 1.5 and focus 0, push is 0.5. A centre at
            // (2,0,0,0) gets shift (1,0,0,0) and lands at (3,0,0,0). Its vertices move rigidly by
            // the same shift, so cells keep their size while neighbours one unit apart end up 1.5
            // apart. Subtracting focus puts the window origin at the model origin.
            Vector4 shift = (chunk.CellCenters[cell] - focus) * push - focus;
            // Maps each source vertex to this cell's copy; it is cleared per cell because a shared
            // source vertex gets a fresh copy in every cell that uses it.
            local.Clear();
            int[] sourceVertices = chunk.CellVertexIndices[cell];
            int[] copies = new int[sourceVertices.Length];
            for (int i = 0; i < sourceVertices.Length; i++)
            {
                copies[i] = vertices.Count;
                local[sourceVertices[i]] = vertices.Count;
                vertices.Add(model.Vertices[sourceVertices[i]] + shift);
            }

            int[] sourceFaces = chunk.CellFaceIndices[cell];
            int[] faceCopies = new int[sourceFaces.Length];
            for (int f = 0; f < sourceFaces.Length; f++)
            {
                int[] ring = model.FacePolygons[sourceFaces[f]];
                int[] copy = new int[ring.Length];
                for (int i = 0; i < ring.Length; i++)
                {
                    // Build forms every face ring from its own cell's vertices, so each ring index
                    // is present in local.
                    copy[i] = local[ring[i]];
                }

                faceCopies[f] = faces.Count;
                faces.Add(copy);
            }

            cellVertices.Add(copies);
            cellFaces.Add(faceCopies);
            centers.Add(chunk.CellCenters[cell] + shift);
        }

        // The new model shares no vertices, faces or edges between cells.
        return new HoneycombChunk4D(
            new ShapeModel4D(vertices.ToArray(), BuildEdges(faces), faces),
            cellVertices,
            cellFaces,
            centers);
    }

    /// <summary>
    /// Scans the doubled points in the axis box around the doubled origin and keeps lattice centres
    /// that pass InsideAxisExtents. It then applies the lattice's radial limit: Euclidean distance
    /// for 16-cells, root distance for 24-cells, none for tesseracts.
    /// </summary>
    private static HoneycombChunk4D BuildWindow(
        HoneycombLattice4D lattice,
        Vector4Int origin,
        int extent,
        Vector4Int axisExtents,
        float spacing)
    {
        int rootDistance = extent;
        // A non-D4 origin is not a 24-cell centre, so at extent 0 no centre would lie within root
        // distance 0. Lifting the limit to 1 keeps the nearest centres; for example, origin
        // (1,0,0,0) is one root (doubled difference (-2,0,0,0)) from the centre at 0.
        if (lattice == HoneycombLattice4D.TwentyFourCell && !IsD4Point(Double(origin)))
        {
            rootDistance = Mathf.Max(1, extent);
        }

        List<Vector4Int> centers = new List<Vector4Int>();
        Vector4Int o = Double(origin);
        // The loop spans ±2·axisExtents in doubled units, that is ±axisExtents lattice units,
        // which covers every range InsideAxisExtents accepts.
        for (int x = o.x - 2 * axisExtents.x; x <= o.x + 2 * axisExtents.x; x++)
        for (int y = o.y - 2 * axisExtents.y; y <= o.y + 2 * axisExtents.y; y++)
        for (int z = o.z - 2 * axisExtents.z; z <= o.z + 2 * axisExtents.z; z++)
        for (int w = o.w - 2 * axisExtents.w; w <= o.w + 2 * axisExtents.w; w++)
        {
            Vector4Int center = new Vector4Int(x, y, z, w);
            if (!IsCellCenter(lattice, center) || !InsideAxisExtents(lattice, center, origin, axisExtents))
            {
                continue;
            }

            Vector4Int d = new Vector4Int(x - o.x, y - o.y, z - o.z, w - o.w);
            // d is doubled, so a squared length above 4·extent² means the centre lies more than
            // extent lattice units from the origin.
            if (lattice == HoneycombLattice4D.SixteenCell &&
                d.x * d.x + d.y * d.y + d.z * d.z + d.w * d.w > 4 * extent * extent)
            {
                continue;
            }

            if (lattice == HoneycombLattice4D.TwentyFourCell && RootDistance(d) > rootDistance)
            {
                continue;
            }

            centers.Add(center);
        }

        return Build(lattice, centers, spacing, origin);
    }

    /// <summary>
    /// Vertices are reused by doubled key and faces by their sorted vertex set, so adjacent cells
    /// share them. A shared face keeps the ring order of the first cell that added it. Positions
    /// are doubled keys times half, which equals lattice coordinates times spacing.
    /// </summary>
    private static HoneycombChunk4D Build(HoneycombLattice4D lattice, List<Vector4Int> centers, float spacing, Vector4Int origin)
    {
        // Spacing is clamped up to MinSpacing, and the clamped value is the one recorded at the
        // end.
        float half = Mathf.Max(HoneycombLocalWindowRequest4D.MinSpacing, spacing) * 0.5f;
        Dictionary<Vector4Int, int> vertexLookup = new Dictionary<Vector4Int, int>();
        Dictionary<string, int> faceLookup = new Dictionary<string, int>(StringComparer.Ordinal);
        List<Vector4> vertices = new List<Vector4>();
        List<int[]> faces = new List<int[]>();
        List<int[]> cellVertices = new List<int[]>(centers.Count);
        List<int[]> cellFaces = new List<int[]>(centers.Count);
        List<Vector4> cellCenters = new List<Vector4>(centers.Count);
        foreach (Vector4Int center in centers)
        {
            List<int> offsets = new List<int>(24);
            for (int i = 0; i < VertexOffsets.Length; i++)
            {
                // This picks 16 of the 24 offsets for a tesseract (its (±1/2)^4 corners), 8 for a
                // 16-cell and all 24 for a 24-cell.
                if (IsCellVertex(lattice, Add(center, VertexOffsets[i])))
                {
                    offsets.Add(i);
                }
            }

            int[][] template = GetFaceTemplate(offsets);
            int[] indices = new int[offsets.Count];
            for (int i = 0; i < offsets.Count; i++)
            {
                Vector4Int key = Add(center, VertexOffsets[offsets[i]]);
                if (!vertexLookup.TryGetValue(key, out indices[i]))
                {
                    indices[i] = vertices.Count;
                    vertexLookup[key] = indices[i];
                    vertices.Add(new Vector4(key.x, key.y, key.z, key.w) * half);
                }
            }

            int[] faceIndices = new int[template.Length];
            for (int f = 0; f < template.Length; f++)
            {
                int[] ring = new int[template[f].Length];
                for (int i = 0; i < ring.Length; i++)
                {
                    ring[i] = indices[template[f][i]];
                }

                int[] sorted = (int[])ring.Clone();
                Array.Sort(sorted);
                // Sorting lets the same face, met again from a neighbouring cell with another
                // start vertex or winding, match its first copy.
                string faceKey = string.Join(",", sorted);
                if (!faceLookup.TryGetValue(faceKey, out faceIndices[f]))
                {
                    faceIndices[f] = faces.Count;
                    faceLookup[faceKey] = faces.Count;
                    faces.Add(ring);
                }
            }

            cellVertices.Add(indices);
            cellFaces.Add(faceIndices);
            cellCenters.Add(new Vector4(center.x, center.y, center.z, center.w) * half);
        }

        HoneycombChunk4D chunk = new HoneycombChunk4D(
            new ShapeModel4D(vertices.ToArray(), BuildEdges(faces), faces),
            cellVertices,
            cellFaces,
            cellCenters);
        // Only chunks recorded here can later be cropped or previewed.
        chunkLattices.Add(chunk, new ChunkLattice { lattice = lattice, spacing = half * 2f, origin = origin });
        return chunk;
    }

    // Faces of one cell as rings of positions in its offset list, taken from the convex hull of the offsets.
    private static int[][] GetFaceTemplate(List<int> offsets)
    {
        // Offsets arrive in ascending index order from Build, so equal offset sets give equal
        // keys.
        string key = string.Join(",", offsets);
        if (cellFaceTemplates.TryGetValue(key, out int[][] template))
        {
            return template;
        }

        // The hull is taken over the doubled offsets relative to the cell centre, so one template
        // fits every cell with the same offset set, wherever it sits.
        List<Vector4> points = new List<Vector4>(offsets.Count);
        foreach (int offset in offsets)
        {
            Vector4Int o = VertexOffsets[offset];
            points.Add(new Vector4(o.x, o.y, o.z, o.w));
        }

        ShapeModel4D hull = ConvexPolytopeGenerator4D.CreateConvexHull(points, 1f, 1e-4f);
        template = new int[hull.FaceCount][];
        for (int f = 0; f < hull.FaceCount; f++)
        {
            int[] ring = hull.FacePolygons[f];
            template[f] = new int[ring.Length];
            for (int i = 0; i < ring.Length; i++)
            {
                // Each hull vertex is matched back to its place in the offset list by coordinates,
                // so template entries index Build's per-cell indices array.
                template[f][i] = points.IndexOf(hull.Vertices[ring[i]]);
            }
        }

        cellFaceTemplates[key] = template;
        return template;
    }

    /// <summary>
    /// Walks every ring, including the closing pair from last to first. Each edge is stored as
    /// (smaller, larger), so an edge shared by faces or traversed in both directions is kept once,
    /// in order of first appearance.
    /// </summary>
    private static List<Vector2Int> BuildEdges(List<int[]> faces)
    {
        HashSet<Vector2Int> seen = new HashSet<Vector2Int>();
        List<Vector2Int> edges = new List<Vector2Int>();
        foreach (int[] face in faces)
        {
            for (int i = 0; i < face.Length; i++)
            {
                int a = face[i];
                int b = face[(i + 1) % face.Length];
                Vector2Int edge = a < b ? new Vector2Int(a, b) : new Vector2Int(b, a);
                if (seen.Add(edge))
                {
                    edges.Add(edge);
                }
            }
        }

        return edges;
    }

    /// <summary>
    /// Even doubled entries are integer lattice points and odd ones are half-integer. Tesseract
    /// centres are Z^4; 16-cell centres are the (Z+1/2)^4 points plus the integer points with odd
    /// coordinate sum; 24-cell centres are D4 points. Other lattice values have no centres, so
    /// their windows are empty.
    /// </summary>
    private static bool IsCellCenter(HoneycombLattice4D lattice, Vector4Int doubled)
    {
        switch (lattice)
        {
            case HoneycombLattice4D.Tesseractic:
                return IsAllEven(doubled);
            case HoneycombLattice4D.SixteenCell:
                return IsAllOdd(doubled) || (IsAllEven(doubled) && !IsD4Point(doubled));
            case HoneycombLattice4D.TwentyFourCell:
                return IsD4Point(doubled);
            default:
                return false;
        }
    }

    /// <summary>
    /// From a D4 centre, the non-D4 points an offset reaches are exactly its 8 axis neighbours and
    /// 16 half-integer corners.
    /// </summary>
    private static bool IsCellVertex(HoneycombLattice4D lattice, Vector4Int doubled)
    {
        switch (lattice)
        {
            case HoneycombLattice4D.Tesseractic:
                return IsAllOdd(doubled);
            case HoneycombLattice4D.SixteenCell:
                return IsD4Point(doubled);
            default:
                return !IsD4Point(doubled);
        }
    }

    // Tesseractic: that many cells per axis around the origin cell (the odd one over on the positive side);
    // the other lattices: centres at most that many lattice units from the origin along each axis.
    private static bool InsideAxisExtents(HoneycombLattice4D lattice, Vector4Int doubled, Vector4Int origin, Vector4Int axisExtents)
    {
        // Example: for a tesseractic axis extent of 2, lattice offset k passes when 4k > -4 and 4k
        // ≤ 4, so k is 0 or 1; the other lattices with extent 2 allow doubled offsets from -4 to
        // 4.
        for (int axis = 0; axis < 4; axis++)
        {
            int offset = Component(doubled, axis) - 2 * Component(origin, axis);
            int extent = 2 * Component(axisExtents, axis);
            bool inside = lattice == HoneycombLattice4D.Tesseractic
                ? 2 * offset > -extent && 2 * offset <= extent
                : Math.Abs(offset) <= extent;
            if (!inside)
            {
                return false;
            }
        }

        return true;
    }

    // Fewest D4 roots (+-1, +-1, 0, 0) joining two points, for a doubled difference vector.
    private static int RootDistance(Vector4Int doubled)
    {
        // Halving gives lattice differences. A root moves two coordinates by one each, so the
        // count is at least the largest difference and at least half the total. For example,
        // (1,1,1,1) gives max 1 and sum 4, so the result is 2: (1,1,0,0) + (0,0,1,1).
        int max = 0;
        int sum = 0;
        for (int axis = 0; axis < 4; axis++)
        {
            int value = Math.Abs(Component(doubled, axis)) / 2;
            max = Math.Max(max, value);
            sum += value;
        }

        return Math.Max(max, (sum + 1) / 2);
    }

    private static bool IsD4Point(Vector4Int doubled)
    {
        // D4 points are integer points with an even coordinate sum; sum/2 is that lattice sum, and
        // % 2 yields -1 for odd negative sums, so those still fail.
        return IsAllEven(doubled) && ((doubled.x + doubled.y + doubled.z + doubled.w) / 2) % 2 == 0;
    }

    private static bool IsAllEven(Vector4Int v)
    {
        return ((v.x | v.y | v.z | v.w) & 1) == 0;
    }

    private static bool IsAllOdd(Vector4Int v)
    {
        // Tests the low bit of every component; in two's complement, odd negative values have that
        // bit set as well.
        return (v.x & v.y & v.z & v.w & 1) == 1;
    }

    private static int Component(Vector4Int v, int axis)
    {
        return axis == 0 ? v.x : axis == 1 ? v.y : axis == 2 ? v.z : v.w;
    }

    private static Vector4Int Add(Vector4Int a, Vector4Int b)
    {
        return new Vector4Int(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
    }

    private static Vector4Int Double(Vector4Int v)
    {
        return new Vector4Int(2 * v.x, 2 * v.y, 2 * v.z, 2 * v.w);
    }

    private static Vector4Int Uniform(int extent)
    {
        return new Vector4Int(extent, extent, extent, extent);
    }

    /// <summary>
    /// Offsets are doubled: the first 8 are ±1 lattice unit along each axis and the next 16 are the
    /// (±1/2)^4 corners. Template keys and rings refer to these positions, so the order matters.
    /// </summary>
    private static Vector4Int[] BuildVertexOffsets()
    {
        List<Vector4Int> offsets = new List<Vector4Int>(24);
        for (int axis = 0; axis < 4; axis++)
        {
            for (int sign = -2; sign <= 2; sign += 4)
            {
                offsets.Add(new Vector4Int(
                    axis == 0 ? sign : 0,
                    axis == 1 ? sign : 0,
                    axis == 2 ? sign : 0,
                    axis == 3 ? sign : 0));
            }
        }

        for (int signs = 0; signs < 16; signs++)
        {
            offsets.Add(new Vector4Int(
                (signs & 1) == 0 ? 1 : -1,
                (signs & 2) == 0 ? 1 : -1,
                (signs & 4) == 0 ? 1 : -1,
                (signs & 8) == 0 ? 1 : -1));
        }

        return offsets.ToArray();
    }
}
