/*
 * Declares the shared contracts and value sets used across the runtime. It defines three
 * interfaces: one for rotating in 4D, one for a shape that can be evaluated at a 4D point, and one
 * for disposable voice-to-text providers. Two serializable structs hold diagnostic breadcrumbs and
 * log records. Many enums cover license gating, effects, shape automation, input and export. The
 * shape-specific enums are in the Shape4D namespace. None of these declarations has behavior, so
 * nothing here imposes a call order or shared state.
 */
using System;
using UnityEngine;
using Shape4D;

/// <summary>
/// Gives three ways to rotate. One picks the plane by two axis indices, one passes the plane as a
/// Vector2Int with an angle, and one passes a whole Matrix4x4, whose four rows and columns can hold
/// a linear map of 4D space.
/// </summary>
public interface IRotatable4D
{
    void SetRotationPlane(int axisA, int axisB);
    void ApplyRotation(Vector2Int plane, float angle);
    void ApplyRotation(Matrix4x4 matrix);
}

/// <summary>
/// Has one member for each unordered pair of the four axes X, Y, Z and W, and 4 choose 2 gives six.
/// The implicit values run from XY = 0 to ZW = 5 in the listed order.
/// </summary>
public enum RotationPlane4D
{
    XY,
    XZ,
    XW,
    YZ,
    YW,
    ZW
}

/// <summary>
/// The values are implicit, from LocalReportOnly = 0 up to NativeStoreIntegrated = 2, so the
/// default of a field of this type is LocalReportOnly.
/// </summary>
public enum RuntimeBugReportStorefrontScope
{
    LocalReportOnly,
    LocalReportPlusGenericUploadHelper,
    NativeStoreIntegrated
}

/// <summary>
/// Keeps both a numeric seconds-since-startup value and a UTC timestamp string. The struct does not
/// enforce any string format. In a default instance the double is 0 and every string is null.
/// </summary>
[Serializable]
public struct RuntimeDiagnosticBreadcrumb
{
    public double timeSinceStartupSeconds;
    public string timestampUtc;
    public string category;
    public string message;
    public string detail;
}

/// <summary>
/// Type is a plain string rather than an enum, so this struct accepts any value for it. All four
/// fields are null in a default instance.
/// </summary>
[Serializable]
public struct RuntimeDiagnosticLogRecord
{
    public string timestampUtc;
    public string type;
    public string condition;
    public string stackTrace;
}

/// <summary>
/// DeveloperBypass is 0, so an unassigned field of this type reads as DeveloperBypass, not
/// SignedTokenRequired.
/// </summary>
public enum LicenseGateMode
{
    DeveloperBypass,
    SignedTokenRequired
}

/// <summary>
/// Dev is 0 and the default. Direct is the last member, at 4.
/// </summary>
public enum LicenseGateStorefront
{
    Dev,
    Quest,
    MetaPc,
    Steam,
    Direct
}

/// <summary>
/// Unknown is 0, so default(LicenseGateState) is Unknown until code assigns another state.
/// </summary>
public enum LicenseGateState
{
    Unknown,
    Checking,
    Verified,
    Blocked,
    DeveloperBypass,
    ReviewerDemo,
    Error
}

/// <summary>
/// Implementers supply a display name, a recommended half extent and one float for each 4D point
/// passed to Evaluate.
/// </summary>
public interface ISdfShape4D
{
    string DisplayName { get; }
    float RecommendedHalfExtent { get; }
    float Evaluate(Vector4 point);
}

/// <summary>
/// Extends IDisposable, so whoever holds a provider is responsible for calling Dispose. Poll
/// returns a VoiceTextProviderUpdate alongside the state and error properties.
/// </summary>
public interface IVoiceTextProvider : IDisposable
{
    string ProviderName { get; }
    bool IsAvailable { get; }
    bool IsListening { get; }
    string LastError { get; }
    void StartListening();
    void StopListening();
    VoiceTextProviderUpdate Poll();
}

/// <summary>
/// Auto is 0, so a field of this type that was never set selects Auto.
/// </summary>
public enum EquationScanProviderMode
{
    Auto,
    LlmVision,
    RemoteOcr,
    LocalTesseract
}

/// <summary>
/// CustomEquation is last, at 5, after the five named functions at 0 to 4.
/// </summary>
public enum GraphFunctionType
{
    SineCosine,
    Gaussian,
    Saddle,
    Ripple,
    MexicanHat,
    CustomEquation
}

/// <summary>
/// Union is 0 and the default operation.
/// </summary>
public enum SdfCsgOperation4D
{
    Union,
    Difference,
    Intersection
}

public enum ChallengeDifficulty
{
    Easy,
    Normal,
    Hard
}

/// <summary>
/// Idle is 0, so a new or default challenge state starts as Idle.
/// </summary>
public enum ChallengeState
{
    Idle,
    Playing,
    Won,
    Failed,
    Paused
}

/// <summary>
/// Off is 0, so the default is no vertex effect. The members run up to ConstellationPins = 10.
/// </summary>
public enum VertexEffectMode
{
    Off,
    Glow,
    Pulse,
    Spark,
    Halo,
    Orbit,
    BeaconBlink,
    Trail,
    CometParticles,
    Burst,
    ConstellationPins
}

/// <summary>
/// Same-named members here and in FaceColorEffectMode do not share values. SolidStrobe is 1 here
/// but 2 there, so casting through int would turn an edge SolidStrobe into face HueOrbit. Convert
/// between the two by name. SpectralFilament happens to be 17 in both.
/// </summary>
public enum EdgeColorEffectMode
{
    Off,
    SolidStrobe,
    RainbowEdges,
    Electric,
    Plasma,
    Fire,
    FlowDashes,
    NeonTube,
    EnergyBeam,
    LightningBranches,
    CometTrails,
    DottedChase,
    CircuitPulse,
    BraidedRope,
    GlassFiber,
    EmberSparks,
    PrismaticStrobe,
    SpectralFilament
}

/// <summary>
/// Off is 0 and the default. See EdgeColorEffectMode for why these values must not be cast across
/// enums.
/// </summary>
public enum FaceColorEffectMode
{
    Off,
    HueOrbit,
    SolidStrobe,
    PastelGradient,
    PrismaticWash,
    ColorRamp,
    FacePalette,
    Iridescent,
    ContourBands,
    HologramScanlines,
    Heatmap,
    LiquidMetal,
    GlassGel,
    MoireRipple,
    StarfieldShimmer,
    CellularVoronoi,
    CheckerGrid,
    SpectralFilament
}

/// <summary>
/// All is 0, so by default edges on every layer are visible.
/// </summary>
public enum EdgeVisibilityMode
{
    All,
    BackLayerOnly,
    FrontLayerOnly
}

/// <summary>
/// Lists rank-4 Coxeter diagrams: the irreducible A4, B4, D4, F4 and H4, plus the reducible product
/// A2xA2. The enum order is not the mathematical order, since D4 is last at 5.
/// </summary>
public enum CoxeterDiagram4D
{
    A4,
    B4,
    F4,
    H4,
    A2xA2,
    D4
}

/// <summary>
/// None is 0 and the default.
/// </summary>
public enum CoxeterWythoffSupportRoute4D
{
    None,
    RuntimeModelOnly,
    ExactRuntimeCellIncidence,
    ActiveNodeCoxeterIncidence,
    H4ExactIncidence,
    RegularConvexChain
}

public enum ShapeAutomationParameterGroup
{
    Transform,
    Rotation4D,
    Geometry,
    SdfSlice,
    Faces,
    Edges,
    Vertices,
    Textures,
    AdvancedGenerators
}

public enum ShapeAutomationValueKind
{
    Float,
    Bool,
    Integer,
    Enum,
    Discrete
}

public enum ShapeAutomationParameterAvailability
{
    Available,
    ShapeNotSupported,
    FutureRendererRequired
}

/// <summary>
/// The values are powers of two, so they combine with bitwise OR. For example, JsonCsv | Gltf is 5.
/// Test for one format with (value &amp; Gltf) != 0. Because None is 0, value.HasFlag(None) is true
/// for every value.
/// </summary>
[Flags]
public enum ShapeAutomationExportSupport
{
    None = 0,
    JsonCsv = 1,
    PngSequence = 2,
    Gltf = 4,
    BlenderBridge = 8,
    BakedMeshSequence = 16,
    AlembicUsd = 32
}

/// <summary>
/// Continuous is 0 and the default.
/// </summary>
public enum ShapeAutomationUpdatePolicy
{
    Continuous,
    Throttled,
    KeyframeOnly,
    OnRelease
}

/// <summary>
/// Once is 0, so a default loop mode plays once.
/// </summary>
public enum ShapeAutomationLoopMode
{
    Once,
    Loop,
    PingPong,
    Hold
}

/// <summary>
/// Linear is 0 and the default.
/// </summary>
public enum ShapeAutomationCurvePreset
{
    Linear,
    Constant,
    EaseInOut,
    Sine,
    Pulse,
    Saw,
    Triangle,
    Step,
    RandomHold
}

public enum ShapeAutomationPanelScrollTarget
{
    ParameterBrowser,
    TrackList
}

public enum ShapeAutomationCurveDragMode
{
    None,
    Key,
    SegmentCurve
}

/// <summary>
/// KeyboardMouse is 0 and the default.
/// </summary>
public enum InputPreference
{
    KeyboardMouse,
    Controller
}

/// <summary>
/// Explore is 0 and the default.
/// </summary>
public enum InteractionMode
{
    Explore,
    Manipulate,
    Dice,
    AutoRotate,
    Highlight
}

public enum InterchangeExportScope
{
    Bundle,
    MeshFormats,
    MathDataFormats,
    VectorPhysicsFormats
}

/// <summary>
/// The values run Vertex = 0 to Cell = 3, in order of increasing dimension.
/// </summary>
public enum LabelType
{
    Vertex,
    Edge,
    Face,
    Cell
}

namespace Shape4D
{
    /// <summary>
    /// Every value is implicit, with Tesseract = 0 as the default. Inserting or reordering a member
    /// shifts the value of every member after it. Related members are not contiguous. SdfNoiseSlice
    /// and the later Sdf entries sit far from SdfSphereSlice to SdfHyperplaneSlice, so a numeric
    /// range check over that block misses them.
    /// </summary>
    public enum Shape4DType
    {
        Tesseract,
        TwistorField,
        HopfFibration,
        CliffordTorus,
        KleinBottle,
        Sphere4D,
        FiveCell,
        RectifiedFiveCell,
        TruncatedFiveCell,
        BitruncatedFiveCell,
        RuncinatedFiveCell,
        CantellatedFiveCell,
        RuncitruncatedFiveCell,
        CantitruncatedFiveCell,
        OmnitruncatedFiveCell,
        SixteenCell,
        Cone4D,
        Duocylinder,
        Custom,
        Torisphere,
        SuperDuocylinder,
        HopfTorusFamily,
        Spherinder,
        TwistedTorus4D,
        BraidedDuocylinder,
        TwentyFourCell,
        HundredTwentyCell,
        SixHundredCell,
        GrandAntiprism,
        TruncatedTesseract,
        TruncatedTesseractTriangleShell,
        TruncatedTesseractOctagonShell,
        Duoprism3x3,
        Duoprism3x5,
        Duoprism4x6,
        Duoprism4x4,
        Duoprism5x5,
        Duoprism5x8,
        Duoprism6x8,
        Duoprism7x9,
        Duoprism8x8,
        DuoprismCustom,
        Hyperrectangle4D,
        Ellipsoid4D,
        Superellipsoid4D,
        Ball4D,
        TetrahedralPrism,
        OctahedralPrism,
        DodecahedralPrism,
        IcosahedralPrism,
        TriangularPrismPrism,
        PentagonalPrismPrism,
        PentagonalAntiprismPrism,
        HeptagonalAntiprismPrism,
        TetrahedralCone,
        IcosahedralCone,
        TetrahedralBipyramid,
        DodecahedralBipyramid,
        CustomPolyhedralPrism4D,
        CustomPolyhedralCone4D,
        CustomPolyhedralSuspension4D,
        TesseracticHoneycombChunk,
        SixteenCellHoneycombPreview,
        TwentyFourCellHoneycombPreview,
        HoneycombLocalWindow4D,
        HoneycombLocalWindowSlice4D,
        SdfSphereSlice,
        SdfEllipsoidSlice,
        SdfBoxSlice,
        SdfDuocylinderSlice,
        SdfConeSlice,
        SdfTorusProductSlice,
        SdfHyperplaneSlice,
        Tiger,
        ThreeTorus,
        MoebiusTube,
        WelsatecSurface,
        SpunTrefoil,
        Cubinder,
        CubicPrism,
        TruncatedTetrahedralPrism,
        CuboctahedralPrism,
        TruncatedCubicalPrism,
        TruncatedOctahedralPrism,
        RhombicuboctahedralPrism,
        TruncatedCuboctahedralPrism,
        IcosidodecahedralPrism,
        TruncatedDodecahedralPrism,
        TruncatedIcosahedralPrism,
        RhombicosidodecahedralPrism,
        TruncatedIcosidodecahedralPrism,
        SnubCubicalPrism,
        SnubDodecahedralPrism,
        HexagonalPrismPrism,
        OctagonalPrismPrism,
        TriangularAntiprismPrism,
        HexagonalAntiprismPrism,
        OctagonalAntiprismPrism,
        SdfNoiseSlice,
        TruncatedSixteenCell,
        RectifiedTesseract,
        RectifiedTesseractTriangleShell,
        RectifiedTesseractSquareShell,
        BitruncatedTesseract,
        BitruncatedTesseractTriangleShell,
        BitruncatedTesseractSquareShell,
        BitruncatedTesseractHexagonShell,
        RuncinatedTesseract,
        RuncinatedTesseractTriangleShell,
        RuncinatedTesseractSquareShell,
        CantellatedTesseract,
        CantellatedTesseractTriangleShell,
        CantellatedTesseractSquareShell,
        RuncitruncatedSixteenCell,
        RuncitruncatedTesseract,
        RuncitruncatedTesseractTriangleShell,
        RuncitruncatedTesseractSquareShell,
        RuncitruncatedTesseractOctagonShell,
        CantitruncatedTesseract,
        CantitruncatedTesseractTriangleShell,
        CantitruncatedTesseractSquareShell,
        CantitruncatedTesseractHexagonShell,
        CantitruncatedTesseractOctagonShell,
        OmnitruncatedTesseract,
        OmnitruncatedTesseractSquareShell,
        OmnitruncatedTesseractHexagonShell,
        OmnitruncatedTesseractOctagonShell,
        RectifiedTwentyFourCell,
        BitruncatedTwentyFourCell,
        RuncinatedTwentyFourCell,
        CantellatedTwentyFourCell,
        TruncatedTwentyFourCell,
        RuncitruncatedTwentyFourCell,
        CantitruncatedTwentyFourCell,
        OmnitruncatedTwentyFourCell,
        SnubTwentyFourCell,
        RectifiedSixHundredCell,
        TruncatedSixHundredCell,
        RectifiedHundredTwentyCell,
        CantellatedSixHundredCell,
        BitruncatedHundredTwentyCell,
        CantitruncatedSixHundredCell,
        RuncinatedHundredTwentyCell,
        CantellatedHundredTwentyCell,
        RuncitruncatedSixHundredCell,
        TruncatedHundredTwentyCell,
        RuncitruncatedHundredTwentyCell,
        CantitruncatedHundredTwentyCell,
        OmnitruncatedHundredTwentyCell,
        IcosahedralHundredTwentyCell,
        SmallStellatedHundredTwentyCell,
        GreatHundredTwentyCell,
        GrandHundredTwentyCell,
        GreatStellatedHundredTwentyCell,
        GrandStellatedHundredTwentyCell,
        GreatGrandHundredTwentyCell,
        GreatIcosahedralHundredTwentyCell,
        GrandSixHundredCell,
        GreatGrandStellatedHundredTwentyCell,
        SdfQuaternionJuliaSlice,
        SdfQuaternionMandelbrotSlice,
        SdfCsgUnionSlice,
        SdfCsgDifferenceSlice,
        SdfCsgBlendSlice,
        Zonotope4D,
        SweepTube4D,
        D4VoronoiCell,
        D4DelaunayCell,
        SdfHalfspaceSlice,
        SdfCsgIntersectionSlice,
        ConvexHull4D,
        HalfspaceIntersection4D,
        CoxeterWythoffCustom,
        CoxeterWythoffGeneralChainPreview,
        CoxeterWythoffGeneralBranchPreview,
        CoxeterWythoffGeneralChainSlicePreview,
        CoxeterWythoffCustomSlice4D,
        PolytopeSlice4D,
        CoxeterWythoffGeneralBranchSlicePreview,
        TorusKnot23,
        TorusKnot25,
        TorusKnot27,
        TorusKnot34
    }

    /// <summary>
    /// Starter is 0 and the default category.
    /// </summary>
    public enum ShapeCatalogCategory
    {
        Starter,
        Polytopes,
        TesseractShells,
        RegularStars,
        Prismatic,
        Procedural,
        Honeycombs,
        ImplicitSdf,
        FractalSlices,
        CurvedSolids,
        ContinuousToroidal,
        Topology,
        CurvedExotic,
        Custom
    }

    /// <summary>
    /// RUNTIME is 0, so a default status reads as RUNTIME.
    /// </summary>
    public enum ShapeCatalogTruthStatus4D
    {
        RUNTIME,
        BOUNDED,
        PREVIEW,
        BACKLOG
    }

    /// <summary>
    /// Unsupported is 0, so an unassigned route reads as Unsupported.
    /// </summary>
    public enum ShapeGeometryRoute4D
    {
        Unsupported,
        DirectShapeModel,
        GameObjectGenerator,
        CustomImport
    }

    /// <summary>
    /// The values are single bits 1, 2 and 4, so a family can hold several at once. For example,
    /// RegularConvex | RegularStar is 3. None (0) means no family is set.
    /// </summary>
    [Flags]
    public enum CoxeterTopologyFamily4D
    {
        None = 0,
        RegularConvex = 1,
        RegularStar = 1 << 1,
        UniformNonPrismatic = 1 << 2
    }

    /// <summary>
    /// Tesseractic is 0 and the default lattice.
    /// </summary>
    public enum HoneycombLattice4D
    {
        Tesseractic,
        SixteenCell,
        TwentyFourCell
    }

    /// <summary>
    /// Euclidean4D is 0 and the default.
    /// </summary>
    public enum GeometrySpaceType
    {
        Euclidean4D,
        Hyperbolic3D_Poincare,
        Hyperbolic3D_Klein
    }

    /// <summary>
    /// RuntimeGenerated is 0 and the default.
    /// </summary>
    public enum CoxeterImplementationStatus4D
    {
        RuntimeGenerated,
        RuntimeApproximation,
        BacklogRequiresStaticTopology
    }
}

/// <summary>
/// X is 0 and the default. This enum has three members, unlike the six 4D planes in
/// RotationPlane4D.
/// </summary>
public enum SpatialRotationAxis
{
    X,
    Y,
    Z
}
