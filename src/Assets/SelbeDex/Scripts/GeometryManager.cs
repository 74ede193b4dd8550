/*
 * Saves, lists and restores favorite presets of three kinds (automation clips, single shapes and
 * whole environment layouts), all kept as records in one JSON file that is re-read from disk on
 * each operation. Every load and save passes the data through SanitizeFavoritePresetData, which
 * drops records without a payload, fills missing ids and names, normalises folder names, caps the
 * list at 96 entries and clamps the per-kind cursors. Restores always work on a clone of the
 * stored payload. An automation restore filters the clone's tracks for the target shape and then
 * replaces that object's clips in the player. The "next" restores move a cursor that is stored in
 * the file and write the file back after a successful restore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.XR;
using Oculus.Interaction;
using Oculus.Interaction.Input;
using UnityEngine.Profiling;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.Management;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Convenience overload that saves under the default favorites group and subgroup with a
    /// generated name; the summary is discarded and only success and the message come back.
    /// </summary>
    public bool TrySaveAutomationFavorite(ShapeAutomationClip sourceClip, out string message)
    {
        FavoritePresetSummary summary;
        return TrySaveAutomationFavorite(sourceClip, string.Empty, DefaultAutomationFavoriteGroup, DefaultAutomationSubgroup, true, out summary, out message);
    }

    /// <summary>
    /// Appends a detached copy of the clip as a new automation record and writes the whole file. On
    /// any failure the summary is null and the message holds the reason. A clip with no tracks is
    /// refused before the file is read.
    /// </summary>
    public bool TrySaveAutomationFavorite(ShapeAutomationClip sourceClip, string presetName, string groupName, string subgroupName, bool saveToFavoritesFolder, out FavoritePresetSummary summary, out string message)
    {
        if (sourceClip == null || sourceClip.tracks == null || sourceClip.tracks.Count == 0)
        {
            summary = null;
            message = "Create at least one automation track before saving an automation favorite.";
            return false;
        }

        // The stored clip is a clone with a fresh id and objectRuntimeId -1, so it is not tied to
        // the source object and later edits to the source clip do not change the favorite.
        ShapeAutomationClip favoriteClip = sourceClip.Clone();
        favoriteClip.clipId = Guid.NewGuid().ToString("N");
        favoriteClip.objectRuntimeId = -1;

        FavoritePresetPersistenceData data = LoadFavoritePresetData();
        // A blank group falls back to the default favorites group when saveToFavoritesFolder is
        // set, and to "Automation" otherwise; a non-blank group is kept whatever the flag says.
        string safeGroupName = SanitizeFavoriteFolderName(groupName, saveToFavoritesFolder ? DefaultAutomationFavoriteGroup : "Automation");
        string safeSubgroupName = SanitizeFavoriteFolderName(subgroupName, DefaultAutomationSubgroup);
        // The record is flagged as a favorite-folder entry only when the final group name matches
        // the default favorites group, ignoring case.
        bool isFavoriteFolder = string.Equals(safeGroupName, DefaultAutomationFavoriteGroup, StringComparison.OrdinalIgnoreCase);
        string safePresetName = SanitizeFavoritePresetName(presetName);
        // A name that is blank after sanitising is replaced by a generated one, for example
        // "Automation <first track> Favorite 3" when two such names already exist in the same
        // folder.
        if (string.IsNullOrWhiteSpace(safePresetName))
        {
            safePresetName = BuildAutomationFavoriteName(favoriteClip, data, safeGroupName, safeSubgroupName);
        }

        FavoritePresetRecord record = new FavoritePresetRecord
        {
            favoriteId = Guid.NewGuid().ToString("N"),
            displayName = safePresetName,
            presetName = safePresetName,
            groupName = safeGroupName,
            subgroupName = safeSubgroupName,
            createdAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            kind = FavoritePresetKind.Automation,
            isFavoriteFolder = isFavoriteFolder,
            shape = null,
            automationClip = favoriteClip
        };

        data.presets.Add(record);
        // Trimming runs before the write. The new record sits at the end of the list, so only
        // older records can be dropped.
        TrimFavoritePresets(data);
        if (!TrySaveFavoritePresetData(data, out message))
        {
            summary = null;
            return false;
        }

        // The summary and the published message are produced only after the file write succeeds.
        summary = BuildFavoritePresetSummary(record);
        message = "Saved automation preset: " + BuildFavoriteFolderPath(record) + "/" + record.displayName + ".";
        GameEventBus.PublishMessage(message);
        return true;
    }

    /// <summary>
    /// Applies the automation favorite that follows the stored cursor, wrapping around the list, to
    /// the target object. The target is checked here before the file is read, and checked again
    /// inside TryRestoreAutomationFavoriteRecord.
    /// </summary>
    public bool TryRestoreNextAutomationFavorite(ShapeAutomationPlayer automationPlayer, int targetRuntimeId, out ShapeAutomationClip restoredClip, out string message)
    {
        restoredClip = null;
        if (automationPlayer == null)
        {
            message = "Automation player is not configured.";
            return false;
        }

        Shape4D.Shape4DType targetShape;
        if (targetRuntimeId == -1 || !TryGetAutomationTargetShape(targetRuntimeId, out targetShape))
        {
            message = "Select an object before applying an automation favorite.";
            return false;
        }

        FavoritePresetPersistenceData data = LoadFavoritePresetData();
        FavoritePresetRecord favorite;
        // The cursor is passed by reference into the loaded data, so the write below stores the
        // new position and the next call continues from it.
        if (!TrySelectNextFavorite(data, FavoritePresetKind.Automation, ref data.lastAutomationFavoriteCursor, out favorite))
        {
            message = "No automation favorites saved yet.";
            return false;
        }

        if (!TryRestoreAutomationFavoriteRecord(favorite, automationPlayer, targetRuntimeId, out restoredClip, out message))
        {
            return false;
        }

        // The save result is not reported; once the clip has been applied the method returns true
        // even if the cursor could not be written.
        string saveMessage;
        TrySaveFavoritePresetData(data, out saveMessage);
        return true;
    }

    /// <summary>
    /// Looks up a record by id and applies it. Unlike the "next" variants it neither moves the
    /// cursor nor writes the file.
    /// </summary>
    public bool TryRestoreAutomationFavoriteById(ShapeAutomationPlayer automationPlayer, int targetRuntimeId, string favoriteId, out ShapeAutomationClip restoredClip, out string message)
    {
        restoredClip = null;
        if (string.IsNullOrWhiteSpace(favoriteId))
        {
            message = "Choose an automation preset before applying.";
            return false;
        }

        FavoritePresetPersistenceData data = LoadFavoritePresetData();
        FavoritePresetRecord favorite;
        if (!TryFindAutomationFavoriteById(data, favoriteId, out favorite))
        {
            message = "Automation preset not found: " + favoriteId + ".";
            return false;
        }

        return TryRestoreAutomationFavoriteRecord(favorite, automationPlayer, targetRuntimeId, out restoredClip, out message);
    }

    /// <summary>
    /// The preset name is sanitised the same way as at save time, so a name typed with extra spaces
    /// or invalid file-name characters can still match. Blank group or subgroup names fall back to
    /// the defaults in the not-found message.
    /// </summary>
    public bool TryRestoreAutomationFavoriteByPath(ShapeAutomationPlayer automationPlayer, int targetRuntimeId, string groupName, string subgroupName, string presetName, out ShapeAutomationClip restoredClip, out string message)
    {
        restoredClip = null;
        string safePresetName = SanitizeFavoritePresetName(presetName);
        if (string.IsNullOrWhiteSpace(safePresetName))
        {
            message = "Enter an automation preset name before applying a named preset.";
            return false;
        }

        FavoritePresetPersistenceData data = LoadFavoritePresetData();
        FavoritePresetRecord favorite;
        if (!TryFindAutomationFavoriteByPath(data, groupName, subgroupName, safePresetName, out favorite))
        {
            string folderPath = SanitizeFavoriteFolderName(groupName, DefaultAutomationFavoriteGroup) + "/" + SanitizeFavoriteFolderName(subgroupName, DefaultAutomationSubgroup) + "/" + safePresetName;
            message = "Automation preset not found: " + folderPath + ".";
            return false;
        }

        return TryRestoreAutomationFavoriteRecord(favorite, automationPlayer, targetRuntimeId, out restoredClip, out message);
    }

    /// <summary>
    /// Cycles through automation records in one group/subgroup folder only. It shares
    /// lastAutomationFavoriteCursor with TryRestoreNextAutomationFavorite, so mixing the two
    /// continues from whatever index either one set last.
    /// </summary>
    public bool TryRestoreNextAutomationFavoriteInFolder(ShapeAutomationPlayer automationPlayer, int targetRuntimeId, string groupName, string subgroupName, out ShapeAutomationClip restoredClip, out string message)
    {
        restoredClip = null;
        FavoritePresetPersistenceData data = LoadFavoritePresetData();
        FavoritePresetRecord favorite;
        if (!TrySelectNextAutomationFavoriteInFolder(data, groupName, subgroupName, ref data.lastAutomationFavoriteCursor, out favorite))
        {
            message = "No automation presets saved in " + SanitizeFavoriteFolderName(groupName, DefaultAutomationFavoriteGroup) + "/" + SanitizeFavoriteFolderName(subgroupName, DefaultAutomationSubgroup) + ".";
            return false;
        }

        if (!TryRestoreAutomationFavoriteRecord(favorite, automationPlayer, targetRuntimeId, out restoredClip, out message))
        {
            return false;
        }

        string saveMessage;
        TrySaveFavoritePresetData(data, out saveMessage);
        return true;
    }

    /// <summary>
    /// The shared final step for every automation restore. It checks the player, target and
    /// payload, builds a filtered clone bound to the target, and swaps it in as that object's only
    /// clip. The stored record is never modified.
    /// </summary>
    private bool TryRestoreAutomationFavoriteRecord(FavoritePresetRecord favorite, ShapeAutomationPlayer automationPlayer, int targetRuntimeId, out ShapeAutomationClip restoredClip, out string message)
    {
        restoredClip = null;
        if (automationPlayer == null)
        {
            message = "Automation player is not configured.";
            return false;
        }

        Shape4D.Shape4DType targetShape;
        if (targetRuntimeId == -1 || !TryGetAutomationTargetShape(targetRuntimeId, out targetShape))
        {
            message = "Select an object before applying an automation favorite.";
            return false;
        }

        if (favorite == null || favorite.automationClip == null || favorite.automationClip.tracks == null || favorite.automationClip.tracks.Count == 0)
        {
            message = "Saved automation favorite is empty.";
            return false;
        }

        // The copy gets a new clipId, so applying the same favorite twice gives two distinct clips
        // rather than two references to one stored clip.
        ShapeAutomationClip clip = favorite.automationClip.Clone();
        clip.clipId = Guid.NewGuid().ToString("N");
        clip.objectRuntimeId = targetRuntimeId;
        // Tracks that are unknown, not implemented or not available for the target's shape type
        // are removed here. A favorite recorded on a different shape may therefore lose some or
        // all of its tracks.
        SanitizeAutomationFavoriteForTarget(clip, targetShape);

        if (clip.tracks == null || clip.tracks.Count == 0)
        {
            message = "Automation favorite has no implemented tracks for " + FormatShapeStatusName(targetShape) + ".";
            return false;
        }

        if (automationPlayer.clips == null)
        {
            automationPlayer.clips = new List<ShapeAutomationClip>();
        }

        // Walking backwards lets RemoveAt run without skipping entries. Every existing clip for
        // this runtime id is removed, so after the Add the object has exactly one clip from this
        // path.
        for (int i = automationPlayer.clips.Count - 1; i >= 0; i--)
        {
            ShapeAutomationClip existingClip = automationPlayer.clips[i];
            if (existingClip != null && existingClip.objectRuntimeId == targetRuntimeId)
            {
                automationPlayer.clips.RemoveAt(i);
            }
        }

        automationPlayer.clips.Add(clip);
        restoredClip = clip;
        message = string.Format("Applied automation preset: {0}/{1} to object {2}.", BuildFavoriteFolderPath(favorite), favorite.displayName, targetRuntimeId);
        GameEventBus.PublishMessage(message);
        return true;
    }

    /// <summary>
    /// Replaces the current layout with a stored environment. It forces ambient mode on, takes the
    /// stored pinned-shape limit with a minimum of 1, and persists the ambient layout afterwards.
    /// </summary>
    private bool TryRestoreEnvironmentFavoriteRecord(FavoritePresetRecord favorite, out string message)
    {
        if (favorite == null || favorite.environmentLayout == null || favorite.environmentLayout.shapes == null || favorite.environmentLayout.shapes.Count == 0)
        {
            message = "Saved environment preset is empty.";
            return false;
        }

        // Works on a clone so the clamps and the mode flag set below do not change the stored
        // record.
        AmbientLayoutPersistenceData environment = CloneAmbientLayoutPersistenceData(favorite.environmentLayout);
        if (environment == null || environment.shapes == null || environment.shapes.Count == 0)
        {
            message = "Saved environment preset could not be read.";
            return false;
        }

        environment.ambientModeEnabled = true;
        environment.maxPinnedShapes = Mathf.Max(1, environment.maxPinnedShapes);
        ShapeLayoutUndoState layout = ConvertAmbientDataToLayoutState(environment);
        if (layout == null || layout.shapes.Count == 0)
        {
            message = "Saved environment preset could not be restored.";
            return false;
        }

        ambientModeEnabled = true;
        maxAmbientPinnedShapes = Mathf.Max(1, environment.maxPinnedShapes);
        // Multi-shape mode is switched on when the environment has more than one shape. A
        // one-shape environment leaves the current setting as it is rather than turning it off.
        multiShapeMode = layout.shapes.Count > 1 || multiShapeMode;
        // The layout is restored before SaveAmbientLayout runs, so the ambient save writes the
        // restored state.
        RestoreObjectLayoutUndoState(layout);
        SaveAmbientLayout();

        // Pluralises the object count, for example "(1 object)" but "(3 objects)".
        message = string.Format("Restored environment preset: {0} ({1} object{2}).",
            favorite.displayName,
            layout.shapes.Count,
            layout.shapes.Count == 1 ? string.Empty : "s");
        return true;
    }

    /// <summary>
    /// Deletes the whole favorites file, covering all three kinds at once. It returns false both
    /// when no file existed and when deletion throws; the message tells the two cases apart.
    /// </summary>
    public bool ClearFavoritePresets(out string message)
    {
        try
        {
            string path = GetFavoritePresetsPath();
            bool pathExisted = File.Exists(path);
            if (pathExisted)
            {
                File.Delete(path);
            }

            message = pathExisted ? "Cleared all shape, automation, and environment favorites." : "No favorites were saved.";
            GameEventBus.PublishMessage(message);
            return pathExisted;
        }
        catch (Exception e)
        {
            message = "Could not clear favorites: " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Never returns null. A missing file, blank contents or a read or parse exception all yield a
    /// new empty data object; the exception is only logged as a warning.
    /// </summary>
    private FavoritePresetPersistenceData LoadFavoritePresetData()
    {
        string path = GetFavoritePresetsPath();
        if (!File.Exists(path))
        {
            return new FavoritePresetPersistenceData();
        }

        try
        {
            string json = File.ReadAllText(path);
            // JsonUtility is not given blank text; that case becomes null, which
            // SanitizeFavoritePresetData ignores and the next line replaces with an empty object.
            FavoritePresetPersistenceData data = string.IsNullOrWhiteSpace(json) ? null : JsonUtility.FromJson<FavoritePresetPersistenceData>(json);
            SanitizeFavoritePresetData(data);
            return data != null ? data : new FavoritePresetPersistenceData();
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not load 4D Shapes favorites: " + e.Message);
            return new FavoritePresetPersistenceData();
        }
    }

    /// <summary>
    /// Sanitises the data in place, so the caller's object is trimmed and normalised too, then
    /// writes indented JSON over the whole file. Any exception becomes a false result carrying the
    /// exception message.
    /// </summary>
    private bool TrySaveFavoritePresetData(FavoritePresetPersistenceData data, out string message)
    {
        try
        {
            SanitizeFavoritePresetData(data);
            string path = GetFavoritePresetsPath();
            string directory = Path.GetDirectoryName(path);
            // Only creates a directory when the path has a directory part. CreateDirectory does
            // nothing if the directory already exists.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(path, JsonUtility.ToJson(data, true));
            message = "Favorites saved.";
            return true;
        }
        catch (Exception e)
        {
            message = "Favorites save failed: " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Normalises loaded or about-to-be-saved data in place. Every surviving record ends up with an
    /// id, a timestamp, matching sanitised preset and display names, non-blank folder names, and a
    /// payload cleaned for its kind.
    /// </summary>
    private void SanitizeFavoritePresetData(FavoritePresetPersistenceData data)
    {
        if (data == null)
        {
            return;
        }

        // The version is stamped on every pass, so any file written through this path records
        // version 2 whatever it held on load.
        data.version = 2;
        if (data.presets == null)
        {
            data.presets = new List<FavoritePresetRecord>();
        }

        // Iterates from the end so removals do not shift records that are still to be checked. A
        // record is dropped when it is null or lacks the payload its kind needs; an environment
        // must also have at least one shape.
        for (int i = data.presets.Count - 1; i >= 0; i--)
        {
            FavoritePresetRecord record = data.presets[i];
            if (record == null ||
                (record.kind == FavoritePresetKind.Shape && record.shape == null) ||
                (record.kind == FavoritePresetKind.Automation && record.automationClip == null) ||
                (record.kind == FavoritePresetKind.Environment && (record.environmentLayout == null || record.environmentLayout.shapes == null || record.environmentLayout.shapes.Count == 0)))
            {
                data.presets.RemoveAt(i);
                continue;
            }

            if (string.IsNullOrWhiteSpace(record.favoriteId))
            {
                record.favoriteId = Guid.NewGuid().ToString("N");
            }
            if (string.IsNullOrWhiteSpace(record.createdAtUtc))
            {
                record.createdAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            }
            if (string.IsNullOrWhiteSpace(record.displayName))
            {
                // The shape dereference is safe here because Shape records without a shape were
                // removed above.
                record.displayName = record.kind == FavoritePresetKind.Shape
                    ? FormatShapeStatusName(record.shape.shapeType)
                    : (record.kind == FavoritePresetKind.Environment ? "Environment Favorite"
                        : (record.kind == FavoritePresetKind.Automation ? "Automation Favorite" : "Favorite"));
            }
            if (string.IsNullOrWhiteSpace(record.presetName))
            {
                record.presetName = record.displayName;
            }

            if (record.kind == FavoritePresetKind.Automation)
            {
                record.groupName = SanitizeFavoriteFolderName(record.groupName, DefaultAutomationFavoriteGroup);
                record.subgroupName = SanitizeFavoriteFolderName(record.subgroupName, DefaultAutomationSubgroup);
                // displayName is always overwritten from the sanitised presetName, so a record
                // loaded with differing names ends up with both set to the preset name.
                record.displayName = SanitizeFavoritePresetName(record.presetName);
                record.presetName = record.displayName;
                // The favorite-folder flag only turns on, never off: it stays true once set even
                // if the group is later renamed.
                record.isFavoriteFolder = record.isFavoriteFolder || string.Equals(record.groupName, DefaultAutomationFavoriteGroup, StringComparison.OrdinalIgnoreCase);
            }
            else if (record.kind == FavoritePresetKind.Environment)
            {
                record.groupName = SanitizeFavoriteFolderName(record.groupName, "Environments");
                record.subgroupName = SanitizeFavoriteFolderName(record.subgroupName, DefaultAutomationSubgroup);
                record.displayName = SanitizeFavoritePresetName(record.presetName);
                record.presetName = record.displayName;
            }
            else
            {
                record.groupName = SanitizeFavoriteFolderName(record.groupName, "Shapes");
                record.subgroupName = SanitizeFavoriteFolderName(record.subgroupName, DefaultAutomationSubgroup);
                record.displayName = SanitizeFavoritePresetName(record.presetName);
                record.presetName = record.displayName;
            }

            // Shape and environment payloads are rebuilt through their clone helpers, which drop
            // null shapes and clamp counters. Automation clips are cleaned in place instead.
            if (record.kind == FavoritePresetKind.Shape)
            {
                record.shape = CloneAmbientShapeRecord(record.shape);
            }
            else if (record.kind == FavoritePresetKind.Automation)
            {
                SanitizeAutomationFavoriteRecord(record);
            }
            else if (record.kind == FavoritePresetKind.Environment)
            {
                record.environmentLayout = CloneAmbientLayoutPersistenceData(record.environmentLayout);
            }
        }

        TrimFavoritePresets(data);
        // Each cursor is clamped against the full list length, not the count of its own kind. With
        // an empty list Mathf.Max(-1, -1) gives -1, so every cursor resets to -1.
        data.lastShapeFavoriteCursor = Mathf.Clamp(data.lastShapeFavoriteCursor, -1, Mathf.Max(-1, data.presets.Count - 1));
        data.lastAutomationFavoriteCursor = Mathf.Clamp(data.lastAutomationFavoriteCursor, -1, Mathf.Max(-1, data.presets.Count - 1));
        data.lastEnvironmentFavoriteCursor = Mathf.Clamp(data.lastEnvironmentFavoriteCursor, -1, Mathf.Max(-1, data.presets.Count - 1));
    }

    /// <summary>
    /// Cleans a stored automation clip without any target shape in mind. It unbinds the clip from
    /// any object, enforces a minimum duration, drops unknown or unimplemented tracks, and clamps
    /// each remaining track's range through its parameter definition.
    /// </summary>
    private void SanitizeAutomationFavoriteRecord(FavoritePresetRecord record)
    {
        if (record == null || record.automationClip == null)
        {
            return;
        }

        ShapeAutomationClip clip = record.automationClip;
        clip.clipId = string.IsNullOrWhiteSpace(clip.clipId) ? Guid.NewGuid().ToString("N") : clip.clipId;
        clip.objectRuntimeId = -1;
        // Durations below BatchedLineThicknessTolerance, including zero or negative values, are
        // raised to that value.
        clip.durationSeconds = Mathf.Max(BatchedLineThicknessTolerance, clip.durationSeconds);
        if (clip.tracks == null)
        {
            clip.tracks = new List<ShapeAutomationTrack>();
        }

        for (int i = clip.tracks.Count - 1; i >= 0; i--)
        {
            ShapeAutomationTrack track = clip.tracks[i];
            ShapeAutomationParameterDefinition definition;
            if (track == null ||
                string.IsNullOrWhiteSpace(track.parameterId) ||
                !ShapeAutomationParameterCatalog.TryGet(track.parameterId, out definition) ||
                !definition.currentlyImplemented)
            {
                clip.tracks.RemoveAt(i);
                continue;
            }

            track.minValue = definition.Coerce(track.minValue);
            track.maxValue = definition.Coerce(track.maxValue);
            // The update policy always comes from the parameter catalog, so a stored value is
            // never trusted.
            track.updatePolicy = definition.updatePolicy;
            if (track.curve == null)
            {
                // A track without a curve gets a linear preset curve spanning its coerced min and
                // max values.
                track.curve = ShapeAutomationTrack.CreatePresetCurve(ShapeAutomationCurvePreset.Linear, track.minValue, track.maxValue);
            }
        }
    }

    /// <summary>
    /// Filters a clip for one target shape type. Compared with SanitizeAutomationFavoriteRecord it
    /// adds the availability check but does not add curves or touch the duration. Tracks are
    /// removed in place on the given clip.
    /// </summary>
    private void SanitizeAutomationFavoriteForTarget(ShapeAutomationClip clip, Shape4D.Shape4DType targetShape)
    {
        if (clip == null)
        {
            return;
        }

        if (clip.tracks == null)
        {
            clip.tracks = new List<ShapeAutomationTrack>();
        }

        for (int i = clip.tracks.Count - 1; i >= 0; i--)
        {
            ShapeAutomationTrack track = clip.tracks[i];
            ShapeAutomationParameterDefinition definition;
            if (track == null ||
                !ShapeAutomationParameterCatalog.TryGet(track.parameterId, out definition) ||
                !definition.currentlyImplemented ||
                definition.GetAvailability(targetShape) != ShapeAutomationParameterAvailability.Available)
            {
                clip.tracks.RemoveAt(i);
                continue;
            }

            track.minValue = definition.Coerce(track.minValue);
            track.maxValue = definition.Coerce(track.maxValue);
            track.updatePolicy = definition.updatePolicy;
        }
    }

    /// <summary>
    /// Caps the list at 96 entries by removing from index 0. Since records are appended, the oldest
    /// go first regardless of kind.
    /// </summary>
    private void TrimFavoritePresets(FavoritePresetPersistenceData data)
    {
        if (data == null || data.presets == null)
        {
            return;
        }

        while (data.presets.Count > 96)
        {
            data.presets.RemoveAt(0);
        }
    }

    /// <summary>
    /// Reads the file on every call, so the count reflects what is on disk rather than any data a
    /// caller is currently holding.
    /// </summary>
    private int CountFavoritePresets(FavoritePresetKind kind)
    {
        FavoritePresetPersistenceData data = LoadFavoritePresetData();
        int count = 0;
        if (data.presets == null)
        {
            return 0;
        }

        for (int i = 0; i < data.presets.Count; i++)
        {
            if (data.presets[i] != null && data.presets[i].kind == kind)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Round-robin search for the next record of the given kind after cursor, wrapping around. With
    /// 5 records and cursor 3, it checks indices 4, 0, 1, 2 and finally 3 itself, so a single
    /// matching record is returned again on each call. Since cursors are clamped to at least -1,
    /// start + step is never negative here.
    /// </summary>
    private bool TrySelectNextFavorite(FavoritePresetPersistenceData data, FavoritePresetKind kind, ref int cursor, out FavoritePresetRecord favorite)
    {
        favorite = null;
        if (data == null || data.presets == null || data.presets.Count == 0)
        {
            return false;
        }

        int start = cursor;
        for (int step = 1; step <= data.presets.Count; step++)
        {
            int index = Mathf.Abs(start + step) % data.presets.Count;
            FavoritePresetRecord candidate = data.presets[index];
            if (candidate != null && candidate.kind == kind)
            {
                cursor = index;
                favorite = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same wrap-around walk as TrySelectNextFavorite, but it matches only automation records whose
    /// sanitised group and subgroup equal the requested ones, ignoring case. Blank requests fall
    /// back to the default folder names on both sides of the comparison.
    /// </summary>
    private bool TrySelectNextAutomationFavoriteInFolder(FavoritePresetPersistenceData data, string groupName, string subgroupName, ref int cursor, out FavoritePresetRecord favorite)
    {
        favorite = null;
        if (data == null || data.presets == null || data.presets.Count == 0)
        {
            return false;
        }

        string safeGroupName = SanitizeFavoriteFolderName(groupName, DefaultAutomationFavoriteGroup);
        string safeSubgroupName = SanitizeFavoriteFolderName(subgroupName, DefaultAutomationSubgroup);
        int start = cursor;
        for (int step = 1; step <= data.presets.Count; step++)
        {
            int index = Mathf.Abs(start + step) % data.presets.Count;
            FavoritePresetRecord candidate = data.presets[index];
            if (candidate == null ||
                candidate.kind != FavoritePresetKind.Automation ||
                !string.Equals(SanitizeFavoriteFolderName(candidate.groupName, DefaultAutomationFavoriteGroup), safeGroupName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(SanitizeFavoriteFolderName(candidate.subgroupName, DefaultAutomationSubgroup), safeSubgroupName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            cursor = index;
            favorite = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Scans from the end of the list, so when several shape records share a name the most recently
    /// added one wins. The sanitised input is matched against either the preset name or the display
    /// name, ignoring case.
    /// </summary>
    private bool TryFindShapeFavoriteByName(FavoritePresetPersistenceData data, string presetName, out FavoritePresetRecord favorite)
    {
        favorite = null;
        if (data == null || data.presets == null)
        {
            return false;
        }

        string safePresetName = SanitizeFavoritePresetName(presetName);
        for (int i = data.presets.Count - 1; i >= 0; i--)
        {
            FavoritePresetRecord candidate = data.presets[i];
            if (candidate == null || candidate.kind != FavoritePresetKind.Shape)
            {
                continue;
            }

            if (string.Equals(candidate.presetName, safePresetName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(candidate.displayName, safePresetName, StringComparison.OrdinalIgnoreCase))
            {
                favorite = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Recreates a stored shape as a new object, makes it the only selection and the current root,
    /// then reapplies sizing, edge thickness, visual channels, grab colliders and physics to all
    /// loaded shapes before an ambient autosave.
    /// </summary>
    private bool TryRestoreShapeFavoriteRecord(FavoritePresetRecord favorite, out string message)
    {
        if (favorite == null || favorite.shape == null)
        {
            message = "Saved shape favorite is empty.";
            return false;
        }

        ShapeInstanceSnapshot snapshot = ConvertFavoriteShapeToSnapshot(favorite.shape);
        if (snapshot == null)
        {
            message = "Saved shape favorite could not be read.";
            return false;
        }

        GameObject restored = RestoreWrapperShapeSnapshot(snapshot);
        if (restored == null)
        {
            message = "Could not restore favorite: " + favorite.displayName + ".";
            return false;
        }

        // EnsureRuntimeShapeId runs before the id is read for the message, because the snapshot
        // was built with runtimeId -1 rather than the stored id.
        EnsureRuntimeShapeId(restored);
        SetExclusiveSelectedShape(restored);
        TrySetCurrentShapeRoot(restored);
        ApplyShapeAndVertexSizingToLoadedShapes();
        ApplyEdgeThicknessToLoadedShapes();
        ApplyVisualChannelsToLoadedShapes();
        RefreshGrabProxyCollidersForLoadedShapes();
        SyncShapePhysicsNow();
        TryAutoSaveAmbientLayout();

        int runtimeId = GetShapeRuntimeId(restored);
        message = string.Format("Restored shape favorite: {0} as object {1}.", favorite.displayName, runtimeId);
        return true;
    }

    /// <summary>
    /// Builds a snapshot that is always active, does not use the primary object and carries
    /// runtimeId -1. The stored runtime id, usePrimary and active flags are ignored, so a restore
    /// cannot reuse an existing object's id.
    /// </summary>
    private ShapeInstanceSnapshot ConvertFavoriteShapeToSnapshot(AmbientShapeRecord record)
    {
        if (record == null)
        {
            return null;
        }

        return new ShapeInstanceSnapshot
        {
            runtimeId = -1,
            usePrimary = false,
            active = true,
            shapeType = record.shapeType,
            profile = CloneShapeDialProfile(record.profile),
            localPosition = record.localPosition,
            localRotation = record.localRotation,
            localScale = record.localScale
        };
    }

    /// <summary>
    /// Copies every field, passing the profile through CloneShapeDialProfile, and returns null for
    /// null input.
    /// </summary>
    private AmbientShapeRecord CloneAmbientShapeRecord(AmbientShapeRecord source)
    {
        if (source == null)
        {
            return null;
        }

        return new AmbientShapeRecord
        {
            runtimeId = source.runtimeId,
            usePrimary = source.usePrimary,
            active = source.active,
            shapeType = source.shapeType,
            profile = CloneShapeDialProfile(source.profile),
            localPosition = source.localPosition,
            localRotation = source.localRotation,
            localScale = source.localScale
        };
    }

    /// <summary>
    /// Copies a layout into new lists while clamping maxPinnedShapes and nextRuntimeShapeId to at
    /// least 1 and multiShapePlacementCount to at least 0. Null shape entries are dropped, so the
    /// clone can hold fewer shapes than the source.
    /// </summary>
    private AmbientLayoutPersistenceData CloneAmbientLayoutPersistenceData(AmbientLayoutPersistenceData source)
    {
        if (source == null)
        {
            return null;
        }

        AmbientLayoutPersistenceData clone = new AmbientLayoutPersistenceData
        {
            ambientModeEnabled = source.ambientModeEnabled,
            maxPinnedShapes = Mathf.Max(1, source.maxPinnedShapes),
            currentRuntimeId = source.currentRuntimeId,
            nextRuntimeShapeId = Mathf.Max(1, source.nextRuntimeShapeId),
            multiShapePlacementCount = Mathf.Max(0, source.multiShapePlacementCount),
            currentShapeType = source.currentShapeType
        };

        if (source.shapes != null)
        {
            for (int i = 0; i < source.shapes.Count; i++)
            {
                AmbientShapeRecord record = CloneAmbientShapeRecord(source.shapes[i]);
                if (record != null)
                {
                    clone.shapes.Add(record);
                }
            }
        }

        if (source.selectedRuntimeIds != null)
        {
            for (int i = 0; i < source.selectedRuntimeIds.Count; i++)
            {
                clone.selectedRuntimeIds.Add(source.selectedRuntimeIds[i]);
            }
        }

        if (source.soloRuntimeIds != null)
        {
            for (int i = 0; i < source.soloRuntimeIds.Count; i++)
            {
                clone.soloRuntimeIds.Add(source.soloRuntimeIds[i]);
            }
        }

        return clone;
    }

    /// <summary>
    /// Counts Shape records in every folder whose display name starts with the shape's status name.
    /// With two such names already present the result is "&lt;name&gt; Favorite 3".
    /// </summary>
    private string BuildShapeFavoriteName(Shape4D.Shape4DType shapeType, FavoritePresetPersistenceData data)
    {
        string baseName = FormatShapeStatusName(shapeType);
        int existingCount = CountExistingFavoriteNamePrefix(data, FavoritePresetKind.Shape, baseName);
        return string.Format("{0} Favorite {1}", baseName, existingCount + 1);
    }

    /// <summary>
    /// Uses the first track's catalog display name, falling back to its raw parameter id, or "Clip"
    /// when there is no usable first track. The numbering counts only matching records in the same
    /// group and subgroup.
    /// </summary>
    private string BuildAutomationFavoriteName(ShapeAutomationClip clip, FavoritePresetPersistenceData data, string groupName, string subgroupName)
    {
        string firstTrackName = "Clip";
        if (clip != null && clip.tracks != null && clip.tracks.Count > 0 && clip.tracks[0] != null)
        {
            ShapeAutomationParameterDefinition definition;
            firstTrackName = ShapeAutomationParameterCatalog.TryGet(clip.tracks[0].parameterId, out definition)
                ? definition.displayName
                : clip.tracks[0].parameterId;
        }

        string baseName = "Automation " + firstTrackName;
        int existingCount = CountExistingFavoriteNamePrefix(data, FavoritePresetKind.Automation, baseName, groupName, subgroupName);
        return string.Format("{0} Favorite {1}", baseName, existingCount + 1);
    }

    /// <summary>
    /// Numbers environment presets within the Environments folder and the default subgroup, without
    /// the word "Favorite", for example "Environment Preset 2" when one already exists.
    /// </summary>
    private string BuildEnvironmentFavoriteName(FavoritePresetPersistenceData data)
    {
        string baseName = "Environment Preset";
        int existingCount = CountExistingFavoriteNamePrefix(data, FavoritePresetKind.Environment, baseName, "Environments", DefaultAutomationSubgroup);
        return string.Format("{0} {1}", baseName, existingCount + 1);
    }

    /// <summary>
    /// Passing null for both folder names turns folder filtering off, so matches are counted across
    /// all folders.
    /// </summary>
    private int CountExistingFavoriteNamePrefix(FavoritePresetPersistenceData data, FavoritePresetKind kind, string prefix)
    {
        return CountExistingFavoriteNamePrefix(data, kind, prefix, null, null);
    }

    /// <summary>
    /// Counts records of one kind whose display name starts with prefix, ignoring case. A name such
    /// as "Automation Pitch Favorite 1" counts toward any shorter prefix it begins with. Folder
    /// filtering applies only when a group or subgroup is given.
    /// </summary>
    private int CountExistingFavoriteNamePrefix(FavoritePresetPersistenceData data, FavoritePresetKind kind, string prefix, string groupName, string subgroupName)
    {
        if (data == null || data.presets == null)
        {
            return 0;
        }

        bool filterByFolder = !string.IsNullOrWhiteSpace(groupName) || !string.IsNullOrWhiteSpace(subgroupName);
        string safeGroupName = SanitizeFavoriteFolderName(groupName, DefaultAutomationFavoriteGroup);
        string safeSubgroupName = SanitizeFavoriteFolderName(subgroupName, DefaultAutomationSubgroup);
        int count = 0;
        for (int i = 0; i < data.presets.Count; i++)
        {
            FavoritePresetRecord record = data.presets[i];
            if (record == null || record.kind != kind || string.IsNullOrWhiteSpace(record.displayName) || !record.displayName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (filterByFolder &&
                (!string.Equals(SanitizeFavoriteFolderName(record.groupName, DefaultAutomationFavoriteGroup), safeGroupName, StringComparison.OrdinalIgnoreCase) ||
                 !string.Equals(SanitizeFavoriteFolderName(record.subgroupName, DefaultAutomationSubgroup), safeSubgroupName, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            count++;
        }
        return count;
    }

    /// <summary>
    /// Sanitises value, then the fallback if value comes out blank. If both are blank it returns
    /// DefaultAutomationSubgroup, so the result is never blank provided that constant is not.
    /// </summary>
    private static string SanitizeFavoriteFolderName(string value, string fallback)
    {
        string safeValue = SanitizeFavoritePresetName(value);
        if (string.IsNullOrWhiteSpace(safeValue))
        {
            safeValue = SanitizeFavoritePresetName(fallback);
        }

        return string.IsNullOrWhiteSpace(safeValue) ? DefaultAutomationSubgroup : safeValue;
    }

    /// <summary>
    /// Trims the value, replaces each character that is invalid in a file name on this platform
    /// with '-', collapses runs of spaces to one, and cuts the result to 64 characters. For example
    /// "  Bass/Lead   Sweep " becomes "Bass-Lead Sweep". Null or whitespace input returns an empty
    /// string.
    /// </summary>
    private static string SanitizeFavoritePresetName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string safe = value.Trim();
        char[] invalid = Path.GetInvalidFileNameChars();
        for (int i = 0; i < invalid.Length; i++)
        {
            safe = safe.Replace(invalid[i], '-');
        }

        while (safe.Contains("  "))
        {
            safe = safe.Replace("  ", " ");
        }

        return safe.Length > 64 ? safe.Substring(0, 64) : safe;
    }

    /// <summary>
    /// Builds the "group/subgroup" path used in messages and summaries. A blank group falls back by
    /// kind: the default favorites group for automation, "Environments" for environments and
    /// "Shapes" otherwise. A null record gives "Favorites/General".
    /// </summary>
    private static string BuildFavoriteFolderPath(FavoritePresetRecord record)
    {
        if (record == null)
        {
            return "Favorites/General";
        }

        string fallbackGroup = record.kind == FavoritePresetKind.Automation
            ? DefaultAutomationFavoriteGroup
            : (record.kind == FavoritePresetKind.Environment ? "Environments" : "Shapes");
        string group = SanitizeFavoriteFolderName(record.groupName, fallbackGroup);
        string subgroup = SanitizeFavoriteFolderName(record.subgroupName, DefaultAutomationSubgroup);
        return group + "/" + subgroup;
    }

    /// <summary>
    /// Flattens a record for display. Null strings become empty, shapeType reads Tesseract when
    /// there is no shape payload, and the track and environment shape counts are 0 when their
    /// payloads are missing.
    /// </summary>
    private FavoritePresetSummary BuildFavoritePresetSummary(FavoritePresetRecord record)
    {
        if (record == null)
        {
            return null;
        }

        return new FavoritePresetSummary
        {
            favoriteId = record.favoriteId ?? string.Empty,
            displayName = record.displayName ?? string.Empty,
            presetName = record.presetName ?? record.displayName ?? string.Empty,
            groupName = record.groupName ?? string.Empty,
            subgroupName = record.subgroupName ?? string.Empty,
            folderPath = BuildFavoriteFolderPath(record),
            createdAtUtc = record.createdAtUtc ?? string.Empty,
            kind = record.kind,
            shapeType = record.shape != null ? record.shape.shapeType : Shape4D.Shape4DType.Tesseract,
            trackCount = record.automationClip != null && record.automationClip.tracks != null ? record.automationClip.tracks.Count : 0,
            environmentShapeCount = record.environmentLayout != null && record.environmentLayout.shapes != null ? record.environmentLayout.shapes.Count : 0,
            isFavoriteFolder = record.isFavoriteFolder
        };
    }
}
