/*
 * Runs a trailer setup at startup, but only when a flag file exists in the automation export
 * directory. When it does, the component swaps the scene to a single Welsatec surface and imports
 * the latest automation clips. Import goes through the automation panel when one exists, or
 * straight into the player otherwise, and playback can start afterwards. The flag's presence is
 * stored in a static property before scene load and again in Awake, so other code can check it
 * early. Start waits briefly before running, then keeps the panel forced visible and the startup
 * intro dismissed for a few seconds.
 */
using System.Collections;
using System.IO;
using UnityEngine;

public sealed class RuntimeAutomationBootstrap : MonoBehaviour
{
    public const string WelsatecTrailerFlagFileName = "welsatec_trailer_bootstrap.flag";

    public GeometryManager geometryManager;
    public ShapeAutomationPlayer automationPlayer;
    public ShapeAutomationPanelController automationPanel;
    public UIManager uiManager;
    public SelbeDexStartupIntro startupIntro;
    public bool playAfterImport = true;
    /// <summary>
    /// Defaults to false, so unless it is set the flag file stays on disk and the bootstrap repeats
    /// on every launch.
    /// </summary>
    public bool consumeFlagAfterRun;
    /// <summary>
    /// Written only by RefreshWelsatecTrailerBootstrapFlag and never cleared, so it reflects the
    /// last check rather than a later deletion of the flag.
    /// </summary>
    public static bool WelsatecTrailerBootstrapRequestedThisLaunch { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void ResolveWelsatecTrailerBootstrapFlagBeforeSceneLoad()
    {
        RefreshWelsatecTrailerBootstrapFlag("before scene load");
    }

    void Awake()
    {
        Application.runInBackground = true;
        // vSync is turned off so that the 60 fps target below takes effect.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 60;
        RefreshWelsatecTrailerBootstrapFlag("bootstrap Awake");
    }

    IEnumerator Start()
    {
        // Give normal first-launch framing and startup intro one frame, then override
        // the trailer framing after every in-scene Start has finished.
        yield return null;
        // WaitForSeconds uses scaled time, so this delay stretches or stalls if Time.timeScale
        // changes.
        yield return new WaitForSeconds(0.35f);
        yield return RunWelsatecTrailerBootstrapIfRequested();
    }

    IEnumerator RunWelsatecTrailerBootstrapIfRequested()
    {
        // The flag is checked again here on its own, so deleting the file after launch still skips
        // the run even if the static property is true.
        string automationDirectory = ShapeAutomationExporter.ResolveDefaultExportDirectory();
        string flagPath = Path.Combine(automationDirectory, WelsatecTrailerFlagFileName);
        if (!File.Exists(flagPath))
        {
            yield break;
        }

        if (geometryManager == null)
        {
            geometryManager = FindAnyObjectByType<GeometryManager>();
        }
        if (automationPlayer == null)
        {
            automationPlayer = FindAnyObjectByType<ShapeAutomationPlayer>();
        }
        if (automationPanel == null)
        {
            automationPanel = FindAnyObjectByType<ShapeAutomationPanelController>(FindObjectsInactive.Include);
        }
        if (uiManager == null)
        {
            uiManager = FindAnyObjectByType<UIManager>(FindObjectsInactive.Include);
        }
        if (startupIntro == null)
        {
            // The UIManager's own startupIntro reference is tried before a scene-wide search.
            startupIntro = uiManager != null ? uiManager.startupIntro : null;
        }
        if (startupIntro == null)
        {
            startupIntro = FindAnyObjectByType<SelbeDexStartupIntro>(FindObjectsInactive.Include);
        }

        // Only these two references are required; a missing panel, UI manager or intro just
        // narrows what the run does.
        if (geometryManager == null || automationPlayer == null)
        {
            Debug.LogWarning("Welsatec trailer bootstrap skipped: geometry manager or automation player unavailable.");
            yield break;
        }

        DismissStartupIntroForBootstrap();
        automationPlayer.geometryManager = geometryManager;
        geometryManager.SetMultiShapeMode(false);
        geometryManager.LoadShapeReplacingCurrent(Shape4D.Shape4DType.WelsatecSurface);
        // One frame passes after the shape load before the panel is opened for the selected
        // object.
        yield return null;

        // `is null` only catches an unassigned reference, while the `!= null` check below also
        // rejects a destroyed Unity object.
        if (automationPanel is null)
        {
            automationPanel = FindAnyObjectByType<ShapeAutomationPanelController>(FindObjectsInactive.Include);
        }

        if (automationPanel != null)
        {
            automationPanel.OpenForSelectedObject();
            ForceAutomationPanelVisibleForBootstrap("after open");
            yield return null;
            if (automationPanel.TryImportLatestJsonCsv(out ShapeAutomationImportResult panelResult))
            {
                yield return PrepareImportedPanelForPlayback();
                ForceAutomationPanelVisibleForBootstrap("after import");
                if (playAfterImport)
                {
                    yield return null;
                    automationPanel.Play();
                }
                uiManager?.ShowMessage("Welsatec trailer automation imported into the regular app.");
                Debug.Log(panelResult.message);
            }
            else
            {
                uiManager?.ShowMessage(panelResult.message);
                Debug.LogWarning(panelResult.message);
            }
        }
        else if (ShapeAutomationExporter.TryReadLatestClipFile(automationDirectory, out ShapeAutomationImportResult directResult))
        {
            int loadedCount = automationPlayer.ReplaceClips(directResult.clips, clearImportLock: true);
            yield return PrepareImportedPlayerForPlayback();
            if (playAfterImport)
            {
                yield return null;
                automationPlayer.Play();
            }
            // A load count of zero only changes the message; Play is still called when
            // playAfterImport is set.
            string message = loadedCount > 0
                ? "Welsatec trailer automation imported into the regular app."
                : "Welsatec trailer bootstrap imported no clips.";
            uiManager?.ShowMessage(message);
            Debug.Log(message);
        }

        // Keep the panel visible through a full unscaled bootstrap window.
        yield return new WaitForEndOfFrame();
        // The 4-second panel window and then the 2-second intro window run one after the other.
        // They run even when the import failed or found nothing, so the whole tail lasts about six
        // unscaled seconds.
        yield return KeepAutomationPanelVisibleForBootstrapWindow();
        yield return SuppressStartupIntroForBootstrapWindow();
        ForceAutomationPanelVisibleForBootstrap("final");

        if (consumeFlagAfterRun)
        {
            try
            {
                // Only IOException is caught here.
                File.Delete(flagPath);
            }
            catch (IOException exception)
            {
                Debug.LogWarning("Welsatec trailer bootstrap flag could not be deleted: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// A blank or whitespace directory counts as no flag, with no file check.
    /// </summary>
    static bool IsWelsatecTrailerBootstrapFlagPresent()
    {
        string automationDirectory = ShapeAutomationExporter.ResolveDefaultExportDirectory();
        if (string.IsNullOrWhiteSpace(automationDirectory))
        {
            return false;
        }
        return File.Exists(Path.Combine(automationDirectory, WelsatecTrailerFlagFileName));
    }

    static void RefreshWelsatecTrailerBootstrapFlag(string context)
    {
        WelsatecTrailerBootstrapRequestedThisLaunch = IsWelsatecTrailerBootstrapFlagPresent();
        if (WelsatecTrailerBootstrapRequestedThisLaunch)
        {
            Debug.Log("Welsatec trailer bootstrap flag detected " + context + "; suppressing startup intro for this launch.");
        }
    }

    /// <summary>
    /// Pauses the player, clears its apply cache and seeks both the player and the panel preview to
    /// zero. It then waits out the frame and repeats the clear and seek, so anything applied in
    /// between is overwritten with the time-zero state.
    /// </summary>
    IEnumerator PrepareImportedPanelForPlayback()
    {
        // Normalize the shared playback surface to the same prepared frame the preview
        // shows, then settle a frame before playback starts.
        automationPlayer.Pause();
        automationPlayer.ClearApplyCache();
        automationPlayer.SetPlaybackTime(0f, restartPlaybackIfStopped: false);
        automationPanel.TrySeekPreviewTime(0f, updateReadout: false, out _);
        yield return new WaitForEndOfFrame();
        yield return null;
        automationPlayer.ClearApplyCache();
        automationPanel.TrySeekPreviewTime(0f, updateReadout: false, out _);
    }

    /// <summary>
    /// The same two-pass reset as the panel version, but it stops the player with the preview base
    /// restored and evaluates time zero directly.
    /// </summary>
    IEnumerator PrepareImportedPlayerForPlayback()
    {
        automationPlayer.Stop(restorePreviewBase: true);
        automationPlayer.ClearApplyCache();
        automationPlayer.EvaluateAt(0f);
        yield return new WaitForEndOfFrame();
        yield return null;
        automationPlayer.ClearApplyCache();
        automationPlayer.EvaluateAt(0f);
    }

    void DismissStartupIntroForBootstrap()
    {
        // Because `|=` always evaluates its right side, every intro instance and the name sweep
        // run even after the first one succeeds.
        bool dismissed = false;
        if (startupIntro != null)
        {
            dismissed |= DismissStartupIntroInstance(startupIntro);
        }

        SelbeDexStartupIntro[] startupIntros = FindObjectsByType<SelbeDexStartupIntro>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < startupIntros.Length; i++)
        {
            // The instance already dismissed through the startupIntro field is skipped.
            if (startupIntros[i] == null || startupIntros[i] == startupIntro)
            {
                continue;
            }
            dismissed |= DismissStartupIntroInstance(startupIntros[i]);
        }

        dismissed |= SuppressStartupIntroVisualsByName();

        if (!dismissed)
        {
            Debug.LogWarning("Welsatec trailer bootstrap could not find a startup intro instance to dismiss.");
        }
    }

    static bool SuppressStartupIntroVisualsByName()
    {
        bool suppressed = false;
        // FindObjectsOfTypeAll also returns inactive objects and assets; the scene.IsValid check
        // below keeps only objects that live in a scene.
        Transform[] transforms = Resources.FindObjectsOfTypeAll<Transform>();
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform transformValue = transforms[i];
            if (transformValue == null || transformValue.gameObject == null || !transformValue.gameObject.scene.IsValid())
            {
                continue;
            }

            string transformName = transformValue.name;
            // Any scene object with one of these names is deactivated, whatever component or
            // hierarchy it belongs to.
            if (transformName != "StartupIntroOverlay" &&
                transformName != "ModalRoot" &&
                transformName != "LaunchCard" &&
                transformName != "ModalHalo" &&
                transformName != "ArtworkFrame" &&
                transformName != "ArtworkInset" &&
                transformName != "Artwork" &&
                transformName != "LogoRoot")
            {
                continue;
            }
            transformValue.gameObject.SetActive(false);
            suppressed = true;
        }

        return suppressed;
    }

    IEnumerator SuppressStartupIntroForBootstrapWindow()
    {
        // For example, starting at unscaledTime 10.0 the deadline is 12.0. Dismissal repeats once
        // per frame until then, plus one final call, so an intro re-enabled during those frames is
        // hidden again.
        float deadline = Time.unscaledTime + 2f;
        do
        {
            DismissStartupIntroForBootstrap();
            yield return null;
        }
        while (Time.unscaledTime < deadline);
        DismissStartupIntroForBootstrap();
    }

    IEnumerator KeepAutomationPanelVisibleForBootstrapWindow()
    {
        float deadline = Time.unscaledTime + 4f;
        do
        {
            ForceAutomationPanelVisibleForBootstrap("visibility window");
            yield return null;
        }
        while (Time.unscaledTime < deadline);
        ForceAutomationPanelVisibleForBootstrap("visibility window final");
    }

    /// <summary>
    /// Forces the panel to the front and keeps it usable. Its canvas is activated and given an
    /// override sorting order of 2500, and its root is moved to last sibling so it draws after the
    /// other children.
    /// </summary>
    void ForceAutomationPanelVisibleForBootstrap(string context)
    {
        if (automationPanel is null)
        {
            // The panel is looked up again here because this runs repeatedly and the field may
            // still be unassigned.
            automationPanel = FindAnyObjectByType<ShapeAutomationPanelController>(FindObjectsInactive.Include);
        }
        if (automationPanel == null)
        {
            Debug.LogWarning("Welsatec trailer bootstrap could not find automation panel to force visible.");
            return;
        }

        automationPanel.gameObject.SetActive(true);
        automationPanel.enabled = true;

        // Passing true lets the search include inactive parents, so a disabled canvas is still
        // found and re-enabled.
        Canvas panelCanvas = automationPanel.GetComponentInParent<Canvas>(true);
        if (panelCanvas != null)
        {
            panelCanvas.gameObject.SetActive(true);
            panelCanvas.enabled = true;
            panelCanvas.overrideSorting = true;
            panelCanvas.sortingOrder = 2500;
        }

        if (automationPanel.panelRoot != null)
        {
            automationPanel.panelRoot.gameObject.SetActive(true);
            automationPanel.panelRoot.SetAsLastSibling();
        }
        if (automationPanel.panelGroup != null)
        {
            automationPanel.panelGroup.gameObject.SetActive(true);
            automationPanel.panelGroup.alpha = 1f;
            automationPanel.panelGroup.interactable = true;
            automationPanel.panelGroup.blocksRaycasts = true;
            // ignoreParentGroups keeps a parent CanvasGroup's alpha or raycast settings from
            // hiding or blocking the panel.
            automationPanel.panelGroup.ignoreParentGroups = true;
        }

        automationPanel.ResetPosition();
        automationPanel.SetVisible(true);
        // Forces canvas layout to update now instead of at the end of the frame.
        Canvas.ForceUpdateCanvases();
    }

    /// <summary>
    /// Returns true for any non-null intro, whatever ForceDismiss did. Besides calling
    /// ForceDismiss, it hides each assigned visual part, then disables the component and
    /// deactivates its GameObject.
    /// </summary>
    static bool DismissStartupIntroInstance(SelbeDexStartupIntro intro)
    {
        if (intro == null)
        {
            return false;
        }

        intro.ForceDismiss();
        if (intro.overlayGroup != null)
        {
            intro.overlayGroup.alpha = 0f;
            intro.overlayGroup.interactable = false;
            intro.overlayGroup.blocksRaycasts = false;
        }
        if (intro.modalRoot != null)
        {
            intro.modalRoot.gameObject.SetActive(false);
        }
        if (intro.backdropImage != null)
        {
            intro.backdropImage.gameObject.SetActive(false);
        }
        if (intro.artworkImage != null)
        {
            intro.artworkImage.gameObject.SetActive(false);
        }
        if (intro.logoRoot != null)
        {
            intro.logoRoot.gameObject.SetActive(false);
        }
        if (intro.rootCanvas != null)
        {
            intro.rootCanvas.gameObject.SetActive(false);
        }
        intro.enabled = false;
        intro.gameObject.SetActive(false);
        return true;
    }
}
