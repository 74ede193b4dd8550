// The main scene of MineMex built in code: its objects, their components and the inspector references
// their code reads and never finds itself. Everything else the program's own code finds or builds.
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Builds the scene by hand. Each top-level object comes from Root, which creates it inactive and
/// appends it to roots, so no Awake or OnEnable runs while Build assigns references. The last loop
/// of Build then activates the roots in the order they were created.
/// </summary>
public static class MainScene
{
    // The sidebar holds a row with a control for each of UIManager's button, toggle, slider, input, colour picker and text label fields.
    private static readonly Type[] SidebarControls =
    {
        typeof(Button), typeof(Toggle), typeof(Slider), typeof(TMP_InputField), typeof(MenuColorPickerControl), typeof(Text), typeof(TMP_Text)
    };

    // Objects are built inactive, wired, then woken in the order built (as a scene load wakes them).
    // Without the licence gate the scene is the one tests see behind it.
    public static void Build(bool withLicenseGate = true)
    {
        // Creation order is activation order. A root's components wake when the final loop reaches
        // it, so earlier roots have run Awake and OnEnable before later ones are activated.
        // Reordering the Root calls below changes which objects are awake when another wakes.
        List<GameObject> roots = new List<GameObject>();

        Camera camera = Root<Camera>(roots, "Main Camera");
        // The MainCamera tag is what Camera.main looks up, so code that reaches the camera through
        // Camera.main finds this one.
        camera.gameObject.tag = "MainCamera";
        // With its default rotation the camera looks along +z, so from z = -6 it faces the origin,
        // where Root leaves the tesseract.
        camera.transform.position = new Vector3(0f, 0f, -6f);
        camera.gameObject.AddComponent<AudioListener>();
        // The orbit controller's target is assigned once the tesseract exists, below.
        OrbitCameraController orbit = camera.gameObject.AddComponent<OrbitCameraController>();

        XRRuntimeBootstrap xrBootstrap = Root<XRRuntimeBootstrap>(roots, "XRRuntimeBootstrap");
        xrBootstrap.targetCamera = camera;
        // UI elements receive pointer and keyboard events only through an EventSystem with an
        // input module; the canvas's GraphicRaycaster below lets those events reach its elements.
        Root<EventSystem>(roots, "EventSystem").gameObject.AddComponent<StandaloneInputModule>();
        // Adding a Canvas turns the object's Transform into a RectTransform, so Child gives every
        // screen built under it a RectTransform as well.
        Canvas canvas = Root<Canvas>(roots, "Canvas");
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.gameObject.AddComponent<CanvasScaler>();
        canvas.gameObject.AddComponent<GraphicRaycaster>();

        Rotatable4DObject tesseract = Root<Rotatable4DObject>(roots, "Tesseract");
        // The chain runs from input to controller to object: RotationPlaneInput drives
        // Rotatable4DController, which turns Rotatable4DObject, and all three share the Tesseract
        // object.
        Rotatable4DController tesseractController = tesseract.gameObject.AddComponent<Rotatable4DController>();
        tesseractController.rotatableTarget = tesseract;
        RotationPlaneInput rotationInput = tesseract.gameObject.AddComponent<RotationPlaneInput>();
        rotationInput.targetController = tesseractController;
        // The bindings are applied while the object is still inactive, before any of its
        // components wake.
        rotationInput.ApplyDefaultBindings();
        orbit.target = tesseract.transform;

        // Every cross-link below is a plain field assignment made before the activation loop, so a
        // manager that reads one in Awake finds it already set.
        GeometryManager geometry = Root<GeometryManager>(roots, "GeometryManager");
        LabelManager labels = Root<LabelManager>(roots, "LabelManager");
        OverlayManager overlay = Root<OverlayManager>(roots, "OverlayManager");
        ThemeManager theme = Root<ThemeManager>(roots, "ThemeManager");
        ModeManager mode = Root<ModeManager>(roots, "ModeManager");
        ObjectRegistry registry = Root<ObjectRegistry>(roots, "ObjectRegistry");
        TesseractChallengeManager challenge = Root<TesseractChallengeManager>(roots, "TesseractChallengeManager");
        RuntimeDiagnosticsReporter diagnostics = Root<RuntimeDiagnosticsReporter>(roots, "RuntimeDiagnosticsReporter");
        // The same RotationPlaneInput instance is shared by the challenge, the XR bootstrap, the
        // geometry manager and several controllers further down.
        challenge.playerInput = rotationInput;
        xrBootstrap.rotationInput = rotationInput;
        geometry.labelManager = labels;
        geometry.primaryRotatable = tesseract;
        geometry.primaryRotationInput = rotationInput;
        // The geometry manager and the rotation input hold references to each other.
        rotationInput.geometryManager = geometry;
        mode.geometryManager = geometry;
        mode.overlayManager = overlay;
        mode.labelManager = labels;

        // The materials, prefabs (kept in an inactive holder) and overlay layer the visual managers are given in the inspector.
        theme.highContrastTheme = new Material(Shader.Find("Unlit/Color")) { name = "HighContrast", color = Color.white };
        theme.colorThemes = new[]
        {
            new Material(Shader.Find("Standard")) { name = "ThemeCool", color = new Color(0.3f, 0.75f, 1f, 1f) },
            new Material(Shader.Find("Standard")) { name = "ThemeWarm", color = new Color(1f, 0.6f, 0.25f, 1f) },
            new Material(Shader.Find("Standard")) { name = "ThemeMono", color = new Color(0.85f, 0.85f, 0.85f, 1f) }
        };
        // The holder is never added to roots, so it stays inactive for good. Objects under it are
        // templates whose components neither wake nor render while they stay there.
        GameObject prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        // The holder has a plain Transform, so Child gives this template a plain Transform too,
        // carrying the world-space TextMeshPro component rather than a UI text.
        GameObject vertexLabel = Child<TextMeshPro>(prefabs.transform, "VertexLabel").gameObject;
        // Only the vertex label type gets a group here.
        labels.labelGroups.Add(new LabelGroup { labelType = LabelType.Vertex, labelPrefab = vertexLabel });
        Slice4DVisualizer sliceMarkers = Root<Slice4DVisualizer>(roots, "WSliceMarkers");
        sliceMarkers.sourceObject = tesseract;
        sliceMarkers.sourceController = tesseractController;
        // The slice markers read the tesseract and its controller, then their object is registered
        // with the overlay manager.
        overlay.RegisterOverlay(sliceMarkers.gameObject);

        // The hyperbolic point cloud with its depth colours and geodesics; R draws a new one.
        HyperbolicManager hyperbolic = Root<HyperbolicManager>(roots, "HyperbolicManager");
        // CreatePrimitive makes an active sphere, with a collider, at the top of the scene. Moving
        // it under the inactive holder keeps it from rendering or colliding as a stray object.
        hyperbolic.pointPrefab = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        hyperbolic.pointPrefab.transform.SetParent(prefabs.transform, false);
        hyperbolic.depthColor = new Gradient();
        // Depth colour runs from blue at 0 to pink at 1, fully opaque at both ends.
        hyperbolic.depthColor.SetKeys(
            new[] { new GradientColorKey(new Color(0.15f, 0.3f, 1f, 1f), 0f), new GradientColorKey(new Color(1f, 0.35f, 0.8f, 1f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        hyperbolic.geodesicMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Geodesic" };

        // UIManager is not a root of its own. It sits on the canvas, so it wakes with the canvas,
        // before any root created after the canvas, such as ShadingManager, FocusViewController
        // and the hotkey controller.
        UIManager ui = canvas.gameObject.AddComponent<UIManager>();
        ui.geometryManager = geometry;
        ui.modeManager = mode;
        ui.labelManager = labels;
        ui.themeManager = theme;
        ui.overlayManager = overlay;
        // These controllers are created as roots inline and are reached afterwards only through
        // UIManager's fields.
        ui.shadingManager = Root<ShadingManager>(roots, "ShadingManager");
        ui.shadingManager.smoothShadingMaterial = new Material(Shader.Find("Standard")) { name = "SmoothShading" };
        ui.focusViewController = Root<FocusViewController>(roots, "FocusViewController");
        ui.focusViewController.labelManager = labels;
        ui.focusViewController.overlayManager = overlay;
        ui.interchangeExportController = Root<InterchangeExportController>(roots, "InterchangeExportController");
        ui.demoScenePresetController = Root<DemoScenePresetController>(roots, "DemoScenePresetController");
        // The mode manager and the UI manager reference each other.
        mode.uiManager = ui;
        WorkspaceHotkeyController hotkeys = Root<WorkspaceHotkeyController>(roots, "WorkspaceHotkeyController");
        hotkeys.uiManager = ui;
        Root<AccessibilityManager>(roots, "AccessibilityManager").themeManager = theme;
        DebugOverlayController debugOverlay = Root<DebugOverlayController>(roots, "DebugOverlayController");
        debugOverlay.modeManager = mode;
        debugOverlay.geometryManager = geometry;
        debugOverlay.objectRegistry = registry;
        Root<KeybindLegendController>(roots, "KeybindLegendController").rotationInput = rotationInput;
        Root<MinimalHUDBuilder>(roots, "MinimalHUDBuilder");
        Root<FeedbackAudioController>(roots, "FeedbackAudioController").rotationInput = rotationInput;
        Root<InputRemapController>(roots, "InputRemapController").rotationInput = rotationInput;
        Root<CustomShapeUploadLab>(roots, "CustomShapeUploadLab");
        Root<ShapeAutomationPlayer>(roots, "ShapeAutomationPlayer");
        Root<CreatorExportController>(roots, "CreatorExportController");
        Root<RuntimeAutomationBootstrap>(roots, "RuntimeAutomationBootstrap");
        ChallengeReplayRecorder replay = Root<ChallengeReplayRecorder>(roots, "ChallengeReplayRecorder");
        replay.rotationInput = rotationInput;
        replay.playbackController = tesseractController;
        // The recorder is given the shared rotation input, the tesseract's controller and the
        // challenge manager.
        replay.challengeManager = challenge;

        // Math Lab: the workspace root holds the graphed surface; the scanner and upload lab sit beside the controller.
        GraphWorkspaceController graphWorkspace = Root<GraphWorkspaceController>(roots, "GraphWorkspace");
        // The scanner, upload lab and photo overlay share the controller's object, so they wake
        // with it.
        graphWorkspace.gameObject.AddComponent<GraphEquationScanner>();
        graphWorkspace.gameObject.AddComponent<GraphFunctionUploadLab>();
        graphWorkspace.gameObject.AddComponent<GraphPhotoCaptureOverlay>();
        // Under a plain Transform, Child makes plain Transform children, unlike the screens built
        // under the canvas.
        graphWorkspace.workspaceRoot = Child<Transform>(graphWorkspace.transform, "GraphWorkspaceRoot").gameObject;
        Child<FunctionSurfaceGrapher>(graphWorkspace.workspaceRoot.transform, "FunctionSurface");
        ui.graphWorkspaceController = graphWorkspace;

        // Screens on the canvas, each shown and hidden through its own canvas group; the sidebar is the feature menu.
        // The screens the VR menus place in the world are canvases of their own.
        SidebarVisibilityController sidebar = Child<SidebarVisibilityController>(canvas.transform, "FeatureMenu");
        sidebar.gameObject.AddComponent<Canvas>();
        sidebar.targetGroup = sidebar.gameObject.AddComponent<CanvasGroup>();
        // For every public or [SerializeField] instance field of UIManager whose declared type is
        // exactly one of SidebarControls and is still null, this makes a row and a control and
        // stores the control in the field. A field whose type is only a subclass of a listed type
        // does not match, and a field already set is left alone.
        foreach (FieldInfo field in typeof(UIManager).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            bool serialized = field.IsPublic || field.IsDefined(typeof(SerializeField), false);
            if (serialized && Array.IndexOf(SidebarControls, field.FieldType) >= 0 && field.GetValue(ui) == null)
            {
                // For a Toggle field named vertexToggle, this makes a row vertexToggle_Row holding
                // an object vertexToggle with the Toggle on it.
                Transform row = Child<RectTransform>(sidebar.transform, field.Name + "_Row");
                // TMP_Text is abstract and cannot be added as a component, so its fields receive
                // the concrete UI subclass TextMeshProUGUI, which such a field can hold.
                Type control = field.FieldType == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : field.FieldType;
                field.SetValue(ui, Child<RectTransform>(row, field.Name).gameObject.AddComponent(control));
            }
        }

        // The hotkeys and the focus view work the sidebar's own controls; the trail dial starts at the default lifetime.
        hotkeys.vertexToggle = ui.vertexToggle;
        hotkeys.edgeToggle = ui.edgeToggle;
        hotkeys.faceToggle = ui.faceToggle;
        hotkeys.numberingToggle = ui.numberingToggle;
        hotkeys.shadingToggle = ui.shadingToggle;
        hotkeys.highContrastToggle = ui.highContrastToggle;
        hotkeys.psychedelicModeToggle = ui.psychedelicModeToggle;
        hotkeys.resetButton = ui.resetButton;
        hotkeys.selectPreviousShapeButton = ui.selectPreviousShapeButton;
        hotkeys.selectNextShapeButton = ui.selectNextShapeButton;
        hotkeys.demoPreviousButton = ui.demoCyclePreviousButton;
        hotkeys.demoNextButton = ui.demoCycleNextButton;
        hotkeys.demoApplyButton = ui.demoApplyCurrentButton;
        ui.focusViewController.focusToggle = ui.focusViewToggle;
        ui.vertexTrailLifetimeDial.value = GeometryManager.DefaultVertexTrailLifetimeSeconds;

        // The sidebar's replay button plays the last challenge replay.
        Transform replayRow = Child<RectTransform>(sidebar.transform, "playLastReplayButton_Row");
        Child<Button>(replayRow, "playLastReplayButton").onClick.AddListener(replay.PlayLastReplay);

        // The shape dials span the values GeometryManager takes for them.
        Span(ui.shapeScaleDial, 0.35f, 2.5f, false);
        Span(ui.duoprismSidesADial, 3f, 24f, true);
        Span(ui.duoprismSidesBDial, 3f, 24f, true);
        Span(ui.honeycombExtentDial, 1f, 3f, true);
        // Some dial ends come from constants on GeometryManager and SdfAuthoringSettings4D, so
        // changing those constants moves the dial ends with them.
        Span(ui.honeycombSpacingDial, GeometryManager.MinHoneycombSpacing, 5f, false);
        Span(ui.sdfSliceWDial, -1.5f, 1.5f, false);
        Span(ui.sdfSliceThicknessDial, 0.035f, 0.36f, false);
        Span(ui.sdfGridResolutionDial, 6f, 20f, true);
        Span(ui.sdfFractalIterationsDial, SdfAuthoringSettings4D.MinFractalIterations, SdfAuthoringSettings4D.MaxFractalIterations, true);
        Span(ui.sdfFractalBailoutDial, SdfAuthoringSettings4D.MinFractalBailout, SdfAuthoringSettings4D.MaxFractalBailout, false);
        Span(ui.sdfCsgBlendDial, SdfAuthoringSettings4D.MinCsgBlend, SdfAuthoringSettings4D.MaxCsgBlend, false);

        // The vertex size, edge thickness and curvature dials span their multipliers.
        Span(ui.vertexSizeDial, GeometryManager.MinVertexSizeMultiplier, 1.5f, false);
        Span(ui.edgeThicknessDial, 0.02f, 2f, false);
        Span(ui.hyperbolicCurvatureDial, 0.1f, 3f, false);

        SettingsPanelController settings = Child<SettingsPanelController>(canvas.transform, "SettingsPanel");
        settings.panelGroup = settings.gameObject.AddComponent<CanvasGroup>();
        settings.rotationInput = rotationInput;
        settings.orbitCamera = orbit;
        settings.challengeManager = challenge;
        // Its quick buttons, and a button for each handler the scene's listeners call.
        SettingsQuickButtonBinder quickButtons = settings.gameObject.AddComponent<SettingsQuickButtonBinder>();
        quickButtons.settings = settings;
        // GetFields with no flags returns public fields only, so a non-public Button field on the
        // binder stays unset.
        foreach (FieldInfo field in typeof(SettingsQuickButtonBinder).GetFields())
        {
            if (field.FieldType == typeof(Button))
            {
                field.SetValue(quickButtons, Child<Button>(settings.transform, field.Name));
            }
        }
        // These three buttons are wired to the panel's handlers directly, not through the binder.
        Child<Button>(settings.transform, "KeyboardMouseControlsButton").onClick.AddListener(settings.SelectKeyboardMouseControls);
        Child<Button>(settings.transform, "ControllerControlsButton").onClick.AddListener(settings.SelectControllerControls);
        Child<Button>(settings.transform, "GuideButton").onClick.AddListener(settings.OpenGuide);
        FirstRunSetupController firstRun = Child<FirstRunSetupController>(canvas.transform, "FirstRunSetup");
        firstRun.panelGroup = firstRun.gameObject.AddComponent<CanvasGroup>();
        OnboardingOverlayController onboarding = Child<OnboardingOverlayController>(canvas.transform, "OnboardingOverlay");
        onboarding.overlayGroup = onboarding.gameObject.AddComponent<CanvasGroup>();
        onboarding.gameObject.AddComponent<Canvas>();
        // The onboarding texts are TextMeshProUGUI, while the next button's label is a legacy Text
        // on a child of that button.
        onboarding.bodyText = Child<TextMeshProUGUI>(onboarding.transform, "Body");
        onboarding.progressText = Child<TextMeshProUGUI>(onboarding.transform, "Progress");
        onboarding.previousButton = Child<Button>(onboarding.transform, "PreviousButton");
        onboarding.nextButton = Child<Button>(onboarding.transform, "NextButton");
        onboarding.closeButton = Child<Button>(onboarding.transform, "CloseButton");
        onboarding.nextButtonLabel = Child<Text>(onboarding.nextButton.transform, "Label");
        CoursePresetMenuController courses = Child<CoursePresetMenuController>(canvas.transform, "CoursePresetMenu");
        courses.panelGroup = courses.gameObject.AddComponent<CanvasGroup>();
        courses.gameObject.AddComponent<Canvas>();
        // The menu's content root is an empty RectTransform under the menu.
        courses.contentRoot = Child<RectTransform>(courses.transform, "Content");
        ui.coursePresetMenuController = courses;
        // These two overlays get only their own nested Canvas here.
        Child<ShapeSelectorOverlayController>(canvas.transform, "ShapeSelectorOverlay").gameObject.AddComponent<Canvas>();
        Child<ShapeAutomationPanelController>(canvas.transform, "ShapeAutomationPanel").gameObject.AddComponent<Canvas>();

        // VR: the rig, the hands and the quick menu; idle until an XR runtime is running.
        QuestHandsAndControllersRig rig = Root<QuestHandsAndControllersRig>(roots, "QuestHandsAndControllersRig");
        // The rig's primary content is the tesseract's transform, the same one the orbit camera
        // targets.
        rig.primaryContentRoot = tesseract.transform;
        Root<VrHapticsRouter>(roots, "VrHapticsRouter");
        Root<QuestXriUiBridge>(roots, "QuestXriUiBridge");
        Root<HandRotationController>(roots, "HandRotationController");
        Root<ObjectManipulator>(roots, "ObjectManipulator");
        Root<ActiveShapeManualRotationController>(roots, "ActiveShapeManualRotationController");
        Root<GraphWorkspaceVrInteractor>(roots, "GraphWorkspaceVrInteractor");
        VrQuickMenuController quickMenu = Root<VrQuickMenuController>(roots, "VrQuickMenuController");
        quickMenu.runtimeDiagnosticsReporter = diagnostics;
        quickMenu.enableRuntimeLogSendAction = true;

        Root<SelbeDexStartupIntro>(roots, "SelbeDexStartupIntro");
        // When included, the licence gate is the last root created, so it is the last one
        // activated.
        if (withLicenseGate)
        {
            Root<LicenseGateController>(roots, "LicenseGateController");
        }

        // Activation runs each root's Awake and OnEnable now, in creation order; Start runs later,
        // before each component's first Update.
        foreach (GameObject root in roots)
        {
            root.SetActive(true);
        }
    }

    private static void Span(Slider dial, float min, float max, bool wholeNumbers)
    {
        dial.minValue = min;
        dial.maxValue = max;
        dial.wholeNumbers = wholeNumbers;
    }

    /// <summary>
    /// Root deactivates the new object before adding T, so T's Awake waits for activation, and
    /// records the object for the final activation loop.
    /// </summary>
    private static T Root<T>(List<GameObject> roots, string name) where T : Component
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        roots.Add(go);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Under a RectTransform the child gets a RectTransform of its own, as UI layout needs;
    /// otherwise it gets a plain Transform. Passing false keeps its local position at zero, and the
    /// child follows its parent's inactive state, so its components wake with their root.
    /// </summary>
    private static T Child<T>(Transform parent, string name) where T : Component
    {
        GameObject go = parent is RectTransform ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }
}
