/*
 * Tests the update check, bug report upload and licence gate against the local server that each
 * instance starts in its constructor, using files it places in dataDir such as release.json and
 * the uploads folder. Service coroutines run on a throwaway MonoBehaviour, and the host is stepped
 * until a callback has stored its result. The update-manifest environment variable is process
 * wide, so Dispose clears it after the unreachable case sets it. Test parallelization is disabled
 * for the assembly, which keeps these shared files, the environment and the server free of
 * overlapping tests.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MineMex;
using MineMex.Servers;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class ServicesTests : SceneFixture
{
    /// <summary>
    /// Has no members; it exists so that a GameObject has a component whose StartCoroutine can run
    /// the service routines.
    /// </summary>
    private sealed class CoroutineRunner : MonoBehaviour
    {
    }

    public ServicesTests()
    {
        // Every test here builds its URLs from server.BaseUrl, so the server must be up before any
        // test body runs.
        StartServer();
    }

    public override void Dispose()
    {
        base.Dispose();
        Environment.SetEnvironmentVariable(SelbeDexUpdateService.EnvVarUpdateManifestUrl, null);
    }

    private static void RunUntil(IEnumerator routine, Func<bool> done)
    {
        // The new runner keeps the routine alive while the fixture's RunUntil overload steps the
        // host until the done condition is true.
        new GameObject("Runner").AddComponent<CoroutineRunner>().StartCoroutine(routine);
        RunUntil(done);
    }

    private static SelbeDexUpdateCheckResult CheckForUpdates()
    {
        // The result stays null until the service calls back, so the wait below ends only when the
        // callback fires, on failure as well as success.
        SelbeDexUpdateCheckResult result = null;
        RunUntil(SelbeDexUpdateService.CheckForUpdates(r => result = r), () => result != null);
        return result;
    }

    [Fact]
    public void UpdateCheckReportsNewerSameAndUnreachableReleases()
    {
        // The "{0}" placeholders are filled with String.Replace, because string.Format would
        // reject the literal JSON braces; the platform id is resolved at run time so the entry
        // matches the running platform.
        string manifest = "{\"success\":true,\"latestVersion\":\"{0}\",\"releaseTag\":\"v{0}\",\"platforms\":[{\"id\":\"" + SelbeDexUpdateService.ResolveCurrentPlatformId() +
            "\",\"available\":true,\"fileName\":\"4DShapes.zip\",\"size\":\"80 MB\",\"downloadUrl\":\"" + server.BaseUrl + "downloads/4DShapes.zip\"}]}";
        // Appending ".1" makes the manifest one step ahead: with Application.version "1.2" the
        // latest version is "1.2.1", so an update is reported.
        File.WriteAllText(Path.Combine(dataDir, "release.json"), manifest.Replace("{0}", Application.version + ".1"));
        SelbeDexUpdateCheckResult newer = CheckForUpdates();
        Assert.True(newer.success && newer.updateAvailable, newer.message);
        Assert.StartsWith("Update available.", newer.message);
        Assert.Equal(server.BaseUrl + "downloads/4DShapes.zip", newer.downloadUrl);

        // The same manifest now advertises exactly the running version, so the versions compare as
        // equal and no update is offered.
        File.WriteAllText(Path.Combine(dataDir, "release.json"), manifest.Replace("{0}", Application.version));
        SelbeDexUpdateCheckResult same = CheckForUpdates();
        Assert.True(same.success && same.canCompareVersion && !same.updateAvailable, same.message);
        Assert.Contains("up to date", same.message);

        // Starting and then stopping a server leaves a base URL with nothing listening behind it.
        StandInServer closed = StandInServer.Start(0, null);
        closed.Stop();
        Environment.SetEnvironmentVariable(SelbeDexUpdateService.EnvVarUpdateManifestUrl, closed.BaseUrl + "releases/latest");
        SelbeDexUpdateCheckResult unreachable = CheckForUpdates();
        Assert.False(unreachable.success);
        Assert.StartsWith("Update check failed", unreachable.message);
        // LastResult keeps the most recent outcome, including a failed check.
        Assert.Same(unreachable, SelbeDexUpdateService.LastResult);
    }

    [Fact]
    public void BugReportIsWrittenAndUploaded()
    {
        // Writing a breadcrumb first gives the log known text that TryReadLog and the report tail
        // must contain.
        RuntimeBreadcrumbLog.Write("test", "shape loaded before the bug");
        Assert.True(RuntimeBreadcrumbUpload.TryReadLog(out string logPath, out string logText));
        Assert.True(RuntimeBugReport.TryCreate("menu froze", logPath, logText, out string reportLogPath, out string reportPath));
        Assert.Equal(RuntimeBugReport.ReportDirectory, Path.GetDirectoryName(reportPath));
        // The name ends in an eight-digit date, a six-digit time and a three-digit millisecond
        // part.
        Assert.Matches(@"runtime_diagnostics_report_\d{8}_\d{6}_\d{3}\.json$", reportPath);
        RuntimeDiagnosticsReport report = JsonUtility.FromJson<RuntimeDiagnosticsReport>(File.ReadAllText(reportPath));
        Assert.Equal("menu froze", report.userNote);
        Assert.Contains("shape loaded before the bug", report.breadcrumbLogTail);
        // The report's copy of the log must match the log text that was read, character for
        // character.
        Assert.Equal(logText, File.ReadAllText(reportLogPath));

        RuntimeDiagnosticsReporter reporter = new GameObject("Diagnostics").AddComponent<RuntimeDiagnosticsReporter>();
        reporter.uploadEndpoint = server.BaseUrl + "support/bug-reports";
        // One frame lets the new reporter run its startup before an upload is requested.
        Host.Step();
        RuntimeDiagnosticsReportResult uploaded = null;
        reporter.GenerateAndSubmitBugReportFromUi(r => uploaded = r);
        // Polls for up to twenty seconds, stepping the host so the upload can progress; on timeout
        // uploaded stays null and the assert below fails.
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        while (uploaded == null && DateTime.UtcNow < deadline)
        {
            Host.Step();
            Thread.Sleep(2);
        }

        Assert.True(uploaded != null && uploaded.success, uploaded?.message);
        // The server stores each upload as a file, so a single file proves one submission, and its
        // name is the receipt quoted in the message.
        string[] stored = Directory.GetFiles(Path.Combine(dataDir, "uploads"));
        Assert.Single(stored);
        Assert.Equal("Bug report sent to support (receipt " + Path.GetFileName(stored[0]) + ").", uploaded.message);
        Assert.Equal(File.ReadAllText(uploaded.reportPath), File.ReadAllText(stored[0]));
    }

    [Fact]
    public void LicenceGateStaysClosedWithoutATokenWithAForgedTokenAndAfterARefusedActivation()
    {
        // A fresh data directory holds no token, so startup verification must block.
        LicenseVerificationResult startup = LicenseGateService.VerifyStartupLicense();
        Assert.False(startup.Success);
        Assert.Equal(LicenseGateState.Blocked, startup.state);

        // The payload carries the correct product and device ids, so only the signature can make
        // it invalid.
        string payload = "{\"productId\":\"" + LicenseGateService.Settings.productId + "\",\"deviceId\":\"" + LicenseGateService.GetDeviceActivationId() + "\",\"licensee\":\"Forger\"}";
        byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
        string forged;
        using (RSA rsa = RSA.Create(2048))
        {
            // The token has the expected base64 payload, dot, base64 signature shape, but is
            // signed with a freshly generated RSA key rather than the product key.
            forged = Convert.ToBase64String(payloadBytes) + "." + Convert.ToBase64String(rsa.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
        Assert.False(LicenseGateService.TryInstallSignedToken(forged, out string installError));
        Assert.False(string.IsNullOrEmpty(installError));
        // A refused install must leave no token file behind.
        Assert.False(File.Exists(LicenseGateService.GetPersistentTokenPath()));
        // Placing the token on disk directly checks that startup verification checks the signature
        // too, and exposes no payload from a rejected token.
        File.WriteAllText(LicenseGateService.GetPersistentTokenPath(), forged);
        LicenseVerificationResult withForgery = LicenseGateService.VerifyStartupLicense();
        Assert.Equal(LicenseGateState.Blocked, withForgery.state);
        Assert.Null(withForgery.payload);

        string endpoint = LicenseGateService.ResolveDirectActivationEndpoint(null);
        // With a null override the endpoint is derived from the running server's base URL.
        Assert.Equal(server.BaseUrl + "api/4d-shapes/activate", endpoint);
        bool? accepted = null;
        string activationMessage = null;
        // The server refuses this key, and the refusal message must quote the device id.
        RunUntil(LicenseGateService.ActivateDirectLicenseOnServer(endpoint, "ABCD-EFGH-1234", (ok, message) =>
        {
            accepted = ok;
            activationMessage = message;
        }), () => accepted.HasValue);
        Assert.False(accepted.Value);
        Assert.StartsWith("Activation refused", activationMessage);
        Assert.Contains(LicenseGateService.GetDeviceActivationId(), activationMessage);
        // A refused activation must not open the gate.
        Assert.False(LicenseGateService.VerifyStartupLicense().Success);
    }
}
