using UnityEngine;

public partial class XRRuntimeBootstrap
{
    [Header("Input")]
    public RotationPlaneInput rotationInput;

    private bool restoreGamepadInputOnExit;

    /// <summary>
    /// While XR runs, the controllers drive the shape through the XR input classes, so the rotation keys'
    /// generic gamepad path is turned off (it would read the controllers a second time) and restored afterwards.
    /// </summary>
    partial void ApplyXrInputRouting(bool xrActive)
    {
        if (rotationInput == null)
        {
            rotationInput = FindObjectOfType<RotationPlaneInput>();
        }

        if (rotationInput == null)
        {
            return;
        }

        if (xrActive)
        {
            // Saved before switching off, so leaving XR turns the gamepad path back on only if it
            // was on when XR started. A path the user had disabled stays disabled.
            restoreGamepadInputOnExit = rotationInput.controllerEnabled;
            rotationInput.controllerEnabled = false;
            return;
        }

        if (restoreGamepadInputOnExit)
        {
            rotationInput.controllerEnabled = true;
            restoreGamepadInputOnExit = false;
        }
    }
}
