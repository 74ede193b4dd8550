/*
 * Handles per-shape dial profiles and saving layouts and favorites to disk for the 4D geometry
 * manager. It converts older Coxeter profile fields into the six-edge finite form and builds
 * profile templates for loading shapes. It also copies a chosen profile into the manager-wide dial
 * fields. The environment layout follows a round trip: CaptureObjectLayoutUndoState gives a
 * snapshot, which is flattened into AmbientLayoutPersistenceData and written as JSON under
 * Application.persistentDataPath. Restoring reads that JSON, turns it back into a
 * ShapeLayoutUndoState and hands it to RestoreObjectLayoutUndoState. Favorite presets are handled
 * the same way each time: load the whole store, change it in memory, trim it, then save the whole
 * store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Oculus.Interaction;
using Oculus.Interaction.Locomotion;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Fills the six finite Coxeter edge orders (M01, M02, M03, M12, M13, M23) from older fields.
    /// It returns without change if the profile is null or if M01, M12 and M23 are all already
    /// positive. M02, M03 and M13 are not part of that test, so a profile whose chain edges are set
    /// counts as migrated even when the other edges are zero.
    /// </summary>
    private void MigrateLegacyFiniteCoxeterProfile(Shape4D.Shape4DType shape, ShapeDialProfile profile)
    {
        if (profile == null)
        {
            return;
        }

        if (profile.coxeterM01 > 0 && profile.coxeterM12 > 0 && profile.coxeterM23 > 0)
        {
            return;
        }

        // The branch-preview test runs before the chain-preview test, so a shape that matches both
        // gets the branched layout.
        if (ShapeModelFactory4D.IsGeneralCoxeterWythoffBranchPreviewShape(shape))
        {
            // Both preview branches set preset index 0. The legacy-diagram path below always
            // yields an index from 1 to 6 instead.
            profile.coxeterPresetIndex = 0;
            profile.coxeterM01 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.generalCoxeterM01);
            profile.coxeterM02 = 2;
            profile.coxeterM03 = 2;
            profile.coxeterM12 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.generalCoxeterM12);
            // The third general order goes to M13 and M23 is forced to 2. By the usual Coxeter
            // convention, order 2 means no drawn edge. Node 3 therefore hangs off node 1, giving
            // edges 0-1, 1-2 and 1-3 instead of a straight chain.
            profile.coxeterM13 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.generalCoxeterM23);
            profile.coxeterM23 = 2;
            return;
        }

        if (ShapeModelFactory4D.IsGeneralCoxeterWythoffPreviewShape(shape))
        {
            profile.coxeterPresetIndex = 0;
            // This is the straight-chain case: the general orders fill M01, M12 and M23, so the
            // diagram runs 0-1-2-3. Every other pair is set to 2.
            profile.coxeterM01 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.generalCoxeterM01);
            profile.coxeterM02 = 2;
            profile.coxeterM03 = 2;
            profile.coxeterM12 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.generalCoxeterM12);
            profile.coxeterM13 = 2;
            profile.coxeterM23 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.generalCoxeterM23);
            return;
        }

        // For every other shape, the stored legacy diagram picks a finite preset, and all six edge
        // orders are overwritten from that preset's table.
        int presetIndex = ResolveFinitePresetIndexForLegacyDiagram(profile.coxeterDiagram);
        profile.coxeterPresetIndex = presetIndex;
        ShapeModelFactory4D.GetFiniteCoxeterPresetEdges(
            presetIndex,
            out profile.coxeterM01,
            out profile.coxeterM02,
            out profile.coxeterM03,
            out profile.coxeterM12,
            out profile.coxeterM13,
            out profile.coxeterM23);
    }

    /// <summary>
    /// Maps the sanitized legacy diagram to a finite preset index. Any value not listed falls back
    /// to 1, the same index A4 gets. For example, D4 gives 5, and an unrecognized diagram gives 1.
    /// </summary>
    private int ResolveFinitePresetIndexForLegacyDiagram(CoxeterDiagram4D diagram)
    {
        switch (ShapeModelFactory4D.SanitizeCustomCoxeterDiagram(diagram))
        {
            case CoxeterDiagram4D.A4: return 1;
            case CoxeterDiagram4D.B4: return 2;
            case CoxeterDiagram4D.F4: return 3;
            case CoxeterDiagram4D.H4: return 4;
            case CoxeterDiagram4D.D4: return 5;
            case CoxeterDiagram4D.A2xA2: return 6;
            default: return 1;
        }
    }

    /// <summary>
    /// Resolves the profile for the current shape object together with the selected shape type;
    /// both are read fresh on every call.
    /// </summary>
    private ShapeDialProfile GetSelectedShapeDialProfile()
    {
        GameObject shape = GetCurrentShape();
        Shape4D.Shape4DType selectedShape = GetSelectedShapeType();
        return ResolveShapeDialProfile(shape, selectedShape);
    }

    /// <summary>
    /// Picks the profile that a shape load starts from, in priority order. An additive load gets a
    /// fresh additive profile. Reloading the same type as the current selection starts from the
    /// selected shape's profile. Anything else starts from the type's default profile.
    /// </summary>
    private ShapeDialProfile CreateLoadProfileTemplate(Shape4D.Shape4DType shape)
    {
        if (additiveShapeLoadInProgress)
        {
            return CreateAdditiveShapeProfile(shape);
        }

        // This case applies only when a current shape exists and its selected type equals the
        // requested type. Loading a different type falls through to the default profile.
        if (GetCurrentShape() != null && GetSelectedShapeType() == shape)
        {
            return CloneShapeDialProfile(GetSelectedShapeDialProfile());
        }

        return CloneShapeDialProfile(EnsureDefaultShapeDialProfile(shape));
    }

    /// <summary>
    /// Starts from the type's default profile and then sets the visibility, effect, texture,
    /// ambient and auto-rotate fields to fixed or per-type values. As a result, a shape added
    /// alongside others starts with faces shown, vertices hidden, effects off, unhidden, unlocked,
    /// unpinned and fully opaque.
    /// </summary>
    private ShapeDialProfile CreateAdditiveShapeProfile(Shape4D.Shape4DType shape)
    {
        ShapeDialProfile fresh = CloneShapeDialProfile(EnsureDefaultShapeDialProfile(shape));

        fresh.verticesVisible = false;
        fresh.edgesVisible = ResolveDefaultEdgesVisibleForShape(shape);
        fresh.edgeVisibilityMode = defaultEdgeVisibilityMode;
        fresh.facesVisible = true;
        fresh.labelsVisible = ResolveDefaultLabelsVisibleForShape(shape);
        fresh.duocylinderColorContinuity = ResolveDefaultColorContinuityForShape(shape);
        fresh.smoothContinuousSurfaceEnabled = false;
        fresh.smoothShellSurfaceEnabled = false;
        // The psychedelic flag is set to true here while the face effect mode below is set to Off.
        // These are separate fields.
        fresh.psychedelicModeEnabled = true;
        fresh.faceColorEffectMode = FaceColorEffectMode.Off;
        fresh.edgePsychedelicModeEnabled = false;
        fresh.edgeColorEffectMode = EdgeColorEffectMode.Off;
        fresh.vertexEffectMode = VertexEffectMode.Off;
        fresh.vertexTrailLifetimeSeconds = DefaultVertexTrailLifetimeSeconds;
        fresh.surfaceTextureId = string.Empty;
        fresh.hidden = false;
        fresh.locked = false;
        fresh.ambientPinned = false;
        fresh.ambientOpacity = 1f;
        fresh.autoRotateEnabled = ResolveDefaultAutoRotateEnabledForShape(shape);
        fresh.autoRotateSpeed = ResolveDefaultAutoRotateSpeedForShape(shape);
        fresh.autoRotateWanderEnabled = false;
        fresh.autoRotateWanderPlane = RotationPlane4D.YW;
        fresh.autoRotateWanderPlaneMask = DefaultAutoRotateWanderPlaneMask;
        fresh.autoRotateWanderMinSpeed = 0.18f;
        fresh.autoRotateWanderMaxSpeed = AutoRotateWanderMaxSpeed;
        fresh.autoRotateWanderMinColorCycleSpeed = AutoRotateWanderMinColorCycleSpeed;
        fresh.autoRotateWanderMaxColorCycleSpeed = 2f;
        fresh.autoRotateWanderMinTargetSeconds = AutoRotateWanderMinTargetSeconds;
        fresh.autoRotateWanderMaxTargetSeconds = AutoRotateWanderMaxTargetSeconds;

        if (!fresh.facesVisible && !fresh.edgesVisible && !fresh.verticesVisible)
        {
            fresh.facesVisible = true;
        }

        return fresh;
    }

    /// <summary>
    /// Finds the surface texture library in this order: the cached field, a component on this
    /// GameObject, any instance in the scene, and finally a new component added to this GameObject.
    /// Each result is cached in the field for later calls.
    /// </summary>
    private SurfaceTextureLibrary EnsureSurfaceTextureLibrary()
    {
        if (surfaceTextureLibrary == null)
        {
            surfaceTextureLibrary = GetComponent<SurfaceTextureLibrary>();
        }

        if (surfaceTextureLibrary == null)
        {
            surfaceTextureLibrary = UnityEngine.Object.FindAnyObjectByType<SurfaceTextureLibrary>();
        }

        if (surfaceTextureLibrary == null)
        {
            surfaceTextureLibrary = gameObject.AddComponent<SurfaceTextureLibrary>();
        }

        // Initialization runs on every call, including when the cached instance is returned.
        surfaceTextureLibrary.EnsureInitialized();
        return surfaceTextureLibrary;
    }

    /// <summary>
    /// Copies one profile into the manager-wide dial fields, limiting each value to its allowed
    /// range. A null profile is replaced with CloneShapeDialProfile(null) before any field is read.
    /// </summary>
    private void SyncGlobalDialFieldsFromProfile(ShapeDialProfile profile)
    {
        if (profile == null)
        {
            profile = CloneShapeDialProfile(null);
        }

        // Example values: a scale of 0 becomes 0.1, an SDF slice W of 2 becomes 1.5, and a grid
        // resolution of 25 becomes 20 while 3 becomes 6.
        shapeScale = Mathf.Max(0.1f, profile.shapeScale);
        vertexSizeMultiplier = Mathf.Max(MinVertexSizeMultiplier, profile.vertexSizeMultiplier);
        edgeThicknessMultiplier = Mathf.Clamp(profile.edgeThicknessMultiplier, 0.02f, MaxVertexTrailLifetimeSeconds);
        colorCycleSpeedMultiplier = ClampColorCycleSpeed(profile.colorCycleSpeedMultiplier);
        duocylinderSurfaceContinuity = Mathf.Clamp01(profile.duocylinderSurfaceContinuity);
        duocylinderColorContinuity = Mathf.Clamp01(profile.duocylinderColorContinuity);
        sdfSliceW = Mathf.Clamp(profile.sdfSliceW, -1.5f, 1.5f);
        sdfSliceThickness = Mathf.Clamp(profile.sdfSliceThickness, 0.035f, 0.36f);
        sdfGridResolution = Mathf.Clamp(profile.sdfGridResolution, 6, 20);
        sdfFractalIterations = SanitizeSdfFractalIterations(profile.sdfFractalIterations);
        sdfFractalBailout = SdfAuthoringSettings4D.SanitizeFractalBailout(profile.sdfFractalBailout);
        sdfCsgBlend = SdfAuthoringSettings4D.SanitizeCsgBlend(profile.sdfCsgBlend);
        sdfFractalPresetIndex = ShapeModelFactory4D.SanitizeSdfFractalPresetIndex(profile.sdfFractalPresetIndex);
        sdfCsgPresetIndex = ShapeModelFactory4D.SanitizeSdfCsgPresetIndex(profile.sdfCsgPresetIndex);
        defaultPolytopeSliceSourceIndex = ShapeModelFactory4D.SanitizePolytopeSliceSourceIndex(profile.polytopeSliceSourceIndex);
        defaultCoxeterPresetIndex = ShapeModelFactory4D.SanitizeFiniteCoxeterPresetIndex(profile.coxeterPresetIndex);
        defaultCoxeterM01 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM01);
        defaultCoxeterM02 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM02);
        defaultCoxeterM03 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM03);
        defaultCoxeterM12 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM12);
        defaultCoxeterM13 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM13);
        defaultCoxeterM23 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM23);
        defaultCustomCoxeterDiagramIndex = ShapeModelFactory4D.GetCustomCoxeterDiagramIndex(profile.coxeterDiagram);
        // The active node mask is sanitized against the profile's raw preset index and edge
        // orders, not the sanitized default values set just above.
        defaultCustomCoxeterActiveNodeMask = ShapeModelFactory4D.SanitizeFiniteCoxeterActiveNodeMask(
            profile.coxeterPresetIndex,
            profile.coxeterM01,
            profile.coxeterM02,
            profile.coxeterM03,
            profile.coxeterM12,
            profile.coxeterM13,
            profile.coxeterM23,
            profile.coxeterActiveNodeMask
        );
        // The general chain orders mirror the sanitized finite M01, M12 and M23. M13 is not copied
        // into them, so a branched profile reads back here as a chain.
        defaultGeneralCoxeterM01 = defaultCoxeterM01;
        defaultGeneralCoxeterM12 = defaultCoxeterM12;
        defaultGeneralCoxeterM23 = defaultCoxeterM23;
        verticesVisible = profile.verticesVisible;
        edgesVisible = profile.edgesVisible;
        edgeVisibilityMode = SanitizeEdgeVisibilityMode(profile.edgeVisibilityMode);
        facesVisible = profile.facesVisible;
        psychedelicMode = profile.psychedelicModeEnabled;
        edgePsychedelicMode = profile.edgePsychedelicModeEnabled;
    }

    private string GetAmbientLayoutPath()
    {
        return Path.Combine(Application.persistentDataPath, AmbientLayoutFileName);
    }

    /// <summary>
    /// Saves only while ambient mode is on. A full overwrite is allowed, so fewer shapes replace a
    /// larger saved layout.
    /// </summary>
    private void TryAutoSaveAmbientLayout()
    {
        if (!ambientModeEnabled)
        {
            return;
        }

        SaveAmbientLayoutIfEnabled();
    }

    public bool HasSavedAmbientLayout()
    {
        return File.Exists(GetAmbientLayoutPath());
    }

    public void SaveAmbientLayoutIfEnabled()
    {
        SaveAmbientLayoutIfEnabled(false);
    }

    /// <summary>
    /// When preserveExistingWhenShrunk is true, the save will not replace an existing file that
    /// holds more shapes, and will not delete a file when nothing is captured.
    /// </summary>
    private void SaveAmbientLayoutIfEnabled(bool preserveExistingWhenShrunk)
    {
        if (!ambientModeEnabled)
        {
            return;
        }

        SaveAmbientLayout(preserveExistingWhenShrunk);
    }

    public bool SaveAmbientLayout()
    {
        return SaveAmbientLayout(false);
    }

    /// <summary>
    /// Returns true only when the file was written. An empty capture deletes any existing file and
    /// returns false, unless preservation is requested and a file is present. The shrink guard
    /// compares counts: with preservation on, a saved file of 5 shapes against a capture of 3 is
    /// kept and false is returned.
    /// </summary>
    private bool SaveAmbientLayout(bool preserveExistingWhenShrunk)
    {
        AmbientLayoutPersistenceData data = CaptureAmbientLayoutPersistenceData();
        string path = GetAmbientLayoutPath();
        if (data == null || data.shapes.Count <= 0)
        {
            if (preserveExistingWhenShrunk && File.Exists(path))
            {
                return false;
            }

            if (File.Exists(path))
            {
                File.Delete(path);
            }
            return false;
        }

        int existingShapeCount;
        // If the existing file's count cannot be read, this test fails and the save goes ahead and
        // overwrites the file.
        if (preserveExistingWhenShrunk && TryLoadAmbientLayoutShapeCount(path, out existingShapeCount) && existingShapeCount > data.shapes.Count)
        {
            return false;
        }

        string directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The JSON is written with pretty-printing turned on.
        File.WriteAllText(path, JsonUtility.ToJson(data, true));
        return true;
    }

    /// <summary>
    /// Deletes the saved layout file if one exists. It reports whether a file existed; the status
    /// message is optional.
    /// </summary>
    public bool ClearAmbientLayout(bool publishStatusMessage = true)
    {
        string path = GetAmbientLayoutPath();
        bool existed = File.Exists(path);
        if (existed)
        {
            File.Delete(path);
        }

        if (publishStatusMessage)
        {
            GameEventBus.PublishMessage(existed
                ? "Cleared saved ambient layout."
                : "No saved ambient layout.");
        }

        return existed;
    }

    /// <summary>
    /// Every early exit returns false before any manager state changes. Ambient mode, the pinned
    /// limit and multi-shape mode are set only after the file reads, parses and converts into at
    /// least one shape.
    /// </summary>
    public bool TryRestoreAmbientLayout(bool showStatusMessage = true)
    {
        string path = GetAmbientLayoutPath();
        if (!File.Exists(path))
        {
            return false;
        }

        string json = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        AmbientLayoutPersistenceData data = JsonUtility.FromJson<AmbientLayoutPersistenceData>(json);
        if (data == null || data.shapes == null || data.shapes.Count <= 0)
        {
            return false;
        }

        var layout = ConvertAmbientDataToLayoutState(data);
        if (layout == null || layout.shapes.Count <= 0)
        {
            return false;
        }

        ambientModeEnabled = data.ambientModeEnabled;
        // The pinned-shape limit is raised to at least 1, so a saved value of 0 restores as 1.
        maxAmbientPinnedShapes = Mathf.Max(1, data.maxPinnedShapes);
        // Multi-shape mode is turned on when more than one shape is restored, but is never turned
        // off here. Restoring a single shape leaves an existing true value as it is.
        multiShapeMode = layout.shapes.Count > 1 || multiShapeMode;
        RestoreObjectLayoutUndoState(layout);

        if (showStatusMessage)
        {
            GameEventBus.PublishMessage(
                $"Restored environment layout ({layout.shapes.Count} object{(layout.shapes.Count == 1 ? string.Empty : "s")}).");
        }

        return true;
    }

    /// <summary>
    /// Flattens the current layout snapshot into the persistence form. It returns null when the
    /// snapshot is empty or every shape record converts to null, so callers treat both cases as
    /// "nothing to save".
    /// </summary>
    private AmbientLayoutPersistenceData CaptureAmbientLayoutPersistenceData()
    {
        ShapeLayoutUndoState layout = CaptureObjectLayoutUndoState();
        if (layout == null || layout.shapes == null || layout.shapes.Count <= 0)
        {
            return null;
        }

        AmbientLayoutPersistenceData data = new AmbientLayoutPersistenceData
        {
            ambientModeEnabled = ambientModeEnabled,
            maxPinnedShapes = Mathf.Max(1, maxAmbientPinnedShapes),
            currentRuntimeId = layout.currentRuntimeId,
            nextRuntimeShapeId = Mathf.Max(1, layout.nextRuntimeShapeId),
            multiShapePlacementCount = Mathf.Max(0, layout.multiShapePlacementCount),
            currentShapeType = layout.currentShapeType
        };

        for (int i = 0; i < layout.shapes.Count; i++)
        {
            AmbientShapeRecord record = ConvertShapeSnapshotToAmbientRecord(layout.shapes[i]);
            if (record != null)
            {
                data.shapes.Add(record);
            }
        }

        if (data.shapes.Count <= 0)
        {
            return null;
        }

        // Repairs the current id when it is 0 or points to a dropped shape. For example, a current
        // id of 7 with saved shapes 2 and 3 becomes 2.
        if (data.currentRuntimeId <= 0 || !data.shapes.Exists(shape => shape.runtimeId == data.currentRuntimeId))
        {
            data.currentRuntimeId = data.shapes[0].runtimeId;
        }

        // Only positive selected and solo ids that match a saved shape are kept, so the file never
        // refers to a shape it does not contain.
        for (int i = 0; i < layout.selectedRuntimeIds.Count; i++)
        {
            int runtimeId = layout.selectedRuntimeIds[i];
            if (runtimeId > 0 && data.shapes.Exists(shape => shape.runtimeId == runtimeId))
            {
                data.selectedRuntimeIds.Add(runtimeId);
            }
        }

        for (int i = 0; i < layout.soloRuntimeIds.Count; i++)
        {
            int runtimeId = layout.soloRuntimeIds[i];
            if (runtimeId > 0 && data.shapes.Exists(shape => shape.runtimeId == runtimeId))
            {
                data.soloRuntimeIds.Add(runtimeId);
            }
        }

        return data;
    }

    /// <summary>
    /// Reads only the shape count of a saved layout, for the shrink guard. Read and parse
    /// exceptions are caught and logged as a warning, and report false with a count of 0.
    /// </summary>
    private bool TryLoadAmbientLayoutShapeCount(string path, out int shapeCount)
    {
        shapeCount = 0;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            string json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            AmbientLayoutPersistenceData data = JsonUtility.FromJson<AmbientLayoutPersistenceData>(json);
            if (data == null || data.shapes == null)
            {
                return false;
            }

            shapeCount = data.shapes.Count;
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"Could not inspect saved environment layout: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Copies a snapshot field by field. The profile is assigned as is here, while the restore path
    /// passes each profile through CloneShapeDialProfile.
    /// </summary>
    private static AmbientShapeRecord ConvertShapeSnapshotToAmbientRecord(ShapeInstanceSnapshot snapshot)
    {
        if (snapshot == null)
        {
            return null;
        }

        return new AmbientShapeRecord
        {
            runtimeId = snapshot.runtimeId,
            usePrimary = snapshot.usePrimary,
            active = snapshot.active,
            shapeType = snapshot.shapeType,
            profile = snapshot.profile,
            localPosition = snapshot.localPosition,
            localRotation = snapshot.localRotation,
            localScale = snapshot.localScale
        };
    }

    /// <summary>
    /// Rebuilds an undo-state layout from loaded data. Null records are skipped, the next id is
    /// raised to at least 1, and the placement count is raised to at least 0.
    /// </summary>
    private ShapeLayoutUndoState ConvertAmbientDataToLayoutState(AmbientLayoutPersistenceData data)
    {
        if (data == null || data.shapes == null || data.shapes.Count <= 0)
        {
            return null;
        }

        ShapeLayoutUndoState state = new ShapeLayoutUndoState
        {
            currentRuntimeId = data.currentRuntimeId,
            nextRuntimeShapeId = Mathf.Max(1, data.nextRuntimeShapeId),
            multiShapePlacementCount = Mathf.Max(0, data.multiShapePlacementCount),
            currentShapeType = data.currentShapeType
        };

        for (int i = 0; i < data.shapes.Count; i++)
        {
            AmbientShapeRecord record = data.shapes[i];
            if (record == null)
            {
                continue;
            }

            state.shapes.Add(new ShapeInstanceSnapshot
            {
                runtimeId = record.runtimeId,
                usePrimary = record.usePrimary,
                active = record.active,
                shapeType = record.shapeType,
                profile = CloneShapeDialProfile(record.profile),
                localPosition = record.localPosition,
                localRotation = record.localRotation,
                localScale = record.localScale
            });
        }

        // The id lists may be missing in older or hand-edited JSON, so they are null-checked. They
        // are copied without filtering because capture already kept only valid ids.
        if (data.selectedRuntimeIds != null)
        {
            for (int i = 0; i < data.selectedRuntimeIds.Count; i++)
            {
                state.selectedRuntimeIds.Add(data.selectedRuntimeIds[i]);
            }
        }

        if (data.soloRuntimeIds != null)
        {
            for (int i = 0; i < data.soloRuntimeIds.Count; i++)
            {
                state.soloRuntimeIds.Add(data.soloRuntimeIds[i]);
            }
        }

        return state;
    }

    private string GetFavoritePresetsPath()
    {
        return Path.Combine(Application.persistentDataPath, FavoritePresetsFileName);
    }

    /// <summary>
    /// Uses the favorites file's parent directory, falling back to persistentDataPath when that is
    /// blank. It creates the directory before returning, so callers can write into it right away.
    /// </summary>
    public string GetFavoritePresetsDirectory()
    {
        string directory = Path.GetDirectoryName(GetFavoritePresetsPath());
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Application.persistentDataPath;
        }

        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        return directory;
    }

    /// <summary>
    /// Returns one summary per non-null stored preset, in stored order. Null strings become empty
    /// strings. A preset without a shape record reports Tesseract as its shape type, and missing
    /// clips or layouts report counts of 0.
    /// </summary>
    public FavoritePresetSummary[] GetFavoritePresetSummaries()
    {
        FavoritePresetPersistenceData data = LoadFavoritePresetData();
        if (data.presets == null || data.presets.Count == 0)
        {
            return Array.Empty<FavoritePresetSummary>();
        }

        var summaries = new List<FavoritePresetSummary>(data.presets.Count);
        for (int i = 0; i < data.presets.Count; i++)
        {
            FavoritePresetRecord preset = data.presets[i];
            if (preset == null)
            {
                continue;
            }

            summaries.Add(new FavoritePresetSummary
            {
                favoriteId = preset.favoriteId ?? string.Empty,
                displayName = preset.displayName ?? string.Empty,
                presetName = preset.presetName ?? string.Empty,
                groupName = preset.groupName ?? string.Empty,
                subgroupName = preset.subgroupName ?? string.Empty,
                folderPath = BuildFavoriteFolderPath(preset),
                createdAtUtc = preset.createdAtUtc ?? string.Empty,
                kind = preset.kind,
                shapeType = preset.shape != null ? preset.shape.shapeType : Shape4D.Shape4DType.Tesseract,
                trackCount = preset.automationClip != null && preset.automationClip.tracks != null ? preset.automationClip.tracks.Count : 0,
                environmentShapeCount = preset.environmentLayout != null && preset.environmentLayout.shapes != null ? preset.environmentLayout.shapes.Count : 0,
                isFavoriteFolder = preset.isFavoriteFolder
            });
        }

        return summaries.ToArray();
    }

    public int GetFavoriteShapeCount()
    {
        return CountFavoritePresets(FavoritePresetKind.Shape);
    }

    public int GetFavoriteAutomationCount()
    {
        return CountFavoritePresets(FavoritePresetKind.Automation);
    }

    public int GetFavoriteEnvironmentCount()
    {
        return CountFavoritePresets(FavoritePresetKind.Environment);
    }

    /// <summary>
    /// Builds a multi-line status text: counts per kind, then folder lists for automation and
    /// environment presets, then up to four recent entries. Returns a fixed hint when no shape,
    /// automation or environment preset exists.
    /// </summary>
    public string GetFavoritePresetStatusText()
    {
        FavoritePresetPersistenceData data = LoadFavoritePresetData();
        int shapeCount = 0;
        int automationCount = 0;
        int environmentCount = 0;
        // The sets sort folder paths ignoring case, so "Default" and "default" are listed once,
        // using the spelling added first.
        var automationGroups = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var environmentGroups = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        if (data.presets != null)
        {
            for (int i = 0; i < data.presets.Count; i++)
            {
                FavoritePresetRecord preset = data.presets[i];
                if (preset == null)
                {
                    continue;
                }

                if (preset.kind == FavoritePresetKind.Shape)
                {
                    shapeCount++;
                }
                else if (preset.kind == FavoritePresetKind.Automation)
                {
                    automationCount++;
                    automationGroups.Add(BuildFavoriteFolderPath(preset));
                }
                else if (preset.kind == FavoritePresetKind.Environment)
                {
                    environmentCount++;
                    environmentGroups.Add(BuildFavoriteFolderPath(preset));
                }
            }
        }

        if (shapeCount == 0 && automationCount == 0 && environmentCount == 0)
        {
            return "No favorites saved yet. Save the selected shape, selected object's automation clip, or the current environment.";
        }

        var text = new StringBuilder();
        text.Append($"Favorites: {shapeCount} shape preset{(shapeCount == 1 ? string.Empty : "s")}, {automationCount} automation preset{(automationCount == 1 ? string.Empty : "s")}, {environmentCount} environment preset{(environmentCount == 1 ? string.Empty : "s")}.");

        if (automationGroups.Count > 0)
        {
            text.AppendLine();
            text.Append("Automation folders: ");
            int rendered = 0;
            foreach (string group in automationGroups)
            {
                if (rendered > 0)
                {
                    text.Append(" | ");
                }

                text.Append(group);
                rendered++;
            }
        }

        if (environmentGroups.Count > 0)
        {
            text.AppendLine();
            text.Append("Environment folders: ");
            int rendered = 0;
            foreach (string group in environmentGroups)
            {
                if (rendered > 0)
                {
                    text.Append(" | ");
                }

                text.Append(group);
                rendered++;
            }
        }

        if (data.presets != null && data.presets.Count > 0)
        {
            text.AppendLine();
            text.Append("Recent: ");
            int rendered = 0;
            // Walks backward from the end of the list. Saves append to the list, so this shows the
            // newest first. Null entries are skipped and do not count toward the limit of 4.
            for (int i = data.presets.Count - 1; i >= 0 && rendered < 4; i--)
            {
                FavoritePresetRecord preset = data.presets[i];
                if (preset == null)
                {
                    continue;
                }

                if (rendered > 0)
                {
                    text.Append(" | ");
                }

                string prefix = preset.kind switch
                {
                    FavoritePresetKind.Shape => "Shape: ",
                    FavoritePresetKind.Automation => "Auto: ",
                    FavoritePresetKind.Environment => "Env: ",
                    _ => "Preset: "
                };
                text.Append(prefix);
                // Shape presets show only their name; other kinds show folder path plus name, for
                // example "Env: Environments/Default/Room".
                text.Append(preset.kind == FavoritePresetKind.Shape
                    ? preset.displayName
                    : BuildFavoriteFolderPath(preset) + "/" + preset.displayName);
                rendered++;
            }
        }

        return text.ToString();
    }

    public bool TrySaveSelectedShapeFavorite(out string message)
    {
        return TrySaveSelectedShapeFavorite(string.Empty, out message);
    }

    /// <summary>
    /// Captures the current shape and appends it to the favorites store as a new shape preset. It
    /// fails with a message when nothing is selected or the capture returns null.
    /// </summary>
    public bool TrySaveSelectedShapeFavorite(string presetName, out string message)
    {
        GameObject shape = GetCurrentShape();
        if (shape == null || !TryGetShapeType(shape, out Shape4D.Shape4DType shapeType))
        {
            message = "Select a shape before saving a favorite.";
            return false;
        }

        // The shape counts as primary only when it is the primaryRotatable's own GameObject, and
        // this flag goes into the snapshot.
        bool isPrimary = primaryRotatable != null && shape == primaryRotatable.gameObject;
        AmbientShapeRecord record = ConvertShapeSnapshotToAmbientRecord(CaptureShapeSnapshot(shape, shapeType, isPrimary));
        if (record == null)
        {
            message = "Selected shape could not be captured.";
            return false;
        }

        FavoritePresetPersistenceData data = LoadFavoritePresetData();
        string resolvedName = SanitizeFavoritePresetName(presetName);
        if (string.IsNullOrWhiteSpace(resolvedName))
        {
            // A blank or whitespace name, after sanitizing, is replaced with a generated name
            // based on the shape type and the existing store.
            resolvedName = BuildShapeFavoriteName(shapeType, data);
        }

        data.presets.Add(new FavoritePresetRecord
        {
            favoriteId = Guid.NewGuid().ToString("N"),
            displayName = resolvedName,
            presetName = resolvedName,
            groupName = "Shapes",
            subgroupName = DefaultAutomationSubgroup,
            createdAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            kind = FavoritePresetKind.Shape,
            shape = CloneAmbientShapeRecord(record),
            automationClip = null
        });

        // The store is trimmed before the save. Success is announced only after the whole store is
        // written; on failure, the save's own message is returned.
        TrimFavoritePresets(data);
        if (!TrySaveFavoritePresetData(data, out message))
        {
            return false;
        }

        message = $"Saved shape favorite: {resolvedName}.";
        GameEventBus.PublishMessage(message);
        return true;
    }

    /// <summary>
    /// Restores a shape favorite found by its sanitized name. A blank name or no match fails with a
    /// message and leaves the store as it was.
    /// </summary>
    public bool TryRestoreShapeFavoriteByName(string presetName, out string message)
    {
        string normalized = SanitizeFavoritePresetName(presetName);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            message = "Enter a shape preset name before restoring a named preset.";
            return false;
        }

        FavoritePresetPersistenceData data = LoadFavoritePresetData();
        if (!TryFindShapeFavoriteByName(data, normalized, out FavoritePresetRecord existing))
        {
            message = "Shape preset not found: " + normalized + ".";
            return false;
        }

        if (!TryRestoreShapeFavoriteRecord(existing, out message))
        {
            return false;
        }

        // The store is written back after a successful restore, but a failed write is ignored and
        // does not change the true result.
        TrySaveFavoritePresetData(data, out string ignored);
        GameEventBus.PublishMessage(message);
        return true;
    }

    public bool TryRestoreNextShapeFavorite(out string message)
    {
        FavoritePresetPersistenceData data = LoadFavoritePresetData();
        // The cursor field is passed by ref so the selection can move it inside the loaded store.
        // The later save is what keeps that position, so the next call continues from there.
        if (!TrySelectNextFavorite(data, FavoritePresetKind.Shape, ref data.lastShapeFavoriteCursor, out FavoritePresetRecord existing))
        {
            message = "No shape favorites saved yet.";
            return false;
        }

        if (!TryRestoreShapeFavoriteRecord(existing, out message))
        {
            return false;
        }

        TrySaveFavoritePresetData(data, out string ignored);
        GameEventBus.PublishMessage(message);
        return true;
    }

    /// <summary>
    /// Saves the current layout as an environment favorite and also rewrites the ambient layout
    /// file. It fails when the capture holds no shapes.
    /// </summary>
    public bool TrySaveCurrentEnvironmentPreset(string presetName, out string message)
    {
        AmbientLayoutPersistenceData data = CaptureAmbientLayoutPersistenceData();
        if (data == null || data.shapes == null || data.shapes.Count == 0)
        {
            message = "Add at least one shape before saving an environment preset.";
            return false;
        }

        // The stored copy is always marked with ambient mode on and carries the current pinned
        // limit (at least 1), whatever the live ambient state is.
        data.ambientModeEnabled = true;
        data.maxPinnedShapes = Mathf.Max(1, maxAmbientPinnedShapes);

        FavoritePresetPersistenceData store = LoadFavoritePresetData();
        string resolvedName = SanitizeFavoritePresetName(presetName);
        if (string.IsNullOrWhiteSpace(resolvedName))
        {
            resolvedName = BuildEnvironmentFavoriteName(store);
        }

        FavoritePresetRecord record = new FavoritePresetRecord
        {
            favoriteId = Guid.NewGuid().ToString("N"),
            displayName = resolvedName,
            presetName = resolvedName,
            groupName = "Environments",
            subgroupName = DefaultAutomationSubgroup,
            createdAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            kind = FavoritePresetKind.Environment,
            isFavoriteFolder = false,
            shape = null,
            environmentLayout = CloneAmbientLayoutPersistenceData(data),
            automationClip = null
        };
        store.presets.Add(record);

        TrimFavoritePresets(store);
        if (!TrySaveFavoritePresetData(store, out message))
        {
            return false;
        }

        // This saves the ambient file whether or not ambient mode is currently on, and its result
        // is ignored; the preset is already stored at this point.
        SaveAmbientLayout();
        message = $"Saved environment preset: {BuildFavoriteFolderPath(record)}/{record.displayName} ({data.shapes.Count} object{(data.shapes.Count == 1 ? string.Empty : "s")}).";
        GameEventBus.PublishMessage(message);
        return true;
    }

    /// <summary>
    /// Steps through the environment favorites using the saved environment cursor, restores the
    /// chosen one, then writes the store back so the cursor move is kept.
    /// </summary>
    public bool TryRestoreNextEnvironmentPreset(out string message)
    {
        FavoritePresetPersistenceData data = LoadFavoritePresetData();
        if (!TrySelectNextFavorite(data, FavoritePresetKind.Environment, ref data.lastEnvironmentFavoriteCursor, out FavoritePresetRecord existing))
        {
            message = "No environment presets saved yet.";
            return false;
        }

        if (!TryRestoreEnvironmentFavoriteRecord(existing, out message))
        {
            return false;
        }

        TrySaveFavoritePresetData(data, out string ignored);
        GameEventBus.PublishMessage(message);
        return true;
    }

    /// <summary>
    /// Restores an environment favorite found by its sanitized name. Unlike the shape-by-name path,
    /// this neither writes the store back nor publishes the message; it only returns the restore's
    /// result and message.
    /// </summary>
    public bool TryRestoreEnvironmentPresetByName(string presetName, out string message)
    {
        string normalized = SanitizeFavoritePresetName(presetName);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            message = "Enter an environment preset name before restoring a named preset.";
            return false;
        }

        FavoritePresetPersistenceData data = LoadFavoritePresetData();
        if (!TryFindEnvironmentFavoriteByName(data, normalized, out FavoritePresetRecord existing))
        {
            message = "Environment preset not found: " + normalized + ".";
            return false;
        }

        return TryRestoreEnvironmentFavoriteRecord(existing, out message);
    }
}
