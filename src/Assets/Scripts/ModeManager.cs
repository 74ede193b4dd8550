/*
 * Switches the interaction mode from five configurable keys (skipped while a text field has
 * focus), or from code through SetMode, and then applies that mode's behaviour and announces it to
 * the UI, the GameEventBus and the ModeChanged event. Auto-rotation is on only in AutoRotate mode.
 * Dice and Highlight start a timed coroutine that may flash the overlay, highlight labels and
 * pulse transform scales, and every other mode stops it. The coroutine handle, the overlay flag
 * and the pulse snapshot lists are shared, so StopModeEffectRoutine can undo a half-finished
 * effect. Key bindings are copied from modeSettings in Awake and OnValidate whenever a config is
 * assigned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Centralized controller for interaction modes and behaviors.
/// Handles mode switching, input routing, and mode-specific settings.
/// </summary>
public class ModeManager : MonoBehaviour
{
    [Header("Mode Settings")]
    public InteractionMode currentMode;
    
    /// <summary>
    /// When modeSettings is assigned, these inspector values are overwritten by ApplySettings, so
    /// change the config asset instead.
    /// </summary>
    [Header("Key Bindings")]
    public KeyCode exploreKey = KeyCode.Alpha1;
    public KeyCode manipulateKey = KeyCode.Alpha2;
    public KeyCode diceKey = KeyCode.Alpha3;
    public KeyCode autoRotateKey = KeyCode.Alpha4;
    public KeyCode highlightKey = KeyCode.Alpha5;

    [Header("Mode Effects")]
    public bool useModePulseEffects = true;
    public bool flashOverlayForModeEffects = true;
    /// <summary>
    /// Each effect coroutine raises this to at least 0.1 seconds.
    /// </summary>
    public float modeEffectDuration = 0.85f;
    /// <summary>
    /// Raised to at least 1 before use, so a value below 1 gives a flat pulse with no shrink.
    /// </summary>
    public float highlightShapeScaleMultiplier = 1.08f;
    /// <summary>
    /// Used only when vertices of the rolled cell are found on a tesseract; otherwise the whole
    /// shape pulses with highlightShapeScaleMultiplier.
    /// </summary>
    public float diceCubeVertexScaleMultiplier = 1.35f;
    public bool applyDiceNudgeRotation = true;
    /// <summary>
    /// The sign is ignored (Mathf.Abs is applied), and zero turns the nudge off.
    /// </summary>
    public float diceNudgeRadians = 0.22f;
    
    [Header("References")]
    public TesseractRotator tesseractRotator;
    public GeometryManager geometryManager;
    public UIManager uiManager;
    public OverlayManager overlayManager;
    public LabelManager labelManager;
    public ModeSettingsConfig modeSettings;

    /// <summary>
    /// Holds at most one running effect; it is cleared by the coroutine when it finishes or by
    /// StopModeEffectRoutine.
    /// </summary>
    private Coroutine modeEffectRoutine;
    /// <summary>
    /// Set only when an effect itself turned the overlay on, so stopping an effect never hides an
    /// overlay that was already showing.
    /// </summary>
    private bool overlayEnabledByModeEffect;
    /// <summary>
    /// Snapshot of the pulsed transforms and their original scales (kept index-aligned in
    /// pulseBaseScales), used to restore scales if a pulse is cut short.
    /// </summary>
    private List<Transform> pulseTargets;
    private List<Vector3> pulseBaseScales;
    
    /// <summary>
    /// Event fired when the interaction mode changes.
    /// </summary>
    public event Action<InteractionMode> ModeChanged;
    
    private void Awake()
    {
        // Loads bindings from the config before the first Update reads any key.
        ApplySettings();
    }
    
    private void Update()
    {
        // Stops digit keys typed into a text field from also switching modes.
        if (UiPointerGuard.IsTextInputFocused())
        {
            return;
        }

        // Handle mode switching via keyboard
        if (Input.GetKeyDown(exploreKey))
        {
            SetMode(InteractionMode.Explore);
        }
        // These are separate ifs, so when several bound keys go down in one frame, each calls
        // SetMode in turn and the last one in this order becomes the mode.
        if (Input.GetKeyDown(manipulateKey))
        {
            SetMode(InteractionMode.Manipulate);
        }
        if (Input.GetKeyDown(diceKey))
        {
            SetMode(InteractionMode.Dice);
        }
        if (Input.GetKeyDown(autoRotateKey))
        {
            SetMode(InteractionMode.AutoRotate);
        }
        if (Input.GetKeyDown(highlightKey))
        {
            SetMode(InteractionMode.Highlight);
        }
    }

    private void OnDisable()
    {
        // Restores pulsed scales and hides an effect-owned overlay so a disabled manager does not
        // leave the shape scaled mid-pulse.
        StopModeEffectRoutine();
    }
    
    /// <summary>
    /// Change the current interaction mode.
    /// </summary>
    public void SetMode(InteractionMode mode)
    {
        // Picking the current mode again still reapplies settings and notifies listeners, so
        // pressing the dice key again rolls again.
        bool isNewMode = currentMode != mode;
        if (isNewMode)
        {
            currentMode = mode;
        }

        Debug.Log($"{(isNewMode ? "Switched to" : "Reapplied")} mode: {mode}");
        ApplyModeSettings(mode);
        OnModeChanged(mode);
    }
    
    /// <summary>
    /// Apply settings specific to the current mode.
    /// </summary>
    private void ApplyModeSettings(InteractionMode mode)
    {
        bool autoRotationEnabled = mode == InteractionMode.AutoRotate;
        // The GeometryManager is preferred; the TesseractRotator flag is set only when no
        // GeometryManager is assigned.
        if (geometryManager != null)
        {
            geometryManager.SetSelectedShapeAutoRotation(autoRotationEnabled);
        }
        else if (tesseractRotator != null)
        {
            tesseractRotator.autoRotate = autoRotationEnabled;
        }

        switch (mode)
        {
            case InteractionMode.Dice:
                PerformDiceRoll();
                break;

            case InteractionMode.Highlight:
                TriggerHighlightPulse();
                break;

            // Leaving Dice or Highlight cancels the effect, restoring scales and the overlay it
            // switched on.
            default:
                StopModeEffectRoutine();
                break;
        }
    }
    
    /// <summary>
    /// Perform a random dice roll on a cube face.
    /// </summary>
    private void PerformDiceRoll()
    {
        // Tesseract has 8 cubic cells - roll to a random one
        int randomCube = UnityEngine.Random.Range(0, 8);
        
        // The index packs axis and sign: for example, roll 5 gives axis 5/2 = 2 ("Z") and 5%2 = 1
        // ("-"), so the message reads "5 (Z-)". This matches the layout used by
        // CollectRolledCubeVertices.
        string axisName = GetCubeAxisName(randomCube / 2);
        string sign = (randomCube % 2 == 0) ? "+" : "-";
        Debug.Log($"Rolled cube: {randomCube} ({axisName}{sign})");
        if (uiManager != null)
        {
            uiManager.ShowMessage($"Rolled cube: {randomCube} ({axisName}{sign})");
        }
        else
        {
            GameEventBus.PublishMessage($"Rolled cube: {randomCube} ({axisName}{sign})");
        }

        // The roll message is shown even when pulse effects are off; only the visual effect is
        // skipped.
        if (!useModePulseEffects)
        {
            return;
        }

        // The previous effect must be stopped first so its scales are restored; otherwise the new
        // pulse would save already-enlarged scales as its base.
        StopModeEffectRoutine();
        modeEffectRoutine = StartCoroutine(RunDiceModeEffect(randomCube));
    }
    
    /// <summary>
    /// Trigger a highlight pulse effect.
    /// </summary>
    private void TriggerHighlightPulse()
    {
        Debug.Log("Highlighting mode active.");
        GameEventBus.PublishMessage("Highlight mode active.");

        // Without pulses, the overlay and labels are switched on with no duration and the
        // ownership flag stays false, so StopModeEffectRoutine does not turn this overlay off
        // later.
        if (!useModePulseEffects)
        {
            if (overlayManager != null)
            {
                overlayManager.SetOverlayActive(true);
            }

            if (labelManager != null)
            {
                labelManager.HighlightAllLabels();
            }

            return;
        }

        StopModeEffectRoutine();
        modeEffectRoutine = StartCoroutine(RunHighlightModeEffect());
    }
    
    /// <summary>
    /// Notify listeners that the mode has changed.
    /// </summary>
    private void OnModeChanged(InteractionMode newMode)
    {
        // Order of notification: UI label, then the global bus, then direct subscribers.
        if (uiManager != null)
        {
            uiManager.UpdateModeDisplay(newMode.ToString());
        }
        
        GameEventBus.PublishModeChanged(newMode);
        ModeChanged?.Invoke(newMode);
    }
    
    /// <summary>
    /// Configure mode behaviors via inspector or code.
    /// </summary>
    private void OnValidate()
    {
        // Inspector edits to the keys are overwritten at once while a config is assigned.
        ApplySettings();

        // Compares all ten pairs of the five keys. Only a warning is logged and the bindings stay
        // as they are.
        bool duplicateBinding =
            exploreKey == manipulateKey ||
            exploreKey == diceKey ||
            exploreKey == autoRotateKey ||
            exploreKey == highlightKey ||
            manipulateKey == diceKey ||
            manipulateKey == autoRotateKey ||
            manipulateKey == highlightKey ||
            diceKey == autoRotateKey ||
            diceKey == highlightKey ||
            autoRotateKey == highlightKey;

        if (duplicateBinding)
        {
            Debug.LogWarning("ModeManager: One or more mode key bindings are duplicated.");
        }
    }

    private void ApplySettings()
    {
        // With no config, the inspector key values are kept.
        if (modeSettings == null)
        {
            return;
        }

        exploreKey = modeSettings.exploreKey;
        manipulateKey = modeSettings.manipulateKey;
        diceKey = modeSettings.diceKey;
        autoRotateKey = modeSettings.autoRotateKey;
        highlightKey = modeSettings.highlightKey;
    }

    private void StopModeEffectRoutine()
    {
        if (modeEffectRoutine != null)
        {
            StopCoroutine(modeEffectRoutine);
            modeEffectRoutine = null;
        }

        // This is safe to call when no pulse is active because RestorePulseScales returns early
        // once its lists are null.
        RestorePulseScales();

        if (overlayEnabledByModeEffect && overlayManager != null)
        {
            overlayManager.SetOverlayActive(false);
            overlayEnabledByModeEffect = false;
        }
    }

    private IEnumerator RunHighlightModeEffect()
    {
        GameObject targetShape = geometryManager != null ? geometryManager.GetCurrentShape() : null;
        float duration = Mathf.Max(0.1f, modeEffectDuration);
        // The overlay is flashed only if it is currently off, so an overlay the user turned on is
        // left alone at the end.
        bool overlayAlreadyActive = overlayManager != null && overlayManager.IsOverlayActive();
        bool overlayEnabledForEffect = flashOverlayForModeEffects && overlayManager != null && !overlayAlreadyActive;

        if (overlayEnabledForEffect)
        {
            overlayManager.SetOverlayActive(true);
            overlayEnabledByModeEffect = true;
        }

        if (labelManager != null)
        {
            labelManager.HighlightAllLabels(duration);
        }

        // With no shape, the coroutine still waits the full duration so the overlay and labels
        // stay up for the same length of time.
        if (targetShape != null)
        {
            yield return PulseTransforms(
                new[] { targetShape.transform },
                Mathf.Max(1f, highlightShapeScaleMultiplier),
                duration);
        }
        else
        {
            // Real-time waiting matches PulseTransforms' use of unscaledDeltaTime, so both paths
            // ignore Time.timeScale.
            yield return new WaitForSecondsRealtime(duration);
        }

        if (overlayEnabledForEffect)
        {
            overlayManager.SetOverlayActive(false);
            overlayEnabledByModeEffect = false;
        }

        // Clears the handle so a later StopModeEffectRoutine does not stop a finished coroutine.
        modeEffectRoutine = null;
    }

    private IEnumerator RunDiceModeEffect(int cubeIndex)
    {
        GameObject target = geometryManager != null ? geometryManager.GetCurrentShape() : null;
        float duration = Mathf.Max(0.1f, modeEffectDuration);
        bool overlayAlreadyActive = overlayManager != null && overlayManager.IsOverlayActive();
        bool overlayEnabledForEffect = flashOverlayForModeEffects && overlayManager != null && !overlayAlreadyActive;

        if (overlayEnabledForEffect)
        {
            overlayManager.SetOverlayActive(true);
            overlayEnabledByModeEffect = true;
        }

        if (labelManager != null)
        {
            labelManager.HighlightAllLabels(duration);
        }

        bool highlightedSpecificCube = false;
        // Per-cell vertex highlighting applies only to tesseracts; other shapes go to the
        // whole-shape fallback below.
        if (target != null &&
            geometryManager != null &&
            geometryManager.currentShape == Shape4D.Shape4DType.Tesseract)
        {
            List<Transform> rolledCubeTargets = CollectRolledCubeVertices(target, cubeIndex);
            if (rolledCubeTargets.Count > 0)
            {
                highlightedSpecificCube = true;
                if (applyDiceNudgeRotation)
                {
                    ApplyDiceNudgeRotation(target);
                }

                yield return PulseTransforms(
                    rolledCubeTargets,
                    Mathf.Max(1f, diceCubeVertexScaleMultiplier),
                    duration);
            }
        }

        // Reached for non-tesseract shapes or when no vertex matched; the whole shape is pulsed
        // with the highlight multiplier instead.
        if (!highlightedSpecificCube)
        {
            if (target != null)
            {
                if (applyDiceNudgeRotation)
                {
                    ApplyDiceNudgeRotation(target);
                }

                yield return PulseTransforms(
                    new[] { target.transform },
                    Mathf.Max(1f, highlightShapeScaleMultiplier),
                    duration);
            }
            else
            {
                yield return new WaitForSecondsRealtime(duration);
            }
        }

        if (overlayEnabledForEffect)
        {
            overlayManager.SetOverlayActive(false);
            overlayEnabledByModeEffect = false;
        }

        modeEffectRoutine = null;
    }

    private void ApplyDiceNudgeRotation(GameObject targetRoot)
    {
        if (targetRoot == null)
        {
            return;
        }

        // The search includes inactive children; if no controller is found, the nudge is skipped
        // silently.
        Rotatable4DController controller = targetRoot.GetComponentInChildren<Rotatable4DController>(true);
        if (controller == null)
        {
            return;
        }

        float nudgeAmount = Mathf.Abs(diceNudgeRadians);
        if (nudgeAmount <= 0f)
        {
            return;
        }

        RuntimeBreadcrumbLog.Write(
            "motion",
            $"source=mode-dice-nudge shape={targetRoot.name} radians={nudgeAmount:0.###}");

        // Two rotations are applied, on index pairs (0,3) and (1,2); the second uses 60% of the
        // amount, so 0.22 rad gives 0.22 and 0.132.
        controller.ApplyRotation(new Vector2Int(0, 3), nudgeAmount);
        controller.ApplyRotation(new Vector2Int(1, 2), nudgeAmount * 0.6f);
    }

    private List<Transform> CollectRolledCubeVertices(GameObject targetRoot, int cubeIndex)
    {
        // Any missing component or empty vertex data returns an empty list, which sends the caller
        // to the whole-shape fallback.
        var results = new List<Transform>(8);
        if (targetRoot == null)
        {
            return results;
        }

        Rotatable4DObject shapeObject = targetRoot.GetComponentInChildren<Rotatable4DObject>(true);
        if (shapeObject == null)
        {
            return results;
        }

        Vector4[] rotatedVertices = shapeObject.GetRotatedVertices();
        if (rotatedVertices == null || rotatedVertices.Length == 0)
        {
            return results;
        }

        // Tesseract cube index = basisAxis * 2 + (positive ? 0 : 1).
        int axisIndex = Mathf.Clamp(cubeIndex / 2, 0, 3);
        // For example, cubeIndex 5 gives axisIndex 2 with expectPositive false, so vertices whose
        // third coordinate is at most 0 are kept. A coordinate of exactly 0 matches either sign.
        bool expectPositive = (cubeIndex % 2) == 0;
        // Vertices are matched to transforms by name, across every descendant, including inactive
        // ones.
        Transform[] transforms = targetRoot.GetComponentsInChildren<Transform>(true);

        for (int i = 0; i < transforms.Length; i++)
        {
            Transform t = transforms[i];
            if (t == null)
            {
                continue;
            }

            // Only children named like "Vertex_12" count, and their number must index into
            // rotatedVertices; anything else is skipped.
            if (!TryParseVertexIndex(t.name, out int vertexIndex))
            {
                continue;
            }

            if (vertexIndex < 0 || vertexIndex >= rotatedVertices.Length)
            {
                continue;
            }

            float axisValue = rotatedVertices[vertexIndex][axisIndex];
            bool matches = expectPositive ? axisValue >= 0f : axisValue <= 0f;
            if (matches)
            {
                results.Add(t);
            }
        }

        return results;
    }

    private static bool TryParseVertexIndex(string objectName, out int vertexIndex)
    {
        // The prefix match ignores case, so "vertex_7" gives 7. A bare "Vertex_" or "Vertex_a"
        // fails, and a negative parse such as "Vertex_-1" is rejected later by the range check.
        vertexIndex = -1;
        if (string.IsNullOrWhiteSpace(objectName))
        {
            return false;
        }

        const string prefix = "Vertex_";
        if (!objectName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return int.TryParse(objectName.Substring(prefix.Length), out vertexIndex);
    }

    /// <summary>
    /// An out-of-range axis falls back to "X"; PerformDiceRoll only passes 0 to 3.
    /// </summary>
    private static string GetCubeAxisName(int axis)
    {
        switch (axis)
        {
            case 0: return "X";
            case 1: return "Y";
            case 2: return "Z";
            case 3: return "W";
            default: return "X";
        }
    }

    /// <summary>
    /// Scales each target by a sine half-wave from 1 up to peak and back. With peak 1.08,
    /// normalized 0.25 gives sin(π/4) ≈ 0.707, a factor of about 1.057, and normalized 0.5 gives
    /// 1.08. Null targets are skipped and unscaled time is used, so the pulse still runs while the
    /// game is paused.
    /// </summary>
    private IEnumerator PulseTransforms(IReadOnlyList<Transform> targets, float peakMultiplier, float durationSeconds)
    {
        if (targets == null || targets.Count == 0)
        {
            yield break;
        }

        var validTargets = new List<Transform>(targets.Count);
        var baseScales = new List<Vector3>(targets.Count);

        for (int i = 0; i < targets.Count; i++)
        {
            Transform target = targets[i];
            if (target == null)
            {
                continue;
            }

            validTargets.Add(target);
            baseScales.Add(target.localScale);
        }

        if (validTargets.Count == 0)
        {
            yield break;
        }

        // The snapshot is published to the fields so StopModeEffectRoutine can undo a pulse that
        // was cut short.
        pulseTargets = validTargets;
        pulseBaseScales = baseScales;

        float elapsed = 0f;
        float duration = Mathf.Max(0.05f, durationSeconds);
        float peak = Mathf.Max(1f, peakMultiplier);

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / duration);
            float wave = Mathf.Sin(normalized * Mathf.PI);
            float scaleFactor = Mathf.Lerp(1f, peak, wave);

            for (int i = 0; i < validTargets.Count; i++)
            {
                Transform target = validTargets[i];
                if (target != null)
                {
                    target.localScale = baseScales[i] * scaleFactor;
                }
            }

            yield return null;
        }

        // Ends on the exact saved scales rather than the last interpolated frame, and clears the
        // snapshot.
        RestorePulseScales();
    }

    /// <summary>
    /// Puts every saved transform back to its recorded scale, then nulls the lists so a repeat call
    /// does nothing.
    /// </summary>
    private void RestorePulseScales()
    {
        if (pulseTargets == null || pulseBaseScales == null)
        {
            return;
        }

        for (int i = 0; i < pulseTargets.Count; i++)
        {
            Transform target = pulseTargets[i];
            if (target != null)
            {
                target.localScale = pulseBaseScales[i];
            }
        }

        pulseTargets = null;
        pulseBaseScales = null;
    }
}
