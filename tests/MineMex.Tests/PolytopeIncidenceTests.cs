/*
 * Checks the 4D polytope builders by counting vertices, edges, 2D faces and cells of regular, star
 * and uniform polychora. It also checks the Coxeter-Wythoff engine, which builds a shape from a
 * Coxeter diagram and a set of active nodes. Face polygons are arrays of vertex indices, so the
 * star test can walk each face's boundary and look up every side among the edges. The refusal
 * tests expect an invalid node list or a non-finite Coxeter matrix to fail with a readable reason
 * and no shape.
 */
using System.Linq;
using Xunit;

public class PolytopeIncidenceTests
{
    [Fact]
    public void SixHundredCellAndHundredTwentyCellHaveTheirRegularCounts()
    {
        ShapeModel4D sixHundred = ShapeModelFactory4D.CreateSixHundredCell(1f);
        // The two shapes are duals, so their counts swap: the 600-cell's 720 edges and 1200
        // triangles become the 120-cell's 1200 edges and 720 pentagons.
        Assert.Equal((120, 720, 1200), (sixHundred.VertexCount, sixHundred.EdgeCount, sixHundred.FaceCount));
        Assert.All(sixHundred.FacePolygons, face => Assert.Equal(3, face.Length));

        ShapeModel4D hundredTwenty = ShapeModelFactory4D.CreateHundredTwentyCell(1f);
        Assert.Equal((600, 1200, 720), (hundredTwenty.VertexCount, hundredTwenty.EdgeCount, hundredTwenty.FaceCount));
        Assert.All(hundredTwenty.FacePolygons, face => Assert.Equal(5, face.Length));
    }

    [Fact]
    public void StarDualFacesRunAlongTheirEdges()
    {
        foreach (RegularStarPolychoronShape4D shape in new[]
        {
            RegularStarPolychoronIncidence4D.CreateSmallStellatedHundredTwentyCell(1f),
            RegularStarPolychoronIncidence4D.CreateGreatGrandStellatedHundredTwentyCell(1f)
        })
        {
            // Each edge is stored as (min, max), so a face side matches whichever way round it
            // runs.
            var edges = shape.Model.EdgePairs.Select(e => (System.Math.Min(e.x, e.y), System.Math.Max(e.x, e.y))).ToHashSet();
            // Each face vertex is paired with the next one, and the modulo wraps the last side
            // back to the first vertex.
            Assert.All(shape.Model.FacePolygons, face => Assert.All(face.Select((v, i) => (v, w: face[(i + 1) % face.Length])),
                pair => Assert.Contains((System.Math.Min(pair.v, pair.w), System.Math.Max(pair.v, pair.w)), edges)));
        }
    }

    [Fact]
    public void TruncatedHundredTwentyCellHasDecagonsTrianglesAndClosedCells()
    {
        H4UniformCellularShape4D shape = H4UniformIncidence4D.CreateTruncatedHundredTwentyCell(1f);

        // The 3120 faces are the 720 decagons plus 2400 triangles counted below.
        Assert.Equal((2400, 4800, 3120), (shape.Model.VertexCount, shape.Model.EdgeCount, shape.Model.FaceCount));
        Assert.Equal(720, shape.Model.FacePolygons.Count(face => face.Length == 10));
        Assert.Equal(2400, shape.Model.FacePolygons.Count(face => face.Length == 3));
        // The 120 cells with 32 faces are truncated dodecahedra, each with 12 decagons and 20
        // triangles, and the 600 cells with 4 faces are tetrahedra.
        Assert.Equal(120, shape.CellFaceIndices.Count(cell => cell.Length == 32));
        Assert.Equal(600, shape.CellFaceIndices.Count(cell => cell.Length == 4));
        Assert.True(shape.Incidence.IsClosedOnFaces);
    }

    [Fact]
    public void ActiveNodeDescriptorBuildsTheTruncatedFiveCell()
    {
        var descriptor = new CoxeterWythoffDescriptor4D
        {
            Name = "Truncated 5-Cell",
            CoxeterMatrix = CoxeterWythoffEngine4D.CreateRank4CoxeterMatrix(CoxeterDiagram4D.A4),
            ActiveNodes = new[] { 1, 0 }
        };

        Assert.True(CoxeterWythoffEngine4D.TryCreateActiveNodeWythoff(descriptor, out CoxeterWythoffShape4D shape, out string reason), reason);
        // The inactive nodes 2 and 3 generate a subgroup of order 6, so the 120 group elements
        // give 120 / 6 = 20 vertices. The 10 cells are 5 truncated tetrahedra and 5 tetrahedra,
        // and the 30 faces are 10 hexagons and 20 triangles.
        Assert.Equal((20, 40, 30, 10), (shape.Model.VertexCount, shape.Model.EdgeCount, shape.Model.FaceCount, shape.CellCount));
        Assert.Equal(10, shape.Model.FacePolygons.Count(face => face.Length == 6));
        Assert.Equal(120, shape.GroupElementCount);
        Assert.Equal(new[] { 0, 1 }, shape.ActiveNodes);
    }

    [Fact]
    public void InvalidWythoffRequestsAreRefusedWithTheirReason()
    {
        // Node 7 is outside the rank-4 range 0 to 3.
        Assert.False(CoxeterWythoffEngine4D.TryCreateActiveNodeWythoff("Bad nodes", CoxeterDiagram4D.A4, new[] { 0, 7 }, 1f, out CoxeterWythoffShape4D shape, out string reason));
        Assert.Null(shape);
        Assert.Contains("unique rank-4 node indices", reason);

        // In the order m01, m02, m03, m12, m13, m23, the 3s join nodes 0-1, 1-2, 2-3 and 3-0 into
        // a four-node cycle. That is an affine diagram, so its matrix is not positive definite.
        int[,] affine = ShapeModelFactory4D.CreateFiniteCoxeterMatrix(3, 2, 3, 3, 2, 3);
        Assert.False(CoxeterWythoffEngine4D.TryCreateActiveNodeWythoff("Cycle", "", "", Shape4D.Shape4DType.Custom, affine, new[] { 0 }, 1f, out shape, out reason));
        Assert.Contains("not positive definite", reason);
    }

    [Fact]
    public void FiniteCoxeterRoutesReportExactAndInvalidTopologies()
    {
        ShapeModelFactory4D.GetFiniteCoxeterPresetEdges(4, out int m01, out int m02, out int m03, out int m12, out int m13, out int m23);
        Assert.Equal("H4", ShapeModelFactory4D.GetFiniteCoxeterPresetLabel(4));
        Assert.Equal("600-Cell", ShapeModelFactory4D.GetFiniteCoxeterResolvedRouteLabel(4, m01, m02, m03, m12, m13, m23, 1));
        Assert.Equal("EXACT", ShapeModelFactory4D.GetFiniteCoxeterTruthLabel(4, m01, m02, m03, m12, m13, m23, 1));

        // Preset 0 with the cyclic matrix gives an INVALID truth label and a route label beginning
        // with "Non-finite".
        Assert.Equal("INVALID", ShapeModelFactory4D.GetFiniteCoxeterTruthLabel(0, 3, 2, 3, 3, 2, 3, 1));
        Assert.StartsWith("Non-finite", ShapeModelFactory4D.GetFiniteCoxeterResolvedRouteLabel(0, 3, 2, 3, 3, 2, 3, 1));
    }
}
