/*
 * Turns keyboard, gamepad and mouse input into 4D rotations of one Rotatable4DController, one
 * plane at a time. Each frame, Update walks the plane bindings. It applies a fixed tap step on the
 * key-down frame and a rate-based angle while keys stay held, then passes mouse drags to
 * HandleMouseInput. Every rotation goes through ApplyManualRotation, which logs it, rotates the
 * target, tells the GeometryManager the shape is being moved manually, stops or pauses its
 * auto-rotation and raises RotationInputApplied. Start applies the settings asset, then the saved
 * input preference, then any bindings stored in PlayerPrefs, so saved keys win over Inspector
 * values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the keys for one plane: the positive and negative keys turn it in opposite directions,
/// with a separate pair for the gamepad. The plane value also names this entry's PlayerPrefs keys.
/// </summary>
[Serializable]
public class RotationPlaneBinding
{
    public RotationPlane4D plane;
    public KeyCode positiveKey;
    public KeyCode negativeKey;
    public KeyCode controllerPositiveKey;
    public KeyCode controllerNegativeKey;
}

public class RotationPlaneInput : MonoBehaviour
{
    [Header("Target")]
    public Rotatable4DController targetController;
    public GeometryManager geometryManager;
    public InputSettingsConfig settingsConfig;

    [Header("Controls")]
    public float radiansPerSecond = 1.5f;
    public bool useUnscaledTime;
    public bool invertDirection;
    public bool applyTapStep = true;
    public float tapStepRadians = 0.12f;
    public bool skipContinuousOnTapFrame = true;
    public bool inputEnabled = true;
    public bool keyboardEnabled = true;
    public bool controllerEnabled;
    public bool requireHoldModifier;
    public KeyCode holdModifier = KeyCode.LeftShift;
    public bool suppressKeyboardPlaneInputWhileMoveModifierHeld = true;
    public KeyCode keyboardMoveModifier = KeyCode.LeftShift;
    public KeyCode keyboardMoveModifierSecondary = KeyCode.RightShift;
    public bool loadBindingsFromPrefs = true;
    /// <summary>
    /// Root of the PlayerPrefs key names, which take the form prefix.Plane.Pos, .Neg,
    /// .ControllerPos and .ControllerNeg, for example RotationBinding.v3.XY.Pos.
    /// </summary>
    public string prefsPrefix = "RotationBinding.v3";

    [Header("Auto Rotate")]
    public bool stopAutoRotateOnManualInput = true;
    public bool pauseAutoRotateOnManualInput;

    [Header("Mouse Controls")]
    public bool mouseEnabled;
    public int mouseRotateButton = 0;
    public float mouseDegreesPerSecond = 220f;
    public bool invertMouseX;
    public bool invertMouseY = true;
    public bool mouseUseAlternateWPlanes = true;
    public KeyCode mouseAlternatePlaneModifier = KeyCode.LeftAlt;

    [Header("Plane Bindings")]
    public List<RotationPlaneBinding> bindings = new List<RotationPlaneBinding>();

    /// <summary>
    /// Raised after each applied rotation with the plane and the signed angle in radians.
    /// </summary>
    public event Action<RotationPlane4D, float> RotationInputApplied;
    public event Action<int> MoveCountChanged;

    /// <summary>
    /// Counts presses rather than frames: a key-down frame on a binding, or a press of the mouse
    /// rotate button, adds one, and ResetMoveCount sets it back to zero. MoveCountChanged carries
    /// the new value.
    /// </summary>
    public int MoveCount { get; private set; }

    private void OnEnable()
    {
        // Subscribed only while enabled, so a disabled component stops following preference
        // changes.
        GameEventBus.InputPreferenceChanged += OnInputPreferenceChanged;
    }

    private void OnDisable()
    {
        GameEventBus.InputPreferenceChanged -= OnInputPreferenceChanged;
    }

    private void Start()
    {
        ApplySettingsConfig();
        ApplySavedPreference();
        if (loadBindingsFromPrefs)
        {
            LoadBindingsFromPrefs();
        }
    }

    private void Reset()
    {
        if (targetController == null)
        {
            targetController = GetComponent<Rotatable4DController>();
        }

        // Fills in the default six-plane layout only when the list is empty, so hand-made bindings
        // survive a reset.
        if (bindings.Count == 0)
        {
            ApplyDefaultBindings();
        }
    }

    private void Update()
    {
        if (!inputEnabled || targetController == null)
        {
            return;
        }

        // Skips all rotation while a text field has focus, so typing letters such as W or D does
        // not turn the shape.
        if (UiPointerGuard.IsTextInputFocused())
        {
            return;
        }

        if (requireHoldModifier && !Input.GetKey(holdModifier))
        {
            return;
        }

        float dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        float dir = invertDirection ? -1f : 1f;
        // While a move modifier (Shift by default) is held, keyboard plane keys are ignored;
        // gamepad buttons still count.
        bool keyboardAllowed = keyboardEnabled && !IsKeyboardPlaneInputSuppressedByMoveModifier();

        foreach (RotationPlaneBinding binding in bindings)
        {
            if (binding == null)
            {
                continue;
            }

            bool pressed = keyboardAllowed && Input.GetKeyDown(binding.positiveKey);
            bool negativePressed = keyboardAllowed && Input.GetKeyDown(binding.negativeKey);

            if (controllerEnabled)
            {
                pressed |= GenericGamepadInput.ReadKeyDown(binding.controllerPositiveKey);
                negativePressed |= GenericGamepadInput.ReadKeyDown(binding.controllerNegativeKey);
            }

            // Adds one move per binding per frame with any key-down, even when positive and
            // negative were both pressed and cancel out.
            if (pressed || negativePressed)
            {
                MoveCount++;
                MoveCountChanged?.Invoke(MoveCount);
            }

            bool tapApplied = false;
            if (applyTapStep && (pressed || negativePressed))
            {
                float tapDir = 0f;
                if (pressed)
                {
                    tapDir += 1f;
                }

                if (negativePressed)
                {
                    tapDir -= 1f;
                }

                // tapDir is 1, -1 or 0, and when both directions are pressed it is 0, so no step
                // is applied. With the default 0.12 rad step and no inversion, tapping D turns the
                // XY plane by 0.12 rad.
                tapDir = Mathf.Clamp(tapDir, -1f, 1f);
                if (!Mathf.Approximately(tapDir, 0f))
                {
                    float tapAngle = tapDir * tapStepRadians * dir;
                    Vector2Int tapPlane = ToAxes(binding.plane);
                    ApplyManualRotation(binding.plane, tapPlane, tapAngle);
                    tapApplied = true;
                }
            }

            // Held states from keyboard and gamepad add up. Holding the same direction on both
            // still clamps to 1, and opposite holds cancel.
            float continuousDir = 0f;
            if (keyboardAllowed)
            {
                if (Input.GetKey(binding.positiveKey))
                {
                    continuousDir += 1f;
                }

                if (Input.GetKey(binding.negativeKey))
                {
                    continuousDir -= 1f;
                }
            }

            if (controllerEnabled)
            {
                if (GenericGamepadInput.ReadKey(binding.controllerPositiveKey))
                {
                    continuousDir += 1f;
                }

                if (GenericGamepadInput.ReadKey(binding.controllerNegativeKey))
                {
                    continuousDir -= 1f;
                }
            }

            continuousDir = Mathf.Clamp(continuousDir, -1f, 1f);
            if (Mathf.Approximately(continuousDir, 0f))
            {
                continue;
            }

            // On the key-down frame the tap step has already moved the shape, so the held-key
            // angle is skipped to avoid a double step on that frame.
            if (tapApplied && skipContinuousOnTapFrame)
            {
                continue;
            }

            // The rate-based angle at 1.5 rad/s with a 60 fps frame (dt about 0.0167) is about
            // 0.025 rad per frame, with its sign flipped by invertDirection.
            float angle = continuousDir * radiansPerSecond * dt * dir;
            Vector2Int plane = ToAxes(binding.plane);
            ApplyManualRotation(binding.plane, plane, angle);
        }

        // Mouse input runs after the bindings and shares the same dt and direction sign.
        HandleMouseInput(dt, dir);
    }

    private bool IsKeyboardPlaneInputSuppressedByMoveModifier()
    {
        if (!suppressKeyboardPlaneInputWhileMoveModifierHeld)
        {
            return false;
        }

        // A modifier slot set to KeyCode.None never counts as held.
        bool primary = keyboardMoveModifier != KeyCode.None && Input.GetKey(keyboardMoveModifier);
        bool secondary = keyboardMoveModifierSecondary != KeyCode.None && Input.GetKey(keyboardMoveModifierSecondary);
        return primary || secondary;
    }

    public void ResetMoveCount()
    {
        MoveCount = 0;
        MoveCountChanged?.Invoke(MoveCount);
    }

    public void SetInputEnabled(bool enabled)
    {
        inputEnabled = enabled;
    }

    public void ApplyDefaultBindings()
    {
        // Replaces the whole list, so keys remapped in memory are lost; saved prefs stay untouched
        // until the next save.
        bindings = new List<RotationPlaneBinding>
        {
            // XY -> D/A, XZ -> W/S, XW -> L/J, YZ -> E/Q, YW -> I/K, ZW -> O/U.
            new RotationPlaneBinding { plane = RotationPlane4D.XY, positiveKey = KeyCode.D, negativeKey = KeyCode.A, controllerPositiveKey = KeyCode.JoystickButton5, controllerNegativeKey = KeyCode.JoystickButton4 },
            new RotationPlaneBinding { plane = RotationPlane4D.XZ, positiveKey = KeyCode.W, negativeKey = KeyCode.S, controllerPositiveKey = KeyCode.JoystickButton3, controllerNegativeKey = KeyCode.JoystickButton2 },
            new RotationPlaneBinding { plane = RotationPlane4D.XW, positiveKey = KeyCode.L, negativeKey = KeyCode.J, controllerPositiveKey = KeyCode.JoystickButton1, controllerNegativeKey = KeyCode.JoystickButton0 },
            new RotationPlaneBinding { plane = RotationPlane4D.YZ, positiveKey = KeyCode.E, negativeKey = KeyCode.Q, controllerPositiveKey = KeyCode.JoystickButton7, controllerNegativeKey = KeyCode.JoystickButton6 },
            new RotationPlaneBinding { plane = RotationPlane4D.YW, positiveKey = KeyCode.I, negativeKey = KeyCode.K, controllerPositiveKey = KeyCode.JoystickButton11, controllerNegativeKey = KeyCode.JoystickButton10 },
            new RotationPlaneBinding { plane = RotationPlane4D.ZW, positiveKey = KeyCode.O, negativeKey = KeyCode.U, controllerPositiveKey = KeyCode.JoystickButton9, controllerNegativeKey = KeyCode.JoystickButton8 },
        };
    }

    public void SetInputPreference(InputPreference preference)
    {
        // The keyboard stays on for both preferences; only the Controller preference also turns on
        // gamepad buttons.
        if (preference == InputPreference.Controller)
        {
            keyboardEnabled = true;
            controllerEnabled = true;
            return;
        }

        keyboardEnabled = true;
        controllerEnabled = false;
    }

    public bool RemapPlane(RotationPlane4D plane, KeyCode positive, KeyCode negative, bool forController = false, bool persist = true)
    {
        // Updates the first binding for the plane. Returns false, without saving, when the list
        // has no entry for that plane.
        RotationPlaneBinding binding = bindings.Find(b => b != null && b.plane == plane);
        if (binding == null)
        {
            return false;
        }

        if (forController)
        {
            binding.controllerPositiveKey = positive;
            binding.controllerNegativeKey = negative;
        }
        else
        {
            binding.positiveKey = positive;
            binding.negativeKey = negative;
        }

        // With persist set, every binding is written to PlayerPrefs, not just the remapped one.
        if (persist)
        {
            SaveBindingsToPrefs();
        }

        return true;
    }

    public bool TryGetBinding(RotationPlane4D plane, out RotationPlaneBinding binding)
    {
        binding = bindings.Find(b => b != null && b.plane == plane);
        return binding != null;
    }

    public void SaveBindingsToPrefs()
    {
        for (int i = 0; i < bindings.Count; i++)
        {
            RotationPlaneBinding binding = bindings[i];
            if (binding == null)
            {
                continue;
            }

            // Each binding stores four KeyCode values as ints under its plane's key, and
            // PlayerPrefs.Save flushes them once after the loop.
            string key = $"{prefsPrefix}.{binding.plane}";
            PlayerPrefs.SetInt(key + ".Pos", (int)binding.positiveKey);
            PlayerPrefs.SetInt(key + ".Neg", (int)binding.negativeKey);
            PlayerPrefs.SetInt(key + ".ControllerPos", (int)binding.controllerPositiveKey);
            PlayerPrefs.SetInt(key + ".ControllerNeg", (int)binding.controllerNegativeKey);
        }

        PlayerPrefs.Save();
    }

    public void LoadBindingsFromPrefs()
    {
        for (int i = 0; i < bindings.Count; i++)
        {
            RotationPlaneBinding binding = bindings[i];
            if (binding == null)
            {
                continue;
            }

            string key = $"{prefsPrefix}.{binding.plane}";
            // Only keys found in prefs overwrite the current values, and only planes already in
            // the list are loaded, so the list must be filled before this runs.
            if (PlayerPrefs.HasKey(key + ".Pos"))
            {
                binding.positiveKey = (KeyCode)PlayerPrefs.GetInt(key + ".Pos");
            }

            if (PlayerPrefs.HasKey(key + ".Neg"))
            {
                binding.negativeKey = (KeyCode)PlayerPrefs.GetInt(key + ".Neg");
            }

            if (PlayerPrefs.HasKey(key + ".ControllerPos"))
            {
                binding.controllerPositiveKey = (KeyCode)PlayerPrefs.GetInt(key + ".ControllerPos");
            }

            if (PlayerPrefs.HasKey(key + ".ControllerNeg"))
            {
                binding.controllerNegativeKey = (KeyCode)PlayerPrefs.GetInt(key + ".ControllerNeg");
            }
        }
    }

    /// <summary>
    /// Deletes the stored keys only; the bindings in memory keep their current values until they
    /// are reset or reloaded.
    /// </summary>
    public void ClearSavedBindings()
    {
        for (int i = 0; i < bindings.Count; i++)
        {
            RotationPlaneBinding binding = bindings[i];
            if (binding == null)
            {
                continue;
            }

            string key = $"{prefsPrefix}.{binding.plane}";
            PlayerPrefs.DeleteKey(key + ".Pos");
            PlayerPrefs.DeleteKey(key + ".Neg");
            PlayerPrefs.DeleteKey(key + ".ControllerPos");
            PlayerPrefs.DeleteKey(key + ".ControllerNeg");
        }

        PlayerPrefs.Save();
    }

    /// <summary>
    /// Maps a plane to the indices of its two axes, counting X=0, Y=1, Z=2 and W=3, so XW gives (0,
    /// 3). Any other value falls back to XY.
    /// </summary>
    public static Vector2Int ToAxes(RotationPlane4D plane)
    {
        switch (plane)
        {
            case RotationPlane4D.XY: return new Vector2Int(0, 1);
            case RotationPlane4D.XZ: return new Vector2Int(0, 2);
            case RotationPlane4D.XW: return new Vector2Int(0, 3);
            case RotationPlane4D.YZ: return new Vector2Int(1, 2);
            case RotationPlane4D.YW: return new Vector2Int(1, 3);
            case RotationPlane4D.ZW: return new Vector2Int(2, 3);
            default: return new Vector2Int(0, 1);
        }
    }

    private void OnValidate()
    {
        if (radiansPerSecond < 0f)
        {
            radiansPerSecond = 0f;
        }

        if (tapStepRadians < 0f)
        {
            tapStepRadians = 0f;
        }

        if (mouseDegreesPerSecond < 0f)
        {
            mouseDegreesPerSecond = 0f;
        }

        // Reapplied after every Inspector edit, so while a settings asset is assigned, its speed,
        // inversion and hold modifier override the values typed here.
        ApplySettingsConfig();
    }

    private void ApplySettingsConfig()
    {
        if (settingsConfig == null)
        {
            return;
        }

        // A negative speed from the asset is raised to 0.
        radiansPerSecond = Mathf.Max(0f, settingsConfig.radiansPerSecond);
        invertDirection = settingsConfig.invertDirection;
        requireHoldModifier = settingsConfig.requireHoldModifier;
        holdModifier = settingsConfig.holdModifier;
    }

    private void ApplySavedPreference()
    {
        // Uses the preference reported by FirstRunSetupController at start; later changes arrive
        // through GameEventBus.
        SetInputPreference(FirstRunSetupController.GetEffectivePreference());
    }

    private void OnInputPreferenceChanged(InputPreference preference)
    {
        SetInputPreference(preference);
    }

    private void HandleMouseInput(float dt, float directionMultiplier)
    {
        if (!mouseEnabled)
        {
            return;
        }

        // Mouse drags are ignored on any frame when UI consumed input or the pointer is over UI,
        // and a press on such a frame is not counted as a move.
        if (UiInputGate.WasConsumedThisFrame || UiPointerGuard.IsPointerOverUi())
        {
            return;
        }

        if (Input.GetMouseButtonDown(mouseRotateButton))
        {
            MoveCount++;
            MoveCountChanged?.Invoke(MoveCount);
        }

        if (!Input.GetMouseButton(mouseRotateButton))
        {
            return;
        }

        float mouseX = Input.GetAxis("Mouse X");
        float mouseY = Input.GetAxis("Mouse Y");
        if (Mathf.Approximately(mouseX, 0f) && Mathf.Approximately(mouseY, 0f))
        {
            return;
        }

        // Holding the alternate modifier (Left Alt by default) swaps the drag planes from XY and
        // XZ to XW and YW, so the mouse drives rotations that involve W.
        bool useAlternatePlanes = mouseUseAlternateWPlanes && Input.GetKey(mouseAlternatePlaneModifier);
        Vector2Int horizontalPlane = useAlternatePlanes ? new Vector2Int(0, 3) : new Vector2Int(0, 1);
        Vector2Int verticalPlane = useAlternatePlanes ? new Vector2Int(1, 3) : new Vector2Int(0, 2);
        RotationPlane4D horizontalLabel = useAlternatePlanes ? RotationPlane4D.XW : RotationPlane4D.XY;
        RotationPlane4D verticalLabel = useAlternatePlanes ? RotationPlane4D.YW : RotationPlane4D.XZ;

        // Converts degrees to radians per frame: 220 deg/s is about 3.84 rad/s, so at dt 0.0167
        // the step is about 0.064 rad per unit of axis movement, then scaled by Mouse X or Mouse
        // Y.
        float angularStep = mouseDegreesPerSecond * Mathf.Deg2Rad * dt * directionMultiplier;
        float xDir = invertMouseX ? -1f : 1f;
        // invertMouseY defaults to true, so dragging up gives a negative vertical angle unless it
        // is turned off.
        float yDir = invertMouseY ? -1f : 1f;

        float horizontalAngle = mouseX * angularStep * xDir;
        float verticalAngle = mouseY * angularStep * yDir;

        if (!Mathf.Approximately(horizontalAngle, 0f))
        {
            ApplyManualRotation(horizontalLabel, horizontalPlane, horizontalAngle);
        }

        if (!Mathf.Approximately(verticalAngle, 0f))
        {
            ApplyManualRotation(verticalLabel, verticalPlane, verticalAngle);
        }
    }

    private void ApplyManualRotation(RotationPlane4D planeLabel, Vector2Int plane, float angle)
    {
        // The runtime id and auto-rotation state are read only for the breadcrumb log, and an id
        // of 0 or less is left out of the message.
        int shapeId = geometryManager != null && targetController != null
            ? geometryManager.GetShapeRuntimeId(targetController.gameObject)
            : -1;
        bool wasEnabled = false;
        bool hadAutoState = geometryManager != null
            && targetController != null
            && geometryManager.TryGetShapeAutoRotationAllowedForRuntime(targetController.gameObject, out wasEnabled);
        RuntimeBreadcrumbLog.Write(
            "motion",
            $"source=rotation-plane-input shape={(shapeId > 0 ? $"#{shapeId} " : string.Empty)}{(targetController != null ? targetController.gameObject.name : "none")} plane={planeLabel} angle={angle:0.###} autoAllowed={hadAutoState && wasEnabled}");
        // Update has already returned when targetController is null, so it is set on every path
        // into this method.
        targetController.ApplyRotation(plane, angle);
        // Marks the shape as manually moved in the GeometryManager; this is skipped when no
        // manager is assigned.
        geometryManager?.MarkAutomationMotionManuallyControlled(targetController.gameObject, 0.9f);
        StopOrPauseAutoRotateForManualInput();
        RotationInputApplied?.Invoke(planeLabel, angle);
    }

    private void StopOrPauseAutoRotateForManualInput()
    {
        if (geometryManager == null || targetController == null)
        {
            return;
        }

        // Stopping takes precedence: when both the stop and pause flags are set, only the stop
        // runs.
        if (stopAutoRotateOnManualInput)
        {
            geometryManager.StopShapeAutoRotationForManualControl(targetController.gameObject, true);
            return;
        }

        if (pauseAutoRotateOnManualInput)
        {
            geometryManager.EnsureShapeAutoRotationTemporarilyPaused(targetController.gameObject);
        }
    }
}
