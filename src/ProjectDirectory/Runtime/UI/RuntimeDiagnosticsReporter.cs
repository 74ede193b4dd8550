/*
 * Keeps a bounded in-memory history of app breadcrumbs and Unity log messages while the component
 * is enabled, and turns it into pretty-printed JSON diagnostics reports in a configurable folder.
 * The UI path writes a report first, then tries to POST it from a coroutine, and falls back to a
 * support-issue URL that carries the title and body as query parameters when the upload is not
 * started. The storefront-scope gate runs before report writing, upload-request creation and
 * submission, and it refuses NativeStoreIntegrated. Outcomes land in LastReportResult and, when
 * status messages are on, are published through GameEventBus. Only one upload runs at a time,
 * guarded by BugReportUploadInProgress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

/// <summary>
/// Event subscriptions exist only between OnEnable and OnDisable, so breadcrumbs and logs are
/// captured only while the component is enabled.
/// </summary>
public sealed class RuntimeDiagnosticsReporter : MonoBehaviour
{
    /// <summary>
    /// Resolved by GetReportFolderPath: blank falls back to RuntimeBugReport.ReportDirectory, a
    /// "~/" prefix goes under the user profile, a rooted path is used as is, and anything else goes
    /// under Application.persistentDataPath.
    /// </summary>
    public string relativeReportFolder = "4DShapesBugReports";
    /// <summary>
    /// Validated by RuntimeBreadcrumbUpload.TryNormalizeConfiguredEndpoint before each use; when
    /// that fails, upload-request creation and submission stop with its error text.
    /// </summary>
    public string uploadEndpoint = string.Empty;
    /// <summary>
    /// Must parse as an absolute http, https or mailto URI in TryBuildSupportIssueUrl; blank means
    /// no support handoff is offered.
    /// </summary>
    public string supportIssueUrl = string.Empty;
    /// <summary>
    /// NativeStoreIntegrated makes ValidateStorefrontBoundary fail, which blocks report generation
    /// and uploads; the other values only change the boundary text.
    /// </summary>
    public RuntimeBugReportStorefrontScope storefrontScope = RuntimeBugReportStorefrontScope.LocalReportPlusGenericUploadHelper;
    /// <summary>
    /// Both caps are clamped to at least 1 when used, so zero or negative values keep only the
    /// newest entry.
    /// </summary>
    public int maxBreadcrumbs = 80;
    public int maxLogRecords = 80;
    /// <summary>
    /// Size of the breadcrumb-log tail embedded in each report; ReadBreadcrumbLogTail raises values
    /// under 1024 to 1024.
    /// </summary>
    public int maxBreadcrumbLogChars = 98304;
    /// <summary>
    /// Cap on the support-issue body before URL escaping; BuildSupportIssueBody raises values under
    /// 1200 to 1200.
    /// </summary>
    public int maxSupportIssueBodyChars = 5600;

    /// <summary>
    /// Never null: it starts as an empty result, and every public flow replaces it with a new
    /// result instead of editing the old one.
    /// </summary>
    public RuntimeDiagnosticsReportResult LastReportResult { get; private set; } = new RuntimeDiagnosticsReportResult();

    /// <summary>
    /// Set at the start of SubmitGeneratedBugReportCoroutine and cleared before its callback runs;
    /// while it is set, TrySubmitGeneratedBugReport refuses to start a second upload.
    /// </summary>
    public bool BugReportUploadInProgress { get; private set; }

    /// <summary>
    /// Oldest entries sit first; AddBounded removes from the front once a cap is exceeded.
    /// </summary>
    private readonly List<RuntimeDiagnosticBreadcrumb> breadcrumbs = new List<RuntimeDiagnosticBreadcrumb>();
    private readonly List<RuntimeDiagnosticLogRecord> logRecords = new List<RuntimeDiagnosticLogRecord>();

    /// <summary>
    /// Read only through ToString, for report fields and boundary text.
    /// </summary>
    public LicenseGateStorefront storefront;


    private void OnEnable()
    {
        Application.logMessageReceived += OnLogMessageReceived;
        GameEventBus.MessageRequested += OnGameMessage;
        GameEventBus.ShapeLoaded += OnShapeLoaded;
        GameEventBus.ModeChanged += OnModeChanged;
        GameEventBus.InputPreferenceChanged += OnInputPreferenceChanged;
    }

    /// <summary>
    /// Must mirror OnEnable exactly, since the GameEventBus events and
    /// Application.logMessageReceived are static and would otherwise keep calling this component
    /// after it is disabled or destroyed.
    /// </summary>
    private void OnDisable()
    {
        Application.logMessageReceived -= OnLogMessageReceived;
        GameEventBus.MessageRequested -= OnGameMessage;
        GameEventBus.ShapeLoaded -= OnShapeLoaded;
        GameEventBus.ModeChanged -= OnModeChanged;
        GameEventBus.InputPreferenceChanged -= OnInputPreferenceChanged;
    }

    /// <summary>
    /// Creating the folder here lets the folder actions work before any report exists; the first
    /// breadcrumb records the app version.
    /// </summary>
    private void Start()
    {
        EnsureReportFolderExists();
        RecordBreadcrumb("lifecycle", "diagnostics-started", Application.version);
    }

    /// <summary>
    /// Blank inputs get defaults and the rest is trimmed; for example (" ", " loaded ", null) gives
    /// category "runtime", message "loaded" and an empty detail. Each breadcrumb goes both to the
    /// bounded in-memory list and to the persistent RuntimeBreadcrumbLog, where it is written as
    /// "message: detail", or just the message when there is no detail.
    /// </summary>
    public void RecordBreadcrumb(string category, string message, string detail = "")
    {
        string normalizedCategory = string.IsNullOrWhiteSpace(category) ? "runtime" : category.Trim();
        string normalizedMessage = string.IsNullOrWhiteSpace(message) ? "event" : message.Trim();
        string normalizedDetail = string.IsNullOrWhiteSpace(detail) ? string.Empty : detail.Trim();

        // realtimeSinceStartup and the UTC timestamp are both stored, so entries can be ordered
        // within the session and also matched against other logs.
        AddBounded(
            breadcrumbs,
            new RuntimeDiagnosticBreadcrumb
            {
                timeSinceStartupSeconds = Time.realtimeSinceStartup,
                timestampUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                category = normalizedCategory,
                message = normalizedMessage,
                detail = normalizedDetail
            },
            Mathf.Max(1, maxBreadcrumbs));

        RuntimeBreadcrumbLog.Write(
            normalizedCategory,
            string.IsNullOrWhiteSpace(normalizedDetail)
                ? normalizedMessage
                : normalizedMessage + ": " + normalizedDetail);
    }

    /// <summary>
    /// Parameterless entry point for UI bindings; it runs the full flow without a callback.
    /// </summary>
    public void GenerateBugReportFromUi()
    {
        GenerateAndSubmitBugReportFromUi();
    }

    /// <summary>
    /// Flow: write the report, try the upload, and if the upload is not started, build and open a
    /// support-issue link. onComplete gets exactly one result, either here or later from the upload
    /// coroutine.
    /// </summary>
    public void GenerateAndSubmitBugReportFromUi(Action<RuntimeDiagnosticsReportResult> onComplete = null)
    {
        // TryGenerateBugReport has already stored and published the failure; the callback still
        // runs so the UI can react.
        if (!TryGenerateBugReport("User-requested runtime bug report.", out RuntimeDiagnosticsReportResult result, true))
        {
            LastReportResult = result;
            onComplete?.Invoke(result);
            return;
        }

        // True means the upload coroutine started or one was already running; in both cases
        // onComplete is raised by that path, so this method must not raise it again.
        if (TrySubmitGeneratedBugReport(result.reportPath, "User-requested runtime bug report.", onComplete, true))
            return;

        // Reached when submission returned false. The support-issue result replaces the report
        // result, and the link is opened externally.
        TryOpenSupportIssue(result.reportPath, "User-requested runtime bug report.", true, out result, true);
        LastReportResult = result;
        onComplete?.Invoke(result);
    }

    /// <summary>
    /// Checks the storefront boundary, then builds a snapshot report and writes it as
    /// pretty-printed JSON. Any exception from folder creation, building or writing is turned into
    /// a failed result instead of being thrown.
    /// </summary>
    public bool TryGenerateBugReport(string userNote, out RuntimeDiagnosticsReportResult result, bool showStatusMessages = true)
    {
        result = new RuntimeDiagnosticsReportResult();

        if (!ValidateStorefrontBoundary(out string boundaryError))
        {
            result.message = boundaryError;
            LastReportResult = result;
            Publish(result.message, showStatusMessages);
            return false;
        }

        try
        {
            string directory = EnsureAndGetReportFolderPath();
            // The yyyyMMdd_HHmmss_fff UTC stamp gives millisecond resolution and makes file names
            // sort in time order; it also becomes the report's reportId.
            string timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
            string path = Path.Combine(directory, "runtime_diagnostics_report_" + timestamp + ".json");
            RuntimeDiagnosticsReport report = BuildReport(timestamp, userNote);
            File.WriteAllText(path, JsonUtility.ToJson(report, true));

            result.success = true;
            result.directoryPath = directory;
            result.reportPath = path;
            result.message = "Diagnostics report created: " + Path.GetFileName(path);
            LastReportResult = result;
            RuntimeBreadcrumbLog.Write("bug-report", "Structured diagnostics report created at " + path);
            Publish(result.message, showStatusMessages);
            return true;
        }
        catch (Exception e)
        {
            result.message = "Diagnostics report failed: " + e.Message;
            LastReportResult = result;
            RuntimeBreadcrumbLog.Write("bug-report", result.message);
            Publish(result.message, showStatusMessages);
            return false;
        }
    }

    /// <summary>
    /// Depends on a report generated earlier, because it reads the path from LastReportResult; it
    /// updates LastReportResult only on success, so a failure leaves the last report path in place
    /// for a retry.
    /// </summary>
    public void CreateUploadRequestFromUi()
    {
        if (TryCreateUploadRequest(LastReportResult.reportPath, out RuntimeDiagnosticsReportResult result, true))
            LastReportResult = result;
    }

    /// <summary>
    /// The result is stored whether the copy succeeds or fails.
    /// </summary>
    public void CopyReportFolderPathFromUi()
    {
        TryCopyReportFolderPath(out RuntimeDiagnosticsReportResult result, true);
        LastReportResult = result;
    }

    /// <summary>
    /// Writes a sidecar JSON file that describes a pending POST of an existing report, with status
    /// "pending-external-upload"; it sends nothing. It checks the boundary first, then the
    /// endpoint, then that the report file exists, and it does not touch LastReportResult.
    /// </summary>
    public bool TryCreateUploadRequest(string reportPath, out RuntimeDiagnosticsReportResult result, bool showStatusMessages = true)
    {
        result = new RuntimeDiagnosticsReportResult();

        if (!ValidateStorefrontBoundary(out string boundaryError))
        {
            result.message = boundaryError;
            Publish(result.message, showStatusMessages);
            return false;
        }

        if (!RuntimeBreadcrumbUpload.TryNormalizeConfiguredEndpoint(uploadEndpoint, out string endpoint, out string endpointError))
        {
            result.message = "Bug report upload helper is unavailable: " + endpointError + ".";
            Publish(result.message, showStatusMessages);
            return false;
        }

        if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
        {
            result.message = "Bug report upload helper is unavailable: report file is missing.";
            Publish(result.message, showStatusMessages);
            return false;
        }

        try
        {
            string directory = EnsureAndGetReportFolderPath();
            string timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
            string requestPath = Path.Combine(directory, "runtime_diagnostics_upload_request_" + timestamp + ".json");

            // requestId reuses the file-name timestamp, so the request can be matched to its file
            // by name.
            RuntimeDiagnosticsUploadRequest request = new RuntimeDiagnosticsUploadRequest
            {
                requestId = timestamp,
                createdAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                endpoint = endpoint,
                method = "POST",
                contentType = "application/json",
                reportPath = reportPath,
                reportFileName = Path.GetFileName(reportPath),
                storefront = storefront.ToString(),
                integrationScope = storefrontScope.ToString(),
                nativeStoreBugReporting = false,
                status = "pending-external-upload"
            };

            File.WriteAllText(requestPath, JsonUtility.ToJson(request, true));

            result.success = true;
            result.directoryPath = directory;
            result.reportPath = reportPath;
            result.uploadRequestPath = requestPath;
            result.message = "Bug report upload request created: " + Path.GetFileName(requestPath);
            RuntimeBreadcrumbLog.Write("bug-report", result.message);
            Publish(result.message, showStatusMessages);
            return true;
        }
        catch (Exception e)
        {
            result.message = "Bug report upload request failed: " + e.Message;
            RuntimeBreadcrumbLog.Write("bug-report", result.message);
            Publish(result.message, showStatusMessages);
            return false;
        }
    }

    /// <summary>
    /// Returns true when the request is taken over (busy or started) and false when the caller
    /// should fall back. The busy, boundary and missing-file failures raise onComplete at once; the
    /// endpoint failure stores and publishes its result without raising onComplete, and
    /// GenerateAndSubmitBugReportFromUi follows it with the support-issue fallback.
    /// </summary>
    public bool TrySubmitGeneratedBugReport(
        string reportPath,
        string reportSummary,
        Action<RuntimeDiagnosticsReportResult> onComplete = null,
        bool showStatusMessages = true)
    {
        // Returning true here keeps GenerateAndSubmitBugReportFromUi from also opening the support
        // page while an upload is in flight.
        if (BugReportUploadInProgress)
        {
            RuntimeDiagnosticsReportResult alreadyBusy = new RuntimeDiagnosticsReportResult
            {
                reportPath = reportPath ?? string.Empty,
                directoryPath = GetReportDirectoryFromPath(reportPath),
                message = "Bug report upload is already in progress."
            };
            LastReportResult = alreadyBusy;
            Publish(alreadyBusy.message, showStatusMessages);
            onComplete?.Invoke(alreadyBusy);
            return true;
        }

        if (!ValidateStorefrontBoundary(out string boundaryError))
        {
            RuntimeDiagnosticsReportResult result = new RuntimeDiagnosticsReportResult
            {
                reportPath = reportPath ?? string.Empty,
                directoryPath = GetReportDirectoryFromPath(reportPath),
                message = boundaryError
            };
            LastReportResult = result;
            Publish(result.message, showStatusMessages);
            onComplete?.Invoke(result);
            return false;
        }

        if (!RuntimeBreadcrumbUpload.TryNormalizeConfiguredEndpoint(uploadEndpoint, out string endpoint, out string endpointError))
        {
            RuntimeDiagnosticsReportResult result = new RuntimeDiagnosticsReportResult
            {
                reportPath = reportPath ?? string.Empty,
                directoryPath = GetReportDirectoryFromPath(reportPath),
                message = "Bug report saved locally; support upload is unavailable: " + endpointError + "."
            };
            LastReportResult = result;
            Publish(result.message, showStatusMessages);
            return false;
        }

        if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
        {
            RuntimeDiagnosticsReportResult result = new RuntimeDiagnosticsReportResult
            {
                reportPath = reportPath ?? string.Empty,
                directoryPath = GetReportDirectoryFromPath(reportPath),
                message = "Bug report upload is unavailable: report file is missing."
            };
            LastReportResult = result;
            Publish(result.message, showStatusMessages);
            onComplete?.Invoke(result);
            return false;
        }

        // success is true here only because the report exists locally; the final outcome replaces
        // this result when the coroutine finishes.
        RuntimeDiagnosticsReportResult pendingResult = new RuntimeDiagnosticsReportResult
        {
            success = true,
            reportPath = reportPath,
            directoryPath = GetReportDirectoryFromPath(reportPath),
            message = "Bug report saved locally. Sending to support..."
        };
        LastReportResult = pendingResult;
        Publish(pendingResult.message, showStatusMessages);

        // Unity runs the coroutine up to its first yield inside StartCoroutine, so
        // BugReportUploadInProgress is already set when this method returns.
        StartCoroutine(SubmitGeneratedBugReportCoroutine(endpoint, reportPath, reportSummary, onComplete, showStatusMessages));
        return true;
    }

    /// <summary>
    /// Reads the report, sends it, and turns the response into one final result. Every exit clears
    /// BugReportUploadInProgress, stores LastReportResult, publishes, and then raises onComplete.
    /// </summary>
    private IEnumerator SubmitGeneratedBugReportCoroutine(
        string endpoint,
        string reportPath,
        string reportSummary,
        Action<RuntimeDiagnosticsReportResult> onComplete,
        bool showStatusMessages)
    {
        BugReportUploadInProgress = true;

        RuntimeDiagnosticsReportResult result = new RuntimeDiagnosticsReportResult
        {
            reportPath = reportPath ?? string.Empty,
            directoryPath = GetReportDirectoryFromPath(reportPath)
        };

        string jsonPayload;
        try
        {
            // The whole report file becomes the JSON payload; a read failure ends the coroutine
            // before any request is made.
            jsonPayload = File.ReadAllText(reportPath);
        }
        catch (Exception e)
        {
            result.message = "Bug report saved locally; support upload failed: " + e.Message + ".";
            RuntimeBreadcrumbLog.Write("bug-report", result.message);
            BugReportUploadInProgress = false;
            LastReportResult = result;
            Publish(result.message, showStatusMessages);
            onComplete?.Invoke(result);
            yield break;
        }

        using UnityWebRequest request = RuntimeBreadcrumbUpload.CreateBugReportUploadRequest(endpoint, jsonPayload, reportSummary);
        RuntimeBreadcrumbLog.Write("bug-report", "Submitting runtime diagnostics report to " + endpoint + " from " + reportPath + ".");

        // Execution resumes here once the request completes, whether it succeeded or not.
        yield return request.SendWebRequest();

        // Both checks are required: the transport must report Success and the HTTP status must be
        // 2xx, e.g. 201 passes and 302 does not.
        if (request.result == UnityWebRequest.Result.Success && request.responseCode >= 200 && request.responseCode < 300)
        {
            string responseText = request.downloadHandler != null ? request.downloadHandler.text : null;
            // The helper builds the user message from the response body and hands back any issue
            // URL it finds, which is stored on the result and logged.
            string message = RuntimeBreadcrumbUpload.BuildUploadSuccessMessage(responseText, true, out string responseIssueUrl);

            result.success = true;
            result.supportIssueUrl = responseIssueUrl;
            result.message = message;

            RuntimeBreadcrumbLog.Write("bug-report", string.IsNullOrWhiteSpace(responseIssueUrl)
                ? "Bug report upload succeeded (" + request.responseCode + ")."
                : "Bug report upload succeeded (" + request.responseCode + "): " + responseIssueUrl);
        }
        else
        {
            // With no transport error text, the status code is used instead, e.g. "HTTP 500".
            string error = string.IsNullOrWhiteSpace(request.error)
                ? "HTTP " + request.responseCode
                : request.error;
            result.message = RuntimeBreadcrumbUpload.BuildUploadFailureMessage(endpoint, error, true);
            RuntimeBreadcrumbLog.Write("bug-report", "Bug report upload failed: " + error + ".");
        }

        // The flag is cleared before onComplete, so a callback can start another upload straight
        // away.
        BugReportUploadInProgress = false;
        LastReportResult = result;
        Publish(result.message, showStatusMessages);
        onComplete?.Invoke(result);
    }

    /// <summary>
    /// Builds the support-issue link and, when openExternal is true, opens it; with false the link
    /// is only returned in result.supportIssueUrl. A failed build or a failed open is stored,
    /// published and reported as false.
    /// </summary>
    public bool TryOpenSupportIssue(
        string reportPath,
        string reportSummary,
        bool openExternal,
        out RuntimeDiagnosticsReportResult result,
        bool showStatusMessages = true)
    {
        result = new RuntimeDiagnosticsReportResult
        {
            reportPath = reportPath ?? string.Empty,
            directoryPath = GetReportDirectoryFromPath(reportPath)
        };

        if (!TryBuildSupportIssueUrl(reportPath, reportSummary, out string issueUrl, out string message))
        {
            result.message = message;
            LastReportResult = result;
            Publish(result.message, showStatusMessages);
            return false;
        }

        try
        {
            if (openExternal)
                Application.OpenURL(issueUrl);

            result.success = true;
            result.supportIssueUrl = issueUrl;
            result.message = openExternal
                ? "Bug report saved. Opening support page with report details."
                : "Bug report saved. Support page link is ready.";
            LastReportResult = result;
            // Only the part before the query is logged, because the query holds the escaped body
            // with the local path and breadcrumbs.
            RuntimeBreadcrumbLog.Write("bug-report", "Support issue handoff prepared: " + NormalizeSupportIssueLogUrl(issueUrl));
            Publish(result.message, showStatusMessages);
            return true;
        }
        catch (Exception e)
        {
            result.message = "Bug report support page could not be opened: " + e.Message;
            LastReportResult = result;
            RuntimeBreadcrumbLog.Write("bug-report", result.message);
            Publish(result.message, showStatusMessages);
            return false;
        }
    }

    /// <summary>
    /// Fails without a URL when supportIssueUrl is blank or is not an absolute http, https or
    /// mailto URI. A blank summary is replaced by a default line before the title and body are
    /// built.
    /// </summary>
    public bool TryBuildSupportIssueUrl(string reportPath, string reportSummary, out string issueUrl, out string message)
    {
        issueUrl = string.Empty;

        string configuredUrl = (supportIssueUrl ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(configuredUrl))
        {
            message = "Bug report saved locally; no public bug-report destination is configured for this build.";
            return false;
        }

        if (!Uri.TryCreate(configuredUrl, UriKind.Absolute, out Uri uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto))
        {
            message = "Bug report saved locally; configured bug-report destination is not a valid http, https, or mailto URL.";
            return false;
        }

        string summary = string.IsNullOrWhiteSpace(reportSummary)
            ? "User-reported issue from 4D Shapes."
            : reportSummary.Trim();
        string title = BuildSupportIssueTitle(summary);
        string body = BuildSupportIssueBody(reportPath, summary);

        // Mailto links take "subject" and "body"; web links take "title" and "body". A configured
        // URL with no '?' gets "?title=…&body=…", and one that already has a query gets
        // "&title=…&body=…".
        issueUrl = uri.Scheme == Uri.UriSchemeMailto
            ? AppendQueryParameters(configuredUrl, ("subject", title), ("body", body))
            : AppendQueryParameters(configuredUrl, ("title", title), ("body", body));

        message = "Bug report support page link created.";
        return true;
    }

    /// <summary>
    /// Wraps TryOpenReportFolder with external opening on, and publishes its message whether it
    /// succeeds or fails.
    /// </summary>
    public bool OpenReportFolderInFileBrowser(bool showStatusMessages = true)
    {
        bool success = TryOpenReportFolder(true, out string message);
        Publish(message, showStatusMessages);
        return success;
    }

    /// <summary>
    /// Creates the folder if needed and opens it as a file URI when openExternal is true. A
    /// relative path makes the Uri constructor throw, and that is caught and returned as a failure
    /// message.
    /// </summary>
    public bool TryOpenReportFolder(bool openExternal, out string message)
    {
        try
        {
            string directory = EnsureAndGetReportFolderPath();
            if (string.IsNullOrWhiteSpace(directory))
            {
                message = "Bug report folder path is unavailable.";
                return false;
            }

            if (openExternal)
                Application.OpenURL(new Uri(directory).AbsoluteUri);

            message = "Bug report folder: " + directory;
            RuntimeBreadcrumbLog.Write("bug-report", message);
            return true;
        }
        catch (Exception e)
        {
            message = "Could not open bug report folder: " + e.Message;
            RuntimeBreadcrumbLog.Write("bug-report", message);
            return false;
        }
    }

    /// <summary>
    /// Creates the folder if needed and puts its path on the system clipboard through
    /// GUIUtility.systemCopyBuffer.
    /// </summary>
    public bool TryCopyReportFolderPath(out RuntimeDiagnosticsReportResult result, bool showStatusMessages = true)
    {
        result = new RuntimeDiagnosticsReportResult();

        try
        {
            string directory = EnsureAndGetReportFolderPath();
            if (string.IsNullOrWhiteSpace(directory))
            {
                result.message = "Bug report folder path is unavailable.";
                Publish(result.message, showStatusMessages);
                return false;
            }

            GUIUtility.systemCopyBuffer = directory;
            result.success = true;
            result.directoryPath = directory;
            result.message = "Bug report folder path copied: " + directory;
            RuntimeBreadcrumbLog.Write("bug-report", result.message);
            Publish(result.message, showStatusMessages);
            return true;
        }
        catch (Exception e)
        {
            result.message = "Could not copy bug report folder path: " + e.Message;
            RuntimeBreadcrumbLog.Write("bug-report", result.message);
            Publish(result.message, showStatusMessages);
            return false;
        }
    }

    /// <summary>
    /// Takes a snapshot: the ToArray calls copy both lists, so breadcrumbs and logs added after
    /// this call do not reach this report. Null ids and notes become empty strings so the JSON
    /// fields are never null.
    /// </summary>
    public RuntimeDiagnosticsReport BuildReport(string reportId, string userNote)
    {
        return new RuntimeDiagnosticsReport
        {
            reportId = reportId ?? string.Empty,
            createdAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            userNote = userNote ?? string.Empty,
            appVersion = Application.version,
            unityVersion = Application.unityVersion,
            platform = Application.platform.ToString(),
            storefront = storefront.ToString(),
            bugReportScope = storefrontScope.ToString(),
            nativeStoreBugReporting = false,
            bugReportBoundary = BuildStorefrontBoundaryText(),
            supportIssueDestinationConfigured = !string.IsNullOrWhiteSpace(supportIssueUrl),
            supportIssueUrl = (supportIssueUrl ?? string.Empty).Trim(),
            sceneName = SceneManager.GetActiveScene().name,
            deviceModel = SystemInfo.deviceModel,
            deviceName = SystemInfo.deviceName,
            operatingSystem = SystemInfo.operatingSystem,
            processorType = SystemInfo.processorType,
            processorCount = SystemInfo.processorCount,
            systemMemoryMb = SystemInfo.systemMemorySize,
            graphicsDeviceName = SystemInfo.graphicsDeviceName,
            graphicsDeviceType = SystemInfo.graphicsDeviceType.ToString(),
            graphicsMemoryMb = SystemInfo.graphicsMemorySize,
            persistentDataPath = Application.persistentDataPath,
            breadcrumbLogPath = RuntimeBreadcrumbLog.LogPath,
            breadcrumbLogTail = ReadBreadcrumbLogTail(),
            breadcrumbs = breadcrumbs.ToArray(),
            logs = logRecords.ToArray()
        };
    }

    /// <summary>
    /// Creates the folder, including missing parents, only when the resolved path is not blank, and
    /// returns the path either way.
    /// </summary>
    public string EnsureAndGetReportFolderPath()
    {
        string directory = GetReportFolderPath();
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        return directory;
    }

    /// <summary>
    /// Backslashes become '/' first, so "~\Reports" also counts as home-relative. For example
    /// "~/Reports" gives &lt;user profile&gt;/Reports, or &lt;persistentDataPath&gt;/Reports when
    /// no profile folder is known, and the default "4DShapesBugReports" gives
    /// &lt;persistentDataPath&gt;/4DShapesBugReports.
    /// </summary>
    public string GetReportFolderPath()
    {
        string folder = (relativeReportFolder ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(folder))
            return RuntimeBugReport.ReportDirectory;

        string normalized = folder.Replace('\\', '/');
        if (normalized.StartsWith("~/", StringComparison.Ordinal))
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(home))
                home = Application.persistentDataPath;
            return Path.Combine(home, normalized.Substring(2));
        }

        if (Path.IsPathRooted(normalized))
            return normalized;

        return Path.Combine(Application.persistentDataPath, normalized);
    }

    public void EnsureReportFolderExists()
    {
        EnsureAndGetReportFolderPath();
    }

    public int BreadcrumbCount => breadcrumbs.Count;
    public int LogRecordCount => logRecords.Count;

    /// <summary>
    /// Only NativeStoreIntegrated is refused; every other scope passes with an empty error.
    /// </summary>
    public bool ValidateStorefrontBoundary(out string error)
    {
        if (storefrontScope == RuntimeBugReportStorefrontScope.NativeStoreIntegrated)
        {
            error = "Native store-specific bug reporting is not implemented in this build; use local report generation plus the generic upload helper.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Produces the text stored in reports and shown in support bodies; it prefixes the storefront
    /// name and includes a fallback line for unknown scope values.
    /// </summary>
    public string BuildStorefrontBoundaryText()
    {
        switch (storefrontScope)
        {
            case RuntimeBugReportStorefrontScope.LocalReportOnly:
                return storefront + ": local bug report generation only; no native store bug-report integration is claimed.";
            case RuntimeBugReportStorefrontScope.LocalReportPlusGenericUploadHelper:
                return storefront + ": local bug report generation plus configurable support issue handoff and generic upload-request helper when endpoints are configured; no native store bug-report integration is claimed.";
            case RuntimeBugReportStorefrontScope.NativeStoreIntegrated:
                return storefront + ": native store bug-report integration requested but not implemented.";
            default:
                return storefront + ": bug-reporting scope is unknown.";
        }
    }

    /// <summary>
    /// Every Unity log message becomes a bounded log record; null text is stored as an empty
    /// string.
    /// </summary>
    private void OnLogMessageReceived(string condition, string stackTrace, LogType type)
    {
        AddBounded(
            logRecords,
            new RuntimeDiagnosticLogRecord
            {
                timestampUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                type = type.ToString(),
                condition = condition ?? string.Empty,
                stackTrace = stackTrace ?? string.Empty
            },
            Mathf.Max(1, maxLogRecords));

        // Errors, exceptions and asserts are also added as "error" breadcrumbs, so they appear in
        // the breadcrumb log and the support-issue body, which lists only breadcrumbs.
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            RecordBreadcrumb("error", type.ToString(), condition);
    }

    private void OnGameMessage(string message)
    {
        RecordBreadcrumb("message", message);
    }

    private void OnShapeLoaded(Shape4D.Shape4DType shape)
    {
        RecordBreadcrumb("shape", "loaded", shape.ToString());
    }

    private void OnModeChanged(InteractionMode mode)
    {
        RecordBreadcrumb("mode", "changed", mode.ToString());
    }

    private void OnInputPreferenceChanged(InputPreference preference)
    {
        RecordBreadcrumb("input", "preference", preference.ToString());
    }

    /// <summary>
    /// Returns at most the last maxChars characters of the breadcrumb log; for example a
    /// 200000-character log with maxChars 98304 keeps characters 101696 to the end. Any read
    /// failure yields an empty string, so report generation goes on without the tail.
    /// </summary>
    private string ReadBreadcrumbLogTail()
    {
        try
        {
            string path = RuntimeBreadcrumbLog.LogPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return string.Empty;

            string all = File.ReadAllText(path);
            int maxChars = Mathf.Max(1024, maxBreadcrumbLogChars);
            return all.Length <= maxChars
                ? all
                : all.Substring(all.Length - maxChars);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Appends, then trims from the front until the cap holds; with maxCount 80 and 80 items,
    /// adding one makes 81 and removes index 0.
    /// </summary>
    private static void AddBounded<T>(List<T> list, T item, int maxCount)
    {
        list.Add(item);
        while (list.Count > maxCount)
            list.RemoveAt(0);
    }

    /// <summary>
    /// The message is only published to the UI when showStatusMessages is true; logging, where
    /// done, happens at the call sites.
    /// </summary>
    private static void Publish(string message, bool showStatusMessages)
    {
        if (showStatusMessages)
            GameEventBus.PublishMessage(message);
    }

    /// <summary>
    /// Line breaks become spaces, and summaries longer than 72 characters are cut to 72, trimmed at
    /// the end and given "..."; a 100-character summary gives "[Bug] 4D Shapes - " plus 72
    /// characters plus "...".
    /// </summary>
    private string BuildSupportIssueTitle(string summary)
    {
        string title = "[Bug] 4D Shapes";
        if (!string.IsNullOrWhiteSpace(summary))
        {
            string normalized = summary.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (normalized.Length > 72)
                normalized = normalized.Substring(0, 72).TrimEnd() + "...";
            title += " - " + normalized;
        }

        return title;
    }

    /// <summary>
    /// Builds a Markdown body: the summary, the local report location, runtime facts run through
    /// SafeInline, and the newest breadcrumbs, then caps its length.
    /// </summary>
    private string BuildSupportIssueBody(string reportPath, string summary)
    {
        StringBuilder builder = new StringBuilder();

        builder.AppendLine("## What happened");
        builder.AppendLine(summary);
        builder.AppendLine();
        builder.AppendLine("## Local diagnostic report");
        if (string.IsNullOrWhiteSpace(reportPath))
        {
            builder.AppendLine("No local report path was provided.");
        }
        else
        {
            builder.AppendLine("A diagnostic report was saved on the device before this support page opened.");
            builder.AppendLine("Report file: `" + Path.GetFileName(reportPath) + "`");
            builder.AppendLine("Local path: `" + reportPath + "`");
        }

        builder.AppendLine();
        builder.AppendLine("Attach or paste the saved report if the browser/file picker allows it. On Quest, use device file access or adb pull from the local path above.");
        builder.AppendLine();

        builder.AppendLine("## Runtime");
        builder.AppendLine("- App: 4D Shapes");
        builder.AppendLine("- Version: " + SafeInline(Application.version));
        builder.AppendLine("- Unity: " + SafeInline(Application.unityVersion));
        builder.AppendLine("- Platform: " + SafeInline(Application.platform.ToString()));
        builder.AppendLine("- Storefront: " + SafeInline(storefront.ToString()));
        builder.AppendLine("- Device: " + SafeInline(SystemInfo.deviceModel));
        builder.AppendLine("- OS: " + SafeInline(SystemInfo.operatingSystem));
        builder.AppendLine("- Graphics: " + SafeInline(SystemInfo.graphicsDeviceName));
        builder.AppendLine("- Bug-reporting scope: " + SafeInline(BuildStorefrontBoundaryText()));
        builder.AppendLine();

        builder.AppendLine("## Recent app breadcrumbs");
        if (breadcrumbs.Count == 0)
        {
            builder.AppendLine("- No in-memory breadcrumbs were captured before report creation.");
        }
        else
        {
            // Only the newest 12 breadcrumbs are listed, e.g. with 30 stored, indexes 18 to 29;
            // with fewer than 12, all of them.
            int firstIndex = Mathf.Max(0, breadcrumbs.Count - 12);
            for (int i = firstIndex; i < breadcrumbs.Count; i++)
            {
                RuntimeDiagnosticBreadcrumb breadcrumb = breadcrumbs[i];
                builder.Append("- ");
                builder.Append(SafeInline(breadcrumb.category));
                builder.Append(": ");
                builder.Append(SafeInline(breadcrumb.message));
                if (!string.IsNullOrWhiteSpace(breadcrumb.detail))
                {
                    builder.Append(" - ");
                    builder.Append(SafeInline(breadcrumb.detail));
                }
                builder.AppendLine();
            }
        }

        builder.AppendLine();
        builder.AppendLine("No audio is recorded by this flow.");

        string body = builder.ToString();
        // The cap applies before URL escaping, and the truncation note is added after the cut, so
        // a cut body ends up slightly longer than maxBodyChars.
        int maxBodyChars = Mathf.Max(1200, maxSupportIssueBodyChars);
        if (body.Length <= maxBodyChars)
            return body;

        return body.Substring(0, maxBodyChars).TrimEnd() + "\n\n(Body truncated by 4D Shapes before opening the support page.)";
    }

    /// <summary>
    /// Starts with '?' or '&amp;' depending on whether the base URL already has a query, then joins
    /// the pairs with '&amp;'. Names and values are escaped with Uri.EscapeDataString, and a null
    /// value becomes empty.
    /// </summary>
    private static string AppendQueryParameters(string baseUrl, params (string name, string value)[] parameters)
    {
        string separator = baseUrl.Contains("?", StringComparison.Ordinal) ? "&" : "?";
        StringBuilder builder = new StringBuilder(baseUrl);
        for (int i = 0; i < parameters.Length; i++)
        {
            if (i > 0)
                builder.Append('&');
            else
                builder.Append(separator);

            builder.Append(Uri.EscapeDataString(parameters[i].name));
            builder.Append('=');
            builder.Append(Uri.EscapeDataString(parameters[i].value ?? string.Empty));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Keeps each Markdown list item on one line by turning line breaks into spaces; blank values
    /// are shown as "unknown".
    /// </summary>
    private static string SafeInline(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "unknown"
            : value.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    /// <summary>
    /// Path.GetDirectoryName can throw on malformed paths, so any failure, a blank path or a root
    /// path gives an empty string instead.
    /// </summary>
    private static string GetReportDirectoryFromPath(string reportPath)
    {
        if (string.IsNullOrWhiteSpace(reportPath))
            return string.Empty;

        try
        {
            return Path.GetDirectoryName(reportPath) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Keeps the base URL and puts "?..." in place of the query string, e.g.
    /// "&lt;base&gt;?title=x&amp;body=y" becomes "&lt;base&gt;?...".
    /// </summary>
    private static string NormalizeSupportIssueLogUrl(string issueUrl)
    {
        if (string.IsNullOrWhiteSpace(issueUrl))
            return string.Empty;

        int queryIndex = issueUrl.IndexOf('?', StringComparison.Ordinal);
        return queryIndex < 0 ? issueUrl : issueUrl.Substring(0, queryIndex) + "?...";
    }
}
