/*
 * Works out the default dial settings for each 4D shape type and keeps every dial profile within
 * valid ranges. The per-shape resolvers read serialized `default*` fields and mostly pass them
 * through `ShapeModelFactory4D` sanitizers. Some shape types get fixed values instead.
 * `EnsureDefaultShapeDialProfile` builds one shared default profile per shape type and caches it
 * in `defaultShapeDialProfiles`. `runtimeShapeProfiles` holds a separate sanitized copy for each
 * spawned shape root. `ResolveShapeDialProfile` chooses which profile a caller works on: an
 * explicit override first, then the root's runtime copy, then the shared default.
 * `SanitizeShapeDialProfileForShape` runs on each path and clamps the fields in an order that some
 * sanitizers depend on.
 */
using UnityEngine;
using Shape4D;
using TMPro;
using System.Linq;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.XR;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using UnityEngine.XR.OpenXR;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Fills the six Coxeter edge orders of `profile` for `shape`. A null profile is left alone.
    /// The two general-Wythoff preview families get fixed edges and preset index 1. Every other
    /// shape takes the edges from `ResolveDefaultFiniteCoxeterEdges`, and its `coxeterPresetIndex`
    /// is not touched.
    /// </summary>
    private void ApplyDefaultFiniteCoxeterEdges(Shape4D.Shape4DType shape, ShapeDialProfile profile)
    {
        if (profile == null)
        {
            return;
        }

        switch (shape)
        {
            // Branch family: m01, m12 and m13 are 3 and the other three edges are 2, so node 1
            // joins nodes 0, 2 and 3.
            case Shape4D.Shape4DType.CoxeterWythoffGeneralBranchSlicePreview:
            case Shape4D.Shape4DType.CoxeterWythoffGeneralBranchPreview:
                profile.coxeterPresetIndex = 1;
                profile.coxeterM01 = 3;
                profile.coxeterM02 = 2;
                profile.coxeterM03 = 2;
                profile.coxeterM12 = 3;
                profile.coxeterM13 = 3;
                profile.coxeterM23 = 2;
                return;
            // Chain family: 3 on m01 and m12 and 4 on m23, with the rest 2, so the nodes form the
            // path 0-1-2-3 with a 3, 3, 4 signature.
            case Shape4D.Shape4DType.CoxeterWythoffGeneralChainSlicePreview:
            case Shape4D.Shape4DType.CoxeterWythoffGeneralChainPreview:
                profile.coxeterPresetIndex = 1;
                profile.coxeterM01 = 3;
                profile.coxeterM02 = 2;
                profile.coxeterM03 = 2;
                profile.coxeterM12 = 3;
                profile.coxeterM13 = 2;
                profile.coxeterM23 = 4;
                return;
            // The profile fields are passed as `out` arguments, so the resolver writes the preset
            // edges and any overrides straight into the profile.
            default:
                ResolveDefaultFiniteCoxeterEdges(
                    out profile.coxeterM01,
                    out profile.coxeterM02,
                    out profile.coxeterM03,
                    out profile.coxeterM12,
                    out profile.coxeterM13,
                    out profile.coxeterM23);
                return;
        }
    }

    /// <summary>
    /// Returns the cached default profile for `shape`. It creates and caches one on a miss or when
    /// the cached entry is null. The returned instance is shared, so callers that change it change
    /// the default for every later lookup of that shape.
    /// </summary>
    private ShapeDialProfile EnsureDefaultShapeDialProfile(Shape4D.Shape4DType shape)
    {
        if (defaultShapeDialProfiles.TryGetValue(shape, out ShapeDialProfile profile) && profile != null)
        {
            return profile;
        }

        // The slot is overwritten rather than added, which also replaces a null entry left in the
        // dictionary.
        profile = CreateDefaultShapeDialProfile(shape);
        defaultShapeDialProfiles[shape] = profile;
        return profile;
    }

    /// <summary>
    /// Picks the starting mesh-continuity value for `shape`. Listed shapes get fixed constants; for
    /// example, `Duocylinder` gives 0.35 and `Torisphere` gives 0.42. Any other shape falls back to
    /// the serialized duocylinder value clamped to 0..1, so a setting of 1.4 becomes 1.
    /// </summary>
    private float ResolveDefaultMeshContinuityForShape(Shape4D.Shape4DType shape)
    {
        switch (shape)
        {
            case Shape4D.Shape4DType.Duocylinder:
            case Shape4D.Shape4DType.BraidedDuocylinder:
                // The two duocylinder cases share one label group. This ternary then splits them,
                // so the braided variant takes the startup constant and the plain one takes 0.35.
                return shape == Shape4D.Shape4DType.BraidedDuocylinder
                    ? StartupBraidedMeshContinuity
                    : 0.35f;
            case Shape4D.Shape4DType.SuperDuocylinder:
                return 0.36f;
            case Shape4D.Shape4DType.Sphere4D:
                return 0.18f;
            case Shape4D.Shape4DType.Ball4D:
                return 0.22f;
            case Shape4D.Shape4DType.Ellipsoid4D:
            case Shape4D.Shape4DType.Superellipsoid4D:
                return 0.3f;
            case Shape4D.Shape4DType.Torisphere:
                return 0.42f;
            case Shape4D.Shape4DType.HopfTorusFamily:
                return 0.30f;
            case Shape4D.Shape4DType.Spherinder:
                return 0.30f;
            case Shape4D.Shape4DType.TwistedTorus4D:
                return 0.28f;
            case Shape4D.Shape4DType.TwistorField:
            case Shape4D.Shape4DType.HopfFibration:
            case Shape4D.Shape4DType.CliffordTorus:
            case Shape4D.Shape4DType.KleinBottle:
                return 0.34f;
            case Shape4D.Shape4DType.Tiger:
            case Shape4D.Shape4DType.ThreeTorus:
                return 0.22f;
            case Shape4D.Shape4DType.MoebiusTube:
            case Shape4D.Shape4DType.WelsatecSurface:
            case Shape4D.Shape4DType.SpunTrefoil:
            case Shape4D.Shape4DType.Cubinder:
                return 0.26f;
            default:
                return Mathf.Clamp01(defaultDuocylinderSurfaceContinuity);
        }
    }

    /// <summary>
    /// Braided duocylinders always start at 0.2. Other duocylinder-family shapes use the serialized
    /// value clamped to 0..1. All other shapes start with colour continuity turned off (0).
    /// </summary>
    private float ResolveDefaultColorContinuityForShape(Shape4D.Shape4DType shape)
    {
        if (shape == Shape4D.Shape4DType.BraidedDuocylinder)
        {
            return 0.2f;
        }

        return IsDuocylinderFamily(shape)
            ? Mathf.Clamp01(defaultDuocylinderColorContinuity)
            : 0f;
    }

    /// <summary>
    /// A shape whose side counts the factory reports as built in uses that count. Any other shape
    /// uses the serialized default clamped to 3..24.
    /// </summary>
    private int ResolveDefaultDuoprismSidesA(Shape4D.Shape4DType shape)
    {
        return ShapeModelFactory4D.TryGetDuoprismSides(shape, out int sidesA, out _)
            ? sidesA
            : SanitizeDuoprismSideCount(defaultDuoprismSidesA);
    }

    private int ResolveDefaultDuoprismSidesB(Shape4D.Shape4DType shape)
    {
        return ShapeModelFactory4D.TryGetDuoprismSides(shape, out _, out int sidesB)
            ? sidesB
            : SanitizeDuoprismSideCount(defaultDuoprismSidesB);
    }

    /// <summary>
    /// These one-line resolvers each pass one serialized default through its matching factory
    /// sanitizer. `SanitizeShapeDialProfileForShape` uses the same sanitizers, so a default profile
    /// and a re-sanitized runtime profile land in the same ranges.
    /// </summary>
    private int ResolveDefaultZonotopeGeneratorCount()
    {
        return ShapeModelFactory4D.SanitizeZonotopeGeneratorCount(defaultZonotopeGeneratorCount);
    }

    private float ResolveDefaultZonotopeSpread()
    {
        return ShapeModelFactory4D.SanitizeZonotopeSpread(defaultZonotopeSpread);
    }

    private float ResolveDefaultZonotopeWShear()
    {
        return ShapeModelFactory4D.SanitizeZonotopeWShear(defaultZonotopeWShear);
    }

    private int ResolveDefaultSweepTubePathPresetIndex()
    {
        return ShapeModelFactory4D.SanitizeSweepTubePathPresetIndex(defaultSweepTubePathPresetIndex);
    }

    private int ResolveDefaultSweepTubePathSegments()
    {
        return ShapeModelFactory4D.SanitizeSweepTubePathSegments(defaultSweepTubePathSegments);
    }

    private int ResolveDefaultSweepTubeRadialSegments()
    {
        return ShapeModelFactory4D.SanitizeSweepTubeRadialSegments(defaultSweepTubeRadialSegments);
    }

    private float ResolveDefaultSweepTubeRadius()
    {
        return ShapeModelFactory4D.SanitizeSweepTubeRadius(defaultSweepTubeRadius);
    }

    private float ResolveDefaultSweepTubeWWarp()
    {
        return ShapeModelFactory4D.SanitizeSweepTubeWWarp(defaultSweepTubeWWarp);
    }

    private int ResolveDefaultHalfspaceFamilyIndex()
    {
        return ShapeModelFactory4D.SanitizeHalfspaceFamilyIndex(defaultHalfspaceFamilyIndex);
    }

    private float ResolveDefaultHalfspaceOffset()
    {
        return ShapeModelFactory4D.SanitizeHalfspaceOffset(defaultHalfspaceOffset);
    }

    private float ResolveDefaultHalfspaceSkew()
    {
        return ShapeModelFactory4D.SanitizeHalfspaceSkew(defaultHalfspaceSkew);
    }

    private int ResolveDefaultConvexHullPresetIndex()
    {
        return ShapeModelFactory4D.SanitizeConvexHullPresetIndex(defaultConvexHullPresetIndex);
    }

    private float ResolveDefaultConvexHullSpread()
    {
        return ShapeModelFactory4D.SanitizeConvexHullSpread(defaultConvexHullSpread);
    }

    private float ResolveDefaultConvexHullWStretch()
    {
        return ShapeModelFactory4D.SanitizeConvexHullWStretch(defaultConvexHullWStretch);
    }

    /// <summary>
    /// The family index is always checked against `CustomPolyhedralPrism4D`, whatever shape the
    /// profile is for. The per-shape check happens later, in `SanitizeShapeDialProfileForShape`.
    /// </summary>
    private int ResolveDefaultCustomPolyhedralFamilyIndex()
    {
        return ShapeModelFactory4D.SanitizeCustomPolyhedralFamilyIndex(
            Shape4D.Shape4DType.CustomPolyhedralPrism4D,
            defaultCustomPolyhedralFamilyIndex);
    }

    private float ResolveDefaultCustomPolyhedralScale()
    {
        return ShapeModelFactory4D.SanitizeCustomPolyhedralScale(defaultCustomPolyhedralScale);
    }

    private float ResolveDefaultCustomPolyhedralHalfLengthW()
    {
        return ShapeModelFactory4D.SanitizeCustomPolyhedralHalfLengthW(defaultCustomPolyhedralHalfLengthW);
    }

    private int ResolveDefaultCustomImportMeshModeIndex()
    {
        return ShapeModelFactory4D.SanitizeCustomImportMeshModeIndex(defaultCustomImportMeshModeIndex);
    }

    private float ResolveDefaultCustomImportMeshPrismScale()
    {
        return ShapeModelFactory4D.SanitizeCustomImportMeshPrismScale(defaultCustomImportMeshPrismScale);
    }

    private float ResolveDefaultCustomImportMeshPrismHalfLengthW()
    {
        return ShapeModelFactory4D.SanitizeCustomImportMeshPrismHalfLengthW(defaultCustomImportMeshPrismHalfLengthW);
    }

    /// <summary>
    /// Honeycomb preview shapes get at least 2. The value is clamped to 1..3 and then raised, so a
    /// setting of 1 gives 2 and a setting of 5 gives 3. Non-preview shapes always get 1.
    /// </summary>
    private int ResolveDefaultHoneycombExtent(Shape4D.Shape4DType shape)
    {
        return IsHoneycombPreviewShape(shape)
            ? Mathf.Max(2, SanitizeHoneycombExtent(defaultHoneycombExtent))
            : 1;
    }

    /// <summary>
    /// Non-preview shapes get the serialized spacing clamped to `MinHoneycombSpacing`..5.
    /// </summary>
    private float ResolveDefaultHoneycombSpacing(Shape4D.Shape4DType shape)
    {
        if (!IsHoneycombPreviewShape(shape))
        {
            return SanitizeHoneycombSpacing(defaultHoneycombSpacing);
        }

        // The tesseractic, 16-cell and 24-cell previews use the preview spacing exactly. Other
        // preview shapes use the serialized spacing, but never less than the preview spacing.
        return shape switch
        {
            Shape4D.Shape4DType.TesseracticHoneycombChunk => DefaultHoneycombPreviewSpacing,
            Shape4D.Shape4DType.SixteenCellHoneycombPreview => DefaultHoneycombPreviewSpacing,
            Shape4D.Shape4DType.TwentyFourCellHoneycombPreview => DefaultHoneycombPreviewSpacing,
            _ => Mathf.Max(DefaultHoneycombPreviewSpacing, SanitizeHoneycombSpacing(defaultHoneycombSpacing))
        };
    }

    private HoneycombLattice4D ResolveDefaultHoneycombLattice()
    {
        return ShapeModelFactory4D.GetHoneycombLattice(defaultHoneycombLatticeIndex);
    }

    private int ResolveDefaultHoneycombOriginPresetIndex()
    {
        return ShapeModelFactory4D.SanitizeHoneycombOriginPresetIndex(defaultHoneycombOriginPresetIndex);
    }

    /// <summary>
    /// The four serialized axis values are packed into one `Vector4Int` and sanitized as a whole
    /// vector.
    /// </summary>
    private Vector4Int ResolveDefaultHoneycombOrigin()
    {
        return ShapeModelFactory4D.SanitizeHoneycombOrigin(new Vector4Int(
            defaultHoneycombOriginX,
            defaultHoneycombOriginY,
            defaultHoneycombOriginZ,
            defaultHoneycombOriginW));
    }

    /// <summary>
    /// Only polytope-slice shapes read the serialized source index. Every other shape gets a fixed
    /// 3.
    /// </summary>
    private int ResolveDefaultPolytopeSliceSourceIndex(Shape4D.Shape4DType shape)
    {
        return ShapeModelFactory4D.IsPolytopeSliceShape(shape)
            ? ShapeModelFactory4D.SanitizePolytopeSliceSourceIndex(defaultPolytopeSliceSourceIndex)
            : 3;
    }

    private int ResolveDefaultFiniteCoxeterPresetIndex()
    {
        return ShapeModelFactory4D.SanitizeFiniteCoxeterPresetIndex(defaultCoxeterPresetIndex);
    }

    private CoxeterDiagram4D ResolveDefaultCustomCoxeterDiagram()
    {
        return ShapeModelFactory4D.GetCustomCoxeterDiagram(defaultCustomCoxeterDiagramIndex);
    }

    /// <summary>
    /// The mask is checked against the diagram picked by `defaultCustomCoxeterDiagramIndex`, so
    /// changing that index can change which mask bits survive.
    /// </summary>
    private int ResolveDefaultCustomCoxeterActiveNodeMask()
    {
        return ShapeModelFactory4D.SanitizeCustomCoxeterActiveNodeMask(
            ResolveDefaultCustomCoxeterDiagram(),
            defaultCustomCoxeterActiveNodeMask);
    }

    /// <summary>
    /// Loads the edges of the default finite preset first. Then each serialized edge default that
    /// is above zero replaces its preset edge after sanitizing. For example, if only
    /// `defaultCoxeterM23` is 5, the preset's five other edges stay and m23 becomes the sanitized
    /// 5.
    /// </summary>
    private void ResolveDefaultFiniteCoxeterEdges(
        out int m01,
        out int m02,
        out int m03,
        out int m12,
        out int m13,
        out int m23)
    {
        ShapeModelFactory4D.GetFiniteCoxeterPresetEdges(
            ResolveDefaultFiniteCoxeterPresetIndex(),
            out m01,
            out m02,
            out m03,
            out m12,
            out m13,
            out m23);

        // A zero or negative serialized edge means "keep the preset edge", so these checks must
        // stay `> 0` rather than `>= 0`.
        if (defaultCoxeterM01 > 0)
        {
            m01 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(defaultCoxeterM01);
        }

        if (defaultCoxeterM02 > 0)
        {
            m02 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(defaultCoxeterM02);
        }

        if (defaultCoxeterM03 > 0)
        {
            m03 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(defaultCoxeterM03);
        }

        if (defaultCoxeterM12 > 0)
        {
            m12 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(defaultCoxeterM12);
        }

        if (defaultCoxeterM13 > 0)
        {
            m13 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(defaultCoxeterM13);
        }

        if (defaultCoxeterM23 > 0)
        {
            m23 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(defaultCoxeterM23);
        }
    }

    /// <summary>
    /// Sanitizes the whole serialized chain signature (m01, m12, m23) together and returns one part
    /// of it. The M12 and M23 resolvers do the same with the same inputs, so the three results
    /// always come from one consistent sanitized triple.
    /// </summary>
    private int ResolveDefaultGeneralCoxeterM01()
    {
        ShapeModelFactory4D.SanitizeGeneralCoxeterChainSignature(
            defaultGeneralCoxeterM01,
            defaultGeneralCoxeterM12,
            defaultGeneralCoxeterM23,
            out int m01,
            out _,
            out _);
        return m01;
    }

    /// <summary>
    /// This overload ignores the serialized chain defaults. It takes the factory's own signature
    /// for `shape`, and the M12 and M23 shape overloads below work the same way.
    /// </summary>
    private int ResolveDefaultGeneralCoxeterM01(Shape4D.Shape4DType shape)
    {
        ShapeModelFactory4D.GetDefaultGeneralCoxeterSignatureForShape(
            shape,
            out int m01,
            out _,
            out _);
        return m01;
    }

    private int ResolveDefaultGeneralCoxeterM12()
    {
        ShapeModelFactory4D.SanitizeGeneralCoxeterChainSignature(
            defaultGeneralCoxeterM01,
            defaultGeneralCoxeterM12,
            defaultGeneralCoxeterM23,
            out _,
            out int m12,
            out _);
        return m12;
    }

    private int ResolveDefaultGeneralCoxeterM12(Shape4D.Shape4DType shape)
    {
        ShapeModelFactory4D.GetDefaultGeneralCoxeterSignatureForShape(
            shape,
            out _,
            out int m12,
            out _);
        return m12;
    }

    private int ResolveDefaultGeneralCoxeterM23()
    {
        ShapeModelFactory4D.SanitizeGeneralCoxeterChainSignature(
            defaultGeneralCoxeterM01,
            defaultGeneralCoxeterM12,
            defaultGeneralCoxeterM23,
            out _,
            out _,
            out int m23);
        return m23;
    }

    private int ResolveDefaultGeneralCoxeterM23(Shape4D.Shape4DType shape)
    {
        ShapeModelFactory4D.GetDefaultGeneralCoxeterSignatureForShape(
            shape,
            out _,
            out _,
            out int m23);
        return m23;
    }

    private static int SanitizeSdfFractalIterations(int value)
    {
        return SdfAuthoringSettings4D.SanitizeFractalIterations(value);
    }

    /// <summary>
    /// Example: a side count of 2 becomes 3 and 30 becomes 24. Both the default resolvers and
    /// profile sanitizing use this range.
    /// </summary>
    private static int SanitizeDuoprismSideCount(int value)
    {
        return Mathf.Clamp(value, 3, 24);
    }

    /// <summary>
    /// Profile extents are clamped to 1..3. The preview minimum of 2 is applied only by
    /// `ResolveDefaultHoneycombExtent`.
    /// </summary>
    private static int SanitizeHoneycombExtent(int value)
    {
        return Mathf.Clamp(value, 1, 3);
    }

    private static float SanitizeHoneycombSpacing(float value)
    {
        return Mathf.Clamp(value, MinHoneycombSpacing, 5f);
    }

    /// <summary>
    /// Returns false for every shape, whatever `shape` is passed.
    /// </summary>
    private bool ResolveDefaultVerticesVisibleForShape(Shape4D.Shape4DType shape)
    {
        return false;
    }

    /// <summary>
    /// `ShapeBenefitsFromDefaultEdgeVisibility` returns false for every shape, so edges start
    /// visible only for the two line-rendered shapes.
    /// </summary>
    private bool ResolveDefaultEdgesVisibleForShape(Shape4D.Shape4DType shape)
    {
        return ShapeRequiresLineRendererForDefaultVisibility(shape) ||
            ShapeBenefitsFromDefaultEdgeVisibility(shape);
    }

    /// <summary>
    /// `TwistorField` and `HopfFibration` are drawn through line renderers, so they need edges on
    /// to show anything by default.
    /// </summary>
    private static bool ShapeRequiresLineRendererForDefaultVisibility(Shape4D.Shape4DType shape)
    {
        return shape == Shape4D.Shape4DType.TwistorField ||
               shape == Shape4D.Shape4DType.HopfFibration;
    }

    private static bool ShapeBenefitsFromDefaultEdgeVisibility(Shape4D.Shape4DType shape)
    {
        return false;
    }

    /// <summary>
    /// The four stellated star shapes cap face alpha at 0.46; for example, a default of 0.8 gives
    /// 0.46. Other shapes receive `defaultFaceAlpha` as it is, with no clamping.
    /// </summary>
    private float ResolveDefaultFaceAlphaForShape(Shape4D.Shape4DType shape)
    {
        if (IsStellatedRegularStarVisualShape(shape))
        {
            return Mathf.Min(Mathf.Clamp01(defaultFaceAlpha), 0.46f);
        }

        return defaultFaceAlpha;
    }

    /// <summary>
    /// These four shapes are a subset of the ten accepted by
    /// `IsRegularStarPolychoronWireframeShape` below.
    /// </summary>
    private static bool IsStellatedRegularStarVisualShape(Shape4D.Shape4DType shape)
    {
        return shape == Shape4D.Shape4DType.SmallStellatedHundredTwentyCell ||
            shape == Shape4D.Shape4DType.GreatStellatedHundredTwentyCell ||
            shape == Shape4D.Shape4DType.GrandStellatedHundredTwentyCell ||
            shape == Shape4D.Shape4DType.GreatGrandStellatedHundredTwentyCell;
    }

    /// <summary>
    /// Accepts exactly ten star shape types and nothing else.
    /// </summary>
    private static bool IsRegularStarPolychoronWireframeShape(Shape4D.Shape4DType shape)
    {
        return shape == Shape4D.Shape4DType.IcosahedralHundredTwentyCell ||
            shape == Shape4D.Shape4DType.SmallStellatedHundredTwentyCell ||
            shape == Shape4D.Shape4DType.GreatHundredTwentyCell ||
            shape == Shape4D.Shape4DType.GrandHundredTwentyCell ||
            shape == Shape4D.Shape4DType.GreatStellatedHundredTwentyCell ||
            shape == Shape4D.Shape4DType.GrandStellatedHundredTwentyCell ||
            shape == Shape4D.Shape4DType.GreatGrandHundredTwentyCell ||
            shape == Shape4D.Shape4DType.GreatIcosahedralHundredTwentyCell ||
            shape == Shape4D.Shape4DType.GrandSixHundredCell ||
            shape == Shape4D.Shape4DType.GreatGrandStellatedHundredTwentyCell;
    }

    private bool ResolveDefaultLabelsVisibleForShape(Shape4D.Shape4DType shape)
    {
        return false;
    }

    /// <summary>
    /// Every shape shares the single serialized auto-rotate flag.
    /// </summary>
    private bool ResolveDefaultAutoRotateEnabledForShape(Shape4D.Shape4DType shape)
    {
        return defaultAutoRotateEnabled;
    }

    /// <summary>
    /// Braided duocylinders use the startup speed constant. All other shapes start at 1.
    /// </summary>
    private float ResolveDefaultAutoRotateSpeedForShape(Shape4D.Shape4DType shape)
    {
        return shape == Shape4D.Shape4DType.BraidedDuocylinder
            ? StartupBraidedAutoRotateSpeed
            : 1f;
    }

    /// <summary>
    /// Applies the startup look only to a braided duocylinder with a non-null root. It writes into
    /// that root's runtime profile: faces only, the startup continuity values, smoothing off and
    /// auto-rotation off.
    /// </summary>
    private void ApplyStartupShapeVisualDefaults(GameObject shapeRoot, Shape4D.Shape4DType shape)
    {
        if (shapeRoot == null || shape != Shape4D.Shape4DType.BraidedDuocylinder)
        {
            return;
        }

        // `shapeRoot` is non-null here and no override is passed, so this returns the root's
        // runtime copy, creating it if needed. The shared default is never the one changed.
        ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape);
        profile.verticesVisible = false;
        profile.edgesVisible = false;
        profile.facesVisible = true;
        profile.labelsVisible = false;
        profile.duocylinderSurfaceContinuity = StartupBraidedMeshContinuity;
        profile.duocylinderColorContinuity = 0.2f;
        profile.smoothContinuousSurfaceEnabled = false;
        profile.smoothShellSurfaceEnabled = false;
        profile.autoRotateEnabled = false;
        profile.autoRotateSpeed = StartupBraidedAutoRotateSpeed;
        profile.hidden = false;
    }

    /// <summary>
    /// Stores a fresh sanitized copy for `shapeRoot`, taken from `sourceProfile` or from the
    /// shape's default. Any existing entry for that root is replaced. A null root stores nothing.
    /// </summary>
    private void AssignRuntimeShapeDialProfile(
    GameObject shapeRoot,
    Shape4D.Shape4DType shape,
    ShapeDialProfile sourceProfile = null)
    {
        if (shapeRoot == null)
        {
            return;
        }

        // Cloning keeps later runtime edits from reaching the source profile or the cached
        // default.
        ShapeDialProfile copy = CloneShapeDialProfile(
            sourceProfile ?? EnsureDefaultShapeDialProfile(shape));

        SanitizeShapeDialProfileForShape(shape, copy);
        runtimeShapeProfiles[shapeRoot] = copy;
    }

    /// <summary>
    /// Returns the runtime profile for `shapeRoot`. It creates a sanitized copy of the default when
    /// there is none or the stored entry is null.
    /// </summary>
    private ShapeDialProfile EnsureRuntimeShapeDialProfile(
    GameObject shapeRoot,
    Shape4D.Shape4DType shape)
    {
        if (shapeRoot == null)
        {
            // With no root there is nothing to key on, so the shared default comes back as it is,
            // unsanitized and not copied.
            return EnsureDefaultShapeDialProfile(shape);
        }

        if (runtimeShapeProfiles.TryGetValue(shapeRoot, out ShapeDialProfile profile) &&
            profile != null)
        {
            // An existing profile is sanitized again on every fetch, so values changed since it
            // was stored are pulled back into range before use.
            SanitizeShapeDialProfileForShape(shape, profile);
            return profile;
        }

        ShapeDialProfile fallback = CloneShapeDialProfile(
            EnsureDefaultShapeDialProfile(shape));

        SanitizeShapeDialProfileForShape(shape, fallback);
        runtimeShapeProfiles[shapeRoot] = fallback;
        return fallback;
    }

    /// <summary>
    /// Chooses the profile to work on. A non-null override wins and is sanitized in place. Next
    /// comes the root's runtime profile. Last comes the shared default.
    /// </summary>
    private ShapeDialProfile ResolveShapeDialProfile(
    GameObject shapeRoot,
    Shape4D.Shape4DType shape,
    ShapeDialProfile overrideProfile = null)
    {
        if (overrideProfile != null)
        {
            SanitizeShapeDialProfileForShape(shape, overrideProfile);
            return overrideProfile;
        }

        if (shapeRoot != null)
        {
            return EnsureRuntimeShapeDialProfile(shapeRoot, shape);
        }

        // With no override and no root, the shared cached default is sanitized in place and
        // returned. Edits to it change the default for that shape everywhere.
        ShapeDialProfile fallback = EnsureDefaultShapeDialProfile(shape);
        SanitizeShapeDialProfileForShape(shape, fallback);
        return fallback;
    }

    /// <summary>
    /// Clamps every dial field of `profile` into range for `shape`, changing it in place. A null
    /// profile is ignored. Several steps read fields that earlier steps write, so the order of
    /// these lines matters.
    /// </summary>
    private void SanitizeShapeDialProfileForShape(
        Shape4D.Shape4DType shape,
        ShapeDialProfile profile)
    {
        if (profile == null)
        {
            return;
        }

        // The wander plane is sanitized before the mask, because the mask sanitizer takes the
        // plane as an argument.
        profile.autoRotateWanderPlane = SanitizeRotationPlane(profile.autoRotateWanderPlane);
        profile.autoRotateWanderPlaneMask = SanitizeAutoRotateWanderPlaneMask(
            profile.autoRotateWanderPlaneMask,
            profile.autoRotateWanderPlane);
        profile.duoprismSidesA = SanitizeDuoprismSideCount(profile.duoprismSidesA);
        profile.duoprismSidesB = SanitizeDuoprismSideCount(profile.duoprismSidesB);
        profile.sdfSliceW = Mathf.Clamp(profile.sdfSliceW, -1.5f, 1.5f);
        profile.sdfSliceThickness = Mathf.Clamp(profile.sdfSliceThickness, 0.035f, 0.36f);
        profile.sdfGridResolution = Mathf.Clamp(profile.sdfGridResolution, 6, 20);
        profile.vertexTrailLifetimeSeconds = SanitizeVertexTrailLifetime(profile.vertexTrailLifetimeSeconds);
        profile.sdfFractalIterations = SanitizeSdfFractalIterations(profile.sdfFractalIterations);
        profile.sdfFractalBailout = SdfAuthoringSettings4D.SanitizeFractalBailout(profile.sdfFractalBailout);
        profile.sdfCsgBlend = SdfAuthoringSettings4D.SanitizeCsgBlend(profile.sdfCsgBlend);
        profile.sdfFractalPresetIndex =
            ShapeModelFactory4D.SanitizeSdfFractalPresetIndex(profile.sdfFractalPresetIndex);
        profile.sdfCsgPresetIndex =
            ShapeModelFactory4D.SanitizeSdfCsgPresetIndex(profile.sdfCsgPresetIndex);
        profile.polytopeSliceSourceIndex =
            ShapeModelFactory4D.SanitizePolytopeSliceSourceIndex(profile.polytopeSliceSourceIndex);
        // Legacy migration runs before the Coxeter fields are clamped, so any values it writes are
        // sanitized by the lines below.
        MigrateLegacyFiniteCoxeterProfile(shape, profile);
        profile.coxeterDiagram =
            ShapeModelFactory4D.SanitizeCustomCoxeterDiagram(profile.coxeterDiagram);
        profile.coxeterPresetIndex =
            ShapeModelFactory4D.SanitizeFiniteCoxeterPresetIndex(profile.coxeterPresetIndex);
        profile.coxeterM01 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM01);
        profile.coxeterM02 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM02);
        profile.coxeterM03 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM03);
        profile.coxeterM12 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM12);
        profile.coxeterM13 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM13);
        profile.coxeterM23 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM23);
        // The active-node mask is checked last among the finite Coxeter fields, because it depends
        // on the already-sanitized preset index and all six edge orders.
        profile.coxeterActiveNodeMask =
            ShapeModelFactory4D.SanitizeFiniteCoxeterActiveNodeMask(
                profile.coxeterPresetIndex,
                profile.coxeterM01,
                profile.coxeterM02,
                profile.coxeterM03,
                profile.coxeterM12,
                profile.coxeterM13,
                profile.coxeterM23,
                profile.coxeterActiveNodeMask);
        // The sanitized general chain signature is written back into the same three fields it was
        // read from.
        SanitizeGeneralCoxeterSignatureForShape(
            shape,
            profile.generalCoxeterM01,
            profile.generalCoxeterM12,
            profile.generalCoxeterM23,
            out profile.generalCoxeterM01,
            out profile.generalCoxeterM12,
            out profile.generalCoxeterM23);
        profile.zonotopeGeneratorCount =
            ShapeModelFactory4D.SanitizeZonotopeGeneratorCount(profile.zonotopeGeneratorCount);
        profile.zonotopeSpread =
            ShapeModelFactory4D.SanitizeZonotopeSpread(profile.zonotopeSpread);
        profile.zonotopeWShear =
            ShapeModelFactory4D.SanitizeZonotopeWShear(profile.zonotopeWShear);
        profile.sweepTubePathPresetIndex =
            ShapeModelFactory4D.SanitizeSweepTubePathPresetIndex(profile.sweepTubePathPresetIndex);
        profile.sweepTubePathSegments =
            ShapeModelFactory4D.SanitizeSweepTubePathSegments(profile.sweepTubePathSegments);
        profile.sweepTubeRadialSegments =
            ShapeModelFactory4D.SanitizeSweepTubeRadialSegments(profile.sweepTubeRadialSegments);
        profile.sweepTubeRadius =
            ShapeModelFactory4D.SanitizeSweepTubeRadius(profile.sweepTubeRadius);
        profile.sweepTubeWWarp =
            ShapeModelFactory4D.SanitizeSweepTubeWWarp(profile.sweepTubeWWarp);
        profile.halfspaceFamilyIndex =
            ShapeModelFactory4D.SanitizeHalfspaceFamilyIndex(profile.halfspaceFamilyIndex);
        profile.halfspaceOffset = ShapeModelFactory4D.SanitizeHalfspaceOffset(profile.halfspaceOffset);
        profile.halfspaceSkew = ShapeModelFactory4D.SanitizeHalfspaceSkew(profile.halfspaceSkew);
        // For `HalfspaceIntersection4D` with family 1, skew is forced to 0. This runs after the
        // skew sanitizer so the zero is not replaced.
        if (shape == Shape4D.Shape4DType.HalfspaceIntersection4D && profile.halfspaceFamilyIndex == 1)
        {
            profile.halfspaceSkew = 0f;
        }
        profile.convexHullPresetIndex =
            ShapeModelFactory4D.SanitizeConvexHullPresetIndex(profile.convexHullPresetIndex);
        profile.convexHullSpread =
            ShapeModelFactory4D.SanitizeConvexHullSpread(profile.convexHullSpread);
        profile.convexHullWStretch =
            ShapeModelFactory4D.SanitizeConvexHullWStretch(profile.convexHullWStretch);
        profile.customPolyhedralFamilyIndex =
            ShapeModelFactory4D.SanitizeCustomPolyhedralFamilyIndex(shape, profile.customPolyhedralFamilyIndex);
        profile.customPolyhedralScale =
            ShapeModelFactory4D.SanitizeCustomPolyhedralScale(profile.customPolyhedralScale);
        profile.customPolyhedralHalfLengthW =
            ShapeModelFactory4D.SanitizeCustomPolyhedralHalfLengthW(profile.customPolyhedralHalfLengthW);
        profile.customImportMeshModeIndex =
            ShapeModelFactory4D.SanitizeCustomImportMeshModeIndex(profile.customImportMeshModeIndex);
        profile.customImportMeshPrismScale =
            ShapeModelFactory4D.SanitizeCustomImportMeshPrismScale(profile.customImportMeshPrismScale);
        profile.customImportMeshPrismHalfLengthW =
            ShapeModelFactory4D.SanitizeCustomImportMeshPrismHalfLengthW(profile.customImportMeshPrismHalfLengthW);
        // The extent is clamped before the four per-axis extents, because each axis sanitizer is
        // given the clamped extent.
        profile.honeycombExtent = SanitizeHoneycombExtent(profile.honeycombExtent);
        profile.honeycombSpacing = SanitizeHoneycombSpacing(profile.honeycombSpacing);
        profile.honeycombLattice = ShapeModelFactory4D.SanitizeHoneycombLattice(profile.honeycombLattice);
        profile.honeycombNeighborhoodPresetIndex =
            ShapeModelFactory4D.SanitizeHoneycombNeighborhoodPresetIndex(
                profile.honeycombNeighborhoodPresetIndex);
        profile.honeycombOriginPresetIndex =
            ShapeModelFactory4D.SanitizeHoneycombOriginPresetIndex(profile.honeycombOriginPresetIndex);
        profile.honeycombOriginX =
            ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(profile.honeycombOriginX);
        profile.honeycombOriginY =
            ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(profile.honeycombOriginY);
        profile.honeycombOriginZ =
            ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(profile.honeycombOriginZ);
        profile.honeycombOriginW =
            ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(profile.honeycombOriginW);
        profile.honeycombAxisExtentX =
            ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentX, profile.honeycombExtent);
        profile.honeycombAxisExtentY =
            ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentY, profile.honeycombExtent);
        profile.honeycombAxisExtentZ =
            ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentZ, profile.honeycombExtent);
        profile.honeycombAxisExtentW =
            ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentW, profile.honeycombExtent);
        profile.honeycombSlicePresetIndex =
            ShapeModelFactory4D.SanitizeHoneycombSlicePresetIndex(profile.honeycombSlicePresetIndex);
        // Face-ramp defaults and the wander range are filled in after all the field clamps, so the
        // smoothing checks below see a complete profile.
        EnsureFaceRampDefaults(profile);
        SanitizeAutoRotateWanderRange(profile);

        // Shapes that support the continuous-surface preset keep their smoothing and
        // colour-continuity settings unchanged.
        if (SupportsContinuousSurfacePreset(shape))
        {
            return;
        }

        // Nothing more to do when smoothing is off and colour continuity is at or below
        // `BatchedLineThicknessTolerance`.
        if (!profile.smoothContinuousSurfaceEnabled &&
            profile.duocylinderColorContinuity <= BatchedLineThicknessTolerance)
        {
            return;
        }

        // Otherwise the profile leaves smoothing mode: both smoothing flags are cleared, and
        // colour continuity and edge visibility go back to the shape's defaults.
        profile.smoothContinuousSurfaceEnabled = false;
        profile.smoothShellSurfaceEnabled = false;
        profile.duocylinderColorContinuity = ResolveDefaultColorContinuityForShape(shape);
        profile.edgesVisible = ResolveDefaultEdgesVisibleForShape(shape);
        // Face alpha is raised to at least 0.72 and then capped by
        // `StartupBraidedAutoRotateSpeed`, taken as the upper bound.
        profile.faceAlpha = Mathf.Min(Mathf.Max(profile.faceAlpha, 0.72f), StartupBraidedAutoRotateSpeed);
    }
}
