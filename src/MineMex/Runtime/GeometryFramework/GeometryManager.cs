/*
 * Pushes auto-rotation state onto a 4D shape's scene hierarchy and holds the inspector settings,
 * per-shape profiles and bookkeeping that the partial class GeometryManager shares.
 * ApplyAutoRotationState works out three values from the request, the shape's temporary pause and
 * its ShapeDialProfile: whether rotation runs, whether flow motion runs, and a speed scale. It
 * then writes them to the shape's Rotatable4DController rotator and to every rotator and generator
 * component under the root. The base-speed dictionaries record each generator's speed the first
 * time it is seen, and every later call scales from that recorded value. The nested classes carry
 * per-shape dial settings, undo snapshots, wander timing and persisted ambient layout data.
 */
using System.Collections.Generic;
using UnityEngine;
using Shape4D;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Does nothing for a null root. The requested state in enabled is overridden to off while the
    /// shape is temporarily paused. When speedOverride is given it replaces the profile speed, so a
    /// caller can change speed without editing the profile.
    /// </summary>
    private void ApplyAutoRotationState(GameObject shapeRoot, ShapeDialProfile profile, bool enabled, float? speedOverride = null)
    {
        if (shapeRoot == null)
        {
            return;
        }

        // A temporary pause wins over enabled, so a paused shape stops without losing its enabled
        // flag, and a later call with the same arguments starts it again.
        bool rotationActive = enabled && !IsShapeAutoRotationTemporarilyPaused(shapeRoot);
        // Flow motion never runs without rotation. When a profile exists, only its two flags count
        // and the manager-wide psychedelic fields are ignored, so one shape can differ from the
        // global setting.
        bool flowActive = rotationActive && (profile != null
            ? profile.psychedelicModeEnabled || profile.edgePsychedelicModeEnabled
            : psychedelicMode || edgePsychedelicMode);
        // Every path lands in 0 to 4. An override of 5 gives 4, a profile speed of -1 gives 0, and
        // no override and no profile gives 1, which leaves base speeds unchanged.
        float speedScale = speedOverride.HasValue
            ? Mathf.Clamp(speedOverride.Value, 0f, 4f)
            : profile != null ? Mathf.Clamp(profile.autoRotateSpeed, 0f, 4f) : 1f;

        Rotatable4DController controller;
        // The primary shape uses the controller the manager already holds, and any other root is
        // looked up. Comparing GameObjects keeps a wrapper that only contains the primary from
        // matching.
        if (primaryRotatable != null && shapeRoot == primaryRotatable.gameObject)
        {
            controller = primaryRotationController;
        }
        else
        {
            controller = ResolveExternalRotationController(shapeRoot);
        }

        if (controller != null)
        {
            TesseractRotator controllerRotator = controller.GetComponent<TesseractRotator>();
            // A TesseractRotator is added when missing, so the controller always has a component
            // that can receive the plane, flag and speed below.
            if (controllerRotator == null)
            {
                controllerRotator = controller.gameObject.AddComponent<TesseractRotator>();
            }

            controllerRotator.controller = controller;
            controllerRotator.geometryManager = this;
            // Plane order: with a profile and wander on, the sanitized wander plane is used. With
            // a profile and wander off, the profile's xrW plane is used. With no profile, YW is
            // used.
            RotationPlane4D controllerPlane = profile != null && profile.autoRotateWanderEnabled
                ? SanitizeRotationPlane(profile.autoRotateWanderPlane)
                : profile != null ? profile.xrWRotationPlane : RotationPlane4D.YW;
            controllerRotator.autoRotatePlane = RotationPlaneInput.ToAxes(controllerPlane);
            controllerRotator.autoRotate = rotationActive;
            controllerRotator.autoRotateSpeed = speedScale;
        }

        // includeInactive is true, so rotators on disabled children get the same state and match
        // when they are shown again. The controller's rotator, if it sits under this root, is
        // written a second time here.
        foreach (TesseractRotator rotator in shapeRoot.GetComponentsInChildren<TesseractRotator>(true))
        {
            if (rotator == null)
            {
                continue;
            }

            rotator.geometryManager = this;
            rotator.autoRotate = rotationActive;
            rotator.autoRotateSpeed = speedScale;
            // Without a profile, child rotators keep whatever plane they already had. Only the
            // controller's rotator above falls back to YW.
            if (profile != null)
            {
                RotationPlane4D plane = profile.autoRotateWanderEnabled
                    ? SanitizeRotationPlane(profile.autoRotateWanderPlane)
                    : profile.xrWRotationPlane;
                rotator.autoRotatePlane = RotationPlaneInput.ToAxes(plane);
            }
        }

        foreach (TwistorGenerator twistor in shapeRoot.GetComponentsInChildren<TwistorGenerator>(true))
        {
            if (twistor == null)
            {
                continue;
            }

            // The first speed seen is clamped to zero or more and cached. Later calls scale from
            // it, so changes never compound. For a base of 2: scale 1.5 gives 3, and a later scale
            // of 0.5 gives 1, not 1.5.
            if (!baseTwistorRotationSpeeds.ContainsKey(twistor))
            {
                baseTwistorRotationSpeeds[twistor] = Mathf.Max(0f, twistor.rotationSpeed);
            }

            twistor.rotationSpeed = baseTwistorRotationSpeeds[twistor] * speedScale;
            // With a scale of 0, rotationSpeed becomes 0 while enableRotation can still be true,
            // so the shape stands still without being switched off.
            twistor.enableRotation = rotationActive;
            twistor.enableFlowMotion = flowActive;
        }

        // Same cache-then-scale pattern as the twistor loop, using the Hopf rotation-speed
        // dictionary.
        foreach (HopfFibrationGenerator hopf in shapeRoot.GetComponentsInChildren<HopfFibrationGenerator>(true))
        {
            if (hopf == null)
            {
                continue;
            }

            if (!baseHopfRotationSpeeds.ContainsKey(hopf))
            {
                baseHopfRotationSpeeds[hopf] = Mathf.Max(0f, hopf.rotationSpeed);
            }

            hopf.rotationSpeed = baseHopfRotationSpeeds[hopf] * speedScale;
            hopf.enableRotation = rotationActive;
            hopf.enableFlowMotion = flowActive;
        }

        // Same pattern for Clifford tori. The cached base is what later scale changes multiply.
        foreach (CliffordTorusGenerator torus in shapeRoot.GetComponentsInChildren<CliffordTorusGenerator>(true))
        {
            if (torus == null)
            {
                continue;
            }

            if (!baseTorusRotationSpeeds.ContainsKey(torus))
            {
                baseTorusRotationSpeeds[torus] = Mathf.Max(0f, torus.rotationSpeed);
            }

            torus.rotationSpeed = baseTorusRotationSpeeds[torus] * speedScale;
            torus.enableRotation = rotationActive;
            torus.enableFlowMotion = flowActive;
        }

        // Same pattern for Klein bottles, but this component's on/off flag is named rotate, not
        // enableRotation.
        foreach (KleinBottleGenerator klein in shapeRoot.GetComponentsInChildren<KleinBottleGenerator>(true))
        {
            if (klein == null)
            {
                continue;
            }

            if (!baseKleinRotationSpeeds.ContainsKey(klein))
            {
                baseKleinRotationSpeeds[klein] = Mathf.Max(0f, klein.rotationSpeed);
            }

            klein.rotationSpeed = baseKleinRotationSpeeds[klein] * speedScale;
            klein.rotate = rotationActive;
            klein.enableFlowMotion = flowActive;
        }

        // Hyperbolic managers get a scaled speed and an on/off flag through animateRotation. They
        // have no flow-motion flag, so flowActive does not reach them.
        foreach (HyperbolicManager hyperbolic in shapeRoot.GetComponentsInChildren<HyperbolicManager>(true))
        {
            if (hyperbolic == null)
            {
                continue;
            }

            if (!baseHyperbolicRotationSpeeds.ContainsKey(hyperbolic))
            {
                baseHyperbolicRotationSpeeds[hyperbolic] = Mathf.Max(0f, hyperbolic.rotationSpeed);
            }

            hyperbolic.rotationSpeed = baseHyperbolicRotationSpeeds[hyperbolic] * speedScale;
            hyperbolic.animateRotation = rotationActive;
        }
    }

    /// <summary>
    /// Inspector slider range 0.1 to 3. The value can never reach zero.
    /// </summary>
    [Range(0.1f, 3f)] public float hyperbolicCurvature = 1f;

    [Header("Behavior")]
    public bool loadOnStart = true;
    public bool ignoreUnlocks = true;
    public bool multiShapeMode = true;
    [Header("Runtime Undo")]
    [Min(1)] public int maxRuntimeUndoStates = 24;
    /// <summary>
    /// At least one pinned ambient shape is allowed.
    /// </summary>
    [Min(1)] public int maxAmbientPinnedShapes = 64;

    [Header("Selection & Deletion")]
    public bool allowDeletingPrimaryShape = true;
    public bool enableSelectionHotkeys = true;
    public KeyCode selectPreviousShapeKey = KeyCode.PageUp;
    public KeyCode selectNextShapeKey = KeyCode.PageDown;
    public KeyCode deleteCurrentShapeKey = KeyCode.Backspace;
    public KeyCode deleteAllShapesKey = KeyCode.Delete;
    /// <summary>
    /// When true, shift held with the delete-current key also clears all shapes.
    /// </summary>
    public bool shiftDeleteAlsoClearsAll = true;

    public bool facesVisible = true;
    public bool psychedelicMode = true;

    [Header("Size Controls")]
    public float shapeScale = 1f;              // Overall size of the shape
    public float vertexSizeMultiplier = 1f;    // Size of vertex spheres
    public float edgeThicknessMultiplier = 1f; // Thickness of edges
    public float colorCycleSpeedMultiplier = 1f; // Speed of color cycling

    [Header("Duocylinder Continuity")]
    [Range(0f, 1f)] public float duocylinderSurfaceContinuity = 0.72f;
    [Range(0f, 1f)] public float duocylinderColorContinuity = 0.20f;
    [Range(0f, 1f)] public float duocylinderCenterSubdivisionThreshold = 0.28f;
    /// <summary>
    /// Minimum and maximum segment counts, given as pairs for the plain and super duocylinder. The
    /// inspector does not enforce min at or below max.
    /// </summary>
    public int duocylinderMinSegments = 8;
    public int duocylinderMaxSegments = 32;
    public int superDuocylinderMinSegments = 10;
    public int superDuocylinderMaxSegments = 36;

    [Header("Parametric Duoprism")]
    [Range(3, 24)] public int defaultDuoprismSidesA = 5;
    [Range(3, 24)] public int defaultDuoprismSidesB = 7;

    [Header("Finite Coxeter/Wythoff Controls")]
    [Range(0, 16)] public int defaultCoxeterPresetIndex = 1;
    /// <summary>
    /// Values 1 to 15 cover every non-empty combination of four bits, one bit for each of nodes 0
    /// to 3 named in the M fields. The default 3 sets bits 0 and 1.
    /// </summary>
    [Range(1, 15)] public int defaultCustomCoxeterActiveNodeMask = 3;
    /// <summary>
    /// Six branch orders, one for each pair of the four nodes, each at least 2.
    /// </summary>
    [Range(2, 48)] public int defaultCoxeterM01 = 3;
    [Range(2, 48)] public int defaultCoxeterM02 = 2;
    [Range(2, 48)] public int defaultCoxeterM03 = 2;
    [Range(2, 48)] public int defaultCoxeterM12 = 3;
    [Range(2, 48)] public int defaultCoxeterM13 = 2;
    [Range(2, 48)] public int defaultCoxeterM23 = 4;
    /// <summary>
    /// The general variant keeps only the three neighbouring-pair orders 01, 12 and 23.
    /// </summary>
    [Range(2, 48)] public int defaultGeneralCoxeterM01 = 3;
    [Range(2, 48)] public int defaultGeneralCoxeterM12 = 3;
    [Range(2, 48)] public int defaultGeneralCoxeterM23 = 4;

    [Header("Zonotope Controls")]
    [Range(4, 6)] public int defaultZonotopeGeneratorCount = 4;
    [Range(0.72f, 1.36f)] public float defaultZonotopeSpread = 1f;
    [Range(12, 40)] public int defaultSweepTubePathSegments = 28;
    [Range(6, 16)] public int defaultSweepTubeRadialSegments = 10;
    [Range(0.05f, 0.24f)] public float defaultSweepTubeRadius = 0.14f;
    [Range(0.16f, 0.58f)] public float defaultSweepTubeWWarp = 0.34f;

    [Range(0.85f, 1.20f)] public float defaultHalfspaceOffset = 1f;

    [Header("Convex Hull Controls")]
    public int defaultConvexHullPresetIndex = 2;
    [Range(0.72f, 1.36f)] public float defaultConvexHullSpread = 1f;
    [Range(0.72f, 1.36f)] public float defaultConvexHullWStretch = 1f;

    /// <summary>
    /// Custom polyhedral and imported-mesh prism defaults, scale and W half-length, each with a
    /// narrow inspector range.
    /// </summary>
    [Range(0.62f, 1.12f)] public float defaultCustomPolyhedralScale = 0.82f;
    [Range(0.72f, 1.28f)] public float defaultCustomPolyhedralHalfLengthW = 0.95f;
    [Range(0.62f, 1.16f)] public float defaultCustomImportMeshPrismScale = 0.86f;
    [Range(0.36f, 0.96f)] public float defaultCustomImportMeshPrismHalfLengthW = 0.56f;

    [Header("Honeycomb Preview Controls")]
    [Range(1, 3)] public int defaultHoneycombExtent = 1;
    [Range(0.45f, 5f)] public float defaultHoneycombSpacing = 1f;

    /// <summary>
    /// SDF defaults: slice thickness, grid resolution, fractal iterations, bailout and CSG blend,
    /// each bounded for the inspector.
    /// </summary>
    [Range(0.035f, 0.36f)] public float sdfSliceThickness = 0.12f;
    [Range(6, 20)] public int sdfGridResolution = 12;
    [Range(1, 32)] public int sdfFractalIterations = 10;
    [Range(0.5f, 16f)] public float sdfFractalBailout = 4f;
    [Range(0f, 0.5f)] public float sdfCsgBlend = 0.18f;

    [Header("Polytope Slice Controls")]
    [Range(0, 56)] public int defaultPolytopeSliceSourceIndex = 3;

    [Header("Multi-Shape Placement")]
    public bool autoPlaceInMultiShapeMode = true;
    [Range(0.55f, 0.9f)] public float singleShapeMenuClearViewportX = 0.70f;
    [Range(0.35f, 0.65f)] public float singleShapeMenuClearViewportY = 0.58f;
    [Range(1.5f, 16f)] public float singleShapeMenuClearDistance = 14f;
    public bool viewerRelativeMultiShapePlacement = true;
    public float multiShapePlacementSpacing = 2.25f;
    public float multiShapePlacementRingDepthSpacing = 0.42f;
    /// <summary>
    /// placementsPerRing and maxMultiShapeInstances have no Range attribute, so zero or negative
    /// values are not blocked by the inspector.
    /// </summary>
    public int placementsPerRing = 8;
    [Range(45f, 170f)] public float multiShapePlacementArcDegrees = 124f;
    [Range(0f, 70f)] public float multiShapePlacementCenterClearDegrees = 32f;
    public int maxMultiShapeInstances = 24;
    public bool proceduralUseBatchedLines = true;
    public float proceduralScale = 1f;

    [Header("Edge Rendering Performance")]
    [Min(64)] public int maxLineRendererEdgesForLowImpactThickness = 128;
    [Range(0.01f, 0.5f)] public float lowImpactThicknessDelta = 0.12f;
    [Min(64)] public int maxLineRendererEdgesForPreciseThickness = 720;

    [Header("Topological/Fiber Defaults")]
    public bool disableTopologicalAutoRotationByDefault = true;
    public Color defaultTopologicalLineColor = new Color(0.7f, 0.9f, 1f, 0.95f);
    public Color defaultTopologicalSurfaceColor = new Color(0.66f, 0.02f, 1f, 0.72f);
    [Header("Runtime Performance")]
    [Range(0f, 0.2f)] public float edgeColorEffectRefreshIntervalSeconds = 0.04f;
    [Min(8)] public int maxActualRuntimeEdgeEffectSourceEdges = 96;
    [Min(8)] public int maxRuntimeEdgeEffectOverlayEdges = 96;
    [Range(0.4f, 3f)] public float runtimeEdgeEffectOverlayWidthMultiplier = 1.25f;
    [Header("Grab Collider Performance")]
    public bool disableHiddenVertexGrabColliders = true;
    public bool disableDenseVertexGrabColliders = true;
    [Min(16)] public int maxInteractiveVertexGrabColliders = 192;
    [Header("Labels")]
    public bool showVertexLabelsForAllShapes = true;
    public int maxVertexLabelsPerShape = 64;

    /// <summary>
    /// One entry per shape wrapper GameObject. wrapperShapeTypes records the type of each.
    /// </summary>
    private readonly List<GameObject> shapeWrappers = new List<GameObject>();
    /// <summary>
    /// Baseline caches keyed by transform, renderer, material, collider or component. They hold the
    /// original value so a multiplier can be applied again from the baseline without compounding.
    /// </summary>
    private readonly Dictionary<Transform, Vector3> baseVertexScales = new Dictionary<Transform, Vector3>();
    private readonly Dictionary<LineRenderer, float> baseLineWidths = new Dictionary<LineRenderer, float>();
    private readonly Dictionary<Material, Color> baseEdgeMaterialColors = new Dictionary<Material, Color>();
    private readonly Dictionary<Material, Color> baseSurfaceMaterialColors = new Dictionary<Material, Color>();
    private readonly Dictionary<GameObject, EdgeEffectOverlayState> edgeEffectOverlayStates = new Dictionary<GameObject, EdgeEffectOverlayState>();
    private readonly Dictionary<Collider, bool> baseColliderEnabledStates = new Dictionary<Collider, bool>();
    private readonly Dictionary<Rotatable4DObject, float> basePsychedelicCycleSpeeds = new Dictionary<Rotatable4DObject, float>();
    private readonly Dictionary<TwistorGenerator, float> baseTwistorColorCycleSpeeds = new Dictionary<TwistorGenerator, float>();
    private readonly Dictionary<HopfFibrationGenerator, float> baseHopfFlowSpeeds = new Dictionary<HopfFibrationGenerator, float>();
    private readonly Dictionary<CliffordTorusGenerator, float> baseTorusFlowSpeeds = new Dictionary<CliffordTorusGenerator, float>();
    private readonly Dictionary<KleinBottleGenerator, float> baseKleinFlowSpeeds = new Dictionary<KleinBottleGenerator, float>();
    /// <summary>
    /// The five rotation-speed caches used by ApplyAutoRotationState. Entries are added there but
    /// never removed, and a destroyed component's key stays until cleared elsewhere.
    /// </summary>
    private readonly Dictionary<TwistorGenerator, float> baseTwistorRotationSpeeds = new Dictionary<TwistorGenerator, float>();
    private readonly Dictionary<HopfFibrationGenerator, float> baseHopfRotationSpeeds = new Dictionary<HopfFibrationGenerator, float>();
    private readonly Dictionary<CliffordTorusGenerator, float> baseTorusRotationSpeeds = new Dictionary<CliffordTorusGenerator, float>();
    private readonly Dictionary<HyperbolicManager, float> baseHyperbolicRotationSpeeds = new Dictionary<HyperbolicManager, float>();
    private readonly Dictionary<KleinBottleGenerator, float> baseKleinRotationSpeeds = new Dictionary<KleinBottleGenerator, float>();
    /// <summary>
    /// Default profiles are keyed by shape type, while runtime profiles are keyed by the shape's
    /// root GameObject, so two shapes of the same type can hold different settings.
    /// </summary>
    private readonly Dictionary<Shape4D.Shape4DType, ShapeDialProfile> defaultShapeDialProfiles = new Dictionary<Shape4D.Shape4DType, ShapeDialProfile>();
    private readonly Dictionary<GameObject, ShapeDialProfile> runtimeShapeProfiles = new Dictionary<GameObject, ShapeDialProfile>();
    private readonly Dictionary<GameObject, Shape4D.Shape4DType> wrapperShapeTypes = new Dictionary<GameObject, Shape4D.Shape4DType>();
    /// <summary>
    /// Runtime ids are handed out from nextRuntimeShapeId below. Selection, solo and undo state
    /// refer to shapes by these ids rather than by GameObject.
    /// </summary>
    private readonly Dictionary<GameObject, int> runtimeShapeIds = new Dictionary<GameObject, int>();
    private readonly Dictionary<GameObject, int> temporaryAutoRotatePauseCounts = new Dictionary<GameObject, int>();
    private readonly HashSet<GameObject> manualAutoRotateHoldRoots = new HashSet<GameObject>();
    /// <summary>
    /// Keyed by runtime id, with a float time per shape.
    /// </summary>
    private readonly Dictionary<int, float> automationManualMotionHoldUntil = new Dictionary<int, float>();
    private readonly List<int> staleAutomationManualMotionRuntimeIds = new List<int>();
    private readonly Dictionary<GameObject, AutoRotateWanderState> autoRotateWanderStates = new Dictionary<GameObject, AutoRotateWanderState>();
    /// <summary>
    /// The selection is a list, so it keeps order. The solo set holds runtime ids.
    /// </summary>
    private readonly List<GameObject> selectedShapeRoots = new List<GameObject>();
    private readonly HashSet<int> soloShapeRuntimeIds = new HashSet<int>();
    private readonly HashSet<string> publishedLineRenderDowngradeMessages = new HashSet<string>();
    /// <summary>
    /// Undo snapshots of the whole layout, newest on top. Their count is bounded by
    /// maxRuntimeUndoStates.
    /// </summary>
    private readonly Stack<ShapeLayoutUndoState> runtimeUndoStates = new Stack<ShapeLayoutUndoState>();
    private string customShapeSourceLabel = string.Empty;

    private int currentDimension = 4;
    /// <summary>
    /// Ids start at 1. ShapeLayoutUndoState also stores this counter, so undo can restore it along
    /// with the shapes.
    /// </summary>
    private int nextRuntimeShapeId = 1;
    /// <summary>
    /// Private defaults mirroring the inspector and profile starting values. The color values are
    /// hue, grayscale, value and alpha fractions.
    /// </summary>
    private float defaultShapeScale = 1f;
    private float defaultVertexSizeMultiplier = 1f;
    private float defaultEdgeThicknessMultiplier = 1f;
    private float defaultColorCycleSpeedMultiplier = 1f;
    private float defaultDuocylinderSurfaceContinuity = 0.72f;
    private float defaultDuocylinderColorContinuity = 0.20f;
    private float defaultSdfSliceThickness = 0.12f;
    private int defaultSdfGridResolution = 12;
    private int defaultSdfFractalIterations = 10;
    private float defaultSdfFractalBailout = 4f;
    private float defaultSdfCsgBlend = 0.18f;
    private float defaultVertexHue = 0.08f;
    private float defaultVertexGrayscale = 0.04f;
    private float defaultVertexValue = 1f;
    private float defaultEdgeHue = 0.58f;
    private float defaultEdgeGrayscale = 0.08f;
    private float defaultEdgeValue = 1f;
    private float defaultFaceHue = 0.73f;
    private float defaultFaceGrayscale = 0.18f;
    private float defaultFaceValue = 0.88f;
    private float defaultFaceAlpha = 0.72f;
    private float defaultLabelHue = 0.12f;
    private float defaultLabelGrayscale = 0.9f;
    private bool defaultFacesVisible = true;
    private bool defaultLabelsVisible = true;
    private bool defaultPsychedelicModeEnabled = true;
    /// <summary>
    /// -1 is outside any valid segment or step count, so these start as "nothing applied yet".
    /// </summary>
    private int appliedDuocylinderSegments = -1;
    private int appliedSuperDuocylinderSegments = -1;
    private int appliedSphereChiSteps = -1;
    private int appliedSphereThetaSteps = -1;
    private int appliedSpherePhiSteps = -1;
    private int appliedTorisphereRingSegments = -1;
    private int appliedTorisphereSegmentsA = -1;
    private int appliedTorisphereSegmentsB = -1;
    private int appliedHopfFamilySteps = -1;
    private int appliedHopfFamilyUSegments = -1;
    private int appliedHopfFamilyVSegments = -1;
    private int appliedSpherinderHeightSteps = -1;
    private int appliedSpherinderLatitudeSteps = -1;
    private int appliedSpherinderLongitudeSteps = -1;
    private int appliedTwistedTorusMajorSegments = -1;
    private int appliedTwistedTorusMinorSegments = -1;
    /// <summary>
    /// Starts at -10 seconds and frame -1, both before any real time or frame count the engine
    /// reports.
    /// </summary>
    private float lastAdditiveShapeLoadAt = -10f;
    private int lastAdditiveShapeLoadFrame = -1;

    /// <summary>
    /// Stored as an axis-index pair rather than a RotationPlane4D value.
    /// </summary>
    private static readonly Vector2Int DefaultSelectedAutoRotatePlane = new Vector2Int(1, 3);
    /// <summary>
    /// Six entries, each pair of the four axes exactly once.
    /// </summary>
    private static readonly RotationPlane4D[] AutoRotateWanderPlanes =
    {
        RotationPlane4D.XY,
        RotationPlane4D.XZ,
        RotationPlane4D.XW,
        RotationPlane4D.YZ,
        RotationPlane4D.YW,
        RotationPlane4D.ZW
    };

    [System.Serializable]
    private class ShapeDialProfile
    {
        /// <summary>
        /// Per-shape copy of every dial. Its defaults match the manager's private defaults, and it
        /// is Serializable, so it can be stored with the layout.
        /// </summary>
        public VertexEffectMode vertexEffectMode;
        public int faceRampActiveStopIndex;
        public int facePaletteActiveFaceIndex;
        public float sdfSliceW;
        public int sdfFractalPresetIndex;
        public int sdfCsgPresetIndex;
        public CoxeterDiagram4D coxeterDiagram;
        public float zonotopeWShear;
        public int sweepTubePathPresetIndex;
        public int halfspaceFamilyIndex;
        public float halfspaceSkew;
        public int customPolyhedralFamilyIndex;
        public int customImportMeshModeIndex;
        public HoneycombLattice4D honeycombLattice;
        public int honeycombNeighborhoodPresetIndex;
        public int honeycombOriginPresetIndex;
        public int honeycombOriginX;
        public int honeycombOriginY;
        public int honeycombOriginZ;
        public int honeycombOriginW;
        public int honeycombSlicePresetIndex;
        public bool smoothContinuousSurfaceEnabled;
        public bool smoothShellSurfaceEnabled;
        public float shapeScale = 1f;
        public float vertexSizeMultiplier = 1f;
        public float edgeThicknessMultiplier = 1f;
        public float vertexHue = 0.08f;
        public float vertexGrayscale = 0.04f;
        public float vertexValue = 1f;
        public float vertexAlpha = 1f;
        public float vertexTrailLifetimeSeconds = 0.24f;
        public float edgeHue = 0.58f;
        public float edgeGrayscale = 0.08f;
        public float edgeValue = 1f;
        public float faceHue = 0.73f;
        public float faceGrayscale = 0.18f;
        public float faceValue = 0.88f;
        public float faceAlpha = 0.72f;
        public int faceRampStopCount = 1;
        /// <summary>
        /// The ramp and palette lists sit beside their stop and color counts of 1. faceRampColor0
        /// to faceRampColor4 hold five fixed ramp colors.
        /// </summary>
        public List<Color> faceRampColors = new List<Color>();
        public Color faceRampColor0 = new Color(1f, 0.12f, 0.42f, 0.88f);
        public Color faceRampColor1 = new Color(0.05f, 0.92f, 1f, 0.88f);
        public Color faceRampColor2 = new Color(1f, 0.95f, 0.08f, 0.88f);
        public Color faceRampColor3 = new Color(0.5f, 0.12f, 1f, 0.88f);
        public Color faceRampColor4 = new Color(0.08f, 1f, 0.38f, 0.88f);
        public int facePaletteColorCount = 1;
        public List<Color> facePaletteColors = new List<Color>();
        public float labelHue = 0.12f;
        public float labelGrayscale = 0.9f;
        public float colorCycleSpeedMultiplier = 1f;
        public float duocylinderSurfaceContinuity = 0.72f;
        public float duocylinderColorContinuity = 0.20f;
        public float sdfSliceThickness = 0.12f;
        public int sdfGridResolution = 12;
        public int sdfFractalIterations = 10;
        public float sdfFractalBailout = 4f;
        public float sdfCsgBlend = 0.18f;
        public int polytopeSliceSourceIndex = 3;
        public int coxeterActiveNodeMask = 3;
        public int coxeterPresetIndex = 1;
        public int coxeterM01 = 3;
        public int coxeterM02 = 2;
        public int coxeterM03 = 2;
        public int coxeterM12 = 3;
        public int coxeterM13 = 2;
        public int coxeterM23 = 4;
        public int generalCoxeterM01 = 3;
        public int generalCoxeterM12 = 3;
        public int generalCoxeterM23 = 4;
        public int duoprismSidesA = 5;
        public int duoprismSidesB = 7;
        public int zonotopeGeneratorCount = 4;
        public float zonotopeSpread = 1f;
        public int sweepTubePathSegments = 28;
        public int sweepTubeRadialSegments = 10;
        public float sweepTubeRadius = 0.14f;
        public float sweepTubeWWarp = 0.34f;
        public float halfspaceOffset = 1f;
        public int convexHullPresetIndex = 2;
        public float convexHullSpread = 1f;
        public float convexHullWStretch = 1f;
        public float customPolyhedralScale = 0.82f;
        public float customPolyhedralHalfLengthW = 0.95f;
        public float customImportMeshPrismScale = 0.86f;
        public float customImportMeshPrismHalfLengthW = 0.56f;
        public int honeycombExtent = 1;
        public float honeycombSpacing = 1f;
        public int honeycombAxisExtentX = 1;
        public int honeycombAxisExtentY = 1;
        public int honeycombAxisExtentZ = 1;
        public int honeycombAxisExtentW = 1;
        public bool facesVisible = true;
        public bool psychedelicModeEnabled = true;
        public float ambientOpacity = 1f;
        /// <summary>
        /// Read by ApplyAutoRotationState and clamped there to 0 to 4 unless an override is passed.
        /// </summary>
        public float autoRotateSpeed = 1f;
        /// <summary>
        /// The plane used when wander is off. autoRotateWanderPlane is used, after sanitizing, when
        /// wander is on.
        /// </summary>
        public RotationPlane4D xrWRotationPlane = RotationPlane4D.YW;
        public RotationPlane4D autoRotateWanderPlane = RotationPlane4D.YW;
        public int autoRotateWanderPlaneMask = 52;
        /// <summary>
        /// Min/max pairs of speed, color-cycle speed and target seconds for wandering.
        /// </summary>
        public float autoRotateWanderMinSpeed = 0.18f;
        public float autoRotateWanderMaxSpeed = 3.35f;
        public float autoRotateWanderMinColorCycleSpeed = 0.15f;
        public float autoRotateWanderMaxColorCycleSpeed = 2.0f;
        public float autoRotateWanderMinTargetSeconds = 1.6f;
        public float autoRotateWanderMaxTargetSeconds = 4.8f;
        public string surfaceTextureId = string.Empty;
        public bool verticesVisible;
        public bool edgesVisible;
        public bool labelsVisible;
        public FaceColorEffectMode faceColorEffectMode;
        public EdgeVisibilityMode edgeVisibilityMode;
        public bool edgePsychedelicModeEnabled;
        public EdgeColorEffectMode edgeColorEffectMode;
        /// <summary>
        /// Flags that default to false, unlike facesVisible and psychedelicModeEnabled above, which
        /// start true.
        /// </summary>
        public bool hidden;
        public bool locked;
        public bool autoRotateEnabled;
        public bool ambientPinned;
        public bool autoRotateWanderEnabled;
    }

    private sealed class ShapeLayoutUndoState
    {
        /// <summary>
        /// One snapshot per shape, plus selection and solo ids, the placement count, the current
        /// shape and the id counter. Together these let a restore rebuild the layout and keep
        /// issuing new ids.
        /// </summary>
        public readonly List<ShapeInstanceSnapshot> shapes = new List<ShapeInstanceSnapshot>();
        public readonly List<int> selectedRuntimeIds = new List<int>();
        public readonly List<int> soloRuntimeIds = new List<int>();
        public int multiShapePlacementCount;
        /// <summary>
        /// -1 means no current shape.
        /// </summary>
        public int currentRuntimeId = -1;
        public int nextRuntimeShapeId = 1;
        public Shape4D.Shape4DType currentShapeType;
    }

    private sealed class AutoRotateWanderState
    {
        /// <summary>
        /// Start, target and current values for rotation speed and color-cycle speed, with elapsed
        /// and target seconds. hasRuntimeValues is false until runtime values are filled in.
        /// </summary>
        public float elapsedSeconds;
        public float targetSeconds;
        public float startSpeed;
        public float targetSpeed;
        public float currentSpeed;
        public float startColorCycleSpeed;
        public float targetColorCycleSpeed;
        public float currentColorCycleSpeed;
        public bool hasRuntimeValues;
        /// <summary>
        /// Starts at YW, the same plane the profiles default to.
        /// </summary>
        public RotationPlane4D targetPlane = RotationPlane4D.YW;
    }

    private sealed class ShapeInstanceSnapshot
    {
        /// <summary>
        /// usePrimary marks the snapshot of the primary shape. Its runtime id defaults to -1,
        /// meaning none.
        /// </summary>
        public bool usePrimary;
        public int runtimeId = -1;
        public bool active = true;
        public Shape4D.Shape4DType shapeType;
        public ShapeDialProfile profile;
        /// <summary>
        /// Local position, rotation and scale, with identity rotation and unit scale as defaults.
        /// </summary>
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
    }

    [System.Serializable]
    private sealed partial class AmbientLayoutPersistenceData
    {
        /// <summary>
        /// Persisted ambient layout: whether ambient mode is on, the placement count and the
        /// current shape type.
        /// </summary>
        public bool ambientModeEnabled;
        public int multiShapePlacementCount;
        public Shape4D.Shape4DType currentShapeType;
    }
}
