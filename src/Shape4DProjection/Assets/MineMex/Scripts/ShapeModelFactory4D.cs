/*
 * Provides static entry points that turn shape-type settings into ShapeModel4D meshes, along with
 * clamping and label helpers for the parameters those routes accept. Sanitize methods clamp a raw
 * value into a fixed range or into the bounds of a label array, and the label getters format the
 * clamped value rather than the raw one. SDF shapes are built from a shape type, sampled once on a
 * fixed-w grid and turned into an iso-surface mesh. The Coxeter/Wythoff routes try several
 * generators in a fixed order and fall back to slice ribbons, projected previews or an
 * unsupported-route model when a step yields nothing, logging an error on their failure paths.
 */
using System.Collections.Generic;
using UnityEngine;
using Shape4D;

/// <summary>
/// Generates 4D shape meshes programmatically for the full MineMex library.
/// </summary>
public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Clamps into the MinHalfspaceSkew..MaxHalfspaceSkew range; GetHalfspaceSkewLabel formats
    /// through this, so the label shows the clamped value.
    /// </summary>
    public static float SanitizeHalfspaceSkew(float skew)
    {
        return Mathf.Clamp(skew, MinHalfspaceSkew, MaxHalfspaceSkew);
    }

    /// <summary>
    /// Equals the label count, so every valid preset index has exactly one label.
    /// </summary>
    public static int ConvexHullPresetCount => ConvexHullPresetLabels.Length;

    /// <summary>
    /// Mathf.Max keeps the upper bound at zero or above, so a single label maps every index to 0.
    /// With four labels, an index of 9 becomes 3 and an index of -2 becomes 0.
    /// </summary>
    public static int SanitizeConvexHullPresetIndex(int index)
    {
        return Mathf.Clamp(index, 0, Mathf.Max(0, ConvexHullPresetLabels.Length - 1));
    }

    /// <summary>
    /// Spread and w-stretch share the same 0.72 to 1.36 range, so a spread of 2 comes back as 1.36.
    /// </summary>
    public static float SanitizeConvexHullSpread(float spread)
    {
        return Mathf.Clamp(spread, 0.72f, 1.36f);
    }

    public static float SanitizeConvexHullWStretch(float stretch)
    {
        return Mathf.Clamp(stretch, 0.72f, 1.36f);
    }

    /// <summary>
    /// The array is read only after clamping, so any int, whether negative or too large, maps to
    /// the first or the last preset label.
    /// </summary>
    public static string GetConvexHullPresetLabel(int index)
    {
        return ConvexHullPresetLabels[SanitizeConvexHullPresetIndex(index)];
    }

    public static string GetConvexHullSpreadLabel(float spread)
    {
        // Clamps and then formats with two decimals, so a spread of 1.5 shows as 1.36 and a spread
        // of 0.8 shows as 0.80.
        return SanitizeConvexHullSpread(spread).ToString("0.00");
    }

    public static string GetConvexHullWStretchLabel(float stretch)
    {
        return SanitizeConvexHullWStretch(stretch).ToString("0.00");
    }

    /// <summary>
    /// The family index is clamped before the lookup, in the same way as the convex-hull preset
    /// label.
    /// </summary>
    public static string GetHalfspaceFamilyLabel(int index)
    {
        return HalfspaceFamilyLabels[SanitizeHalfspaceFamilyIndex(index)];
    }

    public static string GetHalfspaceOffsetLabel(float offset)
    {
        return SanitizeHalfspaceOffset(offset).ToString("0.00");
    }

    public static string GetHalfspaceSkewLabel(float skew)
    {
        return SanitizeHalfspaceSkew(skew).ToString("0.00");
    }

    /// <summary>
    /// The count depends on the shape type because each type supplies its own family label array.
    /// </summary>
    public static int GetCustomPolyhedralFamilyCount(Shape4D.Shape4DType shapeType)
    {
        return GetCustomPolyhedralFamilyLabels(shapeType).Length;
    }

    /// <summary>
    /// Clamps against the label array of the given shape type, so an index that is valid for one
    /// type may be pulled down to the last family of another type.
    /// </summary>
    public static int SanitizeCustomPolyhedralFamilyIndex(Shape4D.Shape4DType shapeType, int index)
    {
        string[] labels = GetCustomPolyhedralFamilyLabels(shapeType);
        return Mathf.Clamp(index, 0, Mathf.Max(0, labels.Length - 1));
    }

    /// <summary>
    /// The lower bound is fixed at 0.62, while the upper bound comes from MaxCustomPolyhedralScale.
    /// </summary>
    public static float SanitizeCustomPolyhedralScale(float scale)
    {
        return Mathf.Clamp(scale, 0.62f, MaxCustomPolyhedralScale);
    }

    /// <summary>
    /// The lower bound is fixed at 0.72; the upper bound comes from MaxCustomPolyhedralHalfLengthW.
    /// </summary>
    public static float SanitizeCustomPolyhedralHalfLengthW(float halfLengthW)
    {
        return Mathf.Clamp(halfLengthW, 0.72f, MaxCustomPolyhedralHalfLengthW);
    }

    /// <summary>
    /// Fetches the type's labels once and indexes them with the clamped index; the sanitize call
    /// reads the same array for the same type, so the index stays in range.
    /// </summary>
    public static string GetCustomPolyhedralFamilyLabel(Shape4D.Shape4DType shapeType, int index)
    {
        string[] labels = GetCustomPolyhedralFamilyLabels(shapeType);
        return labels[SanitizeCustomPolyhedralFamilyIndex(shapeType, index)];
    }

    public static string GetCustomPolyhedralScaleLabel(float scale)
    {
        return SanitizeCustomPolyhedralScale(scale).ToString("0.00");
    }

    public static string GetCustomPolyhedralHalfLengthWLabel(float halfLengthW)
    {
        return SanitizeCustomPolyhedralHalfLengthW(halfLengthW).ToString("0.00");
    }

    /// <summary>
    /// Same 0.62 floor as the polyhedral scale, but capped by MaxCustomImportMeshPrismScale.
    /// </summary>
    public static float SanitizeCustomImportMeshPrismScale(float scale)
    {
        return Mathf.Clamp(scale, 0.62f, MaxCustomImportMeshPrismScale);
    }

    public static int CustomImportMeshModeCount => CustomImportMeshModeLabels.Length;

    /// <summary>
    /// Each mode helper below clamps through this before using the index, so the label lookup and
    /// the slice-mode test always agree on which mode is meant.
    /// </summary>
    public static int SanitizeCustomImportMeshModeIndex(int modeIndex)
    {
        return Mathf.Clamp(modeIndex, 0, CustomImportMeshModeLabels.Length - 1);
    }

    public static float SanitizeCustomImportMeshPrismHalfLengthW(float halfLengthW)
    {
        return Mathf.Clamp(
            halfLengthW,
            MinCustomImportMeshPrismHalfLengthW,
            MaxCustomImportMeshPrismHalfLengthW);
    }

    public static string GetCustomImportMeshModeLabel(int modeIndex)
    {
        return CustomImportMeshModeLabels[SanitizeCustomImportMeshModeIndex(modeIndex)];
    }

    /// <summary>
    /// Mode indices 3 and above count as slice modes. Because the index is clamped first, an
    /// oversized index resolves to the last mode and reports slice mode whenever that last index is
    /// 3 or more.
    /// </summary>
    public static bool IsCustomImportMeshSliceMode(int modeIndex)
    {
        return SanitizeCustomImportMeshModeIndex(modeIndex) >= 3;
    }

    public static string GetCustomImportMeshPrismScaleLabel(float scale)
    {
        return SanitizeCustomImportMeshPrismScale(scale).ToString("0.00");
    }

    public static string GetCustomImportMeshPrismHalfLengthWLabel(float halfLengthW)
    {
        return SanitizeCustomImportMeshPrismHalfLengthW(halfLengthW).ToString("0.00");
    }

    /// <summary>
    /// Only the Julia and Mandelbrot slice types count; every other type returns false, including
    /// the other SDF types.
    /// </summary>
    public static bool IsQuaternionFractalSdfShape(Shape4D.Shape4DType shapeType)
    {
        switch (shapeType)
        {
            case Shape4D.Shape4DType.SdfQuaternionJuliaSlice:
            case Shape4D.Shape4DType.SdfQuaternionMandelbrotSlice:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Exactly the four CSG slice types (union, difference, intersection, blend) return true.
    /// </summary>
    public static bool IsCsgSdfShape(Shape4D.Shape4DType shapeType)
    {
        switch (shapeType)
        {
            case Shape4D.Shape4DType.SdfCsgUnionSlice:
            case Shape4D.Shape4DType.SdfCsgDifferenceSlice:
            case Shape4D.Shape4DType.SdfCsgIntersectionSlice:
            case Shape4D.Shape4DType.SdfCsgBlendSlice:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// True for exactly the six types whose CreateSdfShape branch reads the authoring settings; the
    /// remaining SDF types ignore those settings.
    /// </summary>
    public static bool SupportsSdfAuthoringControls(Shape4D.Shape4DType shapeType)
    {
        return IsQuaternionFractalSdfShape(shapeType) || IsCsgSdfShape(shapeType);
    }

    /// <summary>
    /// Uses SdfAuthoringSettings4D.Default, so fractal and CSG shapes get the default iterations,
    /// bailout, blend and preset indices.
    /// </summary>
    public static ISdfShape4D CreateSdfShape(Shape4D.Shape4DType shapeType)
    {
        return CreateSdfShape(shapeType, SdfAuthoringSettings4D.Default);
    }

    /// <summary>
    /// Maps each SDF slice type to its library constructor. Fractal types receive iterations,
    /// bailout and fractal preset; CSG types receive blend and CSG preset; the simple primitives
    /// take no arguments.
    /// </summary>
    public static ISdfShape4D CreateSdfShape(Shape4D.Shape4DType shapeType, SdfAuthoringSettings4D authoring)
    {
        switch (shapeType)
        {
            case Shape4D.Shape4DType.SdfSphereSlice:
                return SdfShapeLibrary4D.CreateSphere();
            case Shape4D.Shape4DType.SdfEllipsoidSlice:
                return SdfShapeLibrary4D.CreateEllipsoid();
            case Shape4D.Shape4DType.SdfBoxSlice:
                return SdfShapeLibrary4D.CreateBox();
            case Shape4D.Shape4DType.SdfDuocylinderSlice:
                return SdfShapeLibrary4D.CreateDuocylinder();
            case Shape4D.Shape4DType.SdfConeSlice:
                return SdfShapeLibrary4D.CreateCone();
            case Shape4D.Shape4DType.SdfTorusProductSlice:
                return SdfShapeLibrary4D.CreateTorusProduct();
            case Shape4D.Shape4DType.SdfHyperplaneSlice:
                return SdfShapeLibrary4D.CreateHyperplane();
            case Shape4D.Shape4DType.SdfHalfspaceSlice:
                return SdfShapeLibrary4D.CreateHalfspace();
            case Shape4D.Shape4DType.SdfNoiseSlice:
                return SdfShapeLibrary4D.CreateNoise();
            case Shape4D.Shape4DType.SdfQuaternionJuliaSlice:
                return SdfShapeLibrary4D.CreateQuaternionJulia(
                    authoring.fractalIterations,
                    authoring.fractalBailout,
                    authoring.fractalPresetIndex);
            case Shape4D.Shape4DType.SdfQuaternionMandelbrotSlice:
                return SdfShapeLibrary4D.CreateQuaternionMandelbrot(
                    authoring.fractalIterations,
                    authoring.fractalBailout,
                    authoring.fractalPresetIndex);
            case Shape4D.Shape4DType.SdfCsgUnionSlice:
                return SdfShapeLibrary4D.CreateCsgUnion(
                    authoring.csgBlend,
                    authoring.csgPresetIndex);
            case Shape4D.Shape4DType.SdfCsgDifferenceSlice:
                return SdfShapeLibrary4D.CreateCsgDifference(
                    authoring.csgBlend,
                    authoring.csgPresetIndex);
            case Shape4D.Shape4DType.SdfCsgIntersectionSlice:
                return SdfShapeLibrary4D.CreateCsgIntersection(
                    authoring.csgBlend,
                    authoring.csgPresetIndex);
            case Shape4D.Shape4DType.SdfCsgBlendSlice:
                return SdfShapeLibrary4D.CreateCsgBlend(
                    authoring.csgBlend,
                    authoring.csgPresetIndex);
            // Non-SDF types fall through to null. CreateDefaultSdfSliceModel and
            // CreateSdfSliceModel check for this and return the unsupported-route model instead.
            default:
                return null;
        }
    }

    /// <summary>
    /// Both counts equal their label array lengths, matching the range the two sanitizers below
    /// clamp into.
    /// </summary>
    public static int SdfFractalPresetCount => SdfFractalPresetLabels.Length;

    public static int SdfCsgPresetCount => SdfCsgPresetLabels.Length;

    /// <summary>
    /// Clamps to 0..length-1, so any out-of-range fractal preset resolves to the first or the last
    /// preset.
    /// </summary>
    public static int SanitizeSdfFractalPresetIndex(int value)
    {
        return Mathf.Clamp(value, 0, SdfFractalPresetLabels.Length - 1);
    }

    public static int SanitizeSdfCsgPresetIndex(int value)
    {
        return Mathf.Clamp(value, 0, SdfCsgPresetLabels.Length - 1);
    }

    public static string GetSdfFractalPresetLabel(int value)
    {
        return SdfFractalPresetLabels[SanitizeSdfFractalPresetIndex(value)];
    }

    public static string GetSdfCsgPresetLabel(int value)
    {
        return SdfCsgPresetLabels[SanitizeSdfCsgPresetIndex(value)];
    }

    /// <summary>
    /// Builds the shape with default authoring settings, then slices it with whatever
    /// SdfSliceSettings4D.DefaultFor chooses for that particular shape.
    /// </summary>
    public static ShapeModel4D CreateDefaultSdfSliceModel(Shape4D.Shape4DType shapeType)
    {
        ISdfShape4D shape = CreateSdfShape(shapeType);
        // A type with no SDF constructor yields null here, and it is reported as the
        // unsupported-route model rather than as an empty mesh.
        if (shape == null)
        {
            return CreateUnsupportedRouteModel();
        }

        return CreateSdfSliceModel(shape, SdfSliceSettings4D.DefaultFor(shape));
    }

    /// <summary>
    /// Builds the mesh in up to three iso-surface passes over one sampled grid: the surface at
    /// +thickness, then at -thickness while under the face budget, then at the zero level only if
    /// nothing was produced. A null shape returns the unsupported-route model.
    /// </summary>
    public static ShapeModel4D CreateSdfSliceModel(ISdfShape4D shape, SdfSliceSettings4D settings)
    {
        if (shape == null)
        {
            return CreateUnsupportedRouteModel();
        }

        // Sampling happens once, and all three passes below read the same sample array.
        SdfSliceField4D field = SampleSdfSliceField(shape, settings);
        // Reads the settings back from the field, which holds the copy built in
        // SampleSdfSliceField, so every pass uses the same values that produced the samples.
        SdfSliceSettings4D clamped = field.Settings;
        float halfExtent = field.HalfExtent;
        int resolution = field.Resolution;
        float step = field.Step;

        List<Vector4> vertices = new List<Vector4>();
        List<int[]> faces = new List<int[]>();
        // This ordinal-keyed map is shared by all passes, so a vertex already emitted by one pass
        // is reused rather than duplicated by the next.
        Dictionary<string, int> uniqueVertices = new Dictionary<string, int>(System.StringComparer.Ordinal);
        // Face budget handed to each pass: at least 96, otherwise eight per allowed cell. For
        // example, maxCells 10 gives max(96, 80) = 96, and maxCells 20 gives 160.
        int maxPrimaryCells = Mathf.Max(96, clamped.maxCells * 8);

        float[] samples = field.RawSamples;

        // First pass: extracts the shell at +thickness around the zero level.
        AddSdfIsoSurface(
            shape,
            clamped,
            halfExtent,
            resolution,
            step,
            samples,
            clamped.thickness,
            maxPrimaryCells,
            vertices,
            faces,
            uniqueVertices);

        // The -thickness pass runs only while the first pass stayed under the budget, so a first
        // pass that fills the budget yields a one-sided shell.
        if (faces.Count < maxPrimaryCells)
        {
            AddSdfIsoSurface(
                shape,
                clamped,
                halfExtent,
                resolution,
                step,
                samples,
                -clamped.thickness,
                maxPrimaryCells,
                vertices,
                faces,
                uniqueVertices);
        }

        // If neither offset pass produced a face, the zero level itself is tried; if that also
        // adds nothing, the model is returned with no faces and no edges.
        if (faces.Count == 0)
        {
            AddSdfIsoSurface(
                shape,
                clamped,
                halfExtent,
                resolution,
                step,
                samples,
                0f,
                maxPrimaryCells,
                vertices,
                faces,
                uniqueVertices);
        }

        // Edges are derived solely from the collected faces, so the model contains no edge that
        // lacks a face.
        List<Vector2Int> edges = BuildEdgesFromFaces(faces);
        return new ShapeModel4D(vertices.ToArray(), edges, faces, null);
    }

    /// <summary>
    /// Returns null for a null shape rather than an empty field; CreateSdfSliceModel handles null
    /// shapes itself before it calls this.
    /// </summary>
    public static SdfSliceField4D SampleSdfSliceField(ISdfShape4D shape, SdfSliceSettings4D settings)
    {
        if (shape == null)
        {
            return null;
        }

        // Passes the caller's values through the SdfSliceSettings4D constructor into a new value,
        // and both the grid sampling and the returned field use this copy.
        SdfSliceSettings4D clamped = new SdfSliceSettings4D(
            settings.sliceW,
            settings.thickness,
            settings.gridResolution,
            settings.halfExtent,
            settings.maxCells);

        // Samples the SDF on a grid at the fixed slice w, using the copied half extent and grid
        // resolution.
        float[] samples = SampleSdfSliceGrid(
            shape,
            clamped.sliceW,
            clamped.halfExtent,
            clamped.gridResolution);

        return new SdfSliceField4D(shape, clamped, samples);
    }

    public static ShapeModel4D CreateDefaultPolytopeSliceModel()
    {
        return CreatePolytopeSliceModel(3, 0f, 0.08f);
    }

    /// <summary>
    /// Uses finite preset 1 for both the six edge values and the default active mask, so the mask
    /// always belongs to the same preset as the matrix; 0.92 matches the scale default used
    /// elsewhere.
    /// </summary>
    public static ShapeModel4D CreateDefaultCustomCoxeterWythoffModel()
    {
        int m01;
        int m02;
        int m03;
        int m12;
        int m13;
        int m23;
        GetFiniteCoxeterPresetEdges(1, out m01, out m02, out m03, out m12, out m13, out m23);
        return CreateCustomCoxeterWythoffModel(
            1,
            m01,
            m02,
            m03,
            m12,
            m13,
            m23,
            GetFiniteCoxeterPresetDefaultActiveNodeMask(1),
            0.92f);
    }

    /// <summary>
    /// Same preset 1 setup as the model above, sliced at w = 0 with a 0.12 fallback ribbon
    /// thickness instead of the 0.08 default.
    /// </summary>
    public static ShapeModel4D CreateDefaultCustomCoxeterWythoffSliceModel()
    {
        int m01;
        int m02;
        int m03;
        int m12;
        int m13;
        int m23;
        GetFiniteCoxeterPresetEdges(1, out m01, out m02, out m03, out m12, out m13, out m23);
        return CreateCustomCoxeterWythoffSliceModel(
            1,
            m01,
            m02,
            m03,
            m12,
            m13,
            m23,
            GetFiniteCoxeterPresetDefaultActiveNodeMask(1),
            0f,
            0.12f,
            0.92f);
    }

    /// <summary>
    /// Chain preview default: values 3, 3, 4 with an active-node mask of 3, at the default scale.
    /// </summary>
    public static ShapeModel4D CreateDefaultGeneralCoxeterChainPreviewModel()
    {
        return CreateGeneralCoxeterWythoffPreviewModel(3, 3, 4, 3);
    }

    /// <summary>
    /// Branch preview default: all three values 3 and an active-node mask of 3.
    /// </summary>
    public static ShapeModel4D CreateDefaultGeneralCoxeterBranchPreviewModel()
    {
        return CreateGeneralCoxeterWythoffBranchPreviewModel(3, 3, 3, 3);
    }

    /// <summary>
    /// Branch preview slice at w = 0 with a 0.12 fallback ribbon, using the same signature and mask
    /// as the branch default.
    /// </summary>
    public static ShapeModel4D CreateDefaultGeneralCoxeterBranchPreviewSliceModel()
    {
        return CreateGeneralCoxeterWythoffBranchPreviewSliceModel(3, 3, 3, 3, 0f, 0.12f);
    }

    /// <summary>
    /// Chain preview slice at w = 0 with a 0.12 fallback ribbon, using the same signature and mask
    /// as the chain default.
    /// </summary>
    public static ShapeModel4D CreateDefaultGeneralCoxeterChainPreviewSliceModel()
    {
        return CreateGeneralCoxeterWythoffPreviewSliceModel(3, 3, 4, 3, 0f, 0.12f);
    }

    /// <summary>
    /// Tesseractic lattice at origin preset 0 with a span of 1 on each axis; the 1 and 1f arguments
    /// are passed as given.
    /// </summary>
    public static ShapeModel4D CreateDefaultHoneycombLocalWindowModel()
    {
        Vector4Int origin = GetHoneycombOriginPreset(0);
        Vector4Int span = new Vector4Int(1, 1, 1, 1);
        return CreateHoneycombLocalWindowModel(
            HoneycombLattice4D.Tesseractic,
            origin,
            1,
            1f,
            span);
    }

    /// <summary>
    /// Walks the slice presets in order and returns the first slice that is valid and has at least
    /// one vertex and one edge. Presets that fail to resolve for this lattice are skipped.
    /// </summary>
    public static ShapeModel4D CreateDefaultHoneycombLocalWindowSliceModel()
    {
        Vector4Int origin = GetHoneycombOriginPreset(0);
        Vector4Int span = new Vector4Int(1, 1, 1, 1);
        for (int i = 0; i < HoneycombSlicePresetCount; i++)
        {
            float sliceW;
            if (!TryResolveHoneycombSlicePreset(HoneycombLattice4D.Tesseractic, i, out sliceW))
            {
                continue;
            }

            ShapeModel4D candidate = CreateHoneycombLocalWindowSliceModel(
                HoneycombLattice4D.Tesseractic,
                origin,
                1,
                1f,
                span,
                sliceW,
                0.08f);
            if (candidate != null &&
                candidate.IsValid() &&
                candidate.VertexCount > 0 &&
                candidate.EdgeCount > 0)
            {
                return candidate;
            }
        }

        // If no preset produced geometry, falls back to a fixed slice w of 0.08; the model
        // returned here is not checked and may be empty.
        return CreateHoneycombLocalWindowSliceModel(
            HoneycombLattice4D.Tesseractic,
            origin,
            1,
            1f,
            span,
            0.08f,
            0.08f);
    }

    /// <summary>
    /// Maps the diagram to a finite preset index and takes that preset's edge values, then
    /// delegates to the index overload, so the given mask is always paired with the preset's own
    /// matrix.
    /// </summary>
    public static ShapeModel4D CreateCustomCoxeterWythoffModel(
        CoxeterDiagram4D diagram,
        int activeNodeMask,
        float scale = 0.92f)
    {
        int presetIndex = ResolveFiniteCoxeterPresetIndexForDiagram(diagram);
        int m01;
        int m02;
        int m03;
        int m12;
        int m13;
        int m23;
        GetFiniteCoxeterPresetEdges(presetIndex, out m01, out m02, out m03, out m12, out m13, out m23);
        return CreateCustomCoxeterWythoffModel(
            presetIndex,
            m01,
            m02,
            m03,
            m12,
            m13,
            m23,
            activeNodeMask,
            scale);
    }

    /// <summary>
    /// Slice counterpart of the diagram overload above: it resolves the preset and its edge values
    /// the same way, then forwards the slice w and ribbon thickness unchanged.
    /// </summary>
    public static ShapeModel4D CreateCustomCoxeterWythoffSliceModel(
        CoxeterDiagram4D diagram,
        int activeNodeMask,
        float sliceW,
        float fallbackRibbonThickness = 0.08f,
        float scale = 0.92f)
    {
        int presetIndex = ResolveFiniteCoxeterPresetIndexForDiagram(diagram);
        int m01;
        int m02;
        int m03;
        int m12;
        int m13;
        int m23;
        GetFiniteCoxeterPresetEdges(presetIndex, out m01, out m02, out m03, out m12, out m13, out m23);
        return CreateCustomCoxeterWythoffSliceModel(
            presetIndex,
            m01,
            m02,
            m03,
            m12,
            m13,
            m23,
            activeNodeMask,
            sliceW,
            fallbackRibbonThickness,
            scale);
    }

    /// <summary>
    /// Returns the authoring shape's model when the shared generator succeeds with a non-null
    /// model. Otherwise it logs the reason and returns the unsupported-route model rather than
    /// null.
    /// </summary>
    public static ShapeModel4D CreateCustomCoxeterWythoffModel(
        int presetIndex,
        int m01,
        int m02,
        int m03,
        int m12,
        int m13,
        int m23,
        int activeNodeMask,
        float scale = 0.92f)
    {
        CoxeterWythoffShape4D authoringShape;
        string failureReason;
        if (TryCreateFiniteCoxeterAuthoringShape(
                presetIndex,
                m01,
                m02,
                m03,
                m12,
                m13,
                m23,
                activeNodeMask,
                scale,
                out authoringShape,
                out failureReason))
        {
            if (authoringShape?.Model != null)
            {
                return authoringShape.Model;
            }
        }

        Debug.LogError("Finite Coxeter/Wythoff generator failed: " + failureReason);
        return CreateUnsupportedRouteModel();
    }

    /// <summary>
    /// Slice fallbacks in order: cell-aware slicing when cell incidence is known, then a plain
    /// polytope slice with ribbons, then a projected fixed-w preview of the whole model. Generator
    /// failure logs and returns the unsupported-route model.
    /// </summary>
    public static ShapeModel4D CreateCustomCoxeterWythoffSliceModel(
        int presetIndex,
        int m01,
        int m02,
        int m03,
        int m12,
        int m13,
        int m23,
        int activeNodeMask,
        float sliceW,
        float fallbackRibbonThickness = 0.08f,
        float scale = 0.92f)
    {
        CoxeterWythoffShape4D authoringShape;
        string failureReason;
        if (TryCreateFiniteCoxeterAuthoringShape(
                presetIndex,
                m01,
                m02,
                m03,
                m12,
                m13,
                m23,
                activeNodeMask,
                scale,
                out authoringShape,
                out failureReason))
        {
            if (authoringShape?.Model != null)
            {
            // Shapes that carry cell incidence go through the cell-aware slicer, and its result is
            // returned without the non-empty checks applied to the plain slice below.
            if (authoringShape.HasCellIncidence)
            {
                return CreateCellAwarePolytopeSliceModel(authoringShape, sliceW);
            }

                ShapeModel4D sliceModel = CreatePolytopeSliceModel(
                    authoringShape.Model,
                    sliceW,
                    fallbackRibbonThickness);
                // The plain slice is accepted only if it is valid and has at least one vertex, one
                // edge and one face.
                if (sliceModel != null &&
                    sliceModel.IsValid() &&
                    sliceModel.VertexCount > 0 &&
                    sliceModel.EdgeCount > 0 &&
                    sliceModel.FaceCount > 0)
                {
                    return sliceModel;
                }

                // When the plain slice is empty or invalid, the full model is shown as a projected
                // fixed-w preview instead.
                return CreateProjectedFixedWPreviewModel(
                    authoringShape.Model,
                    sliceW);
            }
        }

        Debug.LogError("Finite Coxeter/Wythoff slice generator failed: " + failureReason);
        return CreateUnsupportedRouteModel();
    }

    /// <summary>
    /// Tries generators in a fixed order and stops at the first that yields a non-null model:
    /// preset overlay, known diagram, general chain, general branch, then the generic active-node
    /// Wythoff engine. The out values come from the last call that wrote them.
    /// </summary>
    private static bool TryCreateFiniteCoxeterAuthoringShape(
        int presetIndex,
        int m01,
        int m02,
        int m03,
        int m12,
        int m13,
        int m23,
        int activeNodeMask,
        float scale,
        out CoxeterWythoffShape4D shape,
        out string failureReason)
    {
        // The preset overlay is tried first. When it succeeds, the six m values and the mask
        // passed in are not consulted at all.
        int resolvedPresetIndex = SanitizeFiniteCoxeterPresetIndex(presetIndex);
        if (TryCreateFiniteCoxeterPresetOverlayShape(
                resolvedPresetIndex,
                scale,
                out shape,
                out failureReason))
        {
            return true;
        }

        int[,] matrix = CreateFiniteCoxeterMatrix(
            m01,
            m02,
            m03,
            m12,
            m13,
            m23);
        // A non-finite matrix stops here with a reason that names the matrix, and none of the
        // later routes is tried.
        if (!IsFiniteCoxeterMatrix(matrix))
        {
            shape = null;
            failureReason = "Coxeter matrix " + GetFiniteCoxeterMatrixLabel(matrix) + " is not finite.";
            return false;
        }

        // The mask is sanitized against the resolved preset and the six values, and the label
        // built next shows this sanitized mask rather than the raw one.
        int sanitizedActiveMask = SanitizeFiniteCoxeterActiveNodeMask(
            resolvedPresetIndex,
            m01,
            m02,
            m03,
            m12,
            m13,
            m23,
            activeNodeMask);
        string label = "Finite Coxeter " + GetFiniteCoxeterMatrixLabel(matrix) +
                       " [" + GetCustomCoxeterActiveNodeMaskLabel(sanitizedActiveMask) + "]";
        CoxeterDiagram4D knownDiagram;
        int knownPresetIndex;
        // Route 1: a matrix that resolves to a known diagram is built through the bounded custom
        // route.
        if (TryResolveFiniteMatrixToKnownDiagram(
                matrix,
                sanitizedActiveMask,
                out knownDiagram,
                out knownPresetIndex))
        {
            // The resolved value is re-sanitized against the known diagram before it is passed on
            // as the mask.
            int knownMask = SanitizeCustomCoxeterActiveNodeMask(knownDiagram, knownPresetIndex);
            if (TryCreateBoundedCustomCoxeterShape(
                    label,
                    knownDiagram,
                    knownMask,
                    scale,
                    out shape,
                    out failureReason))
            {
                if (shape?.Model != null)
                {
                    return true;
                }
            }
        }

        int chainM01;
        int chainM12;
        int chainM13;
        int chainActiveMask;
        // Route 2: a matrix that resolves to a linear chain reuses the general chain preview
        // builder with the resolved values and mask.
        if (TryResolveFiniteMatrixToGeneralChain(
                matrix,
                sanitizedActiveMask,
                out chainM01,
                out chainM12,
                out chainM13,
                out chainActiveMask))
        {
            if (TryCreateGeneralCoxeterWythoffPreviewShape(
                    chainM01,
                    chainM12,
                    chainM13,
                    chainActiveMask,
                    scale,
                    out shape,
                    out failureReason))
            {
                if (shape?.Model != null)
                {
                    return true;
                }
            }
        }

        int branchM01;
        int branchM12;
        int branchM13;
        int branchActiveMask;
        // Route 3: a matrix that resolves to a branching form reuses the D4 branch preview
        // builder.
        if (TryResolveFiniteMatrixToGeneralBranch(
                matrix,
                sanitizedActiveMask,
                out branchM01,
                out branchM12,
                out branchM13,
                out branchActiveMask))
        {
            if (TryCreateGeneralCoxeterWythoffBranchPreviewShape(
                    branchM01,
                    branchM12,
                    branchM13,
                    branchActiveMask,
                    scale,
                    out shape,
                    out failureReason))
            {
                if (shape?.Model != null)
                {
                    return true;
                }
            }
        }

        // Route 4: the generic active-node Wythoff construction on the full matrix, with type
        // Custom and empty strings for the two text arguments.
        int[] activeNodes = GetCustomCoxeterActiveNodes(sanitizedActiveMask);
        if (CoxeterWythoffEngine4D.TryCreateActiveNodeWythoff(
                label,
                string.Empty,
                string.Empty,
                Shape4D.Shape4DType.Custom,
                matrix,
                activeNodes,
                scale,
                out shape,
                out failureReason))
        {
            if (shape?.Model != null)
            {
                CoxeterWythoffShape4D enriched;
                // Attaching metadata is best effort: its return value is ignored, and the plain
                // shape is kept when enriched comes back null.
                TryAttachGeneralFiniteMatrixRuntimeMetadata(
                    label,
                    matrix,
                    sanitizedActiveMask,
                    shape,
                    out enriched);
                shape = enriched ?? shape;
                return true;
            }
        }

        // Reaching this point leaves shape and failureReason as the active-node engine wrote them,
        // since that call always runs after the earlier routes fail.
        return false;
    }

    /// <summary>
    /// For a non-finite signature, first tries the dedicated non-finite route, then the general Try
    /// builder. If both fail, each failure reason is logged before the unsupported-route model is
    /// returned.
    /// </summary>
    public static ShapeModel4D CreateGeneralCoxeterWythoffPreviewModel(
        int m01,
        int m12,
        int m23,
        int activeNodeMask,
        float scale = 0.92f)
    {
        int sanitizedM01;
        int sanitizedM12;
        int sanitizedM23;
        SanitizeGeneralCoxeterChainPreviewSignature(m01, m12, m23, out sanitizedM01, out sanitizedM12, out sanitizedM23);
        int sanitizedActiveMask = SanitizeGeneralCoxeterActiveNodeMaskForShape(
            Shape4D.Shape4DType.CoxeterWythoffGeneralChainPreview,
            sanitizedM01,
            sanitizedM12,
            sanitizedM23,
            activeNodeMask);

        string nonFiniteFailureReason = string.Empty;
        // The non-finite reason is kept outside the block so it can still be logged if the later
        // attempt also fails.
        if (!IsFiniteGeneralChainSignature(sanitizedM01, sanitizedM12, sanitizedM23))
        {
            ShapeModel4D nonFiniteModel;
            if (TryCreateGeneralCoxeterNonFiniteChainPreviewModel(
                    sanitizedM01,
                    sanitizedM12,
                    sanitizedM23,
                    sanitizedActiveMask,
                    scale,
                    out nonFiniteModel,
                    out nonFiniteFailureReason))
            {
                return nonFiniteModel;
            }
        }

        CoxeterWythoffShape4D authoringShape;
        string failureReason;
        // Receives the raw values, which the Try method sanitizes again. For a non-finite
        // signature it repeats the non-finite attempt, so one underlying failure can show up in
        // both log lines.
        if (TryCreateGeneralCoxeterWythoffPreviewShape(
                m01,
                m12,
                m23,
                activeNodeMask,
                scale,
                out authoringShape,
                out failureReason))
        {
            if (authoringShape?.Model != null)
            {
                return authoringShape.Model;
            }
        }

        // The non-finite log line is written only for non-finite signatures, and always before the
        // general failure line.
        if (!IsFiniteGeneralChainSignature(sanitizedM01, sanitizedM12, sanitizedM23))
        {
            Debug.LogError(
                "General Coxeter non-finite chain preview generator failed for {" +
                sanitizedM01 + "," + sanitizedM12 + "," + sanitizedM23 + "}: " +
                nonFiniteFailureReason);
        }
        Debug.LogError("General Coxeter chain preview generator failed: " + failureReason);
        return CreateUnsupportedRouteModel();
    }

    /// <summary>
    /// Branch counterpart of the chain preview: finiteness is judged by the D4 branch signature
    /// test instead of the chain test; otherwise the order of attempts and the logging are the
    /// same.
    /// </summary>
    public static ShapeModel4D CreateGeneralCoxeterWythoffBranchPreviewModel(
        int m01,
        int m12,
        int m13,
        int activeNodeMask,
        float scale = 0.92f)
    {
        int sanitizedM01;
        int sanitizedM12;
        int sanitizedM13;
        SanitizeGeneralCoxeterBranchPreviewSignature(m01, m12, m13, out sanitizedM01, out sanitizedM12, out sanitizedM13);
        int sanitizedActiveMask = SanitizeGeneralCoxeterActiveNodeMaskForShape(
            Shape4D.Shape4DType.CoxeterWythoffGeneralBranchPreview,
            sanitizedM01,
            sanitizedM12,
            sanitizedM13,
            activeNodeMask);

        string nonFiniteFailureReason = string.Empty;
        if (!IsFiniteD4BranchSignature(sanitizedM01, sanitizedM12, sanitizedM13))
        {
            ShapeModel4D nonFiniteModel;
            if (TryCreateGeneralCoxeterNonFiniteBranchPreviewModel(
                    sanitizedM01,
                    sanitizedM12,
                    sanitizedM13,
                    sanitizedActiveMask,
                    scale,
                    out nonFiniteModel,
                    out nonFiniteFailureReason))
            {
                return nonFiniteModel;
            }
        }

        CoxeterWythoffShape4D authoringShape;
        string failureReason;
        if (TryCreateGeneralCoxeterWythoffBranchPreviewShape(
                m01,
                m12,
                m13,
                activeNodeMask,
                scale,
                out authoringShape,
                out failureReason))
        {
            if (authoringShape?.Model != null)
            {
                return authoringShape.Model;
            }
        }

        if (!IsFiniteD4BranchSignature(sanitizedM01, sanitizedM12, sanitizedM13))
        {
            Debug.LogError(
                "General Coxeter non-finite branch preview generator failed for D4 {" +
                sanitizedM01 + "," + sanitizedM12 + "," + sanitizedM13 + "}: " +
                nonFiniteFailureReason);
        }
        Debug.LogError("General Coxeter branch preview generator failed: " + failureReason);
        return CreateUnsupportedRouteModel();
    }

    /// <summary>
    /// No separate non-finite attempt comes first; non-finite signatures are handled inside the Try
    /// method. The shape then goes through the same three slicing fallbacks as the finite Coxeter
    /// slice route.
    /// </summary>
    public static ShapeModel4D CreateGeneralCoxeterWythoffPreviewSliceModel(
        int m01,
        int m12,
        int m23,
        int activeNodeMask,
        float sliceW,
        float fallbackRibbonThickness = 0.08f,
        float scale = 0.92f)
    {
        CoxeterWythoffShape4D authoringShape;
        string failureReason;
        if (TryCreateGeneralCoxeterWythoffPreviewShape(
                m01,
                m12,
                m23,
                activeNodeMask,
                scale,
                out authoringShape,
                out failureReason))
        {
            if (authoringShape?.Model != null)
            {
            if (authoringShape.HasCellIncidence)
            {
                return CreateCellAwarePolytopeSliceModel(authoringShape, sliceW);
            }

                ShapeModel4D sliceModel = CreatePolytopeSliceModel(
                    authoringShape.Model,
                    sliceW,
                    fallbackRibbonThickness);
                if (sliceModel != null &&
                    sliceModel.IsValid() &&
                    sliceModel.VertexCount > 0 &&
                    sliceModel.EdgeCount > 0 &&
                    sliceModel.FaceCount > 0)
                {
                    return sliceModel;
                }

                return CreateProjectedFixedWPreviewModel(
                    authoringShape.Model,
                    sliceW);
            }
        }

        Debug.LogError("General Coxeter chain preview slice generator failed: " + failureReason);
        return CreateUnsupportedRouteModel();
    }

    /// <summary>
    /// Branch counterpart of the chain preview slice, with the same cell-aware, ribbon-slice and
    /// projected-preview fallbacks.
    /// </summary>
    public static ShapeModel4D CreateGeneralCoxeterWythoffBranchPreviewSliceModel(
        int m01,
        int m12,
        int m13,
        int activeNodeMask,
        float sliceW,
        float fallbackRibbonThickness = 0.08f,
        float scale = 0.92f)
    {
        CoxeterWythoffShape4D authoringShape;
        string failureReason;
        if (TryCreateGeneralCoxeterWythoffBranchPreviewShape(
                m01,
                m12,
                m13,
                activeNodeMask,
                scale,
                out authoringShape,
                out failureReason))
        {
            if (authoringShape?.Model != null)
            {
            if (authoringShape.HasCellIncidence)
            {
                return CreateCellAwarePolytopeSliceModel(authoringShape, sliceW);
            }

                ShapeModel4D sliceModel = CreatePolytopeSliceModel(
                    authoringShape.Model,
                    sliceW,
                    fallbackRibbonThickness);
                if (sliceModel != null &&
                    sliceModel.IsValid() &&
                    sliceModel.VertexCount > 0 &&
                    sliceModel.EdgeCount > 0 &&
                    sliceModel.FaceCount > 0)
                {
                    return sliceModel;
                }

                return CreateProjectedFixedWPreviewModel(
                    authoringShape.Model,
                    sliceW);
            }
        }

        Debug.LogError("General Coxeter branch preview slice generator failed: " + failureReason);
        return CreateUnsupportedRouteModel();
    }

    /// <summary>
    /// Sanitizes the signature and mask, then takes the non-finite route for non-finite chains, or
    /// else the bounded custom route followed by the active-node engine on the chain matrix.
    /// </summary>
    public static bool TryCreateGeneralCoxeterWythoffPreviewShape(
        int m01,
        int m12,
        int m23,
        int activeNodeMask,
        float scale,
        out CoxeterWythoffShape4D shape,
        out string failureReason)
    {
        int sanitizedM01;
        int sanitizedM12;
        int sanitizedM23;
        SanitizeGeneralCoxeterChainPreviewSignature(m01, m12, m23, out sanitizedM01, out sanitizedM12, out sanitizedM23);
        int sanitizedActiveMask = SanitizeGeneralCoxeterActiveNodeMaskForShape(
            Shape4D.Shape4DType.CoxeterWythoffGeneralChainPreview,
            sanitizedM01,
            sanitizedM12,
            sanitizedM23,
            activeNodeMask);

        // The label is built from the sanitized values, so an out-of-range request is labelled
        // with what was actually built.
        string label = "General Chain {" + sanitizedM01 + "," + sanitizedM12 + "," + sanitizedM23 + "} [" +
                       GetCustomCoxeterActiveNodeMaskLabel(sanitizedActiveMask) + "]";
        string boundedFailureReason = string.Empty;
        // Non-finite chains return straight from this block; neither the bounded route nor the
        // active-node fallback is tried for them.
        if (!IsFiniteGeneralChainSignature(sanitizedM01, sanitizedM12, sanitizedM23))
        {
            ShapeModel4D nonFiniteModel;
            if (TryCreateGeneralCoxeterNonFiniteChainPreviewModel(
                    sanitizedM01,
                    sanitizedM12,
                    sanitizedM23,
                    sanitizedActiveMask,
                    scale,
                    out nonFiniteModel,
                    out failureReason))
            {
                // Wraps the model in a preview shape that carries the label and mask, and clears
                // the reason written by the non-finite call.
                shape = CreateGeneralCoxeterNonFinitePreviewShape(label, sanitizedActiveMask, nonFiniteModel);
                failureReason = string.Empty;
                return true;
            }

            shape = null;
            return false;
        }

        CoxeterDiagram4D boundedDiagram;
        int boundedActiveMask;
        if (TryResolveGeneralChainToBoundedCustomRoute(
                sanitizedM01,
                sanitizedM12,
                sanitizedM23,
                sanitizedActiveMask,
                out boundedDiagram,
                out boundedActiveMask))
        {
            if (TryCreateBoundedCustomCoxeterShape(
                    label,
                    boundedDiagram,
                    boundedActiveMask,
                    scale,
                    out shape,
                    out failureReason))
            {
                if (shape?.Model != null)
                {
                    return true;
                }
            }

            // Stored only when a bounded route was resolved but produced no model, so that a later
            // active-node failure can report both reasons.
            boundedFailureReason = failureReason;
        }

        int[] activeNodes = GetCustomCoxeterActiveNodes(sanitizedActiveMask);
        // The active-node fallback builds its matrix directly from the three sanitized chain
        // values.
        int[,] matrix = BuildFiniteGeneralCoxeterChainMatrix(sanitizedM01, sanitizedM12, sanitizedM23);
        bool foundShape = CoxeterWythoffEngine4D.TryCreateActiveNodeWythoff(
            label,
            string.Empty,
            string.Empty,
            Shape4D.Shape4DType.Custom,
            matrix,
            activeNodes,
            scale,
            out shape,
            out failureReason);
        if (foundShape)
        {
            if (shape?.Model != null)
            {
                CoxeterWythoffShape4D enriched;
                // The enriched shape replaces the plain one only when attaching the metadata
                // reports success.
                if (TryAttachGeneralChainRuntimeMetadata(
                        label,
                        sanitizedM01,
                        sanitizedM12,
                        sanitizedM23,
                        sanitizedActiveMask,
                        shape,
                        out enriched))
                {
                    shape = enriched;
                }
            }
        }
        // Joins both reasons when both routes failed, for example "bounded reason | active-node
        // fallback: engine reason". A bounded success never reaches here.
        if (!foundShape && !string.IsNullOrWhiteSpace(boundedFailureReason))
        {
            failureReason = boundedFailureReason +
                            " | active-node fallback: " + failureReason;
        }

        return foundShape;
    }

    /// <summary>
    /// Order of attempts: non-finite route, preset topology id, candidate at the exact signature,
    /// then the nearest finite signature that builds, relabelled with its own values. Each success
    /// clears failureReason.
    /// </summary>
    public static bool TryCreateGeneralCoxeterWythoffBranchPreviewShape(
        int m01,
        int m12,
        int m13,
        int activeNodeMask,
        float scale,
        out CoxeterWythoffShape4D shape,
        out string failureReason)
    {
        int sanitizedM01;
        int sanitizedM12;
        int sanitizedM13;
        SanitizeGeneralCoxeterBranchPreviewSignature(m01, m12, m13, out sanitizedM01, out sanitizedM12, out sanitizedM13);
        int sanitizedActiveMask = SanitizeGeneralCoxeterActiveNodeMaskForShape(
            Shape4D.Shape4DType.CoxeterWythoffGeneralBranchPreview,
            sanitizedM01,
            sanitizedM12,
            sanitizedM13,
            activeNodeMask);

        string label = BuildGeneralBranchRouteLabel(
            sanitizedM01,
            sanitizedM12,
            sanitizedM13,
            sanitizedActiveMask);
        if (!IsFiniteD4BranchSignature(sanitizedM01, sanitizedM12, sanitizedM13))
        {
            ShapeModel4D nonFiniteModel;
            if (TryCreateGeneralCoxeterNonFiniteBranchPreviewModel(
                    sanitizedM01,
                    sanitizedM12,
                    sanitizedM13,
                    sanitizedActiveMask,
                    scale,
                    out nonFiniteModel,
                    out failureReason))
            {
                shape = CreateGeneralCoxeterNonFinitePreviewShape(label, sanitizedActiveMask, nonFiniteModel);
                failureReason = string.Empty;
                return true;
            }

            shape = null;
            return false;
        }

        int[] activeNodes = GetCustomCoxeterActiveNodes(sanitizedActiveMask);
        // This default survives only if no topology id resolves and the exact candidate returns an
        // empty or blank reason.
        string primaryFailureReason = "No finite branching signatures are available.";
        string presetTopologyId;
        // A resolved topology id is built as a uniform Wythoff shape and returned without runtime
        // metadata.
        if (TryResolveGeneralCoxeterBranchPreviewTopologyId(sanitizedM01, sanitizedM12, sanitizedM13, sanitizedActiveMask, out presetTopologyId))
        {
            if (CoxeterWythoffEngine4D.TryCreateUniformWythoff(
                    presetTopologyId,
                    scale,
                    out shape))
            {
                if (shape?.Model != null)
                {
                    failureReason = string.Empty;
                    return true;
                }
            }

            // Replaces the default reason so that a topology id which resolved but failed to build
            // is named in the error.
            primaryFailureReason = "Resolved general Coxeter branch topology '" +
                                   presetTopologyId +
                                   "' failed to generate runtime geometry.";
        }

        // Candidate at the exact sanitized signature; when it succeeds, metadata is attached using
        // the unchanged label.
        if (TryCreateGeneralCoxeterBranchCandidate(
                sanitizedM01,
                sanitizedM12,
                sanitizedM13,
                sanitizedActiveMask,
                activeNodes,
                scale,
                out shape,
                out failureReason,
                false))
        {
            CoxeterWythoffShape4D enriched;
            if (shape?.Model != null &&
                TryAttachGeneralBranchRuntimeMetadata(
                    label,
                    sanitizedM01,
                    sanitizedM12,
                    sanitizedM13,
                    sanitizedActiveMask,
                    shape,
                    out enriched))
            {
                shape = enriched;
            }

            return true;
        }

        // A non-blank candidate reason overrides the topology message, so the later of the two
        // failures is the one reported.
        if (!string.IsNullOrWhiteSpace(failureReason))
        {
            primaryFailureReason = failureReason;
        }

        // Nearest-signature search over the finite list by the sum of absolute differences of the
        // three values; the first success at a given distance is replaced by a later success at an
        // equal distance.
        int bestDistance = int.MaxValue;
        CoxeterWythoffShape4D bestShape = null;
        string bestReason = primaryFailureReason;
        int bestM01 = sanitizedM01;
        int bestM12 = sanitizedM12;
        int bestM13 = sanitizedM13;
        for (int i = 0; i < FiniteGeneralBranchSignatures.Length; i++)
        {
            GeneralCoxeterBranchSignature candidateSignature = FiniteGeneralBranchSignatures[i];
            // The exact signature was already tried above, so it is skipped; this also means no
            // candidate can have distance 0.
            if (candidateSignature.m01 == sanitizedM01 &&
                candidateSignature.m12 == sanitizedM12 &&
                candidateSignature.m13 == sanitizedM13)
            {
                continue;
            }

            // For example, a request {3,4,3} against candidate {3,3,3} gives 0 + 1 + 0 = 1.
            int distance = Mathf.Abs(sanitizedM01 - candidateSignature.m01) +
                           Mathf.Abs(sanitizedM12 - candidateSignature.m12) +
                           Mathf.Abs(sanitizedM13 - candidateSignature.m13);
            // Only strictly farther candidates are skipped, so ties are still built and tried.
            if (distance > bestDistance)
            {
                continue;
            }

            CoxeterWythoffShape4D candidateShape;
            string candidateFailureReason;
            if (TryCreateGeneralCoxeterBranchCandidate(
                    candidateSignature.m01,
                    candidateSignature.m12,
                    candidateSignature.m13,
                    sanitizedActiveMask,
                    activeNodes,
                    scale,
                    out candidateShape,
                    out candidateFailureReason,
                    false))
            {
                bestDistance = distance;
                bestShape = candidateShape;
                bestM01 = candidateSignature.m01;
                bestM12 = candidateSignature.m12;
                bestM13 = candidateSignature.m13;
                bestReason = string.Empty;
                // Distance 1 is the smallest reachable once the exact match is skipped, so no
                // later candidate can beat it.
                if (bestDistance == 1)
                {
                    break;
                }
            }
            else if (distance < bestDistance)
            {
                bestReason = candidateFailureReason;
            }
        }

        if (bestShape != null)
        {
            shape = bestShape;
            // The substitute is labelled with its own signature rather than the requested one, so
            // the label shows what was actually built.
            string bestLabel = BuildGeneralBranchRouteLabel(bestM01, bestM12, bestM13, sanitizedActiveMask);
            CoxeterWythoffShape4D enriched;
            if (shape.Model != null &&
                TryAttachGeneralBranchRuntimeMetadata(
                    bestLabel,
                    bestM01,
                    bestM12,
                    bestM13,
                    sanitizedActiveMask,
                    shape,
                    out enriched))
            {
                shape = enriched;
            }
            failureReason = string.Empty;
            return true;
        }

        // No candidate built, so the reason is the closest failure found in the search, or the
        // primary reason if the list offered no other signature.
        shape = null;
        failureReason = bestReason;
        return false;
    }

    /// <summary>
    /// Same label format as the branch route: the three signature values in braces followed by the
    /// active-node mask label in brackets.
    /// </summary>
    private static string BuildGeneralBranchRouteLabel(int m01, int m12, int m13, int activeNodeMask)
    {
        return "General Branch D4 {" + m01 + "," + m12 + "," + m13 + "} [" +
               GetCustomCoxeterActiveNodeMaskLabel(activeNodeMask) + "]";
    }
}
