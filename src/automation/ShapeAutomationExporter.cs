/*
 * Converts runtime shape automation clips to and from JSON and CSV text, and writes or reads those
 * files on disk. Export first flattens clips into the private serializable mirror classes below;
 * JSON goes through JsonUtility, and CSV writes one row per keyframe with clip and track columns
 * repeated on each row. Import picks a parser by file extension. JSON is mapped back through
 * BuildClip, BuildTrack and BuildCurve. CSV is tokenized by ParseCsv, read by header name, grouped
 * into CsvClipBuilder and CsvTrackBuilder objects by clipId and trackIndex, and only turned into
 * curves once every row has been read. The class keeps no static state beyond two constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

public static class ShapeAutomationExporter
{
    /// <summary>
    /// Subfolder placed under the base path chosen by ResolveDefaultExportDirectory.
    /// </summary>
    private const string DefaultDirectoryName = "automation";
    /// <summary>
    /// Written into each JSON payload by BuildPayload; TryFromJson does not read it back.
    /// </summary>
    private const int CurrentFormatVersion = 2;

    /// <summary>
    /// Root JSON object. Its fields are public so that JsonUtility, which serializes public fields
    /// of [Serializable] classes, includes them.
    /// </summary>
    [Serializable]
    private sealed class ShapeAutomationExportPayload
    {
        public int formatVersion;
        /// <summary>
        /// Filled with the round-trip "o" format in invariant culture at export time.
        /// </summary>
        public string generatedAtUtc;
        /// <summary>
        /// Equals the length of clips when written; import walks the clips array and ignores this
        /// count.
        /// </summary>
        public int clipCount;
        public ShapeAutomationClipExport[] clips;
    }

    [Serializable]
    private sealed class ShapeAutomationClipExport
    {
        public string clipId;
        public int objectRuntimeId;
        public float durationSeconds;
        /// <summary>
        /// Enum stored by name so that ParseEnum can read it back case-insensitively.
        /// </summary>
        public string loopMode;
        public ShapeAutomationTrackExport[] tracks;
    }

    [Serializable]
    private sealed class ShapeAutomationTrackExport
    {
        /// <summary>
        /// Position of the track in the clip's track list at export, with null tracks still
        /// counted, so gaps are possible; BuildClip sorts tracks by this value.
        /// </summary>
        public int trackIndex;
        public string parameterId;
        public bool enabled;
        public bool muted;
        public bool solo;
        public float minValue;
        public float maxValue;
        public string updatePolicy;
        /// <summary>
        /// Curve wrap mode by name, or Default's name when the track had no curve.
        /// </summary>
        public string preWrapMode;
        public string postWrapMode;
        public ShapeAutomationKeyframeExport[] keys;
    }

    [Serializable]
    private sealed class ShapeAutomationKeyframeExport
    {
        /// <summary>
        /// Position of the key in its curve at export; BuildCurve sorts by this first and by time
        /// second.
        /// </summary>
        public int keyIndex;
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
        public float inWeight;
        public float outWeight;
        public string weightedMode;
    }

    /// <summary>
    /// Returns the canonical runtime automation directory used by the current Unity build.
    /// </summary>
    public static string ResolveDefaultExportDirectory()
    {
        // Unity's per-application writable folder.
        string basePath = Application.persistentDataPath;
        // Falls back to the process working directory when Unity reports no persistent path.
        if (string.IsNullOrWhiteSpace(basePath))
        {
            basePath = Directory.GetCurrentDirectory();
        }

        return Path.Combine(basePath, DefaultDirectoryName);
    }

    /// <summary>
    /// Serializes runtime automation clips into a stable JSON payload.
    /// </summary>
    public static string ToJson(IReadOnlyList<ShapeAutomationClip> clips)
    {
        // A null clip list still yields a payload with the version, the timestamp and an empty
        // clips array.
        ShapeAutomationExportPayload payload = BuildPayload(clips);
        // The second argument turns on indented output.
        return JsonUtility.ToJson(payload, true);
    }

    /// <summary>
    /// Serializes runtime automation into CSV for spreadsheet editing or table diffs.
    /// Each row is a keyframe row; clip/track metadata is repeated on every row.
    /// </summary>
    public static string ToCsv(IReadOnlyList<ShapeAutomationClip> clips)
    {
        StringBuilder sb = new StringBuilder(1024);
        // Column order must match the order in which AppendCsvRow writes values. The importer
        // finds columns by header name, so a hand-edited file may reorder them.
        sb.AppendLine("clipId,objectRuntimeId,durationSeconds,loopMode,trackIndex,parameterId,enabled,muted,solo,minValue,maxValue,updatePolicy,preWrapMode,postWrapMode,keyIndex,keyTime,keyValue,inTangent,outTangent,inWeight,outWeight,weightedMode");

        // A null list produces a file holding only the header line.
        if (clips == null)
        {
            return sb.ToString();
        }

        for (int clipIndex = 0; clipIndex < clips.Count; clipIndex++)
        {
            ShapeAutomationClip clip = clips[clipIndex];
            // A clip with no track list writes no rows, so it is absent after a CSV round trip.
            if (clip == null || clip.tracks == null)
            {
                continue;
            }

            // The loop index is written as trackIndex even when nulls are skipped, so it matches
            // the JSON trackIndex.
            for (int trackIndex = 0; trackIndex < clip.tracks.Count; trackIndex++)
            {
                ShapeAutomationTrack track = clip.tracks[trackIndex];
                if (track == null)
                {
                    continue;
                }

                AnimationCurve curve = track.curve;
                // A track with no keys still writes one placeholder row, with keyIndex -1 and
                // zeroed key fields, so that the track and its settings survive import; TryFromCsv
                // creates no key for a negative keyIndex.
                if (curve == null || curve.length == 0)
                {
                    AppendCsvRow(sb, clip, track, trackIndex, -1, default(Keyframe));
                    continue;
                }

                for (int keyIndex = 0; keyIndex < curve.length; keyIndex++)
                {
                    Keyframe key = curve.keys[keyIndex];
                    AppendCsvRow(sb, clip, track, trackIndex, keyIndex, key);
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes JSON and CSV files to the selected folder (or default canonical path if empty).
    /// </summary>
    public static bool WriteJsonAndCsv(IReadOnlyList<ShapeAutomationClip> clips, string directoryPath, string baseFileName, out ShapeAutomationExportResult result)
    {
        // Assigned up front so the out parameter is set on every path, including the catch.
        result = new ShapeAutomationExportResult();

        try
        {
            // A blank directory argument falls back to the default automation folder.
            string resolvedDirectory = string.IsNullOrWhiteSpace(directoryPath) ? ResolveDefaultExportDirectory() : directoryPath;
            // Creates any missing parent folders too; an existing folder is left as it is.
            Directory.CreateDirectory(resolvedDirectory);

            // A blank name becomes shape_automation_ followed by the UTC year, month and day, then
            // an underscore and the hours, minutes and seconds. Either way the name passes through
            // SanitizeFileName.
            string safeFileBase = SanitizeFileName(string.IsNullOrWhiteSpace(baseFileName)
                ? "shape_automation_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)
                : baseFileName);

            // Both files share one stem and differ only in extension. File.WriteAllText replaces
            // any existing file of the same name.
            string jsonPath = Path.Combine(resolvedDirectory, safeFileBase + ".json");
            string csvPath = Path.Combine(resolvedDirectory, safeFileBase + ".csv");

            // JSON is written before CSV. If the CSV write throws, the JSON file stays on disk
            // while the result reports failure.
            File.WriteAllText(jsonPath, ToJson(clips));
            File.WriteAllText(csvPath, ToCsv(clips));

            result.success = true;
            result.directoryPath = resolvedDirectory;
            result.jsonPath = jsonPath;
            result.csvPath = csvPath;
            result.message = "Automation exported: " + Path.GetFileName(jsonPath) + ", " + Path.GetFileName(csvPath) + " in " + resolvedDirectory;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, such as an IO or permission error, ends up here. The path fields of
            // the result are left unset.
            result.success = false;
            result.message = "Automation export failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Loads the newest JSON/CSV file found in the provided directory.
    /// </summary>
    public static bool TryReadLatestClipFile(string directoryPath, out ShapeAutomationImportResult result)
    {
        result = new ShapeAutomationImportResult();

        string resolvedDirectory = string.IsNullOrWhiteSpace(directoryPath) ? ResolveDefaultExportDirectory() : directoryPath;
        // Picks by last write time among .json and .csv files only, and returns an empty string
        // when there are none or the folder is missing.
        string latestFile = FindLatestAutomationFile(resolvedDirectory);

        if (string.IsNullOrWhiteSpace(latestFile))
        {
            result.success = false;
            result.directoryPath = resolvedDirectory;
            result.message = "No automation .json or .csv files found in " + resolvedDirectory + ".";
            return false;
        }

        // Replaces the result built above with the one produced for the chosen file.
        return TryReadClipFile(latestFile, out result);
    }

    /// <summary>
    /// Loads a specific automation JSON/CSV file.
    /// </summary>
    public static bool TryReadClipFile(string filePath, out ShapeAutomationImportResult result)
    {
        result = new ShapeAutomationImportResult();

        try
        {
            // A blank or missing path fails early with a fixed message. The file path is stored,
            // with null turned into empty.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                result.success = false;
                result.filePath = filePath ?? string.Empty;
                result.message = "Automation import failed: file not found.";
                return false;
            }

            // Compared in lowercase, so .CSV counts as CSV. Every other extension, .json included,
            // goes to the JSON parser.
            string extension = Path.GetExtension(filePath).ToLowerInvariant();
            string data = File.ReadAllText(filePath);
            bool parsed;
            List<ShapeAutomationClip> clips;
            string parseMessage;

            if (extension == ".csv")
            {
                parsed = TryFromCsv(data, out clips, out parseMessage);
            }
            else
            {
                parsed = TryFromJson(data, out clips, out parseMessage);
            }

            result.filePath = filePath;
            result.directoryPath = Path.GetDirectoryName(filePath) ?? string.Empty;
            // Never null in the result, so callers can read Count without checking.
            result.clips = clips ?? new List<ShapeAutomationClip>();
            result.success = parsed;
            // Builds a singular or plural message: 1 clip gives "1 clip", 3 clips give "3 clips".
            // On failure the parser's own message is passed through.
            result.message = parsed
                ? string.Format("Automation imported: {0} clip{1} from {2}", result.clips.Count, result.clips.Count == 1 ? string.Empty : "s", Path.GetFileName(filePath))
                : parseMessage;
            return parsed;
        }
        catch (Exception ex)
        {
            result.success = false;
            result.filePath = filePath ?? string.Empty;
            // Taking the directory of a blank path is avoided, so that field becomes empty
            // instead.
            result.directoryPath = string.IsNullOrWhiteSpace(filePath) ? string.Empty : (Path.GetDirectoryName(filePath) ?? string.Empty);
            result.message = "Automation import failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Parses automation JSON payload into runtime-ready clip data.
    /// </summary>
    public static bool TryFromJson(string json, out List<ShapeAutomationClip> clips, out string message)
    {
        // Set before any check so callers always receive a list, even when parsing fails.
        clips = new List<ShapeAutomationClip>();

        if (string.IsNullOrWhiteSpace(json))
        {
            message = "Automation import failed: JSON is empty.";
            return false;
        }

        ShapeAutomationExportPayload payload;
        try
        {
            // JsonUtility throws on malformed text; that case is turned into a false return with
            // the exception message.
            payload = JsonUtility.FromJson<ShapeAutomationExportPayload>(json);
        }
        catch (Exception ex)
        {
            message = "Automation import failed: invalid JSON. " + ex.Message;
            return false;
        }

        // Valid JSON that yields no payload or no clips array is treated as a failure rather than
        // as an empty import.
        if (payload == null || payload.clips == null)
        {
            message = "Automation import failed: JSON does not contain automation clips.";
            return false;
        }

        for (int i = 0; i < payload.clips.Length; i++)
        {
            // Null entries in the array are dropped by BuildClip returning null.
            ShapeAutomationClip clip = BuildClip(payload.clips[i]);
            if (clip != null)
            {
                clips.Add(clip);
            }
        }

        message = string.Format("Automation JSON imported: {0} clip{1}.", clips.Count, clips.Count == 1 ? string.Empty : "s");
        // Succeeds even when the array held zero usable clips.
        return true;
    }

    /// <summary>
    /// Parses automation CSV into runtime-ready clip data.
    /// </summary>
    public static bool TryFromCsv(string csv, out List<ShapeAutomationClip> clips, out string message)
    {
        clips = new List<ShapeAutomationClip>();

        if (string.IsNullOrWhiteSpace(csv))
        {
            message = "Automation import failed: CSV is empty.";
            return false;
        }

        // Quoted fields may contain commas, doubled quotes and line breaks; see ParseCsv.
        List<List<string>> rows = ParseCsv(csv);
        // Input made only of commas and whitespace produces no rows at all.
        if (rows.Count < 1)
        {
            message = "Automation import failed: CSV has no rows.";
            return false;
        }

        // Row 0 is always taken as the header. Lookups ignore case, and a duplicate header name
        // keeps its first column.
        Dictionary<string, int> header = BuildHeaderMap(rows[0]);
        List<CsvClipBuilder> clipBuilders = new List<CsvClipBuilder>();
        Dictionary<string, CsvClipBuilder> clipByKey = new Dictionary<string, CsvClipBuilder>(StringComparer.Ordinal);

        // Data starts at row 1. Blank lines appear as rows of empty cells and are skipped.
        for (int rowIndex = 1; rowIndex < rows.Count; rowIndex++)
        {
            List<string> row = rows[rowIndex];
            if (row == null || row.Count == 0 || RowIsEmpty(row))
            {
                continue;
            }

            string clipKey = ReadCsvString(row, header, "clipId");
            // Rows with a blank clipId each become a separate clip keyed by row number, for
            // example "row_7", so they never merge with each other.
            if (string.IsNullOrWhiteSpace(clipKey))
            {
                clipKey = "row_" + rowIndex.ToString(CultureInfo.InvariantCulture);
            }

            CsvClipBuilder clipBuilder;
            if (!clipByKey.TryGetValue(clipKey, out clipBuilder))
            {
                // Clip-level fields come only from the first row seen for this clip; later rows
                // for the same clip do not change them. A missing duration defaults to 6 and is
                // raised to at least 0.001; a blank clipId gets a new GUID.
                clipBuilder = new CsvClipBuilder
                {
                    clip = new ShapeAutomationClip
                    {
                        clipId = string.IsNullOrWhiteSpace(ReadCsvString(row, header, "clipId")) ? Guid.NewGuid().ToString("N") : ReadCsvString(row, header, "clipId"),
                        objectRuntimeId = ReadCsvInt(row, header, "objectRuntimeId", -1),
                        durationSeconds = Mathf.Max(0.001f, ReadCsvFloat(row, header, "durationSeconds", 6f)),
                        loopMode = ParseEnum(ReadCsvString(row, header, "loopMode"), ShapeAutomationLoopMode.Loop),
                    },
                };
                // Empties the new clip's track list so that only tracks rebuilt from CSV end up in
                // it.
                clipBuilder.clip.tracks.Clear();
                clipByKey[clipKey] = clipBuilder;
                clipBuilders.Add(clipBuilder);
            }

            // Missing or unparsable indexes read as 0, and negative ones are raised to 0, so such
            // rows merge into track 0.
            int trackIndex = Mathf.Max(0, ReadCsvInt(row, header, "trackIndex", 0));
            CsvTrackBuilder trackBuilder = clipBuilder.GetOrCreateTrack(trackIndex);
            ShapeAutomationTrack track = trackBuilder.track;

            // Track settings are overwritten by every row of the same track, so the last row read
            // for a track decides its final values.
            track.parameterId = ReadCsvString(row, header, "parameterId");
            track.enabled = ReadCsvBool(row, header, "enabled", true);
            track.muted = ReadCsvBool(row, header, "muted", false);
            track.solo = ReadCsvBool(row, header, "solo", false);
            track.minValue = ReadCsvFloat(row, header, "minValue", 0f);
            track.maxValue = ReadCsvFloat(row, header, "maxValue", 1f);
            track.updatePolicy = ParseEnum(ReadCsvString(row, header, "updatePolicy"), ShapeAutomationUpdatePolicy.Continuous);
            trackBuilder.preWrapMode = ParseEnum(ReadCsvString(row, header, "preWrapMode"), WrapMode.Default);
            trackBuilder.postWrapMode = ParseEnum(ReadCsvString(row, header, "postWrapMode"), WrapMode.Default);

            // The -1 default means a placeholder row or a missing column adds no key, but the
            // track created above is still kept.
            int keyIndex = ReadCsvInt(row, header, "keyIndex", -1);
            if (keyIndex >= 0)
            {
                ShapeAutomationKeyframeExport key = new ShapeAutomationKeyframeExport
                {
                    keyIndex = keyIndex,
                    time = ReadCsvFloat(row, header, "keyTime", 0f),
                    value = ReadCsvFloat(row, header, "keyValue", track.minValue),
                    inTangent = ReadCsvFloat(row, header, "inTangent", 0f),
                    outTangent = ReadCsvFloat(row, header, "outTangent", 0f),
                    inWeight = ReadCsvFloat(row, header, "inWeight", 0f),
                    outWeight = ReadCsvFloat(row, header, "outWeight", 0f),
                    weightedMode = ReadCsvString(row, header, "weightedMode"),
                };

                trackBuilder.keys.Add(key);
            }
        }

        // Clips come out in the order their first row appeared in the file.
        for (int i = 0; i < clipBuilders.Count; i++)
        {
            CsvClipBuilder clipBuilder = clipBuilders[i];
            // Curves are built only here, once every key for each track has been collected.
            clipBuilder.FinalizeTracks();
            clips.Add(clipBuilder.clip);
        }

        message = string.Format("Automation CSV imported: {0} clip{1}.", clips.Count, clips.Count == 1 ? string.Empty : "s");
        return true;
    }

    private static ShapeAutomationExportPayload BuildPayload(IReadOnlyList<ShapeAutomationClip> clips)
    {
        List<ShapeAutomationClipExport> clipExports = new List<ShapeAutomationClipExport>();

        // A null list and null clips are skipped, leaving them out of the payload.
        if (clips != null)
        {
            for (int clipIndex = 0; clipIndex < clips.Count; clipIndex++)
            {
                ShapeAutomationClip clip = clips[clipIndex];
                if (clip == null)
                {
                    continue;
                }

                List<ShapeAutomationTrackExport> trackExports = new List<ShapeAutomationTrackExport>();
                if (clip.tracks != null)
                {
                    for (int trackIndex = 0; trackIndex < clip.tracks.Count; trackIndex++)
                    {
                        ShapeAutomationTrack track = clip.tracks[trackIndex];
                        if (track == null)
                        {
                            continue;
                        }

                        // Passes the loop index, not a count of exported tracks, so null tracks
                        // leave gaps in trackIndex.
                        trackExports.Add(BuildTrackExport(trackIndex, track));
                    }
                }

                clipExports.Add(new ShapeAutomationClipExport
                {
                    clipId = clip.clipId,
                    objectRuntimeId = clip.objectRuntimeId,
                    durationSeconds = clip.durationSeconds,
                    loopMode = clip.loopMode.ToString(),
                    tracks = trackExports.ToArray(),
                });
            }
        }

        return new ShapeAutomationExportPayload
        {
            formatVersion = CurrentFormatVersion,
            generatedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            clipCount = clipExports.Count,
            clips = clipExports.ToArray(),
        };
    }

    private static ShapeAutomationTrackExport BuildTrackExport(int trackIndex, ShapeAutomationTrack track)
    {
        List<ShapeAutomationKeyframeExport> keyExports = new List<ShapeAutomationKeyframeExport>();
        // With no curve, the track exports an empty key array; the wrap modes below fall back to
        // Default.
        if (track.curve != null)
        {
            for (int keyIndex = 0; keyIndex < track.curve.length; keyIndex++)
            {
                Keyframe key = track.curve.keys[keyIndex];
                keyExports.Add(new ShapeAutomationKeyframeExport
                {
                    keyIndex = keyIndex,
                    time = key.time,
                    value = key.value,
                    inTangent = key.inTangent,
                    outTangent = key.outTangent,
                    inWeight = key.inWeight,
                    outWeight = key.outWeight,
                    weightedMode = key.weightedMode.ToString(),
                });
            }
        }

        return new ShapeAutomationTrackExport
        {
            trackIndex = trackIndex,
            parameterId = track.parameterId,
            enabled = track.enabled,
            muted = track.muted,
            solo = track.solo,
            minValue = track.minValue,
            maxValue = track.maxValue,
            updatePolicy = track.updatePolicy.ToString(),
            preWrapMode = track.curve != null ? track.curve.preWrapMode.ToString() : WrapMode.Default.ToString(),
            postWrapMode = track.curve != null ? track.curve.postWrapMode.ToString() : WrapMode.Default.ToString(),
            keys = keyExports.ToArray(),
        };
    }

    /// <summary>
    /// Writes values in exactly the header order used by ToCsv. Text fields go through AppendCsv
    /// for quoting; numbers and booleans never need quotes.
    /// </summary>
    private static void AppendCsvRow(StringBuilder sb, ShapeAutomationClip clip, ShapeAutomationTrack track, int trackIndex, int keyIndex, Keyframe key)
    {
        AppendCsv(sb, clip.clipId);
        sb.Append(',');
        sb.Append(clip.objectRuntimeId.ToString(CultureInfo.InvariantCulture));
        sb.Append(',');
        // "R" with invariant culture writes the decimal point as '.', never as a culture comma
        // that would split the column, and gives text that parses back to the same float.
        sb.Append(clip.durationSeconds.ToString("R", CultureInfo.InvariantCulture));
        sb.Append(',');
        AppendCsv(sb, clip.loopMode.ToString());
        sb.Append(',');
        sb.Append(trackIndex.ToString(CultureInfo.InvariantCulture));
        sb.Append(',');
        AppendCsv(sb, track.parameterId);
        sb.Append(',');
        // Lowercase literals that bool.TryParse reads back in ReadCsvBool.
        sb.Append(track.enabled ? "true" : "false");
        sb.Append(',');
        sb.Append(track.muted ? "true" : "false");
        sb.Append(',');
        sb.Append(track.solo ? "true" : "false");
        sb.Append(',');
        sb.Append(track.minValue.ToString("R", CultureInfo.InvariantCulture));
        sb.Append(',');
        sb.Append(track.maxValue.ToString("R", CultureInfo.InvariantCulture));
        sb.Append(',');
        AppendCsv(sb, track.updatePolicy.ToString());
        sb.Append(',');
        AppendCsv(sb, track.curve != null ? track.curve.preWrapMode.ToString() : WrapMode.Default.ToString());
        sb.Append(',');
        AppendCsv(sb, track.curve != null ? track.curve.postWrapMode.ToString() : WrapMode.Default.ToString());
        sb.Append(',');
        // -1 marks a placeholder row for a track with no keys.
        sb.Append(keyIndex.ToString(CultureInfo.InvariantCulture));
        sb.Append(',');
        sb.Append(key.time.ToString("R", CultureInfo.InvariantCulture));
        sb.Append(',');
        sb.Append(key.value.ToString("R", CultureInfo.InvariantCulture));
        sb.Append(',');
        sb.Append(key.inTangent.ToString("R", CultureInfo.InvariantCulture));
        sb.Append(',');
        sb.Append(key.outTangent.ToString("R", CultureInfo.InvariantCulture));
        sb.Append(',');
        sb.Append(key.inWeight.ToString("R", CultureInfo.InvariantCulture));
        sb.Append(',');
        sb.Append(key.outWeight.ToString("R", CultureInfo.InvariantCulture));
        sb.Append(',');
        AppendCsv(sb, key.weightedMode.ToString());
        sb.AppendLine();
    }

    private static void AppendCsv(StringBuilder sb, string value)
    {
        string safe = value ?? string.Empty;
        // A value is quoted only when it contains a comma, a quote or a line break.
        bool needsQuotes = safe.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0;
        if (!needsQuotes)
        {
            sb.Append(safe);
            return;
        }

        sb.Append('"');
        // Inner quotes are doubled, so a"b is written as "a""b"; ParseCsv turns the pair back into
        // one quote.
        sb.Append(safe.Replace("\"", "\"\""));
        sb.Append('"');
    }

    private static string SanitizeFileName(string value)
    {
        // Blank input falls back to a fixed stem, and surrounding whitespace is trimmed.
        string safe = string.IsNullOrWhiteSpace(value) ? "shape_automation" : value.Trim();
        char[] invalid = Path.GetInvalidFileNameChars();
        for (int i = 0; i < invalid.Length; i++)
        {
            // Each character the platform rejects in file names becomes '_', so "clip/a" turns
            // into "clip_a".
            safe = safe.Replace(invalid[i], '_');
        }

        return safe;
    }

    private static string FindLatestAutomationFile(string directory)
    {
        // Returns an empty string, not null, so callers test it with IsNullOrWhiteSpace.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return string.Empty;
        }

        string latest = string.Empty;
        DateTime latestUtc = DateTime.MinValue;

        // Lists only the top level of the folder; subfolders are not searched.
        string[] files = Directory.GetFiles(directory);
        for (int i = 0; i < files.Length; i++)
        {
            string extension = Path.GetExtension(files[i]).ToLowerInvariant();
            if (extension != ".json" && extension != ".csv")
            {
                continue;
            }

            DateTime writeTime = File.GetLastWriteTimeUtc(files[i]);
            // Requires a strictly newer time, so among files with equal times the first one listed
            // is kept.
            if (writeTime <= latestUtc)
            {
                continue;
            }

            latestUtc = writeTime;
            latest = files[i];
        }

        return latest;
    }

    private static ShapeAutomationClip BuildClip(ShapeAutomationClipExport source)
    {
        if (source == null)
        {
            return null;
        }

        ShapeAutomationClip clip = new ShapeAutomationClip
        {
            clipId = string.IsNullOrWhiteSpace(source.clipId) ? Guid.NewGuid().ToString("N") : source.clipId,
            objectRuntimeId = source.objectRuntimeId,
            durationSeconds = Mathf.Max(0.001f, source.durationSeconds),
            loopMode = ParseEnum(source.loopMode, ShapeAutomationLoopMode.Loop),
            tracks = new List<ShapeAutomationTrack>(),
        };

        if (source.tracks == null)
        {
            return clip;
        }

        // Sorts the payload's own array in place by trackIndex, so tracks come out in ascending
        // index order and gaps close up.
        Array.Sort(source.tracks, delegate(ShapeAutomationTrackExport left, ShapeAutomationTrackExport right)
        {
            return left.trackIndex.CompareTo(right.trackIndex);
        });

        for (int i = 0; i < source.tracks.Length; i++)
        {
            ShapeAutomationTrack track = BuildTrack(source.tracks[i]);
            if (track != null)
            {
                clip.tracks.Add(track);
            }
        }

        return clip;
    }

    private static ShapeAutomationTrack BuildTrack(ShapeAutomationTrackExport source)
    {
        if (source == null)
        {
            return null;
        }

        return new ShapeAutomationTrack
        {
            parameterId = source.parameterId ?? string.Empty,
            enabled = source.enabled,
            muted = source.muted,
            solo = source.solo,
            minValue = source.minValue,
            maxValue = source.maxValue,
            updatePolicy = ParseEnum(source.updatePolicy, ShapeAutomationUpdatePolicy.Continuous),
            curve = BuildCurve(
                source.keys,
                ParseEnum(source.preWrapMode, WrapMode.Default),
                ParseEnum(source.postWrapMode, WrapMode.Default)),
        };
    }

    private static AnimationCurve BuildCurve(ShapeAutomationKeyframeExport[] sourceKeys, WrapMode preWrapMode, WrapMode postWrapMode)
    {
        // No keys still yields a curve object that carries the requested wrap modes, so tracks
        // never end up with a null curve.
        if (sourceKeys == null || sourceKeys.Length == 0)
        {
            AnimationCurve defaultCurve = new AnimationCurve();
            defaultCurve.preWrapMode = preWrapMode;
            defaultCurve.postWrapMode = postWrapMode;
            return defaultCurve;
        }

        // Orders keys by their exported position, and by time when two share an index. The source
        // array is reordered in place.
        Array.Sort(sourceKeys, delegate(ShapeAutomationKeyframeExport left, ShapeAutomationKeyframeExport right)
        {
            if (left.keyIndex != right.keyIndex)
            {
                return left.keyIndex.CompareTo(right.keyIndex);
            }

            return left.time.CompareTo(right.time);
        });

        Keyframe[] keyframes = new Keyframe[sourceKeys.Length];
        for (int i = 0; i < sourceKeys.Length; i++)
        {
            keyframes[i] = BuildKeyframe(sourceKeys[i]);
        }

        AnimationCurve curve = new AnimationCurve(keyframes);
        curve.preWrapMode = preWrapMode;
        curve.postWrapMode = postWrapMode;

        // Restore full key metadata after bulk construction.
        for (int i = 0; i < keyframes.Length; i++)
        {
            curve.MoveKey(i, keyframes[i]);
        }

        return curve;
    }

    private static Keyframe BuildKeyframe(ShapeAutomationKeyframeExport source)
    {
        // Sets time, value and tangents through the constructor. An unknown weighted-mode name
        // falls back to None.
        Keyframe key = new Keyframe(source.time, source.value, source.inTangent, source.outTangent)
        {
            weightedMode = ParseEnum(source.weightedMode, WeightedMode.None),
        };

        // Weights are copied after weightedMode has been set.
        key.inWeight = source.inWeight;
        key.outWeight = source.outWeight;
        return key;
    }

    private static TEnum ParseEnum<TEnum>(string value, TEnum fallback) where TEnum : struct
    {
        // Blank or null text returns the fallback without trying to parse.
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        TEnum parsed;
        // Matches member names case-insensitively, so "loop" and "LOOP" both work.
        if (Enum.TryParse(value.Trim(), true, out parsed))
        {
            return parsed;
        }

        int numeric;
        // Integer text that names a defined member is converted to that member; anything else
        // returns the fallback.
        if (int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric))
        {
            Type type = typeof(TEnum);
            if (Enum.IsDefined(type, numeric))
            {
                return (TEnum)Enum.ToObject(type, numeric);
            }
        }

        return fallback;
    }

    private static Dictionary<string, int> BuildHeaderMap(List<string> headerRow)
    {
        // Case-insensitive, so "ClipId" and "clipid" find the same column.
        Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (headerRow == null)
        {
            return map;
        }

        for (int i = 0; i < headerRow.Count; i++)
        {
            string key = headerRow[i] == null ? string.Empty : headerRow[i].Trim();
            // Blank headers are ignored, and a repeated name keeps its first column index.
            if (string.IsNullOrWhiteSpace(key) || map.ContainsKey(key))
            {
                continue;
            }

            map.Add(key, i);
        }

        return map;
    }

    private static string ReadCsvString(List<string> row, Dictionary<string, int> header, string column)
    {
        if (row == null || header == null)
        {
            return string.Empty;
        }

        int index;
        // A missing column or a short row reads as an empty string, which then makes the typed
        // readers return their fallback.
        if (!header.TryGetValue(column, out index) || index < 0 || index >= row.Count)
        {
            return string.Empty;
        }

        return row[index] ?? string.Empty;
    }

    private static int ReadCsvInt(List<string> row, Dictionary<string, int> header, string column, int fallback)
    {
        int value;
        if (!int.TryParse(ReadCsvString(row, header, column), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            return fallback;
        }

        return value;
    }

    private static float ReadCsvFloat(List<string> row, Dictionary<string, int> header, string column, float fallback)
    {
        float value;
        // Uses invariant culture to match the export, and accepts exponent forms such as 1E-05
        // that "R" can produce.
        if (!float.TryParse(ReadCsvString(row, header, column), NumberStyles.Float | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
        {
            return fallback;
        }

        return value;
    }

    private static bool ReadCsvBool(List<string> row, Dictionary<string, int> header, string column, bool fallback)
    {
        string raw = ReadCsvString(row, header, column);
        bool parsed;
        // Accepts true and false in any letter case.
        if (bool.TryParse(raw, out parsed))
        {
            return parsed;
        }

        int numeric;
        // Numeric text also counts: "0" is false and any other integer such as "2" is true; any
        // other text gives the fallback.
        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric))
        {
            return numeric != 0;
        }

        return fallback;
    }

    private static bool RowIsEmpty(List<string> row)
    {
        // Also true for a row with no cells, and for cells holding only whitespace.
        for (int i = 0; i < row.Count; i++)
        {
            if (!string.IsNullOrWhiteSpace(row[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Splits CSV text into rows of fields in one pass with a small quote state machine. Fields are
    /// kept as raw strings and are not trimmed.
    /// </summary>
    private static List<List<string>> ParseCsv(string csv)
    {
        List<List<string>> rows = new List<List<string>>();
        List<string> currentRow = new List<string>();
        StringBuilder current = new StringBuilder();
        // True while inside a quoted section, where commas and line breaks are kept as data.
        bool inQuotes = false;

        for (int i = 0; i < csv.Length; i++)
        {
            char c = csv[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    // A doubled quote inside quotes adds one literal quote, and the index skips
                    // the second quote.
                    if (i + 1 < csv.Length && csv[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        // A lone quote closes the quoted section. Any text after it up to the next
                        // comma is appended to the same field.
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(c);
                }

                continue;
            }

            // A quote outside quotes opens a quoted section, even in the middle of a field.
            if (c == '"')
            {
                inQuotes = true;
                continue;
            }

            if (c == ',')
            {
                currentRow.Add(current.ToString());
                current.Length = 0;
                continue;
            }

            // An unquoted line feed ends both the field and the row.
            if (c == '\n')
            {
                currentRow.Add(current.ToString());
                current.Length = 0;
                rows.Add(currentRow);
                currentRow = new List<string>();
                continue;
            }

            // Carriage returns outside quotes are dropped, so CRLF and LF files parse alike.
            if (c == '\r')
            {
                continue;
            }

            current.Append(c);
        }

        // Flushes the last field. The trailing newline of a normal file leaves one empty row here,
        // and that row is not added.
        currentRow.Add(current.ToString());
        if (!RowIsEmpty(currentRow))
        {
            rows.Add(currentRow);
        }

        return rows;
    }

    /// <summary>
    /// Collects one clip's tracks by trackIndex while CSV rows arrive in any order.
    /// </summary>
    private sealed class CsvClipBuilder
    {
        public ShapeAutomationClip clip;
        /// <summary>
        /// Sorted so FinalizeTracks emits tracks in ascending index order: indexes 0, 2 and 5
        /// become list positions 0, 1 and 2.
        /// </summary>
        private readonly SortedDictionary<int, CsvTrackBuilder> tracks = new SortedDictionary<int, CsvTrackBuilder>();

        /// <summary>
        /// Rows sharing a trackIndex reach the same builder, so their keys accumulate in one list.
        /// </summary>
        public CsvTrackBuilder GetOrCreateTrack(int trackIndex)
        {
            CsvTrackBuilder existing;
            if (tracks.TryGetValue(trackIndex, out existing))
            {
                return existing;
            }

            existing = new CsvTrackBuilder
            {
                track = new ShapeAutomationTrack(),
            };

            tracks[trackIndex] = existing;
            return existing;
        }

        /// <summary>
        /// Call once, after every row has been read. It replaces the clip's track list with the
        /// buffered tracks and builds each curve from the keys gathered for it.
        /// </summary>
        public void FinalizeTracks()
        {
            clip.tracks.Clear();
            foreach (KeyValuePair<int, CsvTrackBuilder> pair in tracks)
            {
                CsvTrackBuilder builder = pair.Value;
                builder.track.curve = BuildCurve(builder.keys.ToArray(), builder.preWrapMode, builder.postWrapMode);
                clip.tracks.Add(builder.track);
            }
        }
    }

    /// <summary>
    /// Holds one track's keys and wrap modes until FinalizeTracks builds its curve; the wrap modes
    /// wait here because the curve does not exist yet.
    /// </summary>
    private sealed class CsvTrackBuilder
    {
        public ShapeAutomationTrack track;
        public readonly List<ShapeAutomationKeyframeExport> keys = new List<ShapeAutomationKeyframeExport>();
        public WrapMode preWrapMode;
        public WrapMode postWrapMode;
    }
}
