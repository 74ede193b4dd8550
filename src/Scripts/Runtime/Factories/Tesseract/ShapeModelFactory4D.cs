/*
 * Gathers the default settings and allowed ranges for several kinds of 4D shape, including Coxeter
 * diagrams, honeycomb lattices, zonotopes, sweep tubes, halfspaces, convex hulls, polyhedral
 * prisms, imported-mesh prisms and SDF presets. Each tunable with a Min/Max pair has its default
 * inside that range: for example, zonotope spread defaults to 1 within 0.72 to 1.36. A
 * one-argument Create overload forwards to the two-argument overload, so callers can skip the
 * second value.
 */
using UnityEngine;
using Shape4D;

public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Each sign gets its own bit (1, 2, 4), so any set of signs fits in one int; negative plus
    /// positive gives 5, and all three give 7.
    /// </summary>
    private const int SignMaskNegative = 1 << 0;
    private const int SignMaskZero = 1 << 1;
    private const int SignMaskPositive = 1 << 2;

    public const int DefaultPolytopeSliceSourceIndex = 3;
    public const CoxeterDiagram4D DefaultCustomCoxeterDiagram = CoxeterDiagram4D.A4;
    /// <summary>
    /// The active-node mask sets bits 0 and 1 (value 3), and the product mask below sets bits 0 and
    /// 2 (value 5).
    /// </summary>
    public const int DefaultCustomCoxeterActiveNodeMask = 0b0011;
    public const int DefaultCustomCoxeterProductMask = 0b0101;
    public const int DefaultFiniteCoxeterPresetIndex = 1;
    /// <summary>
    /// All six default chain and branch edge orders (3 or 4) lie within the 2 to 48 range given by
    /// the Min and Max edge-order constants below.
    /// </summary>
    public const int DefaultGeneralCoxeterChainM01 = 3;
    public const int DefaultGeneralCoxeterChainM12 = 3;
    public const int DefaultGeneralCoxeterChainM23 = 4;
    public const int DefaultGeneralCoxeterBranchM01 = 3;
    public const int DefaultGeneralCoxeterBranchM12 = 3;
    public const int DefaultGeneralCoxeterBranchM13 = 3;
    public const int MinGeneralCoxeterChainEdgeOrder = 2;
    public const int MaxGeneralCoxeterChainEdgeOrder = 48;
    /// <summary>
    /// The chain limits are larger than the branch limits: depth 4 against 3, and at most 48 points
    /// against 36.
    /// </summary>
    private const int NonFiniteGeneralChainOrbitDepth = 4;
    private const int NonFiniteGeneralChainMaxPoints = 48;
    private const int NonFiniteGeneralBranchOrbitDepth = 3;
    private const int NonFiniteGeneralBranchMaxPoints = 36;
    /// <summary>
    /// The iteration count, step size and epsilon are kept as fixed values rather than public
    /// settings.
    /// </summary>
    private const int NonFiniteGeneralChainNormalFitIterations = 160;
    private const float NonFiniteGeneralChainNormalFitStep = 0.22f;
    private const float NonFiniteGeneralChainSolveEpsilon = 0.00001f;
    public const HoneycombLattice4D DefaultHoneycombLattice = HoneycombLattice4D.Tesseractic;
    public const int DefaultHoneycombOriginPresetIndex = 0;
    public const int DefaultHoneycombNeighborhoodPresetIndex = 0;
    /// <summary>
    /// Neighborhood and slice share the same layout: preset 0 is the default and index 4 is the
    /// custom entry.
    /// </summary>
    public const int HoneycombCustomNeighborhoodPresetIndex = 4;
    public const int DefaultHoneycombSlicePresetIndex = 0;
    public const int HoneycombCustomSlicePresetIndex = 4;
    /// <summary>
    /// An origin coordinate spans seven integers, from -3 to 3, while an axis extent runs from 1 to
    /// 3.
    /// </summary>
    public const int HoneycombOriginCoordinateMin = -3;
    public const int HoneycombOriginCoordinateMax = 3;
    public const int HoneycombAxisExtentMin = 1;
    public const int HoneycombAxisExtentMax = 3;
    public const int DefaultZonotopeGeneratorCount = 4;
    public const float DefaultZonotopeSpread = 1f;
    public const float DefaultZonotopeWShear = 0f;
    public const int MinZonotopeGeneratorCount = 4;
    public const int MaxZonotopeGeneratorCount = 6;
    public const float MinZonotopeSpread = 0.72f;
    public const float MaxZonotopeSpread = 1.36f;
    public const float MinZonotopeWShear = -0.32f;
    public const float MaxZonotopeWShear = 0.32f;
    public const int DefaultSweepTubePathPresetIndex = 0;
    public const int DefaultSweepTubePathSegments = 28;
    public const int DefaultSweepTubeRadialSegments = 10;
    public const float DefaultSweepTubeRadius = 0.14f;
    public const float DefaultSweepTubeWWarp = 0.34f;
    public const int MinSweepTubePathSegments = 12;
    public const int MaxSweepTubePathSegments = 40;
    public const int MinSweepTubeRadialSegments = 6;
    public const int MaxSweepTubeRadialSegments = 16;
    public const float MinSweepTubeRadius = 0.05f;
    public const float MaxSweepTubeRadius = 0.24f;
    public const float MinSweepTubeWWarp = 0.16f;
    public const float MaxSweepTubeWWarp = 0.58f;
    public const int DefaultHalfspaceFamilyIndex = 0;
    public const float DefaultHalfspaceOffset = 1f;
    public const float DefaultHalfspaceSkew = 0f;
    public const float MinHalfspaceOffset = 0.85f;
    public const float MaxHalfspaceOffset = 1.2f;
    public const float MinHalfspaceSkew = -0.18f;
    public const float MaxHalfspaceSkew = 0.18f;
    public const int DefaultConvexHullPresetIndex = 2;
    public const float DefaultConvexHullSpread = 1f;
    public const float DefaultConvexHullWStretch = 1f;
    public const float MinConvexHullSpread = 0.72f;
    public const float MaxConvexHullSpread = 1.36f;
    public const float MinConvexHullWStretch = 0.72f;
    public const float MaxConvexHullWStretch = 1.36f;
    public const int DefaultCustomPolyhedralFamilyIndex = 0;
    public const float DefaultCustomPolyhedralScale = 0.82f;
    public const float DefaultCustomPolyhedralHalfLengthW = 0.95f;
    public const float MinCustomPolyhedralScale = 0.62f;
    public const float MaxCustomPolyhedralScale = 1.12f;
    public const float MinCustomPolyhedralHalfLengthW = 0.72f;
    public const float MaxCustomPolyhedralHalfLengthW = 1.28f;
    public const float DefaultCustomImportMeshPrismScale = 0.86f;
    public const float DefaultCustomImportMeshPrismHalfLengthW = 0.56f;
    public const float MinCustomImportMeshPrismScale = 0.62f;
    public const float MaxCustomImportMeshPrismScale = 1.16f;
    public const float MinCustomImportMeshPrismHalfLengthW = 0.36f;
    public const float MaxCustomImportMeshPrismHalfLengthW = 0.96f;
    public const int DefaultCustomImportMeshModeIndex = 0;
    public const int DefaultSdfFractalPresetIndex = 0;
    public const int DefaultSdfCsgPresetIndex = 0;

    /// <summary>
    /// Passes 0.5f as the second argument, so a call with only a shape type gives the same result
    /// as calling Create(shapeType, 0.5f).
    /// </summary>
    public static ShapeModel4D Create(Shape4D.Shape4DType shapeType)
    {
        return Create(shapeType, 0.5f);
    }

}
