using System;

/// <summary>
/// How this build checks its licence. The shipped values keep the gate closed until a token signed for
/// the product is installed: no reviewer demo, no test-token import, and no activation server unless one is configured.
/// </summary>
[Serializable]
public sealed class LicenseGateSettings
{
    public LicenseGateStorefront storefront = LicenseGateStorefront.Direct;
    public LicenseGateMode mode = LicenseGateMode.SignedTokenRequired;
    public string productId = "4d-shapes";
    public string tokenFileName = "4d_shapes_license.token";
    public string activationEndpoint = string.Empty;
    public string embeddedDebugToken = string.Empty;
    public string debugNetworkImportUrl = string.Empty;
    public bool showDevBypassBanner;
    public bool allowReviewerDemoAccess;
    public bool enableDebugNetworkImport;
}
