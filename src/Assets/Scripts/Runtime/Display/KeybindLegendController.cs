/*
 * Builds a plain-text key legend into a TMP_Text from the current rotation-input, mode and
 * challenge settings. Start fills any unassigned reference by scene lookup and then calls Refresh
 * once. After that the text changes only when Refresh is called again, for example from the
 * context menu, so later remaps are not shown until then. A missing rotation input is reported in
 * the text, while the mode and challenge sections are simply left out when their manager is
 * absent.
 */
using System.Text;
using TMPro;
using UnityEngine;

public class KeybindLegendController : MonoBehaviour
{
    [Header("References")]
    public RotationPlaneInput rotationInput;
    public ModeManager modeManager;
    public TesseractChallengeManager challengeManager;
    public TMP_Text legendText;

    /// <summary>
    /// When false, the Modes section is omitted even if a ModeManager was found.
    /// </summary>
    public bool includeModeKeys = true;
    /// <summary>
    /// Gates both the per-binding Pad lines, which also need controllerEnabled, and the fixed
    /// gamepad help lines.
    /// </summary>
    public bool includeControllerBindings = true;

    private void Start()
    {
        if (rotationInput == null)
        {
            rotationInput = FindObjectOfType<RotationPlaneInput>();
        }

        if (modeManager == null)
        {
            modeManager = FindObjectOfType<ModeManager>();
        }

        if (challengeManager == null)
        {
            challengeManager = FindObjectOfType<TesseractChallengeManager>();
        }

        Refresh();
    }

    [ContextMenu("Refresh Legend")]
    public void Refresh()
    {
        // Without a target text nothing is built, and no error is raised.
        if (legendText == null)
        {
            return;
        }

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("4D Rotation");

        if (rotationInput != null)
        {
            sb.AppendLine(rotationInput.controllerEnabled ? "Input: Controller / Gamepad / XR" : "Input: Keyboard/Mouse");
            sb.AppendLine(GenericGamepadInput.FormatConnectedGamepadSummary());
            // Keyboard and pad lines are added independently for each binding. With both inputs
            // enabled, each plane gets a line with its negative/positive keys followed by an
            // indented Pad line.
            foreach (RotationPlaneBinding binding in rotationInput.bindings)
            {
                if (binding == null)
                {
                    continue;
                }

                if (rotationInput.keyboardEnabled)
                {
                    sb.AppendLine($"{binding.plane}: {binding.negativeKey}/{binding.positiveKey}");
                }

                if (includeControllerBindings && rotationInput.controllerEnabled)
                {
                    sb.AppendLine($"  Pad: {binding.controllerNegativeKey}/{binding.controllerPositiveKey}");
                }
            }

            if (rotationInput.mouseEnabled)
            {
                sb.AppendLine("Mouse: Left drag = XY/XZ");
                // The Alt line appears only when mouse input and alternate W planes are both
                // enabled.
                if (rotationInput.mouseUseAlternateWPlanes)
                {
                    sb.AppendLine($"Alt + Left drag = XW/YW ({rotationInput.mouseAlternatePlaneModifier})");
                }
            }

            // These lines are fixed text shown whenever includeControllerBindings is set,
            // regardless of controllerEnabled.
            if (includeControllerBindings)
            {
                sb.AppendLine("Gamepad: left stick = 3D rotate; right stick = 4D folds; triggers = scale; shoulders = cycle axes.");
                sb.AppendLine("Families: Xbox, PlayStation, Switch, Oculus/XR controllers, and generic HID gamepads where Unity exposes them.");
            }
        }
        else
        {
            sb.AppendLine("Rotation input not assigned.");
        }

        if (includeModeKeys && modeManager != null)
        {
            // A blank line separates each section from the one before it.
            sb.AppendLine();
            sb.AppendLine("Modes");
            sb.AppendLine($"Explore: {modeManager.exploreKey}");
            sb.AppendLine($"Manipulate: {modeManager.manipulateKey}");
            sb.AppendLine($"Dice: {modeManager.diceKey}");
            sb.AppendLine($"AutoRotate: {modeManager.autoRotateKey}");
            sb.AppendLine($"Highlight: {modeManager.highlightKey}");
        }

        if (challengeManager != null)
        {
            sb.AppendLine();
            sb.AppendLine("Challenge");
            sb.AppendLine($"Retry: {challengeManager.retryKey}");
            sb.AppendLine($"Pause: {challengeManager.pauseKey}");
            sb.AppendLine($"Practice: {challengeManager.practiceToggleKey}");
        }

        // The whole legend replaces the previous text in a single assignment.
        legendText.text = sb.ToString();
    }
}
