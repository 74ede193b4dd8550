/*
 * Drives the built main scene through keys, button clicks and field edits, then checks scene
 * state, written files and published messages. Covered areas are Math Lab graphing, equation
 * scanning against local HTTP servers, course presets and search, interaction modes and demo
 * scenes, label effects, and the timed challenge with its replays. xUnit creates a new instance
 * for each Fact, so the constructor builds a fresh scene for every test. Most tests end by
 * asserting that no errors were collected.
 */
using System;
using System.IO;
using System.Linq;
using MineMex.Servers;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

// Math Lab, course presets, modes and demo scenes, challenge and replay, through the main scene behind the licence gate
// as a returning user sees it (intro and onboarding seen, the starter tesseract loaded).
public class JobsMathModesTests : SceneFixture
{
    private readonly UIManager ui;
    private readonly GeometryManager geometry;
    private readonly GraphWorkspaceController lab;

    public JobsMathModesTests()
    {
        // Cleared before BuildScene because the scanner reads the variable in Awake. The only
        // vision endpoint a test sees is the one it types into the lab.
        Environment.SetEnvironmentVariable("MINEMEX_LLM_VISION_ENDPOINT", null);
        ListenToEventBus();
        BuildScene();
        ui = Find<UIManager>();
        geometry = Find<GeometryManager>();
        lab = Find<GraphWorkspaceController>();
    }

    /// <summary>
    /// Checks the graphed mesh. It must have resolution squared vertices, and each vertex height
    /// must equal f at the vertex's x and z, times verticalScale, to three decimals. The mesh's z
    /// axis carries the function's y argument.
    /// </summary>
    private void AssertSurfaceIs(Func<float, float, float> f)
    {
        Mesh mesh = lab.grapher.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(lab.grapher.resolution * lab.grapher.resolution, mesh.vertexCount);
        Assert.All(mesh.vertices, v => Assert.Equal(f(v.x, v.z) * lab.grapher.verticalScale, v.y, 3));
    }

    private Rotatable4DController ShapeController()
    {
        return geometry.GetCurrentInputController();
    }

    /// <summary>
    /// Opening the lab hides the shape's faces, and closing it shows them again. A preset, a typed
    /// expression and the newest file in the upload folder each replace the surface. An unparsable
    /// expression is refused and leaves the last surface in place.
    /// </summary>
    [Fact]
    public void MathLabGraphsPresetsTypedExpressionsAndFunctionFilesFromTheSidebar()
    {
        Assert.True(geometry.GetSelectedShapeFacesVisible());
        ui.graphWorkspaceToggleButton.onClick.Invoke();
        Host.Frames(2);
        Assert.True(lab.IsActive && lab.workspaceRoot.activeInHierarchy);
        Assert.False(geometry.GetSelectedShapeFacesVisible());
        lab.SetWorkspaceActive(true);

        ui.graphFunctionSaddleButton.onClick.Invoke();
        AssertSurfaceIs((x, y) => 0.15f * (x * x - y * y));

        ui.graphCustomExpressionInput.text = "z = x*y - cos(y)";
        ui.graphApplyCustomExpressionButton.onClick.Invoke();
        Assert.Equal(GraphFunctionType.CustomEquation, lab.grapher.functionType);
        AssertSurfaceIs((x, y) => x * y - Mathf.Cos(y));

        // An unbalanced bracket should give a "Function refused" message and the previous surface,
        // checked with the same function as before.
        ui.graphCustomExpressionInput.text = "z = x*(y";
        ui.graphApplyCustomExpressionButton.onClick.Invoke();
        Assert.Contains(messages, m => m.StartsWith("Function refused"));
        AssertSurfaceIs((x, y) => x * y - Mathf.Cos(y));

        // The import button takes the file just written to the upload folder; its "z = " prefix is
        // accepted like typed input.
        File.WriteAllText(Path.Combine(lab.EnsureAndGetFunctionUploadFolderPath(), "bowl.txt"), "z = 0.1*(x^2 + y^2)");
        ui.graphImportLatestFunctionButton.onClick.Invoke();
        AssertSurfaceIs((x, y) => 0.1f * (x * x + y * y));

        ui.graphWorkspaceToggleButton.onClick.Invoke();
        Host.Frames(2);
        Assert.False(lab.IsActive || lab.workspaceRoot.activeInHierarchy);
        Assert.True(geometry.GetSelectedShapeFacesVisible());
        Assert.Empty(errors);
    }

    /// <summary>
    /// Keys go to the focused input field rather than to the global shortcuts, so X, plus, Y and
    /// Return leave "x+y" graphed. Y also starts the challenge in the challenge tests, so a
    /// still-Idle challenge shows the typing never reached the shortcut handler.
    /// </summary>
    [Fact]
    public void KeysTypedIntoTheClickedExpressionFieldGraphTheFunctionOnReturn()
    {
        ui.graphWorkspaceToggleButton.onClick.Invoke();
        Host.Frames(2);
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(ui.graphCustomExpressionInput.gameObject);
        Host.Frames(2);
        foreach (KeyCode key in new[] { KeyCode.X, KeyCode.Plus, KeyCode.Y, KeyCode.Return })
        {
            Tap(key);
        }

        Assert.Equal("x+y", lab.grapher.customExpression);
        AssertSurfaceIs((x, y) => x + y);
        Assert.Equal(ChallengeState.Idle, Find<TesseractChallengeManager>().State);
        Assert.Empty(errors);
    }

    /// <summary>
    /// F9 then F10 take a photo from the lab, which lands in the scan folder as photo_*.png. The
    /// server set as the LLM vision endpoint then reads it and answers with a fixed equation. Next,
    /// the provider is switched to the OCR service alone: first with no endpoint, then with one
    /// that fails, so the test can inspect what the OCR request carries.
    /// </summary>
    [Fact]
    public void PhotoFrameFromTheLabIsScannedByTheConfiguredVisionServiceAndOtherProviderModesQueueIt()
    {
        using StandInServer server = StandInServer.Start(0, new StandInServerOptions { VisionAnswer = "z = x^2 + y" });
        // Only the base is typed; the scanner appends "/chat/completions" before posting.
        ui.graphLlmEndpointInput.text = server.BaseUrl + "v1";
        ui.graphApplyLlmConfigButton.onClick.Invoke();
        ui.graphWorkspaceToggleButton.onClick.Invoke();

        Tap(KeyCode.F9);
        Assert.True(lab.photoCaptureOverlay.IsOverlayActive);
        Tap(KeyCode.F10);
        StepUntil(() => lab.grapher.functionType == GraphFunctionType.CustomEquation, 400);
        Assert.False(lab.photoCaptureOverlay.IsOverlayActive);
        Assert.Single(Directory.GetFiles(lab.equationScanner.EnsureAndGetScanFolderPath(), "photo_*.png"));
        AssertSurfaceIs((x, y) => x * x + y);
        // The message shows the expression as the grapher normalised it, without spaces, not the
        // raw answer.
        Assert.Contains(messages, m => m.StartsWith("Equation scanned from photo_") && m.EndsWith("z=x^2+y"));

        // Auto -> LlmVision -> RemoteOcr: only the OCR service is asked, and it has no endpoint.
        ui.graphCycleScanProviderButton.onClick.Invoke();
        ui.graphCycleScanProviderButton.onClick.Invoke();
        Assert.Equal(EquationScanProviderMode.RemoteOcr, lab.equationScanner.providerMode);
        // Scan latest picks the same photo again, this time through the OCR provider alone.
        ui.graphScanLatestButton.onClick.Invoke();
        Host.Frames(2);
        // Exactly one queued scan, with a failure message that lists only the RemoteOcr attempt
        // and its reason.
        Assert.Contains(messages, m => m.Contains("queued for retry (1 queued): RemoteOcr: no OCR endpoint configured"));

        // The OCR service is another host: it is not handed the LLM vision key.
        ui.graphLlmApiKeyInput.text = "llm-key";
        ui.graphSaveLlmApiKeyButton.onClick.Invoke();
        string authorization = "unasked";
        // The handler records the Authorization header of the single request. The value stays
        // "unasked" until a request arrives, and the wait below needs both that request and the
        // 503 failure message.
        using (ServeOnce(503, new byte[0], out string ocr, request => authorization = request.Headers["Authorization"]))
        {
            lab.equationScanner.remoteOcrEndpoint = ocr + "v1";
            ui.graphScanLatestButton.onClick.Invoke();
            StepUntil(() => authorization != "unasked" && messages.Exists(m => m.Contains("RemoteOcr: 503")), 400);
        }

        // Null means the request arrived without the header, even though an API key had just been
        // saved.
        Assert.Null(authorization);
        ui.graphClearFailedScansButton.onClick.Invoke();
        // Still one, because the photo failed twice but the queue holds each path only once.
        Assert.Contains("Cleared 1 queued equation scan(s).", messages);
        Assert.Empty(errors);
    }

    /// <summary>
    /// F4 opens the preset menu, where the Calculus III section starts collapsed. Applying its
    /// Saddle graphs x^2-y^2, announces the preset and lists it in a Recent section. Search on end
    /// of edit filters the presets, and the reset card returns the lab to its default function.
    /// </summary>
    [Fact]
    public void F4CoursePresetsGraphTheChosenProblemAndSearchFiltersThem()
    {
        CoursePresetMenuController menu = Find<CoursePresetMenuController>();
        Tap(KeyCode.F4);
        Assert.True(menu.IsVisible && menu.panelGroup.interactable);

        Transform calc3 = menu.contentRoot.Find("Section_calc3");
        Button saddle = calc3.Find("Body/Preset_Saddle").GetComponent<Button>();
        Assert.False(saddle.gameObject.activeInHierarchy);
        calc3.Find("HeaderButton").GetComponent<Button>().onClick.Invoke();
        Assert.True(saddle.gameObject.activeInHierarchy);
        saddle.onClick.Invoke();
        Assert.Equal("x^2-y^2", lab.grapher.customExpression);
        AssertSurfaceIs((x, y) => x * x - y * y);
        Assert.Contains("Preset applied: Calculus III / Saddle", messages);
        Host.Frames(1);
        Assert.NotNull(menu.contentRoot.Find("Section_Recent/Body/Preset_Saddle"));

        // The search keeps the matching presets (and the recent one when it matches); nothing matching shows a card.
        InputField search = menu.contentRoot.GetComponentInChildren<InputField>();
        search.onEndEdit.Invoke("modulus");
        Host.Frames(1);
        string[] shown = menu.contentRoot.GetComponentsInChildren<Button>().Select(b => b.name).Where(n => n.StartsWith("Preset_")).ToArray();
        // The recent Saddle does not match "modulus", so it is filtered out along with every other
        // preset.
        Assert.Equal(new[] { "Preset_|z|Modulus" }, shown);
        menu.contentRoot.GetComponentInChildren<InputField>().onEndEdit.Invoke("saddle");
        Host.Frames(1);
        Assert.NotNull(menu.contentRoot.Find("Section_Recent/Body/Preset_Saddle"));
        menu.contentRoot.GetComponentInChildren<InputField>().onEndEdit.Invoke("no such problem");
        Host.Frames(1);
        // A query with no match shows a NoResultsCard instead of an empty list.
        Assert.NotNull(menu.contentRoot.Find("NoResultsCard"));

        menu.contentRoot.Find("ResetDefaultCard/ResetDefaultButton").GetComponent<Button>().onClick.Invoke();
        Assert.True(lab.IsActive);
        Assert.Equal(GraphFunctionType.SineCosine, lab.grapher.functionType);
        Tap(KeyCode.F4);
        // Once closed, the panel also stops blocking raycasts.
        Assert.False(menu.IsVisible || menu.panelGroup.blocksRaycasts);
        Assert.Empty(errors);
    }

    /// <summary>
    /// Number keys 1 to 5 select Explore, Manipulate, Dice, AutoRotate and Highlight. AutoRotate
    /// turns on the shape's auto rotation and Manipulate turns it off. Space reloads the shape, and
    /// comma and period step through the demo scenes, each setting its own shape, space, mode and
    /// motion.
    /// </summary>
    [Fact]
    public void NumberKeysSwitchModesDiceRollsSpaceReloadsAndCommaPeriodLoadDemoScenes()
    {
        ModeManager mode = Find<ModeManager>();
        Tap(KeyCode.Alpha4);
        Assert.Equal(InteractionMode.AutoRotate, mode.currentMode);
        Assert.True(geometry.GetSelectedShapeAutoRotation());
        Tap(KeyCode.Alpha2);
        Assert.Equal(InteractionMode.Manipulate, mode.currentMode);
        Assert.False(geometry.GetSelectedShapeAutoRotation());

        // The dice rolls one of the tesseract's 8 cubes and nudges the shape in 4D.
        Tap(KeyCode.Alpha3);
        Assert.Equal(InteractionMode.Dice, mode.currentMode);
        // Matches messages such as "Rolled cube: 5 (W-)": one index from 0 to 7 and one signed
        // axis.
        Assert.Contains(messages, m => System.Text.RegularExpressions.Regex.IsMatch(m, @"^Rolled cube: [0-7] \([XYZW][+-]\)$"));
        Assert.NotEqual(Matrix4x4.identity, ShapeController().CurrentRotation);
        Tap(KeyCode.Alpha5);
        Assert.Equal(InteractionMode.Highlight, mode.currentMode);
        Tap(KeyCode.Alpha1);
        Assert.Equal(InteractionMode.Explore, mode.currentMode);

        // Space reloads the current shape, which undoes its rotation.
        Tap(KeyCode.Space);
        Assert.Equal(1, geometry.GetLoadedShapeCount());
        // An identity rotation after the reload shows the dice nudge was undone, with still
        // exactly one shape loaded.
        Assert.Equal(Matrix4x4.identity, ShapeController().CurrentRotation);

        // Comma steps back to the last demo, period on to the first (wrapping), each in its space, mode and motion.
        Tap(KeyCode.Comma);
        Assert.Contains("Demo loaded [4/4] Tesseract Baseline: Reference scene for controls", messages);
        Assert.Equal(InteractionMode.Manipulate, mode.currentMode);
        Assert.False(geometry.GetSelectedShapeAutoRotation());
        Tap(KeyCode.Period);
        Assert.Contains("Demo loaded [1/4] Hyperbolic Flow Gallery: Twisted torus in curved space", messages);
        Assert.Equal(Shape4D.Shape4DType.TwistedTorus4D, geometry.currentShape);
        Assert.Equal(Shape4D.GeometrySpaceType.Hyperbolic3D_Poincare, geometry.currentSpace);
        Assert.Equal(1, geometry.GetLoadedShapeCount());
        Assert.Equal(InteractionMode.Explore, mode.currentMode);
        Assert.True(geometry.GetSelectedShapeAutoRotation());
        Assert.Empty(errors);
    }

    /// <summary>
    /// Labels are turned on with N and then hidden by F1, after which Highlight turns V0 yellow.
    /// The dice then flashes the labels; after 90 frames V0 has its authored colour back and stays
    /// hidden, as F1 left it.
    /// </summary>
    [Fact]
    public void HighlightAndDiceFlashTheLabelsThenGiveBackTheirColourAndVisibility()
    {
        Tap(KeyCode.N);
        TMPro.TextMeshPro label = Array.Find(UnityEngine.Object.FindObjectsByType<TMPro.TextMeshPro>(FindObjectsSortMode.None), l => l.text == "V0");
        Color authored = label.color;
        Tap(KeyCode.F1);
        Assert.False(label.gameObject.activeSelf);

        Tap(KeyCode.Alpha5);
        Assert.Equal(Color.yellow, label.color);
        Tap(KeyCode.Alpha3);
        Host.Frames(90);
        Assert.Equal(authored, label.color);
        Assert.False(label.gameObject.activeSelf);
        Tap(KeyCode.F1);
        Assert.True(label.gameObject.activeSelf);
    }

    [Fact]
    public void ChallengeRecordsTheRotationKeysAndSavesTheReplayWhenTimeRunsOut()
    {
        TesseractChallengeManager challenge = Find<TesseractChallengeManager>();
        ChallengeReplayRecorder recorder = Find<ChallengeReplayRecorder>();
        challenge.settingsConfig.normal.timeLimitSeconds = 1f;
        Tap(KeyCode.Y);
        Assert.Equal(ChallengeState.Playing, challenge.State);
        Tap(KeyCode.D);
        Tap(KeyCode.I);
        Matrix4x4 played = ShapeController().CurrentRotation;
        Host.Frames(70);
        Assert.Equal(ChallengeState.Failed, challenge.State);

        string folder = Path.Combine(dataDir, "replays");
        string saved = Directory.GetFiles(folder, "replay_*.json").Single();
        Assert.Equal(File.ReadAllText(saved), File.ReadAllText(Path.Combine(folder, "latest_replay.json")));
        ChallengeReplayData replay = JsonUtility.FromJson<ChallengeReplayData>(File.ReadAllText(saved));
        Assert.Equal(challenge.ActiveSeed, replay.seed);
        Assert.False(replay.won);
        Assert.Equal(new[] { RotationPlane4D.XY, RotationPlane4D.YW }, replay.steps.Select(s => s.plane));

        // The sidebar's replay button turns the shape on screen back to the orientation the player reached;
        // pressed again mid-playback, it restarts the replay and the keys turn the shape again afterwards.
        Tap(KeyCode.J);
        // The shape is turned away first so that playback has something to undo.
        Assert.NotEqual(played, ShapeController().CurrentRotation);
        Button replayButton = GameObject.Find("playLastReplayButton").GetComponent<Button>();
        replayButton.onClick.Invoke();
        // The second click restarts the replay mid-playback. Ten frames later playback has ended
        // and rotation input is enabled again.
        replayButton.onClick.Invoke();
        Host.Frames(10);
        Assert.False(recorder.IsPlayingBack);
        Assert.Equal(played, ShapeController().CurrentRotation);
        Assert.True(recorder.rotationInput.inputEnabled);
        Assert.Empty(errors);
    }

    /// <summary>
    /// While paused, rotation keys do nothing. Practice (T) restarts the same seed without a time
    /// limit. A win needs the shape close enough to the target orientation.
    /// </summary>
    [Fact]
    public void ChallengePausesPracticesAndIsWonByMatchingTheTargetOrientation()
    {
        TesseractChallengeManager challenge = Find<TesseractChallengeManager>();
        challenge.settingsConfig.normal.timeLimitSeconds = 1f;
        // A single 0.6 rad step makes the target reachable by repeated taps of one key.
        challenge.settingsConfig.normal.targetSteps = 1;
        challenge.settingsConfig.normal.targetStepAngleRadians = 0.6f;
        Tap(KeyCode.Y);
        int seed = challenge.ActiveSeed;

        // Paused, the rotation keys do nothing; practice restarts the same target without a time limit.
        Tap(KeyCode.B);
        Assert.Equal(ChallengeState.Paused, challenge.State);
        Tap(KeyCode.D);
        Assert.Equal(Matrix4x4.identity, ShapeController().CurrentRotation);
        Tap(KeyCode.B);
        Tap(KeyCode.T);
        Assert.Equal(ChallengeState.Playing, challenge.State);
        Assert.Equal(seed, challenge.ActiveSeed);
        Host.Frames(80);
        Tap(KeyCode.T);

        // The target is one 0.6 rad step in some plane: Y retries the same seed until taps of one key come near enough.
        KeyCode[] keys = { KeyCode.A, KeyCode.D, KeyCode.S, KeyCode.W, KeyCode.J, KeyCode.L, KeyCode.Q, KeyCode.E, KeyCode.K, KeyCode.I, KeyCode.U, KeyCode.O };
        foreach (KeyCode key in keys)
        {
            // Y restarts with the same seed each time, so every key is tried against the same
            // target, with up to five taps per key.
            Tap(KeyCode.Y);
            for (int i = 0; i < 5 && challenge.State == ChallengeState.Playing; i++)
            {
                Tap(key);
            }

            if (challenge.State == ChallengeState.Won)
            {
                break;
            }
        }

        Assert.Equal(ChallengeState.Won, challenge.State);
        Assert.Equal(seed, challenge.ActiveSeed);
        // The win stores a best score above 1000 under the Normal key and counts once towards
        // progression. The saved replay is marked won and holds the four steps of the winning run.
        Assert.True(PlayerPrefs.GetFloat("Challenge.BestScore.Normal", 0f) > 1000f);
        Assert.Equal(1, ProgressionUnlockService.GetTotalWins());
        ChallengeReplayData replay = JsonUtility.FromJson<ChallengeReplayData>(File.ReadAllText(Path.Combine(dataDir, "replays", "latest_replay.json")));
        Assert.True(replay.won);
        Assert.Equal(4, replay.steps.Count);
        Assert.Empty(errors);
    }
}
