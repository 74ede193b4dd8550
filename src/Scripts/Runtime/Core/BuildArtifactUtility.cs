/*
 * Works out where a build's APK, checksum file and release manifest go, and writes the last two
 * for a finished artifact. WriteReleaseArtifactSidecars drives the work. It hashes the artifact
 * once with ComputeSha256Hex and writes that hash to a .sha256 file beside the artifact. It then
 * hands the same hash to BuildReleaseManifestJson and writes the JSON into the output root. The
 * JSON is assembled by hand, and EscapeJson quotes each string value.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class BuildArtifactUtility
{
    public const string ReleaseManifestFileName = "release_manifest.json";

    /// <summary>
    /// An explicit path wins with no other checks. Otherwise an output root ending in .apk (any
    /// case) is the file itself. So "Builds/game.apk" comes back unchanged, while "Builds" plus
    /// "game.apk" is combined into "Builds/game.apk".
    /// </summary>
    public static string ResolveApkPath(string outputRoot, string apkFileName, string explicitArtifactPath = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitArtifactPath))
        {
            return explicitArtifactPath;
        }

        if (string.IsNullOrWhiteSpace(outputRoot))
        {
            throw new ArgumentException("Output root is required.", nameof(outputRoot));
        }

        // This is checked before the .apk test, so a blank name throws even when the root is
        // already a file path.
        if (string.IsNullOrWhiteSpace(apkFileName))
        {
            throw new ArgumentException("APK file name is required.", nameof(apkFileName));
        }

        if (string.Equals(Path.GetExtension(outputRoot), ".apk", StringComparison.OrdinalIgnoreCase))
        {
            return outputRoot;
        }

        return Path.Combine(outputRoot, apkFileName);
    }

    public static string ResolveChecksumPath(string artifactPath)
    {
        if (string.IsNullOrWhiteSpace(artifactPath))
        {
            throw new ArgumentException("Artifact path is required.", nameof(artifactPath));
        }

        // For example, game.apk gets game.apk.sha256 in the same folder.
        return artifactPath + ".sha256";
    }

    public static string ResolveReleaseManifestPath(string outputRoot)
    {
        if (string.IsNullOrWhiteSpace(outputRoot))
        {
            throw new ArgumentException("Output root is required.", nameof(outputRoot));
        }

        return Path.Combine(outputRoot, ReleaseManifestFileName);
    }

    public static string ComputeSha256Hex(string artifactPath)
    {
        if (!File.Exists(artifactPath))
        {
            throw new FileNotFoundException("Cannot checksum missing build artifact.", artifactPath);
        }

        using FileStream stream = File.OpenRead(artifactPath);
        using SHA256 sha = SHA256.Create();
        // Each of the 32 hash bytes becomes two lowercase hex digits, giving 64 characters.
        byte[] hash = sha.ComputeHash(stream);
        StringBuilder builder = new StringBuilder(hash.Length * 2);
        for (int i = 0; i < hash.Length; i++)
        {
            builder.Append(hash[i].ToString("x2"));
        }

        return builder.ToString();
    }

    public static void WriteReleaseArtifactSidecars(string outputRoot,
                                                    string artifactPath,
                                                    string platformLabel,
                                                    string productName,
                                                    string unityVersion,
                                                    ulong reportedSizeBytes = 0)
    {
        if (!File.Exists(artifactPath))
        {
            throw new FileNotFoundException("Cannot write release sidecars for missing build artifact.", artifactPath);
        }

        // The manifest goes into outputRoot, so that folder is created first. The checksum file is
        // written beside the artifact, which may be a different folder.
        Directory.CreateDirectory(outputRoot);
        string checksum = ComputeSha256Hex(artifactPath);
        // The line is the hash, two spaces, the bare file name and a newline, which is the layout
        // sha256sum prints and can check from the artifact's folder.
        string checksumLine = checksum + "  " + Path.GetFileName(artifactPath) + "\n";
        File.WriteAllText(ResolveChecksumPath(artifactPath), checksumLine);

        FileInfo info = new FileInfo(artifactPath);
        // A positive reported size wins; zero falls back to the file's length on disk.
        ulong sizeBytes = reportedSizeBytes > 0 ? reportedSizeBytes : (ulong)Math.Max(0L, info.Length);
        string manifestJson = BuildReleaseManifestJson(
            outputRoot,
            artifactPath,
            platformLabel,
            productName,
            unityVersion,
            sizeBytes,
            checksum);
        File.WriteAllText(ResolveReleaseManifestPath(outputRoot), manifestJson);
    }

    private static string BuildReleaseManifestJson(string outputRoot,
                                                   string artifactPath,
                                                   string platformLabel,
                                                   string productName,
                                                   string unityVersion,
                                                   ulong sizeBytes,
                                                   string checksum)
    {
        string artifactName = Path.GetFileName(artifactPath);
        string checksumName = Path.GetFileName(ResolveChecksumPath(artifactPath));
        // An unset variable becomes an empty string, so both git fields are always written,
        // possibly blank.
        string commit = Environment.GetEnvironmentVariable("MINEMEX_BUILD_COMMIT") ?? string.Empty;
        string branch = Environment.GetEnvironmentVariable("MINEMEX_BUILD_BRANCH") ?? string.Empty;

        StringBuilder builder = new StringBuilder();
        builder.AppendLine("{");
        builder.AppendLine("  \"product\": \"" + EscapeJson(productName) + "\",");
        builder.AppendLine("  \"platform\": \"" + EscapeJson(platformLabel) + "\",");
        builder.AppendLine("  \"artifact\": \"" + EscapeJson(artifactName) + "\",");
        builder.AppendLine("  \"checksumFile\": \"" + EscapeJson(checksumName) + "\",");
        builder.AppendLine("  \"sha256\": \"" + EscapeJson(checksum) + "\",");
        builder.AppendLine($"  \"sizeBytes\": {sizeBytes},");
        builder.AppendLine("  \"unityVersion\": \"" + EscapeJson(unityVersion) + "\",");
        builder.AppendLine("  \"gitBranch\": \"" + EscapeJson(branch) + "\",");
        builder.AppendLine("  \"gitCommit\": \"" + EscapeJson(commit) + "\",");
        // The round-trip "O" UTC timestamp makes every manifest differ, even for the same
        // artifact.
        builder.AppendLine($"  \"builtAtUtc\": \"{DateTime.UtcNow:O}\",");
        builder.AppendLine("  \"outputRoot\": \"" + EscapeJson(outputRoot) + "\"");
        builder.AppendLine("}");
        return builder.ToString();
    }

    /// <summary>
    /// Null and empty both become "". Backslashes are doubled first; otherwise the backslashes
    /// added for quotes would be doubled too. For example, a"b comes out as a\"b.
    /// </summary>
    private static string EscapeJson(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal);
    }
}
