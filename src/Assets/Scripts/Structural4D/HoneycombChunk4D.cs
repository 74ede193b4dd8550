/*
 * Describes a bounded local window of a 4D honeycomb lattice, and turns a set of honeycomb cells
 * into incidence tables and summary counts. HoneycombLocalWindowRequest4D is an immutable request
 * whose extents and spacing are only clamped when Normalized or the Normalized* properties are
 * read. HoneycombChunk4D copies the caller's per-cell vertex and face lists and rebuilds the shape
 * model with those cells attached. From that model it derives, in order, face-to-cell,
 * edge-to-cell and cell-to-neighbour tables. HoneycombIncidenceSummary4D then condenses those
 * three tables into boundary, interior and range counts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Shape4D;

/// <summary>
/// Raw values are kept exactly as given; WasClamped reports whether normalizing would change any of
/// them.
/// </summary>
public readonly struct HoneycombLocalWindowRequest4D
{
    /// <summary>
    /// Upper bound on the overall extent; it also caps every per-axis extent once normalized.
    /// </summary>
    public const int MaxExactExtent = 3;
    public const float MinSpacing = 0.0001f;

    /// <summary>
    /// Copies the single extent to all four axes, so extent 2 gives axis extents (2,2,2,2).
    /// </summary>
    public HoneycombLocalWindowRequest4D(
        HoneycombLattice4D lattice,
        Vector4Int origin,
        int extent = 1,
        float spacing = 1.0f)
        : this(lattice, origin, extent, spacing, new Vector4Int(extent, extent, extent, extent))
    {
    }

    public HoneycombLocalWindowRequest4D(
        HoneycombLattice4D lattice,
        Vector4Int origin,
        int extent,
        float spacing,
        Vector4Int axisExtents)
    {
        Lattice = lattice;
        Origin = origin;
        Extent = extent;
        Spacing = spacing;
        AxisExtents = axisExtents;
    }

    public HoneycombLattice4D Lattice { get; }
    public Vector4Int Origin { get; }
    public int Extent { get; }
    public float Spacing { get; }
    public Vector4Int AxisExtents { get; }
    /// <summary>
    /// TwentyFourCell windows may have extent 0, while the other lattices need at least 1.
    /// </summary>
    public int MinExtent => Lattice == HoneycombLattice4D.TwentyFourCell ? 0 : 1;
    /// <summary>
    /// Example: Extent 5 becomes 3 on any lattice, and Extent -1 becomes 1 on Tesseractic but 0 on
    /// TwentyFourCell.
    /// </summary>
    public int NormalizedExtent => Mathf.Clamp(Extent, MinExtent, MaxExactExtent);
    /// <summary>
    /// Each axis is clamped to [1, max(1, NormalizedExtent)], so an axis never drops below 1 even
    /// when the overall extent is 0. Example: axis extents (0,2,4,1) with extent 3 give (1,2,3,1).
    /// </summary>
    public Vector4Int NormalizedAxisExtents => new Vector4Int(
        Mathf.Clamp(AxisExtents.x, 1, Mathf.Max(1, NormalizedExtent)),
        Mathf.Clamp(AxisExtents.y, 1, Mathf.Max(1, NormalizedExtent)),
        Mathf.Clamp(AxisExtents.z, 1, Mathf.Max(1, NormalizedExtent)),
        Mathf.Clamp(AxisExtents.w, 1, Mathf.Max(1, NormalizedExtent)));
    /// <summary>
    /// Zero or negative spacing is raised to MinSpacing.
    /// </summary>
    public float NormalizedSpacing => Mathf.Max(MinSpacing, Spacing);
    public bool IsSupportedLattice =>
        Lattice == HoneycombLattice4D.Tesseractic ||
        Lattice == HoneycombLattice4D.SixteenCell ||
        Lattice == HoneycombLattice4D.TwentyFourCell;
    public bool IsBoundedExactLocalWindow => IsSupportedLattice;
    public string TruthStatus => "BOUNDED_LOCAL_WINDOW";
    /// <summary>
    /// Spacing is compared with Approximately, so float noise alone does not count as clamping.
    /// </summary>
    public bool WasClamped =>
        Extent != NormalizedExtent ||
        !AxisExtents.Equals(NormalizedAxisExtents) ||
        !Mathf.Approximately(Spacing, NormalizedSpacing);
    /// <summary>
    /// All values are already within their ranges, so normalizing the result again leaves every
    /// value unchanged.
    /// </summary>
    public HoneycombLocalWindowRequest4D Normalized => new HoneycombLocalWindowRequest4D(
        Lattice,
        Origin,
        NormalizedExtent,
        NormalizedSpacing,
        NormalizedAxisExtents);

    /// <summary>
    /// cellsPerAxis becomes both the extent and all four axis extents.
    /// </summary>
    public static HoneycombLocalWindowRequest4D Tesseractic(
        Vector4Int origin,
        int cellsPerAxis,
        float spacing = 0.74f)
    {
        return new HoneycombLocalWindowRequest4D(
            HoneycombLattice4D.Tesseractic,
            origin,
            cellsPerAxis,
            spacing);
    }

    /// <summary>
    /// cellsPerAxis stays the overall extent and, after normalization, is the upper bound for each
    /// entry of axisExtents.
    /// </summary>
    public static HoneycombLocalWindowRequest4D Tesseractic(
        Vector4Int origin,
        int cellsPerAxis,
        Vector4Int axisExtents,
        float spacing = 0.74f)
    {
        return new HoneycombLocalWindowRequest4D(
            HoneycombLattice4D.Tesseractic,
            origin,
            cellsPerAxis,
            spacing,
            axisExtents);
    }

    /// <summary>
    /// radius is stored as the extent, so it is clamped to between 1 and MaxExactExtent.
    /// </summary>
    public static HoneycombLocalWindowRequest4D SixteenCell(
        Vector4Int origin,
        int radius,
        float spacing = 0.44f)
    {
        return new HoneycombLocalWindowRequest4D(
            HoneycombLattice4D.SixteenCell,
            origin,
            radius,
            spacing);
    }

    public static HoneycombLocalWindowRequest4D SixteenCell(
        Vector4Int origin,
        int radius,
        Vector4Int axisExtents,
        float spacing = 0.44f)
    {
        return new HoneycombLocalWindowRequest4D(
            HoneycombLattice4D.SixteenCell,
            origin,
            radius,
            spacing,
            axisExtents);
    }

    /// <summary>
    /// rootDistance is stored as the extent, and 0 is kept here because MinExtent is 0 for this
    /// lattice.
    /// </summary>
    public static HoneycombLocalWindowRequest4D TwentyFourCell(
        Vector4Int origin,
        int rootDistance,
        float spacing = 0.32f)
    {
        return new HoneycombLocalWindowRequest4D(
            HoneycombLattice4D.TwentyFourCell,
            origin,
            rootDistance,
            spacing);
    }

    public static HoneycombLocalWindowRequest4D TwentyFourCell(
        Vector4Int origin,
        int rootDistance,
        Vector4Int axisExtents,
        float spacing = 0.32f)
    {
        return new HoneycombLocalWindowRequest4D(
            HoneycombLattice4D.TwentyFourCell,
            origin,
            rootDistance,
            spacing,
            axisExtents);
    }
}

/// <summary>
/// Holds one chunk of honeycomb cells together with the incidence tables derived from them. Every
/// list is built once in the constructor and exposed read-only.
/// </summary>
public sealed class HoneycombChunk4D
{
    /// <summary>
    /// Indexed by cell, like cellFaceIndices and cellCenters; faceCellIndices is indexed by model
    /// face, edgeCellIndices by model edge, and faceAdjacentCellIndices by cell.
    /// </summary>
    private readonly List<int[]> cellVertexIndices;
    private readonly List<int[]> cellFaceIndices;
    private readonly List<Vector4> cellCenters;
    private readonly List<int[]> faceCellIndices;
    private readonly List<int[]> edgeCellIndices;
    private readonly List<int[]> faceAdjacentCellIndices;

    /// <summary>
    /// With no centers given, every cell center becomes Vector4.zero.
    /// </summary>
    public HoneycombChunk4D(
        ShapeModel4D model,
        IEnumerable<int[]> cellVertexIndices,
        IEnumerable<int[]> cellFaceIndices)
        : this(model, cellVertexIndices, cellFaceIndices, null)
    {
    }

    public HoneycombChunk4D(
        ShapeModel4D model,
        IEnumerable<int[]> cellVertexIndices,
        IEnumerable<int[]> cellFaceIndices,
        IEnumerable<Vector4> cellCenters)
    {
        // Each clone drops null or empty arrays on its own, so cell i pairs vertices and faces by
        // position after that filtering.
        this.cellVertexIndices = CloneCells(cellVertexIndices);
        this.cellFaceIndices = CloneCells(cellFaceIndices);
        Model = AttachModelCellIncidence(model, this.cellVertexIndices, this.cellFaceIndices);
        // Centers are kept only when their count matches the cell count from the vertex list.
        this.cellCenters = CloneCellCenters(cellCenters, this.cellVertexIndices.Count);
        // Must run after Model is set, because bucket counts and face rings come from the rebuilt
        // model.
        faceCellIndices = BuildFaceCellIncidence(Model, this.cellFaceIndices);
        edgeCellIndices = BuildEdgeCellIncidence(Model, this.cellFaceIndices);
        // Depends on faceCellIndices, so it has to run after that table is built.
        faceAdjacentCellIndices = BuildFaceAdjacentCellIncidence(CellCount, faceCellIndices);
        Incidence = HoneycombIncidenceSummary4D.From(
            faceCellIndices,
            edgeCellIndices,
            faceAdjacentCellIndices);
    }

    public ShapeModel4D Model { get; }
    public IReadOnlyList<int[]> CellVertexIndices => cellVertexIndices;
    public IReadOnlyList<int[]> CellFaceIndices => cellFaceIndices;
    public IReadOnlyList<Vector4> CellCenters => cellCenters;
    public IReadOnlyList<int[]> FaceCellIndices => faceCellIndices;
    public IReadOnlyList<int[]> EdgeCellIndices => edgeCellIndices;
    public IReadOnlyList<int[]> FaceAdjacentCellIndices => faceAdjacentCellIndices;
    public HoneycombIncidenceSummary4D Incidence { get; }
    /// <summary>
    /// Counts vertex lists, not face lists, so this is the size used for the adjacency table.
    /// </summary>
    public int CellCount => cellVertexIndices.Count;

    /// <summary>
    /// Copies every array, so later changes to the caller's arrays do not reach the chunk. A null
    /// sequence yields an empty list.
    /// </summary>
    private static List<int[]> CloneCells(IEnumerable<int[]> cells)
    {
        List<int[]> result = new List<int[]>();
        if (cells == null)
        {
            return result;
        }

        foreach (int[] cell in cells)
        {
            if (cell == null || cell.Length == 0)
            {
                continue;
            }

            int[] copy = new int[cell.Length];
            Array.Copy(cell, copy, cell.Length);
            result.Add(copy);
        }

        return result;
    }

    /// <summary>
    /// Returns a new model that reuses the old vertices, edges and faces and carries one Cell4D per
    /// cell with at least 4 vertices. If no cell qualifies, or the model is null, the original
    /// model comes back unchanged. Skipped cells are not kept as placeholders, so the model's cell
    /// list lines up with CellVertexIndices only when none is skipped.
    /// </summary>
    private static ShapeModel4D AttachModelCellIncidence(
        ShapeModel4D model,
        List<int[]> cellVertexIndices,
        List<int[]> cellFaceIndices)
    {
        if (model == null || cellVertexIndices == null || cellVertexIndices.Count == 0)
        {
            return model;
        }

        List<Cell4D> cells = new List<Cell4D>(cellVertexIndices.Count);
        for (int i = 0; i < cellVertexIndices.Count; i++)
        {
            int[] vertices = cellVertexIndices[i];
            if (vertices == null || vertices.Length < 4)
            {
                continue;
            }

            // A cell without a matching face list is attached with null faces.
            int[] faces = cellFaceIndices != null && i < cellFaceIndices.Count
                ? cellFaceIndices[i]
                : null;
            cells.Add(new Cell4D(vertices, null, faces));
        }

        return cells.Count > 0
            ? new ShapeModel4D(model.Vertices, model.EdgePairs, model.FacePolygons, cells)
            : model;
    }

    /// <summary>
    /// All or nothing: if the supplied count differs from expectedCount, every center is replaced.
    /// Example: 3 centers for 4 cells give four zero vectors.
    /// </summary>
    private static List<Vector4> CloneCellCenters(IEnumerable<Vector4> centers, int expectedCount)
    {
        List<Vector4> result = new List<Vector4>(Mathf.Max(0, expectedCount));
        if (centers != null)
        {
            foreach (Vector4 center in centers)
            {
                result.Add(center);
            }
        }

        if (result.Count == expectedCount)
        {
            return result;
        }

        result.Clear();
        for (int i = 0; i < expectedCount; i++)
        {
            result.Add(Vector4.zero);
        }

        return result;
    }

    /// <summary>
    /// Inverts cell-to-face lists into one sorted cell list per model face. Face indices outside
    /// the model are ignored, and the HashSet collapses a face listed twice by one cell. Example:
    /// cells 0 and 2 both list face 5, so entry 5 is [0,2].
    /// </summary>
    private static List<int[]> BuildFaceCellIncidence(
        ShapeModel4D model,
        List<int[]> cellFaceIndices)
    {
        List<HashSet<int>> buckets = CreateBuckets(model != null ? model.FaceCount : 0);
        if (cellFaceIndices == null)
        {
            return ToSortedArrays(buckets);
        }

        for (int cell = 0; cell < cellFaceIndices.Count; cell++)
        {
            int[] faces = cellFaceIndices[cell];
            if (faces == null)
            {
                continue;
            }

            for (int i = 0; i < faces.Length; i++)
            {
                int face = faces[i];
                if (face < 0 || face >= buckets.Count)
                {
                    continue;
                }

                buckets[face].Add(cell);
            }
        }

        return ToSortedArrays(buckets);
    }

    /// <summary>
    /// Maps each model edge to the cells whose faces contain it. Edges come from consecutive ring
    /// vertices, including the wrap from last to first, so ring [3,7,9] yields (3,7), (7,9) and
    /// (3,9). Ring pairs that are not in EdgePairs are ignored.
    /// </summary>
    private static List<int[]> BuildEdgeCellIncidence(
        ShapeModel4D model,
        List<int[]> cellFaceIndices)
    {
        List<HashSet<int>> buckets = CreateBuckets(model != null ? model.EdgeCount : 0);
        if (model == null || cellFaceIndices == null)
        {
            return ToSortedArrays(buckets);
        }

        Dictionary<Vector2Int, int> edgeLookup = BuildEdgeLookup(model);
        for (int cell = 0; cell < cellFaceIndices.Count; cell++)
        {
            int[] faces = cellFaceIndices[cell];
            if (faces == null)
            {
                continue;
            }

            // Collects the cell's edges first, so an edge shared by several faces of one cell adds
            // that cell only once.
            HashSet<int> cellEdges = new HashSet<int>();
            for (int f = 0; f < faces.Length; f++)
            {
                int face = faces[f];
                if (face < 0 || face >= model.FacePolygons.Count)
                {
                    continue;
                }

                int[] ring = model.FacePolygons[face];
                // A ring with fewer than two vertices has no edge.
                if (ring == null || ring.Length < 2)
                {
                    continue;
                }

                for (int i = 0; i < ring.Length; i++)
                {
                    Vector2Int edge = Ordered(ring[i], ring[(i + 1) % ring.Length]);
                    if (edgeLookup.TryGetValue(edge, out int edgeIndex))
                    {
                        cellEdges.Add(edgeIndex);
                    }
                }
            }

            foreach (int edgeIndex in cellEdges)
            {
                if (edgeIndex >= 0 && edgeIndex < buckets.Count)
                {
                    buckets[edgeIndex].Add(cell);
                }
            }
        }

        return ToSortedArrays(buckets);
    }

    /// <summary>
    /// Two cells are neighbours when they share a face, and each pair is recorded on both cells.
    /// Example: face cells [1,4,6] give 1→{4,6}, 4→{1,6}, 6→{1,4}. Self pairs and indices outside
    /// the cell range are skipped.
    /// </summary>
    private static List<int[]> BuildFaceAdjacentCellIncidence(
        int cellCount,
        List<int[]> faceCellIndices)
    {
        List<HashSet<int>> buckets = CreateBuckets(cellCount);
        if (faceCellIndices == null)
        {
            return ToSortedArrays(buckets);
        }

        for (int face = 0; face < faceCellIndices.Count; face++)
        {
            int[] cells = faceCellIndices[face];
            if (cells == null || cells.Length < 2)
            {
                continue;
            }

            for (int a = 0; a < cells.Length; a++)
            {
                for (int b = a + 1; b < cells.Length; b++)
                {
                    int first = cells[a];
                    int second = cells[b];
                    if (first < 0 || second < 0 || first >= buckets.Count || second >= buckets.Count || first == second)
                    {
                        continue;
                    }

                    buckets[first].Add(second);
                    buckets[second].Add(first);
                }
            }
        }

        return ToSortedArrays(buckets);
    }

    /// <summary>
    /// Keys are order-independent vertex pairs; if EdgePairs holds the same pair twice, the later
    /// index wins.
    /// </summary>
    private static Dictionary<Vector2Int, int> BuildEdgeLookup(ShapeModel4D model)
    {
        Dictionary<Vector2Int, int> lookup = new Dictionary<Vector2Int, int>();
        if (model == null)
        {
            return lookup;
        }

        for (int edge = 0; edge < model.EdgePairs.Count; edge++)
        {
            lookup[Ordered(model.EdgePairs[edge].x, model.EdgePairs[edge].y)] = edge;
        }

        return lookup;
    }

    /// <summary>
    /// A zero or negative count yields an empty list.
    /// </summary>
    private static List<HashSet<int>> CreateBuckets(int count)
    {
        List<HashSet<int>> buckets = new List<HashSet<int>>(Mathf.Max(0, count));
        for (int i = 0; i < count; i++)
        {
            buckets.Add(new HashSet<int>());
        }

        return buckets;
    }

    /// <summary>
    /// Keeps the bucket order and sorts each bucket ascending; empty buckets become empty arrays,
    /// so the output has one entry per bucket.
    /// </summary>
    private static List<int[]> ToSortedArrays(List<HashSet<int>> buckets)
    {
        List<int[]> result = new List<int[]>(buckets != null ? buckets.Count : 0);
        if (buckets == null)
        {
            return result;
        }

        for (int i = 0; i < buckets.Count; i++)
        {
            List<int> values = new List<int>(buckets[i]);
            values.Sort();
            result.Add(values.ToArray());
        }

        return result;
    }

    /// <summary>
    /// Puts the smaller index first, so (a,b) and (b,a) map to the same key.
    /// </summary>
    private static Vector2Int Ordered(int a, int b)
    {
        return a < b ? new Vector2Int(a, b) : new Vector2Int(b, a);
    }
}

/// <summary>
/// Immutable counts that summarize how faces and edges are shared among cells and how many
/// neighbours each cell has.
/// </summary>
public sealed class HoneycombIncidenceSummary4D
{
    /// <summary>
    /// A face or edge used by exactly one cell counts as boundary and one used by several cells
    /// counts as interior. Items used by no cell count as neither, but they still pull the minimum
    /// down to 0.
    /// </summary>
    public readonly int boundaryFaceCount;
    public readonly int interiorFaceCount;
    public readonly int minFaceCellCount;
    public readonly int maxFaceCellCount;
    public readonly int boundaryEdgeCount;
    public readonly int interiorEdgeCount;
    public readonly int minEdgeCellCount;
    public readonly int maxEdgeCellCount;
    public readonly int minFaceAdjacentCellCount;
    public readonly int maxFaceAdjacentCellCount;
    public readonly int faceAdjacencyLinkCount;

    public HoneycombIncidenceSummary4D(
        int boundaryFaceCount,
        int interiorFaceCount,
        int minFaceCellCount,
        int maxFaceCellCount,
        int boundaryEdgeCount,
        int interiorEdgeCount,
        int minEdgeCellCount,
        int maxEdgeCellCount,
        int minFaceAdjacentCellCount,
        int maxFaceAdjacentCellCount,
        int faceAdjacencyLinkCount)
    {
        this.boundaryFaceCount = boundaryFaceCount;
        this.interiorFaceCount = interiorFaceCount;
        this.minFaceCellCount = minFaceCellCount;
        this.maxFaceCellCount = maxFaceCellCount;
        this.boundaryEdgeCount = boundaryEdgeCount;
        this.interiorEdgeCount = interiorEdgeCount;
        this.minEdgeCellCount = minEdgeCellCount;
        this.maxEdgeCellCount = maxEdgeCellCount;
        this.minFaceAdjacentCellCount = minFaceAdjacentCellCount;
        this.maxFaceAdjacentCellCount = maxFaceAdjacentCellCount;
        this.faceAdjacencyLinkCount = faceAdjacencyLinkCount;
    }

    public bool HasInteriorFaceSharing => interiorFaceCount > 0;

    public static HoneycombIncidenceSummary4D From(
        IReadOnlyList<int[]> faceCellIndices,
        IReadOnlyList<int[]> edgeCellIndices,
        IReadOnlyList<int[]> faceAdjacentCellIndices)
    {
        CountUseRange(
            faceCellIndices,
            out int boundaryFaces,
            out int interiorFaces,
            out int minFaceCells,
            out int maxFaceCells);
        CountUseRange(
            edgeCellIndices,
            out int boundaryEdges,
            out int interiorEdges,
            out int minEdgeCells,
            out int maxEdgeCells);
        CountNeighborRange(
            faceAdjacentCellIndices,
            out int minNeighbors,
            out int maxNeighbors,
            out int linkCount);

        return new HoneycombIncidenceSummary4D(
            boundaryFaces,
            interiorFaces,
            minFaceCells,
            maxFaceCells,
            boundaryEdges,
            interiorEdges,
            minEdgeCells,
            maxEdgeCells,
            minNeighbors,
            maxNeighbors,
            linkCount);
    }

    /// <summary>
    /// Example: use counts [1,2,0,2] give boundary 1, interior 2, min 0 and max 2. An empty or null
    /// list gives all zeros.
    /// </summary>
    private static void CountUseRange(
        IReadOnlyList<int[]> incidences,
        out int boundaryCount,
        out int interiorCount,
        out int minUse,
        out int maxUse)
    {
        boundaryCount = 0;
        interiorCount = 0;
        minUse = incidences != null && incidences.Count > 0 ? int.MaxValue : 0;
        maxUse = 0;
        if (incidences == null)
        {
            return;
        }

        for (int i = 0; i < incidences.Count; i++)
        {
            int use = incidences[i] != null ? incidences[i].Length : 0;
            if (use == 1)
            {
                boundaryCount++;
            }
            else if (use > 1)
            {
                interiorCount++;
            }

            minUse = Mathf.Min(minUse, use);
            maxUse = Mathf.Max(maxUse, use);
        }

        if (minUse == int.MaxValue)
        {
            minUse = 0;
        }
    }

    /// <summary>
    /// Sums each cell's neighbour count and halves it, because every link is stored on both of its
    /// cells. Example: [[1],[0,2],[1]] sums to 4, giving 2 links and a range of 1 to 2.
    /// </summary>
    private static void CountNeighborRange(
        IReadOnlyList<int[]> incidences,
        out int minNeighborCount,
        out int maxNeighborCount,
        out int adjacencyLinkCount)
    {
        minNeighborCount = incidences != null && incidences.Count > 0 ? int.MaxValue : 0;
        maxNeighborCount = 0;
        adjacencyLinkCount = 0;
        if (incidences == null)
        {
            return;
        }

        for (int i = 0; i < incidences.Count; i++)
        {
            int neighborCount = incidences[i] != null ? incidences[i].Length : 0;
            minNeighborCount = Mathf.Min(minNeighborCount, neighborCount);
            maxNeighborCount = Mathf.Max(maxNeighborCount, neighborCount);
            adjacencyLinkCount += neighborCount;
        }

        adjacencyLinkCount /= 2;
        if (minNeighborCount == int.MaxValue)
        {
            minNeighborCount = 0;
        }
    }
}
