/*
 * Runs the UI manager's one-time startup inside Unity's Start. It first fills any controller
 * reference left unassigned in the Inspector by searching the scene. It then attaches a handler to
 * each button, toggle, slider, text input and color picker field. Finally it copies the current
 * state of the scene's controllers back into those controls without firing the handlers just
 * attached. Most buttons either load one fixed Shape4DType through LoadShape or step a shape
 * parameter through a Cycle method. The rest forward to the graph, export, favorites, input, XR
 * and theme controllers, mostly through null-conditional calls, so a missing controller turns the
 * click into a no-op.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public partial class UIManager : MonoBehaviour
{
    /// <summary>
    /// Unity calls Start once, before this component's first Update, and after the Awake of every
    /// object present at scene load, so the scene searches below can find controllers that set
    /// themselves up in Awake. The body runs in three phases: resolve references, bind controls,
    /// then sync and lay out. Later phases read fields filled by earlier ones, so the phases should
    /// keep their order.
    /// </summary>
    void Start()
    {
        // Each lookup runs only when the field is still null, so a reference assigned in the
        // Inspector always wins over the scene search. Unity's overloaded equality also treats a
        // destroyed component as null, so a destroyed reference is searched for again.
        if (feedbackAudioController == null)
        {
            // FindObjectOfType without an argument returns only active objects. If the audio
            // controller sits on an inactive GameObject at this point, the field stays null, and
            // the rotate-sound toggle bound later then calls it through ?. and does nothing.
            feedbackAudioController = FindObjectOfType<FeedbackAudioController>();
        }

        if (customShapeUploadLab == null)
        {
            customShapeUploadLab = FindObjectOfType<CustomShapeUploadLab>();
        }

        if (xrBootstrap == null)
        {
            xrBootstrap = FindObjectOfType<XRRuntimeBootstrap>();
        }

        if (questRig == null)
        {
            questRig = FindObjectOfType<QuestHandsAndControllersRig>();
        }

        if (inputRemapController == null)
        {
            inputRemapController = FindObjectOfType<InputRemapController>();
        }

        if (creatorExportController == null)
        {
            creatorExportController = FindObjectOfType<CreatorExportController>();
        }

        if (shapeAutomationPanelController == null)
        {
            // Passing true makes FindObjectOfType also return inactive objects. The automation
            // panel, diagnostics reporter, shape selector overlay, onboarding overlay and startup
            // intro are searched this way, so they can start hidden and still be found. The other
            // lookups here only see active objects.
            shapeAutomationPanelController = FindObjectOfType<ShapeAutomationPanelController>(true);
        }

        if (runtimeDiagnosticsReporter == null)
        {
            runtimeDiagnosticsReporter = FindObjectOfType<RuntimeDiagnosticsReporter>(true);
        }

        if (categoryTabController == null)
        {
            categoryTabController = FindObjectOfType<SidebarCategoryTabController>();
        }

        // These two calls come after every component lookup above and before any control is bound.
        // Anything they read from the fields resolved so far is therefore already filled, and any
        // visibility they set is in place before the handlers exist.
        ResolveDesktopEditObjectsPanelReferences();
        ConfigureDesktopEditObjectsPanelVisibility();

        if (shapeSelectorOverlay == null)
        {
            shapeSelectorOverlay = FindObjectOfType<ShapeSelectorOverlayController>(true);
        }

        // The overlay is searched with inactive objects included, but it can still be absent, so
        // it is only wired when found. It receives a back-reference to this manager and the
        // current geometryManager value. geometryManager is never searched for in this method, so
        // if it is unassigned the overlay is handed null here.
        if (shapeSelectorOverlay != null)
        {
            shapeSelectorOverlay.uiManager = this;
            shapeSelectorOverlay.geometryManager = geometryManager;
        }

        if (onboardingOverlay == null)
        {
            onboardingOverlay = FindObjectOfType<OnboardingOverlayController>(true);
        }

        if (startupIntro == null)
        {
            startupIntro = FindObjectOfType<SelbeDexStartupIntro>(true);
        }

        // These Ensure calls run before the binding block. Fields they may fill, such as
        // smoothShellPresetButton, spectralFilamentPresetButton and faceOpacityDial, are read by
        // BindButton and BindSlider further down, so moving these calls below the bindings would
        // leave those controls unbound.
        ResolveSmoothSurfaceControlReferences();
        EnsureSmoothShellButton();
        EnsureSpectralFilamentButton();
        EnsureFaceOpacityDial();

        // The main-menu shortcut is only given a code listener when the Inspector has not already
        // wired one. GetPersistentEventCount counts only serialized listeners, so a button with an
        // OnClick entry set in the editor keeps that entry and gets nothing added here.
        EnsureMainMenuEditObjectsShortcut();
        if (openEditObjectsFromMainMenuButton != null
            && openEditObjectsFromMainMenuButton.onClick.GetPersistentEventCount() == 0)
        {
            // RemoveListener runs before binding and matches on the same target and method. A
            // listener for OpenEditObjectsFromMainMenu already added at runtime to this button is
            // therefore detached first, so the handler is not attached twice through this field.
            openEditObjectsFromMainMenuButton.onClick.RemoveListener(OpenEditObjectsFromMainMenu);
            BindButton(openEditObjectsFromMainMenuButton, OpenEditObjectsFromMainMenu, nameof(openEditObjectsFromMainMenuButton));
        }
        // Every Bind call passes the field's own name through nameof, so the text always matches
        // the field even after a rename. The control itself is passed as the field's current
        // value, so a field that is still null reaches the Bind helper as null.
        BindButton(shapeSelectorOverlayButton, OpenShapeSelectorOverlay, nameof(shapeSelectorOverlayButton));
        // Each shape button captures a constant enum value in its lambda. For example, a click on
        // tesseractButton always calls LoadShape(Shape4D.Shape4DType.Tesseract), whatever shape is
        // selected. The lambdas read geometry fields only when LoadShape runs, not at bind time.
        BindButton(tesseractButton, () => LoadShape(Shape4D.Shape4DType.Tesseract), nameof(tesseractButton));
        BindButton(hopfButton, () => LoadShape(Shape4D.Shape4DType.HopfFibration), nameof(hopfButton));
        BindButton(twistorButton, () => LoadShape(Shape4D.Shape4DType.TwistorField), nameof(twistorButton));
        BindButton(torusButton, () => LoadShape(Shape4D.Shape4DType.CliffordTorus), nameof(torusButton));
        BindButton(kleinBottleButton, () => LoadShape(Shape4D.Shape4DType.KleinBottle), nameof(kleinBottleButton));
        BindButton(sphereButton, () => LoadShape(Shape4D.Shape4DType.Sphere4D), nameof(sphereButton));
        BindButton(ballButton, () => LoadShape(Shape4D.Shape4DType.Ball4D), nameof(ballButton));
        BindButton(hyperrectangleButton, () => LoadShape(Shape4D.Shape4DType.Hyperrectangle4D), nameof(hyperrectangleButton));
        BindButton(ellipsoidButton, () => LoadShape(Shape4D.Shape4DType.Ellipsoid4D), nameof(ellipsoidButton));
        BindButton(superellipsoidButton, () => LoadShape(Shape4D.Shape4DType.Superellipsoid4D), nameof(superellipsoidButton));
        // The five-cell family and the twenty-four-cell, hundred-twenty-cell and six-hundred-cell
        // families that follow are one button per enum member. Adding a new member needs a field,
        // a line here and the matching Shape4DType value. No other table maps buttons to shapes in
        // this method.
        BindButton(fiveCellButton, () => LoadShape(Shape4D.Shape4DType.FiveCell), nameof(fiveCellButton));
        BindButton(rectifiedFiveCellButton, () => LoadShape(Shape4D.Shape4DType.RectifiedFiveCell), nameof(rectifiedFiveCellButton));
        BindButton(truncatedFiveCellButton, () => LoadShape(Shape4D.Shape4DType.TruncatedFiveCell), nameof(truncatedFiveCellButton));
        BindButton(bitruncatedFiveCellButton, () => LoadShape(Shape4D.Shape4DType.BitruncatedFiveCell), nameof(bitruncatedFiveCellButton));
        BindButton(runcinatedFiveCellButton, () => LoadShape(Shape4D.Shape4DType.RuncinatedFiveCell), nameof(runcinatedFiveCellButton));
        BindButton(cantellatedFiveCellButton, () => LoadShape(Shape4D.Shape4DType.CantellatedFiveCell), nameof(cantellatedFiveCellButton));
        BindButton(runcitruncatedFiveCellButton, () => LoadShape(Shape4D.Shape4DType.RuncitruncatedFiveCell), nameof(runcitruncatedFiveCellButton));
        BindButton(cantitruncatedFiveCellButton, () => LoadShape(Shape4D.Shape4DType.CantitruncatedFiveCell), nameof(cantitruncatedFiveCellButton));
        BindButton(omnitruncatedFiveCellButton, () => LoadShape(Shape4D.Shape4DType.OmnitruncatedFiveCell), nameof(omnitruncatedFiveCellButton));
        BindButton(sixteenCellButton, () => LoadShape(Shape4D.Shape4DType.SixteenCell), nameof(sixteenCellButton));
        BindButton(coneButton, () => LoadShape(Shape4D.Shape4DType.Cone4D), nameof(coneButton));
        BindButton(duocylinderButton, () => LoadShape(Shape4D.Shape4DType.Duocylinder), nameof(duocylinderButton));
        BindButton(torisphereButton, () => LoadShape(Shape4D.Shape4DType.Torisphere), nameof(torisphereButton));
        BindButton(superDuocylinderButton, () => LoadShape(Shape4D.Shape4DType.SuperDuocylinder), nameof(superDuocylinderButton));
        BindButton(hopfTorusFamilyButton, () => LoadShape(Shape4D.Shape4DType.HopfTorusFamily), nameof(hopfTorusFamilyButton));
        BindButton(spherinderButton, () => LoadShape(Shape4D.Shape4DType.Spherinder), nameof(spherinderButton));
        BindButton(twistedTorusButton, () => LoadShape(Shape4D.Shape4DType.TwistedTorus4D), nameof(twistedTorusButton));
        BindButton(braidedDuocylinderButton, () => LoadShape(Shape4D.Shape4DType.BraidedDuocylinder), nameof(braidedDuocylinderButton));
        BindButton(twentyFourCellButton, () => LoadShape(Shape4D.Shape4DType.TwentyFourCell), nameof(twentyFourCellButton));
        BindButton(rectifiedTwentyFourCellButton, () => LoadShape(Shape4D.Shape4DType.RectifiedTwentyFourCell), nameof(rectifiedTwentyFourCellButton));
        BindButton(bitruncatedTwentyFourCellButton, () => LoadShape(Shape4D.Shape4DType.BitruncatedTwentyFourCell), nameof(bitruncatedTwentyFourCellButton));
        BindButton(runcinatedTwentyFourCellButton, () => LoadShape(Shape4D.Shape4DType.RuncinatedTwentyFourCell), nameof(runcinatedTwentyFourCellButton));
        BindButton(cantellatedTwentyFourCellButton, () => LoadShape(Shape4D.Shape4DType.CantellatedTwentyFourCell), nameof(cantellatedTwentyFourCellButton));
        BindButton(truncatedTwentyFourCellButton, () => LoadShape(Shape4D.Shape4DType.TruncatedTwentyFourCell), nameof(truncatedTwentyFourCellButton));
        BindButton(runcitruncatedTwentyFourCellButton, () => LoadShape(Shape4D.Shape4DType.RuncitruncatedTwentyFourCell), nameof(runcitruncatedTwentyFourCellButton));
        BindButton(cantitruncatedTwentyFourCellButton, () => LoadShape(Shape4D.Shape4DType.CantitruncatedTwentyFourCell), nameof(cantitruncatedTwentyFourCellButton));
        BindButton(omnitruncatedTwentyFourCellButton, () => LoadShape(Shape4D.Shape4DType.OmnitruncatedTwentyFourCell), nameof(omnitruncatedTwentyFourCellButton));
        BindButton(snubTwentyFourCellButton, () => LoadShape(Shape4D.Shape4DType.SnubTwentyFourCell), nameof(snubTwentyFourCellButton));
        BindButton(hundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.HundredTwentyCell), nameof(hundredTwentyCellButton));
        BindButton(sixHundredCellButton, () => LoadShape(Shape4D.Shape4DType.SixHundredCell), nameof(sixHundredCellButton));
        BindButton(rectifiedSixHundredCellButton, () => LoadShape(Shape4D.Shape4DType.RectifiedSixHundredCell), nameof(rectifiedSixHundredCellButton));
        BindButton(truncatedSixHundredCellButton, () => LoadShape(Shape4D.Shape4DType.TruncatedSixHundredCell), nameof(truncatedSixHundredCellButton));
        BindButton(rectifiedHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.RectifiedHundredTwentyCell), nameof(rectifiedHundredTwentyCellButton));
        BindButton(cantellatedSixHundredCellButton, () => LoadShape(Shape4D.Shape4DType.CantellatedSixHundredCell), nameof(cantellatedSixHundredCellButton));
        BindButton(bitruncatedHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.BitruncatedHundredTwentyCell), nameof(bitruncatedHundredTwentyCellButton));
        BindButton(cantitruncatedSixHundredCellButton, () => LoadShape(Shape4D.Shape4DType.CantitruncatedSixHundredCell), nameof(cantitruncatedSixHundredCellButton));
        BindButton(runcinatedHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.RuncinatedHundredTwentyCell), nameof(runcinatedHundredTwentyCellButton));
        BindButton(cantellatedHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.CantellatedHundredTwentyCell), nameof(cantellatedHundredTwentyCellButton));
        BindButton(runcitruncatedSixHundredCellButton, () => LoadShape(Shape4D.Shape4DType.RuncitruncatedSixHundredCell), nameof(runcitruncatedSixHundredCellButton));
        BindButton(truncatedHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.TruncatedHundredTwentyCell), nameof(truncatedHundredTwentyCellButton));
        BindButton(runcitruncatedHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.RuncitruncatedHundredTwentyCell), nameof(runcitruncatedHundredTwentyCellButton));
        BindButton(cantitruncatedHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.CantitruncatedHundredTwentyCell), nameof(cantitruncatedHundredTwentyCellButton));
        BindButton(omnitruncatedHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.OmnitruncatedHundredTwentyCell), nameof(omnitruncatedHundredTwentyCellButton));
        BindButton(icosahedralHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.IcosahedralHundredTwentyCell), nameof(icosahedralHundredTwentyCellButton));
        BindButton(smallStellatedHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.SmallStellatedHundredTwentyCell), nameof(smallStellatedHundredTwentyCellButton));
        BindButton(greatHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.GreatHundredTwentyCell), nameof(greatHundredTwentyCellButton));
        BindButton(grandHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.GrandHundredTwentyCell), nameof(grandHundredTwentyCellButton));
        BindButton(greatStellatedHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.GreatStellatedHundredTwentyCell), nameof(greatStellatedHundredTwentyCellButton));
        BindButton(grandStellatedHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.GrandStellatedHundredTwentyCell), nameof(grandStellatedHundredTwentyCellButton));
        BindButton(greatGrandHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.GreatGrandHundredTwentyCell), nameof(greatGrandHundredTwentyCellButton));
        BindButton(greatIcosahedralHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.GreatIcosahedralHundredTwentyCell), nameof(greatIcosahedralHundredTwentyCellButton));
        BindButton(grandSixHundredCellButton, () => LoadShape(Shape4D.Shape4DType.GrandSixHundredCell), nameof(grandSixHundredCellButton));
        BindButton(greatGrandStellatedHundredTwentyCellButton, () => LoadShape(Shape4D.Shape4DType.GreatGrandStellatedHundredTwentyCell), nameof(greatGrandStellatedHundredTwentyCellButton));
        BindButton(grandAntiprismButton, () => LoadShape(Shape4D.Shape4DType.GrandAntiprism), nameof(grandAntiprismButton));
        BindButton(truncatedTesseractButton, () => LoadShape(Shape4D.Shape4DType.TruncatedTesseract), nameof(truncatedTesseractButton));
        BindButton(truncatedSixteenCellButton, () => LoadShape(Shape4D.Shape4DType.TruncatedSixteenCell), nameof(truncatedSixteenCellButton));
        BindButton(rectifiedTesseractButton, () => LoadShape(Shape4D.Shape4DType.RectifiedTesseract), nameof(rectifiedTesseractButton));
        BindButton(bitruncatedTesseractButton, () => LoadShape(Shape4D.Shape4DType.BitruncatedTesseract), nameof(bitruncatedTesseractButton));
        BindButton(runcinatedTesseractButton, () => LoadShape(Shape4D.Shape4DType.RuncinatedTesseract), nameof(runcinatedTesseractButton));
        BindButton(cantellatedTesseractButton, () => LoadShape(Shape4D.Shape4DType.CantellatedTesseract), nameof(cantellatedTesseractButton));
        BindButton(runcitruncatedSixteenCellButton, () => LoadShape(Shape4D.Shape4DType.RuncitruncatedSixteenCell), nameof(runcitruncatedSixteenCellButton));
        BindButton(runcitruncatedTesseractButton, () => LoadShape(Shape4D.Shape4DType.RuncitruncatedTesseract), nameof(runcitruncatedTesseractButton));
        BindButton(cantitruncatedTesseractButton, () => LoadShape(Shape4D.Shape4DType.CantitruncatedTesseract), nameof(cantitruncatedTesseractButton));
        BindButton(omnitruncatedTesseractButton, () => LoadShape(Shape4D.Shape4DType.OmnitruncatedTesseract), nameof(omnitruncatedTesseractButton));
        // The digits in each duoprism field name match the enum suffix, so duoprism58Button loads
        // Duoprism5x8. DuoprismCustom is the only duoprism entry without fixed digits. The
        // side-count dials duoprismSidesADial and duoprismSidesBDial are bound separately further
        // down through their own handlers.
        BindButton(duoprism33Button, () => LoadShape(Shape4D.Shape4DType.Duoprism3x3), nameof(duoprism33Button));
        BindButton(duoprism35Button, () => LoadShape(Shape4D.Shape4DType.Duoprism3x5), nameof(duoprism35Button));
        BindButton(duoprism44Button, () => LoadShape(Shape4D.Shape4DType.Duoprism4x4), nameof(duoprism44Button));
        BindButton(duoprism46Button, () => LoadShape(Shape4D.Shape4DType.Duoprism4x6), nameof(duoprism46Button));
        BindButton(duoprism55Button, () => LoadShape(Shape4D.Shape4DType.Duoprism5x5), nameof(duoprism55Button));
        BindButton(duoprism58Button, () => LoadShape(Shape4D.Shape4DType.Duoprism5x8), nameof(duoprism58Button));
        BindButton(duoprism68Button, () => LoadShape(Shape4D.Shape4DType.Duoprism6x8), nameof(duoprism68Button));
        BindButton(duoprism79Button, () => LoadShape(Shape4D.Shape4DType.Duoprism7x9), nameof(duoprism79Button));
        BindButton(duoprism88Button, () => LoadShape(Shape4D.Shape4DType.Duoprism8x8), nameof(duoprism88Button));
        BindButton(duoprismCustomButton, () => LoadShape(Shape4D.Shape4DType.DuoprismCustom), nameof(duoprismCustomButton));
        BindButton(tetrahedralPrismButton, () => LoadShape(Shape4D.Shape4DType.TetrahedralPrism), nameof(tetrahedralPrismButton));
        BindButton(octahedralPrismButton, () => LoadShape(Shape4D.Shape4DType.OctahedralPrism), nameof(octahedralPrismButton));
        BindButton(dodecahedralPrismButton, () => LoadShape(Shape4D.Shape4DType.DodecahedralPrism), nameof(dodecahedralPrismButton));
        BindButton(icosahedralPrismButton, () => LoadShape(Shape4D.Shape4DType.IcosahedralPrism), nameof(icosahedralPrismButton));
        BindButton(triangularPrismPrismButton, () => LoadShape(Shape4D.Shape4DType.TriangularPrismPrism), nameof(triangularPrismPrismButton));
        BindButton(pentagonalPrismPrismButton, () => LoadShape(Shape4D.Shape4DType.PentagonalPrismPrism), nameof(pentagonalPrismPrismButton));
        BindButton(pentagonalAntiprismPrismButton, () => LoadShape(Shape4D.Shape4DType.PentagonalAntiprismPrism), nameof(pentagonalAntiprismPrismButton));
        BindButton(heptagonalAntiprismPrismButton, () => LoadShape(Shape4D.Shape4DType.HeptagonalAntiprismPrism), nameof(heptagonalAntiprismPrismButton));
        BindButton(tetrahedralConeButton, () => LoadShape(Shape4D.Shape4DType.TetrahedralCone), nameof(tetrahedralConeButton));
        BindButton(icosahedralConeButton, () => LoadShape(Shape4D.Shape4DType.IcosahedralCone), nameof(icosahedralConeButton));
        BindButton(tetrahedralBipyramidButton, () => LoadShape(Shape4D.Shape4DType.TetrahedralBipyramid), nameof(tetrahedralBipyramidButton));
        BindButton(dodecahedralBipyramidButton, () => LoadShape(Shape4D.Shape4DType.DodecahedralBipyramid), nameof(dodecahedralBipyramidButton));
        // The zonotope group follows a pattern repeated below for sweep tubes, convex hulls,
        // custom polyhedra and halfspace intersections. One button loads the shape type, and the
        // sibling buttons call Cycle methods that step a single parameter, such as generator
        // count, spread or w-shear. The parameter buttons do not call LoadShape themselves here.
        BindButton(zonotopeButton, () => LoadShape(Shape4D.Shape4DType.Zonotope4D), nameof(zonotopeButton));
        BindButton(zonotopeGeneratorCountButton, CycleZonotopeGeneratorCount, nameof(zonotopeGeneratorCountButton));
        BindButton(zonotopeSpreadButton, CycleZonotopeSpread, nameof(zonotopeSpreadButton));
        BindButton(zonotopeWShearButton, CycleZonotopeWShear, nameof(zonotopeWShearButton));
        // The sweep tube has five parameter buttons: path preset, path segments, radial segments,
        // radius and w-warp. Each is bound to its own Cycle method, so changing one parameter's
        // step behavior only touches that method.
        BindButton(sweepTubeButton, () => LoadShape(Shape4D.Shape4DType.SweepTube4D), nameof(sweepTubeButton));
        BindButton(sweepTubePathPresetButton, CycleSweepTubePathPreset, nameof(sweepTubePathPresetButton));
        BindButton(sweepTubePathSegmentsButton, CycleSweepTubePathSegments, nameof(sweepTubePathSegmentsButton));
        BindButton(sweepTubeRadialSegmentsButton, CycleSweepTubeRadialSegments, nameof(sweepTubeRadialSegmentsButton));
        BindButton(sweepTubeRadiusButton, CycleSweepTubeRadius, nameof(sweepTubeRadiusButton));
        BindButton(sweepTubeWWarpButton, CycleSweepTubeWWarp, nameof(sweepTubeWWarpButton));
        BindButton(d4VoronoiCellButton, () => LoadShape(Shape4D.Shape4DType.D4VoronoiCell), nameof(d4VoronoiCellButton));
        BindButton(d4DelaunayCellButton, () => LoadShape(Shape4D.Shape4DType.D4DelaunayCell), nameof(d4DelaunayCellButton));
        BindButton(convexHullButton, () => LoadShape(Shape4D.Shape4DType.ConvexHull4D), nameof(convexHullButton));
        BindButton(convexHullPresetButton, CycleConvexHullPreset, nameof(convexHullPresetButton));
        BindButton(convexHullSpreadButton, CycleConvexHullSpread, nameof(convexHullSpreadButton));
        BindButton(convexHullWStretchButton, CycleConvexHullWStretch, nameof(convexHullWStretchButton));
        // Three buttons load different custom polyhedral shape types: prism, cone and suspension.
        // They share one family button, one scale button and one half-length-W button, so these
        // three Cycle methods serve all three shape types.
        BindButton(customPolyhedralPrismButton, () => LoadShape(Shape4D.Shape4DType.CustomPolyhedralPrism4D), nameof(customPolyhedralPrismButton));
        BindButton(customPolyhedralConeButton, () => LoadShape(Shape4D.Shape4DType.CustomPolyhedralCone4D), nameof(customPolyhedralConeButton));
        BindButton(customPolyhedralSuspensionButton, () => LoadShape(Shape4D.Shape4DType.CustomPolyhedralSuspension4D), nameof(customPolyhedralSuspensionButton));
        BindButton(customPolyhedralFamilyButton, CycleCustomPolyhedralFamily, nameof(customPolyhedralFamilyButton));
        BindButton(customPolyhedralScaleButton, CycleCustomPolyhedralScale, nameof(customPolyhedralScaleButton));
        BindButton(customPolyhedralHalfLengthWButton, CycleCustomPolyhedralHalfLengthW, nameof(customPolyhedralHalfLengthWButton));
        BindButton(halfspaceIntersectionButton, () => LoadShape(Shape4D.Shape4DType.HalfspaceIntersection4D), nameof(halfspaceIntersectionButton));
        BindButton(halfspaceFamilyButton, CycleHalfspaceFamily, nameof(halfspaceFamilyButton));
        BindButton(halfspaceOffsetButton, CycleHalfspaceOffset, nameof(halfspaceOffsetButton));
        BindButton(halfspaceSkewButton, CycleHalfspaceSkew, nameof(halfspaceSkewButton));
        // The Coxeter-Wythoff block has two shape types, the full custom one and its 4D slice.
        // They share a diagram selector, an active-node selector and six chain buttons named by
        // node pair.
        BindButton(coxeterWythoffCustomButton, () => LoadShape(Shape4D.Shape4DType.CoxeterWythoffCustom), nameof(coxeterWythoffCustomButton));
        BindButton(coxeterWythoffCustomSliceButton, () => LoadShape(Shape4D.Shape4DType.CoxeterWythoffCustomSlice4D), nameof(coxeterWythoffCustomSliceButton));
        BindButton(coxeterDiagramButton, CycleCustomCoxeterDiagram, nameof(coxeterDiagramButton));
        BindButton(coxeterActiveNodesButton, CycleCustomCoxeterActiveNodes, nameof(coxeterActiveNodesButton));
        // The pairs 01, 12 and 23 call CycleGeneralCoxeter methods. The pairs 02, 03 and 13 call
        // CycleFiniteCoxeter methods. The split follows the method names as written, so a pair
        // keeps its current handler unless the matching line here is changed.
        BindButton(coxeterChainM01Button, CycleGeneralCoxeterM01, nameof(coxeterChainM01Button));
        BindButton(coxeterChainM02Button, CycleFiniteCoxeterM02, nameof(coxeterChainM02Button));
        BindButton(coxeterChainM03Button, CycleFiniteCoxeterM03, nameof(coxeterChainM03Button));
        BindButton(coxeterChainM12Button, CycleGeneralCoxeterM12, nameof(coxeterChainM12Button));
        BindButton(coxeterChainM13Button, CycleFiniteCoxeterM13, nameof(coxeterChainM13Button));
        BindButton(coxeterChainM23Button, CycleGeneralCoxeterM23, nameof(coxeterChainM23Button));
        BindButton(coxeterRouteButton, () => { }, nameof(coxeterRouteButton));
        BindButton(coxeterTruthButton, () => { }, nameof(coxeterTruthButton));
        // The polytope slice loads its own shape type, and its source is stepped by a separate
        // Cycle button. Shape choice and source choice are therefore two independent clicks.
        BindButton(polytopeSliceButton, () => LoadShape(Shape4D.Shape4DType.PolytopeSlice4D), nameof(polytopeSliceButton));
        BindButton(polytopeSliceSourceButton, CyclePolytopeSliceSource, nameof(polytopeSliceSourceButton));
        // The honeycomb shapes go through LoadHoneycombPresentationPreset instead of LoadShape.
        // There are five honeycomb types, and each has two buttons. This first group of five
        // passes makeVisible: true.
        BindButton(tesseracticHoneycombButton, () => LoadHoneycombPresentationPreset(
            Shape4D.Shape4DType.TesseracticHoneycombChunk,
            makeVisible: true),
            nameof(tesseracticHoneycombButton));
        BindButton(sixteenCellHoneycombButton, () => LoadHoneycombPresentationPreset(
            Shape4D.Shape4DType.SixteenCellHoneycombPreview,
            makeVisible: true),
            nameof(sixteenCellHoneycombButton));
        BindButton(twentyFourCellHoneycombButton, () => LoadHoneycombPresentationPreset(
            Shape4D.Shape4DType.TwentyFourCellHoneycombPreview,
            makeVisible: true),
            nameof(twentyFourCellHoneycombButton));
        BindButton(honeycombLocalWindowButton, () => LoadHoneycombPresentationPreset(
            Shape4D.Shape4DType.HoneycombLocalWindow4D,
            makeVisible: true),
            nameof(honeycombLocalWindowButton));
        BindButton(honeycombLocalWindowSliceButton, () => LoadHoneycombPresentationPreset(
            Shape4D.Shape4DType.HoneycombLocalWindowSlice4D,
            makeVisible: true),
            nameof(honeycombLocalWindowSliceButton));
        // These five Open buttons load the same five honeycomb types as the buttons above but pass
        // makeVisible: false. Each type is therefore reachable in two modes that differ only in
        // that flag, and the same type must be kept in step across both lines when edited.
        BindButton(tesseracticHoneycombOpenButton, () => LoadHoneycombPresentationPreset(
            Shape4D.Shape4DType.TesseracticHoneycombChunk,
            makeVisible: false),
            nameof(tesseracticHoneycombOpenButton));
        BindButton(sixteenCellHoneycombOpenButton, () => LoadHoneycombPresentationPreset(
            Shape4D.Shape4DType.SixteenCellHoneycombPreview,
            makeVisible: false),
            nameof(sixteenCellHoneycombOpenButton));
        BindButton(twentyFourCellHoneycombOpenButton, () => LoadHoneycombPresentationPreset(
            Shape4D.Shape4DType.TwentyFourCellHoneycombPreview,
            makeVisible: false),
            nameof(twentyFourCellHoneycombOpenButton));
        BindButton(honeycombLocalWindowOpenButton, () => LoadHoneycombPresentationPreset(
            Shape4D.Shape4DType.HoneycombLocalWindow4D,
            makeVisible: false),
            nameof(honeycombLocalWindowOpenButton));
        BindButton(honeycombLocalWindowSliceOpenButton, () => LoadHoneycombPresentationPreset(
            Shape4D.Shape4DType.HoneycombLocalWindowSlice4D,
            makeVisible: false),
            nameof(honeycombLocalWindowSliceOpenButton));
        // Lattice, neighborhood preset and slice preset each have one Cycle button. The window
        // origin has one combined button plus one per axis. The extent has one per axis X, Y, Z
        // and W, giving nine axis-related buttons bound one-to-one to nine Cycle methods.
        BindButton(honeycombLatticeButton, CycleHoneycombLattice, nameof(honeycombLatticeButton));
        BindButton(honeycombNeighborhoodPresetButton, CycleHoneycombNeighborhoodPreset, nameof(honeycombNeighborhoodPresetButton));
        BindButton(honeycombSlicePresetButton, CycleHoneycombSlicePreset, nameof(honeycombSlicePresetButton));
        BindButton(honeycombOriginButton, CycleHoneycombOrigin, nameof(honeycombOriginButton));
        BindButton(honeycombOriginXButton, CycleHoneycombOriginX, nameof(honeycombOriginXButton));
        BindButton(honeycombOriginYButton, CycleHoneycombOriginY, nameof(honeycombOriginYButton));
        BindButton(honeycombOriginZButton, CycleHoneycombOriginZ, nameof(honeycombOriginZButton));
        BindButton(honeycombOriginWButton, CycleHoneycombOriginW, nameof(honeycombOriginWButton));
        BindButton(honeycombAxisExtentXButton, CycleHoneycombAxisExtentX, nameof(honeycombAxisExtentXButton));
        BindButton(honeycombAxisExtentYButton, CycleHoneycombAxisExtentY, nameof(honeycombAxisExtentYButton));
        BindButton(honeycombAxisExtentZButton, CycleHoneycombAxisExtentZ, nameof(honeycombAxisExtentZButton));
        BindButton(honeycombAxisExtentWButton, CycleHoneycombAxisExtentW, nameof(honeycombAxisExtentWButton));
        // The SDF slice buttons load fixed shape types, including three fractal and four CSG
        // variants. The two preset buttons after them only step presets. The related numeric
        // controls (slice W, thickness, grid resolution, fractal iterations, bailout, CSG blend)
        // are bound as sliders further down.
        BindButton(sdfSphereSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfSphereSlice), nameof(sdfSphereSliceButton));
        BindButton(sdfEllipsoidSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfEllipsoidSlice), nameof(sdfEllipsoidSliceButton));
        BindButton(sdfBoxSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfBoxSlice), nameof(sdfBoxSliceButton));
        BindButton(sdfDuocylinderSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfDuocylinderSlice), nameof(sdfDuocylinderSliceButton));
        BindButton(sdfConeSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfConeSlice), nameof(sdfConeSliceButton));
        BindButton(sdfTorusProductSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfTorusProductSlice), nameof(sdfTorusProductSliceButton));
        BindButton(sdfHyperplaneSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfHyperplaneSlice), nameof(sdfHyperplaneSliceButton));
        BindButton(sdfHalfspaceSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfHalfspaceSlice), nameof(sdfHalfspaceSliceButton));
        BindButton(sdfNoiseSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfNoiseSlice), nameof(sdfNoiseSliceButton));
        BindButton(sdfQuaternionJuliaSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfQuaternionJuliaSlice), nameof(sdfQuaternionJuliaSliceButton));
        BindButton(sdfQuaternionMandelbrotSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfQuaternionMandelbrotSlice), nameof(sdfQuaternionMandelbrotSliceButton));
        BindButton(sdfCsgUnionSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfCsgUnionSlice), nameof(sdfCsgUnionSliceButton));
        BindButton(sdfCsgDifferenceSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfCsgDifferenceSlice), nameof(sdfCsgDifferenceSliceButton));
        BindButton(sdfCsgIntersectionSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfCsgIntersectionSlice), nameof(sdfCsgIntersectionSliceButton));
        BindButton(sdfCsgBlendSliceButton, () => LoadShape(Shape4D.Shape4DType.SdfCsgBlendSlice), nameof(sdfCsgBlendSliceButton));
        BindButton(sdfFractalPresetButton, CycleSdfFractalPreset, nameof(sdfFractalPresetButton));
        BindButton(sdfCsgPresetButton, CycleSdfCsgPreset, nameof(sdfCsgPresetButton));
        BindButton(tigerButton, () => LoadShape(Shape4D.Shape4DType.Tiger), nameof(tigerButton));
        BindButton(threeTorusButton, () => LoadShape(Shape4D.Shape4DType.ThreeTorus), nameof(threeTorusButton));
        BindButton(moebiusTubeButton, () => LoadShape(Shape4D.Shape4DType.MoebiusTube), nameof(moebiusTubeButton));
        BindButton(welsatecSurfaceButton, () => LoadShape(Shape4D.Shape4DType.WelsatecSurface), nameof(welsatecSurfaceButton));
        BindButton(spunTrefoilButton, () => LoadShape(Shape4D.Shape4DType.SpunTrefoil), nameof(spunTrefoilButton));
        BindButton(torusKnot23Button, () => LoadShape(Shape4D.Shape4DType.TorusKnot23), nameof(torusKnot23Button));
        BindButton(torusKnot25Button, () => LoadShape(Shape4D.Shape4DType.TorusKnot25), nameof(torusKnot25Button));
        BindButton(torusKnot27Button, () => LoadShape(Shape4D.Shape4DType.TorusKnot27), nameof(torusKnot27Button));
        BindButton(torusKnot34Button, () => LoadShape(Shape4D.Shape4DType.TorusKnot34), nameof(torusKnot34Button));
        BindButton(cubinderButton, () => LoadShape(Shape4D.Shape4DType.Cubinder), nameof(cubinderButton));
        BindButton(customShapeButton, () => LoadShape(Shape4D.Shape4DType.Custom), nameof(customShapeButton));
        // The custom-shape file buttons (import latest, reapply last, open folder, and JSON, CSV
        // and OBJ templates) and the three OBJ mesh option buttons bind to methods on this class
        // rather than to the CustomShapeUploadLab found at the top. How those methods reach the
        // lab is outside this method.
        BindButton(customShapeImportLatestButton, ImportLatestCustomShape, nameof(customShapeImportLatestButton));
        BindButton(customShapeReapplyLastButton, ReapplyLastCustomShape, nameof(customShapeReapplyLastButton));
        BindButton(customShapeOpenFolderButton, OpenCustomShapeFolder, nameof(customShapeOpenFolderButton));
        BindButton(customShapeWriteJsonTemplateButton, WriteCustomShapeJsonTemplate, nameof(customShapeWriteJsonTemplateButton));
        BindButton(customShapeWriteCsvTemplateButton, WriteCustomShapeCsvTemplate, nameof(customShapeWriteCsvTemplateButton));
        BindButton(customShapeWriteObjTemplateButton, WriteCustomShapeObjTemplate, nameof(customShapeWriteObjTemplateButton));
        BindButton(customShapeObjModeButton, CycleCustomImportMeshMode, nameof(customShapeObjModeButton));
        BindButton(customShapeObjPrismScaleButton, CycleCustomImportMeshPrismScale, nameof(customShapeObjPrismScaleButton));
        BindButton(customShapeObjPrismHalfLengthWButton, CycleCustomImportMeshPrismHalfLengthW, nameof(customShapeObjPrismHalfLengthWButton));

        // The whole graph workspace group is bound only when graphWorkspaceToggleButton is set. If
        // that one field is empty, none of the graph buttons, the expression input or the flow
        // toggle below gets a handler, even if those fields are assigned.
        if (graphWorkspaceToggleButton != null)
        {
            // graphWorkspaceController is never looked up in this method, so these lambdas depend
            // on an Inspector assignment. They read the field at click time through ?., so a
            // controller assigned after startup is still used, and with none the click does
            // nothing.
            BindButton(graphWorkspaceToggleButton, () => graphWorkspaceController?.ToggleWorkspace(), nameof(graphWorkspaceToggleButton));
            BindButton(graphFunctionSineButton, () => graphWorkspaceController?.SetFunctionSineCosine(), nameof(graphFunctionSineButton));
            BindButton(graphFunctionGaussianButton, () => graphWorkspaceController?.SetFunctionGaussian(), nameof(graphFunctionGaussianButton));
            BindButton(graphFunctionSaddleButton, () => graphWorkspaceController?.SetFunctionSaddle(), nameof(graphFunctionSaddleButton));
            BindButton(graphFunctionRippleButton, () => graphWorkspaceController?.SetFunctionRipple(), nameof(graphFunctionRippleButton));
            BindButton(graphFunctionMexicanHatButton, () => graphWorkspaceController?.SetFunctionMexicanHat(), nameof(graphFunctionMexicanHatButton));
            BindButton(graphCoursePresetsToggleButton, () => coursePresetMenuController?.ToggleVisibility(), nameof(graphCoursePresetsToggleButton));
            // The custom expression has two paths: submitting the input field calls
            // OnGraphCustomExpressionInputSubmitted, and the apply button calls
            // ApplyGraphCustomExpressionFromInput. Either can trigger the expression without the
            // other.
            BindInput(graphCustomExpressionInput, OnGraphCustomExpressionInputSubmitted, nameof(graphCustomExpressionInput));
            BindButton(graphApplyCustomExpressionButton, ApplyGraphCustomExpressionFromInput, nameof(graphApplyCustomExpressionButton));
            BindButton(graphImportLatestFunctionButton, () => graphWorkspaceController?.ImportLatestFunctionUpload(), nameof(graphImportLatestFunctionButton));
            BindButton(graphReapplyLastUploadedFunctionButton, () => graphWorkspaceController?.ReapplyLastUploadedFunction(), nameof(graphReapplyLastUploadedFunctionButton));
            BindButton(graphOpenFunctionFolderButton, () => graphWorkspaceController?.OpenFunctionUploadFolder(), nameof(graphOpenFunctionFolderButton));
            BindButton(graphCreateFunctionTemplateButton, () => graphWorkspaceController?.CreateFunctionUploadTemplate(), nameof(graphCreateFunctionTemplateButton));
            BindButton(graphScanLatestButton, () => graphWorkspaceController?.ScanLatestEquationImage(), nameof(graphScanLatestButton));
            BindButton(graphReapplyLastEquationButton, () => graphWorkspaceController?.ReapplyLastScannedEquation(), nameof(graphReapplyLastEquationButton));

            BindButton(graphPhotoOverlayToggleButton, () => graphWorkspaceController?.TogglePhotoCaptureOverlay(), nameof(graphPhotoOverlayToggleButton));
            BindButton(graphPhotoCaptureButton, () => graphWorkspaceController?.CapturePhotoAndScanEquation(), nameof(graphPhotoCaptureButton));
            BindButton(graphPhotoFrameLargerButton, () => graphWorkspaceController?.IncreasePhotoFrameSize(), nameof(graphPhotoFrameLargerButton));
            BindButton(graphPhotoFrameSmallerButton, () => graphWorkspaceController?.DecreasePhotoFrameSize(), nameof(graphPhotoFrameSmallerButton));
            // Saving, clearing and applying the LLM key and configuration go through methods on
            // this class instead of straight to the controller. The endpoint and model inputs are
            // not bound here; they are only filled from the equation scanner near the end of this
            // method.
            BindButton(graphSaveLlmApiKeyButton, SaveGraphLlmApiKey, nameof(graphSaveLlmApiKeyButton));
            BindButton(graphClearLlmApiKeyButton, ClearGraphLlmApiKey, nameof(graphClearLlmApiKeyButton));
            BindButton(graphApplyLlmConfigButton, ApplyGraphLlmConfig, nameof(graphApplyLlmConfigButton));
            BindButton(graphCycleScanProviderButton, () => graphWorkspaceController?.CycleEquationScanProvider(), nameof(graphCycleScanProviderButton));
            BindButton(graphRetryFailedScansButton, () => graphWorkspaceController?.RetryQueuedEquationScans(), nameof(graphRetryFailedScansButton));
            BindButton(graphClearFailedScansButton, () => graphWorkspaceController?.ClearQueuedEquationScans(), nameof(graphClearFailedScansButton));
            // The flow toggle forwards its new bool directly. Its starting state is copied from
            // grapher.animate later without notify, so that copy does not call SetFlowEnabled.
            BindToggle(graphFlowToggle, enabled => graphWorkspaceController?.SetFlowEnabled(enabled), nameof(graphFlowToggle));
        }

        // The three space buttons pass a fixed GeometrySpaceType to SetSpaceAndReload. The
        // curvature dial is bound next to them, and its starting value is set without notify near
        // the end of this method.
        BindButton(euclideanButton, () => SetSpaceAndReload(Shape4D.GeometrySpaceType.Euclidean4D), nameof(euclideanButton));
        BindButton(poincareButton, () => SetSpaceAndReload(Shape4D.GeometrySpaceType.Hyperbolic3D_Poincare), nameof(poincareButton));
        BindButton(kleinButton, () => SetSpaceAndReload(Shape4D.GeometrySpaceType.Hyperbolic3D_Klein), nameof(kleinButton));
        BindSlider(hyperbolicCurvatureDial, OnHyperbolicCurvatureDialChanged, nameof(hyperbolicCurvatureDial));

        BindInput(dimensionInput, OnDimensionSet, nameof(dimensionInput));

        // These seven toggles discard their new value and call the parameterless
        // ApplyVisualStateFromUi. A change to any one of them runs the same refresh, which is also
        // called once near the end of Start to apply the initial state.
        BindToggle(numberingToggle, _ => ApplyVisualStateFromUi(), nameof(numberingToggle));
        BindToggle(vertexToggle, _ => ApplyVisualStateFromUi(), nameof(vertexToggle));
        BindToggle(edgeToggle, _ => ApplyVisualStateFromUi(), nameof(edgeToggle));
        BindToggle(faceToggle, _ => ApplyVisualStateFromUi(), nameof(faceToggle));
        BindToggle(shadingToggle, _ => ApplyVisualStateFromUi(), nameof(shadingToggle));
        BindToggle(parallelOverlayToggle, _ => ApplyVisualStateFromUi(), nameof(parallelOverlayToggle));
        BindToggle(highContrastToggle, _ => ApplyVisualStateFromUi(), nameof(highContrastToggle));
        // Unlike the visual toggles above, psychedelic mode and rotation sound forward their bool
        // straight to a controller. Their displayed state is later read back from
        // geometryManager.psychedelicMode and RotationSfxEnabled.
        BindToggle(psychedelicModeToggle, enabled => geometryManager?.SetPsychedelicMode(enabled), nameof(psychedelicModeToggle));
        BindToggle(rotateSfxToggle, enabled => feedbackAudioController?.SetRotationSfxEnabled(enabled), nameof(rotateSfxToggle));
        // The passthrough toggle here and editObjectsPassthroughToggle below share
        // SetPassthroughEnabledFromUi. Both are set to the same value read from
        // IsPassthroughEnabled near the end of Start, so they start out agreeing.
        BindToggle(passthroughToggle, SetPassthroughEnabledFromUi, nameof(passthroughToggle));
        BindSlider(colorCycleSpeedDial, OnColorCycleSpeedDialChanged, nameof(colorCycleSpeedDial));
        BindButton(edgeVisibilityModeButton, CycleEdgeVisibilityMode, nameof(edgeVisibilityModeButton));
        // The three effect section headers (vertex, edge, face) are bound only when assigned. The
        // matching cycle buttons and per-mode button helpers are bound unconditionally, so a
        // missing header does not stop those effect controls from working.
        if (vertexEffectSectionHeaderButton != null)
        {
            BindButton(vertexEffectSectionHeaderButton, ToggleDesktopVertexEffectSection, nameof(vertexEffectSectionHeaderButton));
        }
        BindButton(vertexEffectCycleButton, CycleVertexEffectMode, nameof(vertexEffectCycleButton));
        BindVertexEffectModeButtons();
        if (edgeEffectSectionHeaderButton != null)
        {
            BindButton(edgeEffectSectionHeaderButton, ToggleDesktopEdgeEffectSection, nameof(edgeEffectSectionHeaderButton));
        }
        BindButton(edgeEffectCycleButton, CycleEdgeEffectMode, nameof(edgeEffectCycleButton));
        BindEdgeEffectModeButtons();
        BindButton(edgePsychedelicPresetButton, () => geometryManager?.ApplyEdgePsychedelicPreset(), nameof(edgePsychedelicPresetButton));
        BindButton(rainbowEdgePsychedelicPresetButton, () => geometryManager?.ApplyRainbowEdgePsychedelicPreset(), nameof(rainbowEdgePsychedelicPresetButton));
        // The smooth surface, smooth shell, prismatic point color and spectral filament presets
        // bind to toggle methods on this class. The two edge psychedelic presets call
        // geometryManager directly.
        BindButton(continuousSmoothPresetButton, ToggleSmoothSurfacePresetFromUi, nameof(continuousSmoothPresetButton));
        BindButton(smoothShellPresetButton, ToggleSmoothShellPresetFromUi, nameof(smoothShellPresetButton));
        BindButton(prismaticPointColorPresetButton, TogglePrismaticPointColorPreset, nameof(prismaticPointColorPresetButton));
        BindButton(spectralFilamentPresetButton, ToggleSpectralFilamentPreset, nameof(spectralFilamentPresetButton));
        if (faceEffectSectionHeaderButton != null)
        {
            BindButton(faceEffectSectionHeaderButton, ToggleDesktopFaceEffectSection, nameof(faceEffectSectionHeaderButton));
        }
        BindButton(faceEffectCycleButton, CycleFaceEffectMode, nameof(faceEffectCycleButton));
        BindFaceEffectModeButtons();
        // The face color ramp and the face palette each have four buttons. One turns the feature
        // on or off, one steps the current stop or face, and two add or remove a stop or color.
        BindButton(faceColorRampButton, ToggleFaceColorRamp, nameof(faceColorRampButton));
        BindButton(faceColorRampNextStopButton, CycleFaceRampStop, nameof(faceColorRampNextStopButton));
        BindButton(faceColorRampAddStopButton, AddFaceRampStop, nameof(faceColorRampAddStopButton));
        BindButton(faceColorRampRemoveStopButton, RemoveFaceRampStop, nameof(faceColorRampRemoveStopButton));
        BindButton(facePaletteButton, ToggleFacePalette, nameof(facePaletteButton));
        BindButton(facePaletteNextFaceButton, CycleFacePaletteFace, nameof(facePaletteNextFaceButton));
        BindButton(facePaletteAddColorButton, AddFacePaletteColor, nameof(facePaletteAddColorButton));
        BindButton(facePaletteRemoveColorButton, RemoveFacePaletteColor, nameof(facePaletteRemoveColorButton));
        BindButton(surfaceTexturePreviousButton, () => geometryManager?.SelectPreviousSurfaceTextureForSelection(), nameof(surfaceTexturePreviousButton));
        BindButton(surfaceTextureNextButton, () => geometryManager?.SelectNextSurfaceTextureForSelection(), nameof(surfaceTextureNextButton));
        BindButton(surfaceTextureClearButton, () => geometryManager?.ClearSelectionSurfaceTexture(), nameof(surfaceTextureClearButton));
        // Each fixed texture button passes a literal id to SetSelectionSurfaceTextureById. The ids
        // must match what the texture library registers for the call to find a texture.
        BindButton(surfaceTextureSilverButton, () => geometryManager?.SetSelectionSurfaceTextureById("liquid_silver"), nameof(surfaceTextureSilverButton));
        BindButton(surfaceTextureGoldButton, () => geometryManager?.SetSelectionSurfaceTextureById("liquid_gold"), nameof(surfaceTextureGoldButton));
        BindButton(surfaceTextureWoodButton, () => geometryManager?.SetSelectionSurfaceTextureById("warm_wood"), nameof(surfaceTextureWoodButton));
        BindButton(surfaceTextureDarkWoodButton, () => geometryManager?.SetSelectionSurfaceTextureById("dark_wood"), nameof(surfaceTextureDarkWoodButton));
        BindButton(surfaceTextureSteelButton, () => geometryManager?.SetSelectionSurfaceTextureById("brushed_steel"), nameof(surfaceTextureSteelButton));
        BindButton(surfaceTextureMarbleButton, () => geometryManager?.SetSelectionSurfaceTextureById("white_marble"), nameof(surfaceTextureMarbleButton));
        BindButton(surfaceTextureObsidianButton, () => geometryManager?.SetSelectionSurfaceTextureById("obsidian"), nameof(surfaceTextureObsidianButton));
        BindButton(surfaceTextureCarbonFiberButton, () => geometryManager?.SetSelectionSurfaceTextureById("carbon_fiber"), nameof(surfaceTextureCarbonFiberButton));
        BindButton(surfaceTextureContourButton, () => geometryManager?.SetSelectionSurfaceTextureById("shiny_contour"), nameof(surfaceTextureContourButton));
        BindButton(surfaceTextureNeonGridButton, () => geometryManager?.SetSelectionSurfaceTextureById("neon_grid"), nameof(surfaceTextureNeonGridButton));
        // The spectral filament texture button applies the spectral filament preset, as the
        // spectralFilamentPresetButton handler above may also do, instead of selecting a texture
        // id. Refresh and import-latest act on the library rather than the selection.
        BindButton(surfaceTextureSpectralFilamentButton, () => geometryManager?.ApplySpectralFilamentPreset(), nameof(surfaceTextureSpectralFilamentButton));
        BindButton(surfaceTextureRefreshButton, () => geometryManager?.RefreshSurfaceTextureLibrary(), nameof(surfaceTextureRefreshButton));
        BindButton(surfaceTextureImportLatestButton, () => geometryManager?.ImportLatestSurfaceTextureSet(), nameof(surfaceTextureImportLatestButton));
        BindButton(surfaceTextureImportUrlButton, ImportSurfaceTextureUrl, nameof(surfaceTextureImportUrlButton));
        // Each edit-objects background control is bound only when assigned. The color picker and
        // opacity dial share OnMenuBackgroundColorPickerChanged and
        // OnMenuBackgroundOpacityDialChanged with menuBackgroundColorPicker and
        // menuBackgroundOpacityDial, so either pair edits the same background setting.
        if (editObjectsBackgroundControlsButton != null)
        {
            BindButton(editObjectsBackgroundControlsButton, ToggleEditObjectsBackgroundControls, nameof(editObjectsBackgroundControlsButton));
        }
        if (editObjectsPassthroughToggle != null)
        {
            BindToggle(editObjectsPassthroughToggle, SetPassthroughEnabledFromUi, nameof(editObjectsPassthroughToggle));
        }
        if (editObjectsBackgroundColorPicker != null)
        {
            BindColorPicker(editObjectsBackgroundColorPicker, OnMenuBackgroundColorPickerChanged, nameof(editObjectsBackgroundColorPicker));
        }
        if (editObjectsBackgroundOpacityDial != null)
        {
            BindSlider(editObjectsBackgroundOpacityDial, OnMenuBackgroundOpacityDialChanged, nameof(editObjectsBackgroundOpacityDial));
        }
        // Visibility is applied once here and again after editObjectsPassthroughRequested is set
        // from IsPassthroughEnabled further down. The second call then sees the value read at
        // startup, which this first call does not.
        ApplyEditObjectsBackgroundControlsVisibility();
        // The still and sequence exports and the folder button go through creatorExportController,
        // found by scene search at the top. The bundle, mesh, math-data and vector-physics exports
        // go through interchangeExportController, which this method never looks up.
        BindButton(creatorExportStillButton, () => creatorExportController?.CaptureTransparentPng(), nameof(creatorExportStillButton));
        BindButton(creatorExportSequenceButton, () => creatorExportController?.ExportTransparentPngSequence(), nameof(creatorExportSequenceButton));
        BindButton(creatorExportInterchangeBundleButton, () => interchangeExportController?.ExportInterchangeBundle(), nameof(creatorExportInterchangeBundleButton));
        BindButton(creatorExportMeshFormatsButton, () => interchangeExportController?.ExportMeshFormats(), nameof(creatorExportMeshFormatsButton));
        BindButton(creatorExportMathDataFormatsButton, () => interchangeExportController?.ExportMathDataFormats(), nameof(creatorExportMathDataFormatsButton));
        BindButton(creatorExportVectorPhysicsFormatsButton, () => interchangeExportController?.ExportVectorPhysicsFormats(), nameof(creatorExportVectorPhysicsFormatsButton));
        BindButton(creatorExportOpenFolderButton, () => creatorExportController?.OpenExportFolder(), nameof(creatorExportOpenFolderButton));
        BindButton(reportBugButton, GenerateRuntimeBugReport, nameof(reportBugButton));
        BindButton(bugReportUploadRequestButton, CreateRuntimeBugReportUploadRequest, nameof(bugReportUploadRequestButton));
        BindButton(bugReportOpenFolderButton, OpenRuntimeBugReportFolder, nameof(bugReportOpenFolderButton));
        BindButton(bugReportCopyPathButton, CopyRuntimeBugReportFolderPath, nameof(bugReportCopyPathButton));
        // RefreshBugReportUiState runs right after the four bug report buttons are bound, so their
        // displayed state is set once at startup rather than waiting for the first click.
        RefreshBugReportUiState();
        BindButton(automationPanelToggleButton, OpenShapeAutomationPanelFromEditObjects, nameof(automationPanelToggleButton));
        BindButton(automationAiAssistantButton, OpenAutomationAiAssistantFromEditObjects, nameof(automationAiAssistantButton));
        // The AI assistant button's text is overwritten in code, so any label set on it in the
        // editor is replaced at every start.
        SetButtonLabel(automationAiAssistantButton, "AI Edit");
        BindButton(saveShapeFavoriteButton, SaveSelectedShapeFavorite, nameof(saveShapeFavoriteButton));
        BindButton(restoreShapeFavoriteButton, RestoreNextShapeFavorite, nameof(restoreShapeFavoriteButton));
        BindButton(saveAutomationFavoriteButton, SaveCurrentAutomationFavorite, nameof(saveAutomationFavoriteButton));
        BindButton(saveAutomationFavoriteAsButton, SaveCurrentAutomationFavoriteAs, nameof(saveAutomationFavoriteAsButton));
        BindButton(applyAutomationFavoriteButton, ApplyNextAutomationFavorite, nameof(applyAutomationFavoriteButton));
        BindButton(openFavoritesFolderButton, OpenFavoritesFolder, nameof(openFavoritesFolderButton));
        BindButton(clearFavoritesButton, ClearFavorites, nameof(clearFavoritesButton));
        BindButton(environmentRecallToggleButton, ToggleEnvironmentRecall, nameof(environmentRecallToggleButton));
        BindButton(pinEnvironmentSelectedButton, PinSelectedForEnvironment, nameof(pinEnvironmentSelectedButton));
        BindButton(unpinEnvironmentSelectedButton, UnpinSelectedFromEnvironment, nameof(unpinEnvironmentSelectedButton));
        BindButton(saveEnvironmentLayoutButton, SaveCurrentEnvironmentLayout, nameof(saveEnvironmentLayoutButton));
        BindButton(restoreEnvironmentLayoutButton, RestoreCurrentEnvironmentLayout, nameof(restoreEnvironmentLayoutButton));
        BindButton(saveEnvironmentPresetButton, SaveCurrentEnvironmentPreset, nameof(saveEnvironmentPresetButton));
        BindButton(restoreEnvironmentPresetButton, RestoreNextEnvironmentPreset, nameof(restoreEnvironmentPresetButton));
        BindButton(clearEnvironmentLayoutButton, ClearCurrentEnvironmentLayout, nameof(clearEnvironmentLayoutButton));
        // The input preference buttons choose the device kind and step through gamepads. Editing
        // the remap plane text re-syncs the remap inputs through SyncRemapInputsFromPlane, which
        // is also called once near the end of Start so the inputs match the starting plane.
        BindButton(inputDeviceDefaultButton, UseDeviceDefaultInputPreference, nameof(inputDeviceDefaultButton));
        BindButton(inputKeyboardMouseButton, UseKeyboardMouseInputPreference, nameof(inputKeyboardMouseButton));
        BindButton(inputControllerButton, UseControllerInputPreference, nameof(inputControllerButton));
        BindButton(inputPreviousGamepadButton, SelectPreviousPreferredGamepad, nameof(inputPreviousGamepadButton));
        BindButton(inputNextGamepadButton, SelectNextPreferredGamepad, nameof(inputNextGamepadButton));
        BindButton(inputAnyGamepadButton, UseAnyPreferredGamepad, nameof(inputAnyGamepadButton));
        BindButton(inputRefreshGamepadsButton, RefreshGamepadDeviceList, nameof(inputRefreshGamepadsButton));
        BindInput(inputRemapPlaneInput, _ => SyncRemapInputsFromPlane(), nameof(inputRemapPlaneInput));
        // A keyboard remap is started for the negative or positive direction, can be cancelled,
        // and is committed by the apply button. The controller remap has only an apply button, and
        // the restore button returns to the default bindings.
        BindButton(inputPickKeyboardNegativeButton, StartKeyboardNegativeRemap, nameof(inputPickKeyboardNegativeButton));
        BindButton(inputPickKeyboardPositiveButton, StartKeyboardPositiveRemap, nameof(inputPickKeyboardPositiveButton));
        BindButton(inputCancelKeyboardPickButton, CancelKeyboardRemap, nameof(inputCancelKeyboardPickButton));
        BindButton(inputApplyKeyboardRemapButton, ApplyKeyboardRemapFromInputs, nameof(inputApplyKeyboardRemapButton));
        BindButton(inputApplyControllerRemapButton, ApplyControllerRemapFromInputs, nameof(inputApplyControllerRemapButton));
        BindButton(inputRestoreBindingsButton, RestoreDefaultInputBindings, nameof(inputRestoreBindingsButton));
        BindButton(xrRefreshRuntimeButton, RefreshXrRuntime, nameof(xrRefreshRuntimeButton));
        BindSlider(shapeScaleDial, OnShapeScaleDialChanged, nameof(shapeScaleDial));
        BindSlider(vertexSizeDial, OnVertexSizeDialChanged, nameof(vertexSizeDial));
        BindSlider(vertexOpacityDial, OnVertexOpacityDialChanged, nameof(vertexOpacityDial));
        BindSlider(vertexTrailLifetimeDial, OnVertexTrailLifetimeDialChanged, nameof(vertexTrailLifetimeDial));
        BindSlider(edgeThicknessDial, OnEdgeThicknessDialChanged, nameof(edgeThicknessDial));
        BindSlider(faceOpacityDial, OnFaceOpacityDialChanged, nameof(faceOpacityDial));
        // The vertex size minimum and the trail lifetime range are set after the sliders are
        // bound. Slider clamps its current value when a limit changes and raises onValueChanged if
        // the value moved, so the bound handler can run here. For example, a trail lifetime of 3.0
        // becomes 2.5 and reaches OnVertexTrailLifetimeDialChanged.
        if (vertexSizeDial != null)
        {
            vertexSizeDial.minValue = 0.01f;
        }

        if (vertexTrailLifetimeDial != null)
        {
            vertexTrailLifetimeDial.minValue = 0.04f;
            vertexTrailLifetimeDial.maxValue = 2.5f;
        }
        // The duocylinder, duoprism, honeycomb and SDF sliders each forward to their own handler.
        // Starting values for the shape dials come from SyncShapeDialValuesFromGeometry after the
        // binding block.
        BindSlider(duocylinderMeshContinuityDial, OnDuocylinderMeshContinuityDialChanged, nameof(duocylinderMeshContinuityDial));
        BindSlider(duocylinderColorContinuityDial, OnDuocylinderColorContinuityDialChanged, nameof(duocylinderColorContinuityDial));
        BindSlider(duoprismSidesADial, OnDuoprismSidesADialChanged, nameof(duoprismSidesADial));
        BindSlider(duoprismSidesBDial, OnDuoprismSidesBDialChanged, nameof(duoprismSidesBDial));
        BindSlider(honeycombExtentDial, OnHoneycombExtentDialChanged, nameof(honeycombExtentDial));
        BindSlider(honeycombSpacingDial, OnHoneycombSpacingDialChanged, nameof(honeycombSpacingDial));
        BindSlider(sdfSliceWDial, OnSdfSliceWDialChanged, nameof(sdfSliceWDial));
        BindSlider(sdfSliceThicknessDial, OnSdfSliceThicknessDialChanged, nameof(sdfSliceThicknessDial));
        BindSlider(sdfGridResolutionDial, OnSdfGridResolutionDialChanged, nameof(sdfGridResolutionDial));
        BindSlider(sdfFractalIterationsDial, OnSdfFractalIterationsDialChanged, nameof(sdfFractalIterationsDial));
        BindSlider(sdfFractalBailoutDial, OnSdfFractalBailoutDialChanged, nameof(sdfFractalBailoutDial));
        BindSlider(sdfCsgBlendDial, OnSdfCsgBlendDialChanged, nameof(sdfCsgBlendDial));

        // Object colors (vertex, edge, face) and menu colors (panel, button, accent, input,
        // background) each get their own picker handler. The three menu dials and the reset button
        // complete the menu appearance controls.
        BindColorPicker(vertexColorPicker, OnVertexColorPickerChanged, nameof(vertexColorPicker));
        BindColorPicker(edgeColorPicker, OnEdgeColorPickerChanged, nameof(edgeColorPicker));
        BindColorPicker(faceColorPicker, OnFaceColorPickerChanged, nameof(faceColorPicker));
        BindColorPicker(menuPanelColorPicker, OnMenuPanelColorPickerChanged, nameof(menuPanelColorPicker));
        BindColorPicker(menuButtonColorPicker, OnMenuButtonColorPickerChanged, nameof(menuButtonColorPicker));
        BindColorPicker(menuAccentColorPicker, OnMenuAccentColorPickerChanged, nameof(menuAccentColorPicker));
        BindColorPicker(menuInputColorPicker, OnMenuInputColorPickerChanged, nameof(menuInputColorPicker));
        BindColorPicker(menuBackgroundColorPicker, OnMenuBackgroundColorPickerChanged, nameof(menuBackgroundColorPicker));
        BindSlider(menuOpacityDial, OnMenuOpacityDialChanged, nameof(menuOpacityDial));
        BindSlider(menuBackgroundOpacityDial, OnMenuBackgroundOpacityDialChanged, nameof(menuBackgroundOpacityDial));
        BindSlider(menuTextBrightnessDial, OnMenuTextBrightnessDialChanged, nameof(menuTextBrightnessDial));
        BindButton(menuThemeResetButton, ResetMenuAppearanceTheme, nameof(menuThemeResetButton));
        // The menu appearance controls are first filled from the stored settings, then the theme
        // is applied. Both run after the pickers and dials are bound, so
        // SyncMenuAppearanceControls should set them without triggering those handlers for the
        // theme to be applied only once here.
        SyncMenuAppearanceControls();
        ApplyMenuAppearanceTheme();

        // The three color buttons map to theme indices 0, 1 and 2, so colorButton1 applies index
        // 0. Demo previous, next and apply call the demo preset controller, which is not looked up
        // in this method.
        BindButton(colorButton1, () => themeManager?.ApplyTheme(0), nameof(colorButton1));
        BindButton(colorButton2, () => themeManager?.ApplyTheme(1), nameof(colorButton2));
        BindButton(colorButton3, () => themeManager?.ApplyTheme(2), nameof(colorButton3));
        BindButton(demoCyclePreviousButton, () => demoScenePresetController?.ApplyPreviousDemo(), nameof(demoCyclePreviousButton));
        BindButton(demoCycleNextButton, () => demoScenePresetController?.ApplyNextDemo(), nameof(demoCycleNextButton));
        BindButton(demoApplyCurrentButton, () => demoScenePresetController?.ApplyCurrentDemo(), nameof(demoApplyCurrentButton));

        // The two interaction mode buttons set Manipulate and Explore. modeManager is read at
        // click time, so the buttons only work once it has been assigned.
        BindButton(interactionModeButton1, () => modeManager?.SetMode(InteractionMode.Manipulate), nameof(interactionModeButton1));
        BindButton(interactionModeButton2, () => modeManager?.SetMode(InteractionMode.Explore), nameof(interactionModeButton2));

        // Auto-rotate prefers geometryManager and sets rotation on the current selection. Only
        // when geometryManager is null does it fall back to the autoRotate flag of modeManager's
        // tesseract rotator. With both missing the toggle changes nothing.
        BindToggle(autoRotateToggle, b =>
        {
            if (geometryManager != null)
            {
                geometryManager.SetSelectionAutoRotation(b);
            }
            else if (modeManager?.tesseractRotator != null)
            {
                modeManager.tesseractRotator.autoRotate = b;
            }
        }, nameof(autoRotateToggle));
        // After changing wander on the selection, the plane toggles are re-read from geometry, so
        // they show the planes that go with the new wander state instead of keeping the previous
        // display.
        BindToggle(autoRotateWanderToggle, enabled =>
        {
            geometryManager?.SetSelectionAutoRotateWander(enabled);
            SyncWanderPlaneTogglesFromGeometry();
        }, nameof(autoRotateWanderToggle));
        // One toggle per coordinate plane in four dimensions: choosing two of four axes gives
        // 4×3/2 = 6 planes, XY, XZ, XW, YZ, YW and ZW. Each goes through BindWanderPlaneToggle
        // with its fixed RotationPlane4D value.
        BindWanderPlaneToggle(wanderPlaneXYToggle, RotationPlane4D.XY, nameof(wanderPlaneXYToggle));
        BindWanderPlaneToggle(wanderPlaneXZToggle, RotationPlane4D.XZ, nameof(wanderPlaneXZToggle));
        BindWanderPlaneToggle(wanderPlaneXWToggle, RotationPlane4D.XW, nameof(wanderPlaneXWToggle));
        BindWanderPlaneToggle(wanderPlaneYZToggle, RotationPlane4D.YZ, nameof(wanderPlaneYZToggle));
        BindWanderPlaneToggle(wanderPlaneYWToggle, RotationPlane4D.YW, nameof(wanderPlaneYWToggle));
        BindWanderPlaneToggle(wanderPlaneZWToggle, RotationPlane4D.ZW, nameof(wanderPlaneZWToggle));
        BindToggle(multiShapeModeToggle, OnMultiShapeModeToggled, nameof(multiShapeModeToggle));
        if (focusViewToggle != null)
        {
            BindToggle(focusViewToggle, OnFocusViewToggled, nameof(focusViewToggle));
        }
        // Select previous, select next and delete current act on geometryManager's current
        // selection. Delete all removes every shape it holds. All four do nothing when
        // geometryManager is null.
        BindButton(selectPreviousShapeButton, () => geometryManager?.SelectPreviousShape(), nameof(selectPreviousShapeButton));
        BindButton(selectNextShapeButton, () => geometryManager?.SelectNextShape(), nameof(selectNextShapeButton));
        BindButton(deleteCurrentShapeButton, () => geometryManager?.DeleteCurrentShape(), nameof(deleteCurrentShapeButton));
        BindButton(deleteAllShapesButton, () => geometryManager?.DeleteAllShapes(), nameof(deleteAllShapesButton));

        BindButton(resetButton, ResetAll, nameof(resetButton));
        BindButton(exitGameButton, ExitGame, nameof(exitGameButton));
        BindButton(showTutorialButton, ShowTutorial, nameof(showTutorialButton));
        // Dev license and update controls are bound here. EnsureRuntimeUpdateControls runs before
        // BindUpdateControls, so update controls it may fill are bound in the same pass.
        BindDevLicenseControls();
        EnsureRuntimeUpdateControls();
        BindUpdateControls();
        // From here on, the controls are set from the current scene state. The WithoutNotify
        // setters change what a control shows without invoking the onValueChanged handlers bound
        // above, so reading state into the UI does not write it straight back into geometryManager
        // or the other controllers.
        SyncShapeDialValuesFromGeometry();

        if (hyperbolicCurvatureDial != null && geometryManager != null)
        {
            hyperbolicCurvatureDial.SetValueWithoutNotify(geometryManager.GetHyperbolicCurvature());
        }

        if (focusViewToggle != null && focusViewController != null)
        {
            focusViewToggle.SetIsOnWithoutNotify(focusViewController.IsFocusViewEnabled);
        }

        if (psychedelicModeToggle != null && geometryManager != null)
        {
            psychedelicModeToggle.SetIsOnWithoutNotify(geometryManager.psychedelicMode);
        }

        if (rotateSfxToggle != null && feedbackAudioController != null)
        {
            rotateSfxToggle.SetIsOnWithoutNotify(feedbackAudioController.RotationSfxEnabled);
        }

        // The requested passthrough state is taken from the live passthrough state, not from
        // either toggle. Both passthrough toggles are then set to that one value before the
        // background controls' visibility is applied again.
        editObjectsPassthroughRequested = IsPassthroughEnabled();

        if (passthroughToggle != null)
        {
            passthroughToggle.SetIsOnWithoutNotify(editObjectsPassthroughRequested);
        }
        if (editObjectsPassthroughToggle != null)
        {
            editObjectsPassthroughToggle.SetIsOnWithoutNotify(editObjectsPassthroughRequested);
        }
        ApplyEditObjectsBackgroundControlsVisibility();

        // These four graph syncs check the controller and its grapher or equationScanner at each
        // level, so a controller without those parts is left alone. They are not gated on
        // graphWorkspaceToggleButton, so they can fill controls that the binding block above
        // skipped.
        if (graphFlowToggle != null && graphWorkspaceController != null && graphWorkspaceController.grapher != null)
        {
            graphFlowToggle.SetIsOnWithoutNotify(graphWorkspaceController.grapher.animate);
        }

        if (graphCustomExpressionInput != null && graphWorkspaceController != null && graphWorkspaceController.grapher != null)
        {
            graphCustomExpressionInput.SetTextWithoutNotify(graphWorkspaceController.grapher.customExpression);
        }

        if (graphLlmEndpointInput != null && graphWorkspaceController != null && graphWorkspaceController.equationScanner != null)
        {
            graphLlmEndpointInput.SetTextWithoutNotify(graphWorkspaceController.equationScanner.llmVisionEndpoint);
        }

        if (graphLlmModelInput != null && graphWorkspaceController != null && graphWorkspaceController.equationScanner != null)
        {
            graphLlmModelInput.SetTextWithoutNotify(graphWorkspaceController.equationScanner.llmVisionModel);
        }

        // Auto-rotate shows the selected shape's state from geometryManager only. The
        // tesseract-rotator fallback used by the toggle's handler is not read here, so without
        // geometryManager the toggle keeps its editor state.
        if (autoRotateToggle != null && geometryManager != null)
        {
            autoRotateToggle.SetIsOnWithoutNotify(geometryManager.GetSelectedShapeAutoRotation());
        }

        SyncWanderPlaneTogglesFromGeometry();

        if (multiShapeModeToggle != null && geometryManager != null)
        {
            multiShapeModeToggle.SetIsOnWithoutNotify(geometryManager.IsMultiShapeModeEnabled());
        }

        // The update status is filled from SelbeDexUpdateService.LastResult, whatever result that
        // service last stored, so the label reflects an earlier check without starting a new one
        // here.
        RefreshDevLicenseStatus(false, false);
        RefreshUpdateStatus(SelbeDexUpdateService.LastResult);

        // This final sequence sets visual size controls, then applies the visual state from the
        // now-synced toggles. It attaches the controls context listener, aligns the remap inputs
        // with their plane, and fills the input preference, automation favorite and favorites
        // status displays.
        ConfigureInlineVisualSizeControls();
        ApplyVisualStateFromUi();
        BindControlsContextListener();
        SyncRemapInputsFromPlane();
        RefreshInputPreferenceStatus();
        EnsureRuntimeAutomationFavoriteFolderControls();
        InitializeAutomationFavoriteInputs();
        RefreshFavoritePresetStatus();

        // The effect picker grids are normalized and laid out now. A coroutine then repeats the
        // normalization; any steps after its first yield run on later frames, and Unity stops that
        // coroutine if this object is disabled or destroyed before it finishes.
        NormalizeAllEffectPickerGrids();
        ApplyDesktopEffectSubsectionLayout();
        StartCoroutine(NormalizeEffectPickerGridsAfterLayout());
    }
}
