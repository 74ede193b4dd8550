/*
 * Reads controller input every frame and turns it into changes on the GeometryManager's current
 * shape: world-space 3D rotation, 4D rotation through a Rotatable4DController under the shape,
 * optional level translation, and uniform scaling through GeometryManager. Update resolves
 * references first and, while there is no interactable current shape or the quick menu blocks the
 * scene, ends any manual session and stops. XR and generic gamepad input then each report whether
 * they changed anything. A frame with a change marks the shape as manually controlled and stops or
 * pauses its auto-rotation, while a frame without one ends the session and lifts that pause. Stick
 * engagement and click edges persist in fields between frames.
 */
using UnityEngine;
using UnityEngine.XR;

/// <summary>
/// Turns, folds and sizes the current shape by hand: with XR controllers one thumbstick rotates it in 3D,
/// the other folds it through 4D planes, the grips scale it (left smaller, right larger); a generic gamepad's
/// stick rotates it in 3D and its shoulder buttons scale it.
/// </summary>
public class ActiveShapeManualRotationController : MonoBehaviour
{
    /// <summary>
    /// A single axis reading at or above this gets xrFullStickBoost in ShapeAxis.
    /// </summary>
    private const float FullStickThreshold = 0.95f;
    private const float GripDeadZone = 0.1f;
    /// <summary>
    /// Trigger pull on the rotate-stick controller that switches that stick from rotating to
    /// translating, honored only while lockXrTranslationUnlessGrabbed is off.
    /// </summary>
    private const float TranslateTriggerThreshold = 0.55f;
    private const float XrTranslateUnitsPerSecond = 0.8f;

    /// <summary>
    /// Horizontal/vertical axis pairs the rotate stick steps through on click; the default Y/X is
    /// the first row, so one click moves to Y/Z.
    /// </summary>
    private static readonly SpatialRotationAxis[,] RotatePairs =
    {
        { SpatialRotationAxis.Y, SpatialRotationAxis.X },
        { SpatialRotationAxis.Y, SpatialRotationAxis.Z },
        { SpatialRotationAxis.Z, SpatialRotationAxis.X }
    };

    /// <summary>
    /// Horizontal/vertical 4D plane pairs for the fold stick; the defaults XW/YW are the first row.
    /// </summary>
    private static readonly RotationPlane4D[,] FoldPairs =
    {
        { RotationPlane4D.XW, RotationPlane4D.YW },
        { RotationPlane4D.YW, RotationPlane4D.ZW },
        { RotationPlane4D.XW, RotationPlane4D.ZW }
    };

    [Header("References")]
    public GeometryManager geometryManager;
    public XRRuntimeBootstrap xrBootstrap;
    public ObjectManipulator objectManipulator;
    public Camera referenceCamera;

    [Header("Gamepad")]
    public float rotateDegreesPerSecond = 120f;
    public float scrollScaleSpeed = 0.9f;
    public bool allowGenericGamepadWhenXrActive;

    [Header("XR Controllers")]
    public bool enableXrControllerManipulation = true;
    /// <summary>
    /// True puts 3D rotation on the left stick and folding on the right; false reverses them. Grip
    /// scaling keeps right enlarging and left shrinking either way.
    /// </summary>
    public bool swapXrStickFunctions = true;
    public bool lockXrTranslationUnlessGrabbed = true;
    public float xrRotateDegreesPerSecond = 150f;
    public float xr4dRotateRadiansPerSecond = 2f;
    public SpatialRotationAxis xr3dRotateHorizontalAxis = SpatialRotationAxis.Y;
    public SpatialRotationAxis xr3dRotateVerticalAxis = SpatialRotationAxis.X;
    public bool allowRotateStickClickToCycle3dPair = true;
    public bool useRightStickHorizontalFor4dRotation = true;
    public bool useRightStickVerticalFor4dRotation = true;
    public bool useRightStickHorizontalForYawRotation = true;
    public RotationPlane4D xrRightStickHorizontalPlane = RotationPlane4D.XW;
    public RotationPlane4D xrRightStickVerticalPlane = RotationPlane4D.YW;
    public bool allowRightThumbstickClickToCycle4dFoldPair = true;
    public bool enableXrGripScaling = true;

    [Header("XR Stick Response")]
    public float xrInputDeadZone = 0.15f;
    /// <summary>
    /// A resting stick must exceed the activation radius to engage and then stays engaged until it
    /// drops below the smaller release radius, so a stick hovering near one edge does not flicker
    /// on and off.
    /// </summary>
    public float xrInputActivationDeadZone = 0.25f;
    public float xrInputReleaseDeadZone = 0.18f;
    /// <summary>
    /// Exponent applied after the dead zone; values above 1 give finer control near the center, and
    /// ShapeAxis never uses less than 0.1.
    /// </summary>
    public float xrInputResponseExponent = 1.4f;
    public float xrFullStickBoost = 1.25f;

    [Header("Auto Rotate")]
    public bool stopAutoRotateOnManualInput = true;
    /// <summary>
    /// When set, ending input forgets the paused shape without resuming it, leaving its
    /// auto-rotation paused.
    /// </summary>
    public bool holdAutoRotatePauseUntilTriggerGrab;

    /// <summary>
    /// Engaged state per stick, carried between frames for the hysteresis in ReadStick.
    /// </summary>
    private bool rotateStickEngaged;
    private bool foldStickEngaged;
    /// <summary>
    /// Previous-frame click state, so a held stick click cycles a pair only once.
    /// </summary>
    private bool rotateClickHeld;
    private bool foldClickHeld;
    /// <summary>
    /// True while consecutive frames carry manual input; auto-rotation is stopped only on the first
    /// such frame.
    /// </summary>
    private bool manualInputActive;
    /// <summary>
    /// Shape whose auto-rotation this component paused, so the pause can be lifted when input ends
    /// or the current shape changes.
    /// </summary>
    private GameObject pausedShape;

    private void Update()
    {
        EnsureReferences();
        // Ending input here too releases a pause taken earlier instead of leaving it in place once
        // the shape is gone or blocked.
        if (!CanManipulateCurrentShape())
        {
            EndManualInput();
            return;
        }

        GameObject shape = geometryManager.GetCurrentShape();
        // Unscaled time keeps manual control moving when Time.timeScale is zero or reduced.
        float dt = Time.unscaledDeltaTime;
        bool xrActive = IsXrActive();
        bool manual = false;
        if (xrActive && enableXrControllerManipulation)
        {
            manual |= ApplyXrInput(shape, dt);
        }

        // The gamepad path runs whenever XR is inactive, even with XR manipulation disabled, and
        // alongside XR only when explicitly allowed.
        if (!xrActive || allowGenericGamepadWhenXrActive)
        {
            manual |= ApplyGamepadInput(shape, dt);
        }

        if (manual)
        {
            NoteManualInput(shape);
        }
        else
        {
            EndManualInput();
        }
    }

    public bool CanManipulateCurrentShape()
    {
        // All four conditions must hold, so an open quick menu disables every manual path.
        return geometryManager != null &&
               geometryManager.GetCurrentShape() != null &&
               !VrQuickMenuController.BlocksSceneInteraction &&
               geometryManager.IsShapeInteractable(geometryManager.GetCurrentShape());
    }

    /// <summary>
    /// Steps the 4D fold stick to the next plane pair: X/Y, Y/Z, X/Z (folds through XW, YW, ZW).
    /// </summary>
    public void CycleRightStick4dPlane(int delta)
    {
        // FindPair returns -1 for a pair not in the table, so a step of +1 lands on the first row;
        // Wrap keeps negative steps in range, so -1 from the first row lands on the last.
        int next = Wrap(FindPair(FoldPairs, xrRightStickHorizontalPlane, xrRightStickVerticalPlane) + delta, FoldPairs.GetLength(0));
        xrRightStickHorizontalPlane = FoldPairs[next, 0];
        xrRightStickVerticalPlane = FoldPairs[next, 1];
        GameEventBus.PublishMessage("4D fold pair: " + DescribeFoldAxis(xrRightStickHorizontalPlane) + "/" + DescribeFoldAxis(xrRightStickVerticalPlane));
    }

    public string Get3dRotatePairSummary()
    {
        return DescribeSpatialAxis(xr3dRotateHorizontalAxis) + "/" + DescribeSpatialAxis(xr3dRotateVerticalAxis);
    }

    /// <summary>
    /// The 3D axis a W-plane folds (XW folds X); planes without W keep their own name.
    /// </summary>
    public static string DescribeFoldAxis(RotationPlane4D plane)
    {
        switch (plane)
        {
            case RotationPlane4D.XW:
                return "X";
            case RotationPlane4D.YW:
                return "Y";
            case RotationPlane4D.ZW:
                return "Z";
            default:
                return plane.ToString();
        }
    }

    public static string DescribeSpatialAxis(SpatialRotationAxis axis)
    {
        return axis.ToString();
    }

    private bool ApplyXrInput(GameObject shape, float dt)
    {
        InputDevice left = XRRuntimeBootstrap.GetControllerDevice(XRNode.LeftHand);
        InputDevice right = XRRuntimeBootstrap.GetControllerDevice(XRNode.RightHand);
        // Stick roles follow swapXrStickFunctions, while grips are read from left and right
        // directly below.
        InputDevice rotateDevice = swapXrStickFunctions ? left : right;
        InputDevice foldDevice = swapXrStickFunctions ? right : left;
        // Both sticks are read every frame even when a result goes unused, keeping the engaged
        // state current.
        Vector2 rotateStick = ReadStick(rotateDevice, ref rotateStickEngaged);
        Vector2 foldStick = ReadStick(foldDevice, ref foldStickEngaged);

        // The click edge is consumed even when cycling is disabled, so enabling it later does not
        // fire for a click already held.
        if (ReadClickDown(rotateDevice, ref rotateClickHeld) && allowRotateStickClickToCycle3dPair)
        {
            Cycle3dRotatePair();
        }

        if (ReadClickDown(foldDevice, ref foldClickHeld) && allowRightThumbstickClickToCycle4dFoldPair)
        {
            CycleRightStick4dPlane(1);
        }

        bool manual = false;
        // 4D rotation runs before the grab check, so folding continues while a hand holds the
        // shape.
        Rotatable4DController rotator = shape.GetComponentInChildren<Rotatable4DController>();
        if (rotator != null)
        {
            if (useRightStickVerticalFor4dRotation)
            {
                // Example: a fully pushed fold stick shapes to 1.25; at 2 rad/s and dt 0.02 that
                // turns 0.05 rad in the vertical plane.
                manual |= Rotate4d(rotator, xrRightStickVerticalPlane, foldStick.y * xr4dRotateRadiansPerSecond * dt);
            }

            if (useRightStickHorizontalFor4dRotation)
            {
                manual |= Rotate4d(rotator, xrRightStickHorizontalPlane, foldStick.x * xr4dRotateRadiansPerSecond * dt);
            }
        }

        // A grab moves the shape itself; sticks and grips leave its transform alone meanwhile.
        if (objectManipulator != null && objectManipulator.IsAnyHandGrabbing)
        {
            return manual;
        }

        // The fold stick's horizontal axis yaws about world up only when it is not already driving
        // a 4D plane.
        if (!useRightStickHorizontalFor4dRotation && useRightStickHorizontalForYawRotation)
        {
            manual |= Rotate3d(shape, SpatialRotationAxis.Y, -foldStick.x * xrRotateDegreesPerSecond * dt);
        }

        // With translation locked, which is the default, the trigger is ignored and the rotate
        // stick always rotates.
        if (!lockXrTranslationUnlessGrabbed && ReadAxis(rotateDevice, CommonUsages.trigger) >= TranslateTriggerThreshold)
        {
            manual |= Translate(shape, rotateStick * (XrTranslateUnitsPerSecond * dt));
        }
        else
        {
            // Horizontal input is negated, so pushing right gives a negative angle about the
            // chosen axis; vertical input is used as read.
            manual |= Rotate3d(shape, xr3dRotateHorizontalAxis, -rotateStick.x * xrRotateDegreesPerSecond * dt);
            manual |= Rotate3d(shape, xr3dRotateVerticalAxis, rotateStick.y * xrRotateDegreesPerSecond * dt);
        }

        if (enableXrGripScaling)
        {
            // Right grip enlarges and left shrinks, and equal grips cancel. Example: right 1, left
            // 0, speed 0.9 and dt 0.02 multiply the scale by 1.018.
            float grip = ReadGrip(right) - ReadGrip(left);
            manual |= Scale(grip * scrollScaleSpeed * dt);
        }

        return manual;
    }

    private bool ApplyGamepadInput(GameObject shape, float dt)
    {
        if (!IsGamepadConnected())
        {
            return false;
        }

        // Legacy input axes, so any device mapped to Horizontal/Vertical in the input settings
        // drives this rotation.
        float horizontal = Input.GetAxis("Horizontal");
        float vertical = Input.GetAxis("Vertical");
        bool manual = Rotate3d(shape, xr3dRotateHorizontalAxis, -horizontal * rotateDegreesPerSecond * dt);
        manual |= Rotate3d(shape, xr3dRotateVerticalAxis, vertical * rotateDegreesPerSecond * dt);
        // Button 5 grows and button 4 shrinks; both pressed give zero.
        float scale = (GenericGamepadInput.ReadKey(KeyCode.JoystickButton5) ? 1f : 0f) -
                      (GenericGamepadInput.ReadKey(KeyCode.JoystickButton4) ? 1f : 0f);
        manual |= Scale(scale * scrollScaleSpeed * dt);
        return manual;
    }

    private Vector2 ReadStick(InputDevice device, ref bool engaged)
    {
        // A controller that reports no stick disengages and contributes nothing.
        if (!device.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 raw))
        {
            engaged = false;
            return Vector2.zero;
        }

        // Engagement uses the whole stick vector's length, but shaping works per axis, so a
        // diagonal push can engage while one axis stays inside the per-axis dead zone.
        engaged = raw.magnitude >= (engaged ? xrInputReleaseDeadZone : xrInputActivationDeadZone);
        return engaged ? new Vector2(ShapeAxis(raw.x), ShapeAxis(raw.y)) : Vector2.zero;
    }

    private float ShapeAxis(float value)
    {
        float magnitude = Mathf.Abs(value);
        float deadZone = Mathf.Clamp(xrInputDeadZone, 0f, 0.95f);
        if (magnitude <= deadZone)
        {
            return 0f;
        }

        // Remaps the part outside the dead zone to 0..1 and raises it to the exponent. Example
        // with defaults 0.15 and 1.4: a reading of 0.575 becomes 0.425 / 0.85 = 0.5, then 0.5^1.4
        // ≈ 0.38.
        float shaped = Mathf.Pow(Mathf.Clamp01((magnitude - deadZone) / (1f - deadZone)), Mathf.Max(0.1f, xrInputResponseExponent));
        if (magnitude >= FullStickThreshold)
        {
            // A full reading of 1.0 shapes to 1.0 and leaves as 1.25 with the default boost, so
            // full deflection runs faster than the nominal rate.
            shaped *= Mathf.Max(1f, xrFullStickBoost);
        }

        // The sign is restored after shaping so both directions follow the same curve.
        return Mathf.Sign(value) * shaped;
    }

    private static bool ReadClickDown(InputDevice device, ref bool held)
    {
        bool pressed = device.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out bool click) && click;
        // True only on the frame the click goes from released to pressed.
        bool down = pressed && !held;
        held = pressed;
        return down;
    }

    private static float ReadAxis(InputDevice device, InputFeatureUsage<float> usage)
    {
        return device.TryGetFeatureValue(usage, out float value) ? value : 0f;
    }

    private static float ReadGrip(InputDevice device)
    {
        float grip = ReadAxis(device, CommonUsages.grip);
        // Grip values at or below 0.1 count as zero, so a lightly resting finger does not scale
        // the shape.
        return grip > GripDeadZone ? grip : 0f;
    }

    private bool Rotate3d(GameObject shape, SpatialRotationAxis axis, float degrees)
    {
        if (Mathf.Abs(degrees) < 0.0001f)
        {
            return false;
        }

        Transform view = referenceCamera != null ? referenceCamera.transform : null;
        // Y always means world up; X and Z follow the camera's right and forward, including its
        // pitch, and fall back to world axes without a camera.
        Vector3 worldAxis = axis == SpatialRotationAxis.Y
            ? Vector3.up
            : axis == SpatialRotationAxis.X
                ? (view != null ? view.right : Vector3.right)
                : (view != null ? view.forward : Vector3.forward);
        // Rotating about an axis through the shape's pivot in world space makes the result
        // independent of the shape's current orientation.
        shape.transform.Rotate(worldAxis, degrees, Space.World);
        return true;
    }

    private static bool Rotate4d(Rotatable4DController rotator, RotationPlane4D plane, float radians)
    {
        if (Mathf.Abs(radians) < 0.00001f)
        {
            return false;
        }

        // Sets the rotator's plane from the axis pair and then applies the increment in that
        // plane.
        Vector2Int axes = RotationPlaneInput.ToAxes(plane);
        rotator.SetRotationPlane(axes.x, axes.y);
        rotator.ApplyRotation(axes, radians);
        return true;
    }

    private bool Translate(GameObject shape, Vector2 move)
    {
        if (move.sqrMagnitude < 0.0000001f)
        {
            return false;
        }

        Transform view = referenceCamera != null ? referenceCamera.transform : null;
        // Camera right and forward are flattened onto the horizontal plane and normalized, so
        // stick movement stays level whatever the camera's pitch.
        Vector3 lateral = Vector3.ProjectOnPlane(view != null ? view.right : Vector3.right, Vector3.up).normalized;
        Vector3 depth = Vector3.ProjectOnPlane(view != null ? view.forward : Vector3.forward, Vector3.up).normalized;
        shape.transform.position += lateral * move.x + depth * move.y;
        return true;
    }

    private bool Scale(float amount)
    {
        if (Mathf.Abs(amount) < 0.0001f)
        {
            return false;
        }

        // Multiplicative step from the selected scale, clamped to 0.1..10; input at a limit still
        // returns true and keeps counting as manual input.
        geometryManager.SetShapeScale(Mathf.Clamp(geometryManager.GetSelectedShapeScale() * (1f + amount), 0.1f, 10f));
        return true;
    }

    private void Cycle3dRotatePair()
    {
        int next = Wrap(FindPair(RotatePairs, xr3dRotateHorizontalAxis, xr3dRotateVerticalAxis) + 1, RotatePairs.GetLength(0));
        xr3dRotateHorizontalAxis = RotatePairs[next, 0];
        xr3dRotateVerticalAxis = RotatePairs[next, 1];
        GameEventBus.PublishMessage("3D rotate pair: " + Get3dRotatePairSummary());
    }

    private static int FindPair<T>(T[,] pairs, T first, T second)
    {
        for (int i = 0; i < pairs.GetLength(0); i++)
        {
            // Static object.Equals needs no equality constraint on T, and enum values compare by
            // value.
            if (Equals(pairs[i, 0], first) && Equals(pairs[i, 1], second))
            {
                return i;
            }
        }

        return -1;
    }

    private static int Wrap(int index, int count)
    {
        // Adding count before the second modulo makes negative indices wrap: Wrap(-1, 3) = ((-1 %
        // 3) + 3) % 3 = 2.
        return ((index % count) + count) % count;
    }

    private void NoteManualInput(GameObject shape)
    {
        // Refreshed on every manual frame, not only the first.
        geometryManager.MarkAutomationMotionManuallyControlled(shape, 0.9f);
        if (stopAutoRotateOnManualInput)
        {
            // Stopping happens once per continuous session; later frames only refresh the
            // manual-control mark.
            if (!manualInputActive)
            {
                geometryManager.StopShapeAutoRotationForManualControl(shape, true);
            }
        }
        else if (pausedShape != shape)
        {
            EndAutoRotatePause();
            pausedShape = geometryManager.EnsureShapeAutoRotationTemporarilyPaused(shape) ? shape : null;
        }

        manualInputActive = true;
    }

    private void EndManualInput()
    {
        manualInputActive = false;
        EndAutoRotatePause();
    }

    // With the hold, the pause lasts until a trigger grab resumes the shape's auto-rotation (ObjectManipulator).
    private void EndAutoRotatePause()
    {
        if (pausedShape != null && !holdAutoRotatePauseUntilTriggerGrab && geometryManager != null)
        {
            geometryManager.ResumeShapeAutoRotationTemporarily(pausedShape);
        }

        pausedShape = null;
    }

    private bool IsXrActive()
    {
        // Either the bootstrap's own flag or its static runtime check counts as active, so
        // detection works without a bootstrap reference.
        return (xrBootstrap != null && xrBootstrap.IsXrActive) || XRRuntimeBootstrap.IsRuntimeLikelyActive();
    }

    private static bool IsGamepadConnected()
    {
        string[] names = Input.GetJoystickNames();
        for (int i = 0; i < names.Length; i++)
        {
            // Only a non-empty name counts as a connected gamepad.
            if (!string.IsNullOrEmpty(names[i]))
            {
                return true;
            }
        }

        return false;
    }

    private void EnsureReferences()
    {
        // These lookups skip inactive objects and repeat every frame until a reference is found.
        if (geometryManager == null)
        {
            geometryManager = FindFirstObjectByType<GeometryManager>();
        }

        if (xrBootstrap == null)
        {
            xrBootstrap = FindFirstObjectByType<XRRuntimeBootstrap>();
        }

        if (objectManipulator == null)
        {
            objectManipulator = FindFirstObjectByType<ObjectManipulator>();
        }

        if (referenceCamera == null)
        {
            // Prefers the bootstrap's target camera over Camera.main; the choice is made only when
            // the field is empty.
            referenceCamera = xrBootstrap != null && xrBootstrap.targetCamera != null ? xrBootstrap.targetCamera : Camera.main;
        }
    }
}
