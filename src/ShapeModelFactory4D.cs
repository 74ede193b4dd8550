/*
 * Builds ShapeModel4D instances (4D vertices, edges, faces and sometimes cells) from several kinds
 * of input. Imported 3D meshes are normalized, their edges are derived from their faces, and the
 * result is lifted into a prism, cone or bipyramid; modes 3 to 5 then cut that result with
 * CreatePolytopeSliceModel. Halfspace sets and hull point clouds come from sanitized preset
 * families, and halfspace sets go to ConvexPolytopeGenerator4D. Honeycomb previews chain chunk
 * creation, cropping and cell separation in HoneycombSolver4D. Parametric shapes fill a vertex
 * array through a local index function, then walk the same index grid with wrap-around to emit
 * edges and faces, and finally deduplicate the edges.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Shape4D;

public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Exposes the private point-cloud builder unchanged, so callers get exactly the points a hull
    /// preset would produce after the same sanitizing of index, spread and wStretch.
    /// </summary>
    public static Vector4[] BuildBoundedConvexHullPointCloudForValidation(
        int presetIndex,
        float spread,
        float wStretch)
    {
        return BuildBoundedConvexHullPointCloud(presetIndex, spread, wStretch);
    }

    /// <summary>
    /// Any shape type other than the three custom polyhedral types falls back to the cone label
    /// array instead of failing. BuildCustomPolyhedralBaseMesh throws for those same types instead.
    /// </summary>
    private static string[] GetCustomPolyhedralFamilyLabels(Shape4D.Shape4DType shapeType)
    {
        switch (shapeType)
        {
            case Shape4D.Shape4DType.CustomPolyhedralPrism4D:
                return CustomPolyhedralPrismFamilyLabels;
            case Shape4D.Shape4DType.CustomPolyhedralCone4D:
                return CustomPolyhedralConeFamilyLabels;
            case Shape4D.Shape4DType.CustomPolyhedralSuspension4D:
                return CustomPolyhedralSuspensionFamilyLabels;
            default:
                return CustomPolyhedralConeFamilyLabels;
        }
    }

    /// <summary>
    /// Every branch assigns both out parameters before it leaves. The family index is sanitized
    /// first, so the switches below only ever see the value returned by
    /// SanitizeCustomPolyhedralFamilyIndex. Any shape type outside the three handled cases reaches
    /// the throw.
    /// </summary>
    private static void BuildCustomPolyhedralBaseMesh(
        Shape4D.Shape4DType shapeType,
        int familyIndex,
        out Vector3[] vertices,
        out List<int[]> faces)
    {
        int index = SanitizeCustomPolyhedralFamilyIndex(shapeType, familyIndex);

        switch (shapeType)
        {
            case Shape4D.Shape4DType.CustomPolyhedralPrism4D:
                // For prisms, index 0 gives the tetrahedron, 1 gives the cube, and any other
                // sanitized index gives the dodecahedron result.
                switch (index)
                {
                    case 0:
                        // These are four alternating corners of the ±1 cube, so every pair is 2√2
                        // apart. For example, (1,1,1) to (1,-1,-1) has squared length 0+4+4 = 8.
                        vertices = new[]
                        {
                            new Vector3(1f, 1f, 1f),
                            new Vector3(1f, -1f, -1f),
                            new Vector3(-1f, 1f, -1f),
                            new Vector3(-1f, -1f, 1f)
                        };
                        // Under the right-hand rule, each triple's normal points toward the
                        // origin. For example, face {1,2,3} gives a cross product of (4,4,4),
                        // while its centroid is (-1,-1,-1)/3, and their dot product is -12.
                        faces = new List<int[]>
                        {
                            new[] { 0, 2, 1 },
                            new[] { 0, 1, 3 },
                            new[] { 0, 3, 2 },
                            new[] { 1, 2, 3 }
                        };
                        break;
                    case 1:
                        // Indices 0 to 3 form the z = -1 square and indices 4 to 7 form the z = +1
                        // square. Both squares list corners in the same x,y order, so vertex i and
                        // vertex i+4 lie directly above each other.
                        vertices = new[]
                        {
                            new Vector3(-1f, -1f, -1f),
                            new Vector3(1f, -1f, -1f),
                            new Vector3(1f, 1f, -1f),
                            new Vector3(-1f, 1f, -1f),
                            new Vector3(-1f, -1f, 1f),
                            new Vector3(1f, -1f, 1f),
                            new Vector3(1f, 1f, 1f),
                            new Vector3(-1f, 1f, 1f)
                        };
                        // The quads follow the tetrahedron's winding convention. For example,
                        // bottom face {0,1,2,3} at z = -1 has right-hand normal (2,0,0)×(2,2,0) =
                        // (0,0,4), which points inward.
                        faces = new List<int[]>
                        {
                            new[] { 0, 1, 2, 3 },
                            new[] { 4, 7, 6, 5 },
                            new[] { 0, 4, 5, 1 },
                            new[] { 1, 5, 6, 2 },
                            new[] { 2, 6, 7, 3 },
                            new[] { 3, 7, 4, 0 }
                        };
                        break;
                    default:
                        // The middle out value is discarded; only the vertices and faces feed the
                        // prism.
                        BuildDodecahedronFromIcosahedron(out vertices, out _, out faces);
                        break;
                }

                break;

            case Shape4D.Shape4DType.CustomPolyhedralCone4D:
                // For cones, index 0 gives the same tetrahedron as the prism family, and every
                // other sanitized index gives an icosahedron.
                if (index == 0)
                {
                    vertices = new[]
                    {
                        new Vector3(1f, 1f, 1f),
                        new Vector3(1f, -1f, -1f),
                        new Vector3(-1f, 1f, -1f),
                        new Vector3(-1f, -1f, 1f)
                    };
                    faces = new List<int[]>
                    {
                        new[] { 0, 2, 1 },
                        new[] { 0, 1, 3 },
                        new[] { 0, 3, 2 },
                        new[] { 1, 2, 3 }
                    };
                }
                else
                {
                    // No face list is written out for the icosahedron. Edges join vertex pairs at
                    // the shortest separation, and triangles are then assembled from those edges,
                    // so the faces depend on the vertex layout that CreateIcosahedronVertices
                    // returns.
                    vertices = CreateIcosahedronVertices();
                    List<Vector2Int> edges = BuildShortestDistanceEdges(vertices);
                    faces = BuildTriangleFacesFromEdges(vertices.Length, edges);
                }

                break;

            case Shape4D.Shape4DType.CustomPolyhedralSuspension4D:
                if (index == 0)
                {
                    vertices = new[]
                    {
                        new Vector3(1f, 1f, 1f),
                        new Vector3(1f, -1f, -1f),
                        new Vector3(-1f, 1f, -1f),
                        new Vector3(-1f, -1f, 1f)
                    };
                    faces = new List<int[]>
                    {
                        new[] { 0, 2, 1 },
                        new[] { 0, 1, 3 },
                        new[] { 0, 3, 2 },
                        new[] { 1, 2, 3 }
                    };
                }
                else
                {
                    // For suspensions, any nonzero sanitized index reuses the dodecahedron
                    // construction from the prism family.
                    BuildDodecahedronFromIcosahedron(out vertices, out _, out faces);
                }

                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(shapeType), shapeType, "Unsupported custom polyhedral authoring shape.");
        }
    }

    /// <summary>
    /// The import mesh is rescaled by BuildNormalizedMesh3D using the sanitized target half extent.
    /// Edges are derived from the normalized faces, so the input needs no edge list of its own. The
    /// fixed 1f is passed beside vertices that are already normalized, and the W half length is
    /// sanitized before it reaches CreatePolytopeSliceModel's sibling, CreatePolyhedralPrism.
    /// </summary>
    public static ShapeModel4D CreateMeshPrism4D(
        IReadOnlyList<Vector3> sourceVertices,
        IReadOnlyList<int[]> sourceFaces,
        float targetHalfExtent = 0.86f,
        float halfLengthW = 0.56f)
    {
        BuildNormalizedMesh3D(sourceVertices, sourceFaces, SanitizeCustomImportMeshPrismScale(targetHalfExtent), out Vector3[] normalized, out List<int[]> normalizedFaces);
        List<Vector2Int> edges = BuildEdgesFromFaces(normalizedFaces);
        return CreatePolyhedralPrism(
            normalized,
            edges,
            normalizedFaces,
            1f,
            SanitizeCustomImportMeshPrismHalfLengthW(halfLengthW));
    }

    /// <summary>
    /// Uses sliceW 0 and ribbonThickness 0.08 for the slice modes. Its defaults of 0.86 and 0.56
    /// are also forwarded to the cone and bipyramid modes, whose own direct defaults are 0.82 and
    /// 0.95.
    /// </summary>
    public static ShapeModel4D CreateCustomImportMesh4D(
        int modeIndex,
        IReadOnlyList<Vector3> sourceVertices,
        IReadOnlyList<int[]> sourceFaces,
        float targetHalfExtent = 0.86f,
        float halfLengthW = 0.56f)
    {
        return CreateCustomImportMesh4D(
            modeIndex,
            sourceVertices,
            sourceFaces,
            targetHalfExtent,
            halfLengthW,
            0f,
            0.08f);
    }

    /// <summary>
    /// Mode dispatch after SanitizeCustomImportMeshModeIndex: 1 is the cone, 2 is the bipyramid
    /// (suspension), 3 to 5 slice the prism, cone or bipyramid at sliceW, and any other value
    /// builds the plain prism. Modes 3 to 5 pass the raw scale and length values, which the
    /// builders then sanitize themselves.
    /// </summary>
    public static ShapeModel4D CreateCustomImportMesh4D(
        int modeIndex,
        IReadOnlyList<Vector3> sourceVertices,
        IReadOnlyList<int[]> sourceFaces,
        float targetHalfExtent,
        float halfLengthW,
        float sliceW,
        float ribbonThickness)
    {
        int clampedModeIndex = SanitizeCustomImportMeshModeIndex(modeIndex);
        switch (clampedModeIndex)
        {
            case 1:
                // The cone and bipyramid builders apply the same two sanitizers again to these
                // already-sanitized values.
                return CreateConeOverMesh4D(
                    sourceVertices,
                    sourceFaces,
                    SanitizeCustomImportMeshPrismScale(targetHalfExtent),
                    SanitizeCustomImportMeshPrismHalfLengthW(halfLengthW));
            case 2:
                return CreateBipyramidOverMesh4D(
                    sourceVertices,
                    sourceFaces,
                    SanitizeCustomImportMeshPrismScale(targetHalfExtent),
                    SanitizeCustomImportMeshPrismHalfLengthW(halfLengthW));
            case 3:
                return CreatePolytopeSliceModel(
                    CreateMeshPrism4D(sourceVertices, sourceFaces, targetHalfExtent, halfLengthW),
                    sliceW,
                    ribbonThickness);
            case 4:
                return CreatePolytopeSliceModel(
                    CreateConeOverMesh4D(sourceVertices, sourceFaces, targetHalfExtent, halfLengthW),
                    sliceW,
                    ribbonThickness);
            case 5:
                return CreatePolytopeSliceModel(
                    CreateBipyramidOverMesh4D(sourceVertices, sourceFaces, targetHalfExtent, halfLengthW),
                    sliceW,
                    ribbonThickness);
            default:
                return CreateMeshPrism4D(sourceVertices, sourceFaces, targetHalfExtent, halfLengthW);
        }
    }

    public static ShapeModel4D CreateConeOverMesh4D(
        IReadOnlyList<Vector3> sourceVertices,
        IReadOnlyList<int[]> sourceFaces,
        float targetHalfExtent = 0.82f,
        float halfLengthW = 0.95f)
    {
        BuildNormalizedMesh3D(sourceVertices, sourceFaces, SanitizeCustomImportMeshPrismScale(targetHalfExtent), out Vector3[] normalized, out List<int[]> normalizedFaces);
        List<Vector2Int> edges = BuildEdgesFromFaces(normalizedFaces);
        return CreateConeOverPolyhedron(
            normalized,
            edges,
            normalizedFaces,
            1f,
            SanitizeCustomImportMeshPrismHalfLengthW(halfLengthW));
    }

    public static ShapeModel4D CreateBipyramidOverMesh4D(
        IReadOnlyList<Vector3> sourceVertices,
        IReadOnlyList<int[]> sourceFaces,
        float targetHalfExtent = 0.82f,
        float halfLengthW = 0.95f)
    {
        BuildNormalizedMesh3D(sourceVertices, sourceFaces, SanitizeCustomImportMeshPrismScale(targetHalfExtent), out Vector3[] normalized, out List<int[]> normalizedFaces);
        List<Vector2Int> edges = BuildEdgesFromFaces(normalizedFaces);
        return CreateSuspensionOverPolyhedron(
            normalized,
            edges,
            normalizedFaces,
            1f,
            SanitizeCustomImportMeshPrismHalfLengthW(halfLengthW));
    }

    public static ShapeModel4D CreateHalfspaceIntersection4D(float scale = 1f)
    {
        // Selects family 0 with offset 1 and no skew, which gives the eight axis-aligned
        // halfspaces from BuildBoundedHalfspaceAuthoringSet with untouched normals.
        return CreateCustomHalfspaceIntersection4D(0, 1f, 0f, scale);
    }

    public static ShapeModel4D CreateHalfspaceIntersection4D(IReadOnlyList<Halfspace4D> halfspaces, float scale = 1f)
    {
        // The 0.0001 value is passed through as the tolerance argument to the generator.
        return ConvexPolytopeGenerator4D.CreateHalfspaceIntersection(halfspaces, scale, 0.0001f);
    }

    public static ShapeModel4D CreateCustomHalfspaceIntersection4D(int familyIndex, float offset, float skew, float scale = 1f)
    {
        // The family, offset and skew are sanitized inside the set builder, so out-of-range
        // authoring values never reach the generator unsanitized.
        return CreateHalfspaceIntersection4D(BuildBoundedHalfspaceAuthoringSet(familyIndex, offset, skew), scale);
    }

    public static Halfspace4D[] BuildBoundedHalfspaceAuthoringSetForValidation(int familyIndex, float offset, float skew)
    {
        return BuildBoundedHalfspaceAuthoringSet(familyIndex, offset, skew);
    }

    /// <summary>
    /// Takes the first count entries of BoundedZonotopeBaseGenerators, so the sanitized count must
    /// not exceed that table's length. The xyz and w components are scaled by spread, and w also
    /// gets a shear that grows linearly with the index, measured from the middle index. For
    /// example, with count 4 the center is 1.5, the offsets are -1.5, -0.5, 0.5 and 1.5, and the
    /// added w values sum to zero.
    /// </summary>
    private static Vector4[] BuildBoundedZonotopeGenerators(int generatorCount, float spread, float wShear)
    {
        int count = SanitizeZonotopeGeneratorCount(generatorCount);
        float boundedSpread = SanitizeZonotopeSpread(spread);
        float boundedShear = SanitizeZonotopeWShear(wShear);
        float center = (count - 1) * 0.5f;
        var generators = new Vector4[count];
        for (int i = 0; i < count; i++)
        {
            Vector4 baseGenerator = BoundedZonotopeBaseGenerators[i];
            float shearOffset = i - center;
            generators[i] = new Vector4(
                baseGenerator.x * boundedSpread,
                baseGenerator.y * boundedSpread,
                baseGenerator.z * boundedSpread,
                baseGenerator.w * boundedSpread + boundedShear * shearOffset);
        }

        return generators;
    }

    /// <summary>
    /// Every halfspace shares the same sanitized offset. Normals pass through TransformNormal but
    /// are not renormalized here, so skew changes their lengths as well as their directions.
    /// </summary>
    private static Halfspace4D[] BuildBoundedHalfspaceAuthoringSet(int familyIndex, float offset, float skew)
    {
        int boundedFamilyIndex = SanitizeHalfspaceFamilyIndex(familyIndex);
        float boundedOffset = SanitizeHalfspaceOffset(offset);
        float boundedSkew = SanitizeHalfspaceSkew(skew);

        // This is a fixed linear mixing scaled by skew, and it is the identity when skew is 0. For
        // example, with skew 0.5, (1,0,0,0) becomes (1, 0.05, -0.07, 0.075).
        Vector4 TransformNormal(Vector4 value)
        {
            return new Vector4(
                value.x + boundedSkew * (0.18f * value.y - 0.12f * value.w),
                value.y + boundedSkew * (0.16f * value.z + 0.1f * value.x),
                value.z + boundedSkew * (-0.14f * value.x + 0.12f * value.w),
                value.w + boundedSkew * (0.15f * value.x - 0.11f * value.y));
        }

        // Family 1 uses all 16 sign combinations of (±1,±1,±1,±1). The loop runs w fastest and x
        // slowest, so the first entry is (-1,-1,-1,-1) and the last is (1,1,1,1).
        if (boundedFamilyIndex == 1)
        {
            var diagonalNormals = new List<Halfspace4D>(16);
            for (int xSign = -1; xSign <= 1; xSign += 2)
            {
                for (int ySign = -1; ySign <= 1; ySign += 2)
                {
                    for (int zSign = -1; zSign <= 1; zSign += 2)
                    {
                        for (int wSign = -1; wSign <= 1; wSign += 2)
                        {
                            diagonalNormals.Add(
                                new Halfspace4D(
                                    TransformNormal(new Vector4(xSign, ySign, zSign, wSign)),
                                    boundedOffset));
                        }
                    }
                }
            }

            return diagonalNormals.ToArray();
        }

        // Any other sanitized family gives eight halfspaces, one for each signed coordinate axis,
        // in the order +x, -x, +y, -y, +z, -z, +w, -w.
        return new[]
        {
            new Halfspace4D(TransformNormal(new Vector4(1f, 0f, 0f, 0f)), boundedOffset),
            new Halfspace4D(TransformNormal(new Vector4(-1f, 0f, 0f, 0f)), boundedOffset),
            new Halfspace4D(TransformNormal(new Vector4(0f, 1f, 0f, 0f)), boundedOffset),
            new Halfspace4D(TransformNormal(new Vector4(0f, -1f, 0f, 0f)), boundedOffset),
            new Halfspace4D(TransformNormal(new Vector4(0f, 0f, 1f, 0f)), boundedOffset),
            new Halfspace4D(TransformNormal(new Vector4(0f, 0f, -1f, 0f)), boundedOffset),
            new Halfspace4D(TransformNormal(new Vector4(0f, 0f, 0f, 1f)), boundedOffset),
            new Halfspace4D(TransformNormal(new Vector4(0f, 0f, 0f, -1f)), boundedOffset)
        };
    }

    /// <summary>
    /// Chooses one of three fixed point sets and scales x, y and z by the sanitized spread and w by
    /// the sanitized wStretch. Presets 0 and 1 return exact coordinates; every other index returns
    /// the ten-point general cloud.
    /// </summary>
    private static Vector4[] BuildBoundedConvexHullPointCloud(int presetIndex, float spread, float wStretch)
    {
        int boundedPresetIndex = SanitizeConvexHullPresetIndex(presetIndex);
        float boundedSpread = SanitizeConvexHullSpread(spread);
        float boundedWStretch = SanitizeConvexHullWStretch(wStretch);

        Vector4 Transform(Vector4 value)
        {
            return new Vector4(
                value.x * boundedSpread,
                value.y * boundedSpread,
                value.z * boundedSpread,
                value.w * boundedWStretch);
        }

        if (boundedPresetIndex == 0)
        {
            // The xyz parts of the four base points sum to zero, and 4 × -0.4472136 + 1.7888544 =
            // 0, so the cloud's centroid is the origin. With spread and wStretch both 1, the apex
            // is √(3 + 2.236068²) = √8 = 2√2 from each base point, which matches the base edge
            // length.
            var tetrahedronCloud = new[]
            {
                Transform(new Vector4(1f, 1f, 1f, -0.4472136f)),
                Transform(new Vector4(1f, -1f, -1f, -0.4472136f)),
                Transform(new Vector4(-1f, 1f, -1f, -0.4472136f)),
                Transform(new Vector4(-1f, -1f, 1f, -0.4472136f)),
                Transform(new Vector4(0f, 0f, 0f, 1.7888544f))
            };
            return tetrahedronCloud;
        }
        if (boundedPresetIndex == 1)
        {
            // There are two points on each signed axis at unit distance, eight points in all,
            // stretched per axis by Transform.
            var edgeAxisCloud = new[]
            {
                Transform(new Vector4(1f, 0f, 0f, 0f)),
                Transform(new Vector4(-1f, 0f, 0f, 0f)),
                Transform(new Vector4(0f, 1f, 0f, 0f)),
                Transform(new Vector4(0f, -1f, 0f, 0f)),
                Transform(new Vector4(0f, 0f, 1f, 0f)),
                Transform(new Vector4(0f, 0f, -1f, 0f)),
                Transform(new Vector4(0f, 0f, 0f, 1f)),
                Transform(new Vector4(0f, 0f, 0f, -1f))
            };
            return edgeAxisCloud;
        }

        // Each literal is passed through ConvexPolytopeGenerator4D.Unit4ForValidation before
        // Transform, so the spread and stretch apply to that call's output and not to the raw
        // numbers.
        var generalChainPointCloud = new[]
        {
            Transform(ConvexPolytopeGenerator4D.Unit4ForValidation(new Vector4(1.08f, 0.17f, -0.31f, 0.44f))),
            Transform(ConvexPolytopeGenerator4D.Unit4ForValidation(new Vector4(-0.93f, -0.28f, 0.41f, -0.32f))),
            Transform(ConvexPolytopeGenerator4D.Unit4ForValidation(new Vector4(0.22f, 1.12f, 0.25f, -0.47f))),
            Transform(ConvexPolytopeGenerator4D.Unit4ForValidation(new Vector4(-0.35f, -0.98f, -0.26f, 0.38f))),
            Transform(ConvexPolytopeGenerator4D.Unit4ForValidation(new Vector4(0.19f, -0.42f, 1.03f, 0.31f))),
            Transform(ConvexPolytopeGenerator4D.Unit4ForValidation(new Vector4(-0.27f, 0.33f, -1.08f, -0.36f))),
            Transform(ConvexPolytopeGenerator4D.Unit4ForValidation(new Vector4(0.48f, 0.22f, -0.18f, 1.04f))),
            Transform(ConvexPolytopeGenerator4D.Unit4ForValidation(new Vector4(-0.18f, -0.52f, 0.27f, -1.02f))),
            Transform(ConvexPolytopeGenerator4D.Unit4ForValidation(new Vector4(0.79f, -0.63f, 0.51f, -0.36f))),
            Transform(ConvexPolytopeGenerator4D.Unit4ForValidation(new Vector4(-0.62f, 0.58f, -0.74f, 0.46f)))
        };

        return generalChainPointCloud;
    }

    public static ShapeModel4D CreateTesseracticHoneycombChunk(int cellsPerAxis = 2, float spacing = 0.74f)
    {
        // Uses cellsPerAxis as the extent on all four axes.
        return CreateTesseracticHoneycombChunk(
            cellsPerAxis,
            spacing,
            new Vector4Int(cellsPerAxis, cellsPerAxis, cellsPerAxis, cellsPerAxis));
    }

    /// <summary>
    /// The chunk is always built at the lattice's tight runtime spacing, then cropped from the
    /// origin corner to the sanitized per-axis extents, and only then separated by the caller's
    /// spacing. The preview's Model is the only part returned.
    /// </summary>
    public static ShapeModel4D CreateTesseracticHoneycombChunk(int cellsPerAxis, float spacing, Vector4Int axisExtents)
    {
        var preview = HoneycombSolver4D.CreateSeparatedCellPreview(
            HoneycombSolver4D.CropLocalWindowByAxisExtents(
                HoneycombSolver4D.CreateTesseracticChunk(cellsPerAxis, ResolveHoneycombTightRuntimeSpacing(HoneycombLattice4D.Tesseractic)),
                new Vector4Int(0, 0, 0, 0),
                SanitizeHoneycombAxisExtents(axisExtents, cellsPerAxis)),
            spacing);
        return preview.Model;
    }

    public static ShapeModel4D CreateSixteenCellHoneycombPreview(int extent = 1, float spacing = 1.15f)
    {
        // Uses the same extent on all four axes.
        return CreateSixteenCellHoneycombPreview(extent, spacing, new Vector4Int(extent, extent, extent, extent));
    }

    public static ShapeModel4D CreateSixteenCellHoneycombPreview(int extent, float spacing, Vector4Int axisExtents)
    {
        // Follows the same create, crop and separate chain as the tesseractic chunk, using the
        // 16-cell lattice spacing for the chunk.
        var preview = HoneycombSolver4D.CreateSeparatedCellPreview(
            HoneycombSolver4D.CropLocalWindowByAxisExtents(
                HoneycombSolver4D.CreateSixteenCellChunk(extent, ResolveHoneycombTightRuntimeSpacing(HoneycombLattice4D.SixteenCell)),
                new Vector4Int(0, 0, 0, 0),
                SanitizeHoneycombAxisExtents(axisExtents, extent)),
            spacing);
        return preview.Model;
    }

    public static ShapeModel4D CreateTwentyFourCellHoneycombPreview(int extent = 1, float spacing = 1.25f)
    {
        // Extents below 1 are raised to 1 on each axis before they reach the three-argument
        // overload.
        return CreateTwentyFourCellHoneycombPreview(extent, spacing, new Vector4Int(Mathf.Max(1, extent), Mathf.Max(1, extent), Mathf.Max(1, extent), Mathf.Max(1, extent)));
    }

    public static ShapeModel4D CreateTwentyFourCellHoneycombPreview(int extent, float spacing, Vector4Int axisExtents)
    {
        // The raw extent goes to CreateTwentyFourCellChunk, while the crop sanitizer receives
        // Max(1, extent) as its second argument.
        var preview = HoneycombSolver4D.CreateSeparatedCellPreview(
            HoneycombSolver4D.CropLocalWindowByAxisExtents(
                HoneycombSolver4D.CreateTwentyFourCellChunk(extent, ResolveHoneycombTightRuntimeSpacing(HoneycombLattice4D.TwentyFourCell)),
                new Vector4Int(0, 0, 0, 0),
                SanitizeHoneycombAxisExtents(axisExtents, Mathf.Max(1, extent))),
            spacing);
        return preview.Model;
    }

    /// <summary>
    /// Lays out a sampling × sampling grid that wraps in both angles. Each vertex pairs a point on
    /// curve A in xy with a point on curve B in zw. The curves come from SignedPow(cos or sin, 2 /
    /// exponent); for example, the default exponentA of 3.2 gives powerA = 0.625. Lower bounds are
    /// 4 samples, radii of 0.0001 and exponents of 0.2, which also keeps the 2 / exponent division
    /// finite. No cells are produced.
    /// </summary>
    public static ShapeModel4D CreateSuperDuocylinder(
        int segments = 18,
        float radiusA = 1f,
        float radiusB = 1f,
        float exponentA = 3.2f,
        float exponentB = 2.6f,
        bool addCellCenters = true)
    {
        int sampling = Mathf.Max(4, segments);
        float boundedRadiusA = Mathf.Max(0.0001f, radiusA);
        float boundedRadiusB = Mathf.Max(0.0001f, radiusB);
        float boundedExponentA = Mathf.Max(0.2f, exponentA);
        float boundedExponentB = Mathf.Max(0.2f, exponentB);
        float powerA = 2f / boundedExponentA;
        float powerB = 2f / boundedExponentB;
        int baseVertexCount = sampling * sampling;

        // Grid vertices come first, in row-major order on (ia, ib). Center vertices follow at the
        // same offset plus baseVertexCount, so the first center index is sampling².
        int Index(int ia, int ib)
        {
            return ia * sampling + ib;
        }

        int CenterIndex(int ia, int ib)
        {
            return baseVertexCount + (ia * sampling + ib);
        }

        int extraCenters = addCellCenters ? sampling * sampling : 0;
        var vertices = new Vector4[baseVertexCount + extraCenters];
        // The capacities match the exact emission: 6 edges and 4 triangles per grid square with
        // centers, or 2 edges and 1 quad without. For example, 18 segments give 648 vertices, 1944
        // edges and 1296 triangles.
        var edges = new List<Vector2Int>(addCellCenters ? sampling * sampling * 6 : sampling * sampling * 2);
        var faces = new List<int[]>(addCellCenters ? sampling * sampling * 4 : sampling * sampling);

        for (int ia = 0; ia < sampling; ia++)
        {
            float thetaA = 2f * Mathf.PI * ia / sampling;
            float aCos = SignedPow(Mathf.Cos(thetaA), powerA);
            float aSin = SignedPow(Mathf.Sin(thetaA), powerA);

            for (int ib = 0; ib < sampling; ib++)
            {
                float thetaB = 2f * Mathf.PI * ib / sampling;
                float bCos = SignedPow(Mathf.Cos(thetaB), powerB);
                float bSin = SignedPow(Mathf.Sin(thetaB), powerB);

                vertices[Index(ia, ib)] = new Vector4(
                    boundedRadiusA * aCos,
                    boundedRadiusA * aSin,
                    boundedRadiusB * bCos,
                    boundedRadiusB * bSin);
            }
        }

        // The modulo wrap joins the last row and column back to index 0, closing the surface in
        // both directions. Each square emits only its +A and +B edges, so every grid edge comes
        // from exactly one square.
        for (int ia = 0; ia < sampling; ia++)
        {
            for (int ib = 0; ib < sampling; ib++)
            {
                int nextA = (ia + 1) % sampling;
                int nextB = (ib + 1) % sampling;
                int v00 = Index(ia, ib);
                int v10 = Index(nextA, ib);
                int v11 = Index(nextA, nextB);
                int v01 = Index(ia, nextB);

                edges.Add(Ordered(v00, v10));
                edges.Add(Ordered(v00, v01));

                if (addCellCenters)
                {
                    int center = CenterIndex(ia, ib);
                    // The center point uses half-step angles, so it lies on the same parametric
                    // surface between the four corners and is not their averaged position.
                    float thetaA = 2f * Mathf.PI * (ia + 0.5f) / sampling;
                    float thetaB = 2f * Mathf.PI * (ib + 0.5f) / sampling;
                    float aCos = SignedPow(Mathf.Cos(thetaA), powerA);
                    float aSin = SignedPow(Mathf.Sin(thetaA), powerA);
                    float bCos = SignedPow(Mathf.Cos(thetaB), powerB);
                    float bSin = SignedPow(Mathf.Sin(thetaB), powerB);

                    vertices[center] = new Vector4(
                        boundedRadiusA * aCos,
                        boundedRadiusA * aSin,
                        boundedRadiusB * bCos,
                        boundedRadiusB * bSin);

                    edges.Add(Ordered(v00, center));
                    edges.Add(Ordered(v10, center));
                    edges.Add(Ordered(v11, center));
                    edges.Add(Ordered(v01, center));

                    // The square is fanned into four triangles around its center, each walking one
                    // corner-to-corner side in the order v00, v10, v11, v01.
                    faces.Add(new[] { v00, v10, center });
                    faces.Add(new[] { v10, v11, center });
                    faces.Add(new[] { v11, v01, center });
                    faces.Add(new[] { v01, v00, center });
                }
                else
                {
                    faces.Add(new[] { v00, v10, v11, v01 });
                }
            }
        }

        // Duplicate edges are removed before the model is built.
        DeduplicateEdges(edges);
        return new ShapeModel4D(vertices, edges, faces, null);
    }

    /// <summary>
    /// Three angles, each wrapping: u goes around the major circle in xy, v sets the radial offset
    /// and the height factor, and w turns that factor around the zw plane. Each point satisfies
    /// (√(x²+y²) − R)² + z² + w² = r², because radialR − R = r·cv and z² + w² = r²·sv².
    /// </summary>
    public static ShapeModel4D CreateTorisphere(
        int ringSegments = 12,
        int sphereSegmentsA = 10,
        int sphereSegmentsB = 12,
        float majorRadius = 1.25f,
        float minorRadius = 0.62f)
    {
        int torusSegments = Mathf.Max(4, ringSegments);
        int minorSegmentsA = Mathf.Max(4, sphereSegmentsA);
        int minorSegmentsB = Mathf.Max(4, sphereSegmentsB);

        // The layout is iu-major with iw changing fastest. BuildWrappedGridCells3D receives this
        // same function, so cells stay consistent with the vertex order.
        int Index(int iu, int iv, int iw)
        {
            return (iu * minorSegmentsA + iv) * minorSegmentsB + iw;
        }

        float boundedMajorRadius = Mathf.Max(0.0001f, majorRadius);
        float boundedMinorRadius = Mathf.Max(0.0001f, minorRadius);
        int count = torusSegments * minorSegmentsA * minorSegmentsB;
        var vertices = new Vector4[count];
        var edges = new List<Vector2Int>(count * 3);
        // Each vertex emits exactly 3 edges and 3 quads. With the defaults, 12 × 10 × 12 = 1440
        // vertices give 4320 edges and 4320 faces.
        var faces = new List<int[]>(count * 3);

        for (int iu = 0; iu < torusSegments; iu++)
        {
            float u = (iu / (float)torusSegments) * Mathf.PI * 2f;
            float cu = Mathf.Cos(u);
            float su = Mathf.Sin(u);

            for (int iv = 0; iv < minorSegmentsA; iv++)
            {
                float v = (iv / (float)minorSegmentsA) * Mathf.PI * 2f;
                float cv = Mathf.Cos(v);
                float sv = Mathf.Sin(v);

                for (int iw = 0; iw < minorSegmentsB; iw++)
                {
                    float w = (iw / (float)minorSegmentsB) * Mathf.PI * 2f;
                    float cw = Mathf.Cos(w);
                    float sw = Mathf.Sin(w);

                    float radialR = boundedMajorRadius + boundedMinorRadius * cv;
                    float x = radialR * cu;
                    float y = radialR * su;
                    // Where sv is zero (iv = 0, and iv = minorSegmentsA / 2 when that count is
                    // even), z and w are both 0, so all minorSegmentsB vertices of that ring share
                    // one position while keeping distinct indices.
                    float z = boundedMinorRadius * sv * cw;
                    float wCoord = boundedMinorRadius * sv * sw;

                    vertices[Index(iu, iv, iw)] = new Vector4(x, y, z, wCoord);
                }
            }
        }

        for (int iu = 0; iu < torusSegments; iu++)
        {
            int nu = (iu + 1) % torusSegments;

            for (int iv = 0; iv < minorSegmentsA; iv++)
            {
                int nv = (iv + 1) % minorSegmentsA;

                for (int iw = 0; iw < minorSegmentsB; iw++)
                {
                    int nw = (iw + 1) % minorSegmentsB;

                    int v000 = Index(iu, iv, iw);
                    int v100 = Index(nu, iv, iw);
                    int v010 = Index(iu, nv, iw);
                    int v001 = Index(iu, iv, nw);
                    int v101 = Index(nu, nv, iw);
                    int v110 = Index(nu, iv, nw);
                    int v011 = Index(iu, nv, nw);

                    // Only the three forward edges are emitted per vertex, and wrap-around covers
                    // the backward edges of the last layer in each direction.
                    edges.Add(Ordered(v000, v100));
                    edges.Add(Ordered(v000, v010));
                    edges.Add(Ordered(v000, v001));

                    // The three quads span the (u,v), (u,w) and (v,w) directions. Each one starts
                    // at v000 and goes around its square through the two single-step neighbours
                    // and the diagonal corner.
                    faces.Add(new[] { v000, v100, v101, v010 });
                    faces.Add(new[] { v000, v100, v110, v001 });
                    faces.Add(new[] { v000, v010, v011, v001 });
                }
            }
        }

        List<Cell4D> cells = BuildWrappedGridCells3D(torusSegments, minorSegmentsA, minorSegmentsB, Index);

        DeduplicateEdges(edges);
        return new ShapeModel4D(vertices, edges, faces, cells);
    }

    /// <summary>
    /// Builds a stack of steps tori, each lying on the unit 3-sphere, because (ca·cu)² + (ca·su)² +
    /// (sa·cos v)² + (sa·sin v)² = 1. Their latitude angle moves from π/4 − spread to π/4 + spread;
    /// with the default spread of 0.22, that is about 0.565 to 1.005. The v angle of each torus is
    /// shifted by the step phase and twisted by hopfTwist · u.
    /// </summary>
    public static ShapeModel4D CreateHopfTorusFamily(
        int familySteps = 6,
        int uSegments = 14,
        int vSegments = 14,
        float familySpread = 0.22f,
        float hopfTwist = 1f)
    {
        // At least two steps are guaranteed, so the interpolation parameter t runs from 0 at the
        // first step to exactly 1 at the last.
        int steps = Mathf.Max(2, familySteps);
        int uCount = Mathf.Max(4, uSegments);
        int vCount = Mathf.Max(4, vSegments);

        int Index(int s, int iu, int iv)
        {
            return (s * uCount + iu) * vCount + iv;
        }

        // The spread is clamped to [0, 0.45], so the latitude angle stays within π/4 ± 0.45,
        // strictly between 0 and π/2.
        float boundedSpread = Mathf.Clamp(familySpread, 0f, 0.45f);
        int count = steps * uCount * vCount;
        var vertices = new Vector4[count];
        var edges = new List<Vector2Int>(count * 3);
        var faces = new List<int[]>(count * 3);

        for (int s = 0; s < steps; s++)
        {
            float t = steps <= 1 ? 0f : s / (float)(steps - 1);
            float angleA = Mathf.Lerp(Mathf.PI * 0.25f - boundedSpread, Mathf.PI * 0.25f + boundedSpread, t);
            float ca = Mathf.Cos(angleA);
            float sa = Mathf.Sin(angleA);
            // The phase grows by one full turn across the family. For example, 6 steps give t = 0,
            // 0.2, ..., 1 and phases from 0 to 2π.
            float tw = t * Mathf.PI * 2f;

            for (int iu = 0; iu < uCount; iu++)
            {
                float u = (iu / (float)uCount) * Mathf.PI * 2f;
                float cu = Mathf.Cos(u);
                float su = Mathf.Sin(u);

                for (int iv = 0; iv < vCount; iv++)
                {
                    float v = (iv / (float)vCount) * Mathf.PI * 2f + tw + hopfTwist * u;

                    float x = ca * cu;
                    float y = ca * su;
                    float z = sa * Mathf.Cos(v);
                    float wCoord = sa * Mathf.Sin(v);

                    vertices[Index(s, iu, iv)] = new Vector4(x, y, z, wCoord);
                }
            }
        }

        for (int s = 0; s < steps; s++)
        {
            // The step direction does not wrap, so the family stays open. The last step clamps
            // nextS to itself, and the s < steps − 1 guard below then skips its links.
            int nextS = Mathf.Min(s + 1, steps - 1);

            for (int iu = 0; iu < uCount; iu++)
            {
                int nextU = (iu + 1) % uCount;

                for (int iv = 0; iv < vCount; iv++)
                {
                    int nextV = (iv + 1) % vCount;

                    int v000 = Index(s, iu, iv);
                    int v100 = Index(s, nextU, iv);
                    int v010 = Index(s, iu, nextV);
                    int v110 = Index(s, nextU, nextV);

                    // Edges and quads inside one torus wrap in both u and v.
                    edges.Add(Ordered(v000, v100));
                    edges.Add(Ordered(v000, v010));

                    faces.Add(new[] { v000, v100, v110, v010 });

                    if (s < steps - 1)
                    {
                        int v001 = Index(nextS, iu, iv);
                        int v101 = Index(nextS, nextU, iv);
                        int v011 = Index(nextS, iu, nextV);

                        // Vertices with the same (iu, iv) in consecutive tori are linked. The two
                        // added quads span step × u and step × v.
                        edges.Add(Ordered(v000, v001));

                        faces.Add(new[] { v000, v001, v101, v100 });
                        faces.Add(new[] { v000, v001, v011, v010 });
                    }
                }
            }
        }

        // Duplicate edges are removed before the model is built; no cells are produced for the
        // family.
        DeduplicateEdges(edges);
        return new ShapeModel4D(vertices, edges, faces, null);
    }
}
