/*
 * Samples the controller at most once per frame, whether driven by Update or by any read call, and
 * keeps the previous frame's pressed state so press and release edges can be reported. A press
 * counts when the primary button is down or the trigger reaches the threshold.
 */
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit.Inputs.Readers;

/// <summary>
/// XRI button reader fed by the controller at an XR node: its primary button and/or its trigger past a threshold.
/// </summary>
public class QuestXriButtonReader : MonoBehaviour, IXRInputButtonReader
{
    public XRNode node = XRNode.RightHand;
    public bool useTrigger;
    public bool usePrimaryButton = true;
    public float triggerThreshold = 0.72f;

    private int sampledFrame = -1;
    private bool performed;
    private bool performedLastFrame;
    private float value;

    private void Update()
    {
        Sample();
    }

    public bool ReadIsPerformed()
    {
        Sample();
        return performed;
    }

    public bool ReadWasPerformedThisFrame()
    {
        Sample();
        return performed && !performedLastFrame;
    }

    public bool ReadWasCompletedThisFrame()
    {
        Sample();
        return !performed && performedLastFrame;
    }

    public float ReadValue()
    {
        Sample();
        return value;
    }

    public bool TryReadValue(out float result)
    {
        Sample();
        result = value;
        return value > 0f;
    }

    private void Sample()
    {
        // A second call in the same frame returns without resampling; resampling would copy
        // performed into performedLastFrame and erase the edge.
        if (sampledFrame == Time.frameCount)
        {
            return;
        }

        sampledFrame = Time.frameCount;
        performedLastFrame = performed;
        InputDevice device = XRRuntimeBootstrap.GetControllerDevice(node);
        float trigger = 0f;
        bool triggerPressed = useTrigger && device.TryGetFeatureValue(CommonUsages.trigger, out trigger) && trigger >= triggerThreshold;
        bool primaryPressed = usePrimaryButton && device.TryGetFeatureValue(CommonUsages.primaryButton, out bool primary) && primary;
        performed = triggerPressed || primaryPressed;
        // The trigger level is reported even below the threshold, so TryReadValue can return true
        // while performed is false, for example with the trigger at 0.4 and a threshold of 0.72.
        value = primaryPressed ? 1f : (useTrigger ? trigger : 0f);
    }
}
