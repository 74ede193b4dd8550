using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit.Inputs.Readers;

/// <summary>
/// XRI 2D axis reader fed by the thumbstick of the controller at an XR node, with a dead zone and optional inversion.
/// </summary>
public class QuestXriAxis2DReader : MonoBehaviour, IXRInputValueReader<Vector2>
{
    public XRNode node = XRNode.RightHand;
    public float deadzone = 0.16f;
    public bool invertX;
    public bool invertY;

    public Vector2 ReadValue()
    {
        TryReadValue(out Vector2 result);
        return result;
    }

    public bool TryReadValue(out Vector2 result)
    {
        result = Vector2.zero;
        if (!XRRuntimeBootstrap.GetControllerDevice(node).TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 axis) ||
            axis.magnitude < deadzone)
        {
            return false;
        }

        result = new Vector2(invertX ? -axis.x : axis.x, invertY ? -axis.y : axis.y);
        return true;
    }
}
