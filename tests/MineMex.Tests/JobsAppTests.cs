using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using UnityEngine.XR;
using Xunit;

public class JobsAppTests : SceneFixture
{
    /// <summary>
    /// The upload URL lives in the process environment. Clearing it keeps later tests without an
    /// upload endpoint.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        Environment.SetEnvironmentVariable(RuntimeBreadcrumbUpload.EnvVarUploadUrl, null);
    }

    // The scene behind the licence gate, the log heard again after a reset; unless it is a first start, a returning user's.
    private UIManager StartScene(bool firstStart = false)
    {
        // Removing before adding keeps a single OnLog subscription when a test starts the scene
        // again after a reset, so no message is recorded twice.
        Application.logMessageReceived -= OnLog;
        Application.logMessageReceived += OnLog;
        BuildScene(3, !firstStart);
        return Find<UIManager>();
    }

    // A stand-in headset and both controllers; frames until the VR menus are in the world and the rig has placed them.
    private static StandInXRDevice AttachHeadsetAndControllers()
    {
        StandInXRDevices.Attach(XRNode.Head, InputDeviceCharacteristics.HeadMounted, "Stand-in headset");
        StandInXRDevices.Attach(XRNode.RightHand, InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Right);
        StandInXRDevice left = StandInXRDevices.Attach(XRNode.LeftHand, InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Left);
        Host.Frames(60);
        return left;
    }

    private static Button VrButton(string name)
    {
        // Inactive buttons are included, so a button is found even while the menu is hidden.
        return Find<VrQuickMenuController>().GetComponentsInChildren<Button>(true).First(b => b.name == name);
    }

    [Fact]
    public void ExitButtonQuitsAndTheQuittingFrameKeepsTheAmbientLayout()
    {
        UIManager ui = StartScene();
        Find<GeometryManager>().SetAmbientModeEnabled(true);
        // The layout file is deleted first, so finding it after the next step shows that the
        // quitting frame wrote it.
        string layout = Path.Combine(Application.persistentDataPath, "minemex_ambient_layout.json");
        File.Delete(layout);
        ui.exitGameButton.onClick.Invoke();
        // The click only requests the quit; the layout is written during the following step.
        Assert.True(Host.IsQuitRequested);
        Assert.Contains("Exiting application.", messages);
        Host.Step();
        Assert.True(File.Exists(layout));
        Assert.Empty(errors);
    }

    [Fact]
    public void LicenceGateRefusesActivationRetriesPastesAndQuitsButNeverOpens()
    {
        // The scene is built directly instead of through StartScene, so the licence gate is not
        // passed and the geometry stays inactive.
        StartServer();
        Host.RunInitializeOnLoadMethods();
        MainScene.Build();
        Host.Frames(3);
        GameObject gate = GameObject.Find("LicenseGateCanvas");
        Button Named(string name) => gate.GetComponentsInChildren<Button>(true).First(b => b.name == name);
        TMP_Text status = gate.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "Status");
        TMP_InputField key = gate.GetComponentInChildren<TMP_InputField>(true);
        GeometryManager geometry = Find<GeometryManager>();
        Assert.False(geometry.gameObject.activeInHierarchy);

        // An empty key is refused before any request is made.
        Named("ActivateButton").onClick.Invoke();
        Assert.Equal("License Key Required", status.text);

        // The pasted text is trimmed before it enters the key field.
        GUIUtility.systemCopyBuffer = "  ABCD-EFGH-1234 ";
        Named("PasteButton").onClick.Invoke();
        Assert.Equal("ABCD-EFGH-1234", key.text);
        Named("ActivateButton").onClick.Invoke();
        // The activation request spans several frames. The Detail text then carries a 403 from the
        // test server.
        RunUntil(() => status.text != "Activating Device");
        Assert.Equal("Activation Failed", status.text);
        Assert.Contains("403", gate.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "Detail").text);
        Assert.False(geometry.gameObject.activeInHierarchy);

        // Retry returns the gate to its start state within two frames, still locked.
        Named("RetryButton").onClick.Invoke();
        Host.Frames(2);
        Assert.Equal("Activation Required", status.text);
        Assert.False(geometry.gameObject.activeInHierarchy);

        // The key field has the focus, so Escape does not quit (Q neither); the Quit button does.
        Host.TapKey(KeyCode.Escape);
        Host.Frames(2);
        Assert.False(Host.IsQuitRequested);
        Named("QuitButton").onClick.Invoke();
        Assert.True(Host.IsQuitRequested);
        Assert.Empty(errors);
    }

    [Fact]
    public void CheckUpdatesButtonReadsTheReleaseManifestAndDownloadOpensTheInstallerPage()
    {
        StartServer();
        // The manifest names the current version plus ".1" and the current platform id, so an
        // update is found with this download URL.
        File.WriteAllText(Path.Combine(dataDir, "release.json"), "{\"success\":true,\"latestVersion\":\"" + Application.version + ".1\",\"platforms\":[{\"id\":\"" +
            SelbeDexUpdateService.ResolveCurrentPlatformId() + "\",\"downloadUrl\":\"" + server.BaseUrl + "downloads/4DShapes.zip\"}]}");
        UIManager ui = StartScene();

        ui.updateCheckButton.onClick.Invoke();
        // The button stays disabled while the check runs and comes back when it ends.
        Assert.False(ui.updateCheckButton.interactable);
        RunUntil(() => ui.updateCheckButton.interactable);
        Assert.Contains("Update available.", messages);
        Assert.True(SelbeDexUpdateService.LastResult.updateAvailable, SelbeDexUpdateService.LastResult.message);
        Assert.True(ui.updateDownloadButton.interactable);
        Assert.Equal(SelbeDexUpdateService.LastResult.message, ui.updateStatusText.text);

        // Download only opens the installer page, recorded by the host, and does not fetch the
        // file.
        ui.updateDownloadButton.onClick.Invoke();
        Assert.Equal(server.BaseUrl + "downloads/4DShapes.zip", Host.OpenedUrls.Last());
        Assert.Empty(errors);
    }

    [Fact]
    public void BugReportFromTheSidebarAndSnapshotAndLogUploadFromTheVrMenu()
    {
        StartServer();
        // The upload URL is set before the scene is built. Without it the upload request button
        // stays disabled, as the local-only test shows.
        Environment.SetEnvironmentVariable(RuntimeBreadcrumbUpload.EnvVarUploadUrl, server.BaseUrl + "support/uploads");
        UIManager ui = StartScene();
        string uploads = Path.Combine(dataDir, "uploads");

        ui.reportBugButton.onClick.Invoke();
        Assert.Contains("Bug report saved locally. Sending to support...", messages);
        RunUntil(() => ui.reportBugButton.interactable);
        // Exactly one report is written. The server stores a copy with the same text, and that
        // file's name is the receipt.
        string report = Directory.GetFiles(RuntimeBugReport.ReportDirectory, "runtime_diagnostics_report_*.json").Single();
        string stored = Directory.GetFiles(uploads).Single();
        Assert.Equal(File.ReadAllText(report), File.ReadAllText(stored));
        Assert.Contains("Bug report sent to support (receipt " + Path.GetFileName(stored) + ").", messages);
        Assert.Contains("User-requested runtime bug report.", JsonUtility.FromJson<RuntimeDiagnosticsReport>(File.ReadAllText(report)).userNote);

        // The upload request writes its own request file beside the report.
        ui.bugReportUploadRequestButton.onClick.Invoke();
        Assert.Single(Directory.GetFiles(RuntimeBugReport.ReportDirectory, "runtime_diagnostics_upload_request_*.json"));

        AttachHeadsetAndControllers();
        VrButton("InspectorSystemSnapshotButton").onClick.Invoke();
        // The snapshot is read right after the click, so the click itself writes it.
        string snapshot = File.ReadAllText(Path.Combine(RuntimeBugReport.ReportDirectory, "runtime_debug_snapshot.json"));
        Assert.Contains("\"reason\": \"manual-snapshot\"", snapshot);
        Assert.Contains("\"xrActive\": true", snapshot);

        VrButton("InspectorSystemSendLogButton").onClick.Invoke();
        // The log upload spans several frames, so the wait needs both the second stored file and
        // the sent message.
        RunUntil(() => Directory.GetFiles(uploads).Length == 2 && messages.Any(l => l.StartsWith("Runtime log sent")));
        // The new upload is whichever stored file is not the bug report.
        string log = Directory.GetFiles(uploads).Single(f => f != stored);
        Assert.Contains("[snapshot] reason=manual-send", File.ReadAllText(log));
        Assert.Empty(errors);
    }

    [Fact]
    public void VrQuickMenuOpensOnTheMenuButtonInTheWorldAndItsButtonsActOnTheShape()
    {
        StartScene();
        GeometryManager geometry = Find<GeometryManager>();
        VrQuickMenuController menu = Find<VrQuickMenuController>();
        Canvas featureMenu = GameObject.Find("FeatureMenu").GetComponent<Canvas>();
        // Until XR devices appear, the feature menu is a screen overlay.
        Assert.Equal(RenderMode.ScreenSpaceOverlay, featureMenu.renderMode);
        StandInXRDevice left = AttachHeadsetAndControllers();
        Assert.True(menu.IsVisible);
        Assert.Equal(RenderMode.WorldSpace, featureMenu.renderMode);

        // The menu is visible once the rig has placed it. The first press hides it and the second
        // shows it again; each press is held two frames, then given 30 to settle.
        for (int press = 0; press < 2; press++)
        {
            left.Set(CommonUsages.menuButton, true);
            Host.Frames(2);
            left.Set(CommonUsages.menuButton, false);
            Host.Frames(30);
            Assert.Equal(press == 1, menu.IsVisible);
        }

        Assert.Equal(1, geometry.GetLoadedShapeCount());
        bool vertices = geometry.GetSelectedShapeVerticesVisible();
        VrButton("InspectorVerticesButton").onClick.Invoke();
        Assert.Equal(!vertices, geometry.GetSelectedShapeVerticesVisible());
        // Adding a copy from the VR menu raises the loaded count from one to two.
        VrButton("InspectorAddCopyButton").onClick.Invoke();
        Assert.Equal(2, geometry.GetLoadedShapeCount());
        VrButton("InspectorOpenShapeCatalogButton").onClick.Invoke();
        ShapeSelectorOverlayController selector = Find<ShapeSelectorOverlayController>();
        Assert.True(selector.IsOpen);
        // The catalog opened from the VR menu is also placed in the world.
        Assert.Equal(RenderMode.WorldSpace, selector.GetComponent<Canvas>().renderMode);

        StandInXRDevices.DetachAll();
        // Once the devices are gone, the feature menu returns to a screen overlay within 70
        // frames.
        Host.Frames(70);
        Assert.Equal(RenderMode.ScreenSpaceOverlay, featureMenu.renderMode);
        Assert.Empty(errors);
    }

    [Fact]
    public void PassthroughTurnsOffAndOnFromTheSidebarAndTheVrMenu()
    {
        UIManager ui = StartScene();
        Camera camera = Camera.main;
        XRRuntimeBootstrap bootstrap = Find<XRRuntimeBootstrap>();
        AttachHeadsetAndControllers();
        UnityEngine.XR.ARFoundation.ARCameraManager arCamera = camera.GetComponent<UnityEngine.XR.ARFoundation.ARCameraManager>();
        Assert.True(bootstrap.IsXrActive);
        Assert.True(arCamera != null && arCamera.enabled);
        // With passthrough on, the camera clears to fully transparent black.
        Assert.Equal(new Color(0f, 0f, 0f, 0f), camera.backgroundColor);

        // Turning the toggle off disables the AR camera and swaps in the rig's solid background
        // colour.
        ui.passthroughToggle.isOn = false;
        Assert.False(bootstrap.IsPassthroughEnabled());
        Assert.False(arCamera.enabled);
        Assert.Equal(bootstrap.solidBackgroundColor, camera.backgroundColor);
        Assert.NotEqual(new Color(0f, 0f, 0f, 0f), camera.backgroundColor);

        ui.passthroughToggle.isOn = true;
        Assert.True(arCamera.enabled);
        Assert.Equal(new Color(0f, 0f, 0f, 0f), camera.backgroundColor);

        // The VR background button flips the same state on each click.
        VrButton("InspectorBackgroundModeButton").onClick.Invoke();
        Assert.False(bootstrap.IsPassthroughEnabled());
        Assert.False(arCamera.enabled);
        VrButton("InspectorBackgroundModeButton").onClick.Invoke();
        Assert.True(bootstrap.IsPassthroughEnabled());
        Assert.True(arCamera.enabled);
        Assert.Empty(errors);
    }

    /// <summary>
    /// Returns the change in the m01 rotation entry after one tap. Zero means the key does not turn
    /// the XY plane.
    /// </summary>
    private static float TurnXY(KeyCode key)
    {
        Rotatable4DObject shape = Find<GeometryManager>().GetCurrentShape().GetComponentInChildren<Rotatable4DObject>();
        float before = shape.CurrentRotation.m01;
        Host.TapKey(key);
        Host.Frames(2);
        return Mathf.Abs(shape.CurrentRotation.m01 - before);
    }

    [Fact]
    public void ControlsPreferenceGamepadChoiceAndKeyRemapAreSavedAndDriveTheRotation()
    {
        UIManager ui = StartScene();
        RotationPlaneInput input = Find<GeometryManager>().primaryRotationInput;
        // The chosen preference applies at once to the rotation input's controller flag.
        ui.inputControllerButton.onClick.Invoke();
        Assert.Equal(InputPreference.Controller, FirstRunSetupController.GetEffectivePreference());
        Assert.True(input.controllerEnabled);
        ui.inputKeyboardMouseButton.onClick.Invoke();
        Assert.False(input.controllerEnabled);
        ui.inputNextGamepadButton.onClick.Invoke();
        Assert.Contains("Controls: gamepad device set to Any connected gamepad.", messages);

        // XY's positive key picked on the on-screen keyboard: M turns the shape, D no longer does, and a new start keeps it.
        ui.inputRemapPlaneInput.text = "XY";
        ui.inputRemapPlaneInput.onEndEdit.Invoke("XY");
        ui.inputPickKeyboardPositiveButton.onClick.Invoke();
        ui.HandleDesktopKeyboardKeyClicked(KeyCode.M);
        Assert.True(TurnXY(KeyCode.M) > 0.01f);
        Assert.Equal(0f, TurnXY(KeyCode.D));
        // The negative key A stays; only the picked positive side becomes M.
        Assert.Contains("Keyboard remap saved: XY A/M.", messages);

        Host.Reset();
        ui = StartScene();
        // The last choice, keyboard and mouse, and the remap both survive a restart.
        Assert.Equal(InputPreference.KeyboardMouse, FirstRunSetupController.GetEffectivePreference());
        Assert.True(TurnXY(KeyCode.M) > 0.01f);
        // Restoring the bindings brings D back and drops M.
        ui.inputRestoreBindingsButton.onClick.Invoke();
        Assert.Equal(0f, TurnXY(KeyCode.M));
        Assert.True(TurnXY(KeyCode.D) > 0.01f);
        Assert.Empty(errors);
    }

    [Fact]
    public void EscapeOpensAndClosesTheSettingsPanelAndAccessibilitySettingsAreKept()
    {
        StartScene();
        SettingsPanelController settings = Find<SettingsPanelController>();
        GeometryManager geometry = Find<GeometryManager>();
        bool vertices = geometry.GetSelectedShapeVerticesVisible();
        // Escape opens settings, and while the panel is open V does not toggle the vertices.
        Host.TapKey(KeyCode.Escape);
        Host.Frames(2);
        Assert.True(settings.IsOpen);
        Assert.Equal(1f, settings.panelGroup.alpha);
        // The fast rotation setting is picked here and measured after the panel closes.
        settings.GetComponent<SettingsQuickButtonBinder>().rotationFastButton.onClick.Invoke();
        Host.TapKey(KeyCode.V);
        Host.Frames(2);
        Assert.Equal(vertices, geometry.GetSelectedShapeVerticesVisible());
        Host.TapKey(KeyCode.Escape);
        Host.Frames(2);
        Assert.False(settings.IsOpen);
        Assert.Equal(0f, settings.panelGroup.alpha);
        Rotatable4DObject shape = CurrentRotatable(geometry);
        Host.PressKey(KeyCode.D);
        Host.Frames(1);
        // The angle is read after one frame, so the key's first frame falls outside the measured
        // span.
        float angle = Mathf.Atan2(shape.CurrentRotation.m01, shape.CurrentRotation.m00);
        Host.Frames(30);
        Host.ReleaseKey(KeyCode.D);
        // Fast rotation turns the XY angle by 2.4 radians a second. At 1/60 s a frame, 30 frames
        // would give 1.2.
        Assert.Equal(2.4f * 30 * Host.FrameSeconds, Mathf.Abs(Mathf.Atan2(shape.CurrentRotation.m01, shape.CurrentRotation.m00) - angle), 3);
        Host.TapKey(KeyCode.V);
        Host.Frames(2);
        Assert.Equal(!vertices, geometry.GetSelectedShapeVerticesVisible());

        AccessibilityManager accessibility = Find<AccessibilityManager>();
        OrbitCameraController orbit = Find<OrbitCameraController>();
        TMP_Text text = Find<SelbeDexStartupIntro>().GetComponentsInChildren<TMP_Text>(true).First();
        float sensitivity = orbit.rotateSensitivity;
        float size = text.fontSize;
        // Reduced motion scales the orbit sensitivity by its multiplier, and the font scale
        // multiplies the text size. Both are checked again after a restart.
        accessibility.SetReducedMotion(true);
        accessibility.SetFontScale(1.5f);
        Assert.Equal(sensitivity * accessibility.reducedMotionMultiplier, orbit.rotateSensitivity, 3);
        Assert.Equal(size * 1.5f, text.fontSize, 3);

        Host.Reset();
        StartScene();
        Assert.Equal(sensitivity * Find<AccessibilityManager>().reducedMotionMultiplier, Find<OrbitCameraController>().rotateSensitivity, 3);
        Assert.Equal(size * 1.5f, Find<SelbeDexStartupIntro>().GetComponentsInChildren<TMP_Text>(true).First().fontSize, 3);
        Assert.Empty(errors);
    }

    [Fact]
    public void FirstStartShowsIntroAndOnboardingOnceAndTheGuideReplaysFromSettings()
    {
        StartScene(firstStart: true);
        SelbeDexStartupIntro intro = Find<SelbeDexStartupIntro>();
        OnboardingOverlayController onboarding = Find<OnboardingOverlayController>();
        SettingsPanelController settings = Find<SettingsPanelController>();
        // On a first start the intro and onboarding show and the first-run setup does not.
        // Keyboard and mouse is only the default, not a saved choice.
        Host.Frames(60);
        Assert.True(intro.IsVisible);
        Assert.True(onboarding.IsVisible);
        Assert.False(Find<FirstRunSetupController>().IsVisible);
        Assert.Equal(InputPreference.KeyboardMouse, FirstRunSetupController.GetEffectivePreference());
        Assert.False(FirstRunSetupController.HasExplicitPreference());
        Assert.Equal(onboarding.pages[0], onboarding.bodyText.text);

        // Next, Space and Backspace move through the five pages.
        onboarding.nextButton.onClick.Invoke();
        Assert.Equal(onboarding.pages[1], onboarding.bodyText.text);
        Assert.StartsWith("2/5", onboarding.progressText.text);
        Host.TapKey(KeyCode.Space);
        Host.Frames(2);
        Assert.Equal(2, onboarding.PageIndex);
        Host.TapKey(KeyCode.Backspace);
        Host.Frames(2);
        Assert.Equal(1, onboarding.PageIndex);
        // Escape closes only the onboarding here; settings stay shut.
        Host.TapKey(KeyCode.Escape);
        Host.Frames(2);
        Assert.False(onboarding.IsVisible);
        Assert.False(settings.IsOpen);

        // The safety note stays for its time, then Space steps through the guide, which brings in the starter shape.
        Host.Frames(300);
        // Eight taps bound the loop, and the assertion after it fails if the guide has not closed.
        for (int step = 0; step < 8 && intro.IsVisible; step++)
        {
            Host.TapKey(KeyCode.Space);
            Host.Frames(30);
        }
        Assert.False(intro.IsVisible);
        Assert.Equal(1, Find<GeometryManager>().GetLoadedShapeCount());

        // A second start shows neither intro nor onboarding, and OpenGuide replays the guide.
        Host.Reset();
        StartScene(firstStart: true);
        intro = Find<SelbeDexStartupIntro>();
        Host.Frames(60);
        Assert.False(intro.IsVisible);
        Assert.False(Find<OnboardingOverlayController>().IsVisible);
        Find<SettingsPanelController>().OpenGuide();
        Host.Frames(30);
        Assert.True(intro.IsVisible);
        for (int step = 0; step < 8 && intro.IsVisible; step++)
        {
            Host.TapKey(KeyCode.Space);
            Host.Frames(30);
        }
        Assert.False(intro.IsVisible);
        Assert.Empty(errors);
    }

    [Fact]
    public void KeyRemapTakesThePlaneByNameOrNumberKeepsKeyboardAndControllerApartAndRefusesUnknownKeys()
    {
        UIManager ui = StartScene();
        // Clicking a key before picking a direction only logs a hint.
        ui.HandleDesktopKeyboardKeyClicked(KeyCode.M);
        Assert.Contains("Keyboard remap: choose a direction before clicking a key.", messages);

        // The plane is given by number: 2 is XW.
        ui.inputRemapPlaneInput.text = "2";
        ui.inputKeyboardNegativeKeyInput.text = "Keypad4";
        ui.inputKeyboardPositiveKeyInput.text = "Bogus";
        // One unknown key refuses the whole keyboard remap, so the negative key stays J rather
        // than Keypad4.
        ui.inputApplyKeyboardRemapButton.onClick.Invoke();
        Assert.Contains("Invalid KeyCode: Bogus", messages);
        Assert.True(ui.inputRemapController.TryGetBinding(2, out RotationPlaneBinding binding));
        Assert.Equal(RotationPlane4D.XW, binding.plane);
        Assert.Equal(KeyCode.J, binding.negativeKey);

        ui.inputControllerNegativeKeyInput.text = "JoystickButton12";
        ui.inputControllerPositiveKeyInput.text = "JoystickButton13";
        // The controller remap leaves the keyboard keys as they were. It rewrites the fields to
        // show the plane by name and the positive key as L.
        ui.inputApplyControllerRemapButton.onClick.Invoke();
        Assert.Contains("Controller remap saved: XW JoystickButton12/JoystickButton13.", messages);
        Assert.Equal(KeyCode.JoystickButton13, binding.controllerPositiveKey);
        Assert.Equal(KeyCode.L, binding.positiveKey);
        Assert.Equal("XW", ui.inputRemapPlaneInput.text);
        Assert.Equal("L", ui.inputKeyboardPositiveKeyInput.text);
        Assert.Empty(errors);
    }

    [Fact]
    public void BugReportWithoutAnUploadEndpointStaysLocalAndItsFolderPathIsCopied()
    {
        UIManager ui = StartScene();
        // With no upload endpoint, the upload request button is disabled from the start.
        Assert.False(ui.bugReportUploadRequestButton.interactable);
        ui.reportBugButton.onClick.Invoke();
        Assert.Single(Directory.GetFiles(RuntimeBugReport.ReportDirectory, "runtime_diagnostics_report_*.json"));
        Assert.Contains("Bug report saved locally; no public bug-report destination is configured for this build.", messages);
        // Saving locally finishes within the click, so the report button is usable again at once.
        Assert.True(ui.reportBugButton.interactable);

        ui.bugReportCopyPathButton.onClick.Invoke();
        Assert.Equal(RuntimeBugReport.ReportDirectory, GUIUtility.systemCopyBuffer);
        Assert.Empty(errors);
    }

    [Fact]
    public void LicenceGateWithoutAnActivationServerSaysSoAndStaysLocked()
    {
        // No server is started, so the gate has no activation endpoint.
        Host.RunInitializeOnLoadMethods();
        MainScene.Build();
        Host.Frames(3);
        GameObject gate = GameObject.Find("LicenseGateCanvas");
        Assert.False(gate.GetComponentsInChildren<Button>(true).First(b => b.name == "ActivateButton").interactable);
        GUIUtility.systemCopyBuffer = "ABCD-EFGH-1234";
        gate.GetComponentsInChildren<Button>(true).First(b => b.name == "PasteButton").onClick.Invoke();
        // Activate is disabled, yet Return after pasting still reports that activation is not
        // configured.
        Host.TapKey(KeyCode.Return);
        Host.Frames(2);
        Assert.Equal("Activation Not Configured", gate.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "Status").text);
        Assert.False(Find<GeometryManager>().gameObject.activeInHierarchy);
        Assert.Empty(errors);
    }
}
