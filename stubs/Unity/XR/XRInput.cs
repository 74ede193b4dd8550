// Stand-in for Unity's UnityEngine.XR input API (not Unity): no headset or controller unless a test attaches
// a stand-in device through StandInXRDevices and sets its feature values.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode
    {
        LeftEye = 0,
        RightEye = 1,
        CenterEye = 2,
        Head = 3,
        LeftHand = 4,
        RightHand = 5,
        GameController = 6,
        TrackingReference = 7,
        HardwareTracker = 8
    }

    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0,
        HeadMounted = 1,
        Camera = 2,
        HeldInHand = 4,
        HandTracking = 8,
        EyeTracking = 16,
        TrackedDevice = 32,
        Controller = 64,
        TrackingReference = 128,
        Left = 256,
        Right = 512,
        Simulated6DOF = 1024
    }

    [Flags]
    public enum InputTrackingState : uint
    {
        None = 0,
        Position = 1,
        Rotation = 2,
        Velocity = 4,
        AngularVelocity = 8,
        Acceleration = 16,
        AngularAcceleration = 32,
        All = 63
    }

    public struct InputFeatureUsage
    {
        internal InputFeatureUsage(string name, Type type)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }
        public Type type { get; }
    }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string usageName)
        {
            name = usageName;
        }

        public string name { get; set; }
    }

    public static class CommonUsages
    {
        public static InputFeatureUsage<bool> isTracked = new InputFeatureUsage<bool>("IsTracked");
        public static InputFeatureUsage<bool> primaryButton = new InputFeatureUsage<bool>("PrimaryButton");
        public static InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
        public static InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static InputFeatureUsage<bool> userPresence = new InputFeatureUsage<bool>("UserPresence");
        public static InputFeatureUsage<InputTrackingState> trackingState = new InputFeatureUsage<InputTrackingState>("TrackingState");
        public static InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
        public static InputFeatureUsage<float> grip = new InputFeatureUsage<float>("Grip");
        public static InputFeatureUsage<Vector2> primary2DAxis = new InputFeatureUsage<Vector2>("Primary2DAxis");
        public static InputFeatureUsage<Vector3> devicePosition = new InputFeatureUsage<Vector3>("DevicePosition");
        public static InputFeatureUsage<Quaternion> deviceRotation = new InputFeatureUsage<Quaternion>("DeviceRotation");
    }

    public struct InputDevice
    {
        private readonly StandInXRDevice device;

        internal InputDevice(StandInXRDevice device)
        {
            this.device = device;
        }

        public bool isValid => device != null && device.Attached;
        public string name => device?.name;
        public string manufacturer => device?.manufacturer;
        public string serialNumber => device?.serialNumber;
        public InputDeviceCharacteristics characteristics => device?.characteristics ?? InputDeviceCharacteristics.None;

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) => TryGet(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) => TryGet(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector2> usage, out Vector2 value) => TryGet(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector3> usage, out Vector3 value) => TryGet(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Quaternion> usage, out Quaternion value) => TryGet(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<InputTrackingState> usage, out InputTrackingState value) => TryGet(usage.name, out value);

        public bool TryGetFeatureUsages(List<InputFeatureUsage> featureUsages)
        {
            featureUsages.Clear();
            if (!isValid)
            {
                return false;
            }

            foreach (KeyValuePair<string, object> feature in device.Features)
            {
                featureUsages.Add(new InputFeatureUsage(feature.Key, feature.Value.GetType()));
            }

            return true;
        }

        public bool SendHapticImpulse(uint channel, float amplitude, float duration = 1f)
        {
            if (!isValid)
            {
                return false;
            }

            // Records the impulse with its amplitude clamped to 0–1 instead of driving hardware,
            // and reports success for any attached device; Unity returns false when the device has
            // no haptic support.
            device.HapticImpulses.Add(new StandInHapticImpulse(channel, Mathf.Clamp01(amplitude), duration));
            return true;
        }

        private bool TryGet<T>(string usageName, out T value)
        {
            value = default;
            if (!isValid || usageName == null || !device.Features.TryGetValue(usageName, out object stored) || !(stored is T typed))
            {
                return false;
            }

            value = typed;
            return true;
        }
    }

    public static class InputDevices
    {
        public static event Action<InputDevice> deviceConnected;
        public static event Action<InputDevice> deviceDisconnected;
        public static event Action<InputDevice> deviceConfigChanged;

        public static InputDevice GetDeviceAtXRNode(XRNode node)
        {
            foreach (StandInXRDevice device in StandInXRDevices.attached)
            {
                if (device.node == node)
                {
                    return device.inputDevice;
                }
            }

            return default;
        }

        public static void GetDevicesAtXRNode(XRNode node, List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
            foreach (StandInXRDevice device in StandInXRDevices.attached)
            {
                if (device.node == node)
                {
                    inputDevices.Add(device.inputDevice);
                }
            }
        }

        public static void GetDevices(List<InputDevice> inputDevices)
        {
            GetDevicesWithCharacteristics(InputDeviceCharacteristics.None, inputDevices);
        }

        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desiredCharacteristics, List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
            foreach (StandInXRDevice device in StandInXRDevices.attached)
            {
                if ((device.characteristics & desiredCharacteristics) == desiredCharacteristics)
                {
                    inputDevices.Add(device.inputDevice);
                }
            }
        }

        internal static void RaiseConnected(InputDevice device) => deviceConnected?.Invoke(device);
        internal static void RaiseDisconnected(InputDevice device) => deviceDisconnected?.Invoke(device);
        internal static void RaiseConfigChanged(InputDevice device) => deviceConfigChanged?.Invoke(device);
    }

    public static class XRSettings
    {
        public static bool enabled => isDeviceActive;
        public static bool isDeviceActive => StandInXRDevices.Headset != null;
        public static string loadedDeviceName => StandInXRDevices.Headset?.name ?? string.Empty;
    }

    /// <summary>Stand-in only (not Unity): lets a test attach XR devices whose feature values it sets.</summary>
    public static class StandInXRDevices
    {
        internal static readonly List<StandInXRDevice> attached = new List<StandInXRDevice>();

        static StandInXRDevices()
        {
            UnityEngine.StandIn.Host.OnReset(DetachAll);
        }

        internal static StandInXRDevice Headset => attached.Find(d => (d.characteristics & InputDeviceCharacteristics.HeadMounted) != 0);

        public static StandInXRDevice Attach(XRNode node, InputDeviceCharacteristics characteristics, string name = "Stand-in XR Device")
        {
            var device = new StandInXRDevice(node, characteristics, name);
            attached.Add(device);
            InputDevices.RaiseConnected(device.inputDevice);
            return device;
        }

        public static void DetachAll()
        {
            while (attached.Count > 0)
            {
                attached[attached.Count - 1].Detach();
            }
        }
    }

    public readonly struct StandInHapticImpulse
    {
        public readonly uint channel;
        public readonly float amplitude;
        public readonly float duration;

        public StandInHapticImpulse(uint channel, float amplitude, float duration)
        {
            this.channel = channel;
            this.amplitude = amplitude;
            this.duration = duration;
        }
    }

    /// <summary>Stand-in only (not Unity): one attached device; Set feeds the values TryGetFeatureValue reads.</summary>
    public sealed class StandInXRDevice
    {
        internal readonly Dictionary<string, object> Features = new Dictionary<string, object>();
        public readonly XRNode node;
        public readonly InputDeviceCharacteristics characteristics;
        public readonly string name;
        public string manufacturer = "Stand-in";
        public string serialNumber = string.Empty;
        public readonly List<StandInHapticImpulse> HapticImpulses = new List<StandInHapticImpulse>();

        internal StandInXRDevice(XRNode node, InputDeviceCharacteristics characteristics, string name)
        {
            this.node = node;
            this.characteristics = characteristics;
            this.name = name;
        }

        internal bool Attached => StandInXRDevices.attached.Contains(this);
        public InputDevice inputDevice => new InputDevice(this);

        public StandInXRDevice Set<T>(InputFeatureUsage<T> usage, T value) where T : struct
        {
            bool added = !Features.ContainsKey(usage.name);
            Features[usage.name] = value;
            if (added && Attached)
            {
                InputDevices.RaiseConfigChanged(inputDevice);
            }

            return this;
        }

        public void Detach()
        {
            if (StandInXRDevices.attached.Remove(this))
            {
                InputDevices.RaiseDisconnected(inputDevice);
            }
        }
    }
}
