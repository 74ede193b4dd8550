using System.Collections.Generic;
using Shape4D;
using UnityEngine;
using Xunit;

public class GeometryCoreTests
{
    /// <summary>
    /// A negative cells skips the cell check.
    /// </summary>
    private static void AssertCounts(ShapeModel4D model, int vertices, int edges, int faces, int cells = -1)
    {
        Assert.True(model.IsValid());
        Assert.Equal(vertices, model.VertexCount);
        Assert.Equal(edges, model.EdgeCount);
        Assert.Equal(faces, model.FaceCount);
        if (cells >= 0)
        {
            Assert.Equal(cells, model.CellCount);
        }
    }

    [Fact]
    public void EachShapeFamilyBuildsWithTheCountsOfItsPolytope()
    {
        // Arguments are vertices, edges, faces and cells. Closed shapes keep V - E + F - C = 0, as
        // 16 - 32 + 24 - 8 for the tesseract.
        AssertCounts(ShapeModelFactory4D.Create(Shape4DType.Tesseract), 16, 32, 24, 8);
        AssertCounts(ShapeModelFactory4D.Create(Shape4DType.SixteenCell), 8, 24, 32);
        AssertCounts(ShapeModelFactory4D.Create(Shape4DType.TwentyFourCell), 24, 96, 96);
        // Faces are 15 squares plus 5 triangles and 3 pentagons; cells are 3 + 5 prisms.
        AssertCounts(ShapeModelFactory4D.Create(Shape4DType.Duoprism3x5), 15, 30, 15 + 3 + 5, 8);
        AssertCounts(ShapeModelFactory4D.Create(Shape4DType.CantellatedFiveCell), 30, 90, 80);
        AssertCounts(ShapeModelFactory4D.Create(Shape4DType.SnubDodecahedralPrism), 120, 360, 334, 94);
        AssertCounts(ShapeModelFactory4D.Create(Shape4DType.D4VoronoiCell), 24, 96, 96, 24);

        Assert.Equal(16, ShapeModelFactory4D.Create(Shape4DType.TesseracticHoneycombChunk).CellCount);
        Assert.Equal(25, ShapeModelFactory4D.Create(Shape4DType.TwentyFourCellHoneycombPreview).CellCount);
        ShapeModel4D vertexStar = ShapeModelFactory4D.CreateHoneycombLocalWindowModel(
            HoneycombLattice4D.SixteenCell, new Vector4Int(0, 0, 0, 0), 1, 1f);
        Assert.Equal(24, vertexStar.CellCount);

        var tesseractCorners = new List<Vector4>(TesseractModel4D.GenerateUnitVertices());
        tesseractCorners.Add(Vector4.zero);
        // The centre point lies inside the tesseract, so the hull keeps only its 16 corners.
        AssertCounts(ConvexPolytopeGenerator4D.CreateConvexHull(tesseractCorners, 1f, 1e-4f), 16, 32, 24, 8);

        // The twisted torus closes at its seam: its last ring meets the first as closely as neighbouring rings meet.
        ShapeModel4D twisted = ShapeModelFactory4D.CreateTwistedTorus4D();
        // Rings hold 18 vertices. Ring 23 is compared with ring 0, against the gap from ring 0 to
        // ring 1, with 1% slack.
        for (int j = 0; j < 18; j++)
        {
            Assert.True((twisted.Vertices[23 * 18 + j] - twisted.Vertices[j]).magnitude < (twisted.Vertices[18 + j] - twisted.Vertices[j]).magnitude * 1.01f);
        }
    }

    [Fact]
    public void HullOfDegenerateInputAndUnboundedHalfspacesIsEmpty()
    {
        var flat = new List<Vector4>();
        for (int i = 0; i < 8; i++)
        {
            // The eight corners of a unit cube at w = 0 span no 4D volume, so no hull is built.
            flat.Add(new Vector4(i & 1, (i >> 1) & 1, (i >> 2) & 1, 0f));
        }

        Assert.Equal(0, ConvexPolytopeGenerator4D.CreateConvexHull(flat, 1f, 1e-4f).VertexCount);
        // Four of those points are refused as well.
        Assert.Equal(0, ConvexPolytopeGenerator4D.CreateConvexHull(flat.GetRange(0, 4), 1f, 1e-4f).VertexCount);

        var box = new List<Halfspace4D>();
        // Two halfspaces per axis, one facing each way, bound a tesseract with its usual counts.
        for (int axis = 0; axis < 4; axis++)
        {
            Vector4 normal = Vector4.zero;
            normal[axis] = 1f;
            box.Add(new Halfspace4D(normal, 1f));
            box.Add(new Halfspace4D(-normal, 1f));
        }

        AssertCounts(ConvexPolytopeGenerator4D.CreateHalfspaceIntersection(box, 1f, 1e-4f), 16, 32, 24, 8);
        // Dropping the last halfspace leaves the fourth axis open on one side, so the region is
        // unbounded and the model empty.
        box.RemoveAt(box.Count - 1);
        Assert.Equal(0, ConvexPolytopeGenerator4D.CreateHalfspaceIntersection(box, 1f, 1e-4f).VertexCount);
    }

    [Fact]
    public void HoneycombWindowRefusesBadRequestsWithAReason()
    {
        var origin = new Vector4Int(0, 0, 0, 0);
        // An out-of-range lattice value is refused with a null chunk and a reason naming it.
        Assert.False(HoneycombSolver4D.TryCreateLocalWindow(
            new HoneycombLocalWindowRequest4D((HoneycombLattice4D)7, origin), out HoneycombChunk4D chunk, out string reason));
        Assert.Null(chunk);
        Assert.Contains("Unsupported honeycomb lattice", reason);

        // One step past MaxExactExtent is refused.
        Assert.False(HoneycombSolver4D.TryCreateLocalWindow(
            HoneycombLocalWindowRequest4D.SixteenCell(origin, HoneycombLocalWindowRequest4D.MaxExactExtent + 1), out _, out reason));
        Assert.Contains("outside the exact local window range", reason);

        // Zero spacing is refused.
        Assert.False(HoneycombSolver4D.TryCreateLocalWindow(
            HoneycombLocalWindowRequest4D.Tesseractic(origin, 2, 0f), out _, out reason));
        Assert.Contains("spacing", reason);

        // This window at (1, 0, 0, 0) with extent 0 holds 8 cells. Success leaves the reason
        // empty, not null.
        Assert.True(HoneycombSolver4D.TryCreateLocalWindow(
            HoneycombLocalWindowRequest4D.TwentyFourCell(new Vector4Int(1, 0, 0, 0), 0), out chunk, out reason));
        Assert.Equal(8, chunk.CellCount);
        Assert.Equal(string.Empty, reason);
    }
}
