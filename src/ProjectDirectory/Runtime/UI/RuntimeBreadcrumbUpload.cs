/*
 * Builds the HTTP pieces for sending diagnostics. The endpoint comes from the argument or, when
 * that is blank, from an environment variable, and it must parse as an absolute http or https URL.
 * The two Create methods return unsent UTF-8 POST requests with a 30-second timeout, leaving
 * sending and disposal to the caller. After a response, the Build message methods word the outcome
 * as a status sentence, and TryReadLog reads the breadcrumb file while it may be open for writing.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Posts the breadcrumb log or a bug report JSON to the configured support upload endpoint (the inspector field,
/// else the environment variable) and words the outcome for the status line.
/// </summary>
public static class RuntimeBreadcrumbUpload
{
    public const string EnvVarUploadUrl = "MINEMEX_DIAGNOSTICS_UPLOAD_URL";

    /// <summary>
    /// Shape of an optional JSON response body; only fileName is read, as the receipt shown to the
    /// user.
    /// </summary>
    [Serializable]
    private sealed class UploadReceipt
    {
        public string fileName;
    }

    public static bool IsConfiguredEndpoint(string endpoint)
    {
        return TryNormalizeConfiguredEndpoint(endpoint, out _, out _);
    }

    public static bool TryNormalizeConfiguredEndpoint(string endpoint, out string normalizedEndpoint, out string error)
    {
        normalizedEndpoint = string.Empty;
        // A non-blank argument is used even when it is invalid; the environment variable is read
        // only when the argument is null or whitespace.
        string configured = string.IsNullOrWhiteSpace(endpoint) ? Environment.GetEnvironmentVariable(EnvVarUploadUrl) : endpoint;
        if (string.IsNullOrWhiteSpace(configured))
        {
            error = "no upload endpoint is configured";
            return false;
        }

        if (!Uri.TryCreate(configured.Trim(), UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            error = "the upload endpoint is not a valid http or https URL";
            return false;
        }

        // AbsoluteUri returns the canonical form, so scheme and host come back lower-cased and an
        // empty path gains a trailing slash.
        normalizedEndpoint = uri.AbsoluteUri;
        error = string.Empty;
        return true;
    }

    public static UnityWebRequest CreateUploadRequest(string endpoint, string contents)
    {
        return CreatePost(endpoint, contents, "text/plain; charset=utf-8");
    }

    public static UnityWebRequest CreateBugReportUploadRequest(string endpoint, string jsonPayload, string summary)
    {
        UnityWebRequest request = CreatePost(endpoint, jsonPayload, "application/json");
        if (!string.IsNullOrWhiteSpace(summary))
        {
            // The summary is folded to one line and cut to 200 characters so it fits a single
            // header; a blank summary sends no header.
            string line = summary.Replace('\r', ' ').Replace('\n', ' ').Trim();
            request.SetRequestHeader("X-Bug-Report-Summary", line.Length > 200 ? line.Substring(0, 200) : line);
        }
        return request;
    }

    public static string BuildUploadSuccessMessage(string responseText, bool isBugReport, out string receipt)
    {
        receipt = string.Empty;
        try
        {
            // An empty body or one that is not valid JSON leaves the receipt empty. Parse errors
            // are swallowed so that a successful upload still reports success.
            UploadReceipt parsed = string.IsNullOrWhiteSpace(responseText) ? null : JsonUtility.FromJson<UploadReceipt>(responseText);
            receipt = parsed != null && !string.IsNullOrWhiteSpace(parsed.fileName) ? parsed.fileName.Trim() : string.Empty;
        }
        catch (Exception)
        {
        }

        string what = isBugReport ? "Bug report sent to support" : "Runtime log sent";
        return string.IsNullOrEmpty(receipt) ? what + "." : what + " (receipt " + receipt + ").";
    }

    public static string BuildUploadFailureMessage(string endpoint, string error, bool isBugReport)
    {
        // Only the authority (host and port) appears in the message, never the path or query; an
        // unparsable endpoint is named generically.
        string host = Uri.TryCreate(endpoint ?? string.Empty, UriKind.Absolute, out Uri uri) ? uri.Authority : "the upload endpoint";
        return (isBugReport ? "Bug report saved locally; upload to " : "Runtime log upload to ") + host + " failed: " + error + ".";
    }

    public static bool TryReadLog(out string path, out string text)
    {
        path = RuntimeBreadcrumbLog.LogPath;
        text = string.Empty;
        if (!File.Exists(path))
        {
            return false;
        }

        // FileShare.ReadWrite lets the read succeed while the breadcrumb writer has the file open;
        // a missing file and an empty file both return false.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (StreamReader reader = new StreamReader(stream))
        {
            text = reader.ReadToEnd();
        }
        return text.Length > 0;
    }

    private static UnityWebRequest CreatePost(string endpoint, string body, string contentType)
    {
        UnityWebRequest request = new UnityWebRequest(endpoint, UnityWebRequest.kHttpVerbPOST);
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body ?? string.Empty));
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", contentType);
        request.timeout = 30;
        return request;
    }
}
