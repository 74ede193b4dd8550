/*
 * Builds and manages the shape instances that GeometryManager places in the scene. Procedural
 * shapes get a Rotatable4DObject whose model, line-mesh mode and vertex budget are all set before
 * one explicit Generate call. Four topological types instead get a generator component, and their
 * detail counts are scaled between fixed bounds by the shape's surface-continuity dial. The rest
 * keeps the wrapper list, the primary rotatable, the selection set and the per-object lookup
 * tables in step through loading, pruning, selection and destruction, while OnValidate clamps
 * inspector fields into the ranges this code relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Shape4D;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Shared guard for optional prefab fields: a missing prefab logs a warning naming the field
    /// and yields null instead of throwing, so every caller must handle a null result.
    /// </summary>
    private GameObject InstantiatePrefab(GameObject prefab, string fieldName)
    {
        if (prefab == null)
        {
            Debug.LogWarning($"GeometryManager: {fieldName} is not assigned.");
            return null;
        }

        return Instantiate(prefab);
    }

    /// <summary>
    /// The model is built once and handed to the line-mesh mode, the vertex budget and the
    /// rotatable itself, so all three see the same vertex count. A non-null loadProfile overrides
    /// the dial settings for this one load.
    /// </summary>
    private GameObject CreateProceduralRotatableShape(Shape4D.Shape4DType shape, ShapeDialProfile loadProfile)
    {
        var root = new GameObject($"{shape}_Procedural");
        var rotatable = root.AddComponent<Rotatable4DObject>();
        // Turning off generation in Start, and passing generateOnAssign false to both setters
        // below, defers geometry building to the single Generate call at the end, after every
        // setting is in place.
        rotatable.generateOnStart = false;
        rotatable.batchedEdgeMaterial = defaultBatchedEdgeMaterial;
        // Scale is floored at BatchedLineThicknessTolerance, the same floor OnValidate applies to
        // proceduralScale.
        rotatable.scale = Mathf.Max(BatchedLineThicknessTolerance, proceduralScale);
        // Without an assigned prefab, a lazily created, inactive runtime template is used, so the
        // rotatable always gets a vertex and an edge object to copy.
        rotatable.vertexPrefab = defaultVertexPrefab != null ? defaultVertexPrefab : GetRuntimeVertexTemplate();
        rotatable.edgePrefab = defaultEdgePrefab != null ? defaultEdgePrefab : GetRuntimeEdgeTemplate();
        rotatable.SetProceduralShape(shape, generateOnAssign: false);
        ShapeModel4D model = BuildProceduralModelForShape(shape, overrideProfile: loadProfile);
        ApplyProceduralLineMeshMode(rotatable, shape, overrideProfile: loadProfile, model: model);
        rotatable.maxGeneratedVertexVisualObjects = ResolveGeneratedVertexVisualBudget(shape, model);
        // If the factory returns no model, the rotatable keeps only the procedural shape type set
        // above.
        if (model != null)
        {
            rotatable.SetModel(model, generateOnAssign: false);
        }

        ApplyDuocylinderColorContinuity(rotatable, shape, overrideProfile: loadProfile);
        rotatable.Generate();
        return root;
    }

    /// <summary>
    /// With disableTopologicalAutoRotationByDefault set, each topological fallback starts with
    /// rotation and flow motion off. A line material is created only when the component has none
    /// assigned.
    /// </summary>
    private GameObject CreateTwistorFallback()
    {
        var root = new GameObject("TwistorField_Procedural");
        var twistor = root.AddComponent<TwistorGenerator>();
        if (disableTopologicalAutoRotationByDefault)
        {
            twistor.enableRotation = false;
            twistor.enableFlowMotion = false;
        }

        // The current twistor count is raised to at least MaxSdfFractalIterations and capped by a
        // dial-driven value between 40 and MaxPrimaryDynamicFaceColliderVertices.
        twistor.twistorCount = ClampDetail(
            twistor.twistorCount,
            MaxSdfFractalIterations,
            ResolveTopologicalDetailSegments(Shape4D.Shape4DType.TwistorField, 40, MaxPrimaryDynamicFaceColliderVertices));
        if (twistor.lineMaterial == null)
        {
            twistor.lineMaterial = CreateRuntimeLineMaterial(defaultTopologicalLineColor);
        }

        return root;
    }

    private GameObject CreateHopfFallback()
    {
        var root = new GameObject("HopfFibration_Procedural");
        var hopf = root.AddComponent<HopfFibrationGenerator>();
        if (disableTopologicalAutoRotationByDefault)
        {
            hopf.enableRotation = false;
            hopf.enableFlowMotion = false;
        }

        // Both Hopf detail counts go through ClampDetail: the existing component value is kept
        // when it lies between the given floor and a dial-driven ceiling.
        hopf.fiberCount = ClampDetail(
            hopf.fiberCount,
            MaxPrimaryDynamicFaceColliderFaces,
            ResolveTopologicalDetailSegments(Shape4D.Shape4DType.HopfFibration, MaxPrimaryDynamicFaceColliderVertices, 88));
        hopf.pointsPerFiber = ClampDetail(
            hopf.pointsPerFiber,
            MaxPrimaryDynamicFaceColliderVertices,
            ResolveTopologicalDetailSegments(Shape4D.Shape4DType.HopfFibration, 88, 128));
        // At least 6 rounded segments and a line width of at least 0.012 are enforced, but larger
        // authored values are kept.
        hopf.roundedLineSegments = Mathf.Max(hopf.roundedLineSegments, 6);
        hopf.lineWidth = Mathf.Max(0.012f, hopf.lineWidth);
        if (hopf.fiberMaterial == null)
        {
            hopf.fiberMaterial = CreateRuntimeLineMaterial(defaultTopologicalLineColor);
        }

        return root;
    }

    private GameObject CreateCliffordFallback()
    {
        var root = new GameObject("CliffordTorus_Procedural");
        var clifford = root.AddComponent<CliffordTorusGenerator>();
        if (disableTopologicalAutoRotationByDefault)
        {
            clifford.enableRotation = false;
            clifford.enableFlowMotion = false;
        }
        // The Clifford torus always builds both wireframe and surface, so a line material and a
        // surface material are each supplied if missing.
        clifford.generateWireframe = true;
        clifford.generateSurface = true;
        clifford.segments = ClampDetail(
            clifford.segments,
            MaxPrimaryDynamicFaceColliderVertices,
            ResolveTopologicalDetailSegments(Shape4D.Shape4DType.CliffordTorus, 88, 128));
        clifford.circlePoints = ClampDetail(
            clifford.circlePoints,
            MaxPrimaryDynamicFaceColliderFaces,
            ResolveTopologicalDetailSegments(Shape4D.Shape4DType.CliffordTorus, MaxPrimaryDynamicFaceColliderVertices, 96));
        clifford.roundedLineSegments = Mathf.Max(clifford.roundedLineSegments, 6);
        if (clifford.torusMaterial == null)
        {
            clifford.torusMaterial = CreateRuntimeLineMaterial(defaultTopologicalLineColor);
        }
        if (clifford.surfaceMaterial == null)
        {
            clifford.surfaceMaterial = CreateRuntimeSurfaceMaterial(defaultTopologicalSurfaceColor);
        }

        return root;
    }

    private GameObject CreateKleinBottleFallback()
    {
        var root = new GameObject("KleinBottle_Procedural");
        var klein = root.AddComponent<KleinBottleGenerator>();
        if (disableTopologicalAutoRotationByDefault)
        {
            klein.rotate = false;
            klein.enableFlowMotion = false;
        }
        // As with the Clifford torus, both wireframe and surface are enabled. The u and v grid
        // counts are clamped separately, with v floored at 20 and capped by a dial value between
        // 28 and 40.
        klein.generateWireframe = true;
        klein.generateSurface = true;
        klein.uSegments = ClampDetail(
            klein.uSegments,
            MaxPrimaryDynamicFaceColliderFaces,
            ResolveTopologicalDetailSegments(Shape4D.Shape4DType.KleinBottle, 56, 80));
        klein.vSegments = ClampDetail(
            klein.vSegments,
            20,
            ResolveTopologicalDetailSegments(Shape4D.Shape4DType.KleinBottle, 28, 40));
        klein.roundedLineSegments = Mathf.Max(klein.roundedLineSegments, 6);
        if (klein.lineMaterial == null)
        {
            klein.lineMaterial = CreateRuntimeLineMaterial(defaultTopologicalLineColor);
        }
        if (klein.surfaceMaterial == null)
        {
            klein.surfaceMaterial = CreateRuntimeSurfaceMaterial(defaultTopologicalSurfaceColor);
        }

        return root;
    }

    /// <summary>
    /// The checks run in order, so the first match wins. No model, or zero vertices, gives 1024.
    /// The four named light-budget shapes are capped at 96, even when they are also dense. Any
    /// model above DenseShapeVertexVisualBudget, or one of the listed heavy shapes, is capped at
    /// that budget, and everything else at 1024. Example: a Tiger model with 500 vertices gets 96,
    /// while an unlisted shape with 40 vertices gets 40.
    /// </summary>
    private int ResolveGeneratedVertexVisualBudget(Shape4D.Shape4DType shape, ShapeModel4D model)
    {
        int vertexCount = model != null ? Mathf.Max(0, model.VertexCount) : 0;
        if (vertexCount <= 0)
        {
            return 1024;
        }

        if (shape == Shape4D.Shape4DType.Tiger ||
            shape == Shape4D.Shape4DType.ThreeTorus ||
            shape == Shape4D.Shape4DType.SpunTrefoil ||
            shape == Shape4D.Shape4DType.WelsatecSurface)
        {
            return Mathf.Min(vertexCount, 96);
        }

        if (vertexCount > DenseShapeVertexVisualBudget ||
            shape == Shape4D.Shape4DType.HundredTwentyCell ||
            shape == Shape4D.Shape4DType.SixHundredCell ||
            shape == Shape4D.Shape4DType.GrandAntiprism ||
            shape == Shape4D.Shape4DType.Spherinder ||
            shape == Shape4D.Shape4DType.TwistedTorus4D ||
            shape == Shape4D.Shape4DType.MoebiusTube ||
            shape == Shape4D.Shape4DType.Cubinder)
        {
            return Mathf.Min(vertexCount, DenseShapeVertexVisualBudget);
        }

        return Mathf.Min(vertexCount, 1024);
    }

    /// <summary>
    /// Short form for fallbacks that have no shape root or override profile; it always falls
    /// through to the default dial profile for the shape.
    /// </summary>
    private int ResolveTopologicalDetailSegments(Shape4D.Shape4DType shape, int minSegments, int maxSegments)
    {
        return ResolveTopologicalDetailSegments(shape, null, minSegments, maxSegments);
    }

    private int ResolveTopologicalDetailSegments(
        Shape4D.Shape4DType shape,
        GameObject shapeRoot,
        int minSegments,
        int maxSegments,
        ShapeDialProfile overrideProfile = null)
    {
        // The floor of 8 and maxDetail >= minDetail hold even for bad arguments: (4, 2) becomes
        // the range 8..8.
        int minDetail = Mathf.Max(8, minSegments);
        int maxDetail = Mathf.Max(minDetail, maxSegments);
        // A shape root or an override profile triggers a full profile lookup; otherwise the
        // per-type default profile is used. When neither yields a profile, the manager-wide
        // default continuity applies.
        ShapeDialProfile profile = shapeRoot != null || overrideProfile != null
            ? ResolveShapeDialProfile(shapeRoot, shape, overrideProfile)
            : EnsureDefaultShapeDialProfile(shape);
        float continuity = Mathf.Clamp01(profile != null
            ? profile.duocylinderSurfaceContinuity
            : defaultDuocylinderSurfaceContinuity);
        float detailT = ResolveMeshContinuityT(continuity);
        // The continuity factor interpolates linearly and rounds to the nearest integer. Example:
        // range 56..80 with detailT 0.5 gives 68, and detailT 0 gives 56.
        return Mathf.RoundToInt(Mathf.Lerp(minDetail, maxDetail, detailT));
    }

    /// <summary>
    /// The lower bound wins over the upper one: the floor is at least 1, and the ceiling is lifted
    /// to the floor if it is lower. Example: current 12 with range 20..40 gives 20, current 50
    /// gives 40, and current 30 stays 30.
    /// </summary>
    private static int ClampDetail(int current, int minSegments, int maxSegments)
    {
        int minDetail = Mathf.Max(1, minSegments);
        int maxDetail = Mathf.Max(minDetail, maxSegments);
        return Mathf.Clamp(Mathf.Max(minDetail, current), minDetail, maxDetail);
    }

    /// <summary>
    /// The sphere is created on first use and cached in runtimeVertexTemplate, so later calls
    /// return the same object until OnDestroy removes it.
    /// </summary>
    private GameObject GetRuntimeVertexTemplate()
    {
        if (runtimeVertexTemplate != null)
        {
            return runtimeVertexTemplate;
        }

        runtimeVertexTemplate = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        runtimeVertexTemplate.name = "RuntimeVertexTemplate";
        runtimeVertexTemplate.transform.localScale = Vector3.one * 0.08f;
        // CreatePrimitive normally attaches a SphereCollider already. The check still guarantees
        // an enabled collider, so copies of the template can be hit by ray or grab queries.
        var collider = runtimeVertexTemplate.GetComponent<SphereCollider>();
        if (collider == null)
        {
            collider = runtimeVertexTemplate.AddComponent<SphereCollider>();
        }
        collider.enabled = true;
        // The template stays inactive so it never renders or collides itself; only the copies made
        // from it are used.
        runtimeVertexTemplate.SetActive(false);
        return runtimeVertexTemplate;
    }

    private GameObject GetRuntimeEdgeTemplate()
    {
        if (runtimeEdgeTemplate != null)
        {
            return runtimeEdgeTemplate;
        }

        runtimeEdgeTemplate = new GameObject("RuntimeEdgeTemplate");
        var line = runtimeEdgeTemplate.AddComponent<LineRenderer>();
        // Local-space positions with two points let a copy draw one edge relative to its own
        // transform.
        line.useWorldSpace = false;
        line.positionCount = 2;
        line.widthMultiplier = 0.02f;
        runtimeEdgeTemplate.SetActive(false);
        return runtimeEdgeTemplate;
    }

    /// <summary>
    /// Unity calls this in the editor when inspector values change or load, so each field is forced
    /// back into its valid range. Several clamps depend on fields clamped earlier in this method.
    /// </summary>
    private void OnValidate()
    {
        // Each manual floor here keeps a later division, lerp or count from seeing zero or
        // negative values.
        if (currentDimension < 1) currentDimension = 1;
        if (proceduralScale < BatchedLineThicknessTolerance) proceduralScale = BatchedLineThicknessTolerance;
        if (shapeScale < 0.1f) shapeScale = 0.1f;
        if (vertexSizeMultiplier < MinVertexSizeMultiplier) vertexSizeMultiplier = MinVertexSizeMultiplier;
        colorCycleSpeedMultiplier = ClampColorCycleSpeed(colorCycleSpeedMultiplier);
        duocylinderSurfaceContinuity = Mathf.Clamp01(duocylinderSurfaceContinuity);
        duocylinderColorContinuity = Mathf.Clamp01(duocylinderColorContinuity);
        sdfSliceW = Mathf.Clamp(sdfSliceW, -1.5f, 1.5f);
        sdfSliceThickness = Mathf.Clamp(sdfSliceThickness, 0.035f, 0.36f);
        sdfGridResolution = Mathf.Clamp(sdfGridResolution, 6, 20);
        sdfFractalIterations = SanitizeSdfFractalIterations(sdfFractalIterations);
        sdfFractalBailout = SdfAuthoringSettings4D.SanitizeFractalBailout(sdfFractalBailout);
        sdfCsgBlend = SdfAuthoringSettings4D.SanitizeCsgBlend(sdfCsgBlend);
        sdfFractalPresetIndex = ShapeModelFactory4D.SanitizeSdfFractalPresetIndex(sdfFractalPresetIndex);
        sdfCsgPresetIndex = ShapeModelFactory4D.SanitizeSdfCsgPresetIndex(sdfCsgPresetIndex);
        defaultPolytopeSliceSourceIndex = ShapeModelFactory4D.SanitizePolytopeSliceSourceIndex(defaultPolytopeSliceSourceIndex);
        defaultCoxeterPresetIndex = ShapeModelFactory4D.SanitizeFiniteCoxeterPresetIndex(defaultCoxeterPresetIndex);
        defaultCoxeterM01 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(defaultCoxeterM01);
        defaultCoxeterM02 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(defaultCoxeterM02);
        defaultCoxeterM03 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(defaultCoxeterM03);
        defaultCoxeterM12 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(defaultCoxeterM12);
        defaultCoxeterM13 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(defaultCoxeterM13);
        defaultCoxeterM23 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(defaultCoxeterM23);
        defaultZonotopeGeneratorCount = ShapeModelFactory4D.SanitizeZonotopeGeneratorCount(defaultZonotopeGeneratorCount);
        defaultZonotopeSpread = ShapeModelFactory4D.SanitizeZonotopeSpread(defaultZonotopeSpread);
        defaultZonotopeWShear = ShapeModelFactory4D.SanitizeZonotopeWShear(defaultZonotopeWShear);
        defaultSweepTubePathPresetIndex = ShapeModelFactory4D.SanitizeSweepTubePathPresetIndex(defaultSweepTubePathPresetIndex);
        defaultSweepTubePathSegments = ShapeModelFactory4D.SanitizeSweepTubePathSegments(defaultSweepTubePathSegments);
        defaultSweepTubeRadialSegments = ShapeModelFactory4D.SanitizeSweepTubeRadialSegments(defaultSweepTubeRadialSegments);
        defaultSweepTubeRadius = ShapeModelFactory4D.SanitizeSweepTubeRadius(defaultSweepTubeRadius);
        defaultSweepTubeWWarp = ShapeModelFactory4D.SanitizeSweepTubeWWarp(defaultSweepTubeWWarp);
        defaultHalfspaceFamilyIndex = ShapeModelFactory4D.SanitizeHalfspaceFamilyIndex(defaultHalfspaceFamilyIndex);
        defaultHalfspaceOffset = ShapeModelFactory4D.SanitizeHalfspaceOffset(defaultHalfspaceOffset);
        defaultHalfspaceSkew = ShapeModelFactory4D.SanitizeHalfspaceSkew(defaultHalfspaceSkew);
        defaultConvexHullPresetIndex = ShapeModelFactory4D.SanitizeConvexHullPresetIndex(defaultConvexHullPresetIndex);
        defaultConvexHullSpread = ShapeModelFactory4D.SanitizeConvexHullSpread(defaultConvexHullSpread);
        defaultConvexHullWStretch = ShapeModelFactory4D.SanitizeConvexHullWStretch(defaultConvexHullWStretch);
        defaultCustomPolyhedralFamilyIndex = ShapeModelFactory4D.SanitizeCustomPolyhedralFamilyIndex(Shape4D.Shape4DType.CustomPolyhedralPrism4D, defaultCustomPolyhedralFamilyIndex);
        defaultCustomPolyhedralScale = ShapeModelFactory4D.SanitizeCustomPolyhedralScale(defaultCustomPolyhedralScale);
        defaultCustomPolyhedralHalfLengthW = ShapeModelFactory4D.SanitizeCustomPolyhedralHalfLengthW(defaultCustomPolyhedralHalfLengthW);
        defaultCustomImportMeshModeIndex = ShapeModelFactory4D.SanitizeCustomImportMeshModeIndex(defaultCustomImportMeshModeIndex);
        defaultCustomImportMeshPrismScale = ShapeModelFactory4D.SanitizeCustomImportMeshPrismScale(defaultCustomImportMeshPrismScale);
        defaultCustomImportMeshPrismHalfLengthW = ShapeModelFactory4D.SanitizeCustomImportMeshPrismHalfLengthW(defaultCustomImportMeshPrismHalfLengthW);
        defaultHoneycombExtent = SanitizeHoneycombExtent(defaultHoneycombExtent);
        defaultHoneycombSpacing = SanitizeHoneycombSpacing(defaultHoneycombSpacing);
        // The upper bound is floored at 0, so a lattice count of zero still gives the valid range
        // 0..0 rather than an inverted clamp.
        defaultHoneycombLatticeIndex = Mathf.Clamp(
            defaultHoneycombLatticeIndex,
            0,
            Mathf.Max(0, ShapeModelFactory4D.HoneycombLatticeCount - 1));
        defaultHoneycombOriginPresetIndex = ShapeModelFactory4D.SanitizeHoneycombOriginPresetIndex(defaultHoneycombOriginPresetIndex);
        duocylinderCenterSubdivisionThreshold = Mathf.Clamp01(duocylinderCenterSubdivisionThreshold);
        // Min is clamped before max, so max can then be lifted to at least min. Reversing these
        // two steps could leave max below min.
        duocylinderMinSegments = Mathf.Max(4, duocylinderMinSegments);
        duocylinderMaxSegments = Mathf.Max(duocylinderMinSegments, duocylinderMaxSegments);
        superDuocylinderMinSegments = Mathf.Max(4, superDuocylinderMinSegments);
        superDuocylinderMaxSegments = Mathf.Max(superDuocylinderMinSegments, superDuocylinderMaxSegments);
        hyperbolicCurvature = Mathf.Clamp(hyperbolicCurvature, 0.1f, 3f);
        edgeThicknessMultiplier = Mathf.Clamp(edgeThicknessMultiplier, 0.02f, MaxVertexTrailLifetimeSeconds);
        // The precise-thickness edge limit is raised to at least the low-impact limit, which keeps
        // the two thresholds ordered.
        maxLineRendererEdgesForLowImpactThickness = Mathf.Max(
            MaxPrimaryDynamicFaceColliderVertices,
            maxLineRendererEdgesForLowImpactThickness);
        maxLineRendererEdgesForPreciseThickness = Mathf.Max(
            maxLineRendererEdgesForLowImpactThickness,
            maxLineRendererEdgesForPreciseThickness);
        lowImpactThicknessDelta = Mathf.Clamp(lowImpactThicknessDelta, MinVertexSizeMultiplier, 0.5f);
        maxInteractiveVertexGrabColliders = Mathf.Max(16, maxInteractiveVertexGrabColliders);
        if (multiShapePlacementSpacing < 0.1f) multiShapePlacementSpacing = 0.1f;
        if (multiShapePlacementRingDepthSpacing < 0.05f) multiShapePlacementRingDepthSpacing = 0.05f;
        if (placementsPerRing < 1) placementsPerRing = 1;
        multiShapePlacementArcDegrees = Mathf.Clamp(multiShapePlacementArcDegrees, 45f, 170f);
        // The arc has already been clamped to 45..170, so the clear zone is capped at half the arc
        // minus one degree. Example: an arc of 90 allows at most 44 degrees, leaving part of each
        // half-arc for placements.
        multiShapePlacementCenterClearDegrees = Mathf.Clamp(
            multiShapePlacementCenterClearDegrees,
            0f,
            Mathf.Max(0f, multiShapePlacementArcDegrees * 0.5f - 1f));
        if (maxMultiShapeInstances < 1) maxMultiShapeInstances = 1;
        if (maxVertexLabelsPerShape < 0) maxVertexLabelsPerShape = 0;
    }

    /// <summary>
    /// isDestroying is set before any teardown, so code reached during the wrapper destruction
    /// below can tell the manager is going away.
    /// </summary>
    private void OnDestroy()
    {
        isDestroying = true;
        DestroyAllShapeWrappers();
        if (runtimeVertexTemplate != null) Destroy(runtimeVertexTemplate);
        if (runtimeEdgeTemplate != null) Destroy(runtimeEdgeTemplate);
        if (edgeEffectOverlayStates.Count > 0)
        {
            // The loop runs over a snapshot list instead of the dictionary's Values, so the
            // per-overlay destroy call cannot break the enumeration. The dictionary is cleared
            // only afterwards.
            var overlays = new List<EdgeEffectOverlayState>(edgeEffectOverlayStates.Values);
            for (int i = 0; i < overlays.Count; i++)
            {
                DestroyRuntimeEdgeEffectOverlayState(overlays[i]);
            }

            edgeEffectOverlayStates.Clear();
        }
        // The cached base values and profiles are keyed per object or per shape. Clearing them
        // drops references to objects that are about to be destroyed.
        baseVertexScales.Clear();
        baseLineWidths.Clear();
        baseEdgeMaterialColors.Clear();
        baseColliderEnabledStates.Clear();
        basePsychedelicCycleSpeeds.Clear();
        baseTwistorColorCycleSpeeds.Clear();
        baseHopfFlowSpeeds.Clear();
        baseTorusFlowSpeeds.Clear();
        baseKleinFlowSpeeds.Clear();
        baseTwistorRotationSpeeds.Clear();
        baseHopfRotationSpeeds.Clear();
        baseTorusRotationSpeeds.Clear();
        baseKleinRotationSpeeds.Clear();
        wrapperShapeTypes.Clear();
        runtimeShapeProfiles.Clear();
        defaultShapeDialProfiles.Clear();
        soloShapeRuntimeIds.Clear();
        customShapeOverrideModel = null;
        customShapeSourceLabel = string.Empty;
        customImportedObjSourceVertices = null;
        customImportedObjSourceFaces = null;
    }

    /// <summary>
    /// Only shapes that build a ShapeModel4D directly or come from a custom import can be shown on
    /// the primary Rotatable4DObject.
    /// </summary>
    public static bool CanUsePrimaryRotatableRoute(Shape4D.Shape4DType shape)
    {
        ShapeGeometryRoute4D route = ShapeModelFactory4D.GetRuntimeGeometryRoute(shape);
        return route == ShapeGeometryRoute4D.DirectShapeModel ||
               route == ShapeGeometryRoute4D.CustomImport;
    }

    /// <summary>
    /// Generator-backed shapes count as instantiable only when one of the four validated fallback
    /// builders exists for them. Any other route returns false.
    /// </summary>
    public static bool CanCreateRuntimeInstanceRoute(Shape4D.Shape4DType shape)
    {
        ShapeGeometryRoute4D route = ShapeModelFactory4D.GetRuntimeGeometryRoute(shape);
        switch (route)
        {
            case ShapeGeometryRoute4D.DirectShapeModel:
            case ShapeGeometryRoute4D.CustomImport:
                return true;
            case ShapeGeometryRoute4D.GameObjectGenerator:
                return HasValidatedGameObjectGeneratorInstanceRoute(shape);
            default:
                return false;
        }
    }

    public static bool HasValidatedGameObjectGeneratorInstanceRoute(Shape4D.Shape4DType shape)
    {
        // These four types match the CreateTwistorFallback, CreateHopfFallback,
        // CreateCliffordFallback and CreateKleinBottleFallback builders.
        return shape == Shape4D.Shape4DType.TwistorField ||
               shape == Shape4D.Shape4DType.HopfFibration ||
               shape == Shape4D.Shape4DType.CliffordTorus ||
               shape == Shape4D.Shape4DType.KleinBottle;
    }

    private bool CanUsePrimaryRotatable(Shape4D.Shape4DType shape)
    {
        return CanUsePrimaryRotatableRoute(shape);
    }

    /// <summary>
    /// The primary slot can take an additive load only when it exists and is not already registered
    /// in runtimeShapeIds as a runtime shape.
    /// </summary>
    private bool IsPrimarySlotAvailableForAdditiveLoad()
    {
        if (primaryRotatable == null)
        {
            return false;
        }

        return !runtimeShapeIds.ContainsKey(primaryRotatable.gameObject);
    }

    private void ShowPrimary(bool visible)
    {
        if (primaryRotatable == null)
        {
            return;
        }

        // Showing runs visual defaults, then labels, then visual channels on the primary. Hiding
        // only clears its labels, so no stale labels stay on an inactive object.
        primaryRotatable.gameObject.SetActive(visible);
        if (visible)
        {
            ApplyStartupShapeVisualDefaults(primaryRotatable.gameObject, primaryShapeType);
            ApplyLabelsForShapeContext(primaryRotatable.gameObject, primaryShapeType);
            ApplyVisualChannels(primaryRotatable.gameObject);
        }
        else
        {
            ClearShapeLabels(primaryRotatable.gameObject);
        }
    }

    /// <summary>
    /// An existing HyperbolicTransformManager is reused, and one is added only when none exists.
    /// Its references and target are rewired on every call, so repeated calls stay idempotent.
    /// </summary>
    private void EnsurePrimarySpaceTransform()
    {
        if (primaryRotatable == null)
        {
            return;
        }

        if (primaryHyperbolicTransform == null)
        {
            primaryHyperbolicTransform = primaryRotatable.gameObject.GetComponent<HyperbolicTransformManager>();
        }

        if (primaryHyperbolicTransform == null)
        {
            primaryHyperbolicTransform = primaryRotatable.gameObject.AddComponent<HyperbolicTransformManager>();
        }

        primaryHyperbolicTransform.geometryManager = this;
        primaryHyperbolicTransform.labelManager = labelManager;
        primaryHyperbolicTransform.SetTarget(primaryRotatable.gameObject);
    }

    private void DestroyAllShapeWrappers()
    {
        // Outside Play mode, Unity does not allow Destroy, so edit-time teardown uses
        // DestroyImmediate.
        bool editorDestroy = !Application.isPlaying;

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            GameObject wrapper = shapeWrappers[i];
            if (wrapper != null)
            {
                // Each wrapper is removed from the type and id lookups before it is destroyed,
                // while it is still a valid key.
                wrapperShapeTypes.Remove(wrapper);
                RemoveRuntimeShapeId(wrapper);
                if (editorDestroy)
                {
                    DestroyImmediate(wrapper);
                }
                else
                {
                    Destroy(wrapper);
                }
            }
        }

        // After the loop, every list and pointer tied to wrappers is reset, including the
        // placement counter and the selection, and input routing is refreshed to match the empty
        // scene.
        shapeWrappers.Clear();
        wrapperShapeTypes.Clear();
        activeWrapper = null;
        activeExternalRotationController = null;
        multiShapePlacementCount = 0;
        selectedShapeRoots.Clear();
        UpdateInputRouting();
    }

    /// <summary>
    /// Single-shape mode allows only one wrapper. Nothing happens in multi-shape mode or with one
    /// or no wrappers, and the check repeats after pruning.
    /// </summary>
    private void EnforceSingleShapeModeWrapperExclusivity(GameObject preferredRoot)
    {
        if (multiShapeMode || shapeWrappers.Count <= 1)
        {
            return;
        }

        PruneShapeWrappers();
        if (shapeWrappers.Count <= 1)
        {
            return;
        }

        // The wrapper to keep is picked in priority order: the preferred root if it is listed,
        // then the active wrapper if it is listed, otherwise the last wrapper in the list.
        GameObject keep = preferredRoot != null && shapeWrappers.Contains(preferredRoot)
            ? preferredRoot
            : activeWrapper != null && shapeWrappers.Contains(activeWrapper)
                ? activeWrapper
                : shapeWrappers[shapeWrappers.Count - 1];
        bool editorDestroy = !Application.isPlaying;
        int removedCount = 0;
        // The loop walks backwards so that RemoveAt does not shift the indices still to be
        // visited.
        for (int i = shapeWrappers.Count - 1; i >= 0; i--)
        {
            GameObject wrapper = shapeWrappers[i];
            if (wrapper == null || wrapper == keep)
            {
                continue;
            }

            shapeWrappers.RemoveAt(i);
            wrapperShapeTypes.Remove(wrapper);
            RemoveRuntimeShapeId(wrapper);
            if (editorDestroy)
            {
                DestroyImmediate(wrapper);
            }
            else
            {
                Destroy(wrapper);
            }
            removedCount++;
        }

        // If no wrapper was removed, the active wrapper, the selection and the shape context are
        // left unchanged.
        if (removedCount <= 0)
        {
            return;
        }

        activeWrapper = keep;
        // The kept wrapper becomes the active, exclusively selected shape. The shape context is
        // updated only when its type is known.
        activeExternalRotationController = ResolveExternalRotationController(keep);
        SetExclusiveSelectedShape(keep);
        if (keep != null && TryGetShapeType(keep, out Shape4D.Shape4DType activeShape))
        {
            SetCurrentShapeContext(keep, activeShape, false);
        }

        RuntimeBreadcrumbLog.Write(
            "startup",
            $"Removed {removedCount} duplicate single-shape wrapper(s); kept {(keep != null ? keep.name : "none")}.");
    }

    /// <summary>
    /// An out-of-range index is ignored. Selection changes only when TrySetCurrentShapeRoot accepts
    /// the target.
    /// </summary>
    private void SelectShapeByIndex(int index)
    {
        if (index < 0 || index >= shapeWrappers.Count)
        {
            return;
        }

        GameObject target = shapeWrappers[index];
        if (TrySetCurrentShapeRoot(target))
        {
            SetExclusiveSelectedShape(target);
        }
    }

    /// <summary>
    /// TrySetCurrentShapeRoot must succeed first; a rejected root leaves the selection untouched
    /// and returns false.
    /// </summary>
    private bool SelectShapeRoot(GameObject selectionRoot, bool publishSelectionMessage)
    {
        if (!TrySetCurrentShapeRoot(selectionRoot))
        {
            return false;
        }

        SetExclusiveSelectedShape(selectionRoot);
        if (publishSelectionMessage)
        {
            GameEventBus.PublishMessage(BuildSingleSelectionMessage(selectionRoot));
        }

        return true;
    }

    /// <summary>
    /// The root is added to the existing selection without duplicates. A message goes out for a
    /// single selection, or when a newly added root enlarges a multi-selection. Re-adding a root
    /// already in a multi-selection publishes nothing.
    /// </summary>
    private bool AddShapeRootToSelection(GameObject selectionRoot, bool publishSelectionMessage)
    {
        if (!TrySetCurrentShapeRoot(selectionRoot))
        {
            return false;
        }

        PruneSelectedShapeRoots();
        bool added = !selectedShapeRoots.Contains(selectionRoot);
        if (added)
        {
            selectedShapeRoots.Add(selectionRoot);
        }

        if (publishSelectionMessage)
        {
            if (selectedShapeRoots.Count == 1)
            {
                GameEventBus.PublishMessage(BuildSingleSelectionMessage(selectionRoot));
            }
            else if (added)
            {
                PublishSelectionScopeMessage();
            }
        }

        return true;
    }

    /// <summary>
    /// Grab variants pass refreshInteractionState false and publish no selection messages, unlike
    /// the plain selection methods.
    /// </summary>
    private bool SelectShapeRootForGrab(GameObject selectionRoot)
    {
        if (!TrySetCurrentShapeRoot(selectionRoot, refreshInteractionState: false))
        {
            return false;
        }

        SetExclusiveSelectedShape(selectionRoot);
        return true;
    }

    /// <summary>
    /// Same add-without-duplicates step as AddShapeRootToSelection, but with no interaction refresh
    /// and no messages.
    /// </summary>
    private bool AddShapeRootToSelectionForGrab(GameObject selectionRoot)
    {
        if (!TrySetCurrentShapeRoot(selectionRoot, refreshInteractionState: false))
        {
            return false;
        }

        PruneSelectedShapeRoots();
        if (!selectedShapeRoots.Contains(selectionRoot))
        {
            selectedShapeRoots.Add(selectionRoot);
        }

        return true;
    }

    /// <summary>
    /// Maps any transform hit to its top-level shape root. The primary is checked first, then
    /// wrappers in list order, and the first match wins. IsChildOf is also true for the root
    /// itself, and null is returned when nothing owns the transform.
    /// </summary>
    private GameObject ResolveShapeSelectionRoot(Transform target)
    {
        if (target == null)
        {
            return null;
        }

        if (IsPrimaryShapeLoaded() && target.IsChildOf(primaryRotatable.transform))
        {
            return primaryRotatable.gameObject;
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            GameObject wrapper = shapeWrappers[i];
            if (wrapper != null && target.IsChildOf(wrapper.transform))
            {
                return wrapper;
            }
        }

        return null;
    }

}
