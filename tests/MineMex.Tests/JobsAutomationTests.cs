using System;
using System.Collections.Generic;
using System.IO;
using MineMex.Servers;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

public class JobsAutomationTests : SceneFixture
{
    /// <summary>
    /// Every log message of the current test, stored as "Type: message"; xUnit creates a new
    /// instance for each test, so the list starts empty every time.
    /// </summary>
    private readonly List<string> log = new List<string>();

    public JobsAutomationTests()
    {
        // Called from the constructor, so it runs before each test body and before any scene is
        // built.
        ClearAiKeys();
    }

    protected override void OnLog(string message, string stackTrace, LogType type)
    {
        // The stack trace is dropped, so a Warning line reads "Warning: ..." and the trailer test
        // can compare it whole.
        log.Add(type + ": " + message);
    }

    // The main scene behind the licence gate for a returning user (intro and onboarding seen), the Tesseract loaded.
    private static GeometryManager StartScene()
    {
        BuildScene();
        // The returned manager is the first GeometryManager found in the scene after BuildScene.
        return UnityEngine.Object.FindAnyObjectByType<GeometryManager>();
    }

    private static T Find<T>(string name) where T : Component
    {
        // GameObject.Find returns null for a missing or inactive object, so a renamed or hidden
        // control fails here with a NullReferenceException rather than an assertion message.
        return GameObject.Find(name).GetComponent<T>();
    }

    private static void Click(string button)
    {
        // Invokes the listeners directly, so the button's interactable state is not checked.
        Find<Button>(button).onClick.Invoke();
    }

    private static void Type(string input, string text)
    {
        // Sets the field's text directly rather than simulating key presses.
        Find<TMP_InputField>(input).text = text;
    }

    private static string Status()
    {
        // The outcome of each UI action in these tests is read back from this one label.
        return Find<TMP_Text>("AutomationStatus").text;
    }

    private static ShapeAutomationPanelController OpenAiAssistant()
    {
        Host.TapKey(KeyCode.F5);
        // One frame is stepped so the F5 press is handled before the assistant button is looked
        // up.
        Host.Frames(1);
        Click("BtnAiAssistant");
        return UnityEngine.Object.FindAnyObjectByType<ShapeAutomationPanelController>();
    }

    [Fact]
    public void F5OpensTheAutomationPanelWhoseCapturedClipPlaysOnTheShapeAndUndoes()
    {
        GeometryManager geometry = StartScene();
        Transform shape = geometry.GetCurrentShape().transform;
        ShapeAutomationPanelController panel = UnityEngine.Object.FindAnyObjectByType<ShapeAutomationPanelController>();
        ShapeAutomationPlayer player = UnityEngine.Object.FindAnyObjectByType<ShapeAutomationPlayer>();

        // No clips exist before the panel is opened.
        Assert.Empty(player.clips);
        Host.TapKey(KeyCode.F5);
        Host.Frames(1);
        Assert.True(panel.IsVisible);
        Assert.Equal("Target captured: object 1.", Status());

        // A linear scale track 1..2 over 2 s, played ping-pong: 1.5 at 1 s, 2 at 2 s, back to 1.5 at 3 s.
        Type("InputMaxValue", "2");
        Type("InputDuration", "2");
        Click("BtnAddTrack");
        Assert.Equal("Track added: Scale on object 1.", Status());
        Click("BtnLoopPingPong");
        Click("BtnPlay");
        // At 60 frames per second the player is 1 s in, halfway up the 1..2 ramp.
        Host.Frames(60);
        Assert.Equal(1.5f, shape.localScale.x, 2);
        // 120 more frames reach 3 s, and ping-pong has turned back down to 1.5.
        Host.Frames(120);
        Assert.Equal(1.5f, shape.localScale.x, 2);
        Click("BtnPause");
        Host.Frames(30);
        Assert.False(player.IsPlaying);
        // While paused, further frames leave both the playing flag and the scale unchanged.
        Assert.Equal(1.5f, shape.localScale.x, 2);
        Click("BtnStop");
        // Stop returns the shape to the track's start value of 1.
        Assert.Equal(1f, shape.localScale.x, 2);

        // A curve key at 1 s pulls the middle of the track down to 1.2; undo takes it away again.
        Type("InputCurveTime", "1");
        Type("InputCurveValue", "1.2");
        Click("BtnAddCurveKey");
        Assert.Equal("Curve key added at 1s.", Status());
        // Seeking to 1 s evaluates the track's curve, so the new key gives 1.2 instead of the
        // linear 1.5.
        Assert.True(panel.TrySeekPreviewTime(1f, false, out _));
        Assert.Equal(1.2f, shape.localScale.x, 2);
        Click("ClipEdit_UndoChange");
        Assert.Equal("Automation change undone.", Status());
        Assert.True(panel.TrySeekPreviewTime(1f, false, out _));
        // After the undo the same seek gives the linear midpoint again.
        Assert.Equal(1.5f, shape.localScale.x, 2);

        // A muted track leaves the shape as it is.
        Click("BtnTrackMute");
        Assert.Equal("Track muted.", Status());
        panel.TrySeekPreviewTime(0.5f, false, out _);
        // Muted, the 0.5 s seek leaves the 1.5 from the last seek in place.
        Assert.Equal(1.5f, shape.localScale.x, 2);
        Click("BtnTrackMute");
        panel.TrySeekPreviewTime(0.5f, false, out _);
        // Unmuted, 0.5 s of a 2 s linear 1..2 ramp gives 1 + 0.25 × 1 = 1.25.
        Assert.Equal(1.25f, shape.localScale.x, 2);

        // Sine preset on the track, then a random clip of the typed duration replaces the target's clip.
        Click("BtnCurveSine");
        Assert.Equal("Track curve: Sine.", Status());
        Type("InputDuration", "5");
        Click("BtnRandomFiveSeconds");
        Assert.StartsWith("Random 5s automation: ", Status());
        // The random clip replaces the target's clip rather than adding a second one.
        Assert.Single(player.clips);
        Assert.Equal(5f, player.clips[0].durationSeconds);
        Assert.NotEmpty(player.clips[0].tracks);
    }

    [Fact]
    public void AiEditPlansATypedPromptLocallyWithoutAKeyAndThroughTheChatServiceWithOneThenAppliesAndUndoes()
    {
        GeometryManager geometry = StartScene();
        ShapeAutomationPlayer player = UnityEngine.Object.FindAnyObjectByType<ShapeAutomationPlayer>();
        OpenAiAssistant();

        // No key is set at this point, and the plan built from this prompt is checked against its
        // two-command preview below.
        Type("AIPromptInput", "add a looping scale track between 1 and 2 for 4 seconds, then hide edges");
        Click("AIGeneratePlanButton");
        Assert.EndsWith("Commands: create_track:transform.scale | set_property:edges.visible", Find<TMP_Text>("AIPlanPreview").text);
        // Generating a plan changes nothing; only applying it adds tracks.
        Assert.Empty(player.clips[0].tracks);
        Click("AIApplyPlanButton");
        Assert.StartsWith("AI plan applied: 2 commands.", Status());
        ShapeAutomationTrack track = Assert.Single(player.clips[0].tracks);
        // Parameter, range and clip duration are compared as one tuple in a single assertion.
        Assert.Equal(("transform.scale", 1f, 2f, 4f), (track.parameterId, track.minValue, track.maxValue, player.clips[0].durationSeconds));
        Assert.False(geometry.GetSelectedShapeEdgesVisible());
        // One undo removes the track the plan added.
        Click("ClipEdit_UndoChange");
        Assert.Empty(player.clips[0].tracks);

        // Port 0 lets the server take a free port, and BaseUrl is then used to build the endpoint.
        using (StandInServer server = StandInServer.Start(0, null))
        {
            Click("AISettingsToggleButton");
            Type("AIEndpointInput", server.BaseUrl + "v1");
            Type("AIApiKeyInput", "sk-test-key-1234");
            Type("AIPromptInput", "add fivecell, animate faces.alpha then randomize");
            Click("AIGeneratePlanButton");
            // The request completes over later frames, so the status is polled for up to 2000
            // rather than read at once.
            Assert.True(StepUntil(() => Status().StartsWith("AI plan ready from openrouter/free."), 2000));
            Assert.EndsWith("Commands: create_shape | create_track:faces.alpha | random_automation", Find<TMP_Text>("AIPlanPreview").text);
            // The log must show the key as twelve asterisks and never its text.
            Assert.Contains(log, line => line.Contains("apiKey: " + new string('*', 12)));
            Click("AIApplyPlanButton");
        }

        Assert.StartsWith("AI plan applied: 3 commands.", Status());
        // The added FiveCell is the second loaded shape, and it becomes the current shape.
        Assert.Equal(2, geometry.GetLoadedShapeCount());
        Assert.Equal(Shape4D.Shape4DType.FiveCell, geometry.currentShape);
        // The random automation lands on a clip for the newly selected object.
        Assert.Contains(player.clips, clip => clip.objectRuntimeId == geometry.GetSelectedAutomationObjectRuntimeId() && clip.tracks.Count > 0);
    }

    [Fact]
    public void AiEditRefusesAnEmptyOrUnreadablePromptAnUnreachableOrInvalidChatPlanAndRollsBackAFailedPlan()
    {
        StartScene();
        ShapeAutomationPlayer player = UnityEngine.Object.FindAnyObjectByType<ShapeAutomationPlayer>();
        OpenAiAssistant();

        Click("AIGeneratePlanButton");
        // An empty prompt is refused before any planning.
        Assert.Equal("Type an AI edit or automation request first.", Status());
        Click("AIApplyPlanButton");
        Assert.Equal("Generate an AI plan before applying.", Status());
        Type("AIPromptInput", "sing me a song");
        Click("AIGeneratePlanButton");
        // With no key and no matching local pattern, the prompt is refused.
        Assert.StartsWith("No local plan matched \"sing me a song\".", Status());

        Type("AIPromptInput", "animate scale for 3 seconds, then load preset nowhere");
        Click("AIGeneratePlanButton");
        Click("AIApplyPlanButton");
        // The first command ran and the second failed, and the status names the failing command by
        // its number.
        Assert.Equal("AI plan stopped at command 2: Shape preset not found: nowhere.", Status());
        // The failed plan is rolled back, so the scale track from command 1 is gone as well.
        Assert.All(player.clips, clip => Assert.Empty(clip.tracks));

        Click("AISettingsToggleButton");
        // The key is set once; only the endpoint changes with the server.
        Type("AIApiKeyInput", "sk-test-key-1234");
        using (StandInServer server = StandInServer.Start(0, null))
        {
            Type("AIEndpointInput", server.BaseUrl + "v1");
            Type("AIPromptInput", "animate wobble");
            Click("AIGeneratePlanButton");
            Assert.True(StepUntil(() => Status().StartsWith("AI plan blocked"), 2000));
            // The chat plan is validated before it is shown, and an unknown parameter blocks it.
            Assert.Equal("AI plan blocked: Command 1: Unknown parameterId: wobble", Status());
            // After Stop the same endpoint is unreachable, so the next request reports a failure
            // instead of a plan.
            server.Stop();
            Click("AIGeneratePlanButton");
            Assert.True(StepUntil(() => Status().StartsWith("AI request failed"), 2000));
        }
    }

    [Fact]
    public void VoiceCommandsPreviewAndApplyATypedCommandAndDictationReportsItIsUnavailable()
    {
        GeometryManager geometry = StartScene();
        Transform shape = geometry.GetCurrentShape().transform;
        ShapeAutomationPlayer player = UnityEngine.Object.FindAnyObjectByType<ShapeAutomationPlayer>();
        Host.TapKey(KeyCode.F5);
        Host.Frames(1);

        // The field starts with a looping sine scale track 1..1.5 over 5 s on the selected object.
        Click("BtnPreviewVoiceCommand");
        // Preview parses the default command but adds no track.
        Assert.Equal("Voice command ready: add_track.", Status());
        Assert.Empty(player.clips[0].tracks);
        Click("BtnApplyVoiceCommand");
        Assert.Equal("Voice command applied: transform.scale.", Status());
        Assert.Equal(ShapeAutomationLoopMode.Loop, player.clips[0].loopMode);

        // The action is given as "Play"; the preview echoes it as typed, and the applied status
        // reports it as "play".
        Type("InputVoiceCommand", "{\"action\":\"Play\"}");
        Click("BtnPreviewVoiceCommand");
        Assert.Equal("Voice command ready: Play.", Status());
        Click("BtnApplyVoiceCommand");
        Assert.Equal("Voice command applied: play.", Status());
        Host.Frames(75);
        // 75 frames are 1.25 s, a quarter of the 5 s sine clip, where the scale reaches its 1.5
        // top.
        Assert.Equal(1.5f, shape.localScale.x, 2);
        Click("ClipEdit_UndoChange");
        Assert.Empty(player.clips[0].tracks);

        Click("BtnAiAssistant");
        Click("AIMicButton");
        // The test host has no microphone, so dictation reports it as unavailable and leaves the
        // prompt empty.
        Assert.StartsWith("AI mic unavailable: ", Status());
        Assert.StartsWith("Mic unavailable", Find<TMP_Text>("AIVoiceStatus").text);
        Assert.Equal(string.Empty, Find<TMP_InputField>("AIPromptInput").text);
    }

    [Fact]
    public void VoiceCommandsRefuseInvalidJsonUnknownActionsAndParametersAndAnUnnamedObject()
    {
        StartScene();
        ShapeAutomationPlayer player = UnityEngine.Object.FindAnyObjectByType<ShapeAutomationPlayer>();
        Host.TapKey(KeyCode.F5);
        Host.Frames(1);
        // Each pair is a command and the start of the status it must produce.
        string[][] cases =
        {
            new[] { "{\"action\":", "Voice command JSON is invalid" },
            new[] { "{\"action\":\"dance\"}", "Unsupported voice automation action: dance" },
            new[] { "{\"parameterId\":\"wobble\"}", "Unknown automation parameter: wobble" },
            new[] { "{\"target\":\"object_runtime\",\"parameterId\":\"transform.scale\"}", "Voice automation objectRuntimeId must be positive for object_runtime target." },
            new[] { "{\"parameterId\":\"transform.scale\",\"durationSeconds\":0}", "Automation duration must be greater than zero." },
            new[] { "{\"target\":\"object_runtime\",\"objectRuntimeId\":42,\"parameterId\":\"transform.scale\"}", "No selected object to automate." }
        };
        // Each case is applied directly without a preview, and only the start of the status is
        // checked.
        foreach (string[] command in cases)
        {
            Type("InputVoiceCommand", command[0]);
            Click("BtnApplyVoiceCommand");
            Assert.StartsWith(command[1], Status());
        }

        // Whitespace alone counts as no command.
        Type("InputVoiceCommand", " ");
        Click("BtnPreviewVoiceCommand");
        Assert.Equal("Voice command JSON is required.", Status());
        // None of the refused commands added a track.
        Assert.All(player.clips, clip => Assert.Empty(clip.tracks));
    }

    private static void ExportScaleClip(string directory, string name, float minValue, float maxValue)
    {
        // The runtime id 7 differs from the scene's object, so the trailer test can check that
        // import retargets the clip to the selected object.
        ShapeAutomationClip clip = new ShapeAutomationClip { objectRuntimeId = 7, durationSeconds = 2f };
        ShapeAutomationTrack track = clip.AddTrack("transform.scale");
        track.minValue = minValue;
        track.maxValue = maxValue;
        track.curve = ShapeAutomationTrack.CreatePresetCurve(ShapeAutomationCurvePreset.Linear, minValue, maxValue);
        // The exporter's message becomes the assertion message if writing fails.
        Assert.True(ShapeAutomationExporter.WriteJsonAndCsv(new List<ShapeAutomationClip> { clip }, directory, name, out ShapeAutomationExportResult result), result.message);
    }

    [Fact]
    public void TrailerFlagMakesTheStartImportAndPlayTheNewestAutomationOnTheWelsatecSurface()
    {
        string directory = ShapeAutomationExporter.ResolveDefaultExportDirectory();
        ExportScaleClip(directory, "older", 3f, 4f);
        foreach (string file in Directory.GetFiles(directory))
        {
            // Back-dating the older export by five minutes makes the trailer export the newest by
            // write time.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-5));
        }

        ExportScaleClip(directory, "trailer", 1f, 2f);
        // The flag file is written empty.
        File.WriteAllText(Path.Combine(directory, RuntimeAutomationBootstrap.WelsatecTrailerFlagFileName), string.Empty);

        // Initialize-on-load methods run first, so startup code finds the flag before the scene is
        // built.
        Host.RunInitializeOnLoadMethods();
        MainScene.Build(withLicenseGate: false);
        GeometryManager geometry = UnityEngine.Object.FindAnyObjectByType<GeometryManager>();
        ShapeAutomationPlayer player = UnityEngine.Object.FindAnyObjectByType<ShapeAutomationPlayer>();
        Host.Frames(60);

        // With the flag present the startup intro is not showing.
        Assert.False(UnityEngine.Object.FindAnyObjectByType<SelbeDexStartupIntro>(FindObjectsInactive.Include).IsVisible);
        Assert.Equal(Shape4D.Shape4DType.WelsatecSurface, geometry.currentShape);
        Assert.True(UnityEngine.Object.FindAnyObjectByType<ShapeAutomationPanelController>().IsVisible);
        Assert.Contains(log, line => line.StartsWith("Log: Automation imported: 1 clip from trailer."));
        ShapeAutomationClip clip = Assert.Single(player.clips);
        Assert.Equal(geometry.GetSelectedAutomationObjectRuntimeId(), clip.objectRuntimeId);
        Assert.True(player.IsPlaying);
        float scale = geometry.GetCurrentShape().transform.localScale.x;
        // A scale between 1.05 and 2 shows the newer 1..2 clip plays, not the older 3..4 one.
        Assert.InRange(scale, 1.05f, 2f);
        Host.Frames(6);
        // Six frames later the scale is still rising, so playback is running.
        Assert.True(geometry.GetCurrentShape().transform.localScale.x > scale);
    }

    [Fact]
    public void LoopModesMapClipTimeAndOnlyClipsPlayedOnceEndPlayback()
    {
        ShapeAutomationClip clip = new ShapeAutomationClip { durationSeconds = 2f };
        // A 2 s clip at 2.5 s for each mode index: clamped 1, wrapped 0.5 / 2 = 0.25, ping-pong (2
        // − 0.5) / 2 = 0.75, and clamped 1.
        float[] expected = { 1f, 0.25f, 0.75f, 1f };
        for (int mode = 0; mode < expected.Length; mode++)
        {
            clip.loopMode = (ShapeAutomationLoopMode)mode;
            // At 1 s every mode gives 0.5, since no wrapping is needed.
            Assert.Equal(0.5f, clip.NormalizeTime(1f), 3);
            Assert.Equal(expected[mode], clip.NormalizeTime(2.5f), 3);
        }

        ShapeAutomationPlayer player = new GameObject("Player").AddComponent<ShapeAutomationPlayer>();
        ShapeAutomationClip once = player.CreateClip(1, 0.5f);
        once.loopMode = ShapeAutomationLoopMode.Once;
        player.Play();
        Host.Frames(60);
        // After 60 frames the 0.5 s clip played once has ended, and the time is held at its end.
        Assert.False(player.IsPlaying);
        Assert.Equal(0.5f, player.GetPlaybackTimeSeconds());
        player.Play();
        // Play starts again from zero.
        Assert.Equal(0f, player.GetPlaybackTimeSeconds());
        once.loopMode = ShapeAutomationLoopMode.Hold;
        Host.Frames(60);
        Assert.True(player.IsPlaying);
        // In Hold mode the player keeps running and the time passes the clip's end, reaching 1 s
        // after 60 frames.
        Assert.Equal(1f, player.GetPlaybackTimeSeconds(), 2);
    }

    [Fact]
    public void TrailerFlagWithoutAnAutomationFilePlaysNothingAndSaysSo()
    {
        string directory = ShapeAutomationExporter.ResolveDefaultExportDirectory();
        // The directory is created in case it does not exist, and only the flag file is written
        // into it.
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, RuntimeAutomationBootstrap.WelsatecTrailerFlagFileName), string.Empty);

        Host.RunInitializeOnLoadMethods();
        MainScene.Build(withLicenseGate: false);
        Host.Frames(30);

        Assert.Contains("Warning: No automation .json or .csv files found in " + directory + ".", log);
        ShapeAutomationPlayer player = UnityEngine.Object.FindAnyObjectByType<ShapeAutomationPlayer>();
        Assert.False(player.IsPlaying);
        // The player stays stopped, and no clip has gained a track.
        Assert.All(player.clips, clip => Assert.Empty(clip.tracks));
    }
}
