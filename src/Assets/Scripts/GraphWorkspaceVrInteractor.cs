/*
 * Drives a graph workspace from XR controllers each frame: it reads buttons, triggers and
 * thumbsticks, then either transforms the workspace root or runs a function-picking loop. Update
 * first checks workspace, quick-menu, XR and photo-overlay state and refreshes the devices. It
 * then routes input by an interaction mode that a left-grip hold toggles, while a right-grip hold
 * toggles pinning the root in front of the camera. In Manipulate mode sticks rotate and move and
 * triggers scale; in FunctionEdit mode right primary/secondary step through a rebuilt candidate
 * list, and holds apply it or scan an image. Previous button states, hold start times and cooldown
 * deadlines persist in fields between frames.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

/// <summary>
/// VR manipulation layer for GraphWorkspaceController.
/// Uses XR controller sticks, triggers and buttons to rotate/move/scale the workspace root.
/// </summary>
public class GraphWorkspaceVrInteractor : MonoBehaviour
{
    [Header("References")]
    public GraphWorkspaceController workspaceController;
    /// <summary>
    /// Optional; when unset or not reporting active, the static runtime check in IsXrActive decides
    /// instead.
    /// </summary>
    public XRRuntimeBootstrap xrBootstrap;
    /// <summary>
    /// Null-conditional calls skip every pulse when no router is found.
    /// </summary>
    public VrHapticsRouter hapticsRouter;
    /// <summary>
    /// Supplies the right/up/forward axes for rotation, movement and pinning; Start and Update fall
    /// back to the workspace's camera, then Camera.main.
    /// </summary>
    public Camera referenceCamera;
    public GraphPhotoCaptureOverlay photoCaptureOverlay;
    /// <summary>
    /// When this controller can manipulate the current shape, stick and trigger input is left to it
    /// instead of moving the workspace.
    /// </summary>
    public ActiveShapeManualRotationController activeShapeManualRotationController;
    /// <summary>
    /// While any of its hands is grabbing, workspace transforms are suppressed.
    /// </summary>
    public ObjectManipulator objectManipulator;

    [Header("Behavior")]
    public bool requireWorkspaceActive = true;
    /// <summary>
    /// OnValidate keeps this at least 0.2 s, and EnsureDevices applies the same floor at runtime.
    /// </summary>
    public float deviceRefreshIntervalSeconds = 1.0f;
    /// <summary>
    /// Radial threshold on stick magnitude; values below it read as zero, values above pass through
    /// unscaled.
    /// </summary>
    public float inputDeadZone = 0.16f;
    public bool startPinnedToView = false;
    /// <summary>
    /// Without this, sticks and triggers are ignored while pinned, because the pinned pose would
    /// fight them.
    /// </summary>
    public bool allowManipulationWhilePinned = false;

    [Header("Pinned Workspace")]
    public float pinnedDistance = 2.15f;
    /// <summary>
    /// Only x (camera right) and y (camera up) are used; z is ignored because distance sets the
    /// forward offset.
    /// </summary>
    public Vector3 pinnedViewOffset = new Vector3(0f, -0.12f, 0f);
    /// <summary>
    /// Rate constant of the exponential follow in ApplyPinnedWorkspacePose; higher values converge
    /// faster.
    /// </summary>
    public float pinnedFollowSpeed = 8.0f;
    public bool keepPanelFacingCamera = true;
    /// <summary>
    /// When true, the facing rotation drops the vertical component so the panel turns only about
    /// world up.
    /// </summary>
    public bool pinYawOnly = true;

    [Header("Transform Controls")]
    public float rotateDegreesPerSecond = 120f;
    /// <summary>
    /// Multiplied by the camera-to-target distance, so far objects move faster in world units.
    /// </summary>
    public float moveUnitsPerSecond = 1.2f;
    /// <summary>
    /// Change in uniform scale per second at full trigger difference.
    /// </summary>
    public float scalePerSecond = 1.0f;
    /// <summary>
    /// The effective floor is at least 0.05 and the ceiling never drops below minScale.
    /// </summary>
    public float minScale = 0.2f;
    public float maxScale = 5f;

    [Header("Safe VR Edit Loop")]
    public float modeToggleHoldSeconds = 0.45f;
    public float applyCandidateHoldSeconds = 0.4f;
    public float scanHoldSeconds = 0.45f;
    /// <summary>
    /// Adds the grapher's current custom expression as a candidate when it is non-blank.
    /// </summary>
    public bool includeCurrentCustomExpressionCandidate = true;
    /// <summary>
    /// Serialized defaults; entries with blank expressions are skipped when building candidates,
    /// and blank labels get a numbered title.
    /// </summary>
    public VrQuickExpression[] quickExpressions = new[]
    {
        new VrQuickExpression { label = "Wave Mix", expression = "sin(x+0.7*t)+cos(y-0.4*t)" },
        new VrQuickExpression { label = "Saddle Damped", expression = "(x^2-y^2)*exp(-0.15*(x^2+y^2))" },
        new VrQuickExpression { label = "Radial Ripple", expression = "sin(3*sqrt(x^2+y^2)-t)/(sqrt(x^2+y^2)+0.2)" },
        new VrQuickExpression { label = "Gaussian Bell", expression = "exp(-(x^2+y^2))" }
    };

    [Header("Action Cooldowns")]
    public float functionSwitchCooldown = 0.28f;
    public float flowToggleCooldown = 0.35f;
    public float scanCooldown = 0.45f;

    /// <summary>
    /// Re-fetched by EnsureDevices; an invalid device reads as no input in every Read helper.
    /// </summary>
    private InputDevice leftController;
    private InputDevice rightController;
    /// <summary>
    /// Deadlines in unscaled time, so they keep counting while Time.timeScale is zero.
    /// </summary>
    private float nextDeviceRefreshAt;
    private float nextFunctionSwitchAt;
    private float nextFlowToggleAt;
    private float nextScanAt;

    /// <summary>
    /// Reset to Manipulate in Start; only ToggleInteractionMode changes it afterward.
    /// </summary>
    private VrInteractionMode interactionMode = VrInteractionMode.Manipulate;
    private bool pinToView;
    /// <summary>
    /// Consumed flags make a hold fire once until the button is released, then reset.
    /// </summary>
    private bool leftGripHoldConsumed;
    private bool rightGripHoldConsumed;
    /// <summary>
    /// -1 marks "not held"; otherwise it stores the unscaled time the press started.
    /// </summary>
    private float leftGripHeldAt = -1f;
    private float rightGripHeldAt = -1f;
    private float rightTriggerHeldAt = -1f;
    private float leftSecondaryHeldAt = -1f;

    private bool rightTriggerHoldConsumed;
    private bool leftSecondaryHoldConsumed;
    /// <summary>
    /// Last frame's button states, stored at the end of Update so press edges fire only on the
    /// frame a button goes down.
    /// </summary>
    private bool prevRightPrimary;
    private bool prevRightSecondary;
    private bool prevLeftPrimary;

    /// <summary>
    /// One selectable function: a built-in preset, a custom expression string, or the import flag,
    /// which ApplyCurrentFunctionCandidate checks first.
    /// </summary>
    private struct VrFunctionCandidate
    {
        public string label;
        /// <summary>
        /// When true, builtInType is applied and customExpression is left empty.
        /// </summary>
        public bool useBuiltInType;
        public GraphFunctionType builtInType;
        public string customExpression;
        public bool importLatestUpload;
    }

    private enum VrInteractionMode
    {
        Manipulate,
        FunctionEdit
    }

    [System.Serializable]
    public struct VrQuickExpression
    {
        public string label;
        public string expression;
    }

    /// <summary>
    /// Rebuilt from scratch on entering edit mode and before every step or apply, so it reflects
    /// the grapher's current custom expression.
    /// </summary>
    private readonly List<VrFunctionCandidate> functionCandidates = new List<VrFunctionCandidate>();
    /// <summary>
    /// Persists across rebuilds; if the list changes length the same number can point at a
    /// different entry, and out-of-range values reset to 0.
    /// </summary>
    private int functionCandidateIndex;

    /// <summary>
    /// Fills unset references from this object, then the scene, and prepares candidates so a
    /// preview works immediately.
    /// </summary>
    private void Start()
    {
        if (workspaceController == null)
        {
            workspaceController = GetComponent<GraphWorkspaceController>();
        }

        if (photoCaptureOverlay == null)
        {
            photoCaptureOverlay = GetComponent<GraphPhotoCaptureOverlay>();
        }

        // FindObjectOfType searches the whole scene, so these are found even when on other
        // objects.
        if (hapticsRouter == null)
        {
            hapticsRouter = FindObjectOfType<VrHapticsRouter>();
        }
        if (activeShapeManualRotationController == null)
        {
            activeShapeManualRotationController = FindObjectOfType<ActiveShapeManualRotationController>();
        }
        if (objectManipulator == null)
        {
            objectManipulator = FindObjectOfType<ObjectManipulator>();
        }

        // The workspace's own camera is preferred over Camera.main.
        if (referenceCamera == null && workspaceController != null)
        {
            referenceCamera = workspaceController.referenceCamera;
        }

        if (referenceCamera == null)
        {
            referenceCamera = Camera.main;
        }

        // Pinning starts from the inspector setting; a right-grip hold toggles it later.
        pinToView = startPinnedToView;
        interactionMode = VrInteractionMode.Manipulate;
        BuildFunctionCandidates();
    }

    /// <summary>
    /// Runs the per-frame input loop; every early return skips all input handling, including the
    /// previous-button bookkeeping at the end.
    /// </summary>
    private void Update()
    {
        if (workspaceController == null || workspaceController.workspaceRoot == null)
        {
            return;
        }

        // A static flag on the quick menu; while it is set, scene input belongs to the menu.
        if (VrQuickMenuController.BlocksSceneInteraction)
        {
            return;
        }

        if (requireWorkspaceActive && !workspaceController.IsActive)
        {
            return;
        }

        if (!IsXrActive())
        {
            return;
        }

        // Photo capture takes over the controls while its overlay is shown.
        if (photoCaptureOverlay != null && photoCaptureOverlay.IsOverlayActive)
        {
            return;
        }

        // Re-queries controllers on a timer, or every frame while either is invalid; one valid
        // controller is enough to continue.
        EnsureDevices();
        if (!leftController.isValid && !rightController.isValid)
        {
            return;
        }

        // The camera is resolved again each frame because it may not exist yet at Start.
        if (referenceCamera == null && workspaceController.referenceCamera != null)
        {
            referenceCamera = workspaceController.referenceCamera;
        }

        if (referenceCamera == null)
        {
            referenceCamera = Camera.main;
        }

        Transform target = workspaceController.workspaceRoot.transform;
        // Unscaled delta keeps movement, pinning and holds working when gameplay time is paused.
        float dt = Time.unscaledDeltaTime;

        bool leftPrimary = ReadButton(leftController, CommonUsages.primaryButton);
        bool leftSecondary = ReadButton(leftController, CommonUsages.secondaryButton);
        bool leftGrip = ReadButton(leftController, CommonUsages.gripButton);

        bool rightPrimary = ReadButton(rightController, CommonUsages.primaryButton);
        bool rightSecondary = ReadButton(rightController, CommonUsages.secondaryButton);
        bool rightGrip = ReadButton(rightController, CommonUsages.gripButton);

        float leftTrigger = ReadTrigger(leftController);
        float rightTrigger = ReadTrigger(rightController);

        // Both grips are checked every frame in either mode, so edit mode is exited with the same
        // left-grip hold that entered it.
        HandleHoldToggle(leftGrip, ref leftGripHeldAt, ref leftGripHoldConsumed, modeToggleHoldSeconds, ToggleInteractionMode);
        HandleHoldToggle(rightGrip, ref rightGripHeldAt, ref rightGripHoldConsumed, modeToggleHoldSeconds, TogglePinMode);

        // Pinning runs before manipulation, so with allowManipulationWhilePinned the stick changes
        // are applied on top of the followed pose.
        if (pinToView)
        {
            ApplyPinnedWorkspacePose(target, dt);
        }

        if (interactionMode == VrInteractionMode.Manipulate)
        {
            if (!pinToView || allowManipulationWhilePinned)
            {
                Vector2 rawLeftAxis = ReadPrimary2DAxis(leftController);
                Vector2 rawRightAxis = ReadPrimary2DAxis(rightController);
                Vector2 leftAxis = ApplyDeadZone(rawLeftAxis);
                Vector2 rightAxis = ApplyDeadZone(rawRightAxis);
                // Full right trigger alone gives +1, both triggers fully pressed cancel to 0; the
                // 0.05 band ignores resting trigger noise.
                float scaleInput = rightTrigger - leftTrigger;
                bool hasWorkspaceTransformInput = leftAxis.sqrMagnitude > 0f
                    || rightAxis.sqrMagnitude > 0f
                    || Mathf.Abs(scaleInput) > 0.05f;

                // Checked only when some input exists, so other grabbers take priority only while
                // the player is actually steering.
                if (!ShouldSuppressWorkspaceTransform(hasWorkspaceTransformInput))
                {
                    if (rightAxis.sqrMagnitude > 0f)
                    {
                        RotateTarget(target, rightAxis, dt);
                    }

                    if (leftAxis.sqrMagnitude > 0f)
                    {
                        MoveTarget(target, leftAxis, dt);
                    }

                    if (Mathf.Abs(scaleInput) > 0.05f)
                    {
                        // Right trigger grows, left trigger shrinks.
                        ScaleTarget(target, scaleInput, dt);
                    }
                }
            }

            // Left primary toggles flow on the press edge in both modes, rate-limited by its own
            // cooldown deadline.
            if (leftPrimary && !prevLeftPrimary && Time.unscaledTime >= nextFlowToggleAt)
            {
                workspaceController.ToggleFlow();
                // The message reads the animate flag after the toggle, so it reports the new
                // state.
                string state = workspaceController.grapher != null && workspaceController.grapher.animate ? "ON" : "OFF";
                GameEventBus.PublishMessage($"Function flow {state}");
                hapticsRouter?.PulseLeft(0.45f, 0.7f);
                nextFlowToggleAt = Time.unscaledTime + Mathf.Max(0.05f, flowToggleCooldown);
            }
        }
        else
        {
            // In edit mode the sticks and triggers do not transform the workspace; the right
            // trigger is reused as the apply hold.
            HandleFunctionEditLoop(rightPrimary, rightSecondary, leftPrimary, leftSecondary, rightTrigger);
        }

        // Must run after both branches so press edges compare against this frame on the next one.
        prevRightPrimary = rightPrimary;
        prevRightSecondary = rightSecondary;
        prevLeftPrimary = leftPrimary;
    }

    /// <summary>
    /// Returns true when stick or trigger input should go to a hand grab or shape rotation instead
    /// of the workspace root.
    /// </summary>
    private bool ShouldSuppressWorkspaceTransform(bool hasWorkspaceTransformInput)
    {
        if (!hasWorkspaceTransformInput)
        {
            return false;
        }

        if (objectManipulator != null && objectManipulator.IsAnyHandGrabbing)
        {
            return true;
        }

        return activeShapeManualRotationController != null
            && activeShapeManualRotationController.enableXrControllerManipulation
            && activeShapeManualRotationController.CanManipulateCurrentShape();
    }

    /// <summary>
    /// Prefers the bootstrap's own flag; otherwise uses the static heuristic, so a missing
    /// bootstrap does not block input.
    /// </summary>
    private bool IsXrActive()
    {
        if (xrBootstrap != null && xrBootstrap.IsXrActive)
        {
            return true;
        }

        return XRRuntimeBootstrap.IsRuntimeLikelyActive();
    }

    /// <summary>
    /// Avoids querying devices every frame once both controllers are valid.
    /// </summary>
    private void EnsureDevices()
    {
        // Skips the refresh only when the deadline is in the future and both controllers are
        // valid.
        if (Time.unscaledTime < nextDeviceRefreshAt && leftController.isValid && rightController.isValid)
        {
            return;
        }

        // Example: with interval 1.0 at time 10.0, the next refresh happens at 11.0 unless a
        // controller drops out first.
        nextDeviceRefreshAt = Time.unscaledTime + Mathf.Max(0.2f, deviceRefreshIntervalSeconds);
        leftController = XRRuntimeBootstrap.GetControllerDevice(XRNode.LeftHand);
        rightController = XRRuntimeBootstrap.GetControllerDevice(XRNode.RightHand);
    }

    /// <summary>
    /// Returns zero for a missing device or feature, so callers need no validity checks.
    /// </summary>
    private static Vector2 ReadPrimary2DAxis(InputDevice device)
    {
        if (!device.isValid)
        {
            return Vector2.zero;
        }

        if (!device.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 axis))
        {
            return Vector2.zero;
        }

        // The workspace loop uses the thumbstick with both axes inverted.
        return new Vector2(-axis.x, -axis.y);
    }

    /// <summary>
    /// Analog 0–1 trigger value; zero when unavailable.
    /// </summary>
    private static float ReadTrigger(InputDevice device)
    {
        if (!device.isValid)
        {
            return 0f;
        }

        if (!device.TryGetFeatureValue(CommonUsages.trigger, out float trigger))
        {
            return 0f;
        }

        return trigger;
    }

    private static bool ReadButton(InputDevice device, InputFeatureUsage<bool> usage)
    {
        if (!device.isValid)
        {
            return false;
        }

        // A failed feature read counts as not pressed.
        return device.TryGetFeatureValue(usage, out bool pressed) && pressed;
    }

    /// <summary>
    /// Example: with dead zone 0.16, (0.1, 0.1) has magnitude ≈0.14 and becomes zero, while (0.2,
    /// 0) passes unchanged.
    /// </summary>
    private Vector2 ApplyDeadZone(Vector2 value)
    {
        return value.magnitude < inputDeadZone ? Vector2.zero : value;
    }

    /// <summary>
    /// Yaw turns about world up and pitch about the camera's right axis, so pitch follows the
    /// viewer's orientation.
    /// </summary>
    private void RotateTarget(Transform target, Vector2 input, float dt)
    {
        float yaw = input.x * Mathf.Max(0f, rotateDegreesPerSecond) * dt;
        // The y axis is negated again here on top of the inversion in ReadPrimary2DAxis.
        float pitch = -input.y * Mathf.Max(0f, rotateDegreesPerSecond) * dt;

        // Without a camera, world right stands in as the pitch axis.
        Vector3 cameraRight = referenceCamera != null ? referenceCamera.transform.right : Vector3.right;

        target.Rotate(Vector3.up, yaw, Space.World);
        target.Rotate(cameraRight, pitch, Space.World);
    }

    /// <summary>
    /// Moves in the camera's screen plane, so pushing the stick moves the workspace along the
    /// view's right and up directions.
    /// </summary>
    private void MoveTarget(Transform target, Vector2 input, float dt)
    {
        Vector3 cameraRight = referenceCamera != null ? referenceCamera.transform.right : Vector3.right;
        Vector3 cameraUp = referenceCamera != null ? referenceCamera.transform.up : Vector3.up;

        // Distance is floored at 0.25 so movement never stalls near the camera; 5 is used when no
        // camera exists.
        float distance = referenceCamera != null
            ? Mathf.Max(0.25f, Vector3.Distance(referenceCamera.transform.position, target.position))
            : 5f;

        // Example: at 2 m distance, full stick, 1.2 units/s and dt 0.011, the step is about 0.026
        // m per frame.
        Vector3 delta = (cameraRight * input.x + cameraUp * input.y) * distance * Mathf.Max(0f, moveUnitsPerSecond) * dt;
        target.position += delta;
    }

    /// <summary>
    /// Reads only localScale.x and writes a uniform scale, so any non-uniform scale is flattened.
    /// </summary>
    private void ScaleTarget(Transform target, float scaleDelta, float dt)
    {
        // Example: scale 1.0, input +1, scalePerSecond 1 and dt 0.02 give 1.02 before clamping.
        float next = target.localScale.x + scaleDelta * Mathf.Max(0f, scalePerSecond) * dt;
        // Clamps to [max(0.05, minScale), max(minScale, maxScale)], so an inverted range still
        // yields a valid interval.
        next = Mathf.Clamp(next, Mathf.Max(0.05f, minScale), Mathf.Max(minScale, maxScale));
        target.localScale = Vector3.one * next;
    }

    /// <summary>
    /// Eases the root toward a point ahead of the camera and, optionally, turns it to face away
    /// from the camera.
    /// </summary>
    private void ApplyPinnedWorkspacePose(Transform target, float dt)
    {
        if (referenceCamera == null || target == null)
        {
            return;
        }

        Transform cam = referenceCamera.transform;
        // Forward distance plus right and up offsets, all in the camera's current axes.
        Vector3 desiredPosition = cam.position
            + cam.forward * Mathf.Max(0.25f, pinnedDistance)
            + cam.right * pinnedViewOffset.x
            + cam.up * pinnedViewOffset.y;

        // Exponential smoothing independent of frame rate: speed 8 at dt 1/90 gives followT ≈
        // 0.085 per frame.
        float followT = 1f - Mathf.Exp(-Mathf.Max(0.1f, pinnedFollowSpeed) * Mathf.Max(0f, dt));
        target.position = Vector3.Lerp(target.position, desiredPosition, followT);

        if (!keepPanelFacingCamera)
        {
            return;
        }

        // The vector runs from camera to panel, so the look rotation points the panel's forward
        // away from the viewer.
        Vector3 toCamera = target.position - cam.position;
        if (pinYawOnly)
        {
            // Zeroing y keeps the panel upright and turns it only about the vertical axis.
            toCamera.y = 0f;
        }

        // Guards LookRotation against a near-zero vector when the panel sits at the camera or
        // directly above or below it with yaw-only on.
        if (toCamera.sqrMagnitude < 1e-5f)
        {
            return;
        }

        // The rotation uses the same followT as position so both settle together.
        Quaternion desired = Quaternion.LookRotation(toCamera.normalized, Vector3.up);
        target.rotation = Quaternion.Slerp(target.rotation, desired, followT);
    }

    /// <summary>
    /// Runs edit-mode controls: press edges step candidates or toggle flow, and trigger or
    /// secondary holds apply or scan.
    /// </summary>
    private void HandleFunctionEditLoop(
        bool rightPrimary,
        bool rightSecondary,
        bool leftPrimary,
        bool leftSecondary,
        float rightTrigger)
    {
        if (workspaceController == null || workspaceController.grapher == null)
        {
            return;
        }

        // Next and previous share one cooldown deadline, so pressing both quickly still steps only
        // once per cooldown.
        if (rightPrimary && !prevRightPrimary && Time.unscaledTime >= nextFunctionSwitchAt)
        {
            StepFunctionCandidate(1);
            nextFunctionSwitchAt = Time.unscaledTime + Mathf.Max(0.05f, functionSwitchCooldown);
        }

        if (rightSecondary && !prevRightSecondary && Time.unscaledTime >= nextFunctionSwitchAt)
        {
            StepFunctionCandidate(-1);
            nextFunctionSwitchAt = Time.unscaledTime + Mathf.Max(0.05f, functionSwitchCooldown);
        }

        // Same flow toggle as in Manipulate mode, kept here so flow stays available while editing.
        if (leftPrimary && !prevLeftPrimary && Time.unscaledTime >= nextFlowToggleAt)
        {
            workspaceController.ToggleFlow();
            string state = workspaceController.grapher.animate ? "ON" : "OFF";
            GameEventBus.PublishMessage($"Function flow {state}");
            hapticsRouter?.PulseLeft(0.45f, 0.7f);
            nextFlowToggleAt = Time.unscaledTime + Mathf.Max(0.05f, flowToggleCooldown);
        }

        // Deliberate hold to apply avoids accidental function switching from normal trigger usage.
        if (rightTrigger > 0.75f)
        {
            // The first frame above 0.75 only records the start time; the apply fires on a later
            // frame once the hold has lasted long enough.
            if (rightTriggerHeldAt < 0f)
            {
                rightTriggerHeldAt = Time.unscaledTime;
                rightTriggerHoldConsumed = false;
            }
            else if (!rightTriggerHoldConsumed && Time.unscaledTime - rightTriggerHeldAt >= Mathf.Max(0.05f, applyCandidateHoldSeconds))
            {
                // The consumed flag stops repeat applies until the trigger drops to 0.75 or below.
                ApplyCurrentFunctionCandidate();
                rightTriggerHoldConsumed = true;
            }
        }
        else
        {
            // Any dip to 0.75 or below restarts the hold timer.
            rightTriggerHeldAt = -1f;
            rightTriggerHoldConsumed = false;
        }

        // Deliberate hold of left secondary scans the latest equation image.
        if (leftSecondary)
        {
            // The scan also needs the scan cooldown to have passed; if it has not, the hold keeps
            // waiting and fires once it has, as long as the button stays down.
            if (leftSecondaryHeldAt < 0f)
            {
                leftSecondaryHeldAt = Time.unscaledTime;
                leftSecondaryHoldConsumed = false;
            }
            else if (!leftSecondaryHoldConsumed
                     && Time.unscaledTime - leftSecondaryHeldAt >= Mathf.Max(0.05f, scanHoldSeconds)
                     && Time.unscaledTime >= nextScanAt)
            {
                // This is the only path in this component that starts an image scan.
                workspaceController.ScanLatestEquationImage();
                leftSecondaryHoldConsumed = true;
                hapticsRouter?.PulseLeft(0.75f, 1.0f);
                nextScanAt = Time.unscaledTime + Mathf.Max(0.05f, scanCooldown);
            }
        }
        else
        {
            // Releasing resets the timer so the next hold starts fresh.
            leftSecondaryHeldAt = -1f;
            leftSecondaryHoldConsumed = false;
        }
    }

    /// <summary>
    /// Flips the mode; entering FunctionEdit rebuilds candidates and announces the current one.
    /// </summary>
    private void ToggleInteractionMode()
    {
        interactionMode = interactionMode == VrInteractionMode.Manipulate
            ? VrInteractionMode.FunctionEdit
            : VrInteractionMode.Manipulate;

        if (interactionMode == VrInteractionMode.FunctionEdit)
        {
            BuildFunctionCandidates();
            GameEventBus.PublishMessage("VR mode: Function Edit. Right A/B browse, hold right trigger apply, hold left secondary scan, hold left grip to exit.");
            PreviewCurrentFunctionCandidate();
            hapticsRouter?.PulseLeft(0.7f, 0.9f);
        }
        else
        {
            GameEventBus.PublishMessage("VR mode: Manipulate. Sticks rotate/move, triggers scale, hold left grip for edit mode.");
            hapticsRouter?.PulseLeft(0.55f, 0.75f);
        }
    }

    /// <summary>
    /// Flips pinning only; manipulation rules for the pinned state are applied in Update.
    /// </summary>
    private void TogglePinMode()
    {
        pinToView = !pinToView;
        GameEventBus.PublishMessage(pinToView
            ? "VR workspace pin ON (follows headset view)."
            : "VR workspace pin OFF (free world placement).");
        hapticsRouter?.PulseRight(0.65f, 0.85f);
    }

    /// <summary>
    /// Order is five presets, the optional current custom expression, the non-blank quick
    /// expressions, then the import entry, so the list always has at least six items.
    /// </summary>
    private void BuildFunctionCandidates()
    {
        functionCandidates.Clear();

        AddBuiltInCandidate(GraphFunctionType.SineCosine, "Preset: SineCosine");
        AddBuiltInCandidate(GraphFunctionType.Gaussian, "Preset: Gaussian");
        AddBuiltInCandidate(GraphFunctionType.Saddle, "Preset: Saddle");
        AddBuiltInCandidate(GraphFunctionType.Ripple, "Preset: Ripple");
        AddBuiltInCandidate(GraphFunctionType.MexicanHat, "Preset: MexicanHat");

        // Both the controller and its grapher must exist to read the custom expression.
        if (includeCurrentCustomExpressionCandidate && workspaceController != null && workspaceController.grapher != null)
        {
            string custom = workspaceController.grapher.customExpression;
            if (!string.IsNullOrWhiteSpace(custom))
            {
                // The trimmed text is both the stored expression and the shortened label.
                string normalizedCustom = custom.Trim();
                functionCandidates.Add(new VrFunctionCandidate
                {
                    label = $"Current Custom: {Shorten(normalizedCustom, 36)}",
                    useBuiltInType = false,
                    customExpression = normalizedCustom,
                    importLatestUpload = false
                });
            }
        }

        if (quickExpressions != null)
        {
            for (int i = 0; i < quickExpressions.Length; i++)
            {
                // A blank expression skips the entry without changing the numbering of later
                // default titles, which use i + 1.
                var item = quickExpressions[i];
                if (string.IsNullOrWhiteSpace(item.expression))
                {
                    continue;
                }

                // Example: a blank label at index 2 becomes "Quick Expr 3".
                string title = string.IsNullOrWhiteSpace(item.label) ? $"Quick Expr {i + 1}" : item.label.Trim();
                functionCandidates.Add(new VrFunctionCandidate
                {
                    label = $"{title}: {Shorten(item.expression, 32)}",
                    useBuiltInType = false,
                    customExpression = item.expression.Trim(),
                    importLatestUpload = false
                });
            }
        }

        // Always appended last; its empty expression is never applied because the import flag is
        // checked first.
        functionCandidates.Add(new VrFunctionCandidate
        {
            label = "Import Latest Uploaded Function",
            useBuiltInType = false,
            customExpression = string.Empty,
            importLatestUpload = true
        });

        // Keeps the saved index valid after the list changes length.
        if (functionCandidateIndex < 0 || functionCandidateIndex >= functionCandidates.Count)
        {
            functionCandidateIndex = 0;
        }
    }

    /// <summary>
    /// Appends a preset entry that applies its enum value directly.
    /// </summary>
    private void AddBuiltInCandidate(GraphFunctionType type, string label)
    {
        functionCandidates.Add(new VrFunctionCandidate
        {
            label = label,
            useBuiltInType = true,
            builtInType = type,
            customExpression = string.Empty,
            importLatestUpload = false
        });
    }

    /// <summary>
    /// Rebuilds, then moves the index with wraparound in either direction and announces the result.
    /// </summary>
    private void StepFunctionCandidate(int delta)
    {
        BuildFunctionCandidates();
        if (functionCandidates.Count == 0)
        {
            return;
        }

        // In C#, % keeps the sign of the dividend: from index 0 with delta -1 and 11 items, the
        // remainder is -1, and adding the count gives 10, the last entry.
        functionCandidateIndex = (functionCandidateIndex + delta) % functionCandidates.Count;
        if (functionCandidateIndex < 0)
        {
            functionCandidateIndex += functionCandidates.Count;
        }

        PreviewCurrentFunctionCandidate();
        hapticsRouter?.PulseRight(0.35f, 0.55f);
    }

    /// <summary>
    /// Announces the entry as a 1-based position over the total count.
    /// </summary>
    private void PreviewCurrentFunctionCandidate()
    {
        if (functionCandidates.Count == 0)
        {
            GameEventBus.PublishMessage("VR edit: no function candidates available.");
            return;
        }

        VrFunctionCandidate candidate = functionCandidates[functionCandidateIndex];
        GameEventBus.PublishMessage($"VR edit candidate {functionCandidateIndex + 1}/{functionCandidates.Count}: {candidate.label}");
    }

    /// <summary>
    /// Rebuilds so the applied entry matches the current custom expression, then dispatches on the
    /// candidate kind.
    /// </summary>
    private void ApplyCurrentFunctionCandidate()
    {
        BuildFunctionCandidates();
        if (functionCandidates.Count == 0)
        {
            GameEventBus.PublishMessage("VR edit apply failed: no candidate available.");
            return;
        }

        VrFunctionCandidate candidate = functionCandidates[functionCandidateIndex];
        // The import is checked before the preset flag, so an import entry never falls through to
        // the other branches.
        if (candidate.importLatestUpload)
        {
            workspaceController.ImportLatestFunctionUpload();
            GameEventBus.PublishMessage("VR edit applied: imported latest uploaded function.");
            hapticsRouter?.PulseBoth(0.8f, 1.1f);
            return;
        }

        if (candidate.useBuiltInType)
        {
            workspaceController.SetFunction(candidate.builtInType);
            GameEventBus.PublishMessage($"VR edit applied: {candidate.builtInType}");
        }
        else
        {
            // A custom entry with blank text is rejected with a message and no haptic pulse.
            if (string.IsNullOrWhiteSpace(candidate.customExpression))
            {
                GameEventBus.PublishMessage("VR edit apply failed: candidate expression is empty.");
                return;
            }

            workspaceController.ApplyCustomFunctionExpression(candidate.customExpression);
            GameEventBus.PublishMessage("VR edit applied: " + candidate.label);
        }
        hapticsRouter?.PulseBoth(0.8f, 1.1f);
    }

    /// <summary>
    /// Cuts a label to at most maxChars characters, using three of them for "..." when there is
    /// room.
    /// </summary>
    private static string Shorten(string value, int maxChars)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxChars)
        {
            return value;
        }

        // Example: "abcdef" with maxChars 5 gives "ab..."; with maxChars 3 it gives "abc" with no
        // ellipsis.
        if (maxChars <= 3)
        {
            return value.Substring(0, Mathf.Max(0, maxChars));
        }

        return value.Substring(0, maxChars - 3) + "...";
    }

    /// <summary>
    /// Shared hold detector: the first held frame stores the time, and the callback fires once when
    /// elapsed time reaches max(0.05, holdSeconds).
    /// </summary>
    private void HandleHoldToggle(bool isHeld, ref float heldAt, ref bool consumed, float holdSeconds, System.Action onHeld)
    {
        if (!isHeld)
        {
            heldAt = -1f;
            consumed = false;
            return;
        }

        // Example: pressed at 10.00 with a 0.45 s hold, this fires on the first frame at or after
        // 10.45, then not again until release.
        if (heldAt < 0f)
        {
            heldAt = Time.unscaledTime;
            consumed = false;
            return;
        }

        // After firing, a held button does nothing until it is released, which clears both fields.
        if (consumed)
        {
            return;
        }

        if (Time.unscaledTime - heldAt >= Mathf.Max(0.05f, holdSeconds))
        {
            consumed = true;
            onHeld?.Invoke();
        }
    }

    /// <summary>
    /// Editor-time clamps that keep inspector values in the ranges the runtime code already
    /// enforces with Mathf.Max.
    /// </summary>
    private void OnValidate()
    {
        if (deviceRefreshIntervalSeconds < 0.2f)
        {
            deviceRefreshIntervalSeconds = 0.2f;
        }

        inputDeadZone = Mathf.Clamp(inputDeadZone, 0f, 0.95f);
        if (rotateDegreesPerSecond < 0f)
        {
            rotateDegreesPerSecond = 0f;
        }

        if (moveUnitsPerSecond < 0f)
        {
            moveUnitsPerSecond = 0f;
        }

        if (scalePerSecond < 0f)
        {
            scalePerSecond = 0f;
        }

        if (minScale < 0.05f)
        {
            minScale = 0.05f;
        }

        if (maxScale < minScale)
        {
            maxScale = minScale;
        }

        if (pinnedDistance < 0.25f)
        {
            pinnedDistance = 0.25f;
        }

        if (pinnedFollowSpeed < 0.1f)
        {
            pinnedFollowSpeed = 0.1f;
        }

        if (modeToggleHoldSeconds < 0.05f)
        {
            modeToggleHoldSeconds = 0.05f;
        }

        if (applyCandidateHoldSeconds < 0.05f)
        {
            applyCandidateHoldSeconds = 0.05f;
        }

        if (scanHoldSeconds < 0.05f)
        {
            scanHoldSeconds = 0.05f;
        }

        if (functionSwitchCooldown < 0f)
        {
            functionSwitchCooldown = 0f;
        }

        if (flowToggleCooldown < 0f)
        {
            flowToggleCooldown = 0f;
        }

        if (scanCooldown < 0f)
        {
            scanCooldown = 0f;
        }
    }
}
