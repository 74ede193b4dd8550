/*
 * Tests the object that holds a 4D model, rotates it and shows its 3D projection as vertex
 * spheres, edge line renderers and a smooth surface mesh. A tesseract is built from template
 * objects and generated; after a rotation and one frame, the child positions are checked against
 * the rotated, projected vertices computed by hand. Other tests cover per-vertex colour and size
 * overrides, and the shell mesh of a 4D sphere.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class RotatableObjectTests : SceneFixture
{
    private static readonly Color Red = new Color(1f, 0f, 0f, 1f);

    // Built as GeometryManager.CreateProceduralRotatableShape builds a shape.
    private static Rotatable4DObject CreateTesseract()
    {
        GameObject vertexTemplate = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        vertexTemplate.transform.localScale = Vector3.one * 0.08f;
        vertexTemplate.SetActive(false);
        GameObject edgeTemplate = new GameObject("RuntimeEdgeTemplate");
        LineRenderer line = edgeTemplate.AddComponent<LineRenderer>();
        line.useWorldSpace = false;
        line.positionCount = 2;
        edgeTemplate.SetActive(false);

        Rotatable4DObject rotatable = new GameObject("Tesseract_Procedural").AddComponent<Rotatable4DObject>();
        rotatable.generateOnStart = false;
        rotatable.useBatchedLineMesh = false;
        // This scale of 2 is the factor applied after the division by (4 - w), as worked out in
        // the rotation test.
        rotatable.scale = 2f;
        rotatable.vertexPrefab = vertexTemplate;
        rotatable.edgePrefab = edgeTemplate;
        rotatable.SetProceduralShape(Shape4D.Shape4DType.Tesseract, generateOnAssign: false);
        rotatable.SetModel(ShapeModelFactory4D.Create(Shape4D.Shape4DType.Tesseract), generateOnAssign: false);
        rotatable.Generate();
        return rotatable;
    }

    private static void AssertNear(Vector3 expected, Vector3 actual)
    {
        Assert.True((expected - actual).magnitude < 1e-4f, $"expected {expected}, got {actual}");
    }

    [Fact]
    public void TesseractQuarterTurnInXwMovesItsVerticesAndProjectedEdges()
    {
        Rotatable4DObject tesseract = CreateTesseract();
        Rotatable4DController controller = tesseract.gameObject.AddComponent<Rotatable4DController>();
        controller.rotatableTarget = tesseract;
        Host.Step();
        Assert.Equal(16, tesseract.VertexCount);
        Assert.Equal(32, tesseract.EdgeCount);
        Assert.Equal(24, tesseract.FaceCount);
        // Vertex_0 lies at w = -1, so it is divided by 4 - (-1) = 5 and scaled by 2, giving 2/5 of
        // (-1, -1, -1).
        AssertNear(new Vector3(-1f, -1f, -1f) * (2f / 5f), tesseract.transform.Find("Vertex_0").localPosition);

        // Plane (0, 3) is the x-w plane, and the angle is a quarter turn.
        controller.ApplyRotation(new Vector2Int(0, 3), Mathf.PI / 2f);
        Host.Step();

        // (x, y, z, w) turns to (-w, y, z, x); then x, y, z are divided by (4 - w) and scaled by 2.
        Vector4[] model = tesseract.GetVertices();
        Vector4[] rotated = tesseract.GetRotatedVertices();
        Vector3[] expected = new Vector3[16];
        for (int i = 0; i < 16; i++)
        {
            Vector4 v = model[i];
            Assert.True((new Vector4(-v.w, v.y, v.z, v.x) - rotated[i]).magnitude < 1e-5f);
            // The rotated w equals the model's x, which is why the divisor uses v.x.
            expected[i] = new Vector3(-v.w, v.y, v.z) * (2f / (4f - v.x));
            AssertNear(expected[i], tesseract.transform.Find($"Vertex_{i}").localPosition);
        }

        // Model vertex 8 has x = 1 and w = -1, so it turns to x = 1, w = 1 and is divided by 4 - 1
        // = 3.
        AssertNear(new Vector3(1f, -1f, -1f) * (2f / 3f), expected[8]);
        Assert.Equal(controller.CurrentRotation, tesseract.CurrentRotation);

        List<Vector2Int> edges = TesseractModel4D.GenerateEdgePairs();
        var starts = new List<Vector3>();
        var ends = new List<Vector3>();
        // The segments come back in edge order, so starts[i] and ends[i] pair with edges[i] and
        // with the child Edge_i.
        Assert.Equal(32, tesseract.CopyProjectedEdgeSegments(starts, ends));
        for (int i = 0; i < edges.Count; i++)
        {
            var line = new Vector3[2];
            tesseract.transform.Find($"Edge_{i}").GetComponent<LineRenderer>().GetPositions(line);
            AssertNear(expected[edges[i].x], line[0]);
            AssertNear(expected[edges[i].y], line[1]);
            AssertNear(expected[edges[i].x], starts[i]);
            AssertNear(expected[edges[i].y], ends[i]);
        }

        tesseract.SetEdgePresentation(true, EdgeVisibilityMode.FrontLayerOnly);
        int frontEdges = tesseract.CountProjectedEdgeSegments();
        Assert.InRange(frontEdges, 1, 31);
        // Passing false counts only active line renderers, so the front-layer mode must deactivate
        // the hidden edges' renderers and leave the rest.
        Assert.Equal(frontEdges, tesseract.GetComponentsInChildren<LineRenderer>(false).Length);
    }

    [Fact]
    public void VertexVisualStatesRecolourAndResizeVerticesAndResetRestoresThem()
    {
        Rotatable4DObject tesseract = CreateTesseract();
        Host.Step();
        Assert.Equal(16, tesseract.VertexVisualCount);

        var states = new Rotatable4DObject.VertexVisualState[tesseract.VertexVisualCount];
        // All the other states stay at their defaults. Applying the same array twice must give the
        // same result as applying it once.
        states[3] = new Rotatable4DObject.VertexVisualState { active = true, color = Red, scaleMultiplier = 2f };
        tesseract.SetVertexVisualStates(states);
        tesseract.SetVertexVisualStates(states);

        Transform vertex = tesseract.transform.Find("Vertex_3");
        var block = new MaterialPropertyBlock();
        vertex.GetComponent<Renderer>().GetPropertyBlock(block);
        Assert.Equal(Red, block.GetColor("_Color"));
        // A scale multiplier of 2 doubles the template's 0.08 to 0.16, while vertex 4 keeps its
        // default.
        AssertNear(Vector3.one * 0.16f, vertex.localScale);
        AssertNear(Vector3.one * 0.08f, tesseract.transform.Find("Vertex_4").localScale);

        tesseract.ResetVertexVisualStates();
        vertex.GetComponent<Renderer>().GetPropertyBlock(block);
        // After the reset the property block's colour reads back as default(Color).
        Assert.Equal(default(Color), block.GetColor("_Color"));
        AssertNear(Vector3.one * 0.08f, vertex.localScale);

        // Regenerating with a cap of 5 builds only five vertex visuals out of 16.
        tesseract.maxGeneratedVertexVisualObjects = 5;
        tesseract.Generate();
        Assert.Equal(5, tesseract.VertexVisualCount);
    }

    [Fact]
    public void SmoothShellOfAClosedRoundShapeIsOneSurfaceAroundItsProjection()
    {
        Rotatable4DObject sphere = new GameObject("Sphere4D_Procedural").AddComponent<Rotatable4DObject>();
        sphere.generateOnStart = false;
        sphere.generateFaceColliders = false;
        sphere.animatePsychedelicFaces = false;
        sphere.useSmoothShellSurface = true;
        sphere.SetProceduralShape(Shape4D.Shape4DType.Sphere4D, true);
        sphere.ApplyRotation(new Vector2Int(1, 3), 0.4f);
        Host.Step();

        Transform surface = sphere.transform.Find("ContinuousSurface");
        Mesh mesh = surface.GetComponent<MeshFilter>().sharedMesh;
        // The shell is a 27 x 53 vertex grid, which makes 26 x 52 quads of two triangles and six
        // indices each.
        Assert.Equal(27 * 53, mesh.vertexCount);
        Assert.Equal(26 * 52 * 6, mesh.triangles.Length);
        Vector3 centre = mesh.bounds.center;
        // Every vertex is the same distance from the bounds' centre, so the projection stays round
        // after the 0.4 rotation in the y-w plane.
        float radius = (mesh.vertices[0] - centre).magnitude;
        Assert.True(radius > 0.05f);
        Assert.All(mesh.vertices, v => Assert.Equal(radius, (v - centre).magnitude, 3));
        Assert.All(mesh.colors, c => Assert.Equal(Color.white, c));

        sphere.SetPsychedelicAnimation(true);
        Host.Step();
        // Turning the animation on recolours the same mesh object in place rather than replacing
        // it, and every colour's alpha equals faceOpacity.
        Assert.Same(mesh, surface.GetComponent<MeshFilter>().sharedMesh);
        Assert.Contains(mesh.colors, c => c != Color.white);
        Assert.All(mesh.colors, c => Assert.Equal(sphere.faceOpacity, c.a, 3));
    }
}
