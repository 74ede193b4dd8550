/*
 * Outcome of a licence check: a state, where the token came from, a user message and the verified
 * payload. Success accepts verified, reviewer demo and developer bypass states alike.
 */
using System;

[Serializable]
public sealed class LicenseVerificationResult
{
    public LicenseGateState state = LicenseGateState.Unknown;
    public string tokenSource = string.Empty;
    public string message = string.Empty;
    public LicenseTokenPayload payload;

    public bool Success => state == LicenseGateState.Verified || state == LicenseGateState.ReviewerDemo || state == LicenseGateState.DeveloperBypass;

    public bool UsedDeveloperBypass => state == LicenseGateState.DeveloperBypass;
}

/// <summary>The signed part of a licence token.</summary>
[Serializable]
public sealed class LicenseTokenPayload
{
    public string productId;
    public string deviceId;
    public string licensee;
    public string expiresAtUtc;
}
