/*
 * Exercises shapes in the main scene: the catalog and selector overlay, family dials and cycle
 * buttons, plane rotations from keys, auto-rotation and wander, camera orbit and zoom, stepping
 * through and removing objects, and the object-layout undo stack. xUnit constructs the class once
 * per test, so each test gets its own scene and keeps the UIManager and GeometryManager found
 * there. Tests act through buttons, dials, toggles and host key taps, advancing frames so updates
 * land before asserting. Current reads the selected shape's Rotatable4DObject each time it is
 * used, so it follows whatever shape a load or key makes current.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

// Loading, tuning, turning, moving and juggling shapes through the main scene behind the licence gate,
// as a returning user sees it (intro and onboarding seen, the starter tesseract loaded).
public class JobsShapesTests : SceneFixture
{
    private readonly UIManager ui;
    private readonly GeometryManager geometry;

    public JobsShapesTests()
    {
        ListenToEventBus();
        BuildScene();
        ui = UnityEngine.Object.FindAnyObjectByType<UIManager>();
        geometry = UnityEngine.Object.FindAnyObjectByType<GeometryManager>();
    }

    private Rotatable4DObject Current => CurrentRotatable(geometry);

    // Loads spaced past the catalog's repeat-click guard.
    private void Load(Shape4D.Shape4DType shape)
    {
        ui.LoadShapeFromCatalog(shape);
        Host.Frames(15);
    }

    /// <summary>
    /// Two frames after the click let the handler's rebuild show up in the selected shape.
    /// </summary>
    private static void Click(Button button)
    {
        button.onClick.Invoke();
        Host.Frames(2);
    }

    /// <summary>
    /// Fills a fresh list from GeometryManager, so the caller gets its own snapshot of the loaded
    /// roots in their order.
    /// </summary>
    private List<GameObject> Roots()
    {
        List<GameObject> roots = new List<GameObject>();
        geometry.GetLoadedShapeRoots(roots);
        return roots;
    }

    private List<Shape4D.Shape4DType> LoadedTypes()
    {
        // A root whose type cannot be resolved is reported as Custom, so the list stays the same
        // length as Roots.
        return Roots().ConvertAll(root => geometry.TryGetShapeType(root, out Shape4D.Shape4DType type) ? type : Shape4D.Shape4DType.Custom);
    }

    [Fact]
    public void TheShapeSelectorLoadsTheSixHundredCellBesideTheStarterTesseract()
    {
        Assert.Equal(Shape4D.Shape4DType.Tesseract, geometry.currentShape);
        Click(ui.shapeSelectorOverlayButton);
        ShapeSelectorOverlayController selector = UnityEngine.Object.FindAnyObjectByType<ShapeSelectorOverlayController>();
        Assert.True(selector.IsOpen);
        // The overlay has one button per catalog entry plus one more.
        Assert.Equal(Shape4D.ShapeCatalog.Entries.Length + 1, selector.GetComponentsInChildren<Button>().Length);
        Transform row = Array.Find(selector.GetComponentsInChildren<Transform>(), t => t.name == "Shape_SixHundredCell");
        Click(row.GetComponent<Button>());

        Assert.False(selector.IsOpen);
        Assert.Equal(Shape4D.Shape4DType.SixHundredCell, geometry.currentShape);
        Assert.Equal(new[] { Shape4D.Shape4DType.Tesseract, Shape4D.Shape4DType.SixHundredCell }, LoadedTypes());
        Rotatable4DObject cell = Current;
        // 120 vertices, 720 edges and 1200 faces are the counts of the regular 600-cell.
        Assert.Equal(new[] { 120, 720, 1200 }, new[] { cell.VertexCount, cell.EdgeCount, cell.FaceCount });
        geometry.SetSelectionEdgesVisible(true);
        Tap(KeyCode.J); // off the W axis, where the two poles project onto one point
        List<Vector3> starts = new List<Vector3>();
        List<Vector3> ends = new List<Vector3>();
        // 720 edges give 1440 endpoints; collapsing them to 120 distinct points shows that each
        // vertex lands on its own projected point.
        Assert.Equal(720, cell.CopyProjectedEdgeSegments(starts, ends));
        starts.AddRange(ends);
        Assert.Equal(120, new HashSet<Vector3>(starts).Count);
        Assert.Empty(errors);
    }

    [Fact]
    public void TheCatalogHoldsItsEntriesAndEachFamilyLoadsThroughItsFactory()
    {
        Shape4D.ShapeCatalogEntry[] entries = Shape4D.ShapeCatalog.Entries;
        // 179 entries with 179 distinct types means no shape is listed twice, and every entry must
        // have a visible name.
        Assert.Equal(179, entries.Length);
        Assert.Equal(179, new HashSet<Shape4D.Shape4DType>(Array.ConvertAll(entries, e => e.shape)).Count);
        Assert.All(entries, e => Assert.False(string.IsNullOrWhiteSpace(e.displayName)));

        // One shape per generator: model factory, Coxeter/Wythoff, H4 incidence, regular stars, honeycombs, SDF slices.
        var expected = new (Shape4D.Shape4DType shape, int vertices)[]
        {
            (Shape4D.Shape4DType.Duoprism4x6, 24),
            (Shape4D.Shape4DType.RectifiedTwentyFourCell, 96),
            (Shape4D.Shape4DType.RectifiedSixHundredCell, 720),
            (Shape4D.Shape4DType.GreatHundredTwentyCell, 120),
            (Shape4D.Shape4DType.TesseracticHoneycombChunk, 256),
        };
        // Each shape is loaded and its vertex count checked on the new current shape; 24 for the
        // duoprism is 4 × 6.
        foreach (var (shape, vertices) in expected)
        {
            Load(shape);
            Assert.Equal(shape, geometry.currentShape);
            Assert.Equal(vertices, Current.VertexCount);
        }

        Load(Shape4D.Shape4DType.SdfSphereSlice);
        Assert.True(Current.VertexCount > 0 && Current.FaceCount > 0);
        // The honeycomb slice at its default preset cuts the focus cell of its window.
        Load(Shape4D.Shape4DType.HoneycombLocalWindowSlice4D);
        Assert.Equal("Tesseractic Center Slice", geometry.GetSelectedHoneycombSlicePresetLabel());
        Assert.True(Current.VertexCount > 0 && Current.EdgeCount > 0);
        Load(Shape4D.Shape4DType.CliffordTorus);
        Assert.Equal(Shape4D.Shape4DType.CliffordTorus, geometry.currentShape);
        // Starting from the tesseract, the five listed loads plus the SDF slice, the honeycomb
        // slice and the Clifford torus make 9 loaded shapes, so each load added an object rather
        // than replacing one.
        Assert.Equal(9, geometry.GetLoadedShapeCount());

        // A repeated click is one load; a shape outside the catalog and a custom import without a file load nothing.
        ui.LoadShapeFromCatalog(Shape4D.Shape4DType.FiveCell);
        ui.LoadShapeFromCatalog(Shape4D.Shape4DType.FiveCell);
        Host.Frames(15);
        Assert.Equal(10, geometry.GetLoadedShapeCount());
        // The first enum value the catalog does not contain is picked as the shape outside the
        // catalog.
        Shape4D.Shape4DType outside = Array.Find((Shape4D.Shape4DType[])Enum.GetValues(typeof(Shape4D.Shape4DType)), s => !Shape4D.ShapeCatalog.ContainsShape(s));
        Load(outside);
        Load(Shape4D.Shape4DType.Custom);
        Assert.Equal(10, geometry.GetLoadedShapeCount());
        Assert.Equal(Shape4D.Shape4DType.FiveCell, geometry.currentShape);
        // The refusal is reported through the messages list rather than as an error.
        Assert.Contains(messages, m => m.Contains("is not in the released 4D Shapes catalog"));
        Assert.Empty(errors);
    }

    [Fact]
    public void TheDuoprismSideDialsRebuildTheCustomDuoprism()
    {
        Click(ui.duoprismCustomButton);
        Assert.Equal(Shape4D.Shape4DType.DuoprismCustom, geometry.currentShape);
        // The custom duoprism has one vertex per pair of polygon corners, so its vertex count is
        // the product of the two dial values.
        Assert.Equal(ui.duoprismSidesADial.value * ui.duoprismSidesBDial.value, Current.VertexCount);

        ui.duoprismSidesADial.value = 7f;
        ui.duoprismSidesBDial.value = 9f;
        Host.Frames(2);
        // With 7 and 9 sides there are 7 × 9 = 63 vertices, and each vertex starts one edge along
        // each of its two polygons, giving 2 × 63 = 126 edges.
        Assert.Equal(63, Current.VertexCount);
        Assert.Equal(126, Current.EdgeCount);
        Assert.Empty(errors);
    }

    [Fact]
    public void FamilyControlsRebuildOnlyTheirOwnShapesWithinTheirRanges()
    {
        // Duoprism sides set while a tesseract is selected wait for the next custom duoprism; the dial keeps to 3-24.
        ui.duoprismSidesADial.value = 30f;
        ui.duoprismSidesBDial.value = 4f;
        Host.Frames(2);
        Assert.Equal(16, Current.VertexCount);
        Load(Shape4D.Shape4DType.DuoprismCustom);
        Assert.Equal(96, Current.VertexCount);

        // Each cycle button changes its family's model.
        var cycles = new (Shape4D.Shape4DType shape, Button button)[]
        {
            (Shape4D.Shape4DType.Zonotope4D, ui.zonotopeGeneratorCountButton),
            (Shape4D.Shape4DType.ConvexHull4D, ui.convexHullPresetButton),
            (Shape4D.Shape4DType.CustomPolyhedralPrism4D, ui.customPolyhedralFamilyButton),
            (Shape4D.Shape4DType.CoxeterWythoffCustom, ui.coxeterActiveNodesButton),
            (Shape4D.Shape4DType.HoneycombLocalWindow4D, ui.honeycombLatticeButton),
            (Shape4D.Shape4DType.SweepTube4D, ui.sweepTubePathSegmentsButton),
        };
        foreach (var (shape, button) in cycles)
        {
            // The vertex count must change after one click while the shape type stays the same,
            // showing the button rebuilt the current shape rather than loading another.
            Load(shape);
            int before = Current.VertexCount;
            Click(button);
            Assert.Equal(shape, geometry.currentShape);
            Assert.NotEqual(before, Current.VertexCount);
        }

        // The honeycomb window dial narrows the window; the slice W dial moves the SDF slice, clamped to ±1.5.
        ui.honeycombExtentDial.value = 1f;
        Host.Frames(2);
        Assert.Equal(1, geometry.GetSelectedHoneycombExtent());
        Load(Shape4D.Shape4DType.SdfSphereSlice);
        // The vertices at the default slice are kept so that moving the slice to W 0.6 can be
        // shown to change the geometry.
        Vector4[] centreSlice = Current.GetVertices();
        ui.sdfSliceWDial.value = 0.6f;
        Host.Frames(2);
        Assert.Equal(0.6f, geometry.GetSelectedSdfSliceW(), 3);
        Assert.NotEqual(centreSlice, Current.GetVertices());
        // SetSdfSliceW bypasses the dial, and the stored value still ends at 1.5.
        geometry.SetSdfSliceW(4f);
        Assert.Equal(1.5f, geometry.GetSelectedSdfSliceW(), 3);
        Assert.Empty(errors);
    }

    [Fact]
    public void HoldingSForAFrameTurnsTheShapeInTheXzPlane()
    {
        Rotatable4DObject shape = Current;
        // S is held for exactly one frame and then released with a frame to spare, so only a small
        // turn results.
        Host.PressKey(KeyCode.S);
        Host.Frames(1);
        Host.ReleaseKey(KeyCode.S);
        Host.Frames(1);

        // A turn in the x–z plane touches only rows and columns 0 and 2: m02 is nonzero and equals
        // -m20, while y and w stay untouched, so m01 and m03 are 0 and m11 and m33 are 1.
        Matrix4x4 m = shape.CurrentRotation;
        Assert.True(Mathf.Abs(m.m02) > 0.01f && Mathf.Abs(m.m02 + m.m20) < 1e-4f);
        Assert.Equal(0f, m.m01, 5);
        Assert.Equal(0f, m.m03, 5);
        Assert.Equal(1f, m.m11, 5);
        Assert.Equal(1f, m.m33, 5);
    }

    [Fact]
    public void EachKeyPairTurnsItsOwnPlaneBothWaysAndResetClearsTheTurn()
    {
        // Axis indices 0 to 3 stand for x, y, z and w; each row names the key that turns one way,
        // the key that turns back, and the plane's two axes.
        var planes = new (KeyCode negative, KeyCode positive, int a, int b)[]
        {
            (KeyCode.A, KeyCode.D, 0, 1), (KeyCode.S, KeyCode.W, 0, 2), (KeyCode.J, KeyCode.L, 0, 3),
            (KeyCode.Q, KeyCode.E, 1, 2), (KeyCode.K, KeyCode.I, 1, 3), (KeyCode.U, KeyCode.O, 2, 3),
        };
        Rotatable4DObject shape = Current;
        foreach (var (negative, positive, a, b) in planes)
        {
            // One tap of the first key moves the plane's matrix entry off zero; one tap of the
            // second undoes it exactly, and a second tap goes as far the other way, giving the
            // negated entry.
            Tap(negative);
            float turned = shape.CurrentRotation[a, b];
            Assert.True(Mathf.Abs(turned) > 0.01f, negative + " turns " + a + "" + b);
            Tap(positive);
            Assert.Equal(0f, shape.CurrentRotation[a, b], 4);
            Tap(positive);
            Assert.Equal(-turned, shape.CurrentRotation[a, b], 4);
        }

        // Resetting the selection returns the matrix to identity and reports how many selected
        // shapes were reset.
        geometry.ResetSelection4DRotation();
        Assert.Equal(Matrix4x4.identity, shape.CurrentRotation);
        Assert.Contains(messages, m => m.StartsWith("Reset 4D rotation for 1 selected"));
    }

    [Fact]
    public void KeyNineWandersTheShapeAndModeKeyFourAutoRotatesIt()
    {
        Rotatable4DObject shape = Current;
        Tap(KeyCode.Alpha9, 30);
        // Key 9 turns on both wander and auto-rotation, and the shape must have left identity.
        Assert.True(geometry.GetSelectedShapeAutoRotateWander() && geometry.GetSelectedShapeAutoRotation());
        Matrix4x4 wandered = shape.CurrentRotation;
        Assert.NotEqual(Matrix4x4.identity, wandered);

        // A second press of 9 turns both off, and the rotation stays exactly where wander left it.
        Tap(KeyCode.Alpha9, 30);
        Assert.False(geometry.GetSelectedShapeAutoRotateWander() || geometry.GetSelectedShapeAutoRotation());
        Assert.Equal(wandered, shape.CurrentRotation);

        // Key 4 starts auto-rotation again, moving the shape on from the wandered pose; key 1
        // stops it.
        Tap(KeyCode.Alpha4, 30);
        Assert.True(geometry.GetSelectedShapeAutoRotation());
        Assert.NotEqual(wandered, shape.CurrentRotation);
        Tap(KeyCode.Alpha1);
        Assert.False(geometry.GetSelectedShapeAutoRotation());
    }

    [Fact]
    public void TheMotionTogglesStartAndStopAutoRotationAndWander()
    {
        Rotatable4DObject shape = Current;
        // Setting isOn fires the toggle's change handler; 20 frames of auto-rotation must leave
        // identity, and 20 frames after switching off must not move the shape at all.
        ui.autoRotateToggle.isOn = true;
        Host.Frames(20);
        Matrix4x4 turned = shape.CurrentRotation;
        Assert.NotEqual(Matrix4x4.identity, turned);
        ui.autoRotateToggle.isOn = false;
        Host.Frames(20);
        Assert.Equal(turned, shape.CurrentRotation);

        // Wander brings auto-rotation with it; stopping auto-rotation stops wander too.
        ui.autoRotateWanderToggle.isOn = true;
        Host.Frames(20);
        Assert.True(geometry.GetSelectedShapeAutoRotation());
        Assert.NotEqual(turned, shape.CurrentRotation);
        geometry.SetSelectionAutoRotation(false);
        Assert.False(geometry.GetSelectedShapeAutoRotateWander());
    }

    [Fact]
    public void TheMouseOrbitsAndZoomsTheCameraAndTheScaleDialSizesTheShape()
    {
        OrbitCameraController orbit = Camera.main.GetComponent<OrbitCameraController>();
        Vector3 start = Camera.main.transform.position;
        float yaw = orbit.yaw;
        // Button 1 is the right mouse button; dragging it 10 px to the right on each of ten frames
        // must raise the orbit yaw.
        Host.SetMousePosition(new Vector2(400f, 300f));
        Host.SetMouseButton(1, true);
        Host.Frames(1);
        for (int i = 1; i <= 10; i++)
        {
            Host.SetMousePosition(new Vector2(400f + 10f * i, 300f));
            Host.Frames(1);
        }

        Host.SetMouseButton(1, false);
        // A scroll of 3 with thirty frames to settle must bring the orbit distance under 6, while
        // the camera stays within 0.05 of that distance from the target.
        Host.SetScroll(3f);
        Host.Frames(30);
        Assert.True(orbit.yaw > yaw);
        Assert.True(orbit.distance < 6f);
        Assert.NotEqual(start, Camera.main.transform.position);
        Assert.InRange(Vector3.Distance(Camera.main.transform.position, orbit.target.position), orbit.distance - 0.05f, orbit.distance + 0.05f);

        GameObject shape = geometry.GetCurrentShape();
        // The scale dial sets the selected shape's scale, which shows directly in the root's
        // localScale.
        ui.shapeScaleDial.value = 2f;
        Host.Frames(2);
        Assert.Equal(2f, geometry.GetSelectedShapeScale(), 3);
        Assert.Equal(2f, shape.transform.localScale.x, 3);
    }

    [Fact]
    public void BracketsAndPageKeysStepThroughObjectsBackspaceAndDeleteRemoveThem()
    {
        // After the two loads the order is Tesseract, FiveCell, SixteenCell, with SixteenCell
        // current.
        Load(Shape4D.Shape4DType.FiveCell);
        Load(Shape4D.Shape4DType.SixteenCell);
        Assert.Equal(3, geometry.GetLoadedShapeCount());

        // Left bracket and Page Up step back, right bracket and Page Down step forward, and both
        // wrap: Page Up from Tesseract goes to SixteenCell, and right bracket from SixteenCell
        // goes to Tesseract.
        var steps = new (KeyCode key, Shape4D.Shape4DType current)[]
        {
            (KeyCode.LeftBracket, Shape4D.Shape4DType.FiveCell), (KeyCode.PageUp, Shape4D.Shape4DType.Tesseract),
            (KeyCode.PageUp, Shape4D.Shape4DType.SixteenCell), (KeyCode.RightBracket, Shape4D.Shape4DType.Tesseract),
            (KeyCode.PageDown, Shape4D.Shape4DType.FiveCell),
        };
        foreach (var (key, current) in steps)
        {
            Tap(key);
            Assert.Equal(current, geometry.currentShape);
        }

        // Backspace removes only the current FiveCell; Delete then removes both remaining shapes.
        Tap(KeyCode.Backspace);
        Assert.Equal(new[] { Shape4D.Shape4DType.Tesseract, Shape4D.Shape4DType.SixteenCell }, LoadedTypes());
        Tap(KeyCode.Delete);
        Assert.Equal(0, geometry.GetLoadedShapeCount());
        Assert.Empty(errors);
    }

    [Fact]
    public void ObjectEditsDuplicateHideLockSoloAndUndoTheLayout()
    {
        // Replace mode swaps the single object; additive mode adds beside it.
        ui.multiShapeModeToggle.isOn = false;
        // With one object and multi-shape mode off, loading FiveCell replaces the starter
        // tesseract.
        Load(Shape4D.Shape4DType.FiveCell);
        Assert.Equal(new[] { Shape4D.Shape4DType.FiveCell }, LoadedTypes());
        ui.multiShapeModeToggle.isOn = true;
        Load(Shape4D.Shape4DType.SixteenCell);
        // Each RecordObjectLayoutUndoState call saves a snapshot before a change; four are
        // recorded, before the duplicate, the lock, the solo and the hide.
        geometry.RecordObjectLayoutUndoState();
        geometry.LoadShapeAsNewObject(geometry.currentShape);
        Host.Frames(2);
        Assert.Equal(new[] { Shape4D.Shape4DType.FiveCell, Shape4D.Shape4DType.SixteenCell, Shape4D.Shape4DType.SixteenCell }, LoadedTypes());

        // With several objects loaded, replace mode stays off.
        ui.multiShapeModeToggle.isOn = false;
        // The toggle is set off but reads back on, and GeometryManager still reports multi-shape
        // mode.
        Assert.True(ui.multiShapeModeToggle.isOn && geometry.IsMultiShapeModeEnabled());

        GameObject copy = geometry.GetCurrentShape();
        geometry.RecordObjectLayoutUndoState();
        geometry.SetSelectionLocked(true);
        Rotatable4DObject locked = Current;
        // D would turn an unlocked shape, but the locked selection keeps its identity rotation.
        Tap(KeyCode.D);
        Assert.Equal(Matrix4x4.identity, locked.CurrentRotation);
        geometry.RecordObjectLayoutUndoState();
        geometry.ToggleSoloIsolationForSelection();
        Host.Frames(2);
        Assert.True(geometry.IsShapeSoloed(copy) && geometry.IsSoloIsolationActive());
        // All three shapes are selected before hiding, so every root ends up hidden.
        geometry.SelectAllShapes(true);
        Assert.Equal(3, geometry.GetSelectionCount());
        geometry.RecordObjectLayoutUndoState();
        geometry.SetSelectionHidden(true);
        Host.Frames(2);
        Assert.All(Roots(), root => Assert.True(geometry.IsShapeHidden(root)));

        // Undos run back through the snapshots: after the second, solo is gone; after the fourth,
        // the duplicate is gone, leaving 2 shapes; a fifth finds nothing left, fails and reports
        // "Nothing to undo.".
        Assert.True(geometry.TryUndoLastObjectLayoutChange());
        Assert.True(geometry.TryUndoLastObjectLayoutChange());
        Assert.False(geometry.IsSoloIsolationActive());
        Assert.True(geometry.TryUndoLastObjectLayoutChange());
        Assert.True(geometry.TryUndoLastObjectLayoutChange());
        Assert.Equal(2, geometry.GetLoadedShapeCount());
        Assert.False(geometry.TryUndoLastObjectLayoutChange());
        Assert.Contains("Nothing to undo.", messages);
        Assert.Empty(errors);
    }
}
