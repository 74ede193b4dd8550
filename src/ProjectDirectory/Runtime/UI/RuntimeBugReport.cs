/*
 * Writes a bug report as two files that share a UTC timestamp stem. One is an indented JSON
 * RuntimeDiagnosticsReport with app, platform and device details plus the user's note; the other
 * is a .log with the full breadcrumb text passed in. The JSON embeds only the last 98304
 * characters of that text. Any exception is caught, logged as a breadcrumb and returned as false,
 * and the out paths keep whatever was assigned before the failure.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Writes a bug report without a RuntimeDiagnosticsReporter in the scene: runtime_diagnostics_report_&lt;utc&gt;.json
/// and a copy of the breadcrumb log beside it, under persistentDataPath/4DShapesBugReports.
/// </summary>
public static class RuntimeBugReport
{
    private const int MaxLogTailChars = 98304;

    public static string ReportDirectory => Path.Combine(Application.persistentDataPath, "4DShapesBugReports");

    public static bool TryCreate(string userNote, string logPath, string logText, out string reportLogPath, out string reportPath)
    {
        reportLogPath = string.Empty;
        reportPath = string.Empty;
        try
        {
            Directory.CreateDirectory(ReportDirectory);
            // The timestamp serves as both reportId and file stem, so report names are unique only
            // to the millisecond.
            string timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
            string tail = logText ?? string.Empty;
            if (tail.Length > MaxLogTailChars)
            {
                // Keeps the newest end of the log; for example, a 100000-character log loses its
                // first 1696 characters.
                tail = tail.Substring(tail.Length - MaxLogTailChars);
            }

            RuntimeDiagnosticsReport report = new RuntimeDiagnosticsReport
            {
                reportId = timestamp,
                createdAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                userNote = userNote ?? string.Empty,
                appVersion = Application.version,
                unityVersion = Application.unityVersion,
                platform = Application.platform.ToString(),
                storefront = LicenseGateService.Settings.storefront.ToString(),
                deviceModel = SystemInfo.deviceModel,
                operatingSystem = SystemInfo.operatingSystem,
                persistentDataPath = Application.persistentDataPath,
                breadcrumbLogPath = logPath ?? string.Empty,
                breadcrumbLogTail = tail
            };

            string basePath = Path.Combine(ReportDirectory, "runtime_diagnostics_report_" + timestamp);
            reportPath = basePath + ".json";
            File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));
            reportLogPath = basePath + ".log";
            // The .log copy gets the untrimmed text, unlike breadcrumbLogTail in the JSON.
            File.WriteAllText(reportLogPath, logText ?? string.Empty);
            RuntimeBreadcrumbLog.Write("bug-report", "Bug report written to " + reportPath);
            return true;
        }
        catch (Exception e)
        {
            RuntimeBreadcrumbLog.Write("bug-report", "Bug report failed: " + e.Message);
            return false;
        }
    }
}
