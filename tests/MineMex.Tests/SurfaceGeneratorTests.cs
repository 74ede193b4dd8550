/*
 * Checks that the Klein bottle generator builds its surface mesh and line rings on its first frame
 * and keeps them. vSegments set to 4 reads back as 8 afterwards. The mesh has (10 + 1) × 8 = 88
 * vertices and 10 × 8 quads × 6 = 480 indices. That means the u direction carries a repeated seam
 * column and the v direction wraps. The surface gets a transparent alpha-blended material, and the
 * mesh is still the same instance two frames later.
 */
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class SurfaceGeneratorTests : SceneFixture
{
    [Fact]
    public void KleinBottleBuildsItsRingsAndSurfaceOnItsFirstFrameAndKeepsThem()
    {
        KleinBottleGenerator klein = new GameObject("Klein").AddComponent<KleinBottleGenerator>();
        klein.uSegments = 10;
        klein.vSegments = 4;
        Host.Step();

        Transform surface = klein.transform.Find("Klein_Surface");
        Mesh mesh = surface.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(8, klein.vSegments);
        Assert.Equal(11 * 8, mesh.vertexCount);
        Assert.Equal(10 * 8 * 6, mesh.triangles.Length);
        Assert.Equal(new Vector3(4f * klein.scale, 0f, 0f), mesh.vertices[0]);
        Assert.All(mesh.normals, n => Assert.Equal(1f, n.magnitude, 3));
        Assert.Equal(10 + 8 + 1, klein.transform.childCount);
        Assert.Equal(8, klein.transform.Find("Klein_U_3").GetComponent<LineRenderer>().positionCount);
        Assert.Equal(11, klein.transform.Find("Klein_V_7").GetComponent<LineRenderer>().positionCount);

        Material material = surface.GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal(klein.surfaceColor, material.GetColor("_BaseColor"));
        Assert.Equal((int)UnityEngine.Rendering.RenderQueue.Transparent, material.renderQueue);
        Assert.True(material.IsKeywordEnabled("_ALPHABLEND_ON"));

        Host.Frames(2);
        Assert.Same(mesh, klein.transform.Find("Klein_Surface").GetComponent<MeshFilter>().sharedMesh);
    }
}
