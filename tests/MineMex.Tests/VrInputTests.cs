/*
 * Checks that the haptics router sends pulses to the right-hand controller only while the XR
 * bootstrap reports XR as active. XR becomes active only after a head-mounted device is attached
 * and the bootstrap refreshes. The router then links to that bootstrap, and a pulse requested at 2
 * arrives with amplitude 0.4 and the router's default duration.
 */
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR;
using Xunit;

public class VrInputTests : SceneFixture
{
    [Fact]
    public void HapticPulseReachesTheRightControllerOnlyWhileXrRuns()
    {
        XRRuntimeBootstrap bootstrap = new GameObject("XR Runtime").AddComponent<XRRuntimeBootstrap>();
        VrHapticsRouter router = new GameObject("Haptics").AddComponent<VrHapticsRouter>();
        // One frame lets both components start before the controller is attached.
        Host.Frames(1);
        StandInXRDevice right = StandInXRDevices.Attach(
            XRNode.RightHand,
            InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Right);

        // With no headset attached XR is inactive, so this pulse must be dropped.
        router.PulseRight();
        Assert.False(bootstrap.IsXrActive);
        Assert.Empty(right.HapticImpulses);

        StandInXRDevices.Attach(XRNode.Head, InputDeviceCharacteristics.HeadMounted, "Stand-in headset");
        bootstrap.RefreshAfterRuntimeResume();
        router.PulseRight(2f);

        Assert.True(bootstrap.IsXrActive);
        Assert.Same(bootstrap, router.xrBootstrap);
        StandInHapticImpulse pulse = Assert.Single(right.HapticImpulses);
        Assert.Equal(0.4f, pulse.amplitude, 3);
        Assert.Equal(router.defaultDurationSeconds, pulse.duration, 3);
    }
}
