/*
 * Builds the 4D shape models that the geometry manager displays, works out which shape is
 * currently selected, and looks up saved favorite presets. BuildProceduralModelForShape is the
 * hub. It resolves a dial profile for the shape from a scene root or an override, turns the
 * profile's surface continuity into segment counts through ResolveMeshContinuitySegments, and
 * passes those counts or raw profile fields to ShapeModelFactory4D. SetCurrentShapeContext assigns
 * currentShape and then pushes the resolved profile into the global dial fields, auto-rotation and
 * labels before it may publish a shape-loaded event. The overloads that take no continuity read
 * the duocylinderSurfaceContinuity field instead of a profile, so their results follow whatever
 * that field holds when they are called.
 */
using System;
using System.IO;
using TMPro;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.XR;

public partial class GeometryManager : MonoBehaviour {
    /// <summary>
    /// Scans the presets from first to last and returns the first Automation record whose
    /// favoriteId matches exactly, using an ordinal, case-sensitive comparison. Null entries and
    /// records of other kinds are skipped. It returns false, with favorite null, when data or its
    /// list is null or when nothing matches.
    /// </summary>
    bool TryFindAutomationFavoriteById(FavoritePresetPersistenceData data, string favoriteId, out FavoritePresetRecord favorite) {
        // Assigned before any early return so that the out value is defined on every false path.
        favorite = null;
        if (data == null || data.presets == null) {
            return false;
        }

        for (int i = 0; i < data.presets.Count; i++) {
            FavoritePresetRecord candidate = data.presets[i];
            if (candidate == null || candidate.kind != FavoritePresetKind.Automation) {
                continue;
            }

            if (string.Equals(candidate.favoriteId, favoriteId, StringComparison.Ordinal)) {
                favorite = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds an Automation favorite by group, subgroup and preset name, and compares all three
    /// ignoring case. The query's group and subgroup and each record's group and subgroup go
    /// through the same sanitizer with the same automation defaults, so both sides are compared in
    /// one normalized form.
    /// </summary>
    bool TryFindAutomationFavoriteByPath(
        FavoritePresetPersistenceData data,
        string groupName,
        string subgroupName,
        string presetName,
        out FavoritePresetRecord favorite) {
        favorite = null;
        if (data == null || data.presets == null) {
            return false;
        }

        string normalizedGroup = SanitizeFavoriteFolderName(groupName, DefaultAutomationFavoriteGroup);
        string normalizedSubgroup = SanitizeFavoriteFolderName(subgroupName, DefaultAutomationSubgroup);
        string normalizedPreset = SanitizeFavoritePresetName(presetName);
        // Walks backwards, so when several records share a path, the one with the highest index
        // (the latest in the list) wins.
        for (int i = data.presets.Count - 1; i >= 0; i--) {
            FavoritePresetRecord candidate = data.presets[i];
            if (candidate == null || candidate.kind != FavoritePresetKind.Automation) {
                continue;
            }

            string candidateGroup = SanitizeFavoriteFolderName(candidate.groupName, DefaultAutomationFavoriteGroup);
            string candidateSubgroup = SanitizeFavoriteFolderName(candidate.subgroupName, DefaultAutomationSubgroup);
            if (!string.Equals(candidateGroup, normalizedGroup, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(candidateSubgroup, normalizedSubgroup, StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            // Only the query's preset name is sanitized. The record's presetName and displayName
            // are compared as stored, and a match on either one counts.
            if (string.Equals(candidate.presetName, normalizedPreset, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(candidate.displayName, normalizedPreset, StringComparison.OrdinalIgnoreCase)) {
                favorite = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Environment counterpart of the path lookup, with no folder level. It matches the sanitized
    /// name against presetName or displayName, ignoring case, and it also scans from the end, so
    /// the last matching record is returned.
    /// </summary>
    bool TryFindEnvironmentFavoriteByName(FavoritePresetPersistenceData data, string presetName, out FavoritePresetRecord favorite) {
        favorite = null;
        if (data == null || data.presets == null) {
            return false;
        }

        string normalizedPreset = SanitizeFavoritePresetName(presetName);
        for (int i = data.presets.Count - 1; i >= 0; i--) {
            FavoritePresetRecord candidate = data.presets[i];
            if (candidate == null || candidate.kind != FavoritePresetKind.Environment) {
                continue;
            }

            if (string.Equals(candidate.presetName, normalizedPreset, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(candidate.displayName, normalizedPreset, StringComparison.OrdinalIgnoreCase)) {
                favorite = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Looks up the shape type recorded for a wrapper object. A null wrapper, or one missing from
    /// wrapperShapeTypes, falls back to currentShape, so callers always receive a type.
    /// </summary>
    private Shape4D.Shape4DType ResolveShapeTypeForWrapper(GameObject wrapper) {
        if (wrapper != null && wrapperShapeTypes.TryGetValue(wrapper, out Shape4D.Shape4DType shapeType)) {
            return shapeType;
        }

        return currentShape;
    }

    /// <summary>
    /// Picks the shape the user is working with, in order of precedence. First comes the active
    /// wrapper, when it is non-null, active in the hierarchy and registered in shapeWrappers. Next
    /// comes the primary shape type, if the primary shape is loaded. Last comes currentShape. An
    /// inactive or unregistered activeWrapper is not consulted at all.
    /// </summary>
    private Shape4D.Shape4DType GetSelectedShapeType() {
        if (activeWrapper != null && activeWrapper.activeInHierarchy && shapeWrappers.Contains(activeWrapper)) {
            return ResolveShapeTypeForWrapper(activeWrapper);
        }

        if (IsPrimaryShapeLoaded()) {
            return primaryShapeType;
        }

        return currentShape;
    }

    /// <summary>
    /// Makes shape the current context for shapeRoot. currentShape is assigned first, then the dial
    /// profile is resolved and copied into the global dial fields. Auto-rotation is turned on only
    /// when a profile exists and has autoRotateEnabled, and labels are applied after that. The
    /// shape-loaded event is published last and only when publishShapeLoaded is true, so its
    /// handlers run after all of this state has changed.
    /// </summary>
    private void SetCurrentShapeContext(GameObject shapeRoot, Shape4D.Shape4DType shape, bool publishShapeLoaded) {
        currentShape = shape;
        ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape);
        SyncGlobalDialFieldsFromProfile(profile);
        ApplyAutoRotationState(shapeRoot, profile, profile != null && profile.autoRotateEnabled);
        ApplyLabelsForShapeContext(shapeRoot, shape);
        if (publishShapeLoaded) {
            GameEventBus.PublishShapeLoaded(shape);
        }
    }

    /// <summary>
    /// Creates the model for shape by dispatching on its type. shapeRoot and overrideProfile go to
    /// ResolveShapeDialProfile, so the dial settings come from that root or from an explicit
    /// override. Continuity-driven shapes size their meshes from segment counts, while parametric,
    /// honeycomb, SDF, polytope, Coxeter and custom shapes read their parameters straight from the
    /// profile. Tesseract, and any type without its own case, falls through to
    /// ShapeModelFactory4D.Create.
    /// </summary>
    private ShapeModel4D BuildProceduralModelForShape(
        Shape4D.Shape4DType shape,
        GameObject shapeRoot = null,
        ShapeDialProfile overrideProfile = null) {
        // Resolved once, up front, as a value clamped to 0..1 and shared by every
        // continuity-driven case below. Cases that take their parameters from the profile ignore
        // it.
        float meshContinuity = ResolveMeshContinuityForShape(shape, shapeRoot, overrideProfile);

        switch (shape) {
            case Shape4D.Shape4DType.Sphere4D:
                // Each angular step count rises with continuity along its own range: chi 4..10,
                // theta 7..16 and phi 10..28. At continuity 0.5 the smoothstep factor is 0.5,
                // which gives 7, 12 (11.5 rounded to even) and 19.
                return ShapeModelFactory4D.CreateSphere4D(
                    ResolveSphereChiSteps(meshContinuity),
                    ResolveSphereThetaSteps(meshContinuity),
                    ResolveSpherePhiSteps(meshContinuity),
                    1f);

            case Shape4D.Shape4DType.Ball4D:
                // Uses the sphere step counts plus a leading count that runs from 2 to 4 as
                // continuity rises.
                return ShapeModelFactory4D.CreateBall4D(
                    ResolveMeshContinuitySegments(2, 4, meshContinuity),
                    ResolveSphereChiSteps(meshContinuity),
                    ResolveSphereThetaSteps(meshContinuity),
                    ResolveSpherePhiSteps(meshContinuity),
                    1f);

            case Shape4D.Shape4DType.Ellipsoid4D:
                // The ellipsoid and the superellipsoid below reuse the sphere step counts; only
                // their fixed constant arguments differ.
                return ShapeModelFactory4D.CreateEllipsoid4D(
                    ResolveSphereChiSteps(meshContinuity),
                    ResolveSphereThetaSteps(meshContinuity),
                    ResolveSpherePhiSteps(meshContinuity),
                    1.35f,
                    0.92f,
                    0.74f,
                    1.08f);

            case Shape4D.Shape4DType.Superellipsoid4D:
                return ShapeModelFactory4D.CreateSuperellipsoid4D(
                    ResolveSphereChiSteps(meshContinuity),
                    ResolveSphereThetaSteps(meshContinuity),
                    ResolveSpherePhiSteps(meshContinuity),
                    4f,
                    1.18f,
                    0.92f,
                    0.82f,
                    1.08f);

            case Shape4D.Shape4DType.Duocylinder:
                {
                    // The profile chooses between two segment ranges. With
                    // smoothContinuousSurfaceEnabled, the smooth range is used and cell
                    // subdivision is turned off. Otherwise the field-driven range applies, and
                    // subdivision depends on the continuity threshold.
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateDuocylinder(
                        ResolveDuocylinderSegments(false, meshContinuity, profile != null && profile.smoothContinuousSurfaceEnabled),
                        1f,
                        1f,
                        ShouldSubdivideDuocylinderCells(meshContinuity, shape, shapeRoot, overrideProfile));
                }

            case Shape4D.Shape4DType.SuperDuocylinder:
                {
                    // Same as the plain duocylinder, but isSuperDuocylinder is true, which selects
                    // the super minimum and maximum segment bounds.
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateSuperDuocylinder(
                        ResolveDuocylinderSegments(true, meshContinuity, profile != null && profile.smoothContinuousSurfaceEnabled),
                        1f,
                        1f,
                        3.2f,
                        2.6f,
                        ShouldSubdivideDuocylinderCells(meshContinuity, shape, shapeRoot, overrideProfile));
                }

            case Shape4D.Shape4DType.BraidedDuocylinder:
                {
                    // Always takes the non-smooth segment range whatever the profile says, then
                    // adds 2. The fourth argument grows linearly, not by smoothstep, from 0.10 to
                    // 0.32; continuity 0.5 gives 0.21.
                    return ShapeModelFactory4D.CreateBraidedDuocylinder(
                    ResolveDuocylinderSegments(false, meshContinuity) + 2,
                    1f,
                    1f,
                    UnityEngine.Mathf.Lerp(0.10f, 0.32f, meshContinuity),
                    2,
                    3);
                }

            case Shape4D.Shape4DType.Torisphere:
                // Ring count runs 10..28, the A count 8..22 and the B count 10..28, all eased by
                // the same smoothstep factor.
                return ShapeModelFactory4D.CreateTorisphere(
                    ResolveTorisphereRingSegments(meshContinuity),
                    ResolveTorisphereSegmentsA(meshContinuity),
                    ResolveTorisphereSegmentsB(meshContinuity),
                    1.25f,
                    0.62f);

            case Shape4D.Shape4DType.HopfTorusFamily:
                // Family steps run 4..10, and the U and V segment counts each run 10..28.
                return ShapeModelFactory4D.CreateHopfTorusFamily(
                    ResolveHopfFamilySteps(meshContinuity),
                    ResolveHopfFamilyUSegments(meshContinuity),
                    ResolveHopfFamilyVSegments(meshContinuity),
                    0.22f,
                    1f);

            case Shape4D.Shape4DType.Spherinder:
                // Height and latitude steps each run 6..14, and longitude steps run 8..22.
                return ShapeModelFactory4D.CreateSpherinder(
                    ResolveSpherinderHeightSteps(meshContinuity),
                    ResolveSpherinderLatitudeSteps(meshContinuity),
                    ResolveSpherinderLongitudeSteps(meshContinuity),
                    0.9f,
                    1.25f);

            case Shape4D.Shape4DType.TwistedTorus4D:
                // Major segments run 10..44. Minor segments start at 8 and end at the
                // MaxSdfFractalIterations constant.
                return ShapeModelFactory4D.CreateTwistedTorus4D(
                    ResolveTwistedTorusMajorSegments(meshContinuity),
                    ResolveTwistedTorusMinorSegments(meshContinuity),
                    1.2f,
                    0.55f,
                    1.5f);

            case Shape4D.Shape4DType.Tiger:
                // All three counts share the 10..28 range, so they are always equal to each other.
                return ShapeModelFactory4D.CreateTiger(
                    ResolveMeshContinuitySegments(10, 28, meshContinuity),
                    ResolveMeshContinuitySegments(10, 28, meshContinuity),
                    ResolveMeshContinuitySegments(10, 28, meshContinuity),
                    1f,
                    1f,
                    0.4f);

            case Shape4D.Shape4DType.ThreeTorus:
                // The second and third counts start at DefaultSdfGridResolution and end at 24. If
                // that constant is above 24, ResolveMeshContinuitySegments raises the maximum to
                // the minimum, and the count stays fixed at the constant.
                return ShapeModelFactory4D.CreateThreeTorus(
                    ResolveMeshContinuitySegments(16, 36, meshContinuity),
                    ResolveMeshContinuitySegments(DefaultSdfGridResolution, 24, meshContinuity),
                    ResolveMeshContinuitySegments(DefaultSdfGridResolution, 24, meshContinuity),
                    1.2f,
                    0.5f,
                    0.2f);

            case Shape4D.Shape4DType.MoebiusTube:
                // The upper bounds here reuse class constants named for collider and fractal
                // limits. The counts still follow the usual eased interpolation between the given
                // minimum and that bound.
                return ShapeModelFactory4D.CreateMoebiusTube(
                    ResolveMeshContinuitySegments(16, MaxPrimaryDynamicFaceColliderVertices, meshContinuity),
                    ResolveMeshContinuitySegments(8, MaxSdfFractalIterations, meshContinuity),
                    1.2f,
                    0.4f);

            case Shape4D.Shape4DType.WelsatecSurface:
                return ShapeModelFactory4D.CreateWelsatecSurface(
                    ResolveMeshContinuitySegments(16, MaxPrimaryDynamicFaceColliderVertices, meshContinuity),
                    ResolveMeshContinuitySegments(16, MaxPrimaryDynamicFaceColliderVertices, meshContinuity));

            case Shape4D.Shape4DType.SpunTrefoil:
                return ShapeModelFactory4D.CreateSpunTrefoil(
                    ResolveMeshContinuitySegments(24, 96, meshContinuity),
                    ResolveMeshContinuitySegments(DefaultSdfGridResolution, MaxPrimaryDynamicFaceColliderFaces, meshContinuity),
                    1f,
                    0.35f);

            case Shape4D.Shape4DType.Cubinder:
                // The second count starts at 1, which ResolveMeshContinuitySegments lifts to 2, so
                // it ranges over 2..4.
                return ShapeModelFactory4D.CreateCubinder(
                    ResolveMeshContinuitySegments(8, MaxSdfFractalIterations, meshContinuity),
                    ResolveMeshContinuitySegments(1, 4, meshContinuity),
                    StartupBraidedAutoRotateSpeed,
                    StartupBraidedAutoRotateSpeed);

            case Shape4D.Shape4DType.DuoprismCustom:
                {
                    // The profile's side counts are passed through unchanged, with no clamping in
                    // this method.
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateDuoprism(
                        profile.duoprismSidesA,
                        profile.duoprismSidesB,
                        1f,
                        1f);
                }

            case Shape4D.Shape4DType.Zonotope4D:
                {
                    // The zonotope, sweep tube, halfspace and convex hull cases each pass their
                    // profile fields through unchanged, ending with a constant 1.
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateCustomZonotope4D(
                        profile.zonotopeGeneratorCount,
                        profile.zonotopeSpread,
                        profile.zonotopeWShear,
                        1f);
                }

            case Shape4D.Shape4DType.SweepTube4D:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateCustomSweepTube4D(
                        profile.sweepTubePathSegments,
                        profile.sweepTubeRadialSegments,
                        profile.sweepTubeRadius,
                        profile.sweepTubePathPresetIndex,
                        profile.sweepTubeWWarp,
                        1f);
                }

            case Shape4D.Shape4DType.TesseracticHoneycombChunk:
                {
                    // The four per-axis extents are packed into a Vector4Int in X, Y, Z, W order,
                    // next to the overall extent and spacing. The 16-cell and 24-cell previews
                    // below build exactly the same arguments.
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateTesseracticHoneycombChunk(
                        profile.honeycombExtent,
                        profile.honeycombSpacing,
                        new Vector4Int(
                            profile.honeycombAxisExtentX,
                            profile.honeycombAxisExtentY,
                            profile.honeycombAxisExtentZ,
                            profile.honeycombAxisExtentW));
                }

            case Shape4D.Shape4DType.SixteenCellHoneycombPreview:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateSixteenCellHoneycombPreview(
                        profile.honeycombExtent,
                        profile.honeycombSpacing,
                        new Vector4Int(
                            profile.honeycombAxisExtentX,
                            profile.honeycombAxisExtentY,
                            profile.honeycombAxisExtentZ,
                            profile.honeycombAxisExtentW));
                }

            case Shape4D.Shape4DType.TwentyFourCellHoneycombPreview:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateTwentyFourCellHoneycombPreview(
                        profile.honeycombExtent,
                        profile.honeycombSpacing,
                        new Vector4Int(
                            profile.honeycombAxisExtentX,
                            profile.honeycombAxisExtentY,
                            profile.honeycombAxisExtentZ,
                            profile.honeycombAxisExtentW));
                }

            case Shape4D.Shape4DType.HoneycombLocalWindow4D:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    // The local window adds the lattice choice and an integer origin, packed in
                    // the same X, Y, Z, W order, ahead of the extent, spacing and per-axis
                    // extents.
                    return ShapeModelFactory4D.CreateHoneycombLocalWindowModel(
                        profile.honeycombLattice,
                        new Vector4Int(
                            profile.honeycombOriginX,
                            profile.honeycombOriginY,
                            profile.honeycombOriginZ,
                            profile.honeycombOriginW),
                        profile.honeycombExtent,
                        profile.honeycombSpacing,
                        new Vector4Int(
                            profile.honeycombAxisExtentX,
                            profile.honeycombAxisExtentY,
                            profile.honeycombAxisExtentZ,
                            profile.honeycombAxisExtentW));
                }

            case Shape4D.Shape4DType.HoneycombLocalWindowSlice4D:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    // Same inputs as the local window, plus the profile's sdfSliceW and
                    // sdfSliceThickness at the end.
                    return ShapeModelFactory4D.CreateHoneycombLocalWindowSliceModel(
                        profile.honeycombLattice,
                        new Vector4Int(
                            profile.honeycombOriginX,
                            profile.honeycombOriginY,
                            profile.honeycombOriginZ,
                            profile.honeycombOriginW),
                        profile.honeycombExtent,
                        profile.honeycombSpacing,
                        new Vector4Int(
                            profile.honeycombAxisExtentX,
                            profile.honeycombAxisExtentY,
                            profile.honeycombAxisExtentZ,
                            profile.honeycombAxisExtentW),
                        profile.sdfSliceW,
                        profile.sdfSliceThickness);
                }

            // Every SDF slice type takes one path. The type and the profile's authoring settings
            // build an ISdfShape4D, and that shape, together with slice settings sized from its
            // recommended half extent, produces the model.
            case Shape4D.Shape4DType.SdfSphereSlice:
            case Shape4D.Shape4DType.SdfEllipsoidSlice:
            case Shape4D.Shape4DType.SdfBoxSlice:
            case Shape4D.Shape4DType.SdfDuocylinderSlice:
            case Shape4D.Shape4DType.SdfConeSlice:
            case Shape4D.Shape4DType.SdfTorusProductSlice:
            case Shape4D.Shape4DType.SdfHyperplaneSlice:
            case Shape4D.Shape4DType.SdfNoiseSlice:
            case Shape4D.Shape4DType.SdfQuaternionJuliaSlice:
            case Shape4D.Shape4DType.SdfQuaternionMandelbrotSlice:
            case Shape4D.Shape4DType.SdfCsgUnionSlice:
            case Shape4D.Shape4DType.SdfCsgDifferenceSlice:
            case Shape4D.Shape4DType.SdfCsgBlendSlice:
            case Shape4D.Shape4DType.SdfHalfspaceSlice:
            case Shape4D.Shape4DType.SdfCsgIntersectionSlice:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    // The shape has to exist before the slice settings are resolved, because those
                    // settings read RecommendedHalfExtent from it.
                    ISdfShape4D sdfShape = ShapeModelFactory4D.CreateSdfShape(shape, ResolveSdfAuthoringSettings(profile));
                    return ShapeModelFactory4D.CreateSdfSliceModel(sdfShape, ResolveSdfSliceSettingsForProfile(sdfShape, profile));
                }

            case Shape4D.Shape4DType.PolytopeSlice4D:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    // Polytope slices combine the slice position and thickness with the full
                    // Coxeter set: a preset index, six pairwise M entries and the active-node
                    // mask.
                    return ShapeModelFactory4D.CreatePolytopeSliceModel(
                        profile.polytopeSliceSourceIndex,
                        profile.sdfSliceW,
                        profile.sdfSliceThickness,
                        profile.coxeterPresetIndex,
                        profile.coxeterM01,
                        profile.coxeterM02,
                        profile.coxeterM03,
                        profile.coxeterM12,
                        profile.coxeterM13,
                        profile.coxeterM23,
                        profile.coxeterActiveNodeMask);
                }

            case Shape4D.Shape4DType.HalfspaceIntersection4D:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateCustomHalfspaceIntersection4D(
                        profile.halfspaceFamilyIndex,
                        profile.halfspaceOffset,
                        profile.halfspaceSkew,
                        1f);
                }

            case Shape4D.Shape4DType.ConvexHull4D:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateCustomConvexHull4D(
                        profile.convexHullPresetIndex,
                        profile.convexHullSpread,
                        profile.convexHullWStretch,
                        1f);
                }

            case Shape4D.Shape4DType.CustomPolyhedralPrism4D:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    // The prism, cone and suspension variants read the same family, scale and W
                    // half-length fields. Changing those dials therefore affects whichever of the
                    // three is loaded.
                    return ShapeModelFactory4D.CreateCustomPolyhedralPrism4D(
                        profile.customPolyhedralFamilyIndex,
                        profile.customPolyhedralScale,
                        profile.customPolyhedralHalfLengthW,
                        1f);
                }

            case Shape4D.Shape4DType.CustomPolyhedralCone4D:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateCustomPolyhedralCone4D(
                        profile.customPolyhedralFamilyIndex,
                        profile.customPolyhedralScale,
                        profile.customPolyhedralHalfLengthW,
                        1f);
                }

            case Shape4D.Shape4DType.CustomPolyhedralSuspension4D:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateCustomPolyhedralSuspension4D(
                        profile.customPolyhedralFamilyIndex,
                        profile.customPolyhedralScale,
                        profile.customPolyhedralHalfLengthW,
                        1f);
                }

            case Shape4D.Shape4DType.CoxeterWythoffCustom:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    // The custom Wythoff model and the general chain and branch previews below
                    // make the identical factory call. Any difference between them comes only from
                    // the profile resolved for each type.
                    return ShapeModelFactory4D.CreateCustomCoxeterWythoffModel(
                        profile.coxeterPresetIndex,
                        profile.coxeterM01,
                        profile.coxeterM02,
                        profile.coxeterM03,
                        profile.coxeterM12,
                        profile.coxeterM13,
                        profile.coxeterM23,
                        profile.coxeterActiveNodeMask,
                        0.92f);
                }

            case Shape4D.Shape4DType.CoxeterWythoffGeneralChainPreview:
            case Shape4D.Shape4DType.CoxeterWythoffGeneralBranchPreview:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateCustomCoxeterWythoffModel(
                        profile.coxeterPresetIndex,
                        profile.coxeterM01,
                        profile.coxeterM02,
                        profile.coxeterM03,
                        profile.coxeterM12,
                        profile.coxeterM13,
                        profile.coxeterM23,
                        profile.coxeterActiveNodeMask,
                        0.92f);
                }

            case Shape4D.Shape4DType.CoxeterWythoffGeneralChainSlicePreview:
            case Shape4D.Shape4DType.CoxeterWythoffGeneralBranchSlicePreview:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    // The slice variants add sdfSliceW and sdfSliceThickness before the trailing
                    // 0.92. The general slice previews and CoxeterWythoffCustomSlice4D share this
                    // exact call.
                    return ShapeModelFactory4D.CreateCustomCoxeterWythoffSliceModel(
                        profile.coxeterPresetIndex,
                        profile.coxeterM01,
                        profile.coxeterM02,
                        profile.coxeterM03,
                        profile.coxeterM12,
                        profile.coxeterM13,
                        profile.coxeterM23,
                        profile.coxeterActiveNodeMask,
                        profile.sdfSliceW,
                        profile.sdfSliceThickness,
                        0.92f);
                }

            case Shape4D.Shape4DType.CoxeterWythoffCustomSlice4D:
                {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateCustomCoxeterWythoffSliceModel(
                        profile.coxeterPresetIndex,
                        profile.coxeterM01,
                        profile.coxeterM02,
                        profile.coxeterM03,
                        profile.coxeterM12,
                        profile.coxeterM13,
                        profile.coxeterM23,
                        profile.coxeterActiveNodeMask,
                        profile.sdfSliceW,
                        profile.sdfSliceThickness,
                        0.92f);
                }

            case Shape4D.Shape4DType.Custom:
                // Custom has three sources, in priority order. First is an imported OBJ source,
                // when one is present, built with the profile's mode, scale, W half-length and
                // slice settings. Next is the stored override model, returned as it is rather than
                // rebuilt. Last is the factory's default custom model.
                if (HasCustomImportedObjPrismSource()) {
                    ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
                    return ShapeModelFactory4D.CreateCustomImportMesh4D(
                        profile.customImportMeshModeIndex,
                        customImportedObjSourceVertices,
                        customImportedObjSourceFaces,
                        profile.customImportMeshPrismScale,
                        profile.customImportMeshPrismHalfLengthW,
                        profile.sdfSliceW,
                        profile.sdfSliceThickness);
                }

                return HasCustomShapeOverride() ? customShapeOverrideModel : ShapeModelFactory4D.CreateCustom();

            case Shape4D.Shape4DType.Tesseract:
            default:
                return ShapeModelFactory4D.Create(shape);
        }
    }

    /// <summary>
    /// Reads duocylinderSurfaceContinuity from the resolved profile for every shape, not only
    /// duocylinders, and clamps it to 0..1. For example, 1.4 becomes 1 and -0.2 becomes 0.
    /// </summary>
    private float ResolveMeshContinuityForShape(
        Shape4D.Shape4DType shape,
        GameObject shapeRoot = null,
        ShapeDialProfile overrideProfile = null) {
        ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
        return UnityEngine.Mathf.Clamp01(profile.duocylinderSurfaceContinuity);
    }

    /// <summary>
    /// Clamped like the surface value, but read from the profile's separate
    /// duocylinderColorContinuity, so mesh density and colour continuity can be set independently.
    /// </summary>
    private float ResolveDuocylinderColorContinuityForShape(
        Shape4D.Shape4DType shape,
        GameObject shapeRoot = null,
        ShapeDialProfile overrideProfile = null) {
        ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
        return UnityEngine.Mathf.Clamp01(profile.duocylinderColorContinuity);
    }

    /// <summary>
    /// Copies the SDF authoring dials from the profile. With a null profile it falls back to 10
    /// iterations, a bailout of 4, a CSG blend of 0.18 and preset indices of 0.
    /// </summary>
    private SdfAuthoringSettings4D ResolveSdfAuthoringSettings(ShapeDialProfile profile) {
        return new SdfAuthoringSettings4D(
            profile != null ? profile.sdfFractalIterations : 10,
            profile != null ? profile.sdfFractalBailout : 4f,
            profile != null ? profile.sdfCsgBlend : 0.18f,
            profile != null ? profile.sdfFractalPresetIndex : 0,
            profile != null ? profile.sdfCsgPresetIndex : 0);
    }

    /// <summary>
    /// Builds slice settings from the profile's W position, thickness and grid resolution. When
    /// profile is null it uses W 0 and the class defaults instead. The half extent comes from the
    /// SDF shape itself, or 1.25 when there is no shape, and SdfSliceMaxCells is always passed as
    /// the cell cap.
    /// </summary>
    private SdfSliceSettings4D ResolveSdfSliceSettingsForProfile(ISdfShape4D sdfShape, ShapeDialProfile profile) {
        float recommendedHalfExtent = sdfShape != null ? sdfShape.RecommendedHalfExtent : 1.25f;
        return new SdfSliceSettings4D(
            profile != null ? profile.sdfSliceW : 0f,
            profile != null ? profile.sdfSliceThickness : DefaultSdfSliceThickness,
            profile != null ? profile.sdfGridResolution : DefaultSdfGridResolution,
            recommendedHalfExtent,
            SdfSliceMaxCells);
    }

    /// <summary>
    /// This overload and the next both end in non-smooth mode. This one also takes continuity from
    /// the duocylinderSurfaceContinuity field, for callers with no profile at hand.
    /// </summary>
    private int ResolveDuocylinderSegments(bool isSuperDuocylinder) {
        return ResolveDuocylinderSegments(isSuperDuocylinder, duocylinderSurfaceContinuity);
    }

    private int ResolveDuocylinderSegments(bool isSuperDuocylinder, float meshContinuity) {
        return ResolveDuocylinderSegments(isSuperDuocylinder, meshContinuity, false);
    }

    /// <summary>
    /// Chooses the minimum and maximum segment bounds, then interpolates between them by
    /// continuity. Smooth mode uses fixed bounds: 16..56 for the plain shape and
    /// 18..MaxPrimaryDynamicFaceColliderVertices for the super one. Otherwise the configurable min
    /// and max fields apply, with the minimum raised to at least 4 and the maximum to at least the
    /// minimum. For example, fields of 2 and 3 become 4..4, a constant 4 segments.
    /// </summary>
    private int ResolveDuocylinderSegments(bool isSuperDuocylinder, float meshContinuity, bool smoothMode) {
        int minSegments;
        int maxSegments;
        if (smoothMode) {
            minSegments = isSuperDuocylinder ? 18 : 16;
            maxSegments = isSuperDuocylinder
                ? MaxPrimaryDynamicFaceColliderVertices
                : 56;
        } else {
            minSegments = isSuperDuocylinder
                ? UnityEngine.Mathf.Max(4, superDuocylinderMinSegments)
                : UnityEngine.Mathf.Max(4, duocylinderMinSegments);
            maxSegments = isSuperDuocylinder
                ? UnityEngine.Mathf.Max(minSegments, superDuocylinderMaxSegments)
                : UnityEngine.Mathf.Max(minSegments, duocylinderMaxSegments);
        }

        return ResolveMeshContinuitySegments(minSegments, maxSegments, meshContinuity);
    }

    private bool ShouldSubdivideDuocylinderCells() {
        return ShouldSubdivideDuocylinderCells(duocylinderSurfaceContinuity);
    }

    private bool ShouldSubdivideDuocylinderCells(float meshContinuity) {
        // Subdivides once continuity reaches the threshold, which is first clamped to 0..1. A
        // threshold of 1.5 acts as 1, so only full continuity subdivides. A negative threshold
        // acts as 0, so any continuity of 0 or more subdivides.
        return meshContinuity >= UnityEngine.Mathf.Clamp01(duocylinderCenterSubdivisionThreshold);
    }

    /// <summary>
    /// Profile-aware overload used by the duocylinder cases. It resolves the profile for the shape
    /// and root, returns false outright for smooth continuous surfaces, and consults the threshold
    /// only when smooth mode is off.
    /// </summary>
    private bool ShouldSubdivideDuocylinderCells(
        float meshContinuity,
        Shape4D.Shape4DType shape,
        GameObject shapeRoot = null,
        ShapeDialProfile overrideProfile = null) {
        ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape, overrideProfile);
        if (profile.smoothContinuousSurfaceEnabled) {
            return false;
        }

        return ShouldSubdivideDuocylinderCells(meshContinuity);
    }

    private float ResolveMeshContinuityT() {
        return ResolveMeshContinuityT(duocylinderSurfaceContinuity);
    }

    /// <summary>
    /// Turns linear continuity into an eased factor. The input is clamped to 0..1 and passed
    /// through smoothstep (3t² − 2t³), so 0 and 1 map to themselves and 0.25 maps to 0.15625.
    /// Counts therefore change slowly near the ends and fastest around the middle.
    /// </summary>
    private static float ResolveMeshContinuityT(float meshContinuity) {
        return UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.Clamp01(meshContinuity));
    }

    private int ResolveMeshContinuitySegments(int minSegments, int maxSegments) {
        return ResolveMeshContinuitySegments(minSegments, maxSegments, duocylinderSurfaceContinuity);
    }

    /// <summary>
    /// Central segment formula that every count resolver in this file ends in. The minimum is
    /// floored at 2 and the maximum at the minimum, then the eased factor interpolates between them
    /// and the result is rounded. Example with 10..28 and continuity 0.25: the factor is 0.15625,
    /// 10 + 18 × 0.15625 = 12.8125, which rounds to 13.
    /// </summary>
    private int ResolveMeshContinuitySegments(int minSegments, int maxSegments, float meshContinuity) {
        int resolvedMin = UnityEngine.Mathf.Max(2, minSegments);
        int resolvedMax = UnityEngine.Mathf.Max(resolvedMin, maxSegments);
        float t = ResolveMeshContinuityT(meshContinuity);
        return UnityEngine.Mathf.RoundToInt(
            UnityEngine.Mathf.Lerp(resolvedMin, resolvedMax, t));
    }

    /// <summary>
    /// Each per-shape resolver below pairs an overload that reads the field with one that takes
    /// explicit continuity, and each fixes its own minimum and maximum. These ranges set the mesh
    /// density that BuildProceduralModelForShape produces.
    /// </summary>
    private int ResolveSphereChiSteps() {
        return ResolveSphereChiSteps(duocylinderSurfaceContinuity);
    }

    private int ResolveSphereChiSteps(float meshContinuity) {
        return ResolveMeshContinuitySegments(4, 10, meshContinuity);
    }

    private int ResolveSphereThetaSteps() {
        return ResolveSphereThetaSteps(duocylinderSurfaceContinuity);
    }

    private int ResolveSphereThetaSteps(float meshContinuity) {
        return ResolveMeshContinuitySegments(7, 16, meshContinuity);
    }

    private int ResolveSpherePhiSteps() {
        return ResolveSpherePhiSteps(duocylinderSurfaceContinuity);
    }

    private int ResolveSpherePhiSteps(float meshContinuity) {
        return ResolveMeshContinuitySegments(10, 28, meshContinuity);
    }

    private int ResolveTorisphereRingSegments() {
        return ResolveTorisphereRingSegments(duocylinderSurfaceContinuity);
    }

    private int ResolveTorisphereRingSegments(float meshContinuity) {
        return ResolveMeshContinuitySegments(10, 28, meshContinuity);
    }

    private int ResolveTorisphereSegmentsA() {
        return ResolveTorisphereSegmentsA(duocylinderSurfaceContinuity);
    }

    private int ResolveTorisphereSegmentsA(float meshContinuity) {
        return ResolveMeshContinuitySegments(8, 22, meshContinuity);
    }

    private int ResolveTorisphereSegmentsB() {
        return ResolveTorisphereSegmentsB(duocylinderSurfaceContinuity);
    }

    private int ResolveTorisphereSegmentsB(float meshContinuity) {
        return ResolveMeshContinuitySegments(10, 28, meshContinuity);
    }

    private int ResolveHopfFamilySteps() {
        return ResolveHopfFamilySteps(duocylinderSurfaceContinuity);
    }

    private int ResolveHopfFamilySteps(float meshContinuity) {
        return ResolveMeshContinuitySegments(4, 10, meshContinuity);
    }

    private int ResolveHopfFamilyUSegments() {
        return ResolveHopfFamilyUSegments(duocylinderSurfaceContinuity);
    }

    private int ResolveHopfFamilyUSegments(float meshContinuity) {
        return ResolveMeshContinuitySegments(10, 28, meshContinuity);
    }

    private int ResolveHopfFamilyVSegments() {
        return ResolveHopfFamilyVSegments(duocylinderSurfaceContinuity);
    }

    private int ResolveHopfFamilyVSegments(float meshContinuity) {
        return ResolveMeshContinuitySegments(10, 28, meshContinuity);
    }

    private int ResolveSpherinderHeightSteps() {
        return ResolveSpherinderHeightSteps(duocylinderSurfaceContinuity);
    }

    private int ResolveSpherinderHeightSteps(float meshContinuity) {
        return ResolveMeshContinuitySegments(6, 14, meshContinuity);
    }

    private int ResolveSpherinderLatitudeSteps() {
        return ResolveSpherinderLatitudeSteps(duocylinderSurfaceContinuity);
    }

    private int ResolveSpherinderLatitudeSteps(float meshContinuity) {
        return ResolveMeshContinuitySegments(6, 14, meshContinuity);
    }

    private int ResolveSpherinderLongitudeSteps() {
        return ResolveSpherinderLongitudeSteps(duocylinderSurfaceContinuity);
    }

    private int ResolveSpherinderLongitudeSteps(float meshContinuity) {
        return ResolveMeshContinuitySegments(8, 22, meshContinuity);
    }

    private int ResolveTwistedTorusMajorSegments() {
        return ResolveTwistedTorusMajorSegments(duocylinderSurfaceContinuity);
    }

    private int ResolveTwistedTorusMajorSegments(float meshContinuity) {
        return ResolveMeshContinuitySegments(10, 44, meshContinuity);
    }

    private int ResolveTwistedTorusMinorSegments() {
        return ResolveTwistedTorusMinorSegments(duocylinderSurfaceContinuity);
    }

    private int ResolveTwistedTorusMinorSegments(float meshContinuity) {
        return ResolveMeshContinuitySegments(8, MaxSdfFractalIterations, meshContinuity);
    }

    /// <summary>
    /// The three types that get duocylinder-specific segment handling in
    /// BuildProceduralModelForShape.
    /// </summary>
    private static bool IsDuocylinderFamily(Shape4D.Shape4DType shape) {
        return shape == Shape4D.Shape4DType.Duocylinder ||
               shape == Shape4D.Shape4DType.SuperDuocylinder ||
               shape == Shape4D.Shape4DType.BraidedDuocylinder;
    }

    /// <summary>
    /// Lists exactly the 17 types whose segment counts BuildProceduralModelForShape computes from
    /// continuity. A new continuity-driven shape has to be added here as well for this check to
    /// report it.
    /// </summary>
    private static bool IsMeshContinuityShape(Shape4D.Shape4DType shape) {
        return IsDuocylinderFamily(shape) ||
               shape == Shape4D.Shape4DType.Sphere4D ||
               shape == Shape4D.Shape4DType.Ball4D ||
               shape == Shape4D.Shape4DType.Ellipsoid4D ||
               shape == Shape4D.Shape4DType.Superellipsoid4D ||
               shape == Shape4D.Shape4DType.Torisphere ||
               shape == Shape4D.Shape4DType.HopfTorusFamily ||
               shape == Shape4D.Shape4DType.Spherinder ||
               shape == Shape4D.Shape4DType.TwistedTorus4D ||
               shape == Shape4D.Shape4DType.Tiger ||
               shape == Shape4D.Shape4DType.ThreeTorus ||
               shape == Shape4D.Shape4DType.MoebiusTube ||
               shape == Shape4D.Shape4DType.WelsatecSurface ||
               shape == Shape4D.Shape4DType.SpunTrefoil ||
               shape == Shape4D.Shape4DType.Cubinder;
    }

    /// <summary>
    /// This predicate and the two after it delegate to ShapeModelFactory4D, so the manager answers
    /// with the factory's own classification.
    /// </summary>
    public static bool IsSdfSliceShape(Shape4D.Shape4DType shape)
    {
        return ShapeModelFactory4D.IsSdfSliceShape(shape);
    }

    public static bool IsPolytopeSliceShape(Shape4D.Shape4DType shape)
    {
        return ShapeModelFactory4D.IsPolytopeSliceShape(shape);
    }

    public static bool IsSliceControlShape(Shape4D.Shape4DType shape)
    {
        return ShapeModelFactory4D.SupportsFixedWSliceControls(shape);
    }

    /// <summary>
    /// True for the five honeycomb types, which are exactly the ones BuildProceduralModelForShape
    /// builds from the honeycomb extent, spacing and per-axis extent fields.
    /// </summary>
    public static bool IsHoneycombPreviewShape(Shape4D.Shape4DType shape) {
        return shape == Shape4D.Shape4DType.TesseracticHoneycombChunk ||
               shape == Shape4D.Shape4DType.SixteenCellHoneycombPreview ||
               shape == Shape4D.Shape4DType.TwentyFourCellHoneycombPreview ||
               shape == Shape4D.Shape4DType.HoneycombLocalWindow4D ||
               shape == Shape4D.Shape4DType.HoneycombLocalWindowSlice4D;
    }

    /// <summary>
    /// Continuity-mesh shapes qualify directly; other shapes can still qualify through the separate
    /// topological-surface check.
    /// </summary>
    private static bool SupportsContinuousSurfacePreset(Shape4D.Shape4DType shape) {
        return IsMeshContinuityShape(shape) || IsTopologicalSurfaceContinuityShape(shape);
    }
}
