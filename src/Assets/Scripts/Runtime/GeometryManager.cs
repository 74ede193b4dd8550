/*
 * Keeps the loaded 4D shapes in step with mesh-detail and presentation settings. Resolved step and
 * segment counts are cached in the applied* fields, and the rebuild paths regenerate each
 * Rotatable4DObject, or each Clifford torus and Klein bottle generator, under the primary shape
 * and every wrapper root. After a rebuild, the sizing, colour, visibility and collider passes are
 * applied again. The line render mode for each rotatable is chosen from its edge count and the
 * profile's edge thickness, and a message is published once per shape, edge count and threshold
 * whenever batched edges are forced for performance. Grab proxies are a kinematic Rigidbody plus a
 * BoxCollider fitted to the renderer bounds in the root's local space.
 */
using System.Linq;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Returns true for exactly nine shape types. The result gates useSmoothShellSurface in
    /// ApplyDuocylinderColorContinuity, so the profile's smoothShellSurfaceEnabled has no effect on
    /// any other shape.
    /// </summary>
    private static bool SupportsSmoothShellPreset(Shape4D.Shape4DType shape)
    {
        switch (shape)
        {
            case Shape4D.Shape4DType.Sphere4D:
            case Shape4D.Shape4DType.Ball4D:
            case Shape4D.Shape4DType.Ellipsoid4D:
            case Shape4D.Shape4DType.Superellipsoid4D:
            case Shape4D.Shape4DType.Duocylinder:
            case Shape4D.Shape4DType.SuperDuocylinder:
            case Shape4D.Shape4DType.BraidedDuocylinder:
            case Shape4D.Shape4DType.Torisphere:
            case Shape4D.Shape4DType.ThreeTorus:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The Clifford torus and the Klein bottle are rebuilt through their own generator components
    /// in RebuildTopologicalSurfaceContinuityShapeRoot, not through RebuildRotatableShape.
    /// </summary>
    private static bool IsTopologicalSurfaceContinuityShape(Shape4D.Shape4DType shape)
    {
        return shape == Shape4D.Shape4DType.CliffordTorus
            || shape == Shape4D.Shape4DType.KleinBottle;
    }

    /// <summary>
    /// True for any shape that either rebuild path in this class can regenerate.
    /// </summary>
    private static bool SupportsContinuityGeometryRebuild(Shape4D.Shape4DType shape)
    {
        return IsMeshContinuityShape(shape)
            || IsTopologicalSurfaceContinuityShape(shape);
    }

    /// <summary>
    /// Compares each freshly resolved value with its cached applied* field and writes back any that
    /// differ. The result is true if at least one changed. Because compound |= on bool always
    /// evaluates its right side, every UpdateAppliedInt call runs even after an earlier change, so
    /// no cached field is left stale.
    /// </summary>
    private bool RefreshAppliedMeshContinuitySettings()
    {
        bool changed = false;
        // The false argument selects the plain duocylinder count, and the true argument below
        // selects the super duocylinder count. Each has its own cached field.
        int nextDuocylinderSegments = ResolveDuocylinderSegments(false);
        if (nextDuocylinderSegments != appliedDuocylinderSegments)
        {
            appliedDuocylinderSegments = nextDuocylinderSegments;
            changed = true;
        }

        int nextSuperDuocylinderSegments = ResolveDuocylinderSegments(true);
        if (nextSuperDuocylinderSegments != appliedSuperDuocylinderSegments)
        {
            appliedSuperDuocylinderSegments = nextSuperDuocylinderSegments;
            changed = true;
        }

        bool nextDuocylinderCenterSubdivision = ShouldSubdivideDuocylinderCells();
        if (nextDuocylinderCenterSubdivision != appliedDuocylinderCenterSubdivision)
        {
            appliedDuocylinderCenterSubdivision = nextDuocylinderCenterSubdivision;
            changed = true;
        }

        changed |= UpdateAppliedInt(ref appliedSphereChiSteps, ResolveSphereChiSteps());
        changed |= UpdateAppliedInt(ref appliedSphereThetaSteps, ResolveSphereThetaSteps());
        changed |= UpdateAppliedInt(ref appliedSpherePhiSteps, ResolveSpherePhiSteps());
        changed |= UpdateAppliedInt(ref appliedTorisphereRingSegments, ResolveTorisphereRingSegments());
        changed |= UpdateAppliedInt(ref appliedTorisphereSegmentsA, ResolveTorisphereSegmentsA());
        changed |= UpdateAppliedInt(ref appliedTorisphereSegmentsB, ResolveTorisphereSegmentsB());
        changed |= UpdateAppliedInt(ref appliedHopfFamilySteps, ResolveHopfFamilySteps());
        changed |= UpdateAppliedInt(ref appliedHopfFamilyUSegments, ResolveHopfFamilyUSegments());
        changed |= UpdateAppliedInt(ref appliedHopfFamilyVSegments, ResolveHopfFamilyVSegments());
        changed |= UpdateAppliedInt(ref appliedSpherinderHeightSteps, ResolveSpherinderHeightSteps());
        changed |= UpdateAppliedInt(ref appliedSpherinderLatitudeSteps, ResolveSpherinderLatitudeSteps());
        changed |= UpdateAppliedInt(ref appliedSpherinderLongitudeSteps, ResolveSpherinderLongitudeSteps());
        changed |= UpdateAppliedInt(ref appliedTwistedTorusMajorSegments, ResolveTwistedTorusMajorSegments());
        changed |= UpdateAppliedInt(ref appliedTwistedTorusMinorSegments, ResolveTwistedTorusMinorSegments());

        return changed;
    }

    /// <summary>
    /// Writes nextValue into the caller's field only when it differs. For example, an applied value
    /// of 32 and a next value of 48 stores 48 and returns true, while a next value of 32 leaves the
    /// field unchanged and returns false.
    /// </summary>
    private static bool UpdateAppliedInt(ref int appliedValue, int nextValue)
    {
        if (appliedValue == nextValue)
        {
            return false;
        }

        appliedValue = nextValue;
        return true;
    }

    /// <summary>
    /// Builds a readable summary of the detail counts for one shape. The continuity multiplier is
    /// resolved once for this shape and root, then passed to every resolver, so the numbers reflect
    /// that shape's multiplier rather than the cached applied* values. Shapes without a branch get
    /// the generic fallback text.
    /// </summary>
    private string DescribeMeshContinuityForShape(Shape4D.Shape4DType shape, GameObject shapeRoot = null)
    {
        float multiplier = ResolveMeshContinuityForShape(shape, shapeRoot, null);
        // Plain and braided duocylinders share the non-super segment count. The centers flag
        // reports ShouldSubdivideDuocylinderCells for this shape and root.
        if (shape == Shape4D.Shape4DType.Duocylinder || shape == Shape4D.Shape4DType.BraidedDuocylinder)
        {
            return $"duocylinder segments {ResolveDuocylinderSegments(false, multiplier)}, centers {(ShouldSubdivideDuocylinderCells(multiplier, shape, shapeRoot, null) ? "on" : "off")}";
        }

        if (shape == Shape4D.Shape4DType.SuperDuocylinder)
        {
            return $"super duocylinder segments {ResolveDuocylinderSegments(true, multiplier)}, centers {(ShouldSubdivideDuocylinderCells(multiplier, shape, shapeRoot, null) ? "on" : "off")}";
        }

        if (shape == Shape4D.Shape4DType.Sphere4D)
        {
            return $"sphere steps {ResolveSphereChiSteps(multiplier)}/{ResolveSphereThetaSteps(multiplier)}/{ResolveSpherePhiSteps(multiplier)}";
        }

        if (shape == Shape4D.Shape4DType.Torisphere)
        {
            return $"torisphere segments {ResolveTorisphereRingSegments(multiplier)}/{ResolveTorisphereSegmentsA(multiplier)}/{ResolveTorisphereSegmentsB(multiplier)}";
        }

        if (shape == Shape4D.Shape4DType.HopfTorusFamily)
        {
            return $"hopf family steps {ResolveHopfFamilySteps(multiplier)}/{ResolveHopfFamilyUSegments(multiplier)}/{ResolveHopfFamilyVSegments(multiplier)}";
        }

        if (shape == Shape4D.Shape4DType.Spherinder)
        {
            return $"spherinder steps {ResolveSpherinderHeightSteps(multiplier)}/{ResolveSpherinderLatitudeSteps(multiplier)}/{ResolveSpherinderLongitudeSteps(multiplier)}";
        }

        if (shape == Shape4D.Shape4DType.TwistedTorus4D)
        {
            return $"twisted torus segments {ResolveTwistedTorusMajorSegments(multiplier)}/{ResolveTwistedTorusMinorSegments(multiplier)}";
        }

        if (shape == Shape4D.Shape4DType.Tiger)
        {
            // The figures before the multiplier are fixed per shape and passed unchanged to
            // ResolveMeshContinuitySegments, together with this shape's multiplier.
            return $"tiger segments {ResolveMeshContinuitySegments(8, 20, multiplier)}";
        }

        if (shape == Shape4D.Shape4DType.ThreeTorus)
        {
            return $"3-torus segments {ResolveMeshContinuitySegments(DefaultSdfGridResolution, 24, multiplier)}/{ResolveMeshContinuitySegments(8, 16, multiplier)}";
        }

        if (shape == Shape4D.Shape4DType.MoebiusTube)
        {
            return $"mobius tube segments {ResolveMeshContinuitySegments(16, MaxPrimaryDynamicFaceColliderVertices, multiplier)}/{ResolveMeshContinuitySegments(8, MaxSdfFractalIterations, multiplier)}";
        }

        if (shape == Shape4D.Shape4DType.WelsatecSurface)
        {
            return $"welsatec surface segments {ResolveMeshContinuitySegments(16, MaxPrimaryDynamicFaceColliderVertices, multiplier)}";
        }

        if (shape == Shape4D.Shape4DType.SpunTrefoil)
        {
            return $"spun trefoil segments {ResolveMeshContinuitySegments(24, 96, multiplier)}/{ResolveMeshContinuitySegments(DefaultSdfGridResolution, MaxPrimaryDynamicFaceColliderFaces, multiplier)}";
        }

        if (shape == Shape4D.Shape4DType.Cubinder)
        {
            return $"cubinder segments {ResolveMeshContinuitySegments(8, MaxSdfFractalIterations, multiplier)}";
        }

        // Any shape not matched above, including the Clifford torus and the Klein bottle, gets
        // this generic sentence instead of counts.
        return "applies to continuous, surface, and duocylinder variants";
    }

    /// <summary>
    /// Delegates to the full mesh-continuity rebuild, so every mesh-continuity shape is rebuilt,
    /// not only the duocylinder variants.
    /// </summary>
    private void RebuildLoadedDuocylinderFamily()
    {
        RebuildLoadedMeshContinuityShapes();
    }

    /// <summary>
    /// Refreshes the cached settings first, so the applied* fields hold current values before any
    /// geometry is regenerated. Only the primary shape and wrappers whose type passes
    /// IsMeshContinuityShape are rebuilt. The presentation passes then run across all loaded
    /// shapes, because regenerated geometry needs its sizing, colours and grab colliders applied
    /// again.
    /// </summary>
    private void RebuildLoadedMeshContinuityShapes()
    {
        RefreshAppliedMeshContinuitySettings();

        if (primaryRotatable != null && IsMeshContinuityShape(primaryShapeType))
        {
            RebuildRotatableShape(primaryRotatable.gameObject, primaryRotatable, primaryShapeType);
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            // Destroyed wrappers compare equal to null in Unity, so stale entries in shapeWrappers
            // are skipped rather than dereferenced.
            GameObject shapeRoot = shapeWrappers[i];
            if (shapeRoot == null)
            {
                continue;
            }

            Shape4D.Shape4DType shapeType = ResolveShapeTypeForWrapper(shapeRoot);
            if (!IsMeshContinuityShape(shapeType))
            {
                continue;
            }

            // Passing true includes inactive children, so hidden parts of a wrapper are rebuilt
            // too and stay consistent when they are shown again.
            Rotatable4DObject[] rotatables = shapeRoot.GetComponentsInChildren<Rotatable4DObject>(true);
            for (int rotatableIndex = 0; rotatableIndex < rotatables.Length; rotatableIndex++)
            {
                RebuildRotatableShape(shapeRoot, rotatables[rotatableIndex], shapeType);
            }
        }

        ApplyShapeAndVertexSizingToLoadedShapes();
        ApplyEdgeThicknessToLoadedShapes();
        ApplyVisualChannelsToLoadedShapes();
        ApplyPsychedelicModeToLoadedShapes();
        ApplyColorCycleSpeedToLoadedShapes();
        ApplyDuocylinderColorContinuityToLoadedShapes();
        RefreshGrabProxyCollidersForLoadedShapes();
    }

    /// <summary>
    /// Refreshes one selected root after a dial change. The runtime scale is stored into the
    /// profile before any rebuild and before ApplyShapeScaleToRoot reads the profile. When profile
    /// is null, the default vertex size and colour cycle multipliers are used.
    /// CleanupVertexScaleCache runs last, after every pass that sizes vertices.
    /// </summary>
    private void RefreshSelectedShapeContinuityPresentation(GameObject shapeRoot, Shape4D.Shape4DType shapeType, ShapeDialProfile profile, bool rebuildMeshContinuity)
    {
        if (shapeRoot == null)
        {
            return;
        }

        PreserveRuntimeScaleInProfile(shapeRoot, profile);
        if (rebuildMeshContinuity)
        {
            // Geometry is only regenerated when the caller asks. Otherwise the existing mesh is
            // kept and only the presentation passes below run.
            RebuildMeshContinuityShapeRoot(shapeRoot, shapeType);
        }

        ApplyShapeScaleToRoot(shapeRoot, shapeType, profile);
        ApplyVertexSize(shapeRoot, profile != null ? profile.vertexSizeMultiplier : defaultVertexSizeMultiplier);
        ApplyLabelsForShapeContext(shapeRoot, shapeType);
        ApplyVisualChannels(shapeRoot);
        ApplyPsychedelicModeToRoot(shapeRoot);
        ApplyColorCycleSpeedToRoot(shapeRoot, profile != null ? profile.colorCycleSpeedMultiplier : defaultColorCycleSpeedMultiplier);
        ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
        RefreshGrabProxyColliderForShape(shapeRoot, shapeType, profile);
        CleanupVertexScaleCache();
    }

    /// <summary>
    /// Routes the Clifford torus and the Klein bottle to their generator rebuild and ignores shapes
    /// outside the mesh-continuity set. For the rest, the root's local position, rotation and scale
    /// are captured before the rotatables are rebuilt and written back afterwards, so a rebuild
    /// leaves the root where the user put it.
    /// </summary>
    private void RebuildMeshContinuityShapeRoot(GameObject shapeRoot, Shape4D.Shape4DType shapeType)
    {
        if (shapeRoot == null)
        {
            return;
        }

        if (IsTopologicalSurfaceContinuityShape(shapeType))
        {
            RebuildTopologicalSurfaceContinuityShapeRoot(shapeRoot, shapeType);
            return;
        }

        if (!IsMeshContinuityShape(shapeType))
        {
            return;
        }

        Transform rootTransform = shapeRoot.transform;
        Vector3 preservedPosition = rootTransform.localPosition;
        Quaternion preservedRotation = rootTransform.localRotation;
        Vector3 preservedScale = rootTransform.localScale;

        Rotatable4DObject[] rotatables = shapeRoot.GetComponentsInChildren<Rotatable4DObject>(true);
        for (int i = 0; i < rotatables.Length; i++)
        {
            RebuildRotatableShape(shapeRoot, rotatables[i], shapeType);
        }

        rootTransform.localPosition = preservedPosition;
        rootTransform.localRotation = preservedRotation;
        rootTransform.localScale = preservedScale;
    }

    /// <summary>
    /// For each Clifford torus and Klein bottle generator under the root, including inactive ones,
    /// turns on both surface and wireframe output and sets the detail counts from
    /// ResolveTopologicalDetailSegments with fixed per-field figures, then regenerates. The profile
    /// is resolved once and shared by every generator. The root's local transform is restored at
    /// the end.
    /// </summary>
    private void RebuildTopologicalSurfaceContinuityShapeRoot(GameObject shapeRoot, Shape4D.Shape4DType shapeType)
    {
        if (shapeRoot == null || !IsTopologicalSurfaceContinuityShape(shapeType))
        {
            return;
        }

        Transform rootTransform = shapeRoot.transform;
        Vector3 preservedPosition = rootTransform.localPosition;
        Quaternion preservedRotation = rootTransform.localRotation;
        Vector3 preservedScale = rootTransform.localScale;
        ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shapeType);

        CliffordTorusGenerator[] clifford = shapeRoot.GetComponentsInChildren<CliffordTorusGenerator>(true);
        for (int i = 0; i < clifford.Length; i++)
        {
            CliffordTorusGenerator generator = clifford[i];
            if (generator == null)
            {
                continue;
            }

            generator.generateSurface = true;
            generator.generateWireframe = true;
            generator.segments = ResolveTopologicalDetailSegments(shapeType, shapeRoot, 88, 128, profile);
            generator.circlePoints = ResolveTopologicalDetailSegments(shapeType, shapeRoot, MaxPrimaryDynamicFaceColliderVertices, 96, profile);
            // Raises roundedLineSegments to at least 6 but never lowers a larger value already set
            // on the generator.
            generator.roundedLineSegments = Mathf.Max(generator.roundedLineSegments, 6);
            generator.GenerateTorus();
        }

        KleinBottleGenerator[] klein = shapeRoot.GetComponentsInChildren<KleinBottleGenerator>(true);
        for (int i = 0; i < klein.Length; i++)
        {
            KleinBottleGenerator generator = klein[i];
            if (generator == null)
            {
                continue;
            }

            generator.generateSurface = true;
            generator.generateWireframe = true;
            generator.uSegments = ResolveTopologicalDetailSegments(shapeType, shapeRoot, 56, 80, profile);
            generator.vSegments = ResolveTopologicalDetailSegments(shapeType, shapeRoot, 28, 40, profile);
            generator.roundedLineSegments = Mathf.Max(generator.roundedLineSegments, 6);
            generator.Generate();
        }

        rootTransform.localPosition = preservedPosition;
        rootTransform.localRotation = preservedRotation;
        rootTransform.localScale = preservedScale;
    }

    /// <summary>
    /// Same save, rebuild and restore sequence as RebuildMeshContinuityShapeRoot, but without
    /// filtering by shape type, so any shape root's rotatables are regenerated.
    /// </summary>
    private void RebuildRotatableShapeRoot(GameObject shapeRoot, Shape4D.Shape4DType shapeType)
    {
        if (shapeRoot == null)
        {
            return;
        }

        Transform rootTransform = shapeRoot.transform;
        Vector3 preservedPosition = rootTransform.localPosition;
        Quaternion preservedRotation = rootTransform.localRotation;
        Vector3 preservedScale = rootTransform.localScale;

        Rotatable4DObject[] rotatables = shapeRoot.GetComponentsInChildren<Rotatable4DObject>(true);
        for (int i = 0; i < rotatables.Length; i++)
        {
            RebuildRotatableShape(shapeRoot, rotatables[i], shapeType);
        }

        rootTransform.localPosition = preservedPosition;
        rootTransform.localRotation = preservedRotation;
        rootTransform.localScale = preservedScale;
    }

    /// <summary>
    /// Builds a fresh procedural model first, so the line-mode choice below can use that model's
    /// edge count instead of the stale mesh. Face collider mode is configured only for the primary
    /// rotatable. The model is assigned only when one was built. Generate runs last so the new
    /// geometry uses every setting applied before it.
    /// </summary>
    private void RebuildRotatableShape(GameObject profileRoot, Rotatable4DObject rotatable, Shape4D.Shape4DType shape)
    {
        if (rotatable == null)
        {
            return;
        }

        ShapeModel4D proceduralModel = BuildProceduralModelForShape(shape, profileRoot);
        ApplyProceduralLineMeshMode(rotatable, shape, profileRoot, proceduralModel);
        rotatable.SetProceduralShape(shape, false);
        if (rotatable == primaryRotatable)
        {
            ConfigurePrimaryFaceColliderMode(shape, proceduralModel);
        }
        if (proceduralModel != null)
        {
            rotatable.SetModel(proceduralModel, false);
        }

        ApplyDuocylinderColorContinuity(rotatable, shape, profileRoot);
        rotatable.Generate();
    }

    /// <summary>
    /// Decides whether this rotatable draws its edges as one batched mesh and returns true only
    /// when that flag actually flipped. A missing batchedEdgeMaterial is filled from the default.
    /// The rotatable regenerates only when the flag changed and the caller asked for it, which
    /// avoids regenerating when nothing changed.
    /// </summary>
    private bool ApplyProceduralLineMeshMode(
        Rotatable4DObject rotatable,
        Shape4D.Shape4DType shape,
        GameObject profileRoot = null,
        ShapeModel4D model = null,
        ShapeDialProfile overrideProfile = null,
        bool regenerateIfChanged = false)
    {
        if (rotatable == null)
        {
            return false;
        }

        int edgeCount = ResolveEdgeCountForLineRenderMode(rotatable, shape, profileRoot, model, overrideProfile);
        bool useBatchedLine = ResolveBatchedLinePolicy(
            shape,
            profileRoot,
            overrideProfile,
            edgeCount,
            out bool downgradedForPerformance,
            out int downgradedThreshold);
        bool changed = rotatable.useBatchedLineMesh != useBatchedLine;
        rotatable.useBatchedLineMesh = useBatchedLine;
        if (rotatable.batchedEdgeMaterial == null)
        {
            rotatable.batchedEdgeMaterial = defaultBatchedEdgeMaterial;
        }

        if (downgradedForPerformance)
        {
            // Reported only when batching was forced by the edge-count threshold. Batching chosen
            // for vertex colours or for unit thickness is not reported.
            MaybePublishLineRenderDowngrade(shape, edgeCount, downgradedThreshold);
        }

        if (changed && regenerateIfChanged)
        {
            rotatable.Generate();
        }

        return changed;
    }

    /// <summary>
    /// Picks the cheapest available edge count. A supplied model's count is used first, clamped to
    /// at least 0. Otherwise the rotatable's current count is used when positive. Only as a last
    /// resort is a preview model built, and 0 is returned if none can be built.
    /// </summary>
    private int ResolveEdgeCountForLineRenderMode(
        Rotatable4DObject rotatable,
        Shape4D.Shape4DType shape,
        GameObject profileRoot,
        ShapeModel4D model,
        ShapeDialProfile overrideProfile = null)
    {
        if (model != null)
        {
            return Mathf.Max(0, model.EdgeCount);
        }

        if (rotatable != null)
        {
            int existingEdgeCount = rotatable.EdgeCount;
            if (existingEdgeCount > 0)
            {
                return existingEdgeCount;
            }
        }

        ShapeModel4D previewModel = BuildProceduralModelForShape(shape, profileRoot, overrideProfile);
        return previewModel != null
            ? Mathf.Max(0, previewModel.EdgeCount)
            : 0;
    }

    /// <summary>
    /// Returns true for batched edges. When the global proceduralUseBatchedLines switch is off, the
    /// result is always false with no downgrade. Per-edge vertex colour modes, and thickness within
    /// BatchedLineThicknessTolerance of 1, always batch. Any other thickness batches only when the
    /// edge count exceeds the thickness threshold. For example, with a threshold of 512, 600 edges
    /// returns true and reports the 512 threshold, while 400 edges returns false.
    /// </summary>
    private bool ResolveBatchedLinePolicy(
        Shape4D.Shape4DType shape,
        GameObject profileRoot,
        ShapeDialProfile overrideProfile,
        int edgeCount,
        out bool downgradedForPerformance,
        out int downgradedThreshold)
    {
        downgradedForPerformance = false;
        downgradedThreshold = 0;

        if (!proceduralUseBatchedLines)
        {
            return false;
        }

        ShapeDialProfile profile = ResolveShapeDialProfile(profileRoot, shape, overrideProfile);
        EdgeColorEffectMode edgeColorMode = ResolveEdgeColorEffectMode(profile);
        if (UsesPerEdgeVertexColors(edgeColorMode))
        {
            return true;
        }

        float thickness = profile.edgeThicknessMultiplier;
        if (Mathf.Abs(thickness - 1f) <= BatchedLineThicknessTolerance)
        {
            return true;
        }

        int edgeThreshold = ResolveEdgeThresholdForThickness(thickness);
        if (edgeCount > edgeThreshold)
        {
            downgradedForPerformance = true;
            downgradedThreshold = edgeThreshold;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Both thresholds are floored at MaxPrimaryDynamicFaceColliderVertices, and the low-impact
    /// threshold is capped at the precise one so it is never larger. The low-impact delta is
    /// clamped between MinVertexSizeMultiplier and 0.5. For example, with a delta of 0.2, a
    /// thickness of 1.1 (distance 0.1) uses the low-impact threshold, while a thickness of 1.6
    /// (distance 0.6) always exceeds the 0.5 cap and uses the precise threshold.
    /// </summary>
    private int ResolveEdgeThresholdForThickness(float thickness)
    {
        int preciseThreshold = Mathf.Max(MaxPrimaryDynamicFaceColliderVertices, maxLineRendererEdgesForPreciseThickness);
        int lowImpactThreshold = Mathf.Max(MaxPrimaryDynamicFaceColliderVertices, maxLineRendererEdgesForLowImpactThickness);
        lowImpactThreshold = Mathf.Min(lowImpactThreshold, preciseThreshold);

        float thicknessDistance = Mathf.Abs(thickness - 1f);
        float lowImpactDelta = Mathf.Clamp(lowImpactThicknessDelta, MinVertexSizeMultiplier, 0.5f);
        return thicknessDistance <= lowImpactDelta ? lowImpactThreshold : preciseThreshold;
    }

    private void MaybePublishLineRenderDowngrade(Shape4D.Shape4DType shape, int edgeCount, int edgeThreshold)
    {
        if (!publishPerformanceDowngradeMessage)
        {
            return;
        }

        int safeThreshold = Mathf.Max(MaxPrimaryDynamicFaceColliderVertices, edgeThreshold);
        // The key combines shape, edge count and threshold, and Add reports false for a key
        // already seen. Each distinct downgrade is therefore announced once, and a new message
        // appears only when one of the three values changes.
        string publishKey = $"{shape}:{edgeCount}:{safeThreshold}";
        if (!publishedLineRenderDowngradeMessages.Add(publishKey))
        {
            return;
        }

        GameEventBus.PublishMessage($"Performance mode: {shape} uses batched edges ({edgeCount} edges > {safeThreshold}).");
    }

    /// <summary>
    /// Re-evaluates the line render mode for the primary shape, when loaded, and for every non-null
    /// wrapper after an edge thickness change.
    /// </summary>
    private void ApplyEdgeRenderModesForThickness()
    {
        if (IsPrimaryShapeLoaded())
        {
            ApplyEdgeRenderModeForRoot(
                primaryRotatable.gameObject,
                primaryShapeType,
                ResolveShapeDialProfile(primaryRotatable.gameObject, primaryShapeType));
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            GameObject shapeRoot = shapeWrappers[i];
            if (shapeRoot == null)
            {
                continue;
            }

            Shape4D.Shape4DType shapeType = ResolveShapeTypeForWrapper(shapeRoot);
            ApplyEdgeRenderModeForRoot(
                shapeRoot,
                shapeType,
                ResolveShapeDialProfile(shapeRoot, shapeType));
        }
    }

    /// <summary>
    /// When any rotatable flipped its line mode, it was regenerated, so labels, vertex size and
    /// visual channels are applied again and the method returns. Otherwise only edge visibility is
    /// refreshed: edges show when the shape should be visible and the profile is null or has
    /// edgesVisible set. The raw profile argument is passed on, so a null is resolved again inside
    /// ApplyProceduralLineMeshMode.
    /// </summary>
    private void ApplyEdgeRenderModeForRoot(GameObject shapeRoot, Shape4D.Shape4DType shapeType, ShapeDialProfile profile = null)
    {
        if (shapeRoot == null)
        {
            return;
        }

        ShapeDialProfile resolvedProfile = profile ?? ResolveShapeDialProfile(shapeRoot, shapeType);
        Rotatable4DObject[] rotatables = shapeRoot.GetComponentsInChildren<Rotatable4DObject>(true);
        bool applied = false;
        for (int i = 0; i < rotatables.Length; i++)
        {
            if (ApplyProceduralLineMeshMode(rotatables[i], shapeType, shapeRoot, null, profile, regenerateIfChanged: true))
            {
                applied = true;
            }
        }

        if (applied)
        {
            ApplyLabelsForShapeContext(shapeRoot, shapeType);
            if (resolvedProfile != null)
            {
                ApplyVertexSize(shapeRoot, resolvedProfile.vertexSizeMultiplier);
            }
            ApplyVisualChannels(shapeRoot);
            return;
        }

        ApplyEdgeVisibilityPresentationToRoot(
            shapeRoot,
            ShouldShapeBeVisible(shapeRoot, resolvedProfile) && (resolvedProfile == null || resolvedProfile.edgesVisible),
            resolvedProfile);
    }

    /// <summary>
    /// Reuses an existing Rigidbody or adds one. Kinematic with gravity off means physics never
    /// moves the shape on its own, while interpolation smooths the motion applied from code.
    /// </summary>
    private static void EnsureKinematicRigidbody(GameObject target)
    {
        if (target == null)
        {
            return;
        }

        Rigidbody rigidbody = target.GetComponent<Rigidbody>();
        if (rigidbody == null)
        {
            rigidbody = target.AddComponent<Rigidbody>();
        }

        rigidbody.isKinematic = true;
        rigidbody.useGravity = false;
        rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
    }

    /// <summary>
    /// Unlike RefreshGrabProxyColliderForShape, this pass does not skip inactive roots. Each loaded
    /// root gets topology generated, visuals applied, its proxy collider refitted and its
    /// interaction state set from its profile, in that order, so the collider is fitted to the
    /// generated renderers.
    /// </summary>
    private void RefreshGrabProxyCollidersForLoadedShapes()
    {
        if (IsPrimaryShapeLoaded())
        {
            EnsureTopologicalShapeGenerated(primaryRotatable.gameObject);
            ApplyVisualChannels(primaryRotatable.gameObject);
            EnsureGrabProxyCollider(primaryRotatable.gameObject);
            ApplyShapeInteractionState(primaryRotatable.gameObject, ResolveShapeDialProfile(primaryRotatable.gameObject, primaryShapeType));
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            if (shapeWrappers[i] != null)
            {
                EnsureTopologicalShapeGenerated(shapeWrappers[i]);
                ApplyVisualChannels(shapeWrappers[i]);
                EnsureGrabProxyCollider(shapeWrappers[i]);
                Shape4D.Shape4DType shapeType = ResolveShapeTypeForWrapper(shapeWrappers[i]);
                ApplyShapeInteractionState(shapeWrappers[i], ResolveShapeDialProfile(shapeWrappers[i], shapeType));
            }
        }
    }

    /// <summary>
    /// Inactive roots are skipped entirely, so their colliders are refitted only once they are
    /// active again.
    /// </summary>
    private void RefreshGrabProxyColliderForShape(GameObject shapeRoot, Shape4D.Shape4DType shapeType, ShapeDialProfile profile = null)
    {
        if (shapeRoot == null || !shapeRoot.activeInHierarchy)
        {
            return;
        }

        EnsureTopologicalShapeGenerated(shapeRoot);
        EnsureGrabProxyCollider(shapeRoot);
        ApplyShapeInteractionState(shapeRoot, profile ?? ResolveShapeDialProfile(shapeRoot, shapeType));
    }

    /// <summary>
    /// Forces a shape into a usable state: activates it, clears hidden and locked, and turns edges
    /// on if faces, edges and vertices are all hidden, so the shape always has something visible to
    /// grab. Physics.SyncTransforms at the end pushes transform and collider changes to the physics
    /// engine at once, so raycasts in the same frame already hit the new proxy.
    /// </summary>
    private void EnsureLoadedShapeReadyForInteraction(GameObject shapeRoot, Shape4D.Shape4DType shapeType)
    {
        if (shapeRoot == null)
        {
            return;
        }

        shapeRoot.SetActive(true);

        ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shapeType);
        if (profile != null)
        {
            profile.hidden = false;
            profile.locked = false;
            if (!profile.facesVisible && !profile.edgesVisible && !profile.verticesVisible)
            {
                profile.edgesVisible = true;
            }
        }

        EnsureTopologicalShapeGenerated(shapeRoot);
        ApplyVisualChannels(shapeRoot);
        RefreshGrabProxyColliderForShape(shapeRoot, shapeType, profile);
        SyncShapePhysicsNow();
    }

    /// <summary>
    /// The Rigidbody is ensured even when no renderer bounds exist. In that case the box collider
    /// is neither added nor changed. Each axis of the box is floored at 0.08, so a flat shape stays
    /// grabbable. For example, a size of (1.2, 0, 0.5) becomes (1.2, 0.08, 0.5).
    /// </summary>
    private void EnsureGrabProxyCollider(GameObject shapeRoot)
    {
        if (shapeRoot == null)
        {
            return;
        }

        EnsureKinematicRigidbody(shapeRoot);

        if (!TryCalculateLocalRendererBounds(shapeRoot.transform, out Bounds localBounds))
        {
            return;
        }

        BoxCollider proxy = shapeRoot.GetComponent<BoxCollider>();
        if (proxy == null)
        {
            proxy = shapeRoot.AddComponent<BoxCollider>();
        }

        proxy.isTrigger = false;
        proxy.enabled = true;
        proxy.center = localBounds.center;
        proxy.size = new Vector3(
            Mathf.Max(0.08f, localBounds.size.x),
            Mathf.Max(0.08f, localBounds.size.y),
            Mathf.Max(0.08f, localBounds.size.z));
    }

    private void SyncShapePhysicsNow()
    {
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Renderer.bounds is a world-space axis-aligned box, so all eight of its corners are moved
    /// into the root's local space and merged. The result encloses every renderer, including
    /// inactive ones, but can be looser than the true mesh when the root is rotated. Returns false
    /// when no non-null renderer exists.
    /// </summary>
    private static bool TryCalculateLocalRendererBounds(Transform root, out Bounds localBounds)
    {
        localBounds = default;
        if (root == null)
        {
            return false;
        }

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        bool foundBounds = false;
        for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
        {
            Renderer renderer = renderers[rendererIndex];
            if (renderer == null)
            {
                continue;
            }

            Bounds worldBounds = renderer.bounds;
            Vector3 worldExtents = worldBounds.extents;
            Vector3 worldCenter = worldBounds.center;

            for (int xSign = -1; xSign <= 1; xSign += 2)
            {
                for (int ySign = -1; ySign <= 1; ySign += 2)
                {
                    for (int zSign = -1; zSign <= 1; zSign += 2)
                    {
                        Vector3 worldCorner = worldCenter + Vector3.Scale(
                            worldExtents,
                            new Vector3(xSign, ySign, zSign));
                        Vector3 localCorner = root.InverseTransformPoint(worldCorner);
                        if (!foundBounds)
                        {
                            // The first corner seeds the box with zero size. Encapsulating into
                            // the default Bounds instead would wrongly include the local origin.
                            localBounds = new Bounds(localCorner, Vector3.zero);
                            foundBounds = true;
                        }
                        else
                        {
                            localBounds.Encapsulate(localCorner);
                        }
                    }
                }
            }
        }

        return foundBounds;
    }

    private void ConfigurePrimaryFaceColliderMode(Shape4D.Shape4DType shape, ShapeModel4D model)
    {
        if (primaryRotatable == null)
        {
            return;
        }

        // ShouldUseDynamicPrimaryFaceColliders returns false on every path, so this always turns
        // off face collider generation for the primary rotatable.
        primaryRotatable.generateFaceColliders = ShouldUseDynamicPrimaryFaceColliders(shape, model);
    }

    private static bool ShouldUseDynamicPrimaryFaceColliders(Shape4D.Shape4DType shape, ShapeModel4D model)
    {
        if (shape == Shape4D.Shape4DType.Custom && model == null)
        {
            return false;
        }

        if (model != null && model.IsValid())
        {
            _ = model.FaceCount;
        }

        return false;
    }

    /// <summary>
    /// Applies the face colour settings to the primary rotatable and to every rotatable under each
    /// non-null wrapper, using each wrapper's own shape type for profile lookup.
    /// </summary>
    private void ApplyDuocylinderColorContinuityToLoadedShapes()
    {
        if (primaryRotatable != null)
        {
            ApplyDuocylinderColorContinuity(primaryRotatable, primaryShapeType, primaryRotatable.gameObject);
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            GameObject shapeRoot = shapeWrappers[i];
            if (shapeRoot == null)
            {
                continue;
            }

            Shape4D.Shape4DType shape = ResolveShapeTypeForWrapper(shapeRoot);
            Rotatable4DObject[] rotatables = shapeRoot.GetComponentsInChildren<Rotatable4DObject>(true);
            for (int rotatableIndex = 0; rotatableIndex < rotatables.Length; rotatableIndex++)
            {
                ApplyDuocylinderColorContinuity(rotatables[rotatableIndex], shape, shapeRoot);
            }
        }
    }

    /// <summary>
    /// Same as the loaded-shapes pass but for one root. The optional profile is forwarded to
    /// override the one resolved from the root.
    /// </summary>
    private void ApplyDuocylinderColorContinuityToRoot(GameObject shapeRoot, Shape4D.Shape4DType shape, ShapeDialProfile profile = null)
    {
        if (shapeRoot == null)
        {
            return;
        }

        Rotatable4DObject[] rotatables = shapeRoot.GetComponentsInChildren<Rotatable4DObject>(true);
        for (int i = 0; i < rotatables.Length; i++)
        {
            ApplyDuocylinderColorContinuity(rotatables[i], shape, shapeRoot, profile);
        }
    }

    /// <summary>
    /// Takes the largest FaceCount among the rotatables under the root. A positive
    /// facePaletteColorCount in the profile replaces that value. The result is clamped to 1 through
    /// 250. For example, 24 faces with a profile count of 0 gives 24, a profile count of 300 gives
    /// 250, and no rotatables with no profile gives 1.
    /// </summary>
    private int ResolveEditableFacePaletteCount(GameObject shapeRoot, Shape4D.Shape4DType shape, ShapeDialProfile profile = null)
    {
        int maxFaceCount = 0;
        if (shapeRoot != null)
        {
            Rotatable4DObject[] rotatables = shapeRoot.GetComponentsInChildren<Rotatable4DObject>(true);
            for (int i = 0; i < rotatables.Length; i++)
            {
                if (rotatables[i] != null)
                {
                    maxFaceCount = Mathf.Max(maxFaceCount, rotatables[i].FaceCount);
                }
            }
        }

        if (profile != null)
        {
            maxFaceCount = profile.facePaletteColorCount > 0 ? profile.facePaletteColorCount : maxFaceCount;
        }

        return Mathf.Clamp(Mathf.Max(1, maxFaceCount), 1, 250);
    }

    /// <summary>
    /// Copies face colour settings from the resolved profile onto one rotatable and then refreshes
    /// its face colours, which must come after every field is set. Continuous-surface shapes take
    /// the profile continuity clamped to 0 through 1, and other shapes get their default
    /// continuity.
    /// </summary>
    private void ApplyDuocylinderColorContinuity(Rotatable4DObject rotatable, Shape4D.Shape4DType shape, GameObject profileRoot = null, ShapeDialProfile overrideProfile = null)
    {
        if (rotatable == null)
        {
            return;
        }

        ShapeDialProfile profile = ResolveShapeDialProfile(profileRoot, shape, overrideProfile);

        bool continuousSurfaceShape = SupportsContinuousSurfacePreset(shape);
        bool smoothShellShape = SupportsSmoothShellPreset(shape);
        rotatable.duocylinderColorContinuity = continuousSurfaceShape
            ? Mathf.Clamp01(profile.duocylinderColorContinuity)
            : ResolveDefaultColorContinuityForShape(shape);
        rotatable.useSmoothContinuousSurface = continuousSurfaceShape && profile.smoothContinuousSurfaceEnabled;
        rotatable.useSmoothShellSurface = smoothShellShape && profile.smoothShellSurfaceEnabled;
        // Opacity is floored at 0.05, so faces never become fully transparent.
        rotatable.faceOpacity = Mathf.Clamp(profile.faceAlpha, 0.05f, 1f);
        // Grayscale runs saturation from 0.9 down to 0. For example, 0 gives 0.9, 0.5 gives 0.45
        // and 1 gives 0. Mathf.Lerp clamps the grayscale value, so it stays in that range.
        rotatable.faceSaturation = Mathf.Clamp01(Mathf.Lerp(0.9f, 0f, profile.faceGrayscale));
        rotatable.faceBrightness = Mathf.Clamp01(profile.faceValue);
        // Mathf.Repeat wraps the hue into the range 0 to 1. For example, 1.25 becomes 0.25 and
        // -0.1 becomes 0.9.
        rotatable.faceHueOffset = Mathf.Repeat(profile.faceHue, 1f);
        rotatable.faceColorEffectMode = ResolveFaceColorEffectMode(profile);
        rotatable.faceColorRamp = BuildFaceRampColors(profile);
        // The palette length follows the editable count, so its size tracks the current face count
        // or the profile override.
        int editableFacePaletteCount = ResolveEditableFacePaletteCount(profileRoot, shape, profile);
        rotatable.facePaletteColors = BuildFacePaletteColors(profile, editableFacePaletteCount);
        rotatable.RefreshPsychedelicFaceColors();
    }
}
