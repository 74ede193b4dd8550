/*
 * Builds, places and tracks the 4D shapes shown in the scene, and keeps the ambient layout and
 * persisted settings in step with them. A shape is loaded in one of two ways: it is driven by the
 * optional primary rotatable, or a generated instance is put inside a new "GeometryWrapper" child
 * that is registered in shapeWrappers and wrapperShapeTypes and becomes activeWrapper. Start
 * snapshots clamped inspector values as defaults, resolves tessellation counts, then restores a
 * saved layout or loads the first shape. Update runs hotkeys, wrapper exclusivity, wander rotation
 * and effect animation each frame. LoadShapeAsNewObject and LoadShapeReplacingCurrent set
 * multiShapeMode, usePrimaryRotatable and additiveShapeLoadInProgress before calling LoadShape,
 * and that method changes its path depending on these flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using TMPro;
using UnityEngine;
using Shape4D;
using UnityEngine.UI;
using UnityEngine.XR;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Lower bound for vertex sizing. Start floors the default vertex size multiplier with it, so
    /// an inspector value of 0 becomes 0.01.
    /// </summary>
    public const float MinVertexSizeMultiplier = 0.01f;

    [Header("Geometry Context")]
    public Shape4D.GeometrySpaceType currentSpace = Shape4D.GeometrySpaceType.Euclidean4D;
    public Shape4D.Shape4DType currentShape = Shape4D.Shape4DType.Tesseract;

    [Header("Ambient Mode")]
    public bool ambientModeEnabled = false;
    public bool restoreAmbientLayoutOnStart = false;

    [Header("Visual Channel Visibility")]
    public bool verticesVisible = true;
    public bool edgesVisible = true;
    public bool edgePsychedelicMode = true;
    public EdgeVisibilityMode edgeVisibilityMode = EdgeVisibilityMode.All;
    /// <summary>
    /// Trail lifetime range in seconds. The default of 0.24 lies inside the 0.04 to 2.5 range.
    /// </summary>
    public const float MinVertexTrailLifetimeSeconds = 0.04f;
    public const float MaxVertexTrailLifetimeSeconds = 2.5f;
    public const float DefaultVertexTrailLifetimeSeconds = 0.24f;
    public const int MaxDeterministicVertexTrailCapturePositions = 96;

    public const float MaxColorCycleSpeedMultiplier = 4.0f;
    public const float MaxWanderColorCycleSpeedMultiplier = 2.0f;
    public const float DefaultWanderMaxColorCycleSpeedMultiplier = 2.0f;
    private const float AutoRotateWanderMinSpeed = 0.18f;
    private const float AutoRotateWanderMaxSpeed = 3.35f;
    private const float AutoRotateWanderMinColorCycleSpeed = 0.15f;
    private const float AutoRotateWanderMaxColorCycleSpeed = 2.0f;
    private const float AutoRotateWanderMinTargetSeconds = 1.6f;
    private const float AutoRotateWanderMaxTargetSeconds = 4.8f;
    public const float WanderColorSpeedSliderExponent = 3.5f;
    public const int MinFaceRampColorStops = 1;
    public const int MaxFaceRampColorStops = 250;
    public const int MaxFacePaletteColors = 250;
    public const int MaxEdgeColorEffectMode = 17;
    public const int MaxFaceColorEffectMode = 17;
    public const int MaxVertexEffectMode = 10;
    public const int MinHoneycombExtent = 1;
    public const int MaxHoneycombExtent = 3;
    public const int DefaultHoneycombPreviewExtent = 2;
    public const float MinHoneycombSpacing = 0.45f;
    public const float MaxHoneycombSpacing = 5f;
    public const float DefaultHoneycombPreviewSpacing = 2.25f;
    public const int AutoRotateWanderPlaneCount = 6;
    /// <summary>
    /// 63 sets the low six bits, one bit for each of the AutoRotateWanderPlaneCount planes, so it
    /// selects every wander plane.
    /// </summary>
    public const int AutoRotateWanderAllPlaneMask = 63;
    public const int DefaultAutoRotateWanderPlaneMask = 52;
    private const int MaxPrimaryDynamicFaceColliderFaces = 48;
    private const int MaxPrimaryDynamicFaceColliderVertices = 64;
    private const float BatchedLineThicknessTolerance = 0.001f;
    private const float StartupBraidedMeshContinuity = 0.75f;
    private const float MeshPsychColorContinuity = 0.2f;
    private const string RuntimeEdgeEffectOverlayName = "RuntimeEdgeEffectOverlay";
    private const string NeonGridSurfaceTextureId = "neon_grid";
    private const string SpectrumGridSurfaceTextureId = "spectrum_grid";
    private const string ProceduralNeonGridShaderName = "Custom/4DShapeProceduralNeonGridTransparent";
    private const string SpectralFilamentSurfaceTextureId = "spectral_filament";
    private const string SpectralFilamentShaderName = "Custom/4DShapeSpectralFilamentTransparent";
    private const int EdgeEffectOverlaySegments = 9;
    private const float SmoothSurfaceColorContinuity = 0.88f;
    private const float StartupBraidedColorContinuity = 0.20f;
    private const float StartupBraidedAutoRotateSpeed = 0.80f;

    [Header("Shape Prefabs")]
    public GameObject tesseractPrefab;
    public GameObject twistorFieldPrefab;
    public GameObject hopfFibrationPrefab;
    public GameObject hyperbolicShellPrefab;
    public GameObject cliffordTorusPrefab;

    [Header("Wrapper Management")]
    public GameObject hyperbolicTransformManagerPrefab;

    [Header("Procedural Fallback")]
    public GameObject defaultVertexPrefab;
    public GameObject defaultEdgePrefab;
    public Material defaultBatchedEdgeMaterial;
    public bool publishPerformanceDowngradeMessage = false;

    [Header("Managers")]
    public LabelManager labelManager;
    public SurfaceTextureLibrary surfaceTextureLibrary;

    private GameObject activeWrapper;
    private GameObject runtimeVertexTemplate;
    private GameObject runtimeEdgeTemplate;
    private HyperbolicTransformManager primaryHyperbolicTransform;
    private Rotatable4DController activeExternalRotationController;
    private float nextEdgeColorEffectRefreshAt;
    private float? captureEffectTimeOverrideSeconds;
    private bool isDestroying;
    private ShapeModel4D customShapeOverrideModel;
    private Vector3[] customImportedObjSourceVertices;
    private int[][] customImportedObjSourceFaces;
    private const float DefaultSdfSliceW = 0f;
    private const float DefaultSdfSliceThickness = 0.12f;
    private const int DefaultSdfGridResolution = 12;
    public const int MinSdfFractalIterations = 1;
    public const int MaxSdfFractalIterations = 32;
    public const int DefaultSdfFractalIterations = 10;
    public const float MinSdfFractalBailout = 0.5f;
    public const float MaxSdfFractalBailout = 16f;
    public const float DefaultSdfFractalBailout = 4f;
    public const float MinSdfCsgBlend = 0f;
    public const float MaxSdfCsgBlend = 0.5f;
    public const float DefaultSdfCsgBlend = 0.18f;
    private const int SdfSliceMaxCells = 320;
    private const int DenseShapeVertexVisualBudget = 192;
    private const int VeryDenseShapeVertexVisualBudget = 96;
    private const string AmbientLayoutFileName = "minemex_ambient_layout.json";
    private const string FavoritePresetsFileName = "4d_shapes_favorites.json";
    private const int FavoritePresetDataVersion = 2;
    private const int MaxFavoritePresetCount = 96;
    public const string DefaultAutomationFavoriteGroup = "Favorites";
    public const string DefaultAutomationSubgroup = "General";
    private int multiShapePlacementCount;
    /// <summary>
    /// Recorded by LoadShape only when a shape is built on the primary rotatable.
    /// </summary>
    private Shape4D.Shape4DType primaryShapeType = Shape4D.Shape4DType.Tesseract;
    private float defaultSdfSliceW = DefaultSdfSliceW;
    private int defaultSdfFractalPresetIndex = ShapeModelFactory4D.DefaultSdfFractalPresetIndex;
    private int defaultSdfCsgPresetIndex = ShapeModelFactory4D.DefaultSdfCsgPresetIndex;
    private bool defaultVerticesVisible = true;
    private bool defaultEdgesVisible = true;
    private EdgeVisibilityMode defaultEdgeVisibilityMode = EdgeVisibilityMode.All;
    private bool defaultAutoRotateEnabled = false;
    /// <summary>
    /// Resolved once in Start from ShouldSubdivideDuocylinderCells, alongside the other cached
    /// tessellation counts.
    /// </summary>
    private bool appliedDuocylinderCenterSubdivision = false;
    private bool suppressRuntimeUndoCapture = false;
    /// <summary>
    /// True only while LoadShapeAsNewObject is inside LoadShape. In that state LoadShape leaves the
    /// global dial fields untouched and applies presentation only to the new wrapper, not to every
    /// loaded shape.
    /// </summary>
    private bool additiveShapeLoadInProgress = false;
    /// <summary>
    /// Paired with the last additive load frame and time, this feeds IsDuplicateAdditiveShapeLoad.
    /// </summary>
    private Shape4D.Shape4DType lastAdditiveShapeLoadShape = Shape4D.Shape4DType.Tesseract;

    [Range(0, 5)]
    public int defaultCustomCoxeterDiagramIndex = 0;
    [Range(-0.32f, 0.32f)]
    public float defaultZonotopeWShear = 0f;

    [Header("Sweep Tube Controls")]
    public int defaultSweepTubePathPresetIndex = 0;

    [Header("Halfspace Controls")]
    public int defaultHalfspaceFamilyIndex = 0;
    [Range(-0.18f, 0.18f)]
    public float defaultHalfspaceSkew = 0f;

    [Header("Custom Polyhedral Controls")]
    public int defaultCustomPolyhedralFamilyIndex = 0;

    [Header("Custom Import Prism Controls")]
    [Range(0, 2)]
    public int defaultCustomImportMeshModeIndex = 0;

    public int defaultHoneycombLatticeIndex = 0;
    public int defaultHoneycombOriginPresetIndex = 0;
    public int defaultHoneycombOriginX = 0;
    public int defaultHoneycombOriginY = 0;
    public int defaultHoneycombOriginZ = 0;
    public int defaultHoneycombOriginW = 0;

    [Header("SDF Slice Controls")]
    [Range(-1.5f, 1.5f)]
    public float sdfSliceW = DefaultSdfSliceW;
    [Range(0, 2)]
    public int sdfFractalPresetIndex = 1;
    [Range(0, 2)]
    public int sdfCsgPresetIndex = 0;

    /// <summary>
    /// Cleared at the top of every LoadShape call. Start sets it only when no layout was restored
    /// and loadOnStart is off.
    /// </summary>
    public bool UserClearedAllShapes { get; private set; }

    public bool placeSingleShapeLoadsInViewerRelativeSlot = false;
    public Camera referenceCamera;
    public float multiShapePlacementYOffset = -0.48f;   // Y offset for multi-shape placement

    [Header("Primary Shape (Optional)")]
    public bool usePrimaryRotatable;
    public Rotatable4DObject primaryRotatable;
    public Rotatable4DController primaryRotationController;
    public RotationPlaneInput primaryRotationInput;
    /// <summary>
    /// When true, loading any wrapped shape hides the primary rotatable, so the two are not shown
    /// together.
    /// </summary>
    public bool hidePrimaryWhenExternalShapeActive = true;

    void Start()
    {
        // Falls back to the controller targeted by the input component when none is assigned
        // directly.
        if (primaryRotationController == null && primaryRotationInput != null)
        {
            primaryRotationController = primaryRotationInput.targetController;
        }

        // ← Restore saved dimension
        if (PlayerPrefs.HasKey("ActiveDimension"))
        {
            // Reads back the value that SetDimension writes under the same key, so the dimension
            // survives restarts.
            currentDimension = PlayerPrefs.GetInt("ActiveDimension");
        }

        // Snapshots the inspector values as clamped defaults. For example, a shapeScale of 0.05
        // gives a default of 0.1, and an edge thickness of 3 gives 2.5.
        defaultShapeScale = Mathf.Max(0.1f, shapeScale);
        defaultVertexSizeMultiplier = Mathf.Max(MinVertexSizeMultiplier, vertexSizeMultiplier);
        defaultEdgeThicknessMultiplier = Mathf.Clamp(edgeThicknessMultiplier, 0.02f, 2.5f);
        defaultColorCycleSpeedMultiplier = ClampColorCycleSpeed(colorCycleSpeedMultiplier);
        defaultDuocylinderSurfaceContinuity = Mathf.Clamp01(duocylinderSurfaceContinuity);
        defaultDuocylinderColorContinuity = Mathf.Clamp01(duocylinderColorContinuity);
        defaultSdfSliceW = Mathf.Clamp(sdfSliceW, -1.5f, 1.5f);
        defaultSdfSliceThickness = Mathf.Clamp(sdfSliceThickness, 0.035f, 0.36f);
        defaultSdfGridResolution = Mathf.Clamp(sdfGridResolution, 6, 20);
        defaultSdfFractalIterations = SanitizeSdfFractalIterations(sdfFractalIterations);
        defaultSdfFractalBailout = SdfAuthoringSettings4D.SanitizeFractalBailout(sdfFractalBailout);
        defaultSdfCsgBlend = SdfAuthoringSettings4D.SanitizeCsgBlend(sdfCsgBlend);
        defaultSdfFractalPresetIndex = ShapeModelFactory4D.SanitizeSdfFractalPresetIndex(sdfFractalPresetIndex);
        defaultSdfCsgPresetIndex = ShapeModelFactory4D.SanitizeSdfCsgPresetIndex(sdfCsgPresetIndex);
        defaultPolytopeSliceSourceIndex = ShapeModelFactory4D.SanitizePolytopeSliceSourceIndex(defaultPolytopeSliceSourceIndex);
        // Splits the default surface color into separate face channels. For an opaque pure red
        // with alpha 0.5, hue is 0, saturation 1 (so grayscale is 0), value 1 and alpha 0.5.
        Color.RGBToHSV(defaultTopologicalSurfaceColor, out defaultFaceHue, out float defaultFaceSaturation, out defaultFaceValue);
        // Wraps the hue into [0,1), so a hue of exactly 1 is stored as 0.
        defaultFaceHue = Mathf.Repeat(defaultFaceHue, 1f);
        // Grayscale is stored as the inverse of saturation: saturation 0.3 gives grayscale 0.7.
        defaultFaceGrayscale = Mathf.Clamp01(1f - defaultFaceSaturation);
        defaultFaceAlpha = Mathf.Clamp01(defaultTopologicalSurfaceColor.a);
        defaultVerticesVisible = verticesVisible;
        defaultEdgesVisible = edgesVisible;
        defaultEdgeVisibilityMode = SanitizeEdgeVisibilityMode(edgeVisibilityMode);
        defaultFacesVisible = facesVisible;
        // Labels and auto-rotate defaults are forced off whatever the inspector holds.
        defaultLabelsVisible = false;
        defaultPsychedelicModeEnabled = psychedelicMode;
        defaultAutoRotateEnabled = false;
        EnsureSurfaceTextureLibrary();
        // Guarantees that at least one shape can be pinned in ambient mode.
        maxAmbientPinnedShapes = Mathf.Max(1, maxAmbientPinnedShapes);
        // Resolves the tessellation counts once and caches them as the applied values before any
        // shape is built.
        appliedDuocylinderSegments = ResolveDuocylinderSegments(false);
        appliedSuperDuocylinderSegments = ResolveDuocylinderSegments(true);
        appliedDuocylinderCenterSubdivision = ShouldSubdivideDuocylinderCells();
        appliedSphereChiSteps = ResolveSphereChiSteps();
        appliedSphereThetaSteps = ResolveSphereThetaSteps();
        appliedSpherePhiSteps = ResolveSpherePhiSteps();
        appliedTorisphereRingSegments = ResolveTorisphereRingSegments();
        appliedTorisphereSegmentsA = ResolveTorisphereSegmentsA();
        appliedTorisphereSegmentsB = ResolveTorisphereSegmentsB();
        appliedHopfFamilySteps = ResolveHopfFamilySteps();
        appliedHopfFamilyUSegments = ResolveHopfFamilyUSegments();
        appliedHopfFamilyVSegments = ResolveHopfFamilyVSegments();
        appliedSpherinderHeightSteps = ResolveSpherinderHeightSteps();
        appliedSpherinderLatitudeSteps = ResolveSpherinderLatitudeSteps();
        appliedSpherinderLongitudeSteps = ResolveSpherinderLongitudeSteps();
        appliedTwistedTorusMajorSegments = ResolveTwistedTorusMajorSegments();
        appliedTwistedTorusMinorSegments = ResolveTwistedTorusMinorSegments();
        // The profile for the starting shape must exist before its dial values are copied into the
        // global fields. The second call returns that same profile for syncing.
        EnsureDefaultShapeDialProfile(currentShape);
        SyncGlobalDialFieldsFromProfile(EnsureDefaultShapeDialProfile(currentShape));

        // With the primary disabled but assigned, it is hidden so only wrapped shapes appear.
        if (!usePrimaryRotatable && primaryRotatable != null)
        {
            ShowPrimary(false);
        }

        // The layout is tried only when restoreAmbientLayoutOnStart is set. If it restores,
        // neither branch below runs. If it does not, loadOnStart decides between loading
        // currentShape and starting with the scene marked as cleared.
        bool restoredLayout = restoreAmbientLayoutOnStart && TryRestoreAmbientLayout(showStatusMessage: false);
        if (!restoredLayout && loadOnStart)
        {
            LoadShape(currentShape);
        }
        else if (!restoredLayout && !loadOnStart)
        {
            UserClearedAllShapes = true;
        }

        // Runs once after startup so the state is consistent before the first Update.
        EnforceSingleShapeModeWrapperExclusivity(GetCurrentShape());
    }

    /// <summary>
    /// Per-frame order: input first, so deletions and selection changes are applied before
    /// exclusivity is enforced and before wander and effect animation run on the remaining shapes.
    /// </summary>
    void Update()
    {
        HandleSelectionAndDeletionHotkeys();
        EnforceSingleShapeModeWrapperExclusivity(GetCurrentShape());
        UpdateAutoRotateWander(Time.deltaTime);
        UpdateEdgePsychedelicAnimation();
        UpdateVertexEffectsAnimation();
    }

    /// <summary>
    /// Pausing saves the layout. Resuming restores it only when restore-on-start and ambient mode
    /// are both on and nothing is loaded, so a saved layout is never laid over shapes already in
    /// the scene.
    /// </summary>
    private void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            SaveAmbientLayoutIfEnabled();
            return;
        }

        if (restoreAmbientLayoutOnStart && ambientModeEnabled && GetLoadedShapeCount() <= 0)
        {
            TryRestoreAmbientLayout(showStatusMessage: false);
        }
    }

    /// <summary>
    /// Uses the same save and restore rule as pausing, triggered by focus loss and regain.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus)
        {
            SaveAmbientLayoutIfEnabled();
            return;
        }

        if (restoreAmbientLayoutOnStart && ambientModeEnabled && GetLoadedShapeCount() <= 0)
        {
            TryRestoreAmbientLayout(showStatusMessage: false);
        }
    }

    /// <summary>
    /// Final chance to save the ambient layout before the application exits.
    /// </summary>
    private void OnApplicationQuit()
    {
        SaveAmbientLayoutIfEnabled();
    }

    /// <summary>
    /// Loads one shape after lock and custom-import checks. It takes the primary path when allowed,
    /// and otherwise generates an instance, wraps it, places it and registers it. Both paths end by
    /// selecting the shape, setting it as the current context, publishing a message and autosaving
    /// the layout.
    /// </summary>
    public void LoadShape(Shape4D.Shape4DType shape)
    {
        UserClearedAllShapes = false;
        // The unlock check is skipped entirely when ignoreUnlocks is set.
        if (!ignoreUnlocks && !ProgressionUnlockService.IsShapeUnlocked(shape))
        {
            Debug.LogWarning($"Shape locked: {shape}");
            GameEventBus.PublishMessage($"Locked: {shape}. Win more challenges to unlock.");
            return;
        }

        // The Custom shape has nothing to build until an imported override exists, so the load
        // stops here with a hint.
        if (shape == Shape4D.Shape4DType.Custom && !HasCustomShapeOverride())
        {
            GameEventBus.PublishMessage("No custom shape imported yet. Add a .json/.csv file in ~/Documents/4DShapes/Shapes and import it.");
            return;
        }

        EnsureDefaultShapeDialProfile(shape);
        // The template is created after the shape's default profile is ensured, and is later
        // attached to whichever root ends up holding the shape.
        ShapeDialProfile loadProfile = CreateLoadProfileTemplate(shape);
        // Additive loads keep the current global dial values instead of resetting them to the new
        // shape's profile.
        if (!additiveShapeLoadInProgress)
        {
            SyncGlobalDialFieldsFromProfile(EnsureDefaultShapeDialProfile(shape));
        }
        PublishShapeBuildStartedMessage(shape);

        // The primary path needs: single-shape mode or a free primary slot, primary use enabled, a
        // primary assigned, and a shape the primary can represent.
        if ((!multiShapeMode || IsPrimarySlotAvailableForAdditiveLoad()) && usePrimaryRotatable && primaryRotatable != null && CanUsePrimaryRotatable(shape))
        {
            // In single-shape mode every wrapper is removed, so the primary becomes the only
            // shape.
            if (!multiShapeMode)
            {
                DestroyAllShapeWrappers();
            }

            // Clearing activeWrapper makes GetCurrentShape fall back to the primary.
            activeWrapper = null;
            activeExternalRotationController = null;
            ShowPrimary(true);
            EnsureRuntimeShapeId(primaryRotatable != null ? primaryRotatable.gameObject : null);
            EnsureKinematicRigidbody(primaryRotatable != null ? primaryRotatable.gameObject : null);
            AssignRuntimeShapeDialProfile(primaryRotatable != null ? primaryRotatable.gameObject : null, shape, loadProfile);
            primaryRotatable.SetProceduralShape(shape);

            // Line mode and face-collider mode are configured from the procedural model before it
            // is applied. When no procedural model exists, the primary generates its own geometry.
            ShapeModel4D procedural = BuildProceduralModelForShape(shape, primaryRotatable != null ? primaryRotatable.gameObject : null);
            ApplyProceduralLineMeshMode(primaryRotatable, shape, primaryRotatable != null ? primaryRotatable.gameObject : null, procedural);
            ConfigurePrimaryFaceColliderMode(shape, procedural);
            if (procedural != null)
            {
                primaryRotatable.SetModel(procedural);
            }
            else
            {
                primaryRotatable.Generate();
            }
            primaryShapeType = shape;
            ApplyDuocylinderColorContinuity(primaryRotatable, shape, primaryRotatable != null ? primaryRotatable.gameObject : null);
            EnsurePrimarySpaceTransform();
            ApplyStartupShapeVisualDefaults(primaryRotatable.gameObject, shape);
            ApplyLabelsForShapeContext(primaryRotatable.gameObject, shape);
            ApplyVisualChannels(primaryRotatable.gameObject);
            // These apply the global size, thickness, psychedelic and color speed settings to
            // every loaded shape, not only the primary.
            ApplyShapeAndVertexSizingToLoadedShapes();
            ApplyEdgeThicknessToLoadedShapes();
            ApplyPsychedelicModeToLoadedShapes();
            ApplyColorCycleSpeedToLoadedShapes();
            UpdateInputRouting();
            SyncShapePhysicsNow();
            SetExclusiveSelectedShape(primaryRotatable != null ? primaryRotatable.gameObject : null);
            SetCurrentShapeContext(primaryRotatable != null ? primaryRotatable.gameObject : null, shape, true);
            PublishShapeLoadedMessage(shape);
            TryAutoSaveAmbientLayout();
            return;
        }

        // The multi-shape limit is enforced before the new wrapper exists, so the new shape is not
        // counted against it.
        if (multiShapeMode)
        {
            EnforceMultiShapeLimitBeforeAdd();
        }

        // On failure this returns before DestroyAllShapeWrappers runs, so in single-shape mode a
        // failed build leaves the previous shape in place.
        GameObject generatedInstance = GenerateShapeInstance(shape, loadProfile);
        if (generatedInstance == null)
        {
            Debug.LogError($"Failed to load shape: {shape}");
            GameEventBus.PublishMessage("Could not build " + FormatShapeStatusName(shape) + ".");
            return;
        }
        ConfigureTopologicalShapeDefaults(generatedInstance, shape);
        EnsureTopologicalShapeGenerated(generatedInstance);

        // Placement example in multi mode with auto placement and viewer-relative slots on. The
        // first load into an empty scene takes the single slot and leaves the counter at 0. The
        // second sees one wrapper and a counter of 0, takes the center slot and sets the counter
        // to 1. The third goes to the next position and raises the counter to 2.
        bool placeSingleInSlot = multiShapeMode && shapeWrappers.Count == 0 && placeSingleShapeLoadsInViewerRelativeSlot;
        bool placeFirstAdditiveInCenterSlot = multiShapeMode && shapeWrappers.Count == 1 && multiShapePlacementCount == 0 && placeSingleShapeLoadsInViewerRelativeSlot;
        if (!multiShapeMode)
        {
            DestroyAllShapeWrappers();
        }

        // Wrap the prefab instance
        activeWrapper = new GameObject("GeometryWrapper");
        activeWrapper.transform.SetParent(transform, false);
        generatedInstance.transform.SetParent(activeWrapper.transform, false);
        EnsureKinematicRigidbody(activeWrapper);
        EnsureRuntimeShapeId(activeWrapper);
        AssignRuntimeShapeDialProfile(activeWrapper, shape, loadProfile);

        // GetCurrentShape accepts activeWrapper only while it is in shapeWrappers, so it must be
        // added here.
        shapeWrappers.Add(activeWrapper);
        wrapperShapeTypes[activeWrapper] = shape;
        activeExternalRotationController = ResolveExternalRotationController(activeWrapper);

        // Every non-origin placement needs autoPlaceInMultiShapeMode. When that is off, the shape
        // sits at the wrapper origin.
        if (placeSingleInSlot && autoPlaceInMultiShapeMode)
        {
            activeWrapper.transform.localPosition = GetSingleShapeMenuClearPosition();
            multiShapePlacementCount = Mathf.Max(multiShapePlacementCount, 0);
        }
        else if (placeFirstAdditiveInCenterSlot && autoPlaceInMultiShapeMode)
        {
            activeWrapper.transform.localPosition = GetFirstVisibleAdditiveMenuClearPosition();
            multiShapePlacementCount = Mathf.Max(multiShapePlacementCount, 1);
        }
        else if (multiShapeMode && autoPlaceInMultiShapeMode)
        {
            activeWrapper.transform.localPosition = GetNextMultiShapePosition();
            multiShapePlacementCount++;
        }
        else if (!multiShapeMode && autoPlaceInMultiShapeMode && placeSingleShapeLoadsInViewerRelativeSlot)
        {
            activeWrapper.transform.localPosition = GetSingleShapeMenuClearPosition();
            multiShapePlacementCount = Mathf.Max(multiShapePlacementCount, 1);
        }
        else
        {
            activeWrapper.transform.localPosition = Vector3.zero;
        }

        // Attach hyperbolic transform if needed
        if (IsHyperbolic(currentSpace))
        {
            HyperbolicTransformManager hyperbolicTransform = activeWrapper.AddComponent<HyperbolicTransformManager>();
            hyperbolicTransform.geometryManager = this;
            hyperbolicTransform.SetTarget(generatedInstance);
        }

        // Register with ObjectRegistry
        IRotatable4D rotatable = generatedInstance.GetComponentsInChildren<MonoBehaviour>(true).OfType<IRotatable4D>().FirstOrDefault();
        if (rotatable != null)
        {
            ObjectRegistry.Instance?.Register(rotatable);
        }

        ApplyLabelsForShapeContext(activeWrapper, shape);

        if (hidePrimaryWhenExternalShapeActive)
        {
            ShowPrimary(false);
        }

        ApplyVisualChannels(activeWrapper);
        // Additive loads style only the new wrapper. Otherwise the global settings are reapplied
        // to every loaded shape.
        if (additiveShapeLoadInProgress)
        {
            ApplyShapePresentationToRoot(activeWrapper, shape);
        }
        else
        {
            ApplyShapeAndVertexSizingToLoadedShapes();
            ApplyEdgeThicknessToLoadedShapes();
            ApplyPsychedelicModeToLoadedShapes();
            ApplyColorCycleSpeedToLoadedShapes();
        }
        EnsureLoadedShapeReadyForInteraction(activeWrapper, shape);
        NormalizeCurrentObjectState();
        UpdateInputRouting();
        SyncShapePhysicsNow();

        Debug.Log($"Loaded shape {shape} at dimension {currentDimension}");
        SetExclusiveSelectedShape(activeWrapper);
        SetCurrentShapeContext(activeWrapper, shape, true);
        PublishShapeLoadedMessage(shape);
        TryAutoSaveAmbientLayout();
    }

    /// <summary>
    /// Adds a shape beside the existing ones. It ignores quick repeats, then forces multi-shape
    /// mode and disables the primary so LoadShape always takes the wrapper path. In the finally
    /// block, primary use and the additive flag are restored to their previous values even if
    /// LoadShape throws, which also keeps nested calls consistent.
    /// </summary>
    public void LoadShapeAsNewObject(Shape4D.Shape4DType shape)
    {
        if (IsDuplicateAdditiveShapeLoad(shape))
        {
            return;
        }

        MarkAdditiveShapeLoad(shape);
        bool wasUsingPrimary = usePrimaryRotatable;
        bool wasAdditiveLoad = additiveShapeLoadInProgress;
        multiShapeMode = true;
        usePrimaryRotatable = false;
        additiveShapeLoadInProgress = true;
        try
        {
            LoadShape(shape);
        }
        finally
        {
            usePrimaryRotatable = wasUsingPrimary;
            additiveShapeLoadInProgress = wasAdditiveLoad;
            // Normal shape selection uses LoadShape directly and leaves multiShapeMode untouched.
            // Restore multiShapeMode here to avoid collapsing stack placement on the next additive load.
            multiShapeMode = true;
        }
    }

    /// <summary>
    /// A load counts as a duplicate when it is the same shape in the same frame, or the same shape
    /// within 0.18 unscaled seconds. Example: a tesseract at 10.00 and another at 10.10 gives a
    /// duplicate; at 10.20 it is allowed; a different shape at 10.05 is allowed. The check for zero
    /// or more rejects negative time differences.
    /// </summary>
    private bool IsDuplicateAdditiveShapeLoad(Shape4D.Shape4DType shape)
    {
        if (lastAdditiveShapeLoadFrame == Time.frameCount && lastAdditiveShapeLoadShape == shape)
        {
            return true;
        }

        return lastAdditiveShapeLoadShape == shape &&
               Time.unscaledTime - lastAdditiveShapeLoadAt >= 0f &&
               Time.unscaledTime - lastAdditiveShapeLoadAt < 0.18f;
    }

    private void MarkAdditiveShapeLoad(Shape4D.Shape4DType shape)
    {
        lastAdditiveShapeLoadShape = shape;
        lastAdditiveShapeLoadFrame = Time.frameCount;
        lastAdditiveShapeLoadAt = Time.unscaledTime;
    }

    /// <summary>
    /// Refuses to replace while more than one shape is loaded, and keeps multi-shape mode on in
    /// that case. Otherwise it switches to single-shape mode without the primary, so LoadShape
    /// removes all wrappers and builds a fresh wrapped shape.
    /// </summary>
    public void LoadShapeReplacingCurrent(Shape4D.Shape4DType shape)
    {
        if (GetLoadedShapeCount() > 1)
        {
            multiShapeMode = true;
            GameEventBus.PublishMessage("Replace mode is disabled while multiple objects are loaded. Delete extras before replacing the single active object.");
            UpdateInputRouting();
            return;
        }

        multiShapeMode = false;
        usePrimaryRotatable = false;
        LoadShape(shape);
        NormalizeCurrentObjectState();
        UpdateInputRouting();
    }

    /// <summary>
    /// Duoprism shapes are checked before the route lookup and always go to the procedural builder.
    /// The tesseract prefab is used only when it is assigned; other direct-model shapes and custom
    /// imports are built procedurally.
    /// </summary>
    GameObject GenerateShapeInstance(Shape4D.Shape4DType shape, ShapeDialProfile loadProfile)
    {
        if (ShapeModelFactory4D.TryGetDuoprismSides(shape, out _, out _))
        {
            return CreateProceduralRotatableShape(shape, loadProfile);
        }

        ShapeGeometryRoute4D route = ShapeModelFactory4D.GetRuntimeGeometryRoute(shape);

        switch (route)
        {
            case ShapeGeometryRoute4D.DirectShapeModel:
                if (shape == Shape4D.Shape4DType.Tesseract && tesseractPrefab != null)
                {
                    return InstantiatePrefab(tesseractPrefab, "tesseractPrefab");
                }

                return CreateProceduralRotatableShape(shape, loadProfile);

            case ShapeGeometryRoute4D.GameObjectGenerator:
                return CreateGameObjectGeneratorShape(shape);

            case ShapeGeometryRoute4D.CustomImport:
                return CreateProceduralRotatableShape(shape, loadProfile);

            default:
                Debug.LogError("Unknown shape type: " + shape);
                return null;
        }
    }

    /// <summary>
    /// Each prefab-backed shape falls back to a procedural build when its prefab field is empty.
    /// The Klein bottle always uses its fallback.
    /// </summary>
    GameObject CreateGameObjectGeneratorShape(Shape4D.Shape4DType shape)
    {
        switch (shape)
        {
            case Shape4D.Shape4DType.TwistorField:
                return twistorFieldPrefab != null
                    ? InstantiatePrefab(twistorFieldPrefab, "twistorFieldPrefab")
                    : CreateTwistorFallback();

            case Shape4D.Shape4DType.HopfFibration:
                return hopfFibrationPrefab != null
                    ? InstantiatePrefab(hopfFibrationPrefab, "hopfFibrationPrefab")
                    : CreateHopfFallback();

            case Shape4D.Shape4DType.CliffordTorus:
                return cliffordTorusPrefab != null
                    ? InstantiatePrefab(cliffordTorusPrefab, "cliffordTorusPrefab")
                    : CreateCliffordFallback();

            case Shape4D.Shape4DType.KleinBottle:
                return CreateKleinBottleFallback();

            default:
                Debug.LogError("Unsupported GameObject generator shape type: " + shape);
                return null;
        }
    }

    /// <summary>
    /// In single-shape mode a loaded wrapper is rebuilt from currentShape, so the hyperbolic
    /// transform manager is added or left out for the new space. In multi-shape mode the existing
    /// wrappers are not rebuilt.
    /// </summary>
    public void SetSpace(Shape4D.GeometrySpaceType space)
    {
        currentSpace = space;
        Debug.Log("Geometry space set to: " + space);
        if (primaryRotatable != null)
        {
            EnsurePrimarySpaceTransform();
        }
        if (activeWrapper != null && !multiShapeMode)
        {
            LoadShape(currentShape);
        }
    }

    /// <summary>
    /// Values below 1 are rejected without changing anything. Accepted values are saved right away
    /// under the key that Start reads.
    /// </summary>
    public void SetDimension(int dimension)
    {
        if (dimension < 1)
        {
            Debug.LogWarning("Invalid dimension. Must be ≥ 1.");
            return;
        }

        currentDimension = dimension;
        PlayerPrefs.SetInt("ActiveDimension", dimension);
        PlayerPrefs.Save();
        Debug.Log($"Dimension set to: {dimension}");
    }

    /// <summary>
    /// Keeps the curvature within 0.1 to 3. A request of 5 is stored as 3 and reported as "3.00x".
    /// </summary>
    public void SetHyperbolicCurvature(float curvature)
    {
        hyperbolicCurvature = Mathf.Clamp(curvature, 0.1f, 3f);
        GameEventBus.PublishMessage($"Hyperbolic curvature: {hyperbolicCurvature:0.00}x");
    }

    /// <summary>
    /// Clamps again on read, so an out-of-range value set on the field elsewhere is still returned
    /// within 0.1 to 3.
    /// </summary>
    public float GetHyperbolicCurvature()
    {
        return Mathf.Clamp(hyperbolicCurvature, 0.1f, 3f);
    }

    private bool IsHyperbolic(Shape4D.GeometrySpaceType space)
    {
        return space == Shape4D.GeometrySpaceType.Hyperbolic3D_Poincare ||
               space == Shape4D.GeometrySpaceType.Hyperbolic3D_Klein;
    }

    /// <summary>
    /// activeWrapper counts only if it exists, is active in the hierarchy and is still tracked in
    /// shapeWrappers. Otherwise a loaded primary is used, and null is returned when neither
    /// applies.
    /// </summary>
    public GameObject GetCurrentShape()
    {
        if (activeWrapper != null && activeWrapper.activeInHierarchy && shapeWrappers.Contains(activeWrapper))
        {
            return activeWrapper;
        }

        if (IsPrimaryShapeLoaded())
        {
            return primaryRotatable.gameObject;
        }

        return null;
    }

    /// <summary>
    /// Both lists are pruned first, so destroyed shapes are not counted.
    /// </summary>
    public int GetSelectionCount()
    {
        PruneShapeWrappers();
        PruneSelectedShapeRoots();
        return selectedShapeRoots.Count;
    }

    /// <summary>
    /// Any child object resolves to its shape root before the lookup. An object that does not
    /// resolve to a root gives false.
    /// </summary>
    public bool IsShapeSelected(GameObject shapeRoot)
    {
        GameObject resolvedRoot = ResolveShapeSelectionRoot(shapeRoot != null ? shapeRoot.transform : null);
        if (resolvedRoot == null)
        {
            return false;
        }

        PruneShapeWrappers();
        PruneSelectedShapeRoots();
        return selectedShapeRoots.Contains(resolvedRoot);
    }

    /// <summary>
    /// A null list is ignored. Otherwise the list is cleared and refilled, so earlier contents are
    /// discarded and the caller's list does not alias the internal selection.
    /// </summary>
    public void GetSelectedShapeRoots(List<GameObject> results)
    {
        if (results == null)
        {
            return;
        }

        results.Clear();
        PruneShapeWrappers();
        PruneSelectedShapeRoots();

        for (int i = 0; i < selectedShapeRoots.Count; i++)
        {
            results.Add(selectedShapeRoots[i]);
        }
    }

    /// <summary>
    /// Makes the current shape the only selected shape, after removing destroyed wrappers so a
    /// stale wrapper is not chosen.
    /// </summary>
    public void ResetSelectionToCurrent(bool publishStatusMessage = false)
    {
        PruneShapeWrappers();
        SetExclusiveSelectedShape(GetCurrentShape());
        if (publishStatusMessage)
        {
            PublishSelectionScopeMessage();
        }
    }
}
