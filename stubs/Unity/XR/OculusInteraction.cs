// Stand-in for Meta's Interaction SDK (Oculus.Interaction), not the SDK: components hold what the program injects;
// no hand or controller drives them, so pointer events come only from ProcessPointerEvent calls.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Oculus.Interaction
{
    public enum PointerEventType
    {
        Hover,
        Unhover,
        Select,
        Unselect,
        Move,
        Cancel
    }

    public struct PointerEvent
    {
        public PointerEvent(int identifier, PointerEventType type, Pose pose, object data = null)
        {
            Identifier = identifier;
            Type = type;
            Pose = pose;
            Data = data;
        }

        public int Identifier { get; }
        public PointerEventType Type { get; }
        public Pose Pose { get; }
        public object Data { get; }
    }

    public class Grabbable : MonoBehaviour
    {
        public event Action<PointerEvent> WhenPointerEventRaised;

        public int MaxGrabPoints { get; set; } = -1;
        public Rigidbody Rigidbody { get; private set; }
        public Transform Transform { get; private set; }
        public bool KinematicWhileSelected { get; private set; } = true;
        public bool ThrowWhenUnselected { get; private set; } = true;
        public GrabFreeTransformer OneGrabTransformer { get; private set; }

        public void InjectOptionalRigidbody(Rigidbody rigidbody) => Rigidbody = rigidbody;
        public void InjectOptionalTargetTransform(Transform targetTransform) => Transform = targetTransform;
        public void InjectOptionalKinematicWhileSelected(bool kinematicWhileSelected) => KinematicWhileSelected = kinematicWhileSelected;
        public void InjectOptionalThrowWhenUnselected(bool throwWhenUnselected) => ThrowWhenUnselected = throwWhenUnselected;
        public void InjectOptionalOneGrabTransformer(GrabFreeTransformer transformer) => OneGrabTransformer = transformer;

        /// <summary>
        /// Only raises the event; unlike the SDK, whose Grabbable tracks grab points and moves its
        /// target or rigidbody through its transformers on select and move events, this stub
        /// changes no transform.
        /// </summary>
        public void ProcessPointerEvent(PointerEvent evt)
        {
            WhenPointerEventRaised?.Invoke(evt);
        }
    }

    /// <summary>
    /// Empty here; the SDK's free transformer applies the grabbing pose to the target transform.
    /// </summary>
    public class GrabFreeTransformer : MonoBehaviour
    {
    }

    public class GrabInteractable : MonoBehaviour
    {
        public Rigidbody Rigidbody { get; private set; }
        public Grabbable PointableElement { get; private set; }
        public bool UseClosestPointAsGrabSource { get; set; }
        public bool ResetGrabOnGrabsUpdated { get; set; } = true;

        public void InjectRigidbody(Rigidbody rigidbody) => Rigidbody = rigidbody;
        public void InjectOptionalPointableElement(Grabbable pointableElement) => PointableElement = pointableElement;
    }

    public class DistanceGrabInteractable : MonoBehaviour
    {
        public Rigidbody Rigidbody { get; private set; }
        public Grabbable PointableElement { get; private set; }

        public void InjectRigidbody(Rigidbody rigidbody) => Rigidbody = rigidbody;
        public void InjectOptionalPointableElement(Grabbable pointableElement) => PointableElement = pointableElement;
    }

    public class RayInteractor : MonoBehaviour
    {
        private static int nextIdentifier = 1;
        private int identifier;

        public int Identifier => identifier != 0 ? identifier : identifier = nextIdentifier++;
    }

    public interface IRayInteractable
    {
    }

    public class RayInteractable : MonoBehaviour, IRayInteractable
    {
    }

    public class RayInteractorRayVisual : MonoBehaviour
    {
    }

    public class RayInteractorCursorVisual : MonoBehaviour
    {
    }

    public class RayInteractorPinchVisual : MonoBehaviour
    {
    }

    public class HandRayInteractorCursorVisual : MonoBehaviour
    {
    }

    public class PointableCanvas : MonoBehaviour
    {
        public Canvas Canvas { get; private set; }

        public void InjectCanvas(Canvas canvas) => Canvas = canvas;
    }

    public class PointableCanvasModule : BaseInputModule
    {
        /// <summary>
        /// Never raised in this stub, which starts no pointers and sends no UI events; the SDK's
        /// module raises it for each new pointer over a pointable canvas.
        /// </summary>
        public static event Action<Pointer> WhenPointerStarted;

        public bool ExclusiveMode { get; set; }

        public class Pointer
        {
            public Pointer(int identifier)
            {
                Identifier = identifier;
            }

            public int Identifier { get; }
            public event Action<PointerEventData> WhenUpdated;
            public event Action WhenDisposed;
        }
    }
}

namespace Oculus.Interaction.Grab
{
    [Flags]
    public enum GrabTypeFlags
    {
        None = 0,
        Pinch = 1 << 0,
        Palm = 1 << 1,
        All = Pinch | Palm
    }
}

namespace Oculus.Interaction.HandGrab
{
    using Oculus.Interaction.Grab;

    public class HandGrabInteractable : MonoBehaviour
    {
        public Rigidbody Rigidbody { get; private set; }
        public Grabbable PointableElement { get; private set; }
        public GrabTypeFlags SupportedGrabTypes { get; private set; } = GrabTypeFlags.All;

        public void InjectRigidbody(Rigidbody rigidbody) => Rigidbody = rigidbody;
        public void InjectOptionalPointableElement(Grabbable pointableElement) => PointableElement = pointableElement;
        public void InjectSupportedGrabTypes(GrabTypeFlags supportedGrabTypes) => SupportedGrabTypes = supportedGrabTypes;
    }

    public class DistanceHandGrabInteractable : MonoBehaviour
    {
        public Rigidbody Rigidbody { get; private set; }
        public Grabbable PointableElement { get; private set; }

        public void InjectRigidbody(Rigidbody rigidbody) => Rigidbody = rigidbody;
        public void InjectOptionalPointableElement(Grabbable pointableElement) => PointableElement = pointableElement;
    }
}

namespace Oculus.Interaction.Input
{
    using UnityEngine.XR;

    public enum Handedness
    {
        Left = 0,
        Right = 1
    }

    /// <summary>Reads the stand-in XR controller at its hand's node (UnityEngine.XR.StandInXRDevices).</summary>
    public class ControllerRef : MonoBehaviour
    {
        public Handedness Handedness { get; set; }

        public bool IsConnected => Device.isValid;

        public bool TryGetPose(out Pose pose)
        {
            return TryReadPose(CommonUsages.devicePosition, CommonUsages.deviceRotation, out pose);
        }

        public bool TryGetPointerPose(out Pose pose)
        {
            return TryReadPose(new InputFeatureUsage<Vector3>("pointerPosition"), new InputFeatureUsage<Quaternion>("pointerRotation"), out pose);
        }

        private InputDevice Device => InputDevices.GetDeviceAtXRNode(Handedness == Handedness.Left ? XRNode.LeftHand : XRNode.RightHand);

        private bool TryReadPose(InputFeatureUsage<Vector3> positionUsage, InputFeatureUsage<Quaternion> rotationUsage, out Pose pose)
        {
            pose = default;
            InputDevice device = Device;
            if (!device.TryGetFeatureValue(positionUsage, out Vector3 position) || !device.TryGetFeatureValue(rotationUsage, out Quaternion rotation))
            {
                return false;
            }

            pose = new Pose(position, rotation);
            return true;
        }
    }
}

namespace Oculus.Interaction.Locomotion
{
    internal static class NamespacePlaceholder
    {
    }
}
