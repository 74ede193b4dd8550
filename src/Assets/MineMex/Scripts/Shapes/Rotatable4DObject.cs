/*
 * Builds and refreshes the face geometry of a 4D object from its projected 3D vertices. Generation
 * picks one of three combined meshes: separate per-face panels for shapes without continuous
 * surface colouring, a projection-aware shell (a fitted sphere, a projected torus, a voxel shell
 * or visible shell triangles) for smooth-shell continuous shapes, or one mesh whose vertices are
 * the projected array itself. On success each generator appends its object, mesh, vertex buffer,
 * colour buffer and material to the shared face lists and sets usingCombinedFaceMesh.
 * UpdateFaceMeshes then reads entry 0 of those lists, with combinedFaceVertexSourceIndices, to
 * move vertices each frame, and only flags collider refreshes through faceColliderSyncPending.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

using System.Runtime.CompilerServices;

using Shape4D;



public partial class Rotatable4DObject : MonoBehaviour, IRotatable4D
{
    /// <summary>
    /// Chooses the combined mesh variant, and builds the shared-vertex variant itself. The discrete
    /// test runs first, so the projection-aware test only ever sees continuous-colour shapes.
    /// Anything left over uses the projected vertex array directly as mesh vertices, with the
    /// polygons contributing only triangle indices.
    /// </summary>
    private void GenerateCombinedFaceMeshFromPolygons(Vector3[] projectedVertices, string meshNamePrefix)
    {
        if (ShouldUseDiscreteCombinedFaceMesh())
        {
            GenerateDiscreteCombinedFaceMeshFromPolygons(projectedVertices, meshNamePrefix);
            return;
        }

        // Only continuous-colour shapes reach this check; continuous shapes it rejects fall
        // through to the shared-vertex mesh below.
        if (ShouldUseProjectionAwareContinuousFaceMesh())
        {
            GenerateProjectionAwareContinuousCombinedFaceMeshFromPolygons(projectedVertices, meshNamePrefix);
            return;
        }

        // Empty link arrays make UpdateCombinedFaceMesh skip its per-vertex remap and copy the
        // whole projected array instead. That works because this mesh's vertices line up
        // one-to-one with projectedVertices.
        combinedFaceVertexSourceIndices = System.Array.Empty<int>();
        combinedFaceVertexFaceIndices   = System.Array.Empty<int>();

        var combinedTriangles = new List<int>(facePolygons.Count * 6);

        for (int faceIndex = 0; faceIndex < facePolygons.Count; faceIndex++)
        {
            int[] polygon = facePolygons[faceIndex];
            if (polygon == null || polygon.Length < 3)
            {
                continue;
            }

            // Fan triangulation from polygon[0]: an n-gon gives n-2 triangles, e.g. [4,7,9,2,5]
            // yields (4,7,9), (4,9,2) and (4,2,5).
            for (int fan = 1; fan < polygon.Length - 1; fan++)
            {
                int ia = polygon[0];
                int ib = polygon[fan];
                int ic = polygon[fan + 1];
                // A triangle with any out-of-range index is dropped on its own; the polygon's
                // other triangles are still emitted.
                if (!IsValidProjectedVertexIndex(ia, projectedVertices.Length) ||
                    !IsValidProjectedVertexIndex(ib, projectedVertices.Length) ||
                    !IsValidProjectedVertexIndex(ic, projectedVertices.Length))
                {
                    continue;
                }

                combinedTriangles.Add(ia);
                combinedTriangles.Add(ib);
                combinedTriangles.Add(ic);
            }
        }

        // Fewer than three indices means no triangle survived, so no object, mesh or list entry is
        // created and usingCombinedFaceMesh is left as it was.
        if (combinedTriangles.Count < 3)
        {
            return;
        }

        var surfaceObject = new GameObject("ContinuousSurface");
        surfaceObject.transform.SetParent(transform, false);
        surfaceObject.AddComponent<VisualOverrideExempt>().reason = "Combined continuous face surface";

        var meshFilter = surfaceObject.AddComponent<MeshFilter>();
        var meshRenderer = surfaceObject.AddComponent<MeshRenderer>();
        var combinedMesh = new Mesh
        {
            name = meshNamePrefix + "_CombinedSurface"
        };

        // MarkDynamic tells Unity the vertex data will be rewritten often, which
        // UpdateCombinedFaceMesh does every frame.
        combinedMesh.MarkDynamic();
        // Unity meshes default to 16-bit indices, which cannot address more than 65535 vertices,
        // so larger meshes switch to 32-bit indices.
        if (projectedVertices.Length > 65535)
        {
            combinedMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }

        // The mesh and the stored buffer use a copy, not the caller's array; later updates write
        // into this copy and reassign it.
        var vertsArray = (Vector3[])projectedVertices.Clone();
        // Initial colours are computed at phase 0, one per vertex.
        var colorArray = BuildCombinedFaceColorBuffer(0f, vertsArray.Length);

        combinedMesh.vertices  = vertsArray;
        combinedMesh.triangles = combinedTriangles.ToArray();
        combinedMesh.colors    = colorArray;
        combinedMesh.RecalculateNormals();
        combinedMesh.RecalculateBounds();

        meshFilter.sharedMesh = combinedMesh;

        Material material = CreateFaceMaterial(Color.white);
        ConfigureCombinedFaceMaterial(material);
        meshRenderer.sharedMaterial = material;

        // Colliders are built only for small meshes: 768 indices is 256 triangles.
        if (generateFaceColliders && combinedTriangles.Count <= 768)
        {
            var collider = surfaceObject.AddComponent<MeshCollider>();
            collider.sharedMesh = combinedMesh;
        }

        // UpdateCombinedFaceMesh reads entry 0 of faceMeshes, faceVertexBuffers and faceObjects,
        // so this surface must be the first entry in each list.
        faceObjects.Add(surfaceObject);
        faceMeshes.Add(combinedMesh);
        faceVertexBuffers.Add(vertsArray);
        faceColorBuffers.Add(colorArray);
        runtimeFaceMaterials.Add(material);
        usingCombinedFaceMesh = true;
    }

    /// <summary>
    /// Builds the smooth shell, whose vertex and triangle counts can change from frame to frame.
    /// Unlike the other two generators it adds no collider. It also sets
    /// usingProjectionAwareContinuousFaceMesh, so updates rebuild the whole mesh instead of moving
    /// existing vertices.
    /// </summary>
    private void GenerateProjectionAwareContinuousCombinedFaceMeshFromPolygons(Vector3[] projectedVertices, string meshNamePrefix)
    {
        Vector3[] vertsArray;
        int[] trianglesArray;
        Color[] colorArray;
        int[] sourceIndicesArray;
        int[] faceIndicesArray;
        // Phase 0 gives the starting colours; per-frame rebuilds pass a time-based phase.
        BuildProjectionAwareContinuousCombinedFaceBuffers(projectedVertices, 0f, out vertsArray, out trianglesArray, out colorArray, out sourceIndicesArray, out faceIndicesArray);

        // An empty build leaves no surface and leaves both usage flags unset.
        if (trianglesArray.Length < 3 || vertsArray.Length < 3)
        {
            return;
        }

        var surfaceObject = new GameObject("ContinuousSurface");
        surfaceObject.transform.SetParent(transform, false);
        surfaceObject.AddComponent<VisualOverrideExempt>().reason = "Projection-aware combined continuous face surface";

        var meshFilter = surfaceObject.AddComponent<MeshFilter>();
        var meshRenderer = surfaceObject.AddComponent<MeshRenderer>();
        var combinedMesh = new Mesh
        {
            name = meshNamePrefix + "_ProjectionAwareCombinedSurface"
        };

        combinedMesh.MarkDynamic();
        if (vertsArray.Length > 65535)
        {
            combinedMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }

        combinedMesh.vertices = vertsArray;
        combinedMesh.triangles = trianglesArray;
        combinedMesh.colors = colorArray;
        combinedMesh.RecalculateNormals();
        combinedMesh.RecalculateBounds();

        meshFilter.sharedMesh = combinedMesh;

        Material material = CreateFaceMaterial(Color.white);
        ConfigureCombinedFaceMaterial(material);
        meshRenderer.sharedMaterial = material;

        faceObjects.Add(surfaceObject);
        faceMeshes.Add(combinedMesh);
        faceVertexBuffers.Add(vertsArray);
        faceColorBuffers.Add(colorArray);
        runtimeFaceMaterials.Add(material);
        // The per-vertex link arrays are stored with the mesh; the projection-aware update path
        // replaces them on each rebuild.
        combinedFaceVertexSourceIndices = sourceIndicesArray;
        combinedFaceVertexFaceIndices = faceIndicesArray;
        usingCombinedFaceMesh = true;
        usingProjectionAwareContinuousFaceMesh = true;
    }

    /// <summary>
    /// Discrete panels: every face gets its own copies of its vertices. RecalculateNormals
    /// therefore cannot average across faces, and each panel shades flat. Each copy records its
    /// source vertex and face so updates can move it.
    /// </summary>
    private void GenerateDiscreteCombinedFaceMeshFromPolygons(Vector3[] projectedVertices, string meshNamePrefix)
    {
        // Decided once before the loop, since it depends only on proceduralShape.
        var useCentroidFan = ShouldUseCentroidFaceTriangulation();
        var combinedTriangles = new List<int>(facePolygons.Count * 6);
        var combinedVertices = new List<Vector3>(facePolygons.Count * 4);
        var sourceIndicesList = new List<int>(facePolygons.Count * 4);
        var faceIndicesList = new List<int>(facePolygons.Count * 4);
        var uvList = new List<Vector2>(facePolygons.Count * 4);
        var colorList = new List<Color>(facePolygons.Count * 4);

        for (int faceIndex = 0; faceIndex < facePolygons.Count; faceIndex++)
        {
            int[] polygon = facePolygons[faceIndex];
            if (polygon == null || polygon.Length < 3)
            {
                continue;
            }

            // firstLocalVertex marks where this face's vertices start in the combined lists; every
            // triangle index for this face is an offset from it.
            int firstLocalVertex = combinedVertices.Count;
            Vector3 centroid = Vector3.zero;
            int validVertexCount = 0;

            for (int local = 0; local < polygon.Length; local++)
            {
                int sourceIndex = polygon[local];
                // Invalid indices are dropped from the panel instead of rejecting the whole face,
                // so the panel is built from the remaining vertices in their original order.
                if (!IsValidProjectedVertexIndex(sourceIndex, projectedVertices.Length))
                {
                    continue;
                }

                Vector3 projectedVertex = projectedVertices[sourceIndex];
                combinedVertices.Add(projectedVertex);
                sourceIndicesList.Add(sourceIndex);
                faceIndicesList.Add(faceIndex);
                // Placeholder that keeps uvList the same length as combinedVertices; real UVs
                // overwrite it once the face is complete.
                uvList.Add(Vector2.zero);
                colorList.Add(animatePsychedelicFaces
                    ? EvaluateFaceVertexColor(faceIndex, sourceIndex, 0f)
                    : Color.white);
                centroid += projectedVertex;
                validVertexCount++;
            }

            int localVertexCount = combinedVertices.Count - firstLocalVertex;
            // A face needs at least three valid vertices to form a triangle.
            if (localVertexCount < 3)
            {
                continue;
            }

            // BuildPanelUvs sees only this face's slice, and its results overwrite the
            // placeholders at the same offsets.
            Vector2[] panelUvs = BuildPanelUvs(combinedVertices, firstLocalVertex, localVertexCount);
            for (int i = 0; i < panelUvs.Length; i++)
            {
                uvList[firstLocalVertex + i] = panelUvs[i];
            }

            // Centroid fan: an extra vertex at the average position gets source index -1, which
            // UpdateCombinedFaceMesh reads as "recompute this face's centroid". An n-gon gives n
            // triangles. A square, for example, uses 5 vertices and 4 triangles: (c,0,1), (c,1,2),
            // (c,2,3) and (c,3,0), with the last one wrapping through the modulo.
            if (useCentroidFan)
            {
                // validVertexCount is at least 3 at this point, so Max(1, ...) only guards the
                // division.
                centroid /= Mathf.Max(1, validVertexCount);
                int centroidVertex = combinedVertices.Count;
                combinedVertices.Add(centroid);
                sourceIndicesList.Add(-1);
                faceIndicesList.Add(faceIndex);
                uvList.Add(new Vector2(0.5f, 0.5f));
                colorList.Add(animatePsychedelicFaces
                    ? EvaluateCombinedCentroidFaceColor(faceIndex, 0f)
                    : Color.white);

                for (int a = 0; a < localVertexCount; a++)
                {
                    int b = (a + 1) % localVertexCount;
                    combinedTriangles.Add(centroidVertex);
                    combinedTriangles.Add(firstLocalVertex + a);
                    combinedTriangles.Add(firstLocalVertex + b);
                }
            }
            else
            {
                // Fan each face from its first vertex.
                for (int local = 1; local < localVertexCount - 1; local++)
                {
                    combinedTriangles.Add(firstLocalVertex);
                    combinedTriangles.Add(firstLocalVertex + local);
                    combinedTriangles.Add(firstLocalVertex + local + 1);
                }
            }
        }

        if (combinedTriangles.Count < 3 || combinedVertices.Count < 3)
        {
            return;
        }

        var combinedObject = new GameObject("DiscretePolytopeSurface");
        combinedObject.transform.SetParent(transform, false);
        combinedObject.AddComponent<VisualOverrideExempt>().reason = "Combined discrete polytope face surface";

        var meshFilter = combinedObject.AddComponent<MeshFilter>();
        var meshRenderer = combinedObject.AddComponent<MeshRenderer>();
        var combinedMesh = new Mesh
        {
            name = meshNamePrefix + "_DiscreteCombinedSurface"
        };

        combinedMesh.MarkDynamic();
        if (combinedVertices.Count > 65535)
        {
            combinedMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }

        // The stored buffer is the same array that is assigned to the mesh; UpdateCombinedFaceMesh
        // edits it in place and reassigns it.
        var vertsArray = combinedVertices.ToArray();
        var colorArray = colorList.ToArray();
        combinedMesh.vertices = vertsArray;
        combinedMesh.triangles = combinedTriangles.ToArray();
        combinedMesh.uv = uvList.ToArray();
        combinedMesh.colors = colorArray;
        combinedMesh.RecalculateNormals();
        combinedMesh.RecalculateBounds();

        meshFilter.sharedMesh = combinedMesh;

        Material material = CreateFaceMaterial(Color.white);
        ConfigureCombinedFaceMaterial(material);
        meshRenderer.sharedMaterial = material;

        if (generateFaceColliders && combinedTriangles.Count <= 768)
        {
            var collider = combinedObject.AddComponent<MeshCollider>();
            collider.sharedMesh = combinedMesh;
        }

        faceObjects.Add(combinedObject);
        faceMeshes.Add(combinedMesh);
        faceVertexBuffers.Add(vertsArray);
        faceColorBuffers.Add(colorArray);
        runtimeFaceMaterials.Add(material);
        // These link arrays are index-aligned with vertsArray. Their equal length is what sends
        // UpdateCombinedFaceMesh down its per-vertex remap path.
        combinedFaceVertexSourceIndices = sourceIndicesList.ToArray();
        combinedFaceVertexFaceIndices = faceIndicesList.ToArray();
        usingCombinedFaceMesh = true;
    }

    /// <summary>
    /// Discrete panels are used for every shape without continuous surface colouring, whatever the
    /// smooth-surface settings are.
    /// </summary>
    private bool ShouldUseDiscreteCombinedFaceMesh()
    {
        return !IsContinuousSurfaceColorShape(proceduralShape);
    }

    /// <summary>
    /// Requires the smooth shell setting, continuous colouring, and one of the shape families that
    /// has a dedicated shell builder below.
    /// </summary>
    private bool ShouldUseProjectionAwareContinuousFaceMesh()
    {
        if (!useSmoothShellSurface || !IsContinuousSurfaceColorShape(proceduralShape))
        {
            return false;
        }

        return proceduralShape == Shape4D.Shape4DType.Sphere4D ||
               proceduralShape == Shape4D.Shape4DType.Ball4D ||
               proceduralShape == Shape4D.Shape4DType.Ellipsoid4D ||
               proceduralShape == Shape4D.Shape4DType.Superellipsoid4D ||
               IsDuocylinderFamily(proceduralShape) ||
               proceduralShape == Shape4D.Shape4DType.Torisphere ||
               proceduralShape == Shape4D.Shape4DType.ThreeTorus;
    }

    private bool ShouldUseCentroidFaceTriangulation()
    {
        // These stellated/Grand 120-cell descendants can have concave
        // projected facet boundaries, so they are fanned from a centroid
        // vertex instead of from the first vertex.
        return proceduralShape == Shape4D.Shape4DType.IcosahedralHundredTwentyCell ||
               proceduralShape == Shape4D.Shape4DType.SmallStellatedHundredTwentyCell ||
               proceduralShape == Shape4D.Shape4DType.GreatHundredTwentyCell ||
               proceduralShape == Shape4D.Shape4DType.GrandHundredTwentyCell ||
               proceduralShape == Shape4D.Shape4DType.GreatStellatedHundredTwentyCell ||
               proceduralShape == Shape4D.Shape4DType.GrandStellatedHundredTwentyCell ||
               proceduralShape == Shape4D.Shape4DType.GreatGrandHundredTwentyCell ||
               proceduralShape == Shape4D.Shape4DType.GreatIcosahedralHundredTwentyCell ||
               proceduralShape == Shape4D.Shape4DType.GrandSixHundredCell ||
               proceduralShape == Shape4D.Shape4DType.GreatGrandStellatedHundredTwentyCell;
    }

    /// <summary>
    /// Negative values, including the -1 markers on centroid and shell vertices, fail this check.
    /// </summary>
    private static bool IsValidProjectedVertexIndex(int index, int vertexCount)
    {
        return index >= 0 && index < vertexCount;
    }

    /// <summary>
    /// Switches a face material between an opaque setup and an alpha-blended one. Each shader
    /// property is written only if the shader declares it, so shaders without these properties keep
    /// their own settings. Keywords and render queue are set unconditionally.
    /// </summary>
    private void ConfigureCombinedFaceMaterial(Material material)
    {
        if (material == null)
        {
            return;
        }

        // Opaque only for continuous-colour shapes drawn with a smooth surface option; every
        // discrete polytope panel is blended.
        bool opaqueSurface = (useSmoothContinuousSurface || useSmoothShellSurface) &&
                             IsContinuousSurfaceColorShape(proceduralShape);

        if (material.HasProperty("_ZWrite"))
        {
            material.SetInt("_ZWrite", opaqueSurface ? 1 : 0);
        }

        // UniversalRenderPipeline/Lit interprets _SrcBlend/_DstBlend as
        // Unity blend-factor values.
        if (material.HasProperty("_SrcBlend"))
        {
            // One/Zero simply replaces the framebuffer colour, while SrcAlpha/OneMinusSrcAlpha is
            // standard alpha blending.
            material.SetInt("_SrcBlend", (int)(opaqueSurface
                ? UnityEngine.Rendering.BlendMode.One
                : UnityEngine.Rendering.BlendMode.SrcAlpha));
        }

        if (material.HasProperty("_DstBlend"))
        {
            material.SetInt("_DstBlend", (int)(opaqueSurface
                ? UnityEngine.Rendering.BlendMode.Zero
                : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
        }

        if (material.HasProperty("_Cull"))
        {
            // Render both sides so no side of the embedded solid is culled.
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        }

        // Geometry + 50 = 2050 draws just after ordinary opaque geometry; Transparent - 10 = 2990
        // draws just before default transparent objects.
        if (opaqueSurface)
        {
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry + 50;
        }
        else
        {
            material.EnableKeyword("_ALPHABLEND_ON");
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent - 10;
        }
    }

    /// <summary>
    /// Per-frame vertex update. Combined meshes go to UpdateCombinedFaceMesh; otherwise each face
    /// is a separate mesh whose vertex buffer mirrors its polygon in order.
    /// </summary>
    private void UpdateFaceMeshes(Vector3[] projectedVertices)
    {
        if (projectedVertices == null || projectedVertices.Length == 0 || faceMeshes.Count == 0)
        {
            return;
        }

        if (usingCombinedFaceMesh)
        {
            UpdateCombinedFaceMesh(projectedVertices);
            return;
        }

        bool refreshedFaceColliderMesh = false;

        for (int faceIndex = 0; faceIndex < faceMeshes.Count; faceIndex++)
        {
            Mesh faceMesh = faceMeshes[faceIndex];
            // The lists are matched by position: face i uses facePolygons[i], faceVertexBuffers[i]
            // and faceObjects[i], and a face missing from any of them is skipped.
            if (faceMesh == null || faceIndex >= facePolygons.Count || faceIndex >= faceVertexBuffers.Count)
            {
                continue;
            }

            int[] polygon = facePolygons[faceIndex];
            if (polygon == null || polygon.Length < 3)
            {
                continue;
            }

            Vector3[] localVertices = faceVertexBuffers[faceIndex];
            // A length mismatch means the buffer was built for a different polygon, so the face is
            // left untouched rather than partly written.
            if (localVertices == null || localVertices.Length != polygon.Length)
            {
                continue;
            }

            for (int localIndex = 0; localIndex < polygon.Length; localIndex++)
            {
                localVertices[localIndex] = projectedVertices[polygon[localIndex]];
            }

            // Reassigning the same array is needed because Unity copies vertex data on assignment;
            // editing the array alone does not reach the mesh.
            faceMesh.vertices = localVertices;
            faceMesh.RecalculateNormals();
            faceMesh.RecalculateBounds();

            // Colliders are not rebuilt here. If any updated face owns a MeshCollider, a single
            // pending flag is raised after the loop for the code that reads
            // faceColliderSyncPending.
            if (faceIndex < faceObjects.Count && faceObjects[faceIndex] != null)
            {
                if (faceObjects[faceIndex].TryGetComponent(out MeshCollider _))
                {
                    refreshedFaceColliderMesh = true;
                }
            }
        }

        if (refreshedFaceColliderMesh)
        {
            faceColliderSyncPending = true;
        }
    }

    /// <summary>
    /// Updates the single combined surface in one of three ways, matching how it was built: full
    /// rebuild, per-vertex remap, or whole-array copy.
    /// </summary>
    private void UpdateCombinedFaceMesh(Vector3[] projectedVertices)
    {
        if (faceMeshes.Count == 0 || faceVertexBuffers.Count == 0)
        {
            return;
        }

        Mesh combinedMesh = faceMeshes[0];
        if (combinedMesh == null)
        {
            return;
        }

        // Projection-aware shells can change their vertex and triangle counts between frames, so
        // every buffer is rebuilt and stored rather than edited.
        if (usingProjectionAwareContinuousFaceMesh)
        {
            Vector3[] rebuiltVertices;
            int[] rebuiltTriangles;
            Color[] rebuiltColors;
            int[] rebuiltSourceIndices;
            int[] rebuiltFaceIndices;

            // The colour phase follows unscaled time, so a zero timeScale does not freeze the
            // colours. For example, 10 s at speed 0.5 gives phase 5, while a negative speed is
            // clamped to 0 and holds the phase at 0.
            BuildProjectionAwareContinuousCombinedFaceBuffers(
                projectedVertices,
                Time.unscaledTime * Mathf.Max(0f, psychedelicCycleSpeed),
                out rebuiltVertices,
                out rebuiltTriangles,
                out rebuiltColors,
                out rebuiltSourceIndices,
                out rebuiltFaceIndices);

            // A failed rebuild keeps the previous frame's mesh and buffers.
            if (rebuiltTriangles.Length < 3 || rebuiltVertices.Length < 3)
            {
                return;
            }

            // Stored so that faceVertexBuffers[0] and faceColorBuffers[0] stay in step with the
            // mesh contents.
            faceVertexBuffers[0] = rebuiltVertices;
            faceColorBuffers[0] = rebuiltColors;
            combinedFaceVertexSourceIndices = rebuiltSourceIndices;
            combinedFaceVertexFaceIndices = rebuiltFaceIndices;

            // Clearing first drops the old triangles. Otherwise Unity would reject new vertex
            // arrays shorter than the highest index those triangles still reference.
            combinedMesh.Clear();
            if (rebuiltVertices.Length > 65535)
            {
                combinedMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }

            combinedMesh.vertices = rebuiltVertices;
            combinedMesh.triangles = rebuiltTriangles;
            combinedMesh.colors = rebuiltColors;
            combinedMesh.RecalculateNormals();
            combinedMesh.RecalculateBounds();
            return;
        }

        Vector3[] combinedVertices = faceVertexBuffers[0];
        if (combinedVertices == null)
        {
            return;
        }

        // Remap path, taken by the discrete mesh, whose link arrays match the vertex count.
        if (combinedFaceVertexSourceIndices != null &&
            combinedFaceVertexSourceIndices.Length == combinedVertices.Length)
        {
            // Each facet keeps its own copies of shared 4D vertices, so the
            // copies are updated individually rather than merged.
            for (int i = 0; i < combinedVertices.Length; i++)
            {
                int projectedIndex = combinedFaceVertexSourceIndices[i];
                if (IsValidProjectedVertexIndex(projectedIndex, projectedVertices.Length))
                {
                    combinedVertices[i] = projectedVertices[projectedIndex];
                }
                else if (projectedIndex < 0 &&
                         combinedFaceVertexFaceIndices != null &&
                         i < combinedFaceVertexFaceIndices.Length)
                {
                    // Source -1 marks a centroid vertex, so its position is recomputed from its
                    // face's current projected vertices. A non-negative out-of-range index leaves
                    // that vertex at its last position.
                    combinedVertices[i] = EvaluateFaceCentroidProjected(
                        combinedFaceVertexFaceIndices[i],
                        projectedVertices);
                }
            }
        }
        else if (combinedVertices.Length == projectedVertices.Length)
        {
            // Shared-vertex mesh: its link arrays are empty, so it lands here and copies the
            // projected array wholesale.
            System.Array.Copy(projectedVertices, combinedVertices, projectedVertices.Length);
        }
        else
        {
            // Any other length mismatch means the stored topology no longer fits the projection,
            // so the mesh is left unchanged.
            return;
        }

        combinedMesh.vertices = combinedVertices;
        combinedMesh.RecalculateNormals();
        combinedMesh.RecalculateBounds();

        // Only surfaces carrying a MeshCollider request a collider sync; projection-aware shells
        // return earlier and never get one.
        if (faceObjects.Count > 0 && faceObjects[0] != null)
        {
            if (faceObjects[0].TryGetComponent(out MeshCollider _))
            {
                faceColliderSyncPending = true;
            }
        }
    }

    /// <summary>
    /// Tries the dedicated builders in a fixed order and returns the first one that succeeds. Each
    /// builder checks proceduralShape itself and returns false with empty outputs when the shape is
    /// not its own. The voxel shell comes next, and visible shell triangles are the last resort.
    /// </summary>
    private void BuildProjectionAwareContinuousCombinedFaceBuffers(
        Vector3[] projectedVertices,
        float colorPhase,
        out Vector3[] verticesArray,
        out int[] trianglesArray,
        out Color[] colorArray,
        out int[] sourceIndicesArray,
        out int[] faceIndicesArray)
    {
        // Sphere-family shapes get a dedicated shell fitted to the projected
        // ellipsoid; the other smooth families follow.
        if (TryBuildDedicatedSphereFamilyShellMeshBuffers(
                projectedVertices,
                colorPhase,
                out verticesArray,
                out trianglesArray,
                out colorArray,
                out sourceIndicesArray,
                out faceIndicesArray))
        {
            return;
        }

        if (TryBuildDedicatedDuocylinderFamilyShellMeshBuffers(
                projectedVertices,
                colorPhase,
                out verticesArray,
                out trianglesArray,
                out colorArray,
                out sourceIndicesArray,
                out faceIndicesArray))
        {
            return;
        }

        if (TryBuildDedicatedTorisphereShellMeshBuffers(
                projectedVertices,
                colorPhase,
                out verticesArray,
                out trianglesArray,
                out colorArray,
                out sourceIndicesArray,
                out faceIndicesArray))
        {
            return;
        }

        if (TryBuildDedicatedThreeTorusShellMeshBuffers(
                projectedVertices,
                colorPhase,
                out verticesArray,
                out trianglesArray,
                out colorArray,
                out sourceIndicesArray,
                out faceIndicesArray))
        {
            return;
        }

        // The voxel builder takes no colour phase.
        if (TryBuildVoxelShellMeshBuffers(
                projectedVertices,
                out verticesArray,
                out trianglesArray,
                out colorArray,
                out sourceIndicesArray,
                out faceIndicesArray))
        {
            return;
        }

        var combinedVertices = new List<Vector3>(facePolygons.Count * 6);
        var combinedTriangles = new List<int>(facePolygons.Count * 6);
        var colorList = new List<Color>(facePolygons.Count * 6);
        var sourceIndicesList = new List<int>(facePolygons.Count * 6);
        var faceIndicesList = new List<int>(facePolygons.Count * 6);

        // Fallback: every visible candidate triangle gets three fresh vertices, so the index
        // buffer simply counts upward. For example, two candidates give six vertices and the
        // indices [0,1,2,3,4,5].
        List<ShellTriangleCandidate> visibleTriangles = BuildVisibleShellTriangles(projectedVertices);

        for (int triangleIndex = 0; triangleIndex < visibleTriangles.Count; triangleIndex++)
        {
            ShellTriangleCandidate candidate = visibleTriangles[triangleIndex];
            int firstLocalVertex = combinedVertices.Count;

            AddShellTriangleVertex(candidate.faceIndex, candidate.sourceA, candidate.localA, colorPhase, combinedVertices, sourceIndicesList, faceIndicesList, colorList);
            AddShellTriangleVertex(candidate.faceIndex, candidate.sourceB, candidate.localB, colorPhase, combinedVertices, sourceIndicesList, faceIndicesList, colorList);
            AddShellTriangleVertex(candidate.faceIndex, candidate.sourceC, candidate.localC, colorPhase, combinedVertices, sourceIndicesList, faceIndicesList, colorList);

            combinedTriangles.Add(firstLocalVertex);
            combinedTriangles.Add(firstLocalVertex + 1);
            combinedTriangles.Add(firstLocalVertex + 2);
        }

        verticesArray = combinedVertices.ToArray();
        trianglesArray = combinedTriangles.ToArray();
        colorArray = colorList.ToArray();
        sourceIndicesArray = sourceIndicesList.ToArray();
        faceIndicesArray = faceIndicesList.ToArray();
    }

    /// <summary>
    /// Replaces the projected point cloud with a UV sphere laid along a fitted ellipsoid's axes. It
    /// needs at least 12 projected vertices and a successful fit, and the grid is fixed at 26 rings
    /// by 52 sectors.
    /// </summary>
    private bool TryBuildDedicatedSphereFamilyShellMeshBuffers(
        Vector3[] projectedVertices,
        float colorPhase,
        out Vector3[] verticesArray,
        out int[] trianglesArray,
        out Color[] colorArray,
        out int[] sourceIndicesArray,
        out int[] faceIndicesArray)
    {
        // Outputs are set to empty first, so a false return still leaves the caller holding valid
        // empty arrays.
        verticesArray = System.Array.Empty<Vector3>();
        trianglesArray = System.Array.Empty<int>();
        colorArray = System.Array.Empty<Color>();
        sourceIndicesArray = System.Array.Empty<int>();
        faceIndicesArray = System.Array.Empty<int>();

        bool sphereFamily =
            useSmoothShellSurface &&
            (proceduralShape == Shape4D.Shape4DType.Sphere4D ||
             proceduralShape == Shape4D.Shape4DType.Ball4D ||
             proceduralShape == Shape4D.Shape4DType.Ellipsoid4D ||
             proceduralShape == Shape4D.Shape4DType.Superellipsoid4D);

        if (!sphereFamily || projectedVertices == null || projectedVertices.Length < 12)
        {
            return false;
        }

        Vector3 centre;
        Vector3 axisX;
        Vector3 axisY;
        Vector3 axisZ;
        Vector3 radii3D;
        if (!TryFitProjectedEllipsoid(projectedVertices, out centre, out axisX, out axisY, out axisZ, out radii3D))
        {
            return false;
        }

        // Spheres and balls use the mean fitted radius on all three axes.
        if (proceduralShape == Shape4D.Shape4DType.Sphere4D ||
            proceduralShape == Shape4D.Shape4DType.Ball4D)
        {
            // For example, fitted radii (1.0, 1.2, 1.1) become 1.1 on every axis.
            float radius = (radii3D.x + radii3D.y + radii3D.z) / 3f;
            radii3D = Vector3.one * radius;
        }

        const int latSegments = 26;
        const int lonSegments = 52;
        // 27 × 53 = 1431 vertices, because both end rows and both end columns are included. The
        // column at psi 0 duplicates the one at 2π, and every vertex of the first and last ring
        // sits on a pole.
        int vertexCountLocal = (latSegments + 1) * (lonSegments + 1);
        verticesArray = new Vector3[vertexCountLocal];
        colorArray = new Color[vertexCountLocal];
        sourceIndicesArray = new int[vertexCountLocal];
        faceIndicesArray = new int[vertexCountLocal];

        for (int ring = 0; ring <= latSegments; ring++)
        {
            float v = ring / (float)latSegments;
            // phi runs from 0 to π, from the +axisY pole to the -axisY pole; psi goes around axisY
            // in the plane of axisX and axisZ.
            float phi = Mathf.PI * v;
            float sinPhi = Mathf.Sin(phi);
            float cosPhi = Mathf.Cos(phi);

            for (int sector = 0; sector <= lonSegments; sector++)
            {
                float u = sector / (float)lonSegments;
                float psi = Mathf.PI * 2f * u;
                float cosPsi = Mathf.Cos(psi);
                float sinPsi = Mathf.Sin(psi);

                Vector3 offset =
                    axisX * (radii3D.x * sinPhi * cosPsi) +
                    axisY * (radii3D.y * cosPhi) +
                    axisZ * (radii3D.z * sinPhi * sinPsi);

                int vertexIndex = ring * (lonSegments + 1) + sector;
                verticesArray[vertexIndex] = centre + offset;
                // -1 in both link arrays: shell vertices belong to no source vertex and no face.
                sourceIndicesArray[vertexIndex] = -1;
                faceIndicesArray[vertexIndex] = -1;
                // Colour depends only on the grid position (u, v) and the phase, not on the 4D
                // data.
                colorArray[vertexIndex] = animatePsychedelicFaces
                    ? EvaluateShellSurfaceColor(u, v, colorPhase)
                    : Color.white;
            }
        }

        // Each grid quad is split into two triangles, giving 26 × 52 × 6 = 8112 indices (2704
        // triangles). Triangles touching the poles are degenerate because each pole row collapses
        // to one point.
        var combinedTriangles = new int[latSegments * lonSegments * 6];
        int at = 0;
        // Each ring holds 53 vertices, so the next ring starts 53 indices later.
        int strideLocal = lonSegments + 1;
        for (int ring = 0; ring < latSegments; ring++)
        {
            int a = ring * strideLocal;
            int b = (ring + 1) * strideLocal;
            for (int sector = 0; sector < lonSegments; sector++)
            {
                int v00 = a + sector;
                int v10 = a + sector + 1;
                int v01 = b + sector;
                int v11 = b + sector + 1;

                combinedTriangles[at++] = v00;
                combinedTriangles[at++] = v01;
                combinedTriangles[at++] = v11;

                combinedTriangles[at++] = v00;
                combinedTriangles[at++] = v11;
                combinedTriangles[at++] = v10;
            }
        }

        trianglesArray = combinedTriangles;
        return true;
    }

    /// <summary>
    /// Builds the duocylinder family as a projected torus. Both segment counts adapt between 44 and
    /// 96, with 72 used when there is no 4D data.
    /// </summary>
    private bool TryBuildDedicatedDuocylinderFamilyShellMeshBuffers(
        Vector3[] projectedVertices,
        float colorPhase,
        out Vector3[] verticesArray,
        out int[] trianglesArray,
        out Color[] colorArray,
        out int[] sourceIndicesArray,
        out int[] faceIndicesArray)
    {
        verticesArray = System.Array.Empty<Vector3>();
        trianglesArray = System.Array.Empty<int>();
        colorArray = System.Array.Empty<Color>();
        sourceIndicesArray = System.Array.Empty<int>();
        faceIndicesArray = System.Array.Empty<int>();

        if (!useSmoothShellSurface || !IsDuocylinderFamily(proceduralShape))
        {
            return false;
        }

        int torusSegmentCount = ResolveSmoothShellSegmentCount(44, 96, 72);
        int tubeSegmentCount = ResolveSmoothShellSegmentCount(44, 96, 72);

        // Build the duocylinder family as a projected torus surface with
        // per-variant proportions, padding and braiding.
        float torusMinorFraction = proceduralShape == Shape4D.Shape4DType.SuperDuocylinder ? 0.48f : 0.54f;
        // SuperDuocylinder uses 0.48 and 0.68 for both tube multipliers; other variants use 0.54
        // and 1. BraidedDuocylinder adds ShellVoxelPadding, a 0.14 twist and the braided-only
        // arguments 3, 5 and 0.28, all of which are zero for the other variants.
        float tubeRadiusMultiplier = proceduralShape == Shape4D.Shape4DType.SuperDuocylinder ? 0.68f : 1f;
        float torusPadding = proceduralShape == Shape4D.Shape4DType.BraidedDuocylinder ? ShellVoxelPadding : 0f;
        float twistAmplitude = proceduralShape == Shape4D.Shape4DType.BraidedDuocylinder ? 0.14f : 0f;

        return TryBuildProjectedTorusShellMeshBuffers(
            projectedVertices,
            torusSegmentCount,
            tubeSegmentCount,
            torusMinorFraction,
            tubeRadiusMultiplier,
            tubeRadiusMultiplier,
            torusPadding,
            proceduralShape == Shape4D.Shape4DType.BraidedDuocylinder ? 3 : 0,
            twistAmplitude,
            proceduralShape == Shape4D.Shape4DType.BraidedDuocylinder ? 5 : 0,
            proceduralShape == Shape4D.Shape4DType.BraidedDuocylinder ? 0.28f : 0f,
            colorPhase,
            out verticesArray,
            out trianglesArray,
            out colorArray,
            out sourceIndicesArray,
            out faceIndicesArray);
    }

    /// <summary>
    /// Builds the torisphere as a projected torus. The ring count adapts between 48 and 96. The
    /// tube count runs from ShellVoxelResolution up to 56 with a fallback of 40; if
    /// ShellVoxelResolution exceeds 56, the maximum is raised to match it and the count is fixed
    /// there.
    /// </summary>
    private bool TryBuildDedicatedTorisphereShellMeshBuffers(
        Vector3[] projectedVertices,
        float colorPhase,
        out Vector3[] verticesArray,
        out int[] trianglesArray,
        out Color[] colorArray,
        out int[] sourceIndicesArray,
        out int[] faceIndicesArray)
    {
        verticesArray = System.Array.Empty<Vector3>();
        trianglesArray = System.Array.Empty<int>();
        colorArray = System.Array.Empty<Color>();
        sourceIndicesArray = System.Array.Empty<int>();
        faceIndicesArray = System.Array.Empty<int>();

        if (!useSmoothShellSurface || proceduralShape != Shape4D.Shape4DType.Torisphere)
        {
            return false;
        }

        int torusSegmentCount = ResolveSmoothShellSegmentCount(48, 96, 72);
        int tubeSegmentCount = ResolveSmoothShellSegmentCount(ShellVoxelResolution, 56, 40);

        // The torisphere is built as a plain projected torus surface
        // without padding or twist.
        return TryBuildProjectedTorusShellMeshBuffers(
            projectedVertices,
            torusSegmentCount,
            tubeSegmentCount,
            1.08f, 1f, 1f,
            0f,
            0, 0f, 0, 0f,
            colorPhase,
            out verticesArray,
            out trianglesArray,
            out colorArray,
            out sourceIndicesArray,
            out faceIndicesArray);
    }

    private bool TryBuildDedicatedThreeTorusShellMeshBuffers(
        Vector3[] projectedVertices,
        float colorPhase,
        out Vector3[] verticesArray,
        out int[] trianglesArray,
        out Color[] colorArray,
        out int[] sourceIndicesArray,
        out int[] faceIndicesArray)
    {
        verticesArray = System.Array.Empty<Vector3>();
        trianglesArray = System.Array.Empty<int>();
        colorArray = System.Array.Empty<Color>();
        sourceIndicesArray = System.Array.Empty<int>();
        faceIndicesArray = System.Array.Empty<int>();

        // The three-torus is built directly as a projected torus surface,
        // bypassing BuildVisibleShellTriangles.
        if (!useSmoothShellSurface || proceduralShape != Shape4D.Shape4DType.ThreeTorus)
        {
            return false;
        }

        // Uses the same segment ranges as the torisphere.
        int azimuthalSegments = ResolveSmoothShellSegmentCount(48, 96, 72);
        int meridionalSegments = ResolveSmoothShellSegmentCount(ShellVoxelResolution, 56, 40);

        // Unlike the torisphere, this call passes a nonzero padding, unequal tube multipliers
        // (0.92 and 1.08) and two nonzero argument pairs, (3, 0.11) and (3, 0.18).
        return TryBuildProjectedTorusShellMeshBuffers(
            projectedVertices,
            azimuthalSegments,
            meridionalSegments,
            1.02f,
            0.92f,
            1.08f,
            0.045f,
            3, 0.11f,
            3, 0.18f,
            colorPhase,
            out verticesArray,
            out trianglesArray,
            out colorArray,
            out sourceIndicesArray,
            out faceIndicesArray);
    }

    /// <summary>
    /// Scales a mesh segment count with the size of the 4D data, measured as the larger of the
    /// vertex count and the face count.
    /// </summary>
    private int ResolveSmoothShellSegmentCount(int minSegments, int maxSegments, int fallbackSegments)
    {
        // Minimum floored at 4, maximum never below the minimum, and the fallback clamped into
        // that range.
        int minimum = Mathf.Max(4, minSegments);
        int maximum = Mathf.Max(minimum, maxSegments);
        int fallback = Mathf.Clamp(fallbackSegments, minimum, maximum);

        int vertexCountHint = vertices != null ? vertices.Length : 0;
        int faceCountHint = facePolygons != null ? facePolygons.Count : 0;
        int populationHint = Mathf.Max(vertexCountHint, faceCountHint);
        // The fallback is used only when there are neither vertices nor faces.
        if (populationHint <= 0)
        {
            return fallback;
        }

        // Dense 4D descriptors justify a finer polar grid. The interpolation
        // is bounded at both ends.
        float resolutionT = Mathf.InverseLerp(128f, 4096f, populationHint);
        resolutionT = Mathf.SmoothStep(0f, 1f, resolutionT);
        // Example with min 44, max 96 and population 2112: t = (2112 − 128) / 3968 = 0.5,
        // SmoothStep keeps 0.5, and Lerp gives 70. With population 600, t ≈ 0.119 is eased to ≈
        // 0.039, giving 46. A population of 128 or less gives the minimum, and 4096 or more gives
        // the maximum.
        float adaptive = Mathf.Lerp(minimum, maximum, resolutionT);
        return Mathf.Clamp(Mathf.RoundToInt(adaptive), minimum, maximum);
    }
}
