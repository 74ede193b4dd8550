/*
 * This part of UIManager connects on-screen controls to the geometry and input systems. It sorts
 * desktop keys into three shortcut sets. It finds the selected shape and the current
 * rotation-plane binding, checking the remap controller before the scene's RotationPlaneInput, and
 * turns them into status and hint text. It reads remap text fields, applies them through the remap
 * controller and then rewrites the fields from the stored binding. Catalog loads go through one
 * guarded path that blocks rapid repeats, using the shared lastCatalogLoadShape/Frame/At fields,
 * and chooses between adding a new object and replacing the current one. The dial and cycle
 * handlers forward to geometryManager, and most of them resync the dials afterwards.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class UIManager : MonoBehaviour
{
    /// <summary>
    /// True for Escape, F1 through F8, Space, Alpha1 through Alpha9, V, G, F, N, H, P, both
    /// brackets, comma, period, and both Shift and Alt keys. Alpha6 through Alpha9 and G are also
    /// in the feature set, so those five keys return true from both checks.
    /// </summary>
    private static bool IsDesktopSystemShortcutKey(KeyCode keyCode)
    {
        return keyCode == KeyCode.Escape ||
               keyCode == KeyCode.F1 ||
               keyCode == KeyCode.F2 ||
               keyCode == KeyCode.F3 ||
               keyCode == KeyCode.F4 ||
               keyCode == KeyCode.F5 ||
               keyCode == KeyCode.F6 ||
               keyCode == KeyCode.F7 ||
               keyCode == KeyCode.F8 ||
               keyCode == KeyCode.Space ||
               keyCode == KeyCode.Alpha1 ||
               keyCode == KeyCode.Alpha2 ||
               keyCode == KeyCode.Alpha3 ||
               keyCode == KeyCode.Alpha4 ||
               keyCode == KeyCode.Alpha5 ||
               keyCode == KeyCode.Alpha6 ||
               keyCode == KeyCode.Alpha7 ||
               keyCode == KeyCode.Alpha8 ||
               keyCode == KeyCode.Alpha9 ||
               keyCode == KeyCode.V ||
               keyCode == KeyCode.G ||
               keyCode == KeyCode.F ||
               keyCode == KeyCode.N ||
               keyCode == KeyCode.H ||
               keyCode == KeyCode.P ||
               keyCode == KeyCode.LeftBracket ||
               keyCode == KeyCode.RightBracket ||
               keyCode == KeyCode.Comma ||
               keyCode == KeyCode.Period ||
               keyCode == KeyCode.LeftShift ||
               keyCode == KeyCode.RightShift ||
               keyCode == KeyCode.LeftAlt ||
               keyCode == KeyCode.RightAlt;
    }

    /// <summary>
    /// Every key accepted here is also accepted by IsDesktopSystemShortcutKey, so this set is a
    /// subset of the system set.
    /// </summary>
    private static bool IsDesktopFeatureShortcutKey(KeyCode keyCode)
    {
        return keyCode == KeyCode.Alpha6 ||
               keyCode == KeyCode.Alpha7 ||
               keyCode == KeyCode.Alpha8 ||
               keyCode == KeyCode.Alpha9 ||
               keyCode == KeyCode.G;
    }

    /// <summary>
    /// No key in this set appears in the system or feature sets. For example, W returns true only
    /// here, while G never does.
    /// </summary>
    private static bool IsDesktopObjectShortcutKey(KeyCode keyCode)
    {
        return keyCode == KeyCode.PageUp ||
               keyCode == KeyCode.PageDown ||
               keyCode == KeyCode.Backspace ||
               keyCode == KeyCode.Delete ||
               keyCode == KeyCode.W ||
               keyCode == KeyCode.Q ||
               keyCode == KeyCode.E ||
               keyCode == KeyCode.A ||
               keyCode == KeyCode.S ||
               keyCode == KeyCode.D ||
               keyCode == KeyCode.Minus ||
               keyCode == KeyCode.KeypadMinus ||
               keyCode == KeyCode.Equals ||
               keyCode == KeyCode.KeypadPlus ||
               keyCode == KeyCode.Z ||
               keyCode == KeyCode.C;
    }

    /// <summary>
    /// Falls back in order: Tesseract when there is no geometry manager, then the type of the
    /// selected object if the manager can resolve one, then the manager's currentShape field.
    /// </summary>
    private Shape4D.Shape4DType ResolveSelectedShapeForControls()
    {
        if (geometryManager == null)
        {
            return Shape4D.Shape4DType.Tesseract;
        }

        GameObject selectedObject = geometryManager.GetCurrentShape();
        Shape4D.Shape4DType selectedType;
        if (selectedObject != null && geometryManager.TryGetShapeType(selectedObject, out selectedType))
        {
            return selectedType;
        }

        return geometryManager.currentShape;
    }

    /// <summary>
    /// The plane enum is passed to the remap controller as its integer index. A binding from the
    /// controller wins over one from RotationPlaneInput. Returns null when neither source has one,
    /// and callers treat that as "not configured".
    /// </summary>
    private RotationPlaneBinding ResolveCurrentBinding(RotationPlane4D plane)
    {
        int planeIndex = (int)plane;
        RotationPlaneBinding controllerBinding;
        if (inputRemapController != null && inputRemapController.TryGetBinding(planeIndex, out controllerBinding))
        {
            return controllerBinding;
        }

        RotationPlaneInput rotationInput = ResolveRotationInput();
        RotationPlaneBinding binding;
        if (rotationInput != null && rotationInput.TryGetBinding(plane, out binding))
        {
            return binding;
        }

        return null;
    }

    /// <summary>
    /// Prefers the remap controller's own rotationInput. Otherwise it searches the scene with
    /// FindObjectOfType on every call and returns null if nothing is found.
    /// </summary>
    private RotationPlaneInput ResolveRotationInput()
    {
        if (inputRemapController != null && inputRemapController.rotationInput != null)
        {
            return inputRemapController.rotationInput;
        }

        return FindObjectOfType<RotationPlaneInput>();
    }

    /// <summary>
    /// Each pair is written as negative/positive. For example, negativeKey J and positiveKey L give
    /// the keyboard text "J/L". The hint and the "Active" pair follow the input preference, and
    /// both pairs are always listed at the end.
    /// </summary>
    private static string FormatCurrentPlaneBinding(InputPreference preference, RotationPlane4D plane, RotationPlaneBinding binding)
    {
        if (binding == null)
        {
            return string.Format("Current 4D plane: {0}. Binding not configured.", plane);
        }

        string keyboard = string.Format("{0}/{1}", binding.negativeKey, binding.positiveKey);
        string controller = string.Format("{0}/{1}", binding.controllerNegativeKey, binding.controllerPositiveKey);
        // Only InputPreference.Controller selects the controller pair. Every other preference
        // shows the keyboard pair.
        string active = preference == InputPreference.Controller ? controller : keyboard;
        string hint = preference == InputPreference.Controller
            ? "Controller/gamepad/XR: XR point/select/grab, or gamepad left stick 3D, right stick 4D, triggers scale."
            : "Keyboard/mouse: WASDQE controls selected-object 3D rotation planes; J/L, K/I, and U/O fold through 4D W-planes. Bluetooth keyboards work normally; mouse wheel zooms in close; click shape to select, drag shape to move, empty-space drag rotate, scroll or +/- scale.";
        return string.Format("{0} Active {1}: {2}. Keyboard {3}; controller {4}.", hint, plane, active, keyboard, controller);
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Any other category text, including null, gets the
    /// generic default hint.
    /// </summary>
    private static string GetCategoryControlHint(string category)
    {
        switch (category)
        {
            case "Shapes":
                return "Screen controls: load shape families; advanced sections apply their fields before building or slicing.";
            case "Edit Objects":
                return "Screen controls: selection, reload, demo actions, automation, and object appearance edits in the object inspector.";
            case "Appearance":
                return "Screen controls: visual layers, high contrast, color cycle, texture presets, rotate SFX, and themes.";
            case "Motion":
                return "Screen controls: auto-rotation, mesh/detail sliders, interaction mode, and per-object automation.";
            case "Workspace":
                return "Screen controls: additive placement, shape catalog, guided tour, projection space, and advanced dimension controls.";
            case "Export":
                return "Screen controls: transparent PNG stills, full automation PNG sequences, manifests, and export folder.";
            case "Settings":
                return "Screen controls: workspace, creator export, guided tour, input remap, XR refresh, license, diagnostics, reset, and help.";
            default:
                return "Screen controls: use the visible section actions for the current panel.";
        }
    }

    /// <summary>
    /// Groups related shape types under one shared hint. Types not listed fall to the default,
    /// which names the shape through FormatShapeName. For example, Sphere4D gives "Shape controls:
    /// 4-Sphere uses ...".
    /// </summary>
    private static string GetShapeControlHint(Shape4D.Shape4DType shape)
    {
        switch (shape)
        {
            case Shape4D.Shape4DType.CoxeterWythoffCustom:
                return "Shape controls: Finite Coxeter/Wythoff uses preset, active mask, matrix orders, and route status.";
            case Shape4D.Shape4DType.CoxeterWythoffCustomSlice4D:
                return "Shape controls: Finite Coxeter Slice uses the same finite route plus slice W and thickness.";
            case Shape4D.Shape4DType.HoneycombLocalWindow4D:
                return "Shape controls: Honeycomb windows use lattice, neighborhood preset, origin, and axis extents.";
            case Shape4D.Shape4DType.HoneycombLocalWindowSlice4D:
                return "Shape controls: Honeycomb slices add slice W/thickness to the exact bounded local chunk.";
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
                return "Shape controls: implicit slices use slice W, thickness, grid resolution, CSG/fractal presets, iterations, bailout, and blend where supported.";
            case Shape4D.Shape4DType.CustomPolyhedralPrism4D:
            case Shape4D.Shape4DType.CustomPolyhedralCone4D:
            case Shape4D.Shape4DType.CustomPolyhedralSuspension4D:
            case Shape4D.Shape4DType.Zonotope4D:
            case Shape4D.Shape4DType.SweepTube4D:
            case Shape4D.Shape4DType.ConvexHull4D:
            case Shape4D.Shape4DType.HalfspaceIntersection4D:
                return "Shape controls: procedural builders expose family-specific counts, spreads, source modes, and extents.";
            case Shape4D.Shape4DType.Custom:
                return "Shape controls: Imported Geometry uses the custom folder/template/import/reapply actions before loading.";
            case Shape4D.Shape4DType.Duocylinder:
            case Shape4D.Shape4DType.SuperDuocylinder:
            case Shape4D.Shape4DType.BraidedDuocylinder:
                return "Shape controls: duocylinder-family detail sliders affect mesh continuity and color continuity.";
            case Shape4D.Shape4DType.TwistorField:
            case Shape4D.Shape4DType.HopfFibration:
            case Shape4D.Shape4DType.CliffordTorus:
            case Shape4D.Shape4DType.KleinBottle:
                return "Shape controls: topology/fiber forms use projection, visibility, scale, rotation, and visual layer controls.";
            default:
                return "Shape controls: " + FormatShapeName(shape) + " uses selected-object scale/detail, visibility, rotation, and space controls.";
        }
    }

    /// <summary>
    /// Only the seven listed types get custom display names. Every other type is shown by its enum
    /// identifier through ToString.
    /// </summary>
    private static string FormatShapeName(Shape4D.Shape4DType shape)
    {
        switch (shape)
        {
            case Shape4D.Shape4DType.Sphere4D:
                return "4-Sphere";
            case Shape4D.Shape4DType.Cone4D:
                return "4D Cone";
            case Shape4D.Shape4DType.CoxeterWythoffCustom:
                return "Finite Coxeter/Wythoff";
            case Shape4D.Shape4DType.CoxeterWythoffCustomSlice4D:
                return "Finite Coxeter Slice";
            case Shape4D.Shape4DType.HoneycombLocalWindow4D:
                return "Honeycomb Local Window";
            case Shape4D.Shape4DType.HoneycombLocalWindowSlice4D:
                return "Honeycomb Local Slice";
            case Shape4D.Shape4DType.TwistedTorus4D:
                return "Twisted 4D Torus";
            default:
                return shape.ToString();
        }
    }

    /// <summary>
    /// Reads the plane from the plane field, then rewrites that field with the plane's enum name.
    /// For example, text "2" becomes the name of plane 2, and unreadable text becomes plane 0's
    /// name. The four key fields are updated only when a binding exists; otherwise they keep their
    /// old text. The context status is refreshed in both cases.
    /// </summary>
    private void SyncRemapInputsFromPlane()
    {
        RotationPlane4D plane = (RotationPlane4D)ReadPlaneIndex(inputRemapPlaneInput);
        RotationPlaneBinding binding = ResolveCurrentBinding(plane);
        if (inputRemapPlaneInput != null)
        {
            // SetTextWithoutNotify changes the text without raising the field's change callbacks,
            // so normalizing the fields does not trigger their handlers again.
            inputRemapPlaneInput.SetTextWithoutNotify(plane.ToString());
        }

        if (binding != null)
        {
            if (inputKeyboardNegativeKeyInput != null)
            {
                inputKeyboardNegativeKeyInput.SetTextWithoutNotify(binding.negativeKey.ToString());
            }

            if (inputKeyboardPositiveKeyInput != null)
            {
                inputKeyboardPositiveKeyInput.SetTextWithoutNotify(binding.positiveKey.ToString());
            }

            if (inputControllerNegativeKeyInput != null)
            {
                inputControllerNegativeKeyInput.SetTextWithoutNotify(binding.controllerNegativeKey.ToString());
            }

            if (inputControllerPositiveKeyInput != null)
            {
                inputControllerPositiveKeyInput.SetTextWithoutNotify(binding.controllerPositiveKey.ToString());
            }
        }

        RefreshControlsContextStatus();
    }

    /// <summary>
    /// Both key fields are checked before the controller, so an invalid key reports only the
    /// KeyCode error. After a successful remap the fields are resynced, so they show the binding as
    /// the controller now stores it.
    /// </summary>
    private void ApplyKeyboardRemapFromInputs()
    {
        int planeIndex;
        KeyCode negative;
        KeyCode positive;
        if (!TryReadRemapInputs(inputKeyboardNegativeKeyInput, inputKeyboardPositiveKeyInput, out planeIndex, out negative, out positive))
        {
            return;
        }

        if (inputRemapController == null)
        {
            GameEventBus.PublishMessage("Input remap controller is not configured.");
            return;
        }

        inputRemapController.RemapKeyboardPlane(planeIndex, negative, positive);
        SyncRemapInputsFromPlane();
        GameEventBus.PublishMessage(string.Format("Keyboard remap saved: {0} {1}/{2}.", (RotationPlane4D)planeIndex, negative, positive));
    }

    /// <summary>
    /// Works like the keyboard path, but reads the controller key fields and calls
    /// RemapControllerPlane.
    /// </summary>
    private void ApplyControllerRemapFromInputs()
    {
        int planeIndex;
        KeyCode negative;
        KeyCode positive;
        if (!TryReadRemapInputs(inputControllerNegativeKeyInput, inputControllerPositiveKeyInput, out planeIndex, out negative, out positive))
        {
            return;
        }

        if (inputRemapController == null)
        {
            GameEventBus.PublishMessage("Input remap controller is not configured.");
            return;
        }

        inputRemapController.RemapControllerPlane(planeIndex, negative, positive);
        SyncRemapInputsFromPlane();
        GameEventBus.PublishMessage(string.Format("Controller remap saved: {0} {1}/{2}.", (RotationPlane4D)planeIndex, negative, positive));
    }

    /// <summary>
    /// Clears any pending Pick Negative / Pick Positive target so that a later key press is not
    /// taken as a remap of the restored bindings. The fields, hover status and binding list are
    /// then redrawn from the defaults.
    /// </summary>
    private void RestoreDefaultInputBindings()
    {
        if (inputRemapController == null)
        {
            GameEventBus.PublishMessage("Input remap controller is not configured.");
            return;
        }

        inputRemapController.RestoreDefaults();
        activeKeyboardRemapPickTarget = KeyboardRemapPickTarget.None;
        SyncRemapInputsFromPlane();
        SetKeyboardHoverStatus("Default bindings restored. Hover any key for its action, 4D role, and remap conflict guidance. Choose Pick Negative / Pick Positive to remap the current 4D plane.");
        RefreshKeyboardBindingList();
        GameEventBus.PublishMessage("Control bindings restored to defaults.");
    }

    /// <summary>
    /// The plane index is always read, even on failure. Because &amp;&amp; short-circuits, an
    /// invalid negative key stops before the positive field is parsed. In that case positive stays
    /// KeyCode.None and only one error message is published.
    /// </summary>
    private bool TryReadRemapInputs(TMP_InputField negativeInput, TMP_InputField positiveInput, out int planeIndex, out KeyCode negative, out KeyCode positive)
    {
        planeIndex = ReadPlaneIndex(inputRemapPlaneInput);
        negative = KeyCode.None;
        positive = KeyCode.None;
        return TryReadKeyCode(negativeInput, out negative) && TryReadKeyCode(positiveInput, out positive);
    }

    /// <summary>
    /// Numeric text is clamped to 0..5, so "9" gives 5 and "-1" gives 0. Any other text is tried as
    /// a RotationPlane4D name, ignoring case. A missing field, empty text or unknown text gives 0.
    /// </summary>
    private static int ReadPlaneIndex(TMP_InputField input)
    {
        string value = input != null ? input.text : string.Empty;
        int planeIndex;
        if (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out planeIndex))
        {
            return Mathf.Clamp(planeIndex, 0, 5);
        }

        RotationPlane4D plane;
        if (System.Enum.TryParse(value, true, out plane))
        {
            return (int)plane;
        }

        return 0;
    }

    /// <summary>
    /// Key names are matched case-insensitively. KeyCode.None is rejected even when it parses.
    /// Numeric text also parses, as the enum value with that number. On failure the raw text is
    /// published as an error message.
    /// </summary>
    private static bool TryReadKeyCode(TMP_InputField input, out KeyCode keyCode)
    {
        string value = input != null ? input.text : string.Empty;
        if (System.Enum.TryParse(value, true, out keyCode) && keyCode != KeyCode.None)
        {
            return true;
        }

        GameEventBus.PublishMessage("Invalid KeyCode: " + value);
        return false;
    }

    /// <summary>
    /// After the XR bootstrap refreshes, the input preference status is redrawn to reflect the
    /// resumed runtime.
    /// </summary>
    private void RefreshXrRuntime()
    {
        if (xrBootstrap == null)
        {
            GameEventBus.PublishMessage("XR runtime bootstrap is not configured.");
            return;
        }

        xrBootstrap.RefreshAfterRuntimeResume();
        RefreshInputPreferenceStatus();
    }

    /// <summary>
    /// Parsing uses the current culture and does no range check here. Any integer that parses is
    /// passed straight to SetDimension.
    /// </summary>
    private void OnDimensionSet(string input)
    {
        if (geometryManager == null)
        {
            Debug.LogWarning("UIManager: geometryManager is not assigned.");
            return;
        }

        if (int.TryParse(input, out int dimension))
        {
            geometryManager.SetDimension(dimension);
        }
        else
        {
            Debug.LogWarning("UIManager: Invalid dimension input");
        }
    }

    /// <summary>
    /// LoadShape, LoadShapeFromQuickStart and LoadShapeFromCatalog all go through
    /// TryLoadShapeFromCatalog and discard its success flag.
    /// </summary>
    private void LoadShape(Shape4D.Shape4DType shape)
    {
        LoadShapeFromCatalog(shape);
    }

    public void LoadShapeFromQuickStart(Shape4D.Shape4DType shape)
    {
        LoadShapeFromCatalog(shape);
    }

    public void LoadShapeFromCatalog(Shape4D.Shape4DType shape)
    {
        TryLoadShapeFromCatalog(shape);
    }

    /// <summary>
    /// Returns true only when a shape was actually loaded. The checks run in this order: a manager
    /// is present, the shape is in the catalog, and the request is not a duplicate. The load is
    /// recorded before any work starts, so a Custom import that fails still blocks repeats of the
    /// same shape for the guard window.
    /// </summary>
    private bool TryLoadShapeFromCatalog(Shape4D.Shape4DType shape)
    {
        if (geometryManager == null)
        {
            Debug.LogWarning("UIManager: geometryManager is not assigned.");
            return false;
        }
        if (!Shape4D.ShapeCatalog.ContainsShape(shape))
        {
            ShowMessage(string.Format("{0} is not in the released 4D Shapes catalog.", shape));
            return false;
        }
        if (IsDuplicateCatalogLoad(shape))
        {
            return false;
        }

        MarkCatalogLoad(shape);
        // With no multi-shape toggle, loads are additive by default.
        bool loadAsAdditiveObject = multiShapeModeToggle == null || multiShapeModeToggle.isOn;
        // Only when the toggle is off and more than one shape is loaded does the code ask the
        // manager to leave multi-shape mode. With zero or one shape, replacement goes ahead
        // directly.
        if (!loadAsAdditiveObject && geometryManager.GetLoadedShapeCount() > 1)
        {
            geometryManager.SetMultiShapeMode(false);
            // The mode is read back from the manager rather than assumed, and the toggle is set
            // without notify so its handler does not run again.
            loadAsAdditiveObject = geometryManager.IsMultiShapeModeEnabled();
            if (multiShapeModeToggle != null)
            {
                multiShapeModeToggle.SetIsOnWithoutNotify(loadAsAdditiveObject);
            }
        }

        // A Custom load with no existing override needs an import first. The manager's mode is
        // aligned with the additive choice before importing, because this branch returns without
        // reaching the add-or-replace code below.
        if (shape == Shape4D.Shape4DType.Custom && !geometryManager.HasCustomShapeOverride())
        {
            if (geometryManager.IsMultiShapeModeEnabled() != loadAsAdditiveObject)
            {
                geometryManager.SetMultiShapeMode(loadAsAdditiveObject);
            }

            if (!ImportLatestCustomShapeForCatalogLoad())
            {
                return false;
            }

            SyncShapeDialValuesFromGeometry();
            VrQuickMenuController.NotifyWorldMenuLayoutChanged();
            return true;
        }

        // Additive loads turn on multi-shape mode first if it is off, then add a new object.
        // Otherwise the current shape is replaced.
        if (loadAsAdditiveObject)
        {
            if (!geometryManager.IsMultiShapeModeEnabled())
            {
                geometryManager.SetMultiShapeMode(true);
            }

            geometryManager.LoadShapeAsNewObject(shape);
        }
        else
        {
            geometryManager.LoadShapeReplacingCurrent(shape);
        }

        SyncShapeDialValuesFromGeometry();
        VrQuickMenuController.NotifyWorldMenuLayoutChanged();
        return true;
    }

    /// <summary>
    /// Face visibility is changed only if the load succeeded. A non-honeycomb shape, a failed load
    /// or a blocked duplicate leaves visibility untouched. The dials are resynced after the
    /// visibility change.
    /// </summary>
    private void LoadHoneycombPresentationPreset(Shape4D.Shape4DType shape, bool makeVisible)
    {
        if (!GeometryManager.IsHoneycombPreviewShape(shape))
        {
            ShowMessage(string.Format("{0} is not a honeycomb preview.", shape));
            return;
        }

        if (!TryLoadShapeFromCatalog(shape))
        {
            return;
        }

        geometryManager.SetSelectionFacesVisible(makeVisible);
        SyncShapeDialValuesFromGeometry();
        VrQuickMenuController.NotifyWorldMenuLayoutChanged();
    }

    /// <summary>
    /// A repeat is a duplicate when it asks for the same shape in the same frame, or within 0.18 s
    /// of unscaled time. For example, a load at 10.00 s blocks the same shape at 10.10 s but not at
    /// 10.20 s. A different shape is never blocked, and a negative time difference does not count.
    /// </summary>
    private bool IsDuplicateCatalogLoad(Shape4D.Shape4DType shape)
    {
        if (lastCatalogLoadFrame == Time.frameCount && lastCatalogLoadShape == shape)
        {
            return true;
        }

        return lastCatalogLoadShape == shape && Time.unscaledTime - lastCatalogLoadAt >= 0f && Time.unscaledTime - lastCatalogLoadAt < 0.18f;
    }

    /// <summary>
    /// Unscaled time is stored so the guard window is not affected by Time.timeScale.
    /// </summary>
    private void MarkCatalogLoad(Shape4D.Shape4DType shape)
    {
        lastCatalogLoadShape = shape;
        lastCatalogLoadFrame = Time.frameCount;
        lastCatalogLoadAt = Time.unscaledTime;
    }

    /// <summary>
    /// Fails in three ways: no upload lab, which shows a message; the import call returning false,
    /// where this method adds no message; or an import that finishes without leaving a Custom
    /// override on the manager.
    /// </summary>
    private bool ImportLatestCustomShapeForCatalogLoad()
    {
        if (customShapeUploadLab == null)
        {
            ShowMessage("Imported Geometry needs a .json or .csv file in the custom shape folder before it can load.");
            return false;
        }

        if (!customShapeUploadLab.ImportLatestShapeFile(false, true))
        {
            return false;
        }

        if (geometryManager == null || !geometryManager.HasCustomShapeOverride())
        {
            ShowMessage("Custom shape import finished, but no valid Custom shape was applied.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// The overlay is looked up lazily, including inactive objects, and cached in the field. Its
    /// uiManager and geometryManager are set again on every open so it always uses this manager's
    /// current references.
    /// </summary>
    public void OpenShapeSelectorOverlay()
    {
        if (shapeSelectorOverlay == null)
        {
            shapeSelectorOverlay = FindObjectOfType<ShapeSelectorOverlayController>(true);
        }

        if (shapeSelectorOverlay == null)
        {
            ShowMessage("Shape catalog overlay is not configured.");
            return;
        }

        shapeSelectorOverlay.uiManager = this;
        shapeSelectorOverlay.geometryManager = geometryManager;
        shapeSelectorOverlay.Open();
        VrQuickMenuController.NotifyWorldMenuLayoutChanged();
    }

    /// <summary>
    /// The startup intro guide is preferred. The onboarding overlay is used only when no intro
    /// exists. Both are found lazily, including inactive objects, and cached. A message is shown
    /// only when neither exists.
    /// </summary>
    public void ShowTutorial()
    {
        if (startupIntro == null)
        {
            startupIntro = FindObjectOfType<SelbeDexStartupIntro>(true);
        }

        if (startupIntro != null)
        {
            startupIntro.ShowGuideFromBeginning();
            VrQuickMenuController.NotifyWorldMenuLayoutChanged();
            return;
        }

        if (onboardingOverlay == null)
        {
            onboardingOverlay = FindObjectOfType<OnboardingOverlayController>(true);
        }

        if (onboardingOverlay == null)
        {
            ShowMessage("Tutorial overlay is not configured.");
            return;
        }

        onboardingOverlay.ShowFromBeginning();
        VrQuickMenuController.NotifyWorldMenuLayoutChanged();
    }

    /// <summary>
    /// Does nothing when no label manager is assigned.
    /// </summary>
    private void SetLabel(LabelType type, bool state)
    {
        labelManager?.SetVisibility(type, state);
    }

    /// <summary>
    /// The handlers from here to OnFaceOpacityDialChanged pass the dial value unchanged and do not
    /// resync the other dials. Each does nothing when there is no geometry manager.
    /// </summary>
    private void OnShapeScaleDialChanged(float value)
    {
        geometryManager?.SetShapeScale(value);
    }

    private void OnVertexSizeDialChanged(float value)
    {
        geometryManager?.SetVertexSizeMultiplier(value);
    }

    private void OnVertexOpacityDialChanged(float value)
    {
        geometryManager?.SetSelectionVertexOpacity(value);
    }

    private void OnVertexTrailLifetimeDialChanged(float value)
    {
        geometryManager?.SetSelectionVertexTrailLifetime(value);
    }

    private void OnHyperbolicCurvatureDialChanged(float value)
    {
        geometryManager?.SetHyperbolicCurvature(value);
    }

    private void OnEdgeThicknessDialChanged(float value)
    {
        geometryManager?.SetEdgeThicknessMultiplier(value);
    }

    private void OnFaceOpacityDialChanged(float value)
    {
        geometryManager?.SetSelectionFaceOpacity(value);
    }

    /// <summary>
    /// The duocylinder continuity dials refresh only the smooth-surface control presentation, not
    /// every dial.
    /// </summary>
    private void OnDuocylinderMeshContinuityDialChanged(float value)
    {
        geometryManager?.SetDuocylinderSurfaceContinuity(value);
        SyncSmoothSurfaceControlPresentation();
    }

    private void OnDuocylinderColorContinuityDialChanged(float value)
    {
        geometryManager?.SetDuocylinderColorContinuity(value);
        SyncSmoothSurfaceControlPresentation();
    }

    /// <summary>
    /// The presets can change several values at once, so every dial is resynced from the geometry
    /// afterwards.
    /// </summary>
    private void ToggleSmoothSurfacePresetFromUi()
    {
        geometryManager?.ApplyContinuousSmoothPreset();
        SyncShapeDialValuesFromGeometry();
    }

    private void ToggleSmoothShellPresetFromUi()
    {
        geometryManager?.ApplySmoothShellPreset();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// From here on, each handler resyncs all dials after the change, so the controls show what the
    /// manager holds rather than the raw slider value.
    /// </summary>
    private void OnDuoprismSidesADialChanged(float value)
    {
        geometryManager?.SetParametricDuoprismSidesA(value);
        SyncShapeDialValuesFromGeometry();
    }

    private void OnDuoprismSidesBDialChanged(float value)
    {
        geometryManager?.SetParametricDuoprismSidesB(value);
        SyncShapeDialValuesFromGeometry();
    }

    private void OnHoneycombExtentDialChanged(float value)
    {
        geometryManager?.SetHoneycombExtent(value);
        SyncShapeDialValuesFromGeometry();
    }

    private void OnHoneycombSpacingDialChanged(float value)
    {
        geometryManager?.SetHoneycombSpacing(value);
        SyncShapeDialValuesFromGeometry();
    }

    private void OnSdfSliceWDialChanged(float value)
    {
        geometryManager?.SetSdfSliceW(value);
        SyncShapeDialValuesFromGeometry();
    }

    private void OnSdfSliceThicknessDialChanged(float value)
    {
        geometryManager?.SetSdfSliceThickness(value);
        SyncShapeDialValuesFromGeometry();
    }

    private void OnSdfGridResolutionDialChanged(float value)
    {
        geometryManager?.SetSdfGridResolution(value);
        SyncShapeDialValuesFromGeometry();
    }

    private void OnSdfFractalIterationsDialChanged(float value)
    {
        geometryManager?.SetSdfFractalIterations(value);
        SyncShapeDialValuesFromGeometry();
    }

    private void OnSdfFractalBailoutDialChanged(float value)
    {
        geometryManager?.SetSdfFractalBailout(value);
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// The cycle actions take no value. The manager steps to its next setting, and the resync then
    /// shows whatever it picked.
    /// </summary>
    private void CycleSdfFractalPreset()
    {
        geometryManager?.CycleSdfFractalPreset();
        SyncShapeDialValuesFromGeometry();
    }

    private void OnSdfCsgBlendDialChanged(float value)
    {
        geometryManager?.SetSdfCsgBlend(value);
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleSdfCsgPreset()
    {
        geometryManager?.CycleSdfCsgPreset();
        SyncShapeDialValuesFromGeometry();
    }

    private void CyclePolytopeSliceSource()
    {
        geometryManager?.CyclePolytopeSliceSource();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// The honeycomb cycles cover the lattice, the neighborhood and slice presets, the origin as a
    /// preset or per X/Y/Z/W axis, and per-axis extents. Each is a separate manager call followed
    /// by a full resync.
    /// </summary>
    private void CycleHoneycombLattice()
    {
        geometryManager?.CycleHoneycombLattice();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleHoneycombNeighborhoodPreset()
    {
        geometryManager?.CycleHoneycombNeighborhoodPreset();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleHoneycombSlicePreset()
    {
        geometryManager?.CycleHoneycombSlicePreset();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleHoneycombOrigin()
    {
        geometryManager?.CycleHoneycombOriginPreset();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleHoneycombOriginX()
    {
        geometryManager?.CycleHoneycombOriginX();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleHoneycombOriginY()
    {
        geometryManager?.CycleHoneycombOriginY();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleHoneycombOriginZ()
    {
        geometryManager?.CycleHoneycombOriginZ();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleHoneycombOriginW()
    {
        geometryManager?.CycleHoneycombOriginW();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleHoneycombAxisExtentX()
    {
        geometryManager?.CycleHoneycombAxisExtentX();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleHoneycombAxisExtentY()
    {
        geometryManager?.CycleHoneycombAxisExtentY();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleHoneycombAxisExtentZ()
    {
        geometryManager?.CycleHoneycombAxisExtentZ();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleHoneycombAxisExtentW()
    {
        geometryManager?.CycleHoneycombAxisExtentW();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// The zonotope cycles step the generator count, spread and W shear, resyncing after each.
    /// </summary>
    private void CycleZonotopeGeneratorCount()
    {
        geometryManager?.CycleZonotopeGeneratorCount();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleZonotopeSpread()
    {
        geometryManager?.CycleZonotopeSpread();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleZonotopeWShear()
    {
        geometryManager?.CycleZonotopeWShear();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// The sweep tube cycles step the path preset, path and radial segment counts, radius and W
    /// warp, each followed by a resync.
    /// </summary>
    private void CycleSweepTubePathPreset()
    {
        geometryManager?.CycleSweepTubePathPreset();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleSweepTubePathSegments()
    {
        geometryManager?.CycleSweepTubePathSegments();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleSweepTubeRadialSegments()
    {
        geometryManager?.CycleSweepTubeRadialSegments();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleSweepTubeRadius()
    {
        geometryManager?.CycleSweepTubeRadius();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleSweepTubeWWarp()
    {
        geometryManager?.CycleSweepTubeWWarp();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// The halfspace cycles step the family, offset and skew, resyncing after each.
    /// </summary>
    private void CycleHalfspaceFamily()
    {
        geometryManager?.CycleHalfspaceFamily();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleHalfspaceOffset()
    {
        geometryManager?.CycleHalfspaceOffset();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleHalfspaceSkew()
    {
        geometryManager?.CycleHalfspaceSkew();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// The convex hull cycles step the preset, spread and W stretch, resyncing after each.
    /// </summary>
    private void CycleConvexHullPreset()
    {
        geometryManager?.CycleConvexHullPreset();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleConvexHullSpread()
    {
        geometryManager?.CycleConvexHullSpread();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleConvexHullWStretch()
    {
        geometryManager?.CycleConvexHullWStretch();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// The custom polyhedral cycles step the family, scale and W half-length, resyncing after each.
    /// </summary>
    private void CycleCustomPolyhedralFamily()
    {
        geometryManager?.CycleCustomPolyhedralFamily();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleCustomPolyhedralScale()
    {
        geometryManager?.CycleCustomPolyhedralScale();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleCustomPolyhedralHalfLengthW()
    {
        geometryManager?.CycleCustomPolyhedralHalfLengthW();
        SyncShapeDialValuesFromGeometry();
    }

    /// <summary>
    /// The Coxeter diagram and active-node cycles follow the same pattern: the manager steps its
    /// setting, then the dials are resynced so they match the new state.
    /// </summary>
    private void CycleCustomCoxeterDiagram()
    {
        geometryManager?.CycleCustomCoxeterDiagram();
        SyncShapeDialValuesFromGeometry();
    }

    private void CycleCustomCoxeterActiveNodes()
    {
        geometryManager?.CycleCustomCoxeterActiveNodes();
        SyncShapeDialValuesFromGeometry();
    }
}
