/*
 * Holds a built Coxeter/Wythoff shape: labels, active nodes, a ShapeModel4D, per-cell vertex and
 * face index lists, and a group element count. The longest constructor does all the work, and the
 * shorter ones forward to it with empty labels, the Custom type or no active nodes. The
 * active-node array and each cell array are cloned at construction, while the model is kept by
 * reference.
 */
using System;
using System.Collections.Generic;

public sealed class CoxeterWythoffShape4D
{
    private readonly List<int[]> cellVertexIndices;
    private readonly List<int[]> cellFaceIndices;

    public CoxeterWythoffShape4D(
        string name,
        string topologyId,
        string schlafli,
        Shape4D.Shape4DType runtimeShape,
        int[] activeNodes,
        ShapeModel4D model,
        IEnumerable<int[]> cellVertexIndices,
        IEnumerable<int[]> cellFaceIndices,
        int groupElementCount)
    {
        // A null or whitespace name falls back to a fixed label; a null topology id or Schläfli
        // string becomes empty.
        Name = string.IsNullOrWhiteSpace(name) ? "Coxeter/Wythoff Polychoron" : name;
        TopologyId = topologyId ?? string.Empty;
        Schlafli = schlafli ?? string.Empty;
        RuntimeShape = runtimeShape;
        ActiveNodes = activeNodes != null ? (int[])activeNodes.Clone() : Array.Empty<int>();
        Model = model;
        this.cellVertexIndices = CloneCells(cellVertexIndices);
        this.cellFaceIndices = CloneCells(cellFaceIndices);
        GroupElementCount = groupElementCount;
    }

    public CoxeterWythoffShape4D(
        string name,
        string topologyId,
        string schlafli,
        Shape4D.Shape4DType runtimeShape,
        ShapeModel4D model,
        IEnumerable<int[]> cellVertexIndices,
        IEnumerable<int[]> cellFaceIndices,
        int groupElementCount)
        : this(name, topologyId, schlafli, runtimeShape, null, model, cellVertexIndices, cellFaceIndices, groupElementCount)
    {
    }

    public CoxeterWythoffShape4D(
        string name,
        ShapeModel4D model,
        IEnumerable<int[]> cellVertexIndices,
        IEnumerable<int[]> cellFaceIndices,
        int groupElementCount)
        : this(name, string.Empty, string.Empty, Shape4D.Shape4DType.Custom, null, model, cellVertexIndices, cellFaceIndices, groupElementCount)
    {
    }

    public string Name { get; }
    public string TopologyId { get; }
    public string Schlafli { get; }
    public Shape4D.Shape4DType RuntimeShape { get; }
    public int[] ActiveNodes { get; }
    public ShapeModel4D Model { get; }
    public IReadOnlyList<int[]> CellVertexIndices => cellVertexIndices;
    public IReadOnlyList<int[]> CellFaceIndices => cellFaceIndices;
    public int GroupElementCount { get; }
    public int CellCount => cellVertexIndices.Count;
    /// <summary>
    /// Incidence counts as present only when there is at least one cell and the two lists have
    /// equal lengths; for example, 8 vertex lists need 8 face lists.
    /// </summary>
    public bool HasCellIncidence => cellVertexIndices.Count > 0 && cellFaceIndices.Count == cellVertexIndices.Count;
    public bool HasActiveNodeDescriptor => ActiveNodes.Length > 0;

    private static List<int[]> CloneCells(IEnumerable<int[]> cells)
    {
        var output = new List<int[]>();
        if (cells == null) return output;
        // Each list drops its own null or empty cells separately, so a skipped entry changes that
        // list's count and shifts index pairing against the other list.
        foreach (int[] cell in cells) { if (cell == null || cell.Length == 0) continue; output.Add((int[])cell.Clone()); }
        return output;
    }
}
