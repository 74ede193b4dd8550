/*
 * Builds a tesseract model from the 16 corners of the cube [-1,1]^4, scaled by extent. Each vertex
 * index is a 4-bit number whose bits pick the sign of each coordinate, and the edges, square faces
 * and cells are derived from those bits. Edge and face generators work on bit indices, so bit 0
 * stands for w and bit 3 for x.
 */
using System.Collections.Generic;
using UnityEngine;

public static class TesseractModel4D
{
    public static ShapeModel4D Create(float extent = 1f)
    {
        // A zero or negative extent is raised to 0.0001, which keeps the model from collapsing to
        // a point or flipping.
        float scale = Mathf.Max(0.0001f, extent);
        Vector4[] vertices = GenerateUnitVertices();
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] *= scale;

        List<Vector2Int> edges = GenerateEdgePairs();
        List<int[]> faces = GenerateFacePolygons();
        List<Cell4D> cells = GenerateCells();
        return new ShapeModel4D(vertices, edges, faces, cells);
    }

    public static Vector4[] GenerateUnitVertices()
    {
        var vertices = new Vector4[16];
        for (int i = 0; i < 16; i++)
        {
            // Bit 3 sets x, bit 2 sets y, bit 1 sets z and bit 0 sets w; for example, index 5
            // (0101) gives (-1, 1, -1, 1).
            int bx = (i >> 3) & 1;
            int by = (i >> 2) & 1;
            int bz = (i >> 1) & 1;
            int bw = i & 1;
            vertices[i] = new Vector4(2 * bx - 1, 2 * by - 1, 2 * bz - 1, 2 * bw - 1);
        }

        return vertices;
    }

    public static List<Vector2Int> GenerateEdgePairs()
    {
        var edges = new List<Vector2Int>(32);
        for (int i = 0; i < 16; i++)
        {
            for (int axis = 0; axis < 4; axis++)
            {
                // Flipping one bit gives a neighbor along that axis, and i < neighbor keeps each
                // edge once: 16 × 4 / 2 = 32 edges.
                int neighbor = i ^ (1 << axis);
                if (i < neighbor)
                    edges.Add(new Vector2Int(i, neighbor));
            }
        }

        return edges;
    }

    public static List<int[]> GenerateFacePolygons()
    {
        var faces = new List<int[]>(24);
        for (int axisA = 0; axisA < 4; axisA++)
        {
            for (int axisB = axisA + 1; axisB < 4; axisB++)
            {
                var fixedAxes = new int[2];
                int fixedCount = 0;
                for (int axis = 0; axis < 4; axis++)
                {
                    if (axis != axisA && axis != axisB)
                        fixedAxes[fixedCount++] = axis;
                }

                for (int first = 0; first <= 1; first++)
                {
                    for (int second = 0; second <= 1; second++)
                    {
                        int baseIndex = 0;
                        if (first == 1)
                            baseIndex |= 1 << fixedAxes[0];
                        if (second == 1)
                            baseIndex |= 1 << fixedAxes[1];

                        int bitA = 1 << axisA;
                        int bitB = 1 << axisB;
                        // The four corners are listed around the square, so neighboring entries
                        // share an edge. For example, bits 0 and 1 with base 4 give {4, 5, 7, 6}.
                        // The loops give 6 bit pairs × 4 base settings = 24 faces.
                        faces.Add(new[] { baseIndex, baseIndex | bitA, baseIndex | bitA | bitB, baseIndex | bitB });
                    }
                }
            }
        }

        return faces;
    }

    public static List<Cell4D> GenerateCells()
    {
        var cells = new List<Cell4D>(8);
        for (int axis = 0; axis < 4; axis++)
        {
            for (int side = 0; side <= 1; side++)
            {
                var cellVertices = new List<int>(8);
                for (int i = 0; i < 16; i++)
                {
                    // Each cell collects the 8 vertices whose chosen bit equals side; for example,
                    // bit 0 with side 0 collects the cell at w = -1.
                    if (((i >> axis) & 1) == side)
                        cellVertices.Add(i);
                }

                cells.Add(new Cell4D(cellVertices, null, null));
            }
        }

        return cells;
    }
}
