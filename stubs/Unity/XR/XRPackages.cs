// Stand-in for Unity's XR packages (XR Management, OpenXR, AR Foundation, XR Hands, XR Core Utilities), not the
// packages: no XR runtime is loaded unless a test attaches a stand-in headset (UnityEngine.XR.StandInXRDevices).
using System;

namespace UnityEngine.XR.Management
{
    public abstract class XRLoader : ScriptableObject
    {
    }

    public class XRManagerSettings : ScriptableObject
    {
        private XRLoader standInLoader;

        public bool isInitializationComplete => activeLoader != null;

        public XRLoader activeLoader
        {
            get
            {
                // This stub ties the active loader to XRSettings.isDeviceActive and builds one
                // loader on first use, while XR Management reports the loader it actually
                // initialized; isInitializationComplete follows the same test here.
                if (!XRSettings.isDeviceActive)
                {
                    return null;
                }

                if (standInLoader == null)
                {
                    standInLoader = ScriptableObject.CreateInstance<StandInXRLoader>();
                    standInLoader.name = "Stand-in XR Loader";
                }

                return standInLoader;
            }
        }

        private sealed class StandInXRLoader : XRLoader
        {
        }
    }

    public class XRGeneralSettings : ScriptableObject
    {
        private static XRGeneralSettings instance;
        private XRManagerSettings manager;

        public static XRGeneralSettings Instance
        {
            get
            {
                // The stub creates empty settings on demand, so Instance is never null here,
                // whereas XR Management returns the project's settings asset, which can be null.
                if (instance == null)
                {
                    instance = ScriptableObject.CreateInstance<XRGeneralSettings>();
                }

                return instance;
            }
        }

        public XRManagerSettings Manager
        {
            get
            {
                if (manager == null)
                {
                    manager = ScriptableObject.CreateInstance<XRManagerSettings>();
                }

                return manager;
            }
        }
    }
}

namespace UnityEngine.XR.OpenXR.NativeTypes
{
    public enum XrEnvironmentBlendMode
    {
        Opaque = 1,
        Additive = 2,
        AlphaBlend = 3
    }
}

namespace UnityEngine.XR.OpenXR.Features
{
    using UnityEngine.XR.OpenXR.NativeTypes;

    public abstract class OpenXRFeature : ScriptableObject
    {
        public bool enabled { get; set; } = true;

        protected virtual bool OnInstanceCreate(ulong xrInstance)
        {
            return true;
        }

        protected virtual void OnSessionBegin(ulong xrSession)
        {
        }

        // No OpenXR session exists in the stand-in, so there is nothing to composite.
        protected static void SetEnvironmentBlendMode(XrEnvironmentBlendMode xrEnvironmentBlendMode)
        {
        }
    }
}

namespace UnityEngine.XR.OpenXR
{
    using UnityEngine.XR.OpenXR.Features;

    public class OpenXRSettings : ScriptableObject
    {
        private static OpenXRSettings instance;

        public static OpenXRSettings Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = ScriptableObject.CreateInstance<OpenXRSettings>();
                }

                return instance;
            }
        }

        // No OpenXR runtime loads the project's features here, so none is found.
        public OpenXRFeature GetFeature(Type featureType)
        {
            return null;
        }
    }
}

namespace UnityEngine.XR.ARFoundation
{
    public class ARCameraManager : MonoBehaviour
    {
    }

    public class ARSession : MonoBehaviour
    {
    }
}

namespace UnityEngine.XR.ARSubsystems
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace UnityEngine.XR.Hands
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Unity.XR.CoreUtils
{
    using UnityEngine;

    public class XROrigin : MonoBehaviour
    {
        public Camera Camera { get; set; }
        public GameObject Origin { get; set; }
        public GameObject CameraFloorOffsetObject { get; set; }
    }
}

namespace Unity.XR.CoreUtils.Bindings.Variables
{
    internal static class NamespacePlaceholder
    {
    }
}
