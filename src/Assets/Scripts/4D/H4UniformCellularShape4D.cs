/*
 * Stores the cells of a 4D shape as per-cell vertex and face index lists over a ShapeModel4D, and
 * derives incidence tables from them on demand. H4UniformCellularShape4D copies the cell lists
 * once, then on first read asks PolychoronCellIncidence4D to build face-to-cell, edge-to-cell and
 * cell-to-neighbour tables, caching each in a field. PolychoronCellIncidenceSummary4D reduces
 * those three tables to boundary/interior counts and min/max ranges. Reading Incidence builds all
 * three tables, and the face-adjacency table always builds the face table first; the caches are
 * never cleared once set.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class H4UniformCellularShape4D
{
    /// <summary>
    /// Private copies from CloneCells, so later edits to the caller's arrays do not reach these
    /// lists.
    /// </summary>
    private readonly List<int[]> cellVertexIndices;
    private readonly List<int[]> cellFaceIndices;
    /// <summary>
    /// Lazy caches: each stays null until its matching property is first read.
    /// </summary>
    private List<int[]> faceCellIndices;
    private List<int[]> edgeCellIndices;
    private List<int[]> faceAdjacentCellIndices;
    private PolychoronCellIncidenceSummary4D incidence;

    public H4UniformCellularShape4D(
        string name,
        ShapeModel4D model,
        IEnumerable<int[]> cellVertexIndices,
        IEnumerable<int[]> cellFaceIndices)
    {
        // A null, empty or whitespace-only name falls back to the default label.
        Name = string.IsNullOrWhiteSpace(name) ? "H4 Uniform Polychoron" : name;
        Model = model;
        this.cellVertexIndices = CloneCells(cellVertexIndices);
        this.cellFaceIndices = CloneCells(cellFaceIndices);
    }

    public string Name { get; }
    public ShapeModel4D Model { get; }
    public IReadOnlyList<int[]> CellVertexIndices => cellVertexIndices;
    public IReadOnlyList<int[]> CellFaceIndices => cellFaceIndices;
    /// <summary>
    /// Entry i holds the ascending indices of cells whose face lists contain face i; the list has
    /// Model.FaceCount entries, or none when Model is null.
    /// </summary>
    public IReadOnlyList<int[]> FaceCellIndices => faceCellIndices ?? (faceCellIndices = PolychoronCellIncidence4D.BuildFaceCellIncidence(Model, cellFaceIndices));
    /// <summary>
    /// Entry i holds the cells touching edge i, found through both the cells' face polygons and
    /// their vertex pairs.
    /// </summary>
    public IReadOnlyList<int[]> EdgeCellIndices => edgeCellIndices ?? (edgeCellIndices = PolychoronCellIncidence4D.BuildEdgeCellIncidence(Model, cellFaceIndices, cellVertexIndices));
    /// <summary>
    /// Reads the FaceCellIndices property rather than its field, so the face table is built first
    /// if it is still null.
    /// </summary>
    public IReadOnlyList<int[]> FaceAdjacentCellIndices => faceAdjacentCellIndices ?? (faceAdjacentCellIndices = PolychoronCellIncidence4D.BuildFaceAdjacentCellIncidence(CellCount, FaceCellIndices));
    public PolychoronCellIncidenceSummary4D Incidence => incidence ?? (incidence = PolychoronCellIncidenceSummary4D.From(FaceCellIndices, EdgeCellIndices, FaceAdjacentCellIndices));
    /// <summary>
    /// Counted from the vertex list only. CloneCells drops null or empty cells from each list
    /// separately, so the two lists stay index-aligned only when neither input has such entries.
    /// </summary>
    public int CellCount => cellVertexIndices.Count;

    private static List<int[]> CloneCells(IEnumerable<int[]> cells)
    {
        var clone = new List<int[]>();
        if (cells == null)
            return clone;
        foreach (var cell in cells)
        {
            // Skipped cells are not kept as placeholders, so every later cell shifts down one
            // index.
            if (cell == null || cell.Length == 0)
                continue;
            var copy = new int[cell.Length];
            System.Array.Copy(cell, copy, cell.Length);
            clone.Add(copy);
        }
        return clone;
    }
}

/// <summary>
/// Immutable snapshot of how many cells use each face and edge, and how many neighbours each cell
/// has.
/// </summary>
public sealed class PolychoronCellIncidenceSummary4D
{
    /// <summary>
    /// Boundary means used by exactly one cell and interior means used by two or more; unused
    /// entries count in neither but pull the minimum to 0.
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

    public PolychoronCellIncidenceSummary4D(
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

    /// <summary>
    /// True only when every face is shared by exactly two cells; with no faces both bounds are 0,
    /// so this is false.
    /// </summary>
    public bool IsClosedOnFaces => minFaceCellCount == 2 && maxFaceCellCount == 2;
    public bool HasInteriorFaceSharing => interiorFaceCount > 0;

    public static PolychoronCellIncidenceSummary4D From(
        IReadOnlyList<int[]> faceCellIndices,
        IReadOnlyList<int[]> edgeCellIndices,
        IReadOnlyList<int[]> faceAdjacentCellIndices)
    {
        CountUseRange(faceCellIndices, out var faceBoundary, out var faceInterior, out var faceMin, out var faceMax);
        CountUseRange(edgeCellIndices, out var edgeBoundary, out var edgeInterior, out var edgeMin, out var edgeMax);
        CountNeighborRange(faceAdjacentCellIndices, out var adjacentMin, out var adjacentMax, out var linkCount);
        return new PolychoronCellIncidenceSummary4D(
            faceBoundary,
            faceInterior,
            faceMin,
            faceMax,
            edgeBoundary,
            edgeInterior,
            edgeMin,
            edgeMax,
            adjacentMin,
            adjacentMax,
            linkCount);
    }

    private static void CountUseRange(
        IReadOnlyList<int[]> incidences,
        out int boundaryCount,
        out int interiorCount,
        out int minUse,
        out int maxUse)
    {
        boundaryCount = 0;
        interiorCount = 0;
        // The minimum starts at int.MaxValue only when there is data, so the first Min call takes
        // a real count; null or empty input reports 0 for both bounds.
        minUse = incidences != null && incidences.Count > 0 ? int.MaxValue : 0;
        maxUse = 0;
        if (incidences == null)
            return;

        for (var i = 0; i < incidences.Count; i++)
        {
            // A null entry counts as zero uses.
            var count = incidences[i] != null ? incidences[i].Length : 0;
            if (count == 1)
                boundaryCount++;
            else if (count > 1)
                interiorCount++;
            minUse = Mathf.Min(minUse, count);
            maxUse = Mathf.Max(maxUse, count);
        }
        if (minUse == int.MaxValue)
            minUse = 0;
    }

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
            return;

        for (var i = 0; i < incidences.Count; i++)
        {
            var count = incidences[i] != null ? incidences[i].Length : 0;
            minNeighborCount = Mathf.Min(minNeighborCount, count);
            maxNeighborCount = Mathf.Max(maxNeighborCount, count);
            // Each link is recorded in both cells' lists, so the sum counts it twice; for lists
            // [1] and [0] the sum is 2 and the link count becomes 1.
            adjacencyLinkCount += count;
        }
        adjacencyLinkCount /= 2;
        if (minNeighborCount == int.MaxValue)
            minNeighborCount = 0;
    }
}

/// <summary>
/// Builds incidence tables as lists of sorted index arrays, one array per face, edge or cell.
/// </summary>
public static class PolychoronCellIncidence4D
{
    public static List<int[]> BuildFaceCellIncidence(ShapeModel4D model, IReadOnlyList<int[]> cellFaceIndices)
    {
        // Face indices outside 0..FaceCount-1 are ignored below.
        var buckets = CreateBuckets(model != null ? model.FaceCount : 0);
        if (cellFaceIndices == null)
            return ToSortedArrays(buckets);

        for (var cellIndex = 0; cellIndex < cellFaceIndices.Count; cellIndex++)
        {
            var cell = cellFaceIndices[cellIndex];
            if (cell == null)
                continue;
            for (var i = 0; i < cell.Length; i++)
            {
                var faceIndex = cell[i];
                if (faceIndex < 0 || faceIndex >= buckets.Count)
                    continue;
                // Buckets are sets, so a face listed twice in one cell still records that cell
                // once.
                buckets[faceIndex].Add(cellIndex);
            }
        }
        return ToSortedArrays(buckets);
    }

    public static List<int[]> BuildEdgeCellIncidence(
        ShapeModel4D model,
        IReadOnlyList<int[]> cellFaceIndices,
        IReadOnlyList<int[]> cellVertexIndices = null)
    {
        var buckets = CreateBuckets(model != null ? model.EdgeCount : 0);
        // The && binds tighter than ||, so this returns empty buckets when the model is missing or
        // when both cell lists are null.
        if (model == null || cellFaceIndices == null && cellVertexIndices == null)
            return ToSortedArrays(buckets);

        var edgeLookup = BuildEdgeLookup(model);
        // Uses the longer list so that a cell present in only one of the two lists is still
        // processed.
        var cellCount = Mathf.Max(
            cellFaceIndices != null ? cellFaceIndices.Count : 0,
            cellVertexIndices != null ? cellVertexIndices.Count : 0);
        for (var cellIndex = 0; cellIndex < cellCount; cellIndex++)
        {
            // Collects each cell's edges once, since neighbouring faces of a cell share edges and
            // vertex pairs repeat what the faces found.
            var seenInCell = new HashSet<int>();

            if (cellFaceIndices != null && cellIndex < cellFaceIndices.Count)
            {
                var faces = cellFaceIndices[cellIndex];
                if (faces != null)
                {
                    for (var f = 0; f < faces.Length; f++)
                    {
                        var faceIndex = faces[f];
                        // Range-checked against FacePolygons.Count, not FaceCount.
                        if (faceIndex < 0 || faceIndex >= model.FacePolygons.Count)
                            continue;
                        var face = model.FacePolygons[faceIndex];
                        if (face == null || face.Length < 2)
                            continue;
                        for (var i = 0; i < face.Length; i++)
                        {
                            // Wraps the last vertex back to the first; face [4,7,9] gives keys
                            // (4,7), (7,9) and (4,9).
                            var key = Ordered(face[i], face[(i + 1) % face.Length]);
                            if (edgeLookup.TryGetValue(key, out var edgeIndex))
                                seenInCell.Add(edgeIndex);
                        }
                    }
                }
            }

            if (cellVertexIndices != null && cellIndex < cellVertexIndices.Count)
            {
                var vertices = cellVertexIndices[cellIndex];
                if (vertices != null)
                {
                    // Tests every vertex pair of the cell; pairs that are not model edges, such as
                    // diagonals, miss the lookup and are dropped.
                    for (var a = 0; a < vertices.Length; a++)
                    {
                        for (var b = a + 1; b < vertices.Length; b++)
                        {
                            var key = Ordered(vertices[a], vertices[b]);
                            if (edgeLookup.TryGetValue(key, out var edgeIndex))
                                seenInCell.Add(edgeIndex);
                        }
                    }
                }
            }

            foreach (var edgeIndex in seenInCell)
            {
                // Edge indices come from EdgePairs positions while buckets follow EdgeCount, so
                // indices beyond the bucket list are skipped.
                if (edgeIndex >= 0 && edgeIndex < buckets.Count)
                    buckets[edgeIndex].Add(cellIndex);
            }
        }
        return ToSortedArrays(buckets);
    }

    public static List<int[]> BuildFaceAdjacentCellIncidence(int cellCount, IReadOnlyList<int[]> faceCellIndices)
    {
        var buckets = CreateBuckets(cellCount);
        if (faceCellIndices == null)
            return ToSortedArrays(buckets);

        for (var faceIndex = 0; faceIndex < faceCellIndices.Count; faceIndex++)
        {
            var cells = faceCellIndices[faceIndex];
            // A face held by fewer than two cells links no cells.
            if (cells == null || cells.Length < 2)
                continue;
            for (var a = 0; a < cells.Length; a++)
            {
                for (var b = a + 1; b < cells.Length; b++)
                {
                    var first = cells[a];
                    var second = cells[b];
                    // Skips out-of-range cell indices and pairs of a cell with itself.
                    if (first < 0 || second < 0 || first >= buckets.Count || second >= buckets.Count || first == second)
                        continue;
                    // Adds the link both ways; because buckets are sets, two cells sharing several
                    // faces still list each other once.
                    buckets[first].Add(second);
                    buckets[second].Add(first);
                }
            }
        }
        return ToSortedArrays(buckets);
    }

    private static Dictionary<Vector2Int, int> BuildEdgeLookup(ShapeModel4D model)
    {
        var lookup = new Dictionary<Vector2Int, int>();
        if (model == null)
            return lookup;
        for (var i = 0; i < model.EdgePairs.Count; i++)
            lookup[Ordered(model.EdgePairs[i].x, model.EdgePairs[i].y)] = i;
        return lookup;
    }

    private static List<HashSet<int>> CreateBuckets(int count)
    {
        // Max guards the capacity against a negative count; the loop then adds nothing, so the
        // result is empty.
        var buckets = new List<HashSet<int>>(Mathf.Max(0, count));
        for (var i = 0; i < count; i++)
            buckets.Add(new HashSet<int>());
        return buckets;
    }

    private static List<int[]> ToSortedArrays(List<HashSet<int>> buckets)
    {
        var result = new List<int[]>(buckets != null ? buckets.Count : 0);
        if (buckets == null)
            return result;

        for (var i = 0; i < buckets.Count; i++)
        {
            // Sorting gives a fixed ascending order, since HashSet enumeration order is not
            // defined.
            var values = new List<int>(buckets[i]);
            values.Sort();
            result.Add(values.ToArray());
        }
        return result;
    }

    private static Vector2Int Ordered(int a, int b)
    {
        // Puts the smaller index first so (7,3) and (3,7) give the same key.
        return a < b ? new Vector2Int(a, b) : new Vector2Int(b, a);
    }
}
