/*
 * Checks whether a newer build of the app has been published and tells the user where to get it.
 * CheckForUpdates is a coroutine that first reads the distribution channel from the license
 * settings. Store-managed channels get a fixed result with no network call. Direct and dev builds
 * download a JSON release manifest, pick the entry for the running platform, compare its version
 * with Application.version and build a result. Every path ends in Complete, which records
 * LastResult, so OpenDownloadPage, CanOpenDirectDownload and BuildShortStatus reflect the latest
 * check whenever they are called without a result.
 */
using System;
using System.Collections;
using UnityEngine;
using MineMex;
using UnityEngine.Networking;

/// <summary>
/// Reads the 4D Shapes release manifest and points users at the platform-specific installer.
/// </summary>
public static class SelbeDexUpdateService
{
    /// <summary>
    /// Override for the manifest address. It is read before the legacy variable below, so when both
    /// are set, this one wins.
    /// </summary>
    public const string EnvVarUpdateManifestUrl = "FOUR_D_SHAPES_UPDATE_MANIFEST_URL";
    private const string LegacyEnvVarUpdateManifestUrl = "MINEMEX_UPDATE_MANIFEST_URL";
    private const string DefaultManifestUrl = "https://releases.example/api/4d-shapes/releases/latest";
    private const string DefaultDownloadPageUrl = "https://releases.example/download";

    /// <summary>
    /// Stays null until the first check finishes, and only Complete assigns it.
    /// </summary>
    public static SelbeDexUpdateCheckResult LastResult { get; private set; }

    /// <summary>
    /// Must be driven as a coroutine. The callback may be null, and each early exit still reports
    /// through Complete before ending.
    /// </summary>
    public static IEnumerator CheckForUpdates(Action<SelbeDexUpdateCheckResult> completed)
    {
        var channel = ResolveDistributionChannel();
        // Builds whose updates come from a storefront end here without touching the network.
        if (!UsesDirectUpdateManifest(channel))
        {
            Complete(BuildStoreManagedResult(channel), completed);
            yield break;
        }

        var manifestUrl = ResolveManifestUrl();
        using (var request = UnityWebRequest.Get(manifestUrl))
        {
            // The timeout is in seconds. A request that times out comes back as a non-success
            // result and is reported as a failure below.
            request.timeout = 15;
            request.SetRequestHeader("Accept", "application/json");

            yield return request.SendWebRequest();

            // Connection and HTTP errors both land here. The failure result still carries the
            // default download link for this platform.
            if (request.result != UnityWebRequest.Result.Success)
            {
                Complete(BuildFailure("Update check failed: " + request.error, manifestUrl), completed);
                yield break;
            }

            SelbeDexLatestReleaseResponse response;
            try
            {
                // A missing download handler is read as empty text. A malformed body throws, and
                // that exception is turned into a parse failure instead of escaping the coroutine.
                response = JsonUtility.FromJson<SelbeDexLatestReleaseResponse>(request.downloadHandler?.text ?? string.Empty);
            }
            catch (Exception exception)
            {
                Complete(BuildFailure("Update manifest could not be parsed: " + exception.Message, manifestUrl), completed);
                yield break;
            }

            // The reason is taken from message first, then error, then generic text, so a response
            // without details still yields a readable failure.
            if (response == null || !response.success)
            {
                var reason = string.IsNullOrWhiteSpace(response != null ? response.message : null)
                    ? (string.IsNullOrWhiteSpace(response != null ? response.error : null) ? "Update manifest was not accepted." : response.error)
                    : response.message;
                Complete(BuildFailure(reason, manifestUrl), completed);
                yield break;
            }

            var platformId = ResolveCurrentPlatformId();
            var platform = FindPlatform(response, platformId);
            var currentVersion = Application.version;
            // A value in the platform entry takes priority over the value for the whole manifest.
            // FirstNonEmpty also trims it.
            var latestVersion = FirstNonEmpty(platform?.latestVersion, response.latestVersion);
            // A positive comparison means the manifest is newer. For example, latest "1.10"
            // against current "1.9" compares 10 with 9, which gives 1, so an update is reported.
            var canCompare = TryCompareVersions(latestVersion, currentVersion, out var comparison);
            var updateAvailable = canCompare && comparison > 0;
            // The link falls back from the platform file, to the manifest's update page, to a
            // per-platform default, so it is never empty.
            var downloadUrl = FirstNonEmpty(platform?.downloadUrl, response.updatePageUrl, DefaultDownloadUrlForPlatform(platformId));
            var releaseTag = FirstNonEmpty(platform?.releaseTag, response.releaseTag);

            // When the platform entry is missing, the file, size and checksum fields become empty
            // strings, not null.
            var result = new SelbeDexUpdateCheckResult
            {
                success = true,
                updateAvailable = updateAvailable,
                canCompareVersion = canCompare,
                storeManagedUpdates = false,
                distributionChannel = channel.ToString(),
                currentVersion = currentVersion,
                latestVersion = latestVersion,
                releaseTag = releaseTag,
                platformId = platformId,
                platformLabel = FirstNonEmpty(platform?.platform, platformId),
                fileName = platform?.fileName ?? string.Empty,
                size = platform?.size ?? string.Empty,
                sha256 = platform?.sha256 ?? string.Empty,
                downloadUrl = downloadUrl,
                updatePageUrl = FirstNonEmpty(response.updatePageUrl, DefaultDownloadPageUrl),
                installBehavior = FirstNonEmpty(platform?.installBehavior, DefaultInstallBehaviorForPlatform(platformId)),
                message = BuildResultMessage(updateAvailable, canCompare, currentVersion, latestVersion, releaseTag, platform)
            };

            Complete(result, completed);
        }
    }

    /// <summary>
    /// The address is resolved in this order: the environment variables, then a URL derived from
    /// the activation endpoint, then the built-in default.
    /// </summary>
    public static string ResolveManifestUrl()
    {
        var configured = Environment.GetEnvironmentVariable(EnvVarUpdateManifestUrl)
            ?? Environment.GetEnvironmentVariable(LegacyEnvVarUpdateManifestUrl);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        // This runs only when the activation endpoint is an absolute URI whose path ends in
        // "/activate". The trailing slash is trimmed first, so "/api/v1/activate/" becomes
        // "/api/v1/releases/latest", and the query and fragment are dropped.
        if (Uri.TryCreate(LicenseGateService.ResolveDirectActivationEndpoint(null), UriKind.Absolute, out var activationUri))
        {
            var path = activationUri.AbsolutePath.TrimEnd('/');
            if (path.EndsWith("/activate", StringComparison.OrdinalIgnoreCase))
            {
                var basePath = path.Substring(0, path.Length - "/activate".Length);
                var builder = new UriBuilder(activationUri)
                {
                    Path = basePath + "/releases/latest",
                    Query = string.Empty,
                    Fragment = string.Empty
                };
                return builder.Uri.ToString();
            }
        }

        return DefaultManifestUrl;
    }

    /// <summary>
    /// Android maps to the Quest build. Every other unlisted platform falls back to "macos" and
    /// therefore gets the macOS link and install text.
    /// </summary>
    public static string ResolveCurrentPlatformId()
    {
        switch (Application.platform)
        {
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXEditor:
                return "macos";
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                return "windows";
            case RuntimePlatform.Android:
                return "quest";
            default:
                return "macos";
        }
    }

    /// <summary>
    /// On store-managed channels nothing is opened, and only a breadcrumb is logged.
    /// </summary>
    public static void OpenDownloadPage(SelbeDexUpdateCheckResult result = null)
    {
        if (!CanOpenDirectDownload(result))
        {
            RuntimeBreadcrumbLog.Write("updates", "download-suppressed channel=" + ResolveDistributionChannel());
            return;
        }

        // The link is chosen from the result passed in, then from the last check, then from the
        // platform default.
        Application.OpenURL(FirstNonEmpty(
            result != null ? result.downloadUrl : null,
            LastResult?.downloadUrl,
            DefaultDownloadUrlForPlatform(ResolveCurrentPlatformId())));
    }

    /// <summary>
    /// A result flagged as store-managed always blocks the download. Otherwise the decision follows
    /// the current channel, not the channel recorded in the result.
    /// </summary>
    public static bool CanOpenDirectDownload(SelbeDexUpdateCheckResult result = null)
    {
        result ??= LastResult;
        if (result != null && result.storeManagedUpdates)
        {
            return false;
        }

        return UsesDirectUpdateManifest(ResolveDistributionChannel());
    }

    /// <summary>
    /// Falls back to LastResult. If no check has run yet, it reports the running version as not
    /// checked.
    /// </summary>
    public static string BuildShortStatus(SelbeDexUpdateCheckResult result = null)
    {
        result ??= LastResult;
        if (result == null)
        {
            return "Version: " + Application.version + "\nUpdate status: not checked.";
        }

        return result.message;
    }

    /// <summary>
    /// LastResult is set before the callback runs, so a callback that reads LastResult sees this
    /// result.
    /// </summary>
    private static void Complete(SelbeDexUpdateCheckResult result, Action<SelbeDexUpdateCheckResult> completed)
    {
        LastResult = result;
        RuntimeBreadcrumbLog.Write("updates", result.message);
        completed?.Invoke(result);
    }

    /// <summary>
    /// The message has the current version and manifest address appended, so a logged failure shows
    /// which endpoint was tried.
    /// </summary>
    private static SelbeDexUpdateCheckResult BuildFailure(string message, string manifestUrl)
    {
        return new SelbeDexUpdateCheckResult
        {
            success = false,
            updateAvailable = false,
            canCompareVersion = false,
            storeManagedUpdates = false,
            distributionChannel = ResolveDistributionChannel().ToString(),
            currentVersion = Application.version,
            platformId = ResolveCurrentPlatformId(),
            downloadUrl = DefaultDownloadUrlForPlatform(ResolveCurrentPlatformId()),
            updatePageUrl = DefaultDownloadPageUrl,
            message = message + "\nCurrent: " + Application.version + "\nManifest: " + manifestUrl
        };
    }

    /// <summary>
    /// All download fields are empty strings, and storeManagedUpdates is true, which is the flag
    /// that CanOpenDirectDownload checks.
    /// </summary>
    private static SelbeDexUpdateCheckResult BuildStoreManagedResult(LicenseGateStorefront storefront)
    {
        var platformId = ResolveCurrentPlatformId();
        var storefrontName = StorefrontDisplayName(storefront);
        return new SelbeDexUpdateCheckResult
        {
            success = true,
            updateAvailable = false,
            canCompareVersion = false,
            storeManagedUpdates = true,
            distributionChannel = storefront.ToString(),
            currentVersion = Application.version,
            latestVersion = string.Empty,
            releaseTag = string.Empty,
            platformId = platformId,
            platformLabel = storefrontName,
            fileName = string.Empty,
            size = string.Empty,
            sha256 = string.Empty,
            downloadUrl = string.Empty,
            updatePageUrl = string.Empty,
            installBehavior = "Updates are managed by " + storefrontName + " for this build.",
            message = storefrontName + " build.\nCurrent: " + Application.version + "\nUpdates are managed by the storefront, not the direct releases.example updater."
        };
    }

    /// <summary>
    /// Without license settings the build is treated as Dev, which still uses the direct manifest.
    /// </summary>
    private static LicenseGateStorefront ResolveDistributionChannel()
    {
        return LicenseGateService.Settings != null
            ? LicenseGateService.Settings.storefront
            : LicenseGateStorefront.Dev;
    }

    /// <summary>
    /// Only Direct and Dev read the manifest; every other storefront is store-managed.
    /// </summary>
    private static bool UsesDirectUpdateManifest(LicenseGateStorefront storefront)
    {
        return storefront == LicenseGateStorefront.Direct || storefront == LicenseGateStorefront.Dev;
    }

    /// <summary>
    /// Any storefront not listed here falls back to its enum name.
    /// </summary>
    private static string StorefrontDisplayName(LicenseGateStorefront storefront)
    {
        switch (storefront)
        {
            case LicenseGateStorefront.Quest:
                return "Meta Quest Store";
            case LicenseGateStorefront.MetaPc:
                return "Meta PC Store";
            case LicenseGateStorefront.Steam:
                return "Steam";
            case LicenseGateStorefront.Direct:
                return "releases.example direct";
            case LicenseGateStorefront.Dev:
                return "Developer/Test";
            default:
                return storefront.ToString();
        }
    }

    /// <summary>
    /// Returns the first entry whose id matches ignoring case, and skips null entries. It returns
    /// null when the list is missing or nothing matches.
    /// </summary>
    private static SelbeDexPlatformRelease FindPlatform(SelbeDexLatestReleaseResponse response, string platformId)
    {
        if (response?.platforms == null)
        {
            return null;
        }

        for (var index = 0; index < response.platforms.Length; index++)
        {
            var platform = response.platforms[index];
            if (platform != null && string.Equals(platform.id, platformId, StringComparison.OrdinalIgnoreCase))
            {
                return platform;
            }
        }

        return null;
    }

    private static string BuildResultMessage(
        bool updateAvailable,
        bool canCompare,
        string currentVersion,
        string latestVersion,
        string releaseTag,
        SelbeDexPlatformRelease platform)
    {
        // There are three cases: an available file shows its name and size, a listed but
        // unavailable entry shows its error, and a missing entry says the platform was not listed.
        var platformLine = platform != null && platform.available
            ? "\nFile: " + platform.fileName + " (" + platform.size + ")"
            : platform != null
                ? "\nFile unavailable: " + platform.error
                : "\nThis platform was not listed in the release manifest.";
        // The checksum line appears only when the platform entry has a non-blank hash; the release
        // line follows the same rule for the tag.
        var checksumLine = platform != null && !string.IsNullOrWhiteSpace(platform.sha256)
            ? "\nSHA-256: " + platform.sha256
            : string.Empty;
        var releaseLine = !string.IsNullOrWhiteSpace(releaseTag) ? "\nRelease: " + releaseTag : string.Empty;

        if (updateAvailable)
        {
            return "Update available.\nCurrent: " + currentVersion + "\nLatest: " + latestVersion + releaseLine + platformLine + checksumLine;
        }

        // Versions compared as equal, or the manifest is older, so the build counts as up to date.
        if (canCompare)
        {
            return "4D Shapes is up to date.\nCurrent: " + currentVersion + "\nLatest: " + latestVersion + releaseLine + platformLine + checksumLine;
        }

        return "Current version: " + currentVersion + "\nLatest release metadata is available, but no comparable app version was published yet." + releaseLine + platformLine + checksumLine;
    }

    /// <summary>
    /// Returns false when either string is blank or contains anything but digits and dots.
    /// "1.2.0-beta" and "v1.2" both fail, so no update is reported. Missing parts count as zero, so
    /// "1.2" equals "1.2.0". An empty or overflowing segment fails TryParse and also counts as
    /// zero.
    /// </summary>
    private static bool TryCompareVersions(string left, string right, out int comparison)
    {
        comparison = 0;
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        if (!LooksNumericVersion(left) || !LooksNumericVersion(right))
        {
            return false;
        }

        var leftParts = left.Split('.');
        var rightParts = right.Split('.');
        var count = Mathf.Max(leftParts.Length, rightParts.Length);
        for (var index = 0; index < count; index++)
        {
            var leftValue = index < leftParts.Length && long.TryParse(leftParts[index], out var parsedLeft) ? parsedLeft : 0;
            var rightValue = index < rightParts.Length && long.TryParse(rightParts[index], out var parsedRight) ? parsedRight : 0;
            if (leftValue != rightValue)
            {
                comparison = leftValue > rightValue ? 1 : -1;
                return true;
            }
        }

        return true;
    }

    /// <summary>
    /// Only the allowed characters are checked, not the shape, so "1..2" or "." pass here.
    /// </summary>
    private static bool LooksNumericVersion(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (!char.IsDigit(character) && character != '.')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// An unknown id gets the plain download page without a section anchor.
    /// </summary>
    private static string DefaultDownloadUrlForPlatform(string platformId)
    {
        switch (platformId)
        {
            case "quest":
                return "https://releases.example/download#quest-vr";
            case "windows":
                return "https://releases.example/download#windows";
            case "macos":
                return "https://releases.example/download#macos";
            default:
                return DefaultDownloadPageUrl;
        }
    }

    private static string DefaultInstallBehaviorForPlatform(string platformId)
    {
        switch (platformId)
        {
            case "quest":
                return "Install the APK with the same package id to update the existing Quest app.";
            case "windows":
                return "Install or extract the Windows build over the previous copy.";
            case "macos":
                return "Open the DMG and drag 4D Shapes.app into Applications to replace the previous app.";
            default:
                return "Download and install the current build for this platform.";
        }
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string if there
    /// is none, so callers never receive null.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        for (var index = 0; index < values.Length; index++)
        {
            if (!string.IsNullOrWhiteSpace(values[index]))
            {
                return values[index].Trim();
            }
        }

        return string.Empty;
    }
}
