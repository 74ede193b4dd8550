/*
 * Holds a 4D polytope as vertex positions, edge index pairs, face polygons given as vertex-index
 * arrays, and Cell4D entries that refer to vertices, edges and faces by index. The ShapeModel4D
 * constructor copies every input and drops faces with fewer than three indices and cells with
 * fewer than four vertices. It fills any missing cell edge or face list with the edges and faces
 * whose vertices all lie in that cell. Bad indices are not rejected during construction; IsValid
 * checks them afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Topology and geometry container for 4-dimensional tessellation shapes.
/// Encapsulates vertex positions, edges, faces, and 3-cell references
/// for use throughout the MineMex pipeline.
/// </summary>
public sealed class Cell4D
{
    public int[] VertexIndices { get; }
    public int[] EdgeIndices { get; }
    public int[] FaceIndices { get; }

    /// <summary>
    /// Each list is stored as a sorted, duplicate-free copy, so later changes to the caller's
    /// collections do not reach the cell; a null list becomes an empty array.
    /// </summary>
    public Cell4D(IEnumerable<int> vertexIndices, IEnumerable<int> edgeIndices = null, IEnumerable<int> faceIndices = null)
    {
        VertexIndices = CloneSortedDistinct(vertexIndices);
        EdgeIndices = CloneSortedDistinct(edgeIndices);
        FaceIndices = CloneSortedDistinct(faceIndices);
    }

    private static int[] CloneSortedDistinct(IEnumerable<int> source)
    {
        if (source == null)
        {
            return System.Array.Empty<int>();
        }

        var list = new List<int>(source);
        list.Sort();
        // Walks backwards so that RemoveAt only shifts entries already checked; after sorting,
        // duplicates are adjacent, so [3, 1, 3, 2] becomes [1, 2, 3].
        for (int index = list.Count - 1; index > 0; index--)
        {
            if (list[index] == list[index - 1])
            {
                list.RemoveAt(index);
            }
        }

        return list.ToArray();
    }
}

/// <summary>
/// The four lists are built once in the constructor and exposed read-only. Cell vertex indices
/// point into Vertices, edge indices into EdgePairs and face indices into FacePolygons.
/// </summary>
public sealed class ShapeModel4D
{
    public Vector4[] Vertices { get; }

    private readonly List<Vector2Int> edgePairs;
    public IReadOnlyList<Vector2Int> EdgePairs => edgePairs;

    private readonly List<int[]> facePolygons;
    public IReadOnlyList<int[]> FacePolygons => facePolygons;
    private readonly List<Cell4D> cells;
    public IReadOnlyList<Cell4D> Cells => cells;

    public int VertexCount => Vertices.Length;
    public int EdgeCount => edgePairs.Count;
    public int FaceCount => facePolygons.Count;
    public int CellCount => cells.Count;

    public ShapeModel4D(
        Vector4[] vertices,
        IEnumerable<Vector2Int> edges = null,
        IEnumerable<int[]> faces = null,
        IEnumerable<Cell4D> cells = null)
    {
        Vertices = vertices != null ? (Vector4[])vertices.Clone() : System.Array.Empty<Vector4>();
        // Edges are copied as given, including out-of-range, self-loop or repeated pairs.
        edgePairs = (edges != null) ? new List<Vector2Int>(edges) : new List<Vector2Int>();
        facePolygons = CloneFaces(faces);
        // Cells are cloned last because inferring missing edge and face lists reads edgePairs and
        // facePolygons, which must already be filled.
        this.cells = CloneCells(cells);
    }

    /// <summary>
    /// Returns false at the first violation: an out-of-range or self-loop edge; a face with fewer
    /// than three entries or an out-of-range vertex; a cell with fewer than four vertices or an
    /// out-of-range vertex, edge or face index; or an edge or face that uses a vertex outside its
    /// cell. Empty lists pass.
    /// </summary>
    public bool IsValid()
    {
        for (int i = 0; i < edgePairs.Count; i++)
        {
            var edge = edgePairs[i];
            if (edge.x < 0 || edge.y < 0 || edge.x >= VertexCount || edge.y >= VertexCount || edge.x == edge.y)
            {
                return false;
            }
        }

        for (int i = 0; i < facePolygons.Count; i++)
        {
            var face = facePolygons[i];
            if (face == null || face.Length < 3)
            {
                return false;
            }

            for (int j = 0; j < face.Length; j++)
            {
                int index = face[j];
                if (index < 0 || index >= VertexCount)
                {
                    return false;
                }
            }
        }

        for (int i = 0; i < cells.Count; i++)
        {
            var cell = cells[i];
            if (cell == null || cell.VertexIndices == null || cell.VertexIndices.Length < 4)
            {
                return false;
            }

            // The set lets each edge endpoint and face vertex be checked against the cell's
            // vertices without scanning the array.
            var cellVertices = new HashSet<int>(cell.VertexIndices);
            foreach (int vertexIndex in cell.VertexIndices)
            {
                if (vertexIndex < 0 || vertexIndex >= VertexCount)
                {
                    return false;
                }
            }

            foreach (int edgeIndex in cell.EdgeIndices)
            {
                if (edgeIndex < 0 || edgeIndex >= edgePairs.Count)
                {
                    return false;
                }

                Vector2Int edge = edgePairs[edgeIndex];
                if (!cellVertices.Contains(edge.x) || !cellVertices.Contains(edge.y))
                {
                    return false;
                }
            }

            foreach (int faceIndex in cell.FaceIndices)
            {
                if (faceIndex < 0 || faceIndex >= facePolygons.Count)
                {
                    return false;
                }

                foreach (int vertexIndex in facePolygons[faceIndex])
                {
                    if (!cellVertices.Contains(vertexIndex))
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    private static List<int[]> CloneFaces(IEnumerable<int[]> faces)
    {
        var clonedFaces = new List<int[]>();
        if (faces == null)
        {
            return clonedFaces;
        }

        foreach (var face in faces)
        {
            if (face == null || face.Length < 3)
            {
                continue;
            }

            var faceCopy = new int[face.Length];
            System.Array.Copy(face, faceCopy, face.Length);
            clonedFaces.Add(faceCopy);
        }

        return clonedFaces;
    }

    private List<Cell4D> CloneCells(IEnumerable<Cell4D> sourceCells)
    {
        var clonedCells = new List<Cell4D>();
        if (sourceCells == null)
        {
            return clonedCells;
        }

        foreach (Cell4D sourceCell in sourceCells)
        {
            if (sourceCell == null || sourceCell.VertexIndices == null || sourceCell.VertexIndices.Length < 4)
            {
                continue;
            }

            var vertexSet = new HashSet<int>(sourceCell.VertexIndices);
            // A null or empty list counts as missing and is inferred from the model, so a cell
            // given no edges receives every edge that lies within its vertex set.
            int[] edgeIndices = sourceCell.EdgeIndices != null && sourceCell.EdgeIndices.Length > 0
                ? sourceCell.EdgeIndices
                : InferCellEdgeIndices(vertexSet);
            int[] faceIndices = sourceCell.FaceIndices != null && sourceCell.FaceIndices.Length > 0
                ? sourceCell.FaceIndices
                : InferCellFaceIndices(vertexSet);

            clonedCells.Add(new Cell4D(sourceCell.VertexIndices, edgeIndices, faceIndices));
        }

        return clonedCells;
    }

    /// <summary>
    /// Collects every edge whose two endpoints are both in the set, in ascending edge order.
    /// </summary>
    private int[] InferCellEdgeIndices(HashSet<int> vertexSet)
    {
        var edgeIndices = new List<int>();
        for (int i = 0; i < edgePairs.Count; i++)
        {
            Vector2Int edge = edgePairs[i];
            if (vertexSet.Contains(edge.x) && vertexSet.Contains(edge.y))
            {
                edgeIndices.Add(i);
            }
        }

        return edgeIndices.ToArray();
    }

    /// <summary>
    /// A face is included only when all of its vertices are in the set, and the inner loop stops at
    /// the first vertex that is missing.
    /// </summary>
    private int[] InferCellFaceIndices(HashSet<int> vertexSet)
    {
        var faceIndices = new List<int>();
        for (int i = 0; i < facePolygons.Count; i++)
        {
            int[] face = facePolygons[i];
            bool contained = true;
            for (int j = 0; j < face.Length; j++)
            {
                if (!vertexSet.Contains(face[j]))
                {
                    contained = false;
                    break;
                }
            }

            if (contained)
            {
                faceIndices.Add(i);
            }
        }

        return faceIndices.ToArray();
    }
}
