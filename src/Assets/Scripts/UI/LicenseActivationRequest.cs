using System;

/// <summary>Body posted to the licence activation server to exchange a licence key for a device-bound signed token.</summary>
[Serializable]
public sealed class LicenseActivationRequest
{
    public string licenseKey;
    public string productId;
    public string deviceId;
    public string storefront;
    public string appVersion;
}
