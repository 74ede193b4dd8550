/*
 * Applies automation-driven parameter changes to a shape's dial profile and pushes the results
 * into the shape's scene objects. The string-keyed dispatcher writes a sanitized value into one
 * profile field, sometimes alongside dependent fields, and then runs one full rebuild. The lighter
 * refresh helpers only re-apply color, opacity, edge, rotation-speed or texture state without
 * rebuilding. Honeycomb neighborhood and slice presets are re-derived from the lattice unless
 * their index is 4, which manual edits set so that later preset passes leave hand-set values
 * alone. Generator rotation speeds are scaled from a cached first-seen base speed, so repeated
 * calls do not compound.
 */
using System;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Routes one automation value to the profile field named by parameterId, rounding it with
    /// Mathf.RoundToInt for integer fields (halfway values go to the even integer, so 2.5 becomes
    /// 2). It then rebuilds the shape once and returns true. An unknown id returns false, leaving
    /// the profile and the scene untouched so the caller can try other handlers.
    /// </summary>
    private bool TryApplyAutomationRebuildParameter(GameObject root, Shape4D.Shape4DType shape, ShapeDialProfile profile, string parameterId, float value)
    {
        switch (parameterId)
        {
            case "geometry.duoprism.p":
                profile.duoprismSidesA = SanitizeDuoprismSideCount(Mathf.RoundToInt(value));
                break;
            case "geometry.duoprism.q":
                profile.duoprismSidesB = SanitizeDuoprismSideCount(Mathf.RoundToInt(value));
                break;
            case "geometry.zonotope.generatorCount":
                profile.zonotopeGeneratorCount = ShapeModelFactory4D.SanitizeZonotopeGeneratorCount(Mathf.RoundToInt(value));
                break;
            case "geometry.zonotope.spread":
                profile.zonotopeSpread = ShapeModelFactory4D.SanitizeZonotopeSpread(value);
                break;
            case "geometry.zonotope.wShear":
                profile.zonotopeWShear = ShapeModelFactory4D.SanitizeZonotopeWShear(value);
                break;
            case "geometry.sweep.pathPreset":
                profile.sweepTubePathPresetIndex = ShapeModelFactory4D.SanitizeSweepTubePathPresetIndex(Mathf.RoundToInt(value));
                break;
            case "geometry.sweep.pathSegments":
                profile.sweepTubePathSegments = ShapeModelFactory4D.SanitizeSweepTubePathSegments(Mathf.RoundToInt(value));
                break;
            case "geometry.sweep.radialSegments":
                profile.sweepTubeRadialSegments = ShapeModelFactory4D.SanitizeSweepTubeRadialSegments(Mathf.RoundToInt(value));
                break;
            case "geometry.sweep.radius":
                profile.sweepTubeRadius = ShapeModelFactory4D.SanitizeSweepTubeRadius(value);
                break;
            case "geometry.sweep.wWarp":
                profile.sweepTubeWWarp = ShapeModelFactory4D.SanitizeSweepTubeWWarp(value);
                break;
            case "geometry.convexHull.preset":
                profile.convexHullPresetIndex = ShapeModelFactory4D.SanitizeConvexHullPresetIndex(Mathf.RoundToInt(value));
                break;
            case "geometry.convexHull.spread":
                profile.convexHullSpread = ShapeModelFactory4D.SanitizeConvexHullSpread(value);
                break;
            case "geometry.convexHull.wStretch":
                profile.convexHullWStretch = ShapeModelFactory4D.SanitizeConvexHullWStretch(value);
                break;
            case "geometry.polyhedral.family":
                profile.customPolyhedralFamilyIndex = ShapeModelFactory4D.SanitizeCustomPolyhedralFamilyIndex(shape, Mathf.RoundToInt(value));
                break;
            case "geometry.polyhedral.scale":
                profile.customPolyhedralScale = ShapeModelFactory4D.SanitizeCustomPolyhedralScale(value);
                break;
            case "geometry.polyhedral.halfLengthW":
                profile.customPolyhedralHalfLengthW = ShapeModelFactory4D.SanitizeCustomPolyhedralHalfLengthW(value);
                break;
            case "geometry.customImport.mode":
                profile.customImportMeshModeIndex = ShapeModelFactory4D.SanitizeCustomImportMeshModeIndex(Mathf.RoundToInt(value));
                break;
            case "geometry.customImport.scale":
                profile.customImportMeshPrismScale = ShapeModelFactory4D.SanitizeCustomImportMeshPrismScale(value);
                break;
            case "geometry.customImport.halfLengthW":
                profile.customImportMeshPrismHalfLengthW = ShapeModelFactory4D.SanitizeCustomImportMeshPrismHalfLengthW(value);
                break;
            case "geometry.halfspace.family":
                profile.halfspaceFamilyIndex = ShapeModelFactory4D.SanitizeHalfspaceFamilyIndex(Mathf.RoundToInt(value));
                break;
            case "geometry.halfspace.offset":
                profile.halfspaceOffset = ShapeModelFactory4D.SanitizeHalfspaceOffset(value);
                break;
            case "geometry.halfspace.skew":
                profile.halfspaceSkew = ShapeModelFactory4D.SanitizeHalfspaceSkew(value);
                break;
            // The overall extent is stored first because each per-axis extent is then re-sanitized
            // against it. Without this, axis extents could stay outside the new overall bound.
            case "geometry.honeycomb.extent":
                profile.honeycombExtent = SanitizeHoneycombExtent(Mathf.RoundToInt(value));
                profile.honeycombAxisExtentX = ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentX, profile.honeycombExtent);
                profile.honeycombAxisExtentY = ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentY, profile.honeycombExtent);
                profile.honeycombAxisExtentZ = ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentZ, profile.honeycombExtent);
                profile.honeycombAxisExtentW = ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentW, profile.honeycombExtent);
                break;
            case "geometry.honeycomb.spacing":
                profile.honeycombSpacing = SanitizeHoneycombSpacing(value);
                break;
            // Neighborhood and slice presets resolve against the lattice, so after a lattice
            // change both are re-applied to keep origin, extents and slice W consistent with it.
            case "geometry.honeycomb.lattice":
                profile.honeycombLattice = ShapeModelFactory4D.GetHoneycombLattice(Mathf.RoundToInt(value));
                ApplyHoneycombPresetDependencies(profile);
                break;
            case "geometry.honeycomb.focusPreset":
                profile.honeycombNeighborhoodPresetIndex = ShapeModelFactory4D.SanitizeHoneycombNeighborhoodPresetIndex(Mathf.RoundToInt(value));
                ApplyHoneycombNeighborhoodPreset(profile);
                break;
            case "geometry.honeycomb.slicePreset":
                profile.honeycombSlicePresetIndex = ShapeModelFactory4D.SanitizeHoneycombSlicePresetIndex(Mathf.RoundToInt(value));
                ApplyHoneycombSlicePreset(profile);
                break;
            // Copies the chosen origin preset into the four origin fields. It sets the
            // neighborhood index to 4 so that a later lattice or neighborhood pass skips
            // resolution and does not overwrite this origin.
            case "geometry.honeycomb.originPreset":
                profile.honeycombOriginPresetIndex = ShapeModelFactory4D.SanitizeHoneycombOriginPresetIndex(Mathf.RoundToInt(value));
                var originPreset = ShapeModelFactory4D.GetHoneycombOriginPreset(profile.honeycombOriginPresetIndex);
                profile.honeycombNeighborhoodPresetIndex = 4;
                profile.honeycombOriginX = originPreset.x;
                profile.honeycombOriginY = originPreset.y;
                profile.honeycombOriginZ = originPreset.z;
                profile.honeycombOriginW = originPreset.w;
                break;
            // Each manual origin or axis-extent edit sets the neighborhood index to 4, which makes
            // ApplyHoneycombNeighborhoodPreset return early. The hand-set value then survives a
            // later lattice change.
            case "geometry.honeycomb.originX":
                profile.honeycombNeighborhoodPresetIndex = 4;
                profile.honeycombOriginX = ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(Mathf.RoundToInt(value));
                break;
            case "geometry.honeycomb.originY":
                profile.honeycombNeighborhoodPresetIndex = 4;
                profile.honeycombOriginY = ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(Mathf.RoundToInt(value));
                break;
            case "geometry.honeycomb.originZ":
                profile.honeycombNeighborhoodPresetIndex = 4;
                profile.honeycombOriginZ = ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(Mathf.RoundToInt(value));
                break;
            case "geometry.honeycomb.originW":
                profile.honeycombNeighborhoodPresetIndex = 4;
                profile.honeycombOriginW = ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(Mathf.RoundToInt(value));
                break;
            // Axis extents are sanitized against the current overall extent, so a change to
            // honeycomb.extent re-clamps them as well.
            case "geometry.honeycomb.axisExtentX":
                profile.honeycombNeighborhoodPresetIndex = 4;
                profile.honeycombAxisExtentX = ShapeModelFactory4D.SanitizeHoneycombAxisExtent(Mathf.RoundToInt(value), profile.honeycombExtent);
                break;
            case "geometry.honeycomb.axisExtentY":
                profile.honeycombNeighborhoodPresetIndex = 4;
                profile.honeycombAxisExtentY = ShapeModelFactory4D.SanitizeHoneycombAxisExtent(Mathf.RoundToInt(value), profile.honeycombExtent);
                break;
            case "geometry.honeycomb.axisExtentZ":
                profile.honeycombNeighborhoodPresetIndex = 4;
                profile.honeycombAxisExtentZ = ShapeModelFactory4D.SanitizeHoneycombAxisExtent(Mathf.RoundToInt(value), profile.honeycombExtent);
                break;
            case "geometry.honeycomb.axisExtentW":
                profile.honeycombNeighborhoodPresetIndex = 4;
                profile.honeycombAxisExtentW = ShapeModelFactory4D.SanitizeHoneycombAxisExtent(Mathf.RoundToInt(value), profile.honeycombExtent);
                break;
            case "geometry.coxeter.preset":
                ApplyAutomationFiniteCoxeterPreset(profile, Mathf.RoundToInt(value));
                break;
            // The diagram value is offset by one into the preset index, so diagram 0 selects
            // preset 1 and diagram 2 selects preset 3.
            case "geometry.coxeter.diagram":
                ApplyAutomationFiniteCoxeterPreset(profile, Mathf.RoundToInt(value) + 1);
                break;
            // Stored as the rounded value only; ApplyAutomationRebuild then runs the profile-wide
            // sanitize pass before the geometry is rebuilt.
            case "geometry.coxeter.activeMask":
                profile.coxeterActiveNodeMask = Mathf.RoundToInt(value);
                break;
            // The plain and general ids for m01 both write the finite edge order and mirror it
            // into the general field, so the two views stay equal.
            case "geometry.coxeter.m01":
            case "geometry.coxeter.general.m01":
                profile.coxeterM01 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(Mathf.RoundToInt(value));
                profile.generalCoxeterM01 = profile.coxeterM01;
                break;
            case "geometry.coxeter.m02":
                profile.coxeterM02 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(Mathf.RoundToInt(value));
                break;
            case "geometry.coxeter.m03":
                profile.coxeterM03 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(Mathf.RoundToInt(value));
                break;
            case "geometry.coxeter.m12":
            case "geometry.coxeter.general.m12":
                profile.coxeterM12 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(Mathf.RoundToInt(value));
                profile.generalCoxeterM12 = profile.coxeterM12;
                break;
            case "geometry.coxeter.m13":
                profile.coxeterM13 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(Mathf.RoundToInt(value));
                break;
            case "geometry.coxeter.m23":
                profile.coxeterM23 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(Mathf.RoundToInt(value));
                profile.generalCoxeterM23 = profile.coxeterM23;
                break;
            // For a shape that IsGeneralCoxeterWythoffBranchPreviewShape accepts, the general m23
            // dial drives coxeterM13 instead of coxeterM23. In both branches the general field
            // keeps the rounded value without passing through SanitizeFiniteCoxeterEdgeOrder.
            case "geometry.coxeter.general.m23":
                if (ShapeModelFactory4D.IsGeneralCoxeterWythoffBranchPreviewShape(shape))
                {
                    profile.coxeterM13 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(Mathf.RoundToInt(value));
                }
                else
                {
                    profile.coxeterM23 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(Mathf.RoundToInt(value));
                }
                profile.generalCoxeterM23 = Mathf.RoundToInt(value);
                break;
            case "geometry.polytopeSlice.source":
                profile.polytopeSliceSourceIndex = ShapeModelFactory4D.SanitizePolytopeSliceSourceIndex(Mathf.RoundToInt(value));
                break;
            // Clamped locally rather than through a factory sanitizer: for example 2.0 becomes 1.5
            // and -3 becomes -1.5.
            case "sdf.sliceW":
                profile.sdfSliceW = Mathf.Clamp(value, -1.5f, 1.5f);
                break;
            case "sdf.thickness":
                profile.sdfSliceThickness = Mathf.Clamp(value, 0.035f, 0.36f);
                break;
            // Rounded, then kept within 6..20; for example 25.4 rounds to 25 and is clamped to 20.
            case "sdf.gridResolution":
                profile.sdfGridResolution = Mathf.Clamp(Mathf.RoundToInt(value), 6, 20);
                break;
            case "fractal.iterations":
                profile.sdfFractalIterations = SanitizeSdfFractalIterations(Mathf.RoundToInt(value));
                break;
            case "fractal.bailout":
                profile.sdfFractalBailout = SdfAuthoringSettings4D.SanitizeFractalBailout(value);
                break;
            case "fractal.preset":
                profile.sdfFractalPresetIndex = ShapeModelFactory4D.SanitizeSdfFractalPresetIndex(Mathf.RoundToInt(value));
                break;
            case "csg.blend":
                profile.sdfCsgBlend = SdfAuthoringSettings4D.SanitizeCsgBlend(value);
                break;
            case "csg.preset":
                profile.sdfCsgPresetIndex = ShapeModelFactory4D.SanitizeSdfCsgPresetIndex(Mathf.RoundToInt(value));
                break;
            default:
                return false;
        }

        // A single rebuild runs after any recognized field change. The default branch returns
        // before this line, so unknown ids never trigger a rebuild.
        ApplyAutomationRebuild(root, shape, profile);
        return true;
    }

    /// <summary>
    /// Replaces the whole Coxeter setup from one preset: the index is sanitized, then all six edge
    /// orders are written straight into the profile through the out parameters. The active node
    /// mask and diagram are reset to that preset's defaults, which discards any earlier manual edge
    /// or mask edits.
    /// </summary>
    private void ApplyAutomationFiniteCoxeterPreset(ShapeDialProfile profile, int presetIndex)
    {
        int safePreset = ShapeModelFactory4D.SanitizeFiniteCoxeterPresetIndex(presetIndex);
        profile.coxeterPresetIndex = safePreset;
        ShapeModelFactory4D.GetFiniteCoxeterPresetEdges(
            safePreset,
            out profile.coxeterM01,
            out profile.coxeterM02,
            out profile.coxeterM03,
            out profile.coxeterM12,
            out profile.coxeterM13,
            out profile.coxeterM23);
        profile.coxeterActiveNodeMask = ShapeModelFactory4D.GetFiniteCoxeterPresetDefaultActiveNodeMask(safePreset);
        profile.coxeterDiagram = GetFinitePresetDiagramFallback(safePreset);
    }

    /// <summary>
    /// Neighborhood runs before slice. Both read only the lattice and their own preset index, so
    /// the order does not change the result.
    /// </summary>
    private void ApplyHoneycombPresetDependencies(ShapeDialProfile profile)
    {
        ApplyHoneycombNeighborhoodPreset(profile);
        ApplyHoneycombSlicePreset(profile);
    }

    /// <summary>
    /// Resolves the neighborhood preset for the current lattice and overall extent, then overwrites
    /// origin and all four axis extents. Index 4 skips this entirely. If resolution fails the
    /// profile is left as it was.
    /// </summary>
    private void ApplyHoneycombNeighborhoodPreset(ShapeDialProfile profile)
    {
        if (profile.honeycombNeighborhoodPresetIndex == 4) return;
        Vector4Int origin;
        Vector4Int extents;
        if (!ShapeModelFactory4D.TryResolveHoneycombNeighborhoodPreset(
                profile.honeycombLattice,
                profile.honeycombNeighborhoodPresetIndex,
                profile.honeycombExtent,
                out origin,
                out extents))
        {
            return;
        }
        // Setting the origin preset index to 4 marks the origin as coming from the neighborhood,
        // not from the origin preset list.
        profile.honeycombOriginPresetIndex = 4;
        profile.honeycombOriginX = origin.x;
        profile.honeycombOriginY = origin.y;
        profile.honeycombOriginZ = origin.z;
        profile.honeycombOriginW = origin.w;
        profile.honeycombAxisExtentX = extents.x;
        profile.honeycombAxisExtentY = extents.y;
        profile.honeycombAxisExtentZ = extents.z;
        profile.honeycombAxisExtentW = extents.w;
    }

    /// <summary>
    /// Index 4 skips resolution. Otherwise sdfSliceW is set only when the lattice-specific preset
    /// resolves, so a failed lookup keeps the previous slice position.
    /// </summary>
    private void ApplyHoneycombSlicePreset(ShapeDialProfile profile)
    {
        if (profile.honeycombSlicePresetIndex == 4) return;
        float presetW;
        if (ShapeModelFactory4D.TryResolveHoneycombSlicePreset(
                profile.honeycombLattice,
                profile.honeycombSlicePresetIndex,
                out presetW))
        {
            profile.sdfSliceW = presetW;
        }
    }

    /// <summary>
    /// The order matters here. The profile is sanitized for the shape before the root is rebuilt,
    /// so the rebuild never sees out-of-range values. The presentation is refreshed from the same
    /// profile, and physics is synced last so it matches the new geometry.
    /// </summary>
    private void ApplyAutomationRebuild(GameObject root, Shape4D.Shape4DType shape, ShapeDialProfile profile)
    {
        SanitizeShapeDialProfileForShape(shape, profile);
        RebuildRotatableShapeRoot(root, shape);
        RefreshShapePresentation(root, shape, profile);
        SyncShapePhysicsNow();
    }

    /// <summary>
    /// Re-applies face opacity, color continuity and visual channels without rebuilding geometry,
    /// so it suits face-appearance changes.
    /// </summary>
    private void ApplyAutomationFaceRefresh(GameObject root, Shape4D.Shape4DType shape, ShapeDialProfile profile)
    {
        ApplySurfaceOpacityToRoot(root, profile);
        ApplyDuocylinderColorContinuityToRoot(root, shape, profile);
        ApplyVisualChannels(root);
    }

    /// <summary>
    /// Updates only the surface color, leaving continuity and visual channels as they are; this is
    /// the cheapest face refresh.
    /// </summary>
    private void ApplyAutomationFaceAlphaRefresh(GameObject root, ShapeDialProfile profile)
    {
        ApplySurfaceColorOnlyToRoot(root, profile);
    }

    private void ApplyAutomationEdgeRefresh(GameObject root, ShapeDialProfile profile)
    {
        ApplyEdgeColorToRoot(root, profile);
        ApplyVisualChannels(root);
    }

    /// <summary>
    /// A null profile is a no-op; the multiplier is passed through as stored.
    /// </summary>
    private void ApplyAutomationEdgeThicknessRefresh(GameObject root, ShapeDialProfile profile)
    {
        if (profile == null)
        {
            return;
        }
        ApplyEdgeThickness(root, profile.edgeThicknessMultiplier);
    }

    /// <summary>
    /// Computes one procedural speed, clamped to 0..4 (for example 6 becomes 4). When wander is
    /// enabled and a wander state exists for this root, its current speed replaces the profile
    /// speed. The result is pushed to every rotator under the root, inactive ones included, and
    /// then used to scale the generators.
    /// </summary>
    private void ApplyAutomationRotationSpeedRefresh(GameObject root, ShapeDialProfile profile)
    {
        if (root == null || profile == null)
        {
            return;
        }

        float proceduralSpeed = Mathf.Clamp(profile.autoRotateSpeed, 0f, 4f);
        if (profile.autoRotateWanderEnabled && autoRotateWanderStates.TryGetValue(root, out AutoRotateWanderState wanderState) && wanderState != null)
        {
            proceduralSpeed = Mathf.Clamp(wanderState.currentSpeed, 0f, 4f);
        }

        foreach (TesseractRotator rotator in root.GetComponentsInChildren<TesseractRotator>(true))
        {
            if (rotator == null) continue;
            rotator.autoRotateSpeed = proceduralSpeed;
        }

        ApplyGeneratorRotationSpeed(root, profile, proceduralSpeed);
    }

    /// <summary>
    /// Sets each generator's speed to its cached base speed times autoSpeed. The base is recorded
    /// the first time a generator is seen, with negatives clamped to 0. For example, base 2 with
    /// autoSpeed 0.5 gives 1, and a later call with autoSpeed 3 gives 6, not 3, because the product
    /// is never fed back as the base.
    /// </summary>
    private void ApplyGeneratorRotationSpeed(GameObject root, ShapeDialProfile profile, float autoSpeed)
    {
        if (root == null || profile == null)
        {
            return;
        }

        foreach (TwistorGenerator generator in root.GetComponentsInChildren<TwistorGenerator>(true))
        {
            if (generator == null) continue;
            // Caching only on first sight is what stops repeated calls from compounding the
            // multiplier; removing this guard would make each call scale the previous result.
            if (!baseTwistorRotationSpeeds.ContainsKey(generator))
            {
                baseTwistorRotationSpeeds[generator] = Mathf.Max(0f, generator.rotationSpeed);
            }
            generator.rotationSpeed = baseTwistorRotationSpeeds[generator] * autoSpeed;
        }

        // The same cache-then-scale pattern repeats for each generator type, each with its own
        // dictionary keyed by component instance.
        foreach (HopfFibrationGenerator hopf in root.GetComponentsInChildren<HopfFibrationGenerator>(true))
        {
            if (hopf == null) continue;
            if (!baseHopfRotationSpeeds.ContainsKey(hopf))
            {
                baseHopfRotationSpeeds[hopf] = Mathf.Max(0f, hopf.rotationSpeed);
            }
            hopf.rotationSpeed = baseHopfRotationSpeeds[hopf] * autoSpeed;
        }

        foreach (CliffordTorusGenerator torus in root.GetComponentsInChildren<CliffordTorusGenerator>(true))
        {
            if (torus == null) continue;
            if (!baseTorusRotationSpeeds.ContainsKey(torus))
            {
                baseTorusRotationSpeeds[torus] = Mathf.Max(0f, torus.rotationSpeed);
            }
            torus.rotationSpeed = baseTorusRotationSpeeds[torus] * autoSpeed;
        }

        foreach (KleinBottleGenerator klein in root.GetComponentsInChildren<KleinBottleGenerator>(true))
        {
            if (klein == null) continue;
            if (!baseKleinRotationSpeeds.ContainsKey(klein))
            {
                baseKleinRotationSpeeds[klein] = Mathf.Max(0f, klein.rotationSpeed);
            }
            klein.rotationSpeed = baseKleinRotationSpeeds[klein] * autoSpeed;
        }

        foreach (HyperbolicManager hyperbolic in root.GetComponentsInChildren<HyperbolicManager>(true))
        {
            if (hyperbolic == null) continue;
            if (!baseHyperbolicRotationSpeeds.ContainsKey(hyperbolic))
            {
                baseHyperbolicRotationSpeeds[hyperbolic] = Mathf.Max(0f, hyperbolic.rotationSpeed);
            }
            hyperbolic.rotationSpeed = baseHyperbolicRotationSpeeds[hyperbolic] * autoSpeed;
        }
    }

    /// <summary>
    /// Selection 0 means no texture (empty id), and selections 1..Count map to library entry
    /// selection-1. The index is clamped first: with 3 entries, 7 becomes 3 and picks entry 2, and
    /// -1 becomes 0 and clears the texture. A missing library forces the empty id.
    /// </summary>
    private void ApplyAutomationTextureSelection(GameObject root, ShapeDialProfile profile, int selectionIndex)
    {
        SurfaceTextureLibrary library = EnsureSurfaceTextureLibrary();
        int textureCount = library != null ? library.Count : 0;
        int clampedSelection = Mathf.Clamp(selectionIndex, 0, textureCount);
        string textureId = clampedSelection <= 0 || library == null ? string.Empty : library.GetEntryIdAt(clampedSelection - 1);
        // Falls back to currentShape when the root's shape type cannot be resolved.
        Shape4D.Shape4DType selectionShape = TryGetShapeType(root, out Shape4D.Shape4DType resolvedShape) ? resolvedShape : currentShape;
        ApplySurfaceTextureSelectionToProfile(root, selectionShape, profile, textureId);
    }

    /// <summary>
    /// Enabling always applies the given texture. Disabling clears the texture only when that id is
    /// the one currently selected, compared case-insensitively, so turning off a texture that is
    /// not active changes nothing.
    /// </summary>
    private void ApplyAutomationTextureToggle(GameObject root, Shape4D.Shape4DType shape, ShapeDialProfile profile, string textureId, bool enabled)
    {
        if (profile == null)
        {
            return;
        }

        if (enabled)
        {
            ApplySurfaceTextureSelectionToProfile(root, shape, profile, textureId);
            return;
        }

        if (string.Equals(profile.surfaceTextureId, textureId, StringComparison.OrdinalIgnoreCase))
        {
            ApplySurfaceTextureSelectionToProfile(root, shape, profile, string.Empty);
        }
    }

    /// <summary>
    /// Selecting the spectral filament id reconfigures the whole profile for that look and
    /// refreshes continuity presentation. It returns early, so the usual opacity pass below does
    /// not run for it.
    /// </summary>
    private void ApplySurfaceTextureSelectionToProfile(GameObject shapeRoot, Shape4D.Shape4DType shapeType, ShapeDialProfile profile, string textureId)
    {
        if (profile == null)
        {
            return;
        }

        if (string.Equals(textureId, SpectralFilamentSurfaceTextureId, StringComparison.OrdinalIgnoreCase))
        {
            ConfigureSpectralFilamentProfile(shapeType, profile);
            RefreshSelectedShapeContinuityPresentation(shapeRoot, shapeType, profile, SupportsContinuityGeometryRebuild(shapeType));
            return;
        }

        // Reset of effects, edges and smooth surfaces happens only when leaving spectral filament
        // for an empty or whitespace id. Switching from it directly to another named texture keeps
        // the spectral settings.
        if (string.Equals(profile.surfaceTextureId, SpectralFilamentSurfaceTextureId, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(textureId))
        {
            profile.edgesVisible = false;
            profile.faceColorEffectMode = FaceColorEffectMode.Off;
            profile.edgeColorEffectMode = EdgeColorEffectMode.Off;
            profile.edgePsychedelicModeEnabled = false;
            profile.smoothContinuousSurfaceEnabled = false;
            profile.smoothShellSurfaceEnabled = false;
            RestoreNeutralFaceAppearance(profile);
        }

        // A null id is stored as an empty string.
        profile.surfaceTextureId = textureId ?? string.Empty;
        ApplySurfaceOpacityToRoot(shapeRoot, profile);
    }

    /// <summary>
    /// Forces a fixed appearance: faces only, color effects off, neutral face hue at full value and
    /// 0.58 alpha, and edge hue 0.56. It also sets the texture id itself, so callers need not write
    /// it.
    /// </summary>
    private void ConfigureSpectralFilamentProfile(Shape4D.Shape4DType shapeType, ShapeDialProfile profile)
    {
        if (profile == null)
        {
            return;
        }

        bool supportsSmooth = SupportsContinuousSurfacePreset(shapeType);
        bool supportsShell = SupportsSmoothShellPreset(shapeType);
        profile.facesVisible = true;
        profile.edgesVisible = false;
        profile.verticesVisible = false;
        profile.psychedelicModeEnabled = false;
        profile.edgePsychedelicModeEnabled = false;
        profile.faceColorEffectMode = FaceColorEffectMode.Off;
        profile.edgeColorEffectMode = EdgeColorEffectMode.Off;
        profile.edgeVisibilityMode = EdgeVisibilityMode.All;
        profile.surfaceTextureId = SpectralFilamentSurfaceTextureId;
        profile.faceHue = 0f;
        profile.faceGrayscale = 0f;
        profile.faceValue = 1f;
        profile.faceAlpha = Mathf.Clamp(0.58f, 0.05f, 1f);
        profile.edgeHue = 0.56f;
        profile.edgeGrayscale = 0f;
        profile.edgeValue = 1f;
        profile.edgeThicknessMultiplier = Mathf.Clamp(0.58f, 0.02f, MaxVertexTrailLifetimeSeconds);
        // Slow or unset cycle speeds are replaced before clamping to 0.25..4: 0.02 becomes 0.45,
        // 0.1 stays 0.1 and is clamped to 0.25, and 6 is clamped to 4.
        profile.colorCycleSpeedMultiplier = Mathf.Clamp(profile.colorCycleSpeedMultiplier <= 0.05f ? 0.45f : profile.colorCycleSpeedMultiplier, 0.25f, 4f);
        profile.duocylinderColorContinuity = supportsSmooth ? 1f : ResolveDefaultColorContinuityForShape(shapeType);
        // Unsupported shapes keep their surface continuity but are capped at
        // StartupBraidedMeshContinuity.
        profile.duocylinderSurfaceContinuity = supportsSmooth ? 1f : Mathf.Min(profile.duocylinderSurfaceContinuity, StartupBraidedMeshContinuity);
        // Shell wins when supported; the smooth continuous surface is enabled only for shapes that
        // support it but not the shell, so at most one of the two flags is true.
        profile.smoothContinuousSurfaceEnabled = supportsSmooth && !supportsShell;
        profile.smoothShellSurfaceEnabled = supportsShell;
    }

    /// <summary>
    /// For the primary root this returns the primary controller only once the primary shape is
    /// loaded, and null before that. Any other root is resolved through
    /// ResolveExternalRotationController.
    /// </summary>
    private Rotatable4DController ResolveRotationControllerForShape(GameObject shapeRoot)
    {
        if (shapeRoot == null) return null;

        if (primaryRotatable != null && shapeRoot == primaryRotatable.gameObject)
        {
            if (!IsPrimaryShapeLoaded()) return null;
            return primaryRotationController;
        }

        return ResolveExternalRotationController(shapeRoot);
    }

    /// <summary>
    /// Returns true with the primary shape type for a loaded primary root, and otherwise looks up
    /// the wrapper dictionary. On a dictionary miss, TryGetValue writes the enum's default value.
    /// The currentShape default therefore survives only the null-root and unloaded-primary returns.
    /// </summary>
    private bool TryGetSelectionShapeType(GameObject shapeRoot, out Shape4D.Shape4DType shapeType)
    {
        shapeType = currentShape;
        if (shapeRoot == null)
        {
            return false;
        }

        if (primaryRotatable != null && shapeRoot == primaryRotatable.gameObject)
        {
            if (!IsPrimaryShapeLoaded()) return false;
            shapeType = primaryShapeType;
            return true;
        }

        return wrapperShapeTypes.TryGetValue(shapeRoot, out shapeType);
    }

    /// <summary>
    /// Produces "#12 Name" when the runtime id is positive, just "Name" when it is zero or
    /// negative, and "none" for a null root.
    /// </summary>
    private string FormatShapeForMotionLog(GameObject shapeRoot)
    {
        if (shapeRoot == null) return "none";
        int shapeRuntimeId = GetShapeRuntimeId(shapeRoot);
        return ($"{(shapeRuntimeId > 0 ? $"#{shapeRuntimeId} " : string.Empty)}{shapeRoot.name}");
    }
}
