/*
 * Exports the rendered 3D scene as transparent PNGs: either a single still or a numbered frame
 * sequence with a JSON manifest, both written under the app's persistent data folder. Each public
 * export call starts one coroutine and uses activeExport to block a second export until it
 * finishes. Each frame waits for end of frame, then renders a disabled copy of the reference
 * camera into a temporary RGBA RenderTexture with UI canvases switched off. The frame is read back
 * into a Texture2D and encoded to PNG. For sequences, the timeline comes from enabled automation
 * clips when there are any, otherwise from the fixed duration with an optional spin of the
 * selected shapes; object rotations and player state are restored afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Presentation export controller for MineMex.
///
/// It reads camera/display state after the normal Unity frame has rendered.
///
/// Transparency is implemented by capturing the 3D camera into an RGBA
/// RenderTexture with Camera.clearFlags = SolidColor and backgroundColor alpha 0.
/// Unity UI canvases are disabled only during export so HUD panels are not baked
/// into the PNG. The camera target texture is always released after capture.
/// </summary>
public sealed class CreatorExportController : MonoBehaviour
{
    /// <summary>
    /// Bounds for every export dimension; NormalizeDimension clamps width into 256..7680 and height
    /// into 256..4320 before any render or manifest write.
    /// </summary>
    public const int MinExportDimension = 256;
    public const int MaxExportWidth = 7680;
    public const int MaxExportHeight = 4320;

    public Camera referenceCamera;
    public GeometryManager geometryManager;
    public ShapeAutomationPlayer automationPlayer;
    public int exportWidth = 1920;
    public int exportHeight = 1080;
    /// <summary>
    /// Clamped into 2..600 where it is used, so 1 becomes 2 and 1000 becomes 600.
    /// </summary>
    public int sequenceFrameCount = 120;
    /// <summary>
    /// Floored at 0.25 seconds for the fixed clock; the automation path also uses it as the
    /// reference duration for frame density.
    /// </summary>
    public float sequenceDurationSeconds = 4f;
    public bool spinSelectedObjectsForSequence = true;

    [Tooltip("If automation clips exist, use their longest timeline instead of the fixed sequence duration. This renders the latest Creator Program, including any resolved geometry/arrangement variants.")]
    public bool renderAutomationForSequence = true;
    /// <summary>
    /// Clamped into 2..600 when a sequence starts.
    /// </summary>
    public int maxAutomationSequenceFrames = 600;

    // The buffer is reused so each request does not allocate a fresh root-list array.
    private readonly List<GameObject> selectedShapeBuffer = new List<GameObject>();
    /// <summary>
    /// Non-null while an export coroutine runs; both routines clear it themselves when they finish,
    /// which re-enables the export buttons' guards.
    /// </summary>
    private Coroutine activeExport;

    public string ExportFolder => Path.Combine(Application.persistentDataPath, "CreatorExports");
    public bool IsExporting => activeExport != null;

    /// <summary>
    /// Ignores the request and only reports a message while another export is running.
    /// </summary>
    public void CaptureTransparentPng()
    {
        if (activeExport != null)
        {
            GameEventBus.PublishMessage("Export already running.");
            return;
        }

        activeExport = StartCoroutine(CaptureTransparentPngRoutine());
    }

    public void ExportTransparentPngSequence()
    {
        if (activeExport != null)
        {
            GameEventBus.PublishMessage("Export already running.");
            return;
        }

        activeExport = StartCoroutine(ExportTransparentPngSequenceRoutine());
    }

    /// <summary>
    /// Always creates the folder before trying to open it, and reports either outcome through the
    /// event bus.
    /// </summary>
    public void OpenExportFolder()
    {
        TryOpenExportFolder(true, out string message);
        GameEventBus.PublishMessage(message);
    }

    /// <summary>
    /// Ensures the presentation export folder exists and optionally asks the
    /// current platform to open it.
    /// </summary>
    public bool TryOpenExportFolder(bool openExternal, out string message)
    {
        try
        {
            string folder = EnsureExportFolder();
            if (openExternal)
            {
                // The folder path is turned into a file URI so OpenURL hands it to the platform's
                // file browser instead of treating it as a web address.
                Application.OpenURL(new Uri(folder).AbsoluteUri);
                message = "Opened export folder: " + folder;
            }
            else
            {
                message = "Export folder ready: " + folder;
            }

            return true;
        }
        catch (Exception ex)
        {
            message = "Export folder unavailable: " + ex.Message;
            return false;
        }
    }

    private IEnumerator CaptureTransparentPngRoutine()
    {
        EnsureReferences();
        // Waiting for end of frame lets the current frame finish its update and rendering before
        // the capture reads the scene.
        yield return WaitForCaptureFrame();

        // The name uses the UTC time to the second, for example
        // 4DShapes_Transparent_20240101_120000.png.
        string firstFrame = Path.Combine(
            EnsureExportFolder(),
            $"4DShapes_Transparent_{DateTime.UtcNow:yyyyMMdd_HHmmss}.png");

        if (TryCaptureTransparentFrame(firstFrame, out string error))
            GameEventBus.PublishMessage("Transparent PNG exported: " + firstFrame);
        else
            GameEventBus.PublishMessage("PNG export failed: " + error);

        activeExport = null;
    }

    private IEnumerator ExportTransparentPngSequenceRoutine()
    {
        EnsureReferences();
        // Both frame limits are forced into 2..600, so every sequence has at least two frames and
        // the t = frame / (frames - 1) step never divides by zero.
        int maxFrames = Mathf.Clamp(maxAutomationSequenceFrames, 2, 600);
        int configuredFrames = Mathf.Clamp(sequenceFrameCount, 2, 600);
        // Keep the configured clock as a fallback.
        float configuredDuration = Mathf.Max(0.25f, sequenceDurationSeconds);
        // Passed below as the configured duration, so the configured frame density is
        // sequenceFrameCount frames per sequenceDurationSeconds seconds.
        float configuredFps = Mathf.Max(0.001f, sequenceDurationSeconds);
        float automationDuration = 0f;
        int automationClipCount = 0;
        int automationTrackCount = 0;
        // Automation only drives the sequence when the option is on and at least one clip has an
        // active track; otherwise the fixed duration and spin path are used.
        bool renderAutomation = renderAutomationForSequence &&
            TryResolveAutomationTimeline(
                automationPlayer,
                out automationDuration,
                out automationClipCount,
                out automationTrackCount);
        float duration = renderAutomation ? Mathf.Max(0.25f, automationDuration) : configuredDuration;
        // Example: 120 configured frames over 4 s gives 30 fps, so a 10 s automation timeline
        // yields ceil(10 * 30) = 300 frames, and a 25 s one would hit the 600 cap.
        int frames = renderAutomation
            ? ResolveAutomationSequenceFrameCount(configuredFrames, configuredFps, duration, maxFrames)
            : configuredFrames;

        string root = EnsureExportFolder();
        string sequenceFolder = Path.Combine(
            root,
            $"4DShapes_Sequence_{DateTime.UtcNow:yyyyMMdd_HHmmss}");
        // Each sequence gets its own timestamped subfolder, so its frames and manifest sit
        // together.
        Directory.CreateDirectory(sequenceFolder);

        Transform[] spinTargets = ResolveSpinTargets();
        Quaternion[] originalRotations = CaptureRotations(spinTargets);
        // Time between samples, for example 4 s over 120 frames gives 4 / 119 ≈ 0.034 s; it is
        // handed to the trail trimming after each wait.
        float captureSampleInterval = frames <= 1 ? duration : duration / Mathf.Max(1, frames - 1);
        // Player state is snapshotted before anything changes so RestoreAutomationPlayback can put
        // time, play state and the apply flag back afterwards.
        float originalAutomationTime = automationPlayer != null ? automationPlayer.playbackTimeSeconds : 0f;
        bool automationWasPlaying = automationPlayer != null && automationPlayer.IsPlaying;
        bool originalApplyAutomation = automationPlayer == null || automationPlayer.applyEvaluatedValues;

        int capturedFrames = 0;
        bool completed = true;
        string sequenceError = string.Empty;
        GameEventBus.PublishMessage(renderAutomation
            ? $"Exporting automation PNG sequence ({frames} frames, {duration:0.##}s)..."
            : $"Exporting transparent PNG sequence ({frames} frames)...");

        try
        {
            if (renderAutomation && automationPlayer != null)
            {
                // Pausing stops the player from advancing on its own between samples, so each
                // frame shows exactly the time set below.
                automationPlayer.Pause();
                automationPlayer.applyEvaluatedValues = true;
            }

            // Clears trails left from before the export so the first frame does not show motion
            // that happened outside the sequence.
            ClearVertexTrails(spinTargets);
            for (int frame = 0; frame < frames; frame++)
            {
                // t runs from 0 on the first frame to 1 on the last, so both ends of the timeline
                // are captured.
                float t = frames <= 1 ? 0f : (float)frame / (frames - 1f);
                if (renderAutomation && automationPlayer != null)
                {
                    // Example: a 10 s timeline over 300 frames samples 0 s, 10/299 s, and so on up
                    // to exactly 10 s on frame 299.
                    float automationTime = Mathf.Lerp(0f, duration, t);
                    automationPlayer.SetPlaybackTime(automationTime, restartPlaybackIfStopped: false);
                    automationPlayer.EvaluateAt(automationTime);
                }
                else if (spinSelectedObjectsForSequence && spinTargets.Length > 0)
                {
                    float angle = t * 360f;
                    for (int i = 0; i < spinTargets.Length; i++)
                    {
                        if (spinTargets[i] != null)
                            spinTargets[i].rotation =
                                Quaternion.AngleAxis(angle, Vector3.up) * originalRotations[i];
                    }
                }

                yield return WaitForCaptureFrame();

                // Keep the presentation motion vertex trail without carrying a stroke
                // from the previous timeline sample into the next deterministic frame.
                TrimVertexTrailsForCapture(spinTargets, captureSampleInterval);

                // Frame files are 1-based and zero-padded, such as frame_0001.png, matching the
                // names the manifest lists.
                string path = Path.Combine(sequenceFolder, $"frame_{frame + 1:0000}.png");
                if (!TryCaptureTransparentFrame(path, out string error))
                {
                    sequenceError = error;
                    completed = false;
                    // The loop stops at the first failed write, so the frames on disk are always a
                    // contiguous run starting at frame_0001.
                    break;
                }

                capturedFrames++;
            }
        }
        finally
        {
            // The inner finally clears activeExport even if restoring state or writing the
            // manifest throws.
            try
            {
                RestoreRotations(spinTargets, originalRotations);
                RestoreAutomationPlayback(renderAutomation, originalAutomationTime, automationWasPlaying, originalApplyAutomation);
                ClearVertexTrails(spinTargets);
                // The manifest is written on success and failure alike, counting only frames
                // actually written, so a partial sequence still describes its own files.
                WriteSequenceManifest(
                    sequenceFolder,
                    capturedFrames,
                    duration,
                    NormalizeDimension(exportWidth, MinExportDimension, MaxExportWidth),
                    NormalizeDimension(exportHeight, MinExportDimension, MaxExportHeight),
                    renderAutomation,
                    renderAutomation ? automationDuration : 0f,
                    renderAutomation ? automationClipCount : 0,
                    renderAutomation ? automationTrackCount : 0);
            }
            finally
            {
                activeExport = null;
            }
        }

        // Status is reported only after cleanup, choosing between full, partial and failed by the
        // captured count.
        if (completed)
            GameEventBus.PublishMessage("PNG sequence exported: " + sequenceFolder);
        else if (capturedFrames > 0)
            GameEventBus.PublishMessage(
                $"PNG sequence exported partially ({capturedFrames}/{frames} frames): " + sequenceFolder);
        else
            GameEventBus.PublishMessage("Sequence export failed: " + sequenceError);
    }

    /// <summary>
    /// Fills only references that are unset: Camera.main for the camera and any found instance for
    /// the two managers; assigned inspector values are kept.
    /// </summary>
    private void EnsureReferences()
    {
        if (referenceCamera == null)
            referenceCamera = Camera.main;
        if (geometryManager == null)
            geometryManager = FindAnyObjectByType<GeometryManager>();
        if (automationPlayer == null)
            automationPlayer = FindAnyObjectByType<ShapeAutomationPlayer>();
    }

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so this is cheap to call before
    /// every write.
    /// </summary>
    private string EnsureExportFolder()
    {
        Directory.CreateDirectory(ExportFolder);
        return ExportFolder;
    }

    /// <summary>
    /// Resolves the camera, normalizes the size, captures with transparency and UI exclusion, and
    /// writes the PNG; the readback texture is destroyed in every outcome.
    /// </summary>
    private bool TryCaptureTransparentFrame(string path, out string error)
    {
        error = string.Empty;
        EnsureReferences();
        Camera sourceCamera = referenceCamera;
        if (sourceCamera == null)
        {
            error = "no camera is available";
            return false;
        }

        int width = NormalizeDimension(exportWidth, MinExportDimension, MaxExportWidth);
        int height = NormalizeDimension(exportHeight, MinExportDimension, MaxExportHeight);

        Texture2D tex = null;
        try
        {
            if (!CaptureCameraToTexture(sourceCamera, width, height, true, true, out tex, out error))
                return false;

            return TryWritePng(tex, path, out error);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            if (tex != null)
                Destroy(tex);
        }
    }

    /// <summary>Clamps export dimensions into a safe, explicit range.</summary>
    public static int NormalizeDimension(int value, int min, int max)
    {
        // Example: value 100 with min 256 and max 7680 returns 256; a min below 1 becomes 1, and a
        // max below min is raised to min.
        int safeMin = Mathf.Max(1, min);
        int safeMax = Mathf.Max(safeMin, max);
        return Mathf.Clamp(value, safeMin, safeMax);
    }

    /// <summary>Encodes and writes one RGBA texture as a standalone PNG.</summary>
    public static bool TryWritePng(Texture2D texture, string path, out string error)
    {
        error = string.Empty;
        if (texture == null)
        {
            error = "texture is unavailable";
            return false;
        }
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "output path is empty";
            return false;
        }

        // EncodeToPNG keeps the alpha channel of the RGBA32 texture, which is what makes the
        // background transparent in the file.
        byte[] bytes = texture.EncodeToPNG();
        if (bytes == null || bytes.Length == 0)
        {
            error = "PNG encoder returned no data";
            return false;
        }

        // GetDirectoryName can return null for a root path, in which case the current directory is
        // used; an existing file at the path is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        File.WriteAllBytes(path, bytes);
        return true;
    }

    /// <summary>
    /// Captures a source camera into an explicit RenderTexture and reads it back
    /// into a readable RGBA texture.
    /// </summary>
    public static bool CaptureCameraToTexture(
        Camera sourceCamera,
        int width,
        int height,
        bool transparent,
        bool excludeUi,
        out Texture2D texture,
        out string error)
    {
        texture = null;
        error = string.Empty;
        if (sourceCamera == null)
        {
            error = "no camera is available";
            return false;
        }

        // The size is normalized again here because this method is public and static and can be
        // called with any values.
        int safeWidth = NormalizeDimension(width, MinExportDimension, MaxExportWidth);
        int safeHeight = NormalizeDimension(height, MinExportDimension, MaxExportHeight);
        RenderTexture previous = RenderTexture.active;
        var rt = new RenderTexture(safeWidth, safeHeight, 24, RenderTextureFormat.ARGB32)
        {
            antiAliasing = 1
        };
        Camera renderCamera = null;
        // Inactive canvases are included so their enabled flags are recorded and restored along
        // with the rest.
        Canvas[] canvases = excludeUi
            ? FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            : Array.Empty<Canvas>();
        // Enabled states are recorded before anything is disabled, so canvases that were already
        // off stay off after restore.
        bool[] canvasStates = CaptureCanvasEnabledStates(canvases);

        try
        {
            if (excludeUi)
                SetCanvasesEnabled(canvases, false);

            var renderGo = new GameObject("CreatorTransparentExportCamera");
            renderCamera = renderGo.AddComponent<Camera>();
            // A temporary camera copies the source's settings, so the source camera's clear flags,
            // background and target are never changed.
            renderCamera.CopyFrom(sourceCamera);
            renderCamera.clearFlags = CameraClearFlags.SolidColor;
            renderCamera.backgroundColor = transparent
                ? new Color(0f, 0f, 0f, 0f)
                : sourceCamera.backgroundColor;
            renderCamera.targetTexture = rt;
            // Disabled so it renders only on the explicit Render call below, not as part of
            // Unity's normal camera loop.
            renderCamera.enabled = false;

            if (excludeUi)
            {
                // NameToLayer returns -1 when no UI layer exists; then the culling mask is left as
                // copied.
                int uiLayer = LayerMask.NameToLayer("UI");
                if (uiLayer >= 0)
                    renderCamera.cullingMask &= ~(1 << uiLayer);
            }

            // The RenderTexture must be active for GL.Clear and for ReadPixels, which copies from
            // the active render target.
            RenderTexture.active = rt;
            // Clearing colour and depth first guarantees untouched pixels keep alpha 0 in the
            // transparent case.
            GL.Clear(true, true, transparent
                ? new Color(0f, 0f, 0f, 0f)
                : sourceCamera.backgroundColor);
            renderCamera.Render();

            // Created with sRGB sampling (linear false) and no mipmaps, at the normalized size so
            // the full render target is read.
            texture = new Texture2D(safeWidth, safeHeight, TextureFormat.RGBA32, false, linear: false);
            texture.ReadPixels(new Rect(0f, 0f, safeWidth, safeHeight), 0, 0, recalculateMipMaps: false);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            if (texture != null)
                DestroyForCurrentMode(texture);
            texture = null;
            return false;
        }
        finally
        {
            // The finally restores canvases, the previously active render target, and destroys the
            // temporary camera and RenderTexture whether capture succeeded or threw.
            if (excludeUi)
                SetCanvasesEnabled(canvases, canvasStates);

            RenderTexture.active = previous;
            if (renderCamera != null)
                DestroyForCurrentMode(renderCamera.gameObject);
            rt.Release();
            DestroyForCurrentMode(rt);
        }
    }

    /// <summary>
    /// Static so the static capture helper can free its temporary camera, texture and RenderTexture
    /// both in play mode and in the editor.
    /// </summary>
    internal static void DestroyForCurrentMode(UnityEngine.Object target)
    {
        if (target == null)
            return;

        // Outside play mode Unity's Destroy() is not allowed, so objects are
        // destroyed immediately there; in play mode Destroy() is used.
        if (Application.isPlaying)
            Destroy(target);
        else
            DestroyImmediate(target);
    }

    private Transform[] ResolveSpinTargets()
    {
        // The buffer is cleared first so shapes from an earlier request are not reused; when
        // nothing is selected the current shape is the only target.
        selectedShapeBuffer.Clear();
        geometryManager?.GetSelectedShapeRoots(selectedShapeBuffer);
        if (selectedShapeBuffer.Count == 0 && geometryManager != null)
        {
            GameObject current = geometryManager.GetCurrentShape();
            if (current != null) selectedShapeBuffer.Add(current);
        }

        var transforms = new List<Transform>();
        for (int i = 0; i < selectedShapeBuffer.Count; i++)
        {
            if (selectedShapeBuffer[i] != null)
                transforms.Add(selectedShapeBuffer[i].transform);
        }
        // Destroyed or missing objects are skipped, so every returned transform was non-null when
        // resolved.
        return transforms.ToArray();
    }

    /// <summary>
    /// Rotations are stored per index, with identity for a null target, so the array always lines
    /// up with the target array.
    /// </summary>
    private static Quaternion[] CaptureRotations(Transform[] targets)
    {
        var rotations = new Quaternion[targets != null ? targets.Length : 0];
        for (int i = 0; i < rotations.Length; i++)
            rotations[i] = targets[i] != null ? targets[i].rotation : Quaternion.identity;
        return rotations;
    }

    private static void ClearVertexTrails(Transform[] targets)
    {
        if (targets == null)
            return;

        for (int i = 0; i < targets.Length; i++)
        {
            if (targets[i] != null)
                GeometryManager.ClearVertexTrailRenderers(targets[i].gameObject);
        }
    }

    /// <summary>
    /// Runs after each frame wait and before the capture, passing the sample interval so trails
    /// reflect one timeline step.
    /// </summary>
    private static void TrimVertexTrailsForCapture(Transform[] targets, float sampleIntervalSeconds)
    {
        if (targets == null)
            return;

        for (int i = 0; i < targets.Length; i++)
        {
            if (targets[i] != null)
                GeometryManager.TrimVertexTrailRenderersForDeterministicCapture(
                    targets[i].gameObject,
                    sampleIntervalSeconds);
        }
    }

    private static void RestoreRotations(Transform[] targets, Quaternion[] rotations)
    {
        if (targets == null || rotations == null)
            return;
        // Only indices present in both arrays are restored, and targets destroyed during the
        // export are skipped.
        int count = Mathf.Min(targets.Length, rotations.Length);
        for (int i = 0; i < count; i++)
        {
            if (targets[i] != null)
                targets[i].rotation = rotations[i];
        }
    }

    private static bool[] CaptureCanvasEnabledStates(Canvas[] canvases)
    {
        if (canvases == null)
            return Array.Empty<bool>();

        bool[] states = new bool[canvases.Length];
        for (int i = 0; i < canvases.Length; i++)
            states[i] = canvases[i] != null && canvases[i].enabled;
        return states;
    }

    /// <summary>
    /// Wrapped in its own coroutine so each use yields until the current frame has finished
    /// rendering.
    /// </summary>
    private static IEnumerator WaitForCaptureFrame()
    {
        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Sets one flag on every canvas; the bool[] overload below restores each canvas to its
    /// recorded state by index.
    /// </summary>
    private static void SetCanvasesEnabled(Canvas[] canvases, bool enabled)
    {
        if (canvases == null)
            return;

        for (int i = 0; i < canvases.Length; i++)
        {
            if (canvases[i] != null)
                canvases[i].enabled = enabled;
        }
    }

    private static void SetCanvasesEnabled(Canvas[] canvases, bool[] enabledStates)
    {
        if (canvases == null || enabledStates == null)
            return;

        int count = Mathf.Min(canvases.Length, enabledStates.Length);
        for (int i = 0; i < count; i++)
        {
            if (canvases[i] != null)
                canvases[i].enabled = enabledStates[i];
        }
    }

    /// <summary>
    /// Does nothing unless automation drove the sequence; otherwise it moves the player back to its
    /// original time.
    /// </summary>
    private void RestoreAutomationPlayback(
        bool renderAutomation,
        float originalAutomationTime,
        bool automationWasPlaying,
        bool originalApplyAutomation)
    {
        if (!renderAutomation || automationPlayer == null)
            return;

        automationPlayer.SetPlaybackTime(originalAutomationTime, restartPlaybackIfStopped: false);
        // Applying is forced on for one evaluation so the scene returns to the values at the
        // original time, then the caller's flag is restored.
        automationPlayer.applyEvaluatedValues = true;
        automationPlayer.EvaluateAt(originalAutomationTime);
        automationPlayer.applyEvaluatedValues = originalApplyAutomation;
        // Playback resumes only if it was playing before the export started; otherwise it is left
        // paused.
        if (automationWasPlaying)
            automationPlayer.Play();
        else
            automationPlayer.Pause();
    }

    /// <summary>
    /// Uses the longest enabled automation timeline as an exact PNG-sequence clock.
    /// A valid project with no automation clips returns false and preserves the
    /// fixed presentation duration fallback.
    /// </summary>
    public static bool TryResolveAutomationTimeline(
        ShapeAutomationPlayer player,
        out float durationSeconds,
        out int clipCount,
        out int activeTrackCount)
    {
        durationSeconds = 0f;
        clipCount = 0;
        activeTrackCount = 0;
        if (player == null || player.clips == null)
            return false;

        // Example: a 3 s clip with two active tracks and an 8 s clip whose tracks are all muted
        // give duration 3, one clip and two tracks.
        for (int c = 0; c < player.clips.Count; c++)
        {
            ShapeAutomationClip clip = player.clips[c];
            if (clip == null || clip.tracks == null)
                continue; // Deliberate fallback: an empty clip container is not an error.

            int activeTracks = 0;
            for (int t = 0; t < clip.tracks.Count; t++)
            {
                ShapeAutomationTrack track = clip.tracks[t];
                if (track != null && track.enabled && !track.muted)
                    activeTracks++;
            }
            if (activeTracks <= 0)
                continue;

            clipCount++;
            activeTrackCount += activeTracks;
            // The sequence length is the longest counted clip, each clip's duration floored at
            // 0.001 s.
            durationSeconds = Mathf.Max(durationSeconds, Mathf.Max(0.001f, clip.durationSeconds));
        }

        return clipCount > 0 && activeTrackCount > 0 && durationSeconds > 0f;
    }

    /// <summary>
    /// Preserves the configured frame density while letting a longer saved
    /// automation timeline expand the frame count, up to the frame limit.
    /// </summary>
    public static int ResolveAutomationSequenceFrameCount(
        int configuredFrames,
        float configuredDurationSeconds,
        float automationDurationSeconds,
        int maxFrames = 600)
    {
        // The cap is itself limited to 2..600 and the configured count to 2..cap, so the result is
        // always between 2 and 600.
        int safeMaxFrames = Mathf.Clamp(maxFrames, 2, 600);
        int baseFrames = Mathf.Clamp(configuredFrames, 2, safeMaxFrames);
        float safeConfiguredDuration = Mathf.Max(0.001f, configuredDurationSeconds);
        float configuredFps = baseFrames / safeConfiguredDuration;
        float safeAutomationDuration = Mathf.Max(0.001f, automationDurationSeconds);
        int byDuration = Mathf.CeilToInt(safeAutomationDuration * configuredFps);
        return Mathf.Clamp(byDuration, 2, safeMaxFrames);
    }

    /// <summary>
    /// Writes manifest.json describing the sequence; the values are clamped again so the file stays
    /// consistent even with direct calls.
    /// </summary>
    public static void WriteSequenceManifest(
        string sequenceFolder,
        int frames,
        float duration,
        int width,
        int height,
        bool automationRendered = false,
        float automationDurationSeconds = 0f,
        int automationClipCount = 0,
        int automationTrackCount = 0)
    {
        // Example: 120 frames over 4 s gives fps 30; zero frames gives fps 0 and an empty
        // frameFiles list.
        int safeFrames = Mathf.Clamp(frames, 0, 600);
        int safeWidth = NormalizeDimension(width, MinExportDimension, MaxExportWidth);
        int safeHeight = NormalizeDimension(height, MinExportDimension, MaxExportHeight);
        float safeDuration = Mathf.Max(0.001f, duration);
        float fps = safeFrames / safeDuration;

        // Capacity is sized for the fixed header plus about 28 characters per listed frame name.
        var sb = new StringBuilder(512 + safeFrames * 28);
        sb.AppendLine("{");
        sb.AppendLine("  \"format\": \"png-sequence-rgba\",");
        // Numbers use the invariant culture so decimals always use a dot and the JSON stays valid
        // in any locale.
        sb.Append("  \"width\": ").Append(safeWidth.ToString(CultureInfo.InvariantCulture)).AppendLine(",");
        sb.Append("  \"height\": ").Append(safeHeight.ToString(CultureInfo.InvariantCulture)).AppendLine(",");
        sb.Append("  \"frames\": ").Append(safeFrames.ToString(CultureInfo.InvariantCulture)).AppendLine(",");
        sb.Append("  \"durationSeconds\": ").Append(safeDuration.ToString("0.###", CultureInfo.InvariantCulture)).AppendLine(",");
        sb.Append("  \"fps\": ").Append(fps.ToString("0.###", CultureInfo.InvariantCulture)).AppendLine(",");
        sb.AppendLine("  \"alpha\": true,");
        sb.AppendLine("  \"background\": \"transparent\",");
        sb.Append("  \"automationRendered\": ").Append(automationRendered ? "true" : "false").AppendLine(",");
        sb.Append("  \"automationDurationSeconds\": ").Append(Mathf.Max(0f, automationDurationSeconds).ToString("0.###", CultureInfo.InvariantCulture)).AppendLine(",");
        sb.Append("  \"automationClipCount\": ").Append(Mathf.Max(0, automationClipCount).ToString(CultureInfo.InvariantCulture)).AppendLine(",");
        sb.Append("  \"automationTrackCount\": ").Append(Mathf.Max(0, automationTrackCount).ToString(CultureInfo.InvariantCulture)).AppendLine(",");
        sb.AppendLine("  \"framePattern\": \"frame_####.png\",");
        sb.AppendLine("  \"frameFiles\": [");
        for (int i = 0; i < safeFrames; i++)
        {
            // Every entry except the last gets a trailing comma so the array is valid JSON.
            string comma = i + 1 < safeFrames ? "," : string.Empty;
            sb.Append("    \"frame_").Append((i + 1).ToString("0000", CultureInfo.InvariantCulture)).Append(".png\"").AppendLine(comma);
        }
        sb.AppendLine("  ]");
        sb.AppendLine("}");

        Directory.CreateDirectory(sequenceFolder);
        File.WriteAllText(Path.Combine(sequenceFolder, "manifest.json"), sb.ToString());
    }
}

/// <summary>Summarizes files written by mesh-interchange export.</summary>
public sealed class InterchangeExportResult
{
    /// <summary>
    /// Setters are internal, so only code in this assembly fills the result; unset strings and
    /// arrays default to empty instead of null, and counts to 0.
    /// </summary>
    public string DirectoryPath { get; internal set; } = string.Empty;
    public string[] WrittenFiles { get; internal set; } = Array.Empty<string>();
    public string[] UnsupportedPackageFormats { get; internal set; } = Array.Empty<string>();
    public int VertexCount { get; internal set; }
    public int TriangleCount { get; internal set; }
    public int EdgeCount { get; internal set; }
    public int Source4DVertexCount { get; internal set; }
}
