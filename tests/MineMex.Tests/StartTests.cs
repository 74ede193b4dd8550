/*
 * Drives the whole scene through two start-ups. In the first, the local licence server is running
 * and the licence gate screen appears. Its printed title and status are checked, the program's
 * geometry stays hidden and empty, and keys typed at the screen reach its key field and a refused
 * activation. In the second, the fixture builds the scene for a first-time user. Space steps
 * through the intro until the tesseract loads, and one key press turns it without any logged
 * error.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class StartTests : SceneFixture
{
    [Fact]
    public void TheStartShowsTheLockedLicenceScreenAndBlocksTheProgram()
    {
        StartServer();
        // Runs the load-time startup hooks before the scene is built, as a player launch would.
        Host.RunInitializeOnLoadMethods();
        MainScene.Build();
        Host.Frames(5);
        Dictionary<string, string> shown = new Dictionary<string, string>();
        // The same dictionary is passed again below and the later lines are appended to this list,
        // so it records what the gate screen has already shown.
        List<string> printed = Program.GateScreenChanges(shown);
        Assert.Contains("[Licence gate] Title: Activation Required", printed);
        Assert.Contains("[Licence gate] Status: Activation Required", printed);
        // F5 is tapped here, and the checks below still expect the gate up and the program hidden.
        Host.TapKey(KeyCode.F5);
        Host.Frames(2);

        GameObject gate = GameObject.Find("LicenseGateCanvas");
        Assert.True(gate != null && gate.activeInHierarchy);
        Assert.Contains(gate.GetComponentsInChildren<TMP_Text>(), text => text.text == "Activation Required");
        GeometryManager geometry = UnityEngine.Object.FindAnyObjectByType<GeometryManager>(FindObjectsInactive.Include);
        Assert.False(geometry.gameObject.activeInHierarchy);
        // Nothing may be loaded while the gate blocks the program.
        Assert.Equal(0, geometry.GetLoadedShapeCount());
        Assert.False(UnityEngine.Object.FindAnyObjectByType<ShapeAutomationPanelController>(FindObjectsInactive.Include).IsVisible);
        Assert.False(UnityEngine.Object.FindAnyObjectByType<SelbeDexStartupIntro>(FindObjectsInactive.Include).IsVisible);

        // Keys typed at the locked screen fill its key field once each, also when a click elsewhere took the selection
        // away; Return asks the licence server, which refuses.
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        foreach (KeyCode key in new[] { KeyCode.A, KeyCode.Alpha7, KeyCode.Return })
        {
            Host.TapKey(key);
            Host.Frames(2);
        }

        // Two frames follow each key, and A and Alpha7 must appear exactly once each, as "a7".
        Assert.Equal("a7", gate.GetComponentInChildren<TMP_InputField>().text);
        // Collects new gate lines each step until the refused activation shows as the status.
        RunUntil(() =>
        {
            printed.AddRange(Program.GateScreenChanges(shown));
            return printed.Contains("[Licence gate] Status: Activation Failed");
        });
        Assert.False(geometry.gameObject.activeInHierarchy);
    }

    [Fact]
    public void BehindTheGateTheDefaultShapeLoadsAndFramesRunWithoutErrors()
    {
        BuildScene(frames: 0, returningUser: false);
        GeometryManager geometry = UnityEngine.Object.FindAnyObjectByType<GeometryManager>();
        SelbeDexStartupIntro intro = UnityEngine.Object.FindAnyObjectByType<SelbeDexStartupIntro>();

        // A first start: the safety note, then Space through the guide, which brings in the starter shape.
        Host.Frames(300);
        // Three hundred frames first let the safety note pass; then up to ten taps of Space,
        // stopping as soon as the intro closes.
        for (int step = 0; step < 10 && intro.IsVisible; step++)
        {
            Host.TapKey(KeyCode.Space);
            Host.Frames(60);
        }

        Assert.False(intro.IsVisible);
        Assert.Equal(Shape4D.Shape4DType.Tesseract, geometry.currentShape);
        Assert.Equal(1, geometry.GetLoadedShapeCount());
        Rotatable4DObject tesseract = geometry.GetCurrentShape().GetComponentInChildren<Rotatable4DObject>();
        // A tesseract has 2^4 = 16 vertices.
        Assert.Equal(16, tesseract.VertexCount);

        // D turns the shape in the XY plane.
        Host.TapKey(KeyCode.D);
        Host.Frames(2);
        // m01 is zero for an unrotated shape, so a value beyond ±0.05 shows a visible XY turn in
        // either direction.
        Assert.True(tesseract.CurrentRotation.m01 < -0.05f || tesseract.CurrentRotation.m01 > 0.05f);
        // errors is the fixture's collection, which must stay empty through all these frames.
        Assert.Empty(errors);
    }
}
