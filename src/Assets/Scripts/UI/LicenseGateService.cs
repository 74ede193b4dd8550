/*
 * Decides at startup whether the app may run and handles licence activation. VerifyStartupLicense
 * checks the settings, reads the token file from persistent data and passes it to
 * TryVerifySignedToken, which splits the token and checks its RSA signature, product id, device id
 * and expiry. ActivateDirectLicenseOnServer posts a key and a device id to the activation
 * endpoint, parses the reply, installs the token only after it verifies, and re-runs startup
 * verification. Each verification or demo result passes through Complete, which stores it in
 * LastResult and writes a breadcrumb.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Startup licence check behind LicenseGateController. A licence is a token "payload.signature" (base64url JSON
/// payload, RSA SHA-256 signature) issued by the activation server for one product and device; it verifies only
/// against the product's public signing key.
/// </summary>
public static class LicenseGateService
{
    public const string EnvVarActivationUrl = "MINEMEX_LICENSE_ACTIVATION_URL";
    /// <summary>
    /// Name of the file in persistent data that holds this device's generated id, which binds
    /// tokens to the machine.
    /// </summary>
    private const string DeviceIdFileName = "4d_shapes_device_id.txt";

    // The product's public signing key (base64 SubjectPublicKeyInfo) is not part of this source, so no token verifies.
    private static readonly string ProductSigningPublicKey = string.Empty;

    /// <summary>
    /// A single settings instance built from the field defaults. The public methods that take
    /// settings fall back to it when passed null.
    /// </summary>
    public static LicenseGateSettings Settings { get; } = new LicenseGateSettings();

    /// <summary>
    /// Null until the first verification or demo request completes.
    /// </summary>
    public static LicenseVerificationResult LastResult { get; private set; }

    [Serializable]
    private sealed class ActivationResponse
    {
        public bool success;
        public string signedToken;
        public string message;
        public string error;
    }

    public static LicenseVerificationResult VerifyStartupLicense()
    {
        LicenseGateSettings settings = Settings;
        LicenseVerificationResult result = new LicenseVerificationResult();
        string path = TokenPath(settings);
        // The checks run in a fixed order: configuration, then mode, then file presence, then the
        // token itself. The first failure decides the state.
        if (string.IsNullOrWhiteSpace(settings.productId) || string.IsNullOrWhiteSpace(settings.tokenFileName))
        {
            result.state = LicenseGateState.Error;
            result.message = "License configuration error: the product id and token file name must be set.";
        }
        else if (settings.mode != LicenseGateMode.SignedTokenRequired)
        {
            result.state = LicenseGateState.Error;
            result.message = "License configuration error: this build only accepts signed license tokens (mode " + settings.mode + " is not available).";
        }
        else if (!File.Exists(path))
        {
            result.state = LicenseGateState.Blocked;
            result.message = "No license is installed on this device.";
        }
        else if (TryVerifySignedToken(File.ReadAllText(path), settings, out LicenseTokenPayload payload, out string error))
        {
            result.state = LicenseGateState.Verified;
            result.tokenSource = "persistent";
            result.payload = payload;
            result.message = "License verified for " + payload.licensee + ".";
        }
        else
        {
            result.state = LicenseGateState.Blocked;
            result.tokenSource = "persistent";
            result.message = "The installed license was rejected: " + error;
        }

        return Complete(result);
    }

    /// <summary>
    /// Grants a session-only state that Success accepts, without touching any token file, and only
    /// when the settings allow it.
    /// </summary>
    public static LicenseVerificationResult StartReviewerDemoAccess()
    {
        LicenseVerificationResult result = new LicenseVerificationResult();
        if (Settings.allowReviewerDemoAccess)
        {
            result.state = LicenseGateState.ReviewerDemo;
            result.tokenSource = "reviewer-demo";
            result.message = "Store review demo access for this session.";
        }
        else
        {
            result.state = LicenseGateState.Blocked;
            result.message = "Reviewer demo access is not enabled in this build.";
        }

        return Complete(result);
    }

    public static string GetPersistentTokenPath()
    {
        return TokenPath(Settings);
    }

    public static string GetDeviceActivationId()
    {
        // The id is generated once and then reused, so every later token must carry this same id.
        // If the file is deleted, a new id is created and installed tokens stop matching.
        string path = Path.Combine(Application.persistentDataPath, DeviceIdFileName);
        string id = File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        if (id.Length == 0)
        {
            // A new id is a GUID written as 32 uppercase hex digits without dashes.
            id = Guid.NewGuid().ToString("N").ToUpperInvariant();
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(path, id);
        }

        return id;
    }

    /// <summary>The activation URL: the given one, else the environment variable, else the settings field; empty when none is a valid http(s) URL.</summary>
    public static string ResolveDirectActivationEndpoint(string configuredEndpoint)
    {
        // Candidates are checked in order, and the first non-blank one decides even if it is
        // invalid. A malformed explicit URL therefore yields empty rather than falling through to
        // the environment variable.
        string[] candidates = { configuredEndpoint, Environment.GetEnvironmentVariable(EnvVarActivationUrl), Settings.activationEndpoint };
        for (int i = 0; i < candidates.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(candidates[i]))
            {
                // AbsoluteUri returns the URL in normalised form.
                return Uri.TryCreate(candidates[i].Trim(), UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    ? uri.AbsoluteUri
                    : string.Empty;
            }
        }

        return string.Empty;
    }

    public static string GetDirectActivationSummary(LicenseGateSettings settings)
    {
        settings = settings ?? Settings;
        if (!UsesDirectActivation(settings))
        {
            return "Direct activation is not used by " + settings.storefront + " builds.";
        }

        // Passing null skips the explicit argument, so only the environment variable and the
        // settings field are considered.
        string endpoint = ResolveDirectActivationEndpoint(null);
        return string.IsNullOrWhiteSpace(endpoint)
            ? "Activation server: not configured (set " + EnvVarActivationUrl + ")."
            : "Activation server: " + endpoint;
    }

    public static string BuildStorefrontScopeSummary(LicenseGateSettings settings)
    {
        settings = settings ?? Settings;
        return UsesDirectActivation(settings)
            ? settings.storefront + ": a license key activates this device on the activation server, which returns a token signed for " + settings.productId + "."
            : settings.storefront + ": store entitlement checks are not part of this build; a token signed for " + settings.productId + " is required.";
    }

    /// <summary>
    /// Returns false with a user-facing error and a null request when the key is blank or the
    /// storefront does not use direct activation.
    /// </summary>
    public static bool TryBuildDirectActivationRequest(string licenseKey, LicenseGateSettings settings, out LicenseActivationRequest request, out string error)
    {
        settings = settings ?? Settings;
        request = null;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            error = "Enter a license key to activate this device.";
            return false;
        }

        if (!UsesDirectActivation(settings))
        {
            error = "License keys are not activated directly in " + settings.storefront + " builds.";
            return false;
        }

        // Reading the device id may create the id file as a side effect, and the key is sent
        // trimmed.
        request = new LicenseActivationRequest
        {
            licenseKey = licenseKey.Trim(),
            productId = settings.productId,
            deviceId = GetDeviceActivationId(),
            storefront = settings.storefront.ToString(),
            appVersion = Application.version
        };
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Coroutine meant to run on a MonoBehaviour. completed receives the success flag and either
    /// the server message or an error, and is invoked once on each return path.
    /// </summary>
    public static IEnumerator ActivateDirectLicenseOnServer(string endpoint, string licenseKey, Action<bool, string> completed)
    {
        if (!TryBuildDirectActivationRequest(licenseKey, Settings, out LicenseActivationRequest request, out string error))
        {
            completed?.Invoke(false, error);
            yield break;
        }

        RuntimeBreadcrumbLog.Write("license", "activation-start endpoint=" + endpoint);
        using (UnityWebRequest web = new UnityWebRequest(endpoint, UnityWebRequest.kHttpVerbPOST))
        {
            web.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(request)));
            web.downloadHandler = new DownloadHandlerBuffer();
            web.SetRequestHeader("Content-Type", "application/json");
            // The timeout is given in seconds.
            web.timeout = 20;
            yield return web.SendWebRequest();

            // The body is parsed even when the HTTP request failed, so an error reply carrying a
            // JSON message still surfaces that message.
            string content = web.downloadHandler != null ? web.downloadHandler.text : string.Empty;
            if (!TryParseActivationResponse(content, out string signedToken, out string message, out error))
            {
                // The transport error replaces the parse error only when the request failed and
                // the body held no message; otherwise the server's or parser's wording is kept.
                error = string.IsNullOrWhiteSpace(message) && web.result != UnityWebRequest.Result.Success ? web.error : error;
            }
            else if (!TryInstallSignedToken(signedToken, out error))
            {
                error = "The activation token was rejected: " + error;
            }
            else
            {
                // Re-running startup verification refreshes LastResult with the newly installed
                // token.
                VerifyStartupLicense();
                RuntimeBreadcrumbLog.Write("license", "activation-success");
                completed?.Invoke(true, message);
                yield break;
            }

            RuntimeBreadcrumbLog.Write("license", "activation-failed " + error);
            completed?.Invoke(false, error);
        }
    }

    /// <summary>
    /// JsonUtility exceptions from malformed JSON are swallowed and treated like an empty body.
    /// </summary>
    public static bool TryParseActivationResponse(string json, out string signedToken, out string message, out string error)
    {
        signedToken = string.Empty;
        message = string.Empty;
        ActivationResponse response = null;
        try
        {
            response = string.IsNullOrWhiteSpace(json) ? null : JsonUtility.FromJson<ActivationResponse>(json);
        }
        catch (Exception)
        {
        }

        if (response == null)
        {
            error = "The activation server returned no readable response.";
            return false;
        }

        message = response.message ?? string.Empty;
        if (!response.success)
        {
            // On refusal the server's message is preferred, then its error field, then a generic
            // text.
            error = FirstNonEmpty(response.message, response.error, "The activation server refused this license key.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(response.signedToken))
        {
            error = "The activation server returned no signed token.";
            return false;
        }

        signedToken = response.signedToken.Trim();
        error = string.Empty;
        return true;
    }

    public static bool TryInstallSignedToken(string token, out string error)
    {
        return TryInstallSignedToken(token, Settings, out error);
    }

    public static bool TryInstallSignedToken(string token, LicenseGateSettings settings, out string error)
    {
        settings = settings ?? Settings;
        // Nothing is written unless the token verifies, so the token file only ever receives a
        // token that passed at install time.
        if (!TryVerifySignedToken(token, settings, out _, out error))
        {
            return false;
        }

        string path = TokenPath(settings);
        // The target folder is created if it is missing, and the token is stored trimmed.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, token.Trim());
        RuntimeBreadcrumbLog.Write("license", "token-installed path=" + path);
        return true;
    }

    public static bool TryLoadEmbeddedDebugToken(LicenseGateSettings settings, out string token)
    {
        settings = settings ?? Settings;
        // Only Dev storefront builds can yield an embedded token; any other storefront returns
        // false with an empty token.
        token = settings.storefront == LicenseGateStorefront.Dev ? (settings.embeddedDebugToken ?? string.Empty).Trim() : string.Empty;
        return token.Length > 0;
    }

    private static bool TryVerifySignedToken(string token, LicenseGateSettings settings, out LicenseTokenPayload payload, out string error)
    {
        payload = null;
        // A well-formed token has exactly two dot-separated parts. Any other count leaves the
        // payload and signature null.
        string[] parts = (token ?? string.Empty).Trim().Split('.');
        byte[] payloadBytes;
        byte[] signature;
        try
        {
            payloadBytes = parts.Length == 2 ? FromBase64Url(parts[0]) : null;
            signature = parts.Length == 2 ? FromBase64Url(parts[1]) : null;
            // A decoding or JSON error leaves both byte arrays null, so the structure check below
            // fails.
            payload = payloadBytes != null ? JsonUtility.FromJson<LicenseTokenPayload>(Encoding.UTF8.GetString(payloadBytes)) : null;
        }
        catch (Exception)
        {
            payloadBytes = null;
            signature = null;
        }

        if (payload == null || signature == null || signature.Length == 0)
        {
            error = "the license token is not a signed license.";
            return false;
        }

        // The payload is used only after its signature has been checked against the product key.
        if (string.IsNullOrEmpty(ProductSigningPublicKey))
        {
            error = "this build has no license signing key, so the token's signature cannot be verified.";
            return false;
        }

        using (RSA rsa = RSA.Create())
        {
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ProductSigningPublicKey), out _);
            // The signature covers the raw decoded payload bytes, so any change to the JSON
            // invalidates it.
            if (!rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                error = "the license token's signature is not valid.";
                return false;
            }
        }

        // Product ids must match exactly, including case, while the device id check below ignores
        // case.
        if (!string.Equals(payload.productId, settings.productId, StringComparison.Ordinal))
        {
            error = "the license is for another product.";
            return false;
        }

        if (!string.Equals(payload.deviceId, GetDeviceActivationId(), StringComparison.OrdinalIgnoreCase))
        {
            error = "the license was activated for another device.";
            return false;
        }

        // A blank expiry means the licence never expires. An unparsable expiry counts as expired,
        // and timestamps without a zone are read as UTC.
        if (!string.IsNullOrWhiteSpace(payload.expiresAtUtc) &&
            (!DateTime.TryParse(payload.expiresAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime expires) || expires < DateTime.UtcNow))
        {
            error = "the license has expired.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private static LicenseVerificationResult Complete(LicenseVerificationResult result)
    {
        LastResult = result;
        RuntimeBreadcrumbLog.Write("license", "verify state=" + result.state + " source=" + (string.IsNullOrEmpty(result.tokenSource) ? "none" : result.tokenSource));
        return result;
    }

    private static bool UsesDirectActivation(LicenseGateSettings settings)
    {
        // Dev builds use the same direct activation path as Direct builds.
        return settings.storefront == LicenseGateStorefront.Direct || settings.storefront == LicenseGateStorefront.Dev;
    }

    private static string TokenPath(LicenseGateSettings settings)
    {
        // A null token file name resolves to the persistent data folder itself.
        return Path.Combine(Application.persistentDataPath, settings.tokenFileName ?? string.Empty);
    }

    private static byte[] FromBase64Url(string value)
    {
        // Converts base64url to standard base64 and restores the padding. For example, a
        // 6-character segment gets (4 - 6 % 4) % 4 = 2 '=' signs, and a length divisible by 4 gets
        // none.
        string padded = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // Returns the first non-blank value trimmed, or empty when every value is blank.
        for (int i = 0; i < values.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(values[i]))
            {
                return values[i].Trim();
            }
        }

        return string.Empty;
    }
}
