/*
 * Applies user-supplied surface expressions to the function grapher. An expression is either typed
 * directly or read from the newest text or JSON file in an upload folder under the persistent data
 * path. Imports pass through ApplyManualFunction, which finds the grapher if it is unset and
 * reports each refusal through GameEventBus. The path and write time of the last successful import
 * are kept, so polling can skip an unchanged file and the same file can be reapplied later.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

public class GraphFunctionUploadLab : MonoBehaviour
{
    [Header("References")]
    public FunctionSurfaceGrapher grapher;

    [Header("Upload Folder")]
    public string uploadFolderName = "GraphFunctionUploads";
    public string[] functionFileExtensions = { ".txt", ".json" };
    public string templateExpression = "sin(x)*cos(y)";

    /// <summary>
    /// Set only after a successful import; together with the write time, it identifies the file
    /// version last applied.
    /// </summary>
    private string lastImportedPath = string.Empty;
    private DateTime lastImportedWriteTimeUtc;

    [Serializable]
    private class FunctionFile
    {
        public string expression;
    }

    public string EnsureAndGetUploadFolderPath()
    {
        string path = Path.Combine(Application.persistentDataPath, uploadFolderName);
        Directory.CreateDirectory(path);
        return path;
    }

    public bool ApplyManualFunction(string rawExpression, bool announce)
    {
        if (grapher == null)
        {
            // Searches inactive objects too, so a grapher on a disabled workspace is still found.
            grapher = FindAnyObjectByType<FunctionSurfaceGrapher>(FindObjectsInactive.Include);
        }

        if (grapher == null)
        {
            GameEventBus.PublishMessage("Function graph workspace is not configured.");
            return false;
        }

        if (!grapher.TrySetCustomExpression(rawExpression, out string expression, out string error))
        {
            GameEventBus.PublishMessage($"Function refused: {error}");
            return false;
        }

        if (announce)
        {
            GameEventBus.PublishMessage($"Custom function applied: z={expression}");
        }

        return true;
    }

    public bool ImportLatestFunctionFile(bool onlyIfChanged, bool announce)
    {
        string folder = EnsureAndGetUploadFolderPath();
        // The file's extension is lowercased before the check, so configured extensions must be
        // lowercase to match; for example, ".txt" matches "a.TXT".
        FileInfo latest = new DirectoryInfo(folder).GetFiles()
            .Where(file => functionFileExtensions.Contains(file.Extension.ToLowerInvariant()))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault();

        if (latest == null)
        {
            GameEventBus.PublishMessage($"No function file ({string.Join(", ", functionFileExtensions)}) in {folder}.");
            return false;
        }

        // Skips only when both the path and the write time match, so re-saving the same file
        // imports it again.
        if (onlyIfChanged && latest.FullName == lastImportedPath && latest.LastWriteTimeUtc == lastImportedWriteTimeUtc)
        {
            return false;
        }

        return ImportFunctionFile(latest, announce);
    }

    public bool ReapplyLastImportedFunction()
    {
        if (string.IsNullOrEmpty(lastImportedPath) || !File.Exists(lastImportedPath))
        {
            GameEventBus.PublishMessage("No imported function file to reapply.");
            return false;
        }

        return ImportFunctionFile(new FileInfo(lastImportedPath), true);
    }

    public void OpenUploadFolderInFileBrowser(bool announce)
    {
        string folder = EnsureAndGetUploadFolderPath();
        Application.OpenURL("file://" + folder);
        if (announce)
        {
            GameEventBus.PublishMessage("Opened function upload folder: " + folder);
        }
    }

    public void WriteFunctionTemplateFile(string fileName, bool overwrite, bool announce)
    {
        string path = Path.Combine(EnsureAndGetUploadFolderPath(), fileName);
        if (File.Exists(path) && !overwrite)
        {
            GameEventBus.PublishMessage("Function template already exists: " + path);
            return;
        }

        // The extension in fileName picks the format: a ".json" name gets a serialized expression
        // object, and any other name gets a "z = " line.
        string text = path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            ? JsonUtility.ToJson(new FunctionFile { expression = templateExpression }, true)
            : "z = " + templateExpression;
        File.WriteAllText(path, text);
        if (announce)
        {
            GameEventBus.PublishMessage("Function template written: " + path);
        }
    }

    private bool ImportFunctionFile(FileInfo file, bool announce)
    {
        string text = File.ReadAllText(file.FullName);
        if (file.Extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // A JSON object without an expression field leaves text null, and the grapher's
                // validation then decides the outcome.
                text = JsonUtility.FromJson<FunctionFile>(text)?.expression;
            }
            catch (ArgumentException exception)
            {
                GameEventBus.PublishMessage($"Function file {file.Name} is not valid JSON: {exception.Message}");
                return false;
            }
        }

        // The apply call runs without its own announcement, so only the import's messages are
        // shown.
        if (!ApplyManualFunction(text, false))
        {
            GameEventBus.PublishMessage($"Function file {file.Name} was not applied.");
            return false;
        }

        // Recorded only after the apply succeeds, so a refused file is not treated as imported and
        // a later change-only import tries it again.
        lastImportedPath = file.FullName;
        lastImportedWriteTimeUtc = file.LastWriteTimeUtc;
        if (announce)
        {
            GameEventBus.PublishMessage($"Function imported from {file.Name}: z={grapher.customExpression}");
        }

        return true;
    }
}
