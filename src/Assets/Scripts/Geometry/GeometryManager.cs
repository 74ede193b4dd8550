/*
 * Builds ShapeDialProfile instances for GeometryManager; each one bundles a shape's visual,
 * geometric and auto-rotation settings. CloneShapeDialProfile copies a profile field by field and
 * passes most values through a clamp or a sanitizer helper. Given null, it instead returns a
 * profile built from the manager's generic default* fields. CreateDefaultShapeDialProfile builds a
 * fresh profile tuned to one Shape4DType through shape-specific resolvers. It then lets
 * ApplyDefaultFiniteCoxeterEdges overwrite the finite Coxeter edge orders. Both methods construct
 * and return a new ShapeDialProfile object.
 */
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Transformers;
using UnityEngine.XR.Management;

using Shape4DType = Shape4D.Shape4DType;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Returns a new profile whose values come from source but are clamped or sanitized on the way;
    /// null is answered with a profile of manager-wide defaults. Order matters in the clone path:
    /// helpers that read the half-built clone (EnsureFaceRampDefaults,
    /// SanitizeAutoRotateWanderRange) run only after every field is assigned. The Coxeter edge
    /// orders are copied raw first and sanitized in a final pass.
    /// </summary>
    private ShapeDialProfile CloneShapeDialProfile(ShapeDialProfile source)
    {
        // A null source is not treated as an error: the method falls back to the manager's
        // default* fields, so the caller still receives a complete profile.
        if (source == null)
        {
            // This fallback has no shape to go on, unlike CreateDefaultShapeDialProfile. So face
            // alpha, continuity, visibility, psychedelic mode and auto-rotate come from the
            // generic default fields, and hue, grayscale and value are used as stored, with no
            // wrapping or clamping. It also sets the face ramp and palette to one stop and one
            // colour at active index 0, which the shape-based builder leaves untouched.
            var defaults = new ShapeDialProfile
            {
                shapeScale = Mathf.Max(0.1f, defaultShapeScale),
                vertexSizeMultiplier = Mathf.Max(MinVertexSizeMultiplier, defaultVertexSizeMultiplier),
                edgeThicknessMultiplier = Mathf.Clamp(defaultEdgeThicknessMultiplier, 0.02f, MaxVertexTrailLifetimeSeconds),
                vertexHue = defaultVertexHue,
                vertexGrayscale = defaultVertexGrayscale,
                vertexValue = defaultVertexValue,
                vertexAlpha = 1f,
                vertexEffectMode = VertexEffectMode.Off,
                vertexTrailLifetimeSeconds = DefaultVertexTrailLifetimeSeconds,
                edgeHue = defaultEdgeHue,
                edgeGrayscale = defaultEdgeGrayscale,
                edgeValue = defaultEdgeValue,
                faceHue = defaultFaceHue,
                faceGrayscale = defaultFaceGrayscale,
                faceValue = defaultFaceValue,
                faceAlpha = defaultFaceAlpha,
                faceRampStopCount = 1,
                faceRampActiveStopIndex = 0,
                faceRampColors = CreateDefaultFaceRampColors(1),
                faceRampColor0 = DefaultFaceRampColor(0),
                faceRampColor1 = DefaultFaceRampColor(1),
                faceRampColor2 = DefaultFaceRampColor(2),
                faceRampColor3 = DefaultFaceRampColor(3),
                faceRampColor4 = DefaultFaceRampColor(4),
                facePaletteColorCount = 1,
                facePaletteActiveFaceIndex = 0,
                facePaletteColors = CreateDefaultFacePaletteColors(1),
                labelHue = defaultLabelHue,
                labelGrayscale = defaultLabelGrayscale,
                colorCycleSpeedMultiplier = ClampColorCycleSpeed(defaultColorCycleSpeedMultiplier),
                duocylinderSurfaceContinuity = Mathf.Clamp01(defaultDuocylinderSurfaceContinuity),
                duocylinderColorContinuity = Mathf.Clamp01(defaultDuocylinderColorContinuity),
                sdfSliceW = Mathf.Clamp(defaultSdfSliceW, -1.5f, 1.5f),
                sdfSliceThickness = Mathf.Clamp(defaultSdfSliceThickness, 0.035f, 0.36f),
                sdfGridResolution = Mathf.Clamp(defaultSdfGridResolution, 6, 20),
                sdfFractalIterations = SanitizeSdfFractalIterations(defaultSdfFractalIterations),
                sdfFractalBailout = SdfAuthoringSettings4D.SanitizeFractalBailout(defaultSdfFractalBailout),
                sdfCsgBlend = SdfAuthoringSettings4D.SanitizeCsgBlend(defaultSdfCsgBlend),
                sdfFractalPresetIndex =
                    ShapeModelFactory4D.SanitizeSdfFractalPresetIndex(defaultSdfFractalPresetIndex),
                sdfCsgPresetIndex = ShapeModelFactory4D.SanitizeSdfCsgPresetIndex(defaultSdfCsgPresetIndex),
                polytopeSliceSourceIndex =
                    ShapeModelFactory4D.SanitizePolytopeSliceSourceIndex(defaultPolytopeSliceSourceIndex),
                coxeterDiagram = ResolveDefaultCustomCoxeterDiagram(),
                coxeterActiveNodeMask = ResolveDefaultCustomCoxeterActiveNodeMask(),
                coxeterPresetIndex = ResolveDefaultFiniteCoxeterPresetIndex(),
                coxeterM01 = 3,
                coxeterM02 = 2,
                coxeterM03 = 2,
                coxeterM12 = 3,
                coxeterM13 = 2,
                coxeterM23 = 4,
                generalCoxeterM01 = ResolveDefaultGeneralCoxeterM01(),
                generalCoxeterM12 = ResolveDefaultGeneralCoxeterM12(),
                generalCoxeterM23 = ResolveDefaultGeneralCoxeterM23(),
                duoprismSidesA = SanitizeDuoprismSideCount(defaultDuoprismSidesA),
                duoprismSidesB = SanitizeDuoprismSideCount(defaultDuoprismSidesB),
                zonotopeGeneratorCount = ResolveDefaultZonotopeGeneratorCount(),
                zonotopeSpread = ResolveDefaultZonotopeSpread(),
                zonotopeWShear = ResolveDefaultZonotopeWShear(),
                sweepTubePathPresetIndex = ResolveDefaultSweepTubePathPresetIndex(),
                sweepTubePathSegments = ResolveDefaultSweepTubePathSegments(),
                sweepTubeRadialSegments = ResolveDefaultSweepTubeRadialSegments(),
                sweepTubeRadius = ResolveDefaultSweepTubeRadius(),
                sweepTubeWWarp = ResolveDefaultSweepTubeWWarp(),
                halfspaceFamilyIndex = ResolveDefaultHalfspaceFamilyIndex(),
                halfspaceOffset = ResolveDefaultHalfspaceOffset(),
                halfspaceSkew = ResolveDefaultHalfspaceSkew(),
                convexHullPresetIndex = ResolveDefaultConvexHullPresetIndex(),
                convexHullSpread = ResolveDefaultConvexHullSpread(),
                convexHullWStretch = ResolveDefaultConvexHullWStretch(),
                customPolyhedralFamilyIndex = ResolveDefaultCustomPolyhedralFamilyIndex(),
                customPolyhedralScale = ResolveDefaultCustomPolyhedralScale(),
                customPolyhedralHalfLengthW = ResolveDefaultCustomPolyhedralHalfLengthW(),
                customImportMeshModeIndex = ResolveDefaultCustomImportMeshModeIndex(),
                customImportMeshPrismScale = ResolveDefaultCustomImportMeshPrismScale(),
                customImportMeshPrismHalfLengthW = ResolveDefaultCustomImportMeshPrismHalfLengthW(),
                honeycombExtent = SanitizeHoneycombExtent(defaultHoneycombExtent),
                honeycombSpacing = SanitizeHoneycombSpacing(defaultHoneycombSpacing),
                honeycombLattice = ResolveDefaultHoneycombLattice(),
                honeycombNeighborhoodPresetIndex = 0,
                honeycombOriginPresetIndex = ResolveDefaultHoneycombOriginPresetIndex(),
                honeycombOriginX = ResolveDefaultHoneycombOrigin().x,
                honeycombOriginY = ResolveDefaultHoneycombOrigin().y,
                honeycombOriginZ = ResolveDefaultHoneycombOrigin().z,
                honeycombOriginW = ResolveDefaultHoneycombOrigin().w,
                honeycombAxisExtentX = SanitizeHoneycombExtent(defaultHoneycombExtent),
                honeycombAxisExtentY = SanitizeHoneycombExtent(defaultHoneycombExtent),
                honeycombAxisExtentZ = SanitizeHoneycombExtent(defaultHoneycombExtent),
                honeycombAxisExtentW = SanitizeHoneycombExtent(defaultHoneycombExtent),
                honeycombSlicePresetIndex = 0,
                smoothContinuousSurfaceEnabled = false,
                smoothShellSurfaceEnabled = false,
                verticesVisible = defaultVerticesVisible,
                edgesVisible = defaultEdgesVisible,
                facesVisible = defaultFacesVisible,
                labelsVisible = defaultLabelsVisible,
                psychedelicModeEnabled = defaultPsychedelicModeEnabled,
                faceColorEffectMode = FaceColorEffectMode.Off,
                edgeVisibilityMode = defaultEdgeVisibilityMode,
                edgePsychedelicModeEnabled = false,
                edgeColorEffectMode = EdgeColorEffectMode.Off,
                hidden = false,
                locked = false,
                autoRotateEnabled = defaultAutoRotateEnabled,
                ambientPinned = false,
                ambientOpacity = 1f,
                autoRotateSpeed = 1f,
                xrWRotationPlane = RotationPlane4D.YW,
                autoRotateWanderEnabled = false,
                autoRotateWanderPlane = RotationPlane4D.YW,
                autoRotateWanderPlaneMask = DefaultAutoRotateWanderPlaneMask,
                autoRotateWanderMinSpeed = 0.18f,
                autoRotateWanderMaxSpeed = AutoRotateWanderMaxSpeed,
                autoRotateWanderMinColorCycleSpeed = AutoRotateWanderMinColorCycleSpeed,
                autoRotateWanderMaxColorCycleSpeed = 2f,
                autoRotateWanderMinTargetSeconds = AutoRotateWanderMinTargetSeconds,
                autoRotateWanderMaxTargetSeconds = AutoRotateWanderMaxTargetSeconds,
                surfaceTextureId = string.Empty
            };
            // C# requires the callee to assign every out argument before it returns, so the six
            // finite edge orders end up as the resolver's values rather than the 3, 2, 2, 3, 2, 4
            // literals written in the initializer above.
            ResolveDefaultFiniteCoxeterEdges(
                out defaults.coxeterM01,
                out defaults.coxeterM02,
                out defaults.coxeterM03,
                out defaults.coxeterM12,
                out defaults.coxeterM13,
                out defaults.coxeterM23);
            // This path returns before EnsureFaceRampDefaults, SanitizeAutoRotateWanderRange and
            // the final Coxeter sanitizing passes that the clone path applies.
            return defaults;
        }

        // Scale has a floor of 0.1, so 0 or -2 both become 0.1 and 3 stays 3; the vertex size
        // multiplier gets the same floor treatment with MinVertexSizeMultiplier. Hue wraps with
        // Mathf.Repeat instead of clamping, so 1.25 becomes 0.25 and -0.25 becomes 0.75. Grayscale
        // and value clamp to 0..1.
        var clone = new ShapeDialProfile
        {
            shapeScale = Mathf.Max(0.1f, source.shapeScale),
            vertexSizeMultiplier = Mathf.Max(MinVertexSizeMultiplier, source.vertexSizeMultiplier),
            edgeThicknessMultiplier = Mathf.Clamp(source.edgeThicknessMultiplier, 0.02f, MaxVertexTrailLifetimeSeconds),
            vertexHue = Mathf.Repeat(source.vertexHue, 1f),
            vertexGrayscale = Mathf.Clamp01(source.vertexGrayscale),
            vertexValue = Mathf.Clamp01(source.vertexValue)
        };
        // Alpha values at or below the tolerance are replaced by 1 before clamping, so such a
        // vertex clones as fully opaque; anything above the tolerance is clamped into 0..1.
        clone.vertexAlpha = Mathf.Clamp01(source.vertexAlpha <= BatchedLineThicknessTolerance ? 1f : source.vertexAlpha);
        // The vertex effect mode is resolved by passing the whole source object to
        // ResolveVertexEffectMode, rather than being copied from source.vertexEffectMode alone.
        clone.vertexEffectMode = ResolveVertexEffectMode(source);
        clone.vertexTrailLifetimeSeconds = SanitizeVertexTrailLifetime(source.vertexTrailLifetimeSeconds);
        // Edge and face hues wrap the same way as the vertex hue, while their grayscale, value and
        // the face alpha clamp to 0..1; for example, faceAlpha 1.4 becomes 1 and -0.2 becomes 0.
        clone.edgeHue = Mathf.Repeat(source.edgeHue, 1f);
        clone.edgeGrayscale = Mathf.Clamp01(source.edgeGrayscale);
        clone.edgeValue = Mathf.Clamp01(source.edgeValue);
        clone.faceHue = Mathf.Repeat(source.faceHue, 1f);
        clone.faceGrayscale = Mathf.Clamp01(source.faceGrayscale);
        clone.faceValue = Mathf.Clamp01(source.faceValue);
        clone.faceAlpha = Mathf.Clamp01(source.faceAlpha);
        // Stop count is held to 1..250, so 0 becomes 1 and 400 becomes 250.
        clone.faceRampStopCount = Mathf.Clamp(source.faceRampStopCount, 1, 250);
        // The active stop is clamped against the source's unclamped count minus one, and Mathf.Max
        // keeps that upper bound at 0 or above. With count 4, index 7 becomes 3 and -1 becomes 0;
        // with count 0 or below, any index becomes 0.
        clone.faceRampActiveStopIndex = Mathf.Clamp(
            source.faceRampActiveStopIndex,
            0,
            Mathf.Max(0, source.faceRampStopCount - 1));
        // The ramp colour list is built by CloneFaceRampColors from the whole source. Each of the
        // five fixed ramp slots below is sanitized with its own slot number 0 to 4, which
        // SanitizeFaceRampColor receives alongside the colour.
        clone.faceRampColors = CloneFaceRampColors(source);
        clone.faceRampColor0 = SanitizeFaceRampColor(source.faceRampColor0, 0);
        clone.faceRampColor1 = SanitizeFaceRampColor(source.faceRampColor1, 1);
        clone.faceRampColor2 = SanitizeFaceRampColor(source.faceRampColor2, 2);
        clone.faceRampColor3 = SanitizeFaceRampColor(source.faceRampColor3, 3);
        clone.faceRampColor4 = SanitizeFaceRampColor(source.faceRampColor4, 4);
        // Palette count and active face index follow the same rule as the ramp: the count is
        // clamped to 1..250 and the index to 0..source count minus one, so count 3 with index 5
        // gives index 2.
        clone.facePaletteColorCount = Mathf.Clamp(source.facePaletteColorCount, 1, 250);
        clone.facePaletteActiveFaceIndex = Mathf.Clamp(
            source.facePaletteActiveFaceIndex,
            0,
            Mathf.Max(0, source.facePaletteColorCount - 1));
        // Like the ramp list, the palette colours come from a helper that receives the whole
        // source rather than one field.
        clone.facePaletteColors = CloneFacePaletteColors(source);
        clone.labelHue = Mathf.Repeat(source.labelHue, 1f);
        clone.labelGrayscale = Mathf.Clamp01(source.labelGrayscale);
        // ClampColorCycleSpeed is also used by both default builders, so every path bounds the
        // cycle speed the same way.
        clone.colorCycleSpeedMultiplier = ClampColorCycleSpeed(source.colorCycleSpeedMultiplier);
        clone.duocylinderSurfaceContinuity = Mathf.Clamp01(source.duocylinderSurfaceContinuity);
        clone.duocylinderColorContinuity = Mathf.Clamp01(source.duocylinderColorContinuity);
        // These SDF bounds match the ones in both default builders: slice W in -1.5..1.5,
        // thickness in 0.035..0.36 and grid resolution in 6..20, so a resolution of 32 clones as
        // 20 and 3 clones as 6. Changing a range here but not there lets a fresh profile and a
        // cloned one disagree.
        clone.sdfSliceW = Mathf.Clamp(source.sdfSliceW, -1.5f, 1.5f);
        clone.sdfSliceThickness = Mathf.Clamp(source.sdfSliceThickness, 0.035f, 0.36f);
        clone.sdfGridResolution = Mathf.Clamp(source.sdfGridResolution, 6, 20);
        clone.sdfFractalIterations = SanitizeSdfFractalIterations(source.sdfFractalIterations);
        clone.sdfFractalBailout = SdfAuthoringSettings4D.SanitizeFractalBailout(source.sdfFractalBailout);
        clone.sdfCsgBlend = SdfAuthoringSettings4D.SanitizeCsgBlend(source.sdfCsgBlend);
        clone.sdfFractalPresetIndex = ShapeModelFactory4D.SanitizeSdfFractalPresetIndex(source.sdfFractalPresetIndex);
        clone.sdfCsgPresetIndex = ShapeModelFactory4D.SanitizeSdfCsgPresetIndex(source.sdfCsgPresetIndex);
        clone.polytopeSliceSourceIndex =
            ShapeModelFactory4D.SanitizePolytopeSliceSourceIndex(source.polytopeSliceSourceIndex);
        // Coxeter diagram, active node mask and preset index go through ShapeModelFactory4D
        // sanitizers. The preset index is sanitized again near the end, after
        // EnsureFaceRampDefaults and SanitizeAutoRotateWanderRange have run on the clone.
        clone.coxeterDiagram = ShapeModelFactory4D.SanitizeCustomCoxeterDiagram(source.coxeterDiagram);
        clone.coxeterActiveNodeMask =
            ShapeModelFactory4D.SanitizeCustomCoxeterActiveNodeMask(source.coxeterActiveNodeMask);
        clone.coxeterPresetIndex = ShapeModelFactory4D.SanitizeFiniteCoxeterPresetIndex(source.coxeterPresetIndex);
        // The six finite edge orders and the three general chain orders are copied raw here and
        // sanitized only at the end of the method. Any code inserted between here and those final
        // passes sees the source values unchecked.
        clone.coxeterM01 = source.coxeterM01;
        clone.coxeterM02 = source.coxeterM02;
        clone.coxeterM03 = source.coxeterM03;
        clone.coxeterM12 = source.coxeterM12;
        clone.coxeterM13 = source.coxeterM13;
        clone.coxeterM23 = source.coxeterM23;
        clone.generalCoxeterM01 = source.generalCoxeterM01;
        clone.generalCoxeterM12 = source.generalCoxeterM12;
        clone.generalCoxeterM23 = source.generalCoxeterM23;
        // Duoprism side counts use this class's own sanitizer, as the default branch does. The
        // zonotope, sweep tube, halfspace, convex hull, polyhedral and import-mesh settings below
        // each go through the matching ShapeModelFactory4D sanitizer.
        clone.duoprismSidesA = SanitizeDuoprismSideCount(source.duoprismSidesA);
        clone.duoprismSidesB = SanitizeDuoprismSideCount(source.duoprismSidesB);
        clone.zonotopeGeneratorCount = ShapeModelFactory4D.SanitizeZonotopeGeneratorCount(source.zonotopeGeneratorCount);
        clone.zonotopeSpread = ShapeModelFactory4D.SanitizeZonotopeSpread(source.zonotopeSpread);
        clone.zonotopeWShear = ShapeModelFactory4D.SanitizeZonotopeWShear(source.zonotopeWShear);
        clone.sweepTubePathPresetIndex = ShapeModelFactory4D.SanitizeSweepTubePathPresetIndex(source.sweepTubePathPresetIndex);
        clone.sweepTubePathSegments = ShapeModelFactory4D.SanitizeSweepTubePathSegments(source.sweepTubePathSegments);
        clone.sweepTubeRadialSegments = ShapeModelFactory4D.SanitizeSweepTubeRadialSegments(source.sweepTubeRadialSegments);
        clone.sweepTubeRadius = ShapeModelFactory4D.SanitizeSweepTubeRadius(source.sweepTubeRadius);
        clone.sweepTubeWWarp = ShapeModelFactory4D.SanitizeSweepTubeWWarp(source.sweepTubeWWarp);
        clone.halfspaceFamilyIndex = ShapeModelFactory4D.SanitizeHalfspaceFamilyIndex(source.halfspaceFamilyIndex);
        clone.halfspaceOffset = ShapeModelFactory4D.SanitizeHalfspaceOffset(source.halfspaceOffset);
        clone.halfspaceSkew = ShapeModelFactory4D.SanitizeHalfspaceSkew(source.halfspaceSkew);
        clone.convexHullPresetIndex = ShapeModelFactory4D.SanitizeConvexHullPresetIndex(source.convexHullPresetIndex);
        clone.convexHullSpread = ShapeModelFactory4D.SanitizeConvexHullSpread(source.convexHullSpread);
        clone.convexHullWStretch = ShapeModelFactory4D.SanitizeConvexHullWStretch(source.convexHullWStretch);
        // The family index is always sanitized against CustomPolyhedralPrism4D, whatever shape the
        // profile belongs to, because this method receives no shape.
        clone.customPolyhedralFamilyIndex = ShapeModelFactory4D.SanitizeCustomPolyhedralFamilyIndex(
            Shape4DType.CustomPolyhedralPrism4D,
            source.customPolyhedralFamilyIndex);
        clone.customPolyhedralScale = ShapeModelFactory4D.SanitizeCustomPolyhedralScale(source.customPolyhedralScale);
        clone.customPolyhedralHalfLengthW =
            ShapeModelFactory4D.SanitizeCustomPolyhedralHalfLengthW(source.customPolyhedralHalfLengthW);
        clone.customImportMeshModeIndex = ShapeModelFactory4D.SanitizeCustomImportMeshModeIndex(source.customImportMeshModeIndex);
        clone.customImportMeshPrismScale = ShapeModelFactory4D.SanitizeCustomImportMeshPrismScale(source.customImportMeshPrismScale);
        clone.customImportMeshPrismHalfLengthW =
            ShapeModelFactory4D.SanitizeCustomImportMeshPrismHalfLengthW(source.customImportMeshPrismHalfLengthW);
        // Overall extent and spacing use this class's sanitizers, matching the null-source branch.
        clone.honeycombExtent = SanitizeHoneycombExtent(source.honeycombExtent);
        clone.honeycombSpacing = SanitizeHoneycombSpacing(source.honeycombSpacing);
        clone.honeycombLattice = ShapeModelFactory4D.SanitizeHoneycombLattice(source.honeycombLattice);
        clone.honeycombNeighborhoodPresetIndex =
            ShapeModelFactory4D.SanitizeHoneycombNeighborhoodPresetIndex(source.honeycombNeighborhoodPresetIndex);
        clone.honeycombOriginPresetIndex =
            ShapeModelFactory4D.SanitizeHoneycombOriginPresetIndex(source.honeycombOriginPresetIndex);
        clone.honeycombOriginX = ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(source.honeycombOriginX);
        clone.honeycombOriginY = ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(source.honeycombOriginY);
        clone.honeycombOriginZ = ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(source.honeycombOriginZ);
        clone.honeycombOriginW = ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(source.honeycombOriginW);
        // Each per-axis extent is sanitized with the source's raw honeycombExtent as the second
        // argument, not the sanitized clone.honeycombExtent computed a few lines above.
        clone.honeycombAxisExtentX =
            ShapeModelFactory4D.SanitizeHoneycombAxisExtent(source.honeycombAxisExtentX, source.honeycombExtent);
        clone.honeycombAxisExtentY =
            ShapeModelFactory4D.SanitizeHoneycombAxisExtent(source.honeycombAxisExtentY, source.honeycombExtent);
        clone.honeycombAxisExtentZ =
            ShapeModelFactory4D.SanitizeHoneycombAxisExtent(source.honeycombAxisExtentZ, source.honeycombExtent);
        clone.honeycombAxisExtentW =
            ShapeModelFactory4D.SanitizeHoneycombAxisExtent(source.honeycombAxisExtentW, source.honeycombExtent);
        clone.honeycombSlicePresetIndex = ShapeModelFactory4D.SanitizeHoneycombSlicePresetIndex(source.honeycombSlicePresetIndex);
        // Smoothing, visibility, psychedelic, hidden, locked and pinned flags are plain booleans
        // and are copied unchanged.
        clone.smoothContinuousSurfaceEnabled = source.smoothContinuousSurfaceEnabled;
        clone.smoothShellSurfaceEnabled = source.smoothShellSurfaceEnabled;
        clone.verticesVisible = source.verticesVisible;
        clone.edgesVisible = source.edgesVisible;
        clone.facesVisible = source.facesVisible;
        clone.labelsVisible = source.labelsVisible;
        clone.psychedelicModeEnabled = source.psychedelicModeEnabled;
        // Face and edge colour effect modes, like the vertex mode, are resolved from the whole
        // source object. The edge visibility mode between them goes through
        // SanitizeEdgeVisibilityMode.
        clone.faceColorEffectMode = ResolveFaceColorEffectMode(source);
        clone.edgeVisibilityMode = SanitizeEdgeVisibilityMode(source.edgeVisibilityMode);
        clone.edgePsychedelicModeEnabled = source.edgePsychedelicModeEnabled;
        clone.edgeColorEffectMode = ResolveEdgeColorEffectMode(source);
        clone.hidden = source.hidden;
        clone.locked = source.locked;
        clone.autoRotateEnabled = source.autoRotateEnabled;
        clone.ambientPinned = source.ambientPinned;
        // Ambient opacity clamps to 0..1 and auto-rotate speed to 0..4, so a speed of 5 becomes 4
        // and -1 becomes 0.
        clone.ambientOpacity = Mathf.Clamp01(source.ambientOpacity);
        clone.autoRotateSpeed = Mathf.Clamp(source.autoRotateSpeed, 0f, 4f);
        // The XR W rotation plane and the wander plane use two different sanitizers,
        // SanitizeWPlane and SanitizeRotationPlane.
        clone.xrWRotationPlane = SanitizeWPlane(source.xrWRotationPlane);
        clone.autoRotateWanderEnabled = source.autoRotateWanderEnabled;
        clone.autoRotateWanderPlane = SanitizeRotationPlane(source.autoRotateWanderPlane);
        // The plane mask is sanitized together with the source's wander plane as stored, not with
        // the sanitized clone.autoRotateWanderPlane from the line above.
        clone.autoRotateWanderPlaneMask = SanitizeAutoRotateWanderPlaneMask(
            source.autoRotateWanderPlaneMask,
            source.autoRotateWanderPlane);
        // The six wander min and max values are copied without checks here.
        // SanitizeAutoRotateWanderRange receives the finished clone after every field is set, so
        // any correction of these ranges happens in that call.
        clone.autoRotateWanderMinSpeed = source.autoRotateWanderMinSpeed;
        clone.autoRotateWanderMaxSpeed = source.autoRotateWanderMaxSpeed;
        clone.autoRotateWanderMinColorCycleSpeed = source.autoRotateWanderMinColorCycleSpeed;
        clone.autoRotateWanderMaxColorCycleSpeed = source.autoRotateWanderMaxColorCycleSpeed;
        clone.autoRotateWanderMinTargetSeconds = source.autoRotateWanderMinTargetSeconds;
        clone.autoRotateWanderMaxTargetSeconds = source.autoRotateWanderMaxTargetSeconds;
        // The null-coalescing operator turns a null texture id into the empty string.
        clone.surfaceTextureId = source.surfaceTextureId ?? string.Empty;
        // Called only after every ramp and palette field is assigned, because it receives the
        // clone as a whole.
        EnsureFaceRampDefaults(clone);
        SanitizeAutoRotateWanderRange(clone);
        // In this final pass, each finite edge order goes through SanitizeFiniteCoxeterEdgeOrder
        // and each general chain order through SanitizeGeneralCoxeterChainEdgeOrder. Both work on
        // the values copied raw earlier.
        clone.coxeterPresetIndex = ShapeModelFactory4D.SanitizeFiniteCoxeterPresetIndex(clone.coxeterPresetIndex);
        clone.coxeterM01 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(clone.coxeterM01);
        clone.coxeterM02 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(clone.coxeterM02);
        clone.coxeterM03 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(clone.coxeterM03);
        clone.coxeterM12 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(clone.coxeterM12);
        clone.coxeterM13 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(clone.coxeterM13);
        clone.coxeterM23 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(clone.coxeterM23);
        clone.generalCoxeterM01 = ShapeModelFactory4D.SanitizeGeneralCoxeterChainEdgeOrder(clone.generalCoxeterM01);
        clone.generalCoxeterM12 = ShapeModelFactory4D.SanitizeGeneralCoxeterChainEdgeOrder(clone.generalCoxeterM12);
        clone.generalCoxeterM23 = ShapeModelFactory4D.SanitizeGeneralCoxeterChainEdgeOrder(clone.generalCoxeterM23);
        return clone;
    }

    /// <summary>
    /// Builds a fresh profile for one shape type. Colours, SDF and most dial values come from the
    /// manager's default* fields. Face alpha, mesh and colour continuity, polytope slice source,
    /// general Coxeter orders, duoprism sides, honeycomb extent and spacing, vertex, edge and label
    /// visibility, and auto-rotate enable and speed come from resolvers given the shape. Faces are
    /// always visible and psychedelic mode is always on.
    /// </summary>
    private ShapeDialProfile CreateDefaultShapeDialProfile(Shape4D.Shape4DType shape)
    {
        // No face ramp or palette field is set here, so those keep whatever a new ShapeDialProfile
        // starts with. All four honeycomb axis extents take the same shape-resolved value as the
        // overall extent.
        var profile = new ShapeDialProfile
        {
            shapeScale = Mathf.Max(0.1f, defaultShapeScale),
            vertexSizeMultiplier = Mathf.Max(MinVertexSizeMultiplier, defaultVertexSizeMultiplier),
            edgeThicknessMultiplier = Mathf.Clamp(defaultEdgeThicknessMultiplier, 0.02f, MaxVertexTrailLifetimeSeconds),
            vertexHue = defaultVertexHue,
            vertexGrayscale = defaultVertexGrayscale,
            vertexValue = defaultVertexValue,
            vertexAlpha = 1f,
            vertexEffectMode = VertexEffectMode.Off,
            vertexTrailLifetimeSeconds = DefaultVertexTrailLifetimeSeconds,
            edgeHue = defaultEdgeHue,
            edgeGrayscale = defaultEdgeGrayscale,
            edgeValue = defaultEdgeValue,
            faceHue = defaultFaceHue,
            faceGrayscale = defaultFaceGrayscale,
            faceValue = defaultFaceValue,
            faceAlpha = ResolveDefaultFaceAlphaForShape(shape),
            labelHue = defaultLabelHue,
            labelGrayscale = defaultLabelGrayscale,
            colorCycleSpeedMultiplier = ClampColorCycleSpeed(defaultColorCycleSpeedMultiplier),
            duocylinderSurfaceContinuity = ResolveDefaultMeshContinuityForShape(shape),
            duocylinderColorContinuity = ResolveDefaultColorContinuityForShape(shape),
            sdfSliceW = Mathf.Clamp(defaultSdfSliceW, -1.5f, 1.5f),
            sdfSliceThickness = Mathf.Clamp(defaultSdfSliceThickness, 0.035f, 0.36f),
            sdfGridResolution = Mathf.Clamp(defaultSdfGridResolution, 6, 20),
            sdfFractalIterations = SanitizeSdfFractalIterations(defaultSdfFractalIterations),
            sdfFractalBailout = SdfAuthoringSettings4D.SanitizeFractalBailout(defaultSdfFractalBailout),
            sdfCsgBlend = SdfAuthoringSettings4D.SanitizeCsgBlend(defaultSdfCsgBlend),
            sdfFractalPresetIndex = ShapeModelFactory4D.SanitizeSdfFractalPresetIndex(defaultSdfFractalPresetIndex),
            sdfCsgPresetIndex = ShapeModelFactory4D.SanitizeSdfCsgPresetIndex(defaultSdfCsgPresetIndex),
            polytopeSliceSourceIndex = ResolveDefaultPolytopeSliceSourceIndex(shape),
            coxeterDiagram = ResolveDefaultCustomCoxeterDiagram(),
            coxeterActiveNodeMask = ResolveDefaultCustomCoxeterActiveNodeMask(),
            coxeterPresetIndex = ResolveDefaultFiniteCoxeterPresetIndex(),
            coxeterM01 = 3,
            coxeterM02 = 2,
            coxeterM03 = 2,
            coxeterM12 = 3,
            coxeterM13 = 2,
            coxeterM23 = 4,
            generalCoxeterM01 = ResolveDefaultGeneralCoxeterM01(shape),
            generalCoxeterM12 = ResolveDefaultGeneralCoxeterM12(shape),
            generalCoxeterM23 = ResolveDefaultGeneralCoxeterM23(shape),
            duoprismSidesA = ResolveDefaultDuoprismSidesA(shape),
            duoprismSidesB = ResolveDefaultDuoprismSidesB(shape),
            zonotopeGeneratorCount = ResolveDefaultZonotopeGeneratorCount(),
            zonotopeSpread = ResolveDefaultZonotopeSpread(),
            zonotopeWShear = ResolveDefaultZonotopeWShear(),
            sweepTubePathPresetIndex = ResolveDefaultSweepTubePathPresetIndex(),
            sweepTubePathSegments = ResolveDefaultSweepTubePathSegments(),
            sweepTubeRadialSegments = ResolveDefaultSweepTubeRadialSegments(),
            sweepTubeRadius = ResolveDefaultSweepTubeRadius(),
            sweepTubeWWarp = ResolveDefaultSweepTubeWWarp(),
            halfspaceFamilyIndex = ResolveDefaultHalfspaceFamilyIndex(),
            halfspaceOffset = ResolveDefaultHalfspaceOffset(),
            halfspaceSkew = ResolveDefaultHalfspaceSkew(),
            convexHullPresetIndex = ResolveDefaultConvexHullPresetIndex(),
            convexHullSpread = ResolveDefaultConvexHullSpread(),
            convexHullWStretch = ResolveDefaultConvexHullWStretch(),
            customPolyhedralFamilyIndex = ResolveDefaultCustomPolyhedralFamilyIndex(),
            customPolyhedralScale = ResolveDefaultCustomPolyhedralScale(),
            customPolyhedralHalfLengthW = ResolveDefaultCustomPolyhedralHalfLengthW(),
            customImportMeshModeIndex = ResolveDefaultCustomImportMeshModeIndex(),
            customImportMeshPrismScale = ResolveDefaultCustomImportMeshPrismScale(),
            customImportMeshPrismHalfLengthW = ResolveDefaultCustomImportMeshPrismHalfLengthW(),
            honeycombExtent = ResolveDefaultHoneycombExtent(shape),
            honeycombSpacing = ResolveDefaultHoneycombSpacing(shape),
            honeycombLattice = ResolveDefaultHoneycombLattice(),
            honeycombNeighborhoodPresetIndex = 0,
            honeycombOriginPresetIndex = ResolveDefaultHoneycombOriginPresetIndex(),
            honeycombOriginX = ResolveDefaultHoneycombOrigin().x,
            honeycombOriginY = ResolveDefaultHoneycombOrigin().y,
            honeycombOriginZ = ResolveDefaultHoneycombOrigin().z,
            honeycombOriginW = ResolveDefaultHoneycombOrigin().w,
            honeycombAxisExtentX = ResolveDefaultHoneycombExtent(shape),
            honeycombAxisExtentY = ResolveDefaultHoneycombExtent(shape),
            honeycombAxisExtentZ = ResolveDefaultHoneycombExtent(shape),
            honeycombAxisExtentW = ResolveDefaultHoneycombExtent(shape),
            honeycombSlicePresetIndex = 0,
            smoothContinuousSurfaceEnabled = false,
            smoothShellSurfaceEnabled = false,
            verticesVisible = ResolveDefaultVerticesVisibleForShape(shape),
            edgesVisible = ResolveDefaultEdgesVisibleForShape(shape),
            facesVisible = true,
            labelsVisible = ResolveDefaultLabelsVisibleForShape(shape),
            psychedelicModeEnabled = true,
            faceColorEffectMode = FaceColorEffectMode.Off,
            edgeVisibilityMode = defaultEdgeVisibilityMode,
            edgePsychedelicModeEnabled = false,
            edgeColorEffectMode = EdgeColorEffectMode.Off,
            hidden = false,
            locked = false,
            autoRotateEnabled = ResolveDefaultAutoRotateEnabledForShape(shape),
            ambientPinned = false,
            ambientOpacity = 1f,
            autoRotateSpeed = ResolveDefaultAutoRotateSpeedForShape(shape),
            xrWRotationPlane = RotationPlane4D.YW,
            autoRotateWanderEnabled = false,
            autoRotateWanderPlane = RotationPlane4D.YW,
            autoRotateWanderPlaneMask = DefaultAutoRotateWanderPlaneMask,
            autoRotateWanderMinSpeed = 0.18f,
            autoRotateWanderMaxSpeed = AutoRotateWanderMaxSpeed,
            autoRotateWanderMinColorCycleSpeed = AutoRotateWanderMinColorCycleSpeed,
            autoRotateWanderMaxColorCycleSpeed = 2f,
            autoRotateWanderMinTargetSeconds = AutoRotateWanderMinTargetSeconds,
            autoRotateWanderMaxTargetSeconds = AutoRotateWanderMaxTargetSeconds,
            surfaceTextureId = string.Empty
        };
        // Runs after the initializer, so whatever it writes into the profile takes precedence over
        // the 3, 2, 2, 3, 2, 4 edge-order literals set above.
        ApplyDefaultFiniteCoxeterEdges(shape, profile);
        // Unlike the clone path, this profile is returned without EnsureFaceRampDefaults or
        // SanitizeAutoRotateWanderRange being applied to it.
        return profile;
    }
}
