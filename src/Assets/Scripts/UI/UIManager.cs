/*
 * Declares a Unity MonoBehaviour's wiring and state for a large menu interface. Its public fields
 * hold Inspector-assigned references to other scene components and to many uGUI and TextMeshPro
 * widgets, such as Buttons, Toggles, Sliders, input fields, color pickers and status texts,
 * grouped under Header labels. Its private fields hold state that is set only from code: layout
 * roots, inline row transforms, running coroutines and flags for effect sections. Its constants
 * fix spacing, preset-slot and default menu values. No methods are declared here, so any ordering
 * or data flow between these members is set by code that reads and writes the fields.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Rendering;


public partial class UIManager : MonoBehaviour
{
    /// <summary>
    /// A compile-time float constant of 10. Being const, its value is copied into every expression
    /// that reads it, so changing it needs a rebuild of that code rather than an Inspector edit.
    /// </summary>
    private const float SectionTopPadding = 10f;
    /// <summary>
    /// A const float of 4. Like the other private constants it is invisible to the Inspector and
    /// cannot be changed per scene.
    /// </summary>
    private const float SectionRowSpacing = 4f;
    /// <summary>
    /// A const int of 6. Read together with the column count below, six slots in a two-column
    /// arrangement come out as three rows, because 6 / 2 = 3 with no remainder.
    /// </summary>
    private const int AutomationPresetSlotCount = 6;
    /// <summary>
    /// A const int of 2. If the slot count above were changed to an odd number such as 7, integer
    /// division by 2 would give 3 full rows and leave 1 slot over for a fourth row.
    /// </summary>
    private const int AutomationPresetGridColumns = 2;
    /// <summary>
    /// Header only adds a bold label above the next serialized field in the Inspector. It has no
    /// effect at runtime and does not group fields in code.
    /// </summary>
    [Header("Manager References")]
    public GeometryManager geometryManager;
    /// <summary>
    /// Like every reference in this group, this is a single component reference, not a lookup, so
    /// swapping it to another instance in the Inspector redirects whatever reads it.
    /// </summary>
    public ModeManager modeManager;
    public LabelManager labelManager;
    public ThemeManager themeManager;
    public OverlayManager overlayManager;
    public ShadingManager shadingManager;
    /// <summary>
    /// Typed as a specific controller component, so the Inspector accepts only objects that carry
    /// that component.
    /// </summary>
    public FocusViewController focusViewController;
    public GraphWorkspaceController graphWorkspaceController;
    public FeedbackAudioController feedbackAudioController;
    /// <summary>
    /// A component reference like the others in this header. Its name is used as it stands.
    /// </summary>
    public XRRuntimeBootstrap xrBootstrap;
    public QuestHandsAndControllersRig questRig;
    public InputRemapController inputRemapController;
    public CreatorExportController creatorExportController;
    public InterchangeExportController interchangeExportController;
    public ShapeAutomationPanelController shapeAutomationPanelController;
    public SidebarCategoryTabController categoryTabController;
    /// <summary>
    /// The last reference under the "Manager References" header. Fields after it fall under the
    /// "Navigation" label in the Inspector.
    /// </summary>
    public RuntimeDiagnosticsReporter runtimeDiagnosticsReporter;

    /// <summary>
    /// Starts the Inspector group for navigation widgets. The Header attribute binds to the button
    /// declared directly after it.
    /// </summary>
    [Header("Navigation")]
    public Button openEditObjectsFromMainMenuButton;
    /// <summary>
    /// A CanvasGroup sets alpha, interactability and raycast blocking for its whole child hierarchy
    /// at once, so a panel can be shown, dimmed or made unclickable through this one reference.
    /// </summary>
    public CanvasGroup desktopEditObjectsPanelGroup;
    /// <summary>
    /// A component reference for an accordion-style controller on the edit-objects panel. It is
    /// assigned in the Inspector like the other public fields.
    /// </summary>
    public SidebarAccordionController desktopEditObjectsAccordion;
    /// <summary>
    /// A ScrollRect scrolls its content RectTransform within a viewport, and its normalized
    /// position runs from 0 to 1 on each axis.
    /// </summary>
    public ScrollRect desktopEditObjectsScrollRect;

    // =========================
    //   SHAPE BUTTONS
    // =========================
    [Header("Shape Buttons")]
    public Button tesseractButton;
    /// <summary>
    /// The Header attribute here attaches to hopfButton only, and it draws a separate label in the
    /// Inspector even though its text matches the one above.
    /// </summary>
    [Header("Shape Buttons")]
    public Button hopfButton;
    [Header("Shape Buttons")]
    public Button twistorButton;
    [Header("Shape Buttons")]
    public Button torusButton;
    /// <summary>
    /// Button fields from here on carry no Header of their own, so the Inspector lists them all
    /// under the most recent label above.
    /// </summary>
    public Button kleinBottleButton; // klein Bottle
    public Button sphereButton;
    /// <summary>
    /// An existing trailing comment describes the shape. The field itself is a plain Button
    /// reference.
    /// </summary>
    public Button ballButton;       // solid Euclidean 4-ball
    /// <summary>
    /// Like its neighbors, a public Button that is null until wired in the Inspector.
    /// </summary>
    public Button hyperrectangleButton;  // generalized cuboid / rectangular box
    public Button ellipsoidButton;
    public Button superellipsoidButton;
    public Button fiveCellButton;
    public Button rectifiedFiveCellButton;
    public Button truncatedFiveCellButton;
    public Button bitruncatedFiveCellButton;
    public Button runcinatedFiveCellButton;
    public Button cantellatedFiveCellButton;
    public Button runcitruncatedFiveCellButton;
    public Button cantitruncatedFiveCellButton;
    public Button omnitruncatedFiveCellButton;
    public Button sixteenCellButton;
    public Button coneButton;
    public Button duocylinderButton;
    public Button torisphereButton;
    public Button superDuocylinderButton;
    public Button hopfTorusFamilyButton;
    public Button spherinderButton;
    public Button twistedTorusButton;
    public Button braidedDuocylinderButton;
    public Button twentyFourCellButton;
    /// <summary>
    /// This button is declared between the 24-cell family entries rather than beside other
    /// custom-shape buttons. Field order controls the order the Inspector lists them in, not
    /// behavior.
    /// </summary>
    public Button customShapeButton;
    public Button rectifiedTwentyFourCellButton;
    public Button bitruncatedTwentyFourCellButton;
    public Button runcinatedTwentyFourCellButton;
    public Button cantellatedTwentyFourCellButton;
    public Button truncatedTwentyFourCellButton;
    public Button runcitruncatedTwentyFourCellButton;
    public Button cantitruncatedTwentyFourCellButton;
    public Button omnitruncatedTwentyFourCellButton;
    public Button snubTwentyFourCellButton;
    public Button rectifiedSixHundredCellButton;
    public Button truncatedSixHundredCellButton;
    public Button rectifiedHundredTwentyCellButton;
    public Button cantellatedSixHundredCellButton;
    public Button bitruncatedHundredTwentyCellButton;
    public Button cantitruncatedSixHundredCellButton;
    public Button runcinatedHundredTwentyCellButton;
    public Button cantellatedHundredTwentyCellButton;
    public Button runcitruncatedSixHundredCellButton;
    public Button truncatedHundredTwentyCellButton;
    public Button runcitruncatedHundredTwentyCellButton;
    public Button cantitruncatedHundredTwentyCellButton;
    public Button omnitruncatedHundredTwentyCellButton;
    public Button icosahedralHundredTwentyCellButton;
    public Button smallStellatedHundredTwentyCellButton;
    public Button greatHundredTwentyCellButton;
    public Button grandHundredTwentyCellButton;
    public Button greatStellatedHundredTwentyCellButton;
    public Button grandStellatedHundredTwentyCellButton;
    public Button greatGrandHundredTwentyCellButton;
    public Button greatIcosahedralHundredTwentyCellButton;
    public Button grandSixHundredCellButton;
    public Button greatGrandStellatedHundredTwentyCellButton;
    public Button hundredTwentyCellButton;
    public Button sixHundredCellButton;
    public Button grandAntiprismButton;
    public Button truncatedTesseractButton;
    public Button truncatedSixteenCellButton;
    public Button rectifiedTesseractButton;
    public Button bitruncatedTesseractButton;
    public Button runcinatedTesseractButton;
    public Button cantellatedTesseractButton;
    public Button runcitruncatedSixteenCellButton;
    public Button runcitruncatedTesseractButton;
    public Button cantitruncatedTesseractButton;
    public Button omnitruncatedTesseractButton;
    public Button duoprism33Button;
    public Button duoprism35Button;
    public Button duoprism44Button;
    public Button duoprism46Button;
    public Button duoprism55Button;
    public Button duoprism58Button;
    public Button duoprism68Button;
    public Button duoprism79Button;
    public Button duoprism88Button;
    /// <summary>
    /// Listed after the fixed-size duoprism buttons. Only its field name ties it to the other
    /// duoprism entries.
    /// </summary>
    public Button duoprismCustomButton;
    public Button tetrahedralPrismButton;
    public Button octahedralPrismButton;
    public Button dodecahedralPrismButton;
    public Button icosahedralPrismButton;
    public Button triangularPrismPrismButton;
    public Button pentagonalPrismPrismButton;
    public Button pentagonalAntiprismPrismButton;
    public Button heptagonalAntiprismPrismButton;
    public Button tetrahedralConeButton;
    public Button icosahedralConeButton;
    public Button tetrahedralBipyramidButton;
    public Button dodecahedralBipyramidButton;
    public Button zonotopeButton;
    /// <summary>
    /// Buttons after a shape's main button, such as these zonotope ones, are separate fields. Each
    /// needs its own Inspector assignment.
    /// </summary>
    public Button zonotopeGeneratorCountButton;
    public Button zonotopeSpreadButton;
    public Button zonotopeWShearButton;
    public Button sweepTubeButton;
    public Button sweepTubePathPresetButton;
    public Button sweepTubePathSegmentsButton;
    public Button sweepTubeRadialSegmentsButton;
    public Button sweepTubeRadiusButton;
    public Button sweepTubeWWarpButton;
    public Button d4VoronoiCellButton;
    public Button d4DelaunayCellButton;
    public Button convexHullButton;
    public Button convexHullPresetButton;
    public Button convexHullSpreadButton;
    public Button convexHullWStretchButton;
    public Button customPolyhedralPrismButton;
    public Button customPolyhedralConeButton;
    public Button customPolyhedralSuspensionButton;
    public Button customPolyhedralFamilyButton;
    public Button customPolyhedralScaleButton;
    public Button customPolyhedralHalfLengthWButton;
    public Button halfspaceIntersectionButton;
    public Button halfspaceFamilyButton;
    public Button halfspaceOffsetButton;
    public Button halfspaceSkewButton;
    /// <summary>
    /// Start of the Coxeter–Wythoff button group. Names are kept exactly as declared.
    /// </summary>
    public Button coxeterWythoffCustomButton;
    public Button coxeterWythoffGeneralChainPreviewButton;
    public Button coxeterWythoffGeneralBranchPreviewButton;
    public Button coxeterWythoffGeneralChainSlicePreviewButton;
    public Button coxeterWythoffGeneralBranchSlicePreviewButton;
    public Button coxeterWythoffCustomSliceButton;
    public Button coxeterDiagramButton;
    public Button coxeterActiveNodesButton;
    /// <summary>
    /// Six buttons whose names differ only in a two-digit suffix. They are independent fields with
    /// no array or indexing between them.
    /// </summary>
    public Button coxeterChainM01Button;
    public Button coxeterChainM02Button;
    public Button coxeterChainM03Button;
    public Button coxeterChainM12Button;
    public Button coxeterChainM13Button;
    public Button coxeterChainM23Button;
    public Button coxeterRouteButton;
    public Button coxeterTruthButton;
    /// <summary>
    /// Slice-related buttons, each a separate public Button field.
    /// </summary>
    public Button polytopeSliceButton;
    public Button polytopeSliceSourceButton;
    /// <summary>
    /// Honeycomb buttons. The "Open" variants below are distinct fields from these and are wired
    /// separately.
    /// </summary>
    public Button tesseracticHoneycombButton;
    public Button sixteenCellHoneycombButton;
    public Button twentyFourCellHoneycombButton;
    public Button honeycombLocalWindowButton;
    public Button honeycombLocalWindowSliceButton;
    public Button tesseracticHoneycombOpenButton;
    public Button sixteenCellHoneycombOpenButton;
    public Button twentyFourCellHoneycombOpenButton;
    public Button honeycombLocalWindowOpenButton;
    public Button honeycombLocalWindowSliceOpenButton;
    public Button honeycombLatticeButton;
    public Button honeycombNeighborhoodPresetButton;
    public Button honeycombSlicePresetButton;
    public Button honeycombOriginButton;
    /// <summary>
    /// Four per-axis origin buttons follow a general origin button. The axis-extent buttons after
    /// them repeat the X, Y, Z, W pattern.
    /// </summary>
    public Button honeycombOriginXButton;
    public Button honeycombOriginYButton;
    public Button honeycombOriginZButton;
    public Button honeycombOriginWButton;
    public Button honeycombAxisExtentXButton;
    public Button honeycombAxisExtentYButton;
    public Button honeycombAxisExtentZButton;
    public Button honeycombAxisExtentWButton;
    /// <summary>
    /// Buttons whose names start with "sdf", covering slice, CSG and preset entries. Each is an
    /// independent Inspector slot.
    /// </summary>
    public Button sdfSphereSliceButton;
    public Button sdfEllipsoidSliceButton;
    public Button sdfBoxSliceButton;
    public Button sdfDuocylinderSliceButton;
    public Button sdfConeSliceButton;
    public Button sdfTorusProductSliceButton;
    public Button sdfHyperplaneSliceButton;
    public Button sdfNoiseSliceButton;
    public Button sdfHalfspaceSliceButton;
    public Button sdfQuaternionJuliaSliceButton;
    public Button sdfQuaternionMandelbrotSliceButton;
    public Button sdfCsgUnionSliceButton;
    public Button sdfCsgDifferenceSliceButton;
    public Button sdfCsgIntersectionSliceButton;
    public Button sdfCsgBlendSliceButton;
    public Button sdfFractalPresetButton;
    public Button sdfCsgPresetButton;
    /// <summary>
    /// Remaining shape buttons up to the end of the shape list. Names are used as they stand.
    /// </summary>
    public Button tigerButton;
    public Button threeTorusButton;
    public Button moebiusTubeButton;
    public Button welsatecSurfaceButton;
    public Button spunTrefoilButton;
    public Button torusKnot23Button;
    public Button torusKnot25Button;
    public Button torusKnot27Button;
    public Button torusKnot34Button;
    public Button cubinderButton;

    /// <summary>
    /// A button paired with the overlay controller on the next line. Both are Inspector references.
    /// </summary>
    public Button shapeSelectorOverlayButton;
    /// <summary>
    /// A component reference to the shape selector overlay. Like other component fields, it is null
    /// until assigned.
    /// </summary>
    public ShapeSelectorOverlayController shapeSelectorOverlay;

    public Button showTutorialButton;
    /// <summary>
    /// Onboarding overlay and startup intro references, both set in the Inspector.
    /// </summary>
    public OnboardingOverlayController onboardingOverlay;
    public SelbeDexStartupIntro startupIntro;
    /// <summary>
    /// The Header binds to customShapeUploadLab. The buttons that follow appear under the same
    /// label.
    /// </summary>
    [Header("Custom Shape Lab")]
    public CustomShapeUploadLab customShapeUploadLab;
    public Button customShapeImportLatestButton;
    public Button customShapeReapplyLastButton;
    public Button customShapeOpenFolderButton;
    public Button customShapeWriteJsonTemplateButton;
    public Button customShapeWriteCsvTemplateButton;
    public Button customShapeWriteObjTemplateButton;
    /// <summary>
    /// Mode and scale buttons for OBJ custom shapes. Names are kept as declared.
    /// </summary>
    public Button customShapeObjModeButton;
    public Button customShapeObjPrismScaleButton;
    public Button customShapeObjPrismHalfLengthWButton;
    /// <summary>
    /// The Header binds to the automation panel toggle button. The AI-assistant button below shares
    /// the label.
    /// </summary>
    [Header("Automation")]
    public Button automationPanelToggleButton;
    public Button automationAiAssistantButton;

    /// <summary>
    /// Starts the favorites group, which mixes Buttons, TMP input fields and one legacy Text.
    /// </summary>
    [Header("Favorites")]
    public Button saveShapeFavoriteButton;
    public Button restoreShapeFavoriteButton;
    public Button saveAutomationFavoriteButton;
    public Button saveAutomationFavoriteAsButton;
    public Button applyAutomationFavoriteButton;
    public Button openFavoritesFolderButton;
    public Button clearFavoritesButton;
    /// <summary>
    /// A TextMeshPro input field. Its text is read through its text property, and it is separate
    /// from the group and subgroup inputs further down.
    /// </summary>
    public TMP_InputField environmentPresetNameInput;
    public Button environmentRecallToggleButton;
    public Button pinEnvironmentSelectedButton;
    public Button unpinEnvironmentSelectedButton;
    public Button saveEnvironmentLayoutButton;
    public Button restoreEnvironmentLayoutButton;
    public Button saveEnvironmentPresetButton;
    public Button restoreEnvironmentPresetButton;
    public Button clearEnvironmentLayoutButton;
    public TMP_InputField automationFavoriteNameInput;
    public TMP_InputField automationFavoriteGroupInput;
    public TMP_InputField automationFavoriteSubgroupInput;
    /// <summary>
    /// This is a legacy UnityEngine.UI.Text, not TMP_Text. Assigning a TextMeshPro object here will
    /// not be accepted.
    /// </summary>
    public Text favoritesStatusText;

    /// <summary>
    /// Private and not marked SerializeField, so Unity neither shows nor saves it. It starts null
    /// and can only be given a value by code at runtime.
    /// </summary>
    private RectTransform runtimeAutomationPresetControlsRoot;
    /// <summary>
    /// Like the controls root above, this is runtime-only and starts null until code assigns it.
    /// </summary>
    private RectTransform runtimeAutomationPresetListRoot;

    // -------------------------
    //   CONTROLS
    // -------------------------
    [Header("Controls")]
    public Button inputDeviceDefaultButton;
    /// <summary>
    /// Under the "Controls" header. The input-device buttons here and the remap inputs below are
    /// all Inspector-assigned.
    /// </summary>
    public Button inputKeyboardMouseButton;
    public Button inputControllerButton;
    public Button inputPreviousGamepadButton;
    public Button inputNextGamepadButton;
    public Button inputAnyGamepadButton;
    public Button inputRefreshGamepadsButton;
    /// <summary>
    /// Five TMP input fields take remap data as text. Any parsing of these strings happens wherever
    /// their text is read.
    /// </summary>
    public TMP_InputField inputRemapPlaneInput;
    public TMP_InputField inputKeyboardNegativeKeyInput;
    public TMP_InputField inputKeyboardPositiveKeyInput;
    public TMP_InputField inputControllerNegativeKeyInput;
    public TMP_InputField inputControllerPositiveKeyInput;
    public Button inputPickKeyboardNegativeButton;
    public Button inputPickKeyboardPositiveButton;
    public Button inputCancelKeyboardPickButton;
    public Button inputApplyKeyboardRemapButton;
    public Button inputApplyControllerRemapButton;
    public Button inputRestoreBindingsButton;
    public Button xrRefreshRuntimeButton;
    /// <summary>
    /// Five legacy Text fields for status and binding readouts. Each is a uGUI Text component, not
    /// TextMeshPro.
    /// </summary>
    public Text inputGamepadDeviceStatusText;
    public Text inputPreferenceStatusText;
    public Text inputContextStatusText;
    public Text keyboardHoverStatusText;
    public Text keyboardBindingListText;

    /// <summary>
    /// The Header binds to the graph workspace toggle. Every Math Lab field down to the course
    /// preset menu controller appears under it.
    /// </summary>
    [Header("Math Lab")]
    public Button graphWorkspaceToggleButton;
    public Button graphFunctionSineButton;
    public Button graphFunctionGaussianButton;
    public Button graphFunctionSaddleButton;
    public Button graphFunctionRippleButton;
    public Button graphFunctionMexicanHatButton;
    public Button graphCoursePresetsToggleButton;
    public TMP_InputField graphCustomExpressionInput;
    public Button graphApplyCustomExpressionButton;
    public Button graphImportLatestFunctionButton;
    public Button graphReapplyLastUploadedFunctionButton;
    public Button graphOpenFunctionFolderButton;
    public Button graphCreateFunctionTemplateButton;
    public Button graphScanLatestButton;
    public Button graphReapplyLastEquationButton;
    public Button graphPhotoOverlayToggleButton;
    public Button graphPhotoCaptureButton;
    public Button graphPhotoFrameLargerButton;
    public Button graphPhotoFrameSmallerButton;
    /// <summary>
    /// A TMP input field. Its content lives only in the UI element unless some code reads and
    /// stores it.
    /// </summary>
    public TMP_InputField graphLlmApiKeyInput;
    public Button graphSaveLlmApiKeyButton;
    public Button graphClearLlmApiKeyButton;
    public TMP_InputField graphLlmEndpointInput;
    public TMP_InputField graphLlmModelInput;
    public Button graphApplyLlmConfigButton;
    public Button graphCycleScanProviderButton;
    public Button graphRetryFailedScansButton;
    public Button graphClearFailedScansButton;
    /// <summary>
    /// A uGUI Toggle. Its isOn value is a bool, and onValueChanged fires when that value changes.
    /// </summary>
    public Toggle graphFlowToggle;
    /// <summary>
    /// A component reference to the course preset menu controller, assigned in the Inspector.
    /// </summary>
    public CoursePresetMenuController coursePresetMenuController;

    // -------------------------
    //   GEOMETRY SPACE
    // -------------------------
    [Header("Geometry Space")]
    public Button euclideanButton;
    /// <summary>
    /// This Header attaches to poincareButton alone. Each of the three geometry buttons has its own
    /// label line in the Inspector.
    /// </summary>
    [Header("Geometry Space")]
    public Button poincareButton;
    [Header("Geometry Space")]
    public Button kleinButton;
    /// <summary>
    /// A uGUI Slider. Its value is a float clamped between minValue and maxValue, which are set on
    /// the component.
    /// </summary>
    public Slider hyperbolicCurvatureDial;

    // -------------------------
    //   DIMENSION CONTROL
    // -------------------------
    [Header("Dimension Control")]
    public TMP_InputField dimensionInput;

    // -------------------------
    //   VISUAL LAYERS
    // -------------------------
    [Header("Visual Layers")]
    public RectTransform desktopInspectorVisualSectionRoot;
    /// <summary>
    /// Header transforms for the inspector's visual section, referenced so their layout can be
    /// reached from code.
    /// </summary>
    public RectTransform desktopInspectorVisibilityHeader;
    public RectTransform desktopInspectorPresetsHeader;
    public RectTransform desktopInspectorBackgroundSectionRoot;
    public Button editObjectsBackgroundControlsButton;
    /// <summary>
    /// A Toggle and color controls for the edit-objects background. They are separate from
    /// passthroughToggle further down.
    /// </summary>
    public Toggle editObjectsPassthroughToggle;
    public MenuColorPickerControl editObjectsBackgroundColorPicker;
    public Slider editObjectsBackgroundOpacityDial;
    /// <summary>
    /// Eight Toggles, each a plain uGUI Toggle field with a bool isOn state.
    /// </summary>
    public Toggle numberingToggle;
    public Toggle vertexToggle;
    public Toggle edgeToggle;
    public Toggle faceToggle;
    public Toggle shadingToggle;
    public Toggle parallelOverlayToggle;
    public Toggle highContrastToggle;
    public Toggle psychedelicModeToggle;
    public Toggle rotateSfxToggle;
    public Toggle passthroughToggle;
    /// <summary>
    /// A Slider. Its range comes from the component's min and max settings in the scene.
    /// </summary>
    public Slider colorCycleSpeedDial;
    public Button edgeVisibilityModeButton;
    /// <summary>
    /// Each effect section has a header Button, a legacy Text label and a cycle Button: three
    /// fields per section for vertex, edge and face.
    /// </summary>
    public Button vertexEffectSectionHeaderButton;
    public Text vertexEffectSectionHeaderLabel;
    public Button vertexEffectCycleButton;
    public Button edgeEffectSectionHeaderButton;
    public Text edgeEffectSectionHeaderLabel;
    public Button edgeEffectCycleButton;
    /// <summary>
    /// Preset buttons, each assigned individually in the Inspector.
    /// </summary>
    public Button edgePsychedelicPresetButton;
    public Button rainbowEdgePsychedelicPresetButton;
    public Button continuousSmoothPresetButton;
    public Button smoothShellPresetButton;
    public Button prismaticPointColorPresetButton;
    public Button spectralFilamentPresetButton;
    public Button faceEffectSectionHeaderButton;
    public Text faceEffectSectionHeaderLabel;
    public Button faceEffectCycleButton;
    /// <summary>
    /// Color ramp and palette buttons, four of each.
    /// </summary>
    public Button faceColorRampButton;
    public Button faceColorRampNextStopButton;
    public Button faceColorRampAddStopButton;
    public Button faceColorRampRemoveStopButton;
    public Button facePaletteButton;
    public Button facePaletteNextFaceButton;
    public Button facePaletteAddColorButton;
    public Button facePaletteRemoveColorButton;
    /// <summary>
    /// Surface texture buttons. Previous, next and clear come before the named presets, and refresh
    /// and import come after them.
    /// </summary>
    public Button surfaceTexturePreviousButton;
    public Button surfaceTextureNextButton;
    public Button surfaceTextureClearButton;
    public Button surfaceTextureSilverButton;
    public Button surfaceTextureGoldButton;
    public Button surfaceTextureWoodButton;
    public Button surfaceTextureDarkWoodButton;
    public Button surfaceTextureSteelButton;
    public Button surfaceTextureMarbleButton;
    public Button surfaceTextureObsidianButton;
    public Button surfaceTextureCarbonFiberButton;
    public Button surfaceTextureContourButton;
    public Button surfaceTextureNeonGridButton;
    public Button surfaceTextureSpectralFilamentButton;
    public Button surfaceTextureRefreshButton;
    public Button surfaceTextureImportLatestButton;
    /// <summary>
    /// A TMP input field whose text is paired with the import-URL button below.
    /// </summary>
    public TMP_InputField surfaceTextureUrlInput;
    public Button surfaceTextureImportUrlButton;

    /// <summary>
    /// The Header binds to the still-export button. All seven creator export buttons fall under it.
    /// </summary>
    [Header("Creator Export")]
    public Button creatorExportStillButton;
    public Button creatorExportSequenceButton;
    public Button creatorExportInterchangeBundleButton;
    public Button creatorExportMeshFormatsButton;
    public Button creatorExportMathDataFormatsButton;
    public Button creatorExportVectorPhysicsFormatsButton;
    public Button creatorExportOpenFolderButton;

    /// <summary>
    /// Three diagnostics buttons and a legacy Text for bug report status.
    /// </summary>
    [Header("Diagnostics")]
    public Button reportBugButton;
    public Button bugReportUploadRequestButton;
    public Button bugReportOpenFolderButton;
    public Button bugReportCopyPathButton;
    public Text bugReportStatusText;

    /// <summary>
    /// The Header binds to the demo preset controller. The three cycle and apply buttons follow it.
    /// </summary>
    [Header("Curated Demos")]
    public DemoScenePresetController demoScenePresetController;
    public Button demoCyclePreviousButton;
    public Button demoCycleNextButton;
    public Button demoApplyCurrentButton;

    // -------------------------
    //   SIZE & MODE DIALS
    // -------------------------
    [Header("Size Dials")]
    public Slider shapeScaleDial;
    /// <summary>
    /// Sliders under "Size Dials". Each holds a float between the min and max set on the component.
    /// </summary>
    public Slider vertexSizeDial;
    public Slider vertexOpacityDial;
    public Slider vertexTrailLifetimeDial;

    public Slider edgeThicknessDial;
    public Slider faceOpacityDial;
    /// <summary>
    /// Two duocylinder continuity sliders. Their captions are held in the private Text fields
    /// declared below.
    /// </summary>
    public Slider duocylinderMeshContinuityDial;
    public Slider duocylinderColorContinuityDial;
    /// <summary>
    /// Two separate Sliders for duoprism side counts. A Slider's value is a float unless
    /// wholeNumbers is enabled on the component.
    /// </summary>
    public Slider duoprismSidesADial;
    public Slider duoprismSidesBDial;
    public Slider honeycombExtentDial;
    public Slider honeycombSpacingDial;
    public Slider sdfSliceWDial;
    public Slider sdfSliceThicknessDial;
    public Slider sdfGridResolutionDial;
    public Slider sdfFractalIterationsDial;
    public Slider sdfFractalBailoutDial;
    public Slider sdfCsgBlendDial;
    /// <summary>
    /// Private legacy Text fields. They are not serialized, so they stay null until code assigns
    /// them.
    /// </summary>
    private Text meshContinuityDialLabel;
    private Text colorContinuityDialLabel;
    private Text smoothSurfaceGuidanceText;
    /// <summary>
    /// Private body roots for two sections, available only at runtime once code sets them.
    /// </summary>
    private RectTransform visualLayersBodyRoot;
    private RectTransform sizeModesBodyRoot;

    // -------------------------
    //   COLOR THEME BUTTONS
    // -------------------------
    [Header("Color Themes")]
    public Button colorButton1;
    /// <summary>
    /// This Header draws its own label above colorButton2, separate from the ones on the
    /// neighboring color buttons.
    /// </summary>
    [Header("Color Themes")]
    public Button colorButton2;
    [Header("Color Themes")]
    public Button colorButton3;
    /// <summary>
    /// Three color pickers for vertex, edge and face, each a MenuColorPickerControl reference from
    /// the Inspector.
    /// </summary>
    public MenuColorPickerControl vertexColorPicker;
    public MenuColorPickerControl edgeColorPicker;   // -> EDGE
    public MenuColorPickerControl faceColorPicker;   // -> FACE
    /// <summary>
    /// Five pickers for menu colors, followed by three sliders and a reset button for menu
    /// appearance.
    /// </summary>
    public MenuColorPickerControl menuPanelColorPicker;
    public MenuColorPickerControl menuButtonColorPicker;
    public MenuColorPickerControl menuAccentColorPicker;
    public MenuColorPickerControl menuInputColorPicker;
    public MenuColorPickerControl menuBackgroundColorPicker;
    public Slider menuOpacityDial;
    public Slider menuBackgroundOpacityDial;
    public Slider menuTextBrightnessDial;
    public Button menuThemeResetButton;
    /// <summary>
    /// A private Image, fully qualified with its namespace. It is not serialized and starts null.
    /// </summary>
    private UnityEngine.UI.Image desktopMenuBackgroundTint;
    /// <summary>
    /// Starts at 0f, the same value as DefaultMenuBackgroundOpacity below. Unlike the constant,
    /// this field can change at runtime.
    /// </summary>
    private float menuBackgroundOpacity = 0f;
    /// <summary>
    /// The default menu opacity is 0.995, just under fully opaque 1.0.
    /// </summary>
    private const float DefaultMenuOpacity = 0.995f;
    /// <summary>
    /// A default of 0 means fully transparent if used as an alpha.
    /// </summary>
    private const float DefaultMenuBackgroundOpacity = 0f;
    /// <summary>
    /// A default of 1 is the top of a 0-to-1 range.
    /// </summary>
    private const float DefaultMenuTextBrightness = 1f;
    /// <summary>
    /// A constant height of 140 for one background section state. The solid-state constant below is
    /// 454, which is 314 larger.
    /// </summary>
    private const float DesktopBackgroundPassthroughSectionHeight = 140f;
    private const float DesktopBackgroundSolidSectionHeight = 454f;

    // -------------------------
    //   MODE BUTTONS
    // -------------------------
    [Header("Modes")]
    public Button interactionModeButton1;
    [Header("Modes")]
    public Button interactionModeButton2;

    // -------------------------
    //   RESET / ROTATION / MODE EXTRAS
    // -------------------------
    [Header("Reset & Rotation")]
    public Toggle autoRotateToggle;
    public Toggle autoRotateWanderToggle;
    public Toggle wanderPlaneXYToggle;
    public Toggle wanderPlaneXZToggle;
    public Toggle wanderPlaneXWToggle;
    public Toggle wanderPlaneYZToggle;
    public Toggle wanderPlaneYWToggle;
    public Toggle wanderPlaneZWToggle;
    /// <summary>
    /// Toggles and buttons for multi-shape mode, focus view, shape selection, deletion and reset.
    /// </summary>
    public Toggle multiShapeModeToggle;
    public Toggle focusViewToggle;
    public Button selectPreviousShapeButton;
    public Button selectNextShapeButton;
    public Button deleteCurrentShapeButton;
    public Button deleteAllShapesButton;
    public Button resetButton;

    // -------------------------
    // Exit game
    // -------------------------
    public Button exitGameButton;

    /// <summary>
    /// The Header binds to the status Text. A key input and five buttons follow.
    /// </summary>
    [Header("Dev License")]
    public Text devLicenseStatusText;
    public TMP_InputField devLicenseKeyInput;
    public Button devLicenseActivateDeviceButton;
    public Button devLicenseCopyDeviceIdButton;
    public Button devLicenseRefreshButton;
    public Button devLicenseShowTokenPathButton;
    public Button devLicenseInstallEmbeddedTokenButton;

    [Header("Updates")]
    public TMP_Text updateStatusText;
    public Button updateCheckButton;
    public Button updateDownloadButton;
    /// <summary>
    /// A private runtime-only root transform that starts null.
    /// </summary>
    private RectTransform runtimeUpdateControlsRoot;
    /// <summary>
    /// A Coroutine is the handle returned by StartCoroutine. Holding it lets StopCoroutine end that
    /// exact routine, and it is null while none is stored.
    /// </summary>
    private UnityEngine.Coroutine updateCheckCoroutine;

    [Header("Status (Optional)")]
    public TMP_Text modeText;
    public TMP_Text messageText;
    /// <summary>
    /// A Coroutine handle like updateCheckCoroutine. It starts null.
    /// </summary>
    private Coroutine messageRoutine;
    /// <summary>
    /// Six private row transforms that are not serialized, so code must assign them.
    /// </summary>
    private RectTransform vertexToggleRow;
    private RectTransform edgeToggleRow;
    private RectTransform vertexSizeInlineRow;
    private RectTransform vertexOpacityInlineRow;
    private RectTransform vertexTrailLifetimeInlineRow;
    private RectTransform edgeThicknessInlineRow;
    /// <summary>
    /// Defaults to false, as all C# bool fields do.
    /// </summary>
    private bool inlineVisualSizeControlsConfigured;
    /// <summary>
    /// Nine bool flags, three each for vertex, edge and face, written as false explicitly, which
    /// matches the default a bool field already has.
    /// </summary>
    private bool desktopVertexEffectsExpandedWhileOff = false;
    private bool desktopEdgeEffectsExpandedWhileOff = false;
    private bool desktopFaceEffectsExpandedWhileOff = false;
    private bool desktopVertexEffectsUserCollapsed = false;
    private bool desktopEdgeEffectsUserCollapsed = false;
    private bool desktopFaceEffectsUserCollapsed = false;
    private bool desktopVertexEffectsWereActive = false;
    private bool desktopEdgeEffectsWereActive = false;
    private bool desktopFaceEffectsWereActive = false;
    /// <summary>
    /// Starts at FiveCell rather than at the enum's zero value, so this initializer sets its value
    /// before any code reads it.
    /// </summary>
    private Shape4D.Shape4DType lastCatalogLoadShape = Shape4D.Shape4DType.FiveCell;
    /// <summary>
    /// Starts false and lives on the component instance, so each UIManager keeps its own value.
    /// </summary>
    private bool controlsCategoryListenerBound = false;
    /// <summary>
    /// Starts at None and is held on this instance until code assigns another member of
    /// KeyboardRemapPickTarget.
    /// </summary>
    private KeyboardRemapPickTarget activeKeyboardRemapPickTarget = KeyboardRemapPickTarget.None;

}
