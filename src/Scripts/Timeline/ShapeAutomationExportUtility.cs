/*
 * Result objects for shape automation export and import, carrying a success flag, a message, file
 * and directory paths, and the imported clips; string fields start empty.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class ShapeAutomationExportResult
{
    public bool success;
    public string directoryPath = string.Empty;
    public string jsonPath = string.Empty;
    public string csvPath = string.Empty;
    public string message = string.Empty;
}

public sealed class ShapeAutomationImportResult
{
    public bool success;
    public string filePath = string.Empty;
    public string directoryPath = string.Empty;
    public List<ShapeAutomationClip> clips = new List<ShapeAutomationClip>();
    public string message = string.Empty;
}
