/*
 * Forwards rotation-plane remaps, binding lookups and a defaults reset to an assigned
 * RotationPlaneInput. Every method returns without effect when none is assigned. Plane indices
 * from callers are clamped into the RotationPlane4D range before use.
 */
using UnityEngine;

public class InputRemapController : MonoBehaviour
{
    public RotationPlaneInput rotationInput;

    /// <summary>Auto-resolve <see cref="RotationPlaneInput"/> when the component is added or reset in the Inspector.</summary>
    private void Reset()
    {
        if (rotationInput == null)
        {
            rotationInput = FindObjectOfType<RotationPlaneInput>();
        }
    }

    public void RemapKeyboardPlane(int planeIndex, KeyCode negative, KeyCode positive)
    {
        if (rotationInput == null)
        {
            return;
        }

        // Out-of-range indices are clamped rather than rejected, so -1 maps to plane 0 and 9 to
        // plane 5, and a bad index silently acts on an end plane.
        RotationPlane4D plane = (RotationPlane4D)Mathf.Clamp(planeIndex, 0, 5);
        rotationInput.RemapPlane(plane, positive, negative, false, true);
    }

    public void RemapControllerPlane(int planeIndex, KeyCode negative, KeyCode positive)
    {
        if (rotationInput == null)
        {
            return;
        }

        RotationPlane4D plane = (RotationPlane4D)Mathf.Clamp(planeIndex, 0, 5);
        rotationInput.RemapPlane(plane, positive, negative, true, true);
    }

    public bool TryGetBinding(int planeIndex, out RotationPlaneBinding binding)
    {
        binding = null;
        if (rotationInput == null)
        {
            return false;
        }

        RotationPlane4D plane = (RotationPlane4D)Mathf.Clamp(planeIndex, 0, 5);
        return rotationInput.TryGetBinding(plane, out binding);
    }

    public void RestoreDefaults()
    {
        if (rotationInput == null)
        {
            return;
        }

        // Saved bindings are cleared before the defaults are applied and written back to prefs, so
        // the stored and live bindings both end up at the defaults. The move count is reset last.
        rotationInput.ClearSavedBindings();
        rotationInput.ApplyDefaultBindings();
        rotationInput.SaveBindingsToPrefs();
        rotationInput.ResetMoveCount();
    }
}
