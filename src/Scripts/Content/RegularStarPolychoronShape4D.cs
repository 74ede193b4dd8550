/*
 * Holds a named 4D polychoron shape as per-cell vertex-index and face-index arrays copied from the
 * caller, and builds the incidence tables from them only when first read. The face-adjacency table
 * reads the face-to-cell table, and the summary reads all three tables, so reading any of them
 * builds what it needs first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class RegularStarPolychoronShape4D
{
    private readonly List<int[]> cellVertexIndices;
    private readonly List<int[]> cellFaceIndices;
    /// <summary>
    /// These stay null until their property is first read, which then fills and caches them.
    /// </summary>
    private List<int[]> faceCellIndices;
    private List<int[]> edgeCellIndices;
    private List<int[]> faceAdjacentCellIndices;
    private PolychoronCellIncidenceSummary4D incidence;

    public RegularStarPolychoronShape4D(string name, ShapeModel4D model, IEnumerable<int[]> cellVertexIndices, IEnumerable<int[]> cellFaceIndices)
    {
        Name = string.IsNullOrWhiteSpace(name) ? "Regular Star Polychoron" : name;
        Model = model;
        // The arrays are copied element by element, so later edits to the caller's arrays do not
        // change the stored cells.
        this.cellVertexIndices = CloneCells(cellVertexIndices);
        this.cellFaceIndices = CloneCells(cellFaceIndices);
    }

    public string Name { get; }
    public ShapeModel4D Model { get; }
    public IReadOnlyList<int[]> CellVertexIndices => cellVertexIndices;
    public IReadOnlyList<int[]> CellFaceIndices => cellFaceIndices;
    public IReadOnlyList<int[]> FaceCellIndices => faceCellIndices ?? (faceCellIndices = PolychoronCellIncidence4D.BuildFaceCellIncidence(Model, cellFaceIndices));
    public IReadOnlyList<int[]> EdgeCellIndices => edgeCellIndices ?? (edgeCellIndices = PolychoronCellIncidence4D.BuildEdgeCellIncidence(Model, cellFaceIndices, cellVertexIndices));
    public IReadOnlyList<int[]> FaceAdjacentCellIndices => faceAdjacentCellIndices ?? (faceAdjacentCellIndices = PolychoronCellIncidence4D.BuildFaceAdjacentCellIncidence(CellCount, FaceCellIndices));
    public PolychoronCellIncidenceSummary4D Incidence => incidence ?? (incidence = PolychoronCellIncidenceSummary4D.From(FaceCellIndices, EdgeCellIndices, FaceAdjacentCellIndices));
    /// <summary>
    /// Counts cells after null or empty entries were dropped, so it can differ from the number
    /// passed in.
    /// </summary>
    public int CellCount => cellVertexIndices.Count;

    private static List<int[]> CloneCells(IEnumerable<int[]> cells)
    {
        var output = new List<int[]>();
        if (cells == null) return output;
        // Skipping null or empty cells shifts later indices: input [a, null, b] is stored as two
        // cells, with b at index 1.
        foreach (int[] cell in cells) { if (cell == null || cell.Length == 0) continue; var copy = new int[cell.Length]; Array.Copy(cell, copy, cell.Length); output.Add(copy); }
        return output;
    }
}
