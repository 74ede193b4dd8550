/*
 * Appends one timestamped, single-line breadcrumb per Write call to a file under
 * persistentDataPath, guarding file access with a lock and ignoring IO errors. Once the file is
 * larger than 512 KiB, roughly its older half is dropped before the next append.
 * BeginVerboseCapture sets a UTC deadline, and until it passes every breadcrumb is also echoed to
 * the Unity log.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Append-only runtime breadcrumb file under persistentDataPath, kept to a bounded size. While a repro capture
/// is armed every breadcrumb is also written to the player log.
/// </summary>
public static class RuntimeBreadcrumbLog
{
    private const string FileName = "runtime_breadcrumbs.log";
    private const long MaxLogBytes = 512 * 1024;
    private static readonly object Gate = new object();
    private static DateTime verboseCaptureEndsUtc = DateTime.MinValue;

    public static string LogPath => Path.Combine(Application.persistentDataPath, FileName);

    public static void Write(string category, string message)
    {
        DateTime now = DateTime.UtcNow;
        // A blank category becomes "runtime", and carriage returns and newlines in the message
        // become spaces, so each entry stays on one line.
        string line = now.ToString("o", CultureInfo.InvariantCulture) + " [" + (string.IsNullOrWhiteSpace(category) ? "runtime" : category.Trim()) + "] " +
            (message ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
        try
        {
            lock (Gate)
            {
                string path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                FileInfo info = new FileInfo(path);
                if (info.Exists && info.Length > MaxLogBytes)
                {
                    string text = File.ReadAllText(path);
                    // The trim keeps the text after the first newline at or past the midpoint, so
                    // no partial line is left at the top; with no newline there, the file is
                    // emptied.
                    int cut = text.IndexOf('\n', text.Length / 2);
                    File.WriteAllText(path, cut >= 0 ? text.Substring(cut + 1) : string.Empty);
                }

                File.AppendAllText(path, line + "\n");
            }
        }
        catch (IOException)
        {
        }

        if (now < verboseCaptureEndsUtc)
        {
            Debug.Log("[breadcrumb] " + line);
        }
    }

    /// <summary>Arms a repro capture for the given number of minutes.</summary>
    public static void BeginVerboseCapture(string reason, float minutes)
    {
        // A negative minutes value is clamped to zero, which sets the deadline to now and arms no
        // echo.
        verboseCaptureEndsUtc = DateTime.UtcNow.AddMinutes(Mathf.Max(0f, minutes));
        Write("diagnostics", "verbose-capture reason=" + reason + " until=" + verboseCaptureEndsUtc.ToString("o", CultureInfo.InvariantCulture));
    }
}
