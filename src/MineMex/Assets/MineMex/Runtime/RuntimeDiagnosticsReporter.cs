/*
 * Plain serializable data holders for runtime diagnostics. One class records the outcome of
 * producing a report, one is the report snapshot itself, and one describes an upload request that
 * points at a saved report file. Their public fields on [Serializable] classes are what Unity's
 * serializers read and write.
 */
using System;

[Serializable]
public sealed class RuntimeDiagnosticsReportResult
{
    public bool success;
    /// <summary>
    /// The string fields start as string.Empty, so a partly filled result has empty paths and
    /// message rather than null ones.
    /// </summary>
    public string directoryPath = string.Empty;
    public string reportPath = string.Empty;
    public string uploadRequestPath = string.Empty;
    public string supportIssueUrl = string.Empty;
    public string message = string.Empty;
}

[Serializable]
public sealed class RuntimeDiagnosticsReport
{
    /// <summary>
    /// These fields have no initializers, so any string or array that is never assigned stays null.
    /// </summary>
    public string reportId;
    public string createdAtUtc;
    public string userNote;
    public string appVersion;
    public string unityVersion;
    public string platform;
    public string storefront;
    public string bugReportScope;
    public bool nativeStoreBugReporting;
    public string bugReportBoundary;
    public bool supportIssueDestinationConfigured;
    public string supportIssueUrl;
    public string sceneName;
    public string deviceModel;
    public string deviceName;
    public string operatingSystem;
    public string processorType;
    public int processorCount;
    public int systemMemoryMb;
    public string graphicsDeviceName;
    public string graphicsDeviceType;
    public int graphicsMemoryMb;
    public string persistentDataPath;
    public string breadcrumbLogPath;
    public string breadcrumbLogTail;
    /// <summary>
    /// Breadcrumbs and log records are stored as arrays of their own serializable element types.
    /// </summary>
    public RuntimeDiagnosticBreadcrumb[] breadcrumbs;
    public RuntimeDiagnosticLogRecord[] logs;
}

[Serializable]
public sealed class RuntimeDiagnosticsUploadRequest
{
    /// <summary>
    /// Like the report, this class has no defaults, so fields that are never set stay null or
    /// false.
    /// </summary>
    public string requestId;
    public string createdAtUtc;
    public string endpoint;
    public string method;
    public string contentType;
    public string reportPath;
    public string reportFileName;
    public string storefront;
    public string integrationScope;
    public bool nativeStoreBugReporting;
    public string status;
}
