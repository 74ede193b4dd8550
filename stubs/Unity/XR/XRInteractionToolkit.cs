// Stand-in for Unity's XR Interaction Toolkit package (not the package): interactors and the XR UI input module
// hold the settings the program gives them; with no XR device they never hit or press anything.
using UnityEngine.EventSystems;

namespace UnityEngine.XR.Interaction.Toolkit
{
    public class XRInteractionManager : MonoBehaviour
    {
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Inputs.Readers
{
    public interface IXRInputValueReader
    {
    }

    public interface IXRInputValueReader<TValue> : IXRInputValueReader where TValue : struct
    {
        TValue ReadValue();
        bool TryReadValue(out TValue value);
    }

    public interface IXRInputButtonReader : IXRInputValueReader<float>
    {
        bool ReadIsPerformed();
        bool ReadWasPerformedThisFrame();
        bool ReadWasCompletedThisFrame();
    }

    public abstract class XRInputValueReader
    {
        public enum InputSourceMode
        {
            Unused,
            InputAction,
            InputActionReference,
            ObjectReference,
            ManualValue
        }

        protected XRInputValueReader(string name, InputSourceMode inputSourceMode)
        {
            this.name = name;
            this.inputSourceMode = inputSourceMode;
        }

        public string name { get; set; }
        public InputSourceMode inputSourceMode { get; set; }
    }

    public class XRInputValueReader<TValue> : XRInputValueReader where TValue : struct
    {
        private IXRInputValueReader<TValue> objectReference;

        public XRInputValueReader(string name = null, InputSourceMode inputSourceMode = InputSourceMode.InputActionReference)
            : base(name, inputSourceMode)
        {
        }

        public void SetObjectReference(IXRInputValueReader<TValue> value)
        {
            objectReference = value;
        }

        public TValue ReadValue()
        {
            // In this stub only the ObjectReference mode with a reference set gives a value, and
            // every other mode gives default, unlike the toolkit, which reads the bound input
            // action or the manual value in those modes.
            return inputSourceMode == InputSourceMode.ObjectReference && objectReference != null ? objectReference.ReadValue() : default;
        }
    }

    public class XRInputButtonReader
    {
        public enum InputSourceMode
        {
            Unused,
            InputAction,
            InputActionReference,
            ObjectReference,
            ManualValue
        }

        private IXRInputButtonReader objectReference;

        public XRInputButtonReader(string name = null, string valueName = null, bool wantsInitialStateCallback = false, InputSourceMode inputSourceMode = InputSourceMode.InputActionReference)
        {
            this.name = name;
            this.inputSourceMode = inputSourceMode;
        }

        public string name { get; set; }
        public InputSourceMode inputSourceMode { get; set; }

        public void SetObjectReference(IXRInputButtonReader value)
        {
            objectReference = value;
        }

        public bool ReadIsPerformed()
        {
            // As with ReadValue above, every mode except a set ObjectReference reads as not
            // performed here, while the toolkit reads the bound input action.
            return inputSourceMode == InputSourceMode.ObjectReference && objectReference != null && objectReference.ReadIsPerformed();
        }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactors
{
    using UnityEngine.XR.Interaction.Toolkit.Inputs.Readers;

    public abstract class XRBaseInteractor : MonoBehaviour
    {
        public XRInteractionManager interactionManager { get; set; }
    }

    public abstract class XRBaseInputInteractor : XRBaseInteractor
    {
        public enum InputTriggerType
        {
            State,
            StateChange,
            Toggle,
            Sticky
        }

        public InputTriggerType selectActionTrigger { get; set; } = InputTriggerType.StateChange;
        public XRInputButtonReader selectInput { get; set; } = new XRInputButtonReader("Select");
        public XRInputButtonReader activateInput { get; set; } = new XRInputButtonReader("Activate");
    }

    public class XRRayInteractor : XRBaseInputInteractor
    {
        public enum LineType
        {
            StraightLine,
            ProjectileCurve,
            BezierCurve
        }

        public enum HitDetectionType
        {
            Raycast,
            SphereCast,
            ConeCast
        }

        public float maxRaycastDistance { get; set; } = 30f;
        public bool enableUIInteraction { get; set; } = true;
        public LayerMask raycastMask { get; set; } = -1;
        public LineType lineType { get; set; }
        public HitDetectionType hitDetectionType { get; set; }
        public QueryTriggerInteraction raycastTriggerInteraction { get; set; } = QueryTriggerInteraction.Ignore;
        public Transform rayOriginTransform { get; set; }
        public XRInputButtonReader uiPressInput { get; set; } = new XRInputButtonReader("UI Press");
        public XRInputValueReader<Vector2> uiScrollInput { get; set; } = new XRInputValueReader<Vector2>("UI Scroll");

        // The stand-in draws no UI for a ray to hit.
        public bool TryGetCurrentUIRaycastResult(out RaycastResult raycastResult)
        {
            raycastResult = default;
            return false;
        }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactables
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Transformers
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.UI
{
    public class XRUIInputModule : BaseInputModule
    {
        public enum ActiveInputMode
        {
            None,
            InputManagerBindings,
            InputSystemActions,
            Both
        }

        public bool enableXRInput { get; set; } = true;
        public bool enableMouseInput { get; set; } = true;
        public bool enableTouchInput { get; set; } = true;
        public ActiveInputMode activeInputMode { get; set; } = ActiveInputMode.InputManagerBindings;
    }

    public class TrackedDeviceGraphicRaycaster : BaseRaycaster
    {
    }
}
