/*
 * Tightens VR input settings on other scene components once a Quest-class runtime is detected.
 * Start fills any unassigned target references by scene lookup. Update then polls on unscaled
 * time, and when detection passes, ApplyQuestDefaultsInternal raises dead zones and hold times to
 * configured floors, caps speeds and haptics at configured ceilings, and sets several fixed flags.
 * Detection needs XR to be active plus a case-insensitive keyword match on the loaded device name,
 * or on a connected input device's name, manufacturer or serial number. With applyOnce set,
 * polling stops after the first application, and Update publishes the status message at most once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.XR;

/// <summary>
/// Applies conservative Quest XR defaults for VR tuning.
/// Detection accepts Quest, Oculus, and Meta naming markers.
/// </summary>
public class QuestRuntimeTuner : MonoBehaviour
{
    /// <summary>
    /// Targets to tune. Any left empty in the Inspector are looked up once in Start, and a null
    /// target is skipped when tuning is applied.
    /// </summary>
    [Header("References")]
    public XRRuntimeBootstrap xrBootstrap;
    public GraphWorkspaceVrInteractor graphWorkspaceVrInteractor;
    public GraphPhotoCaptureOverlay graphPhotoCaptureOverlay;
    public ActiveShapeManualRotationController activeShapeManipulator;
    public RotationPlaneInput rotationInput;
    public ObjectManipulator objectManipulator;
    public HandRotationController handRotationController;
    public VrHapticsRouter vrHapticsRouter;

    [Header("Detection")]
    public bool autoDetectQuestRuntime = true;
    /// <summary>
    /// This flag is not limited to the editor: when set, tuning applies on any platform with no XR
    /// or device checks.
    /// </summary>
    public bool forceQuestTuningInEditor;
    /// <summary>
    /// When true, Update stops polling after the first successful application. When false, tuning
    /// is reapplied on every poll, which leaves the Min/Max-bounded settings stable but overwrites
    /// fixed-value settings changed since the last poll.
    /// </summary>
    public bool applyOnce = true;
    /// <summary>
    /// Floored at 0.2 seconds both in OnValidate and in Update, so a value of 0.05 still polls only
    /// every 0.2 seconds.
    /// </summary>
    public float pollIntervalSeconds = 1f;
    public bool publishStatusMessages = true;

    /// <summary>
    /// Most floors (min…) are applied with Mathf.Max and ceilings (max…) with Mathf.Min, so a
    /// target that is already stricter keeps its own value; the manual XR dead-zone values are
    /// assigned outright instead.
    /// </summary>
    [Header("Quest Tuning")]
    public float minWorkspaceDeadZone = 0.2f;
    public float minPhotoOverlayDeadZone = 0.2f;
    public float minModeToggleHoldSeconds = 0.35f;
    public float minApplyCandidateHoldSeconds = 0.32f;
    public float minScanHoldSeconds = 0.4f;
    public float maxWorkspaceRotateDegreesPerSecond = 105f;
    public float maxWorkspaceMoveUnitsPerSecond = 1f;
    public float maxWorkspaceScalePerSecond = 0.9f;
    public float maxManualRotateDegreesPerSecond = 240f;
    public float minManualXrRotateDegreesPerSecond = 180f;
    public float minManualXr4dRotateRadiansPerSecond = 2.8f;
    /// <summary>
    /// FormerlySerializedAs lets scenes and prefabs that stored this value under the listed key
    /// load it into this field.
    /// </summary>
    [FormerlySerializedAs("maxManualXrInputDeadZone")]
    public float minManualXrInputDeadZone = 0.12f;
    public float minManualXrInputActivationDeadZone = 0.12f;
    public float maxManualXrInputReleaseDeadZone = 0.08f;
    public float minManualXrFullStickBoost = 1f;
    public float maxManualScrollScaleSpeed = 0.75f;
    public float maxVrHapticAmplitude = 0.26f;
    public float maxVrHapticDurationSeconds = 0.055f;
    public float minVrHapticIntervalSeconds = 0.05f;

    /// <summary>
    /// Unscaled time before which Update skips detection; it starts at 0, so the first Update polls
    /// immediately.
    /// </summary>
    private float nextPollAt;
    /// <summary>
    /// Set after the first Update-driven application, so later re-applications with applyOnce off
    /// don't repeat the status message.
    /// </summary>
    private bool statusMessageSent;

    /// <summary>
    /// Set by every application, including ForceApplyQuestTuningForTests, even when no targets were
    /// found.
    /// </summary>
    public bool HasAppliedQuestTuning { get; private set; }

    /// <summary>
    /// Lookups run only once here, so targets created after Start stay null and are skipped;
    /// FindObjectOfType finds only active objects.
    /// </summary>
    private void Start()
    {
        if (xrBootstrap == null)
        {
            xrBootstrap = FindObjectOfType<XRRuntimeBootstrap>();
        }

        if (graphWorkspaceVrInteractor == null)
        {
            graphWorkspaceVrInteractor = FindObjectOfType<GraphWorkspaceVrInteractor>();
        }

        if (graphPhotoCaptureOverlay == null)
        {
            graphPhotoCaptureOverlay = FindObjectOfType<GraphPhotoCaptureOverlay>();
        }

        if (activeShapeManipulator == null)
        {
            activeShapeManipulator = FindObjectOfType<ActiveShapeManualRotationController>();
        }

        if (rotationInput == null)
        {
            rotationInput = FindObjectOfType<RotationPlaneInput>();
        }

        if (objectManipulator == null)
        {
            objectManipulator = FindObjectOfType<ObjectManipulator>();
        }

        if (handRotationController == null)
        {
            handRotationController = FindObjectOfType<HandRotationController>();
        }

        if (vrHapticsRouter == null)
        {
            vrHapticsRouter = FindObjectOfType<VrHapticsRouter>();
        }
    }

    private void Update()
    {
        // With applyOnce, the first application ends all further polling and detection.
        if (applyOnce && HasAppliedQuestTuning)
        {
            return;
        }

        // Unscaled time keeps polling going while Time.timeScale is 0.
        if (Time.unscaledTime < nextPollAt)
        {
            return;
        }

        // The next poll is scheduled before detection, so a failed detection also waits a full
        // interval.
        nextPollAt = Time.unscaledTime + Mathf.Max(0.2f, pollIntervalSeconds);
        if (!ShouldApplyQuestProfile())
        {
            return;
        }

        // Notifies only on the first Update application and only if messages are enabled. The flag
        // is set even when publishing is off, so enabling messages later won't publish.
        ApplyQuestDefaultsInternal(publishStatusMessages && !statusMessageSent);
        statusMessageSent = true;
    }

    /// <summary>
    /// Skips polling and detection entirely. Because it sets HasAppliedQuestTuning, Update won't
    /// apply again afterwards when applyOnce is set.
    /// </summary>
    public void ForceApplyQuestTuningForTests(bool notify = false)
    {
        ApplyQuestDefaultsInternal(notify);
    }

    /// <summary>
    /// Order matters: the force flag overrides everything else, then auto-detection must be enabled
    /// and XR active before any name matching is tried.
    /// </summary>
    private bool ShouldApplyQuestProfile()
    {
        if (forceQuestTuningInEditor)
        {
            return true;
        }

        if (!autoDetectQuestRuntime || !IsXrActive())
        {
            return false;
        }

        return LooksLikeQuestRuntime();
    }

    /// <summary>
    /// A true bootstrap flag is enough. If the bootstrap is missing or reports false, the static
    /// runtime check still gets a chance.
    /// </summary>
    private bool IsXrActive()
    {
        if (xrBootstrap != null && xrBootstrap.IsXrActive)
        {
            return true;
        }

        return XRRuntimeBootstrap.IsRuntimeLikelyActive();
    }

    private bool LooksLikeQuestRuntime()
    {
        // The cheapest check runs first; devices are enumerated only if the loaded device name
        // doesn't match.
        if (ContainsQuestKeyword(XRSettings.loadedDeviceName))
        {
            return true;
        }

        // A fresh list is built on each poll. Invalid devices are skipped, and the first device
        // whose name, manufacturer or serial number matches ends the search.
        List<InputDevice> devices = new List<InputDevice>();
        InputDevices.GetDevices(devices);
        for (int i = 0; i < devices.Count; i++)
        {
            InputDevice device = devices[i];
            if (!device.isValid)
            {
                continue;
            }

            if (ContainsQuestKeyword(device.name) || ContainsQuestKeyword(device.manufacturer) || ContainsQuestKeyword(device.serialNumber))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive substring test: e.g. "Oculus Quest 2" lowercases to "oculus quest 2", which
    /// contains "quest". Null, empty or whitespace-only input returns false.
    /// </summary>
    private static bool ContainsQuestKeyword(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string lower = value.ToLowerInvariant();
        return lower.Contains("quest") || lower.Contains("oculus") || lower.Contains("meta");
    }

    private void ApplyQuestDefaultsInternal(bool notify)
    {
        // Hold times and dead zones only go up and speeds only go down: e.g. a
        // rotateDegreesPerSecond of 180 becomes Min(180, 105) = 105, while 90 stays 90.
        if (graphWorkspaceVrInteractor != null)
        {
            graphWorkspaceVrInteractor.inputDeadZone = Mathf.Max(graphWorkspaceVrInteractor.inputDeadZone, minWorkspaceDeadZone);
            graphWorkspaceVrInteractor.modeToggleHoldSeconds = Mathf.Max(graphWorkspaceVrInteractor.modeToggleHoldSeconds, minModeToggleHoldSeconds);
            graphWorkspaceVrInteractor.applyCandidateHoldSeconds = Mathf.Max(graphWorkspaceVrInteractor.applyCandidateHoldSeconds, minApplyCandidateHoldSeconds);
            graphWorkspaceVrInteractor.scanHoldSeconds = Mathf.Max(graphWorkspaceVrInteractor.scanHoldSeconds, minScanHoldSeconds);
            graphWorkspaceVrInteractor.rotateDegreesPerSecond = Mathf.Min(graphWorkspaceVrInteractor.rotateDegreesPerSecond, maxWorkspaceRotateDegreesPerSecond);
            graphWorkspaceVrInteractor.moveUnitsPerSecond = Mathf.Min(graphWorkspaceVrInteractor.moveUnitsPerSecond, maxWorkspaceMoveUnitsPerSecond);
            graphWorkspaceVrInteractor.scalePerSecond = Mathf.Min(graphWorkspaceVrInteractor.scalePerSecond, maxWorkspaceScalePerSecond);
        }

        if (graphPhotoCaptureOverlay != null)
        {
            graphPhotoCaptureOverlay.vrAxisDeadZone = Mathf.Max(graphPhotoCaptureOverlay.vrAxisDeadZone, minPhotoOverlayDeadZone);
        }

        if (activeShapeManipulator != null)
        {
            activeShapeManipulator.rotateDegreesPerSecond = Mathf.Min(activeShapeManipulator.rotateDegreesPerSecond, maxManualRotateDegreesPerSecond);
            activeShapeManipulator.xrRotateDegreesPerSecond = Mathf.Max(activeShapeManipulator.xrRotateDegreesPerSecond, minManualXrRotateDegreesPerSecond);
            activeShapeManipulator.xr4dRotateRadiansPerSecond = Mathf.Max(activeShapeManipulator.xr4dRotateRadiansPerSecond, minManualXr4dRotateRadiansPerSecond);
            // These three are assigned outright rather than compared with the current value, and
            // in this order because each clamp bounds the next. With defaults 0.12, 0.12 and 0.08,
            // the dead zone becomes 0.12, activation Clamp(0.12, 0.12, 0.98) = 0.12 and release
            // Clamp(0.08, 0, 0.12) = 0.08. Release therefore never exceeds activation, and
            // activation never drops below the dead zone.
            activeShapeManipulator.xrInputDeadZone = Mathf.Clamp(minManualXrInputDeadZone, 0f, 0.95f);
            activeShapeManipulator.xrInputActivationDeadZone = Mathf.Clamp(minManualXrInputActivationDeadZone, activeShapeManipulator.xrInputDeadZone, 0.98f);
            activeShapeManipulator.xrInputReleaseDeadZone = Mathf.Clamp(maxManualXrInputReleaseDeadZone, 0f, activeShapeManipulator.xrInputActivationDeadZone);
            // Fixed values, not bounded ones: a linear response and no full-stick boost,
            // overriding whatever the target had.
            activeShapeManipulator.xrInputResponseExponent = 1f;
            activeShapeManipulator.xrFullStickBoost = 1f;
            activeShapeManipulator.enableXrGripScaling = true;
            activeShapeManipulator.allowGenericGamepadWhenXrActive = false;
            activeShapeManipulator.stopAutoRotateOnManualInput = true;
            activeShapeManipulator.holdAutoRotatePauseUntilTriggerGrab = true;
            activeShapeManipulator.scrollScaleSpeed = Mathf.Min(activeShapeManipulator.scrollScaleSpeed, maxManualScrollScaleSpeed);
        }

        if (rotationInput != null)
        {
            rotationInput.stopAutoRotateOnManualInput = true;
            rotationInput.pauseAutoRotateOnManualInput = false;
            rotationInput.controllerEnabled = false;

            // A missing GeometryManager reference is filled lazily, at application time.
            if (rotationInput.geometryManager == null)
            {
                rotationInput.geometryManager = FindObjectOfType<GeometryManager>();
            }
        }

        if (objectManipulator != null)
        {
            objectManipulator.allowTriggerForXrSelection = false;
            objectManipulator.stopAutoRotateOnManualGrab = false;
            objectManipulator.holdAutoRotatePauseAfterManualGrab = false;
        }

        if (handRotationController != null)
        {
            handRotationController.stopAutoRotateOnManualRotation = true;
            handRotationController.pauseAutoRotateOnManualRotation = false;

            if (handRotationController.geometryManager == null)
            {
                handRotationController.geometryManager = FindObjectOfType<GeometryManager>();
            }
        }

        if (vrHapticsRouter != null)
        {
            // Haptic strength and length are capped and the minimum pulse spacing is raised, so
            // pulses are no stronger, longer or more frequent than the profile allows.
            vrHapticsRouter.defaultAmplitude = Mathf.Min(vrHapticsRouter.defaultAmplitude, maxVrHapticAmplitude);
            vrHapticsRouter.defaultDurationSeconds = Mathf.Min(vrHapticsRouter.defaultDurationSeconds, maxVrHapticDurationSeconds);
            vrHapticsRouter.minPulseIntervalSeconds = Mathf.Max(vrHapticsRouter.minPulseIntervalSeconds, minVrHapticIntervalSeconds);
        }

        // Set before notifying, regardless of how many targets were present.
        HasAppliedQuestTuning = true;
        if (notify)
        {
            GameEventBus.PublishMessage("Quest input tuning applied: responsive dead zones and steadier manipulation defaults.");
        }
    }

    /// <summary>
    /// Runs in the editor when Inspector values change or load. It keeps profile values in usable
    /// ranges so the clamps in ApplyQuestDefaultsInternal get sane bounds, e.g. hold floors of at
    /// least 0.05 seconds and dead zones between 0 and 0.95.
    /// </summary>
    private void OnValidate()
    {
        if (pollIntervalSeconds < 0.2f)
        {
            pollIntervalSeconds = 0.2f;
        }

        minWorkspaceDeadZone = Mathf.Clamp(minWorkspaceDeadZone, 0f, 0.95f);
        minPhotoOverlayDeadZone = Mathf.Clamp(minPhotoOverlayDeadZone, 0f, 0.95f);

        if (minModeToggleHoldSeconds < 0.05f)
        {
            minModeToggleHoldSeconds = 0.05f;
        }

        if (minApplyCandidateHoldSeconds < 0.05f)
        {
            minApplyCandidateHoldSeconds = 0.05f;
        }

        if (minScanHoldSeconds < 0.05f)
        {
            minScanHoldSeconds = 0.05f;
        }

        if (maxWorkspaceRotateDegreesPerSecond < 0f)
        {
            maxWorkspaceRotateDegreesPerSecond = 0f;
        }

        if (maxWorkspaceMoveUnitsPerSecond < 0f)
        {
            maxWorkspaceMoveUnitsPerSecond = 0f;
        }

        if (maxWorkspaceScalePerSecond < 0f)
        {
            maxWorkspaceScalePerSecond = 0f;
        }

        if (maxManualRotateDegreesPerSecond < 0f)
        {
            maxManualRotateDegreesPerSecond = 0f;
        }

        if (minManualXrRotateDegreesPerSecond < 0f)
        {
            minManualXrRotateDegreesPerSecond = 0f;
        }

        if (minManualXr4dRotateRadiansPerSecond < 0f)
        {
            minManualXr4dRotateRadiansPerSecond = 0f;
        }

        minManualXrInputDeadZone = Mathf.Clamp(minManualXrInputDeadZone, 0f, 0.95f);

        if (minManualXrFullStickBoost < 1f)
        {
            minManualXrFullStickBoost = 1f;
        }

        if (maxManualScrollScaleSpeed < 0f)
        {
            maxManualScrollScaleSpeed = 0f;
        }

        // Amplitude is limited to 0–1, while durations and intervals only need to be non-negative.
        maxVrHapticAmplitude = Mathf.Clamp01(maxVrHapticAmplitude);
        if (maxVrHapticDurationSeconds < 0f)
        {
            maxVrHapticDurationSeconds = 0f;
        }

        if (minVrHapticIntervalSeconds < 0f)
        {
            minVrHapticIntervalSeconds = 0f;
        }
    }
}
