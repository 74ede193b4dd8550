/*
 * Polls whether an XR runtime looks active, first in Awake (run very early by its execution
 * order), then on a throttled Update interval and after the app resumes. On each change it calls
 * the partial ApplyXrInputRouting and re-applies the camera background. The background is applied
 * to targetCamera (Camera.main when unset) only while XR is active, unless forced. Passthrough
 * clears to transparent black and enables the OpenXR blend feature, AR Foundation components, Meta
 * OVR passthrough and the Meta OpenXR camera feature. Otherwise it uses the solid colour and turns
 * off the last three of those.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.Management;
using UnityEngine.XR.OpenXR;
using UnityEngine.XR.OpenXR.Features;

/// <summary>
/// Tracks whether an XR runtime is running, resolves the controller devices and owns the XR camera
/// background: passthrough (transparent clear, AR Foundation camera, Meta passthrough) or a solid colour.
/// Without an XR runtime it stays idle and leaves the desktop camera as the scene set it.
/// </summary>
[DefaultExecutionOrder(-32000)]
public partial class XRRuntimeBootstrap : MonoBehaviour
{
    private const string MetaOpenXrCameraFeatureTypeName = "UnityEngine.XR.OpenXR.Features.Meta.ARCameraFeature, Unity.XR.MetaOpenXR";
    private const string OvrManagerTypeName = "OVRManager, Oculus.VR";
    private const string OvrPassthroughLayerTypeName = "OVRPassthroughLayer, Oculus.VR";

    /// <summary>
    /// Reused scratch list, refilled on every GetControllerDevice call.
    /// </summary>
    private static readonly List<InputDevice> DeviceBuffer = new List<InputDevice>();

    [Header("References")]
    public Camera targetCamera;

    [Header("Background")]
    public bool passthroughEnabled = true;
    public Color solidBackgroundColor = new Color(0.02f, 0.02f, 0.03f, 1f);

    [Header("Runtime")]
    public float stateRefreshIntervalSeconds = 1f;

    /// <summary>
    /// Unscaled time at which Update next polls; every RefreshXrState call pushes it forward.
    /// </summary>
    private float nextStateRefreshAt;
    /// <summary>
    /// False until the first RefreshXrState, which makes that first call count as a change even
    /// when XR is inactive.
    /// </summary>
    private bool xrStateResolved;

    public bool IsXrActive { get; private set; }

    private void Awake()
    {
        EnsureCamera();
        RefreshXrState(true);
    }

    private void Update()
    {
        if (Time.unscaledTime >= nextStateRefreshAt)
        {
            RefreshXrState(false);
        }
    }

    private void OnApplicationPause(bool paused)
    {
        if (!paused)
        {
            RefreshAfterRuntimeResume();
        }
    }

    public static bool IsRuntimeLikelyActive()
    {
        // A device reported active, or an XR Management loader already active, counts as a running
        // runtime.
        if (XRSettings.isDeviceActive)
        {
            return true;
        }

        XRGeneralSettings settings = XRGeneralSettings.Instance;
        return settings != null && settings.Manager != null && settings.Manager.activeLoader != null;
    }

    /// <summary>
    /// The controller at a hand node; a controller is preferred over other devices (tracked hands) at that node.
    /// </summary>
    public static InputDevice GetControllerDevice(XRNode node)
    {
        InputDevices.GetDevicesAtXRNode(node, DeviceBuffer);
        InputDevice fallback = default;
        for (int i = 0; i < DeviceBuffer.Count; i++)
        {
            InputDevice device = DeviceBuffer[i];
            if (!device.isValid)
            {
                continue;
            }

            if ((device.characteristics & InputDeviceCharacteristics.Controller) != 0)
            {
                // The first valid device with the Controller flag wins; otherwise the first valid
                // device of any kind is returned, or an invalid default when there is none.
                return device;
            }

            if (!fallback.isValid)
            {
                fallback = device;
            }
        }

        return fallback;
    }

    /// <summary>
    /// The head position for placing content, raised to minHeight when tracking reports the head near the floor origin.
    /// </summary>
    public static Vector3 ResolveComfortHeadWorldPosition(Camera camera, float minHeight)
    {
        Vector3 head = camera != null ? camera.transform.position : Vector3.zero;
        // Only the height changes; for example, a null camera with minHeight 1.4 gives (0, 1.4,
        // 0).
        head.y = Mathf.Max(head.y, minHeight);
        return head;
    }

    public static void ForceDisplaySubsystemTransparentForPassthrough()
    {
        SetOpenXrFeatureEnabled(typeof(PassthroughBlendFeature), true);
    }

    public static void EnsureArFoundationPassthroughComponents(Camera camera)
    {
        if (camera == null)
        {
            return;
        }

        ARCameraManager cameraManager = camera.GetComponent<ARCameraManager>();
        if (cameraManager == null)
        {
            cameraManager = camera.gameObject.AddComponent<ARCameraManager>();
        }

        cameraManager.enabled = true;

        // The search includes inactive objects, so a disabled session is reactivated rather than
        // duplicated.
        ARSession session = FindObjectOfType<ARSession>(true);
        if (session == null)
        {
            session = new GameObject("AR Session").AddComponent<ARSession>();
        }

        session.gameObject.SetActive(true);
        session.enabled = true;
    }

    public static void DisableArFoundationPassthroughComponents(Camera camera)
    {
        ARCameraManager cameraManager = camera != null ? camera.GetComponent<ARCameraManager>() : null;
        if (cameraManager != null)
        {
            cameraManager.enabled = false;
        }
    }

    public static void TryEnableMetaPassthrough(Camera camera)
    {
        TrySetMetaPassthroughEnabled(camera, true);
    }

    /// <summary>
    /// Switches Insight passthrough of the Meta XR Core SDK when that SDK is part of the build.
    /// </summary>
    public static void TrySetMetaPassthroughEnabled(Camera camera, bool enabled)
    {
        Type managerType = Type.GetType(OvrManagerTypeName);
        if (managerType == null)
        {
            return;
        }

        // Reflection sets the static property only where it exists; the null-conditional call
        // skips a missing property.
        managerType.GetProperty("isInsightPassthroughEnabled", BindingFlags.Public | BindingFlags.Static)?.SetValue(null, enabled);
        Type layerType = Type.GetType(OvrPassthroughLayerTypeName);
        if (layerType == null || camera == null)
        {
            return;
        }

        Component layer = camera.GetComponent(layerType);
        // A passthrough layer is added only when enabling; disabling never creates one.
        if (layer == null && enabled)
        {
            layer = camera.gameObject.AddComponent(layerType);
        }

        if (layer is Behaviour behaviour)
        {
            behaviour.enabled = enabled;
        }
    }

    public static void EnsureMetaOpenXrPassthroughLayer()
    {
        SetOpenXrFeatureEnabled(Type.GetType(MetaOpenXrCameraFeatureTypeName), true);
    }

    public static void DisableMetaOpenXrPassthroughLayer()
    {
        SetOpenXrFeatureEnabled(Type.GetType(MetaOpenXrCameraFeatureTypeName), false);
    }

    public void SetPassthroughEnabled(bool enabled)
    {
        passthroughEnabled = enabled;
        ApplyCameraBackground(false);
    }

    public bool IsPassthroughEnabled()
    {
        return passthroughEnabled;
    }

    public void SetSolidBackgroundColor(Color color)
    {
        solidBackgroundColor = color;
        ApplyCameraBackground(false);
    }

    public void RefreshAfterRuntimeResume()
    {
        EnsureCamera();
        RefreshXrState(true);
    }

    /// <summary>
    /// Reads the runtime state; on a change (or when forced) routes input and re-applies the camera background.
    /// </summary>
    public void RefreshXrState(bool forceRetry)
    {
        // Scheduling the next poll at least 0.1 s ahead keeps a zero or negative interval from
        // polling every frame.
        nextStateRefreshAt = Time.unscaledTime + Mathf.Max(0.1f, stateRefreshIntervalSeconds);
        bool active = IsRuntimeLikelyActive();
        bool changed = !xrStateResolved || active != IsXrActive;
        IsXrActive = active;
        xrStateResolved = true;
        if (changed)
        {
            // Input routing follows only real state changes, while the background is also
            // re-applied when forceRetry is set, as on resume.
            ApplyXrInputRouting(active);
        }

        if (changed || forceRetry)
        {
            ApplyCameraBackground(false);
        }
    }

    /// <summary>
    /// Sets up passthrough on the target camera now, with or without a running XR runtime.
    /// </summary>
    public void ForceEnsurePassthroughSetupForTests()
    {
        EnsureCamera();
        passthroughEnabled = true;
        // Passing true applies the passthrough setup even when no XR runtime is active.
        ApplyCameraBackground(true);
    }

    partial void ApplyXrInputRouting(bool xrActive);

    private void EnsureCamera()
    {
        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }
    }

    private void ApplyCameraBackground(bool evenWithoutXr)
    {
        // Without an active XR runtime, the camera is left as the scene set it unless the caller
        // forces the update.
        if (targetCamera == null || (!IsXrActive && !evenWithoutXr))
        {
            return;
        }

        // Both branches use a solid-colour clear; the passthrough branch sets that colour's alpha
        // to zero.
        targetCamera.clearFlags = CameraClearFlags.SolidColor;
        if (passthroughEnabled)
        {
            targetCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            ForceDisplaySubsystemTransparentForPassthrough();
            EnsureArFoundationPassthroughComponents(targetCamera);
            TryEnableMetaPassthrough(targetCamera);
            EnsureMetaOpenXrPassthroughLayer();
            return;
        }

        targetCamera.backgroundColor = solidBackgroundColor;
        DisableArFoundationPassthroughComponents(targetCamera);
        TrySetMetaPassthroughEnabled(targetCamera, false);
        DisableMetaOpenXrPassthroughLayer();
    }

    private static void SetOpenXrFeatureEnabled(Type featureType, bool enabled)
    {
        // A null type, as when Type.GetType cannot resolve the Meta type, or a feature absent from
        // the OpenXR settings changes nothing.
        OpenXRFeature feature = featureType != null ? OpenXRSettings.Instance.GetFeature(featureType) : null;
        if (feature != null)
        {
            feature.enabled = enabled;
        }
    }
}
