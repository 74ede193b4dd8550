using UnityEngine.XR.OpenXR.Features;
using UnityEngine.XR.OpenXR.NativeTypes;

/// <summary>
/// Instructs the Meta/OpenXR runtime to prefer AlphaBlend environment compositing
/// when a session starts, so Quest passthrough can render behind transparent UI.
/// </summary>
public class PassthroughBlendFeature : OpenXRFeature
{
    public const string featureId = "com.selbedex.passthrough.blend";

    protected override bool OnInstanceCreate(ulong xrInstance)
    {
        RequestAlphaBlend();
        return true;
    }

    protected override void OnSessionBegin(ulong xrSession)
    {
        RequestAlphaBlend();
    }

    private void RequestAlphaBlend()
    {
        OpenXRFeature.SetEnvironmentBlendMode(XrEnvironmentBlendMode.AlphaBlend);
        UnityEngine.Debug.Log("[PassthroughBlendFeature] Environment blend mode set to AlphaBlend.");
    }
}
