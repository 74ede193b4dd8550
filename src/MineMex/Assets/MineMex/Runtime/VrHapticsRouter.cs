/*
 * Sends short haptic pulses to the left and right XR controllers. Each public pulse call is
 * counted, then SendPulse checks the enable flag and whether XR is active. It applies a separate
 * cooldown per hand, refreshes the cached device handles, and scales the default amplitude and
 * duration before sending an impulse on channel 0. All timing uses unscaled time, so changing
 * Time.timeScale does not stretch the cooldowns.
 */
using UnityEngine;
using UnityEngine.XR;

/// <summary>
/// Centralized controller haptics for MineMex.
/// </summary>
public class VrHapticsRouter : MonoBehaviour
{
    [Header("References")]
    public XRRuntimeBootstrap xrBootstrap;

    [Header("Behavior")]
    public bool enableHaptics = true;
    public bool requireXrActive = true;
    public float deviceRefreshIntervalSeconds = 1f;
    public float minPulseIntervalSeconds = 0.04f;

    [Header("Pulse Defaults")]
    [Range(0f, 1f)] public float defaultAmplitude = 0.2f;
    public float defaultDurationSeconds = 0.05f;

    private InputDevice leftController;
    private InputDevice rightController;
    /// <summary>
    /// Unscaled time after which EnsureDevices queries the controller devices again.
    /// </summary>
    private float nextDeviceRefreshAt;
    /// <summary>
    /// Per-hand cooldown deadlines, passed by ref so each hand throttles on its own.
    /// </summary>
    private float nextLeftPulseAt;
    private float nextRightPulseAt;

    /// <summary>
    /// Counts every request, including ones later dropped, and PulseBoth adds two.
    /// </summary>
    public int PulseRequestCount { get; private set; }

    private void Start()
    {
        if (xrBootstrap == null)
        {
            // Falls back to a scene search when no bootstrap is assigned in the inspector.
            xrBootstrap = FindObjectOfType<XRRuntimeBootstrap>();
        }
    }

    public void PulseLeft(float amplitudeScale = 1f, float durationScale = 1f)
    {
        PulseRequestCount += 1;
        SendPulse(XRNode.LeftHand, ref nextLeftPulseAt, amplitudeScale, durationScale);
    }

    public void PulseRight(float amplitudeScale = 1f, float durationScale = 1f)
    {
        PulseRequestCount += 1;
        SendPulse(XRNode.RightHand, ref nextRightPulseAt, amplitudeScale, durationScale);
    }

    public void PulseBoth(float amplitudeScale = 1f, float durationScale = 1f)
    {
        PulseLeft(amplitudeScale, durationScale);
        PulseRight(amplitudeScale, durationScale);
    }

    private void SendPulse(XRNode hand, ref float nextPulseAt, float amplitudeScale, float durationScale)
    {
        if (!enableHaptics || !CanSendPulse())
        {
            return;
        }

        float now = Time.unscaledTime;
        if (now < nextPulseAt)
        {
            return;
        }

        // The cooldown is set before the device check, so a pulse to a missing controller still
        // uses up the slot. With an interval of 0.04 and a call at 10.00, a call at 10.02 is
        // dropped.
        nextPulseAt = now + Mathf.Max(0f, minPulseIntervalSeconds);
        EnsureDevices();

        InputDevice device = hand == XRNode.LeftHand ? leftController : rightController;
        if (!device.isValid)
        {
            return;
        }

        // For example, 0.2 × 2 gives 0.4, and 0.2 × 10 clamps to 1. A negative scale becomes 0, so
        // the pulse is skipped below.
        float amplitude = Mathf.Clamp01(defaultAmplitude * Mathf.Max(0f, amplitudeScale));
        float duration = Mathf.Max(0f, defaultDurationSeconds * Mathf.Max(0f, durationScale));
        if (amplitude <= 0f || duration <= 0f)
        {
            return;
        }

        device.SendHapticImpulse(0, amplitude, duration);
    }

    private bool CanSendPulse()
    {
        if (!requireXrActive)
        {
            return true;
        }

        if (xrBootstrap != null && xrBootstrap.IsXrActive)
        {
            return true;
        }

        // Used when there is no bootstrap or it reports XR as inactive.
        return XRRuntimeBootstrap.IsRuntimeLikelyActive();
    }

    private void EnsureDevices()
    {
        // A refresh is skipped only if the interval has not passed and both handles are valid, so
        // an invalid handle forces a query on every call.
        if (Time.unscaledTime < nextDeviceRefreshAt && leftController.isValid && rightController.isValid)
        {
            return;
        }

        nextDeviceRefreshAt = Time.unscaledTime + Mathf.Max(0.2f, deviceRefreshIntervalSeconds);
        leftController = XRRuntimeBootstrap.GetControllerDevice(XRNode.LeftHand);
        rightController = XRRuntimeBootstrap.GetControllerDevice(XRNode.RightHand);
    }

    private void OnValidate()
    {
        // Same 0.2 s floor that EnsureDevices applies at runtime.
        if (deviceRefreshIntervalSeconds < 0.2f)
        {
            deviceRefreshIntervalSeconds = 0.2f;
        }

        if (minPulseIntervalSeconds < 0f)
        {
            minPulseIntervalSeconds = 0f;
        }

        defaultAmplitude = Mathf.Clamp01(defaultAmplitude);
        if (defaultDurationSeconds < 0f)
        {
            defaultDurationSeconds = 0f;
        }
    }
}
