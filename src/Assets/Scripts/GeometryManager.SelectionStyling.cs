/*
 * Applies styling presets and per-channel color edits to every selected shape, and reads styling
 * values back from the selected shape's dial profile. The toggling presets make two passes with
 * IterateSelectedShapes. The first pass only inspects profiles to decide whether to enable or
 * disable; the second writes profile fields and refreshes each shape. After the edits, most
 * presets resync the global dial fields from the selected profile, sync shape physics and publish
 * a status message through GameEventBus. The face ramp and face palette editors keep a count and
 * an active index in the profile. They call EnsureFaceRampDefaults or EnsureFacePaletteDefaults
 * before reading them, and clamp the results into range.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Toggles the smooth shell surface. If every selected shape already has it, it is turned off
    /// for all of them. Otherwise it is turned on, but only for shape types that
    /// SupportsSmoothShellPreset accepts.
    /// </summary>
    public void ApplySmoothShellPreset()
    {
        bool applied = false;
        bool allSelectedAlreadyShell = true;
        int selectedCount = 0;

        // This first pass changes nothing. It counts the selection and ANDs the shell flags, so
        // one unshelled shape makes the flag false.
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            selectedCount++;
            allSelectedAlreadyShell &= profile.smoothShellSurfaceEnabled;
        });

        // Example: with three selected shapes and two of them shelled, the flag is false, so the
        // shell is enabled. With all three shelled, it is disabled. With nothing selected the
        // result is true, but the second pass then runs no iterations, so applied stays false and
        // the method returns early.
        bool enableShellSurface = selectedCount == 0 || !allSelectedAlreadyShell;

        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            PreserveRuntimeScaleInProfile(shapeRoot, profile);
            bool supportsContinuitySurface = SupportsContinuousSurfacePreset(shapeType);
            bool supportsShellSurface = SupportsSmoothShellPreset(shapeType);
            bool shouldApplyShellSurface = enableShellSurface && supportsShellSurface;

            // The continuous surface is always cleared here, so it and the shell never end up on
            // together from this preset.
            profile.smoothContinuousSurfaceEnabled = false;
            profile.smoothShellSurfaceEnabled = shouldApplyShellSurface;
            // Turning the shell on forces surface continuity to 1. Otherwise it is only capped at
            // StartupBraidedMeshContinuity, so turning the shell off never raises it.
            profile.duocylinderSurfaceContinuity = shouldApplyShellSurface
                ? 1f
                : Mathf.Min(profile.duocylinderSurfaceContinuity, StartupBraidedMeshContinuity);
            // Types that support a continuous surface keep their color continuity, clamped to
            // 0..1. Other types are reset to their per-shape default.
            profile.duocylinderColorContinuity =
                supportsContinuitySurface ? Mathf.Clamp01(profile.duocylinderColorContinuity) : ResolveDefaultColorContinuityForShape(shapeType);
            profile.verticesVisible = false;
            profile.edgesVisible = false;
            profile.facesVisible = true;
            // Grayscale is capped and value is floored. For example, a grayscale of 0.3 becomes
            // 0.04, while 0.01 is left unchanged.
            profile.faceGrayscale = Mathf.Min(profile.faceGrayscale, 0.04f);
            profile.faceValue = Mathf.Max(profile.faceValue, 1f);
            profile.faceAlpha = 1f;
            // Whether the refresh also rebuilds continuity geometry depends on the shape type.
            RefreshSelectedShapeContinuityPresentation(shapeRoot, shapeType, profile, SupportsContinuityGeometryRebuild(shapeType));
            applied = true;
        });

        if (!applied)
        {
            GameEventBus.PublishMessage("Select an object before applying Smooth Shell.");
            return;
        }

        // These run once after the loop. The global dial fields then show the selected profile's
        // new values, and physics picks up the changed surfaces.
        SyncGlobalDialFieldsFromProfile(GetSelectedShapeDialProfile());
        SyncShapePhysicsNow();
        // The enable message reports no count, because shapes of unsupported types were left
        // without a shell.
        GameEventBus.PublishMessage(enableShellSurface
            ? "Smooth shell enabled for supported rounded shapes."
            : $"Smooth shell disabled for {GetSelectionCount()} selected.");
    }

    /// <summary>
    /// Unlike the toggling presets, this one writes the same fixed color-cycle values on every
    /// call. It makes a single pass and needs no first inspection pass.
    /// </summary>
    public void ApplyOriginalPsychedelicFacePreset()
    {
        bool applied = false;
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            PreserveRuntimeScaleInProfile(shapeRoot, profile);
            profile.facesVisible = true;
            profile.psychedelicModeEnabled = true;
            profile.faceColorEffectMode = FaceColorEffectMode.Off;
            // Both smooth surface modes are cleared, so the shape goes back to its faceted faces.
            profile.smoothContinuousSurfaceEnabled = false;
            profile.smoothShellSurfaceEnabled = false;
            profile.duocylinderColorContinuity = 0.2f;
            profile.faceGrayscale = 0f;
            profile.faceValue = 1f;
            profile.faceAlpha = 0.72f;
            RefreshSelectedShapeContinuityPresentation(shapeRoot, shapeType, profile, SupportsContinuityGeometryRebuild(shapeType));
            applied = true;
        });

        if (!applied)
        {
            GameEventBus.PublishMessage("Select an object before applying original color-cycle faces.");
            return;
        }

        SyncGlobalDialFieldsFromProfile(GetSelectedShapeDialProfile());
        SyncShapePhysicsNow();
        GameEventBus.PublishMessage($"Original color-cycle faces restored for {GetSelectionCount()} selected.");
    }

    /// <summary>
    /// Toggles the pastel gradient. The check uses ResolveFaceColorEffectMode rather than the raw
    /// field, so a profile counts as pastel when the resolved mode is PastelGradient.
    /// </summary>
    public void ApplyPastelSmoothFacePreset()
    {
        bool applied = false;
        bool allSelectedAlreadyPastel = true;
        int selectedCount = 0;

        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            selectedCount++;
            allSelectedAlreadyPastel &= ResolveFaceColorEffectMode(profile) == FaceColorEffectMode.PastelGradient;
        });

        // As in the other toggles, a single non-pastel shape in the selection makes this enable
        // pastel for all of them.
        bool enablePastel = selectedCount == 0 || !allSelectedAlreadyPastel;

        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            PreserveRuntimeScaleInProfile(shapeRoot, profile);
            profile.facesVisible = true;
            profile.faceColorEffectMode = enablePastel ? FaceColorEffectMode.PastelGradient : FaceColorEffectMode.Off;
            // Enabling only raises floors, never lowers a value. For example, a face alpha of 0.5
            // becomes 0.82 (or 1 with a continuous surface), while 0.9 stays at 0.9.
            if (enablePastel)
            {
                profile.faceGrayscale = Mathf.Max(profile.faceGrayscale, 0.42f);
                profile.faceValue = Mathf.Max(profile.faceValue, 0.96f);
                profile.faceAlpha = Mathf.Max(profile.faceAlpha, profile.smoothContinuousSurfaceEnabled ? 1f : 0.82f);
            }
            else
            {
                profile.faceGrayscale = 0f;
                profile.faceValue = 1f;
                // Disabling keeps alpha at 1 for continuous surfaces. Otherwise alpha is squeezed
                // into 0.72..0.82, so 0.5 becomes 0.72 and 0.95 becomes 0.82.
                profile.faceAlpha = profile.smoothContinuousSurfaceEnabled
                    ? 1f
                    : Mathf.Min(Mathf.Max(profile.faceAlpha, 0.72f), 0.82f);
            }

            // False is passed here for any shape type, so this preset never asks for a continuity
            // geometry rebuild, unlike the other presets.
            RefreshSelectedShapeContinuityPresentation(shapeRoot, shapeType, profile, false);
            applied = true;
        });

        if (!applied)
        {
            GameEventBus.PublishMessage("Select an object before toggling pastel color.");
            return;
        }

        SyncGlobalDialFieldsFromProfile(GetSelectedShapeDialProfile());
        SyncShapePhysicsNow();
        GameEventBus.PublishMessage(enablePastel
            ? $"Pastel color enabled for {GetSelectionCount()} selected."
            : $"Pastel color disabled for {GetSelectionCount()} selected.");
    }

    /// <summary>
    /// Toggles the Spectral Filament surface texture. Membership is decided by surfaceTextureId,
    /// compared ignoring case.
    /// </summary>
    public void ApplySpectralFilamentPreset()
    {
        bool applied = false;
        bool allSelectedAlreadySpectral = true;
        int selectedCount = 0;

        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            selectedCount++;
            allSelectedAlreadySpectral &= string.Equals(profile.surfaceTextureId, SpectralFilamentSurfaceTextureId, System.StringComparison.OrdinalIgnoreCase);
        });

        bool enableSpectral = selectedCount == 0 || !allSelectedAlreadySpectral;

        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            PreserveRuntimeScaleInProfile(shapeRoot, profile);
            bool supportsContinuitySurface = SupportsContinuousSurfacePreset(shapeType);
            bool supportsShellSurface = SupportsSmoothShellPreset(shapeType);

            // Faces are shown and vertices hidden in both the enable and the disable branches.
            profile.facesVisible = true;
            profile.verticesVisible = false;
            if (enableSpectral)
            {
                profile.edgesVisible = false;
                profile.psychedelicModeEnabled = false;
                profile.edgePsychedelicModeEnabled = false;
                profile.faceColorEffectMode = FaceColorEffectMode.Off;
                profile.edgeColorEffectMode = EdgeColorEffectMode.Off;
                profile.edgeVisibilityMode = EdgeVisibilityMode.All;
                profile.surfaceTextureId = SpectralFilamentSurfaceTextureId;
                profile.faceHue = 0f;
                profile.faceGrayscale = 0f;
                profile.faceValue = 1f;
                // Clamping a constant that is already inside the range simply yields 0.58.
                profile.faceAlpha = Mathf.Clamp(0.58f, 0.05f, 1f);
                profile.edgeHue = 0.56f;
                profile.edgeGrayscale = 0f;
                profile.edgeValue = 1f;
                profile.edgeThicknessMultiplier = Mathf.Clamp(0.58f, 0.02f, 2.5f);
                // A speed at or below 0.05 is replaced by 0.45, then the result is clamped to
                // 0.25..4. For example, 0 becomes 0.45, 0.1 becomes 0.25 and 6 becomes 4.
                profile.colorCycleSpeedMultiplier = Mathf.Clamp(profile.colorCycleSpeedMultiplier <= 0.05f ? 0.45f : profile.colorCycleSpeedMultiplier, 0.25f, 4f);
                profile.duocylinderColorContinuity = supportsContinuitySurface ? 1f : ResolveDefaultColorContinuityForShape(shapeType);
                profile.duocylinderSurfaceContinuity = supportsContinuitySurface
                    ? 1f
                    : Mathf.Min(profile.duocylinderSurfaceContinuity, StartupBraidedMeshContinuity);
                // When a type supports the shell, the continuous flag is false, so the two flags
                // are never both set here.
                profile.smoothContinuousSurfaceEnabled = supportsContinuitySurface && !supportsShellSurface;
                profile.smoothShellSurfaceEnabled = supportsShellSurface;
            }
            else
            {
                // Disabling clears the texture id to an empty string and turns off both smooth
                // modes. RestoreNeutralFaceAppearance then resets the face look.
                profile.edgesVisible = false;
                profile.faceColorEffectMode = FaceColorEffectMode.Off;
                profile.edgeColorEffectMode = EdgeColorEffectMode.Off;
                profile.edgePsychedelicModeEnabled = false;
                profile.surfaceTextureId = string.Empty;
                profile.smoothContinuousSurfaceEnabled = false;
                profile.smoothShellSurfaceEnabled = false;
                RestoreNeutralFaceAppearance(profile);
            }

            RefreshSelectedShapeContinuityPresentation(shapeRoot, shapeType, profile, SupportsContinuityGeometryRebuild(shapeType));
            applied = true;
        });

        if (!applied)
        {
            GameEventBus.PublishMessage("Select an object before applying Spectral Filament.");
            return;
        }

        SyncGlobalDialFieldsFromProfile(GetSelectedShapeDialProfile());
        SyncShapePhysicsNow();
        GameEventBus.PublishMessage(enableSpectral
            ? $"Spectral Filament enabled for {GetSelectionCount()} selected."
            : $"Spectral Filament disabled for {GetSelectionCount()} selected.");
    }

    /// <summary>
    /// The choice comes from the selected shape's mode alone. If it is PrismaticWash, every
    /// selected shape is set to Off; otherwise every selected shape is set to PrismaticWash.
    /// </summary>
    public void TogglePrismaticPointColorPreset()
    {
        FaceColorEffectMode targetMode = GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.PrismaticWash
            ? FaceColorEffectMode.Off
            : FaceColorEffectMode.PrismaticWash;
        SetSelectionFaceColorEffectMode(targetMode);
    }

    /// <summary>
    /// Writes the hidden flag on each selected profile and refreshes that shape. Object state and
    /// input routing are then recomputed once after the loop, so they see the new visibility.
    /// </summary>
    public void SetSelectionHidden(bool hidden)
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.hidden = hidden;
            RefreshShapePresentation(shapeRoot, shapeType, profile);
        });

        NormalizeCurrentObjectState();
        UpdateInputRouting();
        GameEventBus.PublishMessage(hidden
            ? $"Hidden {GetSelectionCount()} selected."
            : $"Shown {GetSelectionCount()} selected.");
    }

    /// <summary>
    /// Mirrors SetSelectionHidden, but for the locked flag. The message reports the selection count
    /// even when nothing was selected.
    /// </summary>
    public void SetSelectionLocked(bool locked)
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.locked = locked;
            RefreshShapePresentation(shapeRoot, shapeType, profile);
        });

        NormalizeCurrentObjectState();
        UpdateInputRouting();
        GameEventBus.PublishMessage(locked
            ? $"Locked {GetSelectionCount()} selected."
            : $"Unlocked {GetSelectionCount()} selected.");
    }

    /// <summary>
    /// Solo acts as a toggle. If the selection is exactly the current solo set, solo is cleared;
    /// otherwise the solo set is replaced by the selection's ids.
    /// </summary>
    public void ToggleSoloIsolationForSelection()
    {
        // Pruning first keeps the id list built below in step with the shapes that are still
        // present.
        PruneSelectedShapeRoots();
        List<int> selectedIds = new List<int>();

        for (int i = 0; i < selectedShapeRoots.Count; i++)
        {
            int runtimeId = GetShapeRuntimeId(selectedShapeRoots[i]);
            // Runtime ids of zero or below are skipped, so those shapes can never be soloed.
            if (runtimeId > 0)
            {
                selectedIds.Add(runtimeId);
            }
        }

        // The sets match only if the counts are equal and every selected id is already soloed.
        // Example: solo {4,7} with selection {7,4} matches, so solo is cleared. With selection {4}
        // the counts differ, so solo becomes {4}.
        bool selectedMatchesCurrentSolo = selectedIds.Count > 0 && selectedIds.Count == soloShapeRuntimeIds.Count;
        if (selectedMatchesCurrentSolo)
        {
            for (int i = 0; i < selectedIds.Count; i++)
            {
                if (!soloShapeRuntimeIds.Contains(selectedIds[i]))
                {
                    selectedMatchesCurrentSolo = false;
                    break;
                }
            }
        }

        // The set is always cleared and refilled only when there is no match. An empty selection
        // therefore clears solo.
        soloShapeRuntimeIds.Clear();
        if (!selectedMatchesCurrentSolo)
        {
            for (int i = 0; i < selectedIds.Count; i++)
            {
                soloShapeRuntimeIds.Add(selectedIds[i]);
            }
        }

        // Solo changes how every loaded shape is shown, not just the selected ones, so labels and
        // visual channels are reapplied to all of them.
        ApplyLabelsForLoadedShapes();
        ApplyVisualChannelsToLoadedShapes();
        NormalizeCurrentObjectState();
        UpdateInputRouting();
        GameEventBus.PublishMessage(soloShapeRuntimeIds.Count > 0
            ? $"Solo isolated {selectedIds.Count} selected."
            : "Cleared solo isolation.");
    }

    public void SetSelectionVertexHue(float value)
    {
        // Hue wraps instead of clamping. For example, 1.25 becomes 0.25 and -0.1 becomes 0.9.
        float sanitized = Mathf.Repeat(value, 1f);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.vertexHue = sanitized;
            ApplyVertexColorToRoot(shapeRoot, profile);
        });
    }

    public void SetSelectionVertexGrayscale(float value)
    {
        float sanitized = Mathf.Clamp01(value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.vertexGrayscale = sanitized;
            ApplyVertexColorToRoot(shapeRoot, profile);
        });
    }

    public void SetSelectionVertexColor(Color color)
    {
        // The color is split into profile hue, grayscale and value channels. An alpha of 0.001 or
        // less is treated as fully opaque 1.
        ColorToProfileChannels(color, out float hue, out float grayscale, out float value);
        float alpha = Mathf.Clamp01(color.a <= 0.001f ? 1f : color.a);

        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.vertexHue = hue;
            profile.vertexGrayscale = grayscale;
            profile.vertexValue = value;
            profile.vertexAlpha = alpha;
            ApplyVertexColorToRoot(shapeRoot, profile);
        });
    }

    public void SetSelectionVertexOpacity(float value)
    {
        float sanitized = Mathf.Clamp01(value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.vertexAlpha = sanitized;
            ApplyVertexColorToRoot(shapeRoot, profile);
        });
        // The message is published even when nothing is selected, and it then reports the count.
        GameEventBus.PublishMessage($"Vertex opacity: {sanitized:0.00} ({GetSelectionCount()} selected).");
    }

    public void SetSelectionVertexTrailLifetime(float value)
    {
        float sanitized = SanitizeVertexTrailLifetime(value);
        bool applied = false;
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.vertexTrailLifetimeSeconds = sanitized;
            ApplyVertexColorToRoot(shapeRoot, profile);
            applied = true;
        });

        if (!applied)
        {
            GameEventBus.PublishMessage("Select an object before changing vertex trail lifetime.");
            return;
        }

        GameEventBus.PublishMessage($"Vertex trail lifetime: {sanitized:0.00}s ({GetSelectionCount()} selected).");
    }

    public void SetSelectionVertexEffectMode(VertexEffectMode mode)
    {
        VertexEffectMode sanitized = SanitizeVertexEffectMode(mode);
        bool applied = false;
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.vertexEffectMode = sanitized;
            // Any effect other than Off forces the vertices visible. Choosing Off leaves vertex
            // visibility as it was.
            if (sanitized != VertexEffectMode.Off)
            {
                profile.verticesVisible = true;
            }

            ApplyVertexColorToRoot(shapeRoot, profile);
            ApplyVisualChannels(shapeRoot);
            applied = true;
        });

        if (!applied)
        {
            GameEventBus.PublishMessage("Select an object before changing vertex effects.");
            return;
        }

        // The manager-wide vertex visibility is reread from the selected shape after the loop.
        verticesVisible = GetSelectedShapeVerticesVisible();
        GameEventBus.PublishMessage($"{DescribeVertexEffect(sanitized)} for {GetSelectionCount()} selected.");
    }

    public void CycleSelectionVertexEffectMode()
    {
        VertexEffectMode current = GetSelectedShapeVertexEffectMode();
        // Steps through the effects in a fixed order. ConstellationPins, and any mode not listed,
        // wraps back to Off.
        VertexEffectMode next = current switch
        {
            VertexEffectMode.Off => VertexEffectMode.Glow,
            VertexEffectMode.Glow => VertexEffectMode.Pulse,
            VertexEffectMode.Pulse => VertexEffectMode.Spark,
            VertexEffectMode.Spark => VertexEffectMode.Halo,
            VertexEffectMode.Halo => VertexEffectMode.Orbit,
            VertexEffectMode.Orbit => VertexEffectMode.BeaconBlink,
            VertexEffectMode.BeaconBlink => VertexEffectMode.Trail,
            VertexEffectMode.Trail => VertexEffectMode.CometParticles,
            VertexEffectMode.CometParticles => VertexEffectMode.Burst,
            VertexEffectMode.Burst => VertexEffectMode.ConstellationPins,
            _ => VertexEffectMode.Off
        };
        SetSelectionVertexEffectMode(next);
    }

    public void SetSelectionLabelHue(float value)
    {
        // Label hue wraps into 0..1 the same way as vertex hue, while label grayscale below is
        // clamped.
        float sanitized = Mathf.Repeat(value, 1f);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.labelHue = sanitized;
            ApplyLabelColorToRoot(shapeRoot, shapeType, profile);
        });
    }

    public void SetSelectionLabelGrayscale(float value)
    {
        float sanitized = Mathf.Clamp01(value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.labelGrayscale = sanitized;
            ApplyLabelColorToRoot(shapeRoot, shapeType, profile);
        });
    }

    /// <summary>
    /// The edge and face getters below wrap hues with Repeat and clamp grayscale and opacity with
    /// Clamp01, so callers get values in 0..1 even when the profile holds values outside that
    /// range.
    /// </summary>
    public float GetSelectedShapeEdgeHue()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return Mathf.Repeat(profile.edgeHue, 1f);
    }

    public float GetSelectedShapeEdgeGrayscale()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return Mathf.Clamp01(profile.edgeGrayscale);
    }

    public Color GetSelectedShapeEdgeColor()
    {
        return EvaluateEdgeColor(GetSelectedShapeDialProfile());
    }

    public Color GetSelectedShapeFaceColor()
    {
        return EvaluateFaceColor(GetSelectedShapeDialProfile());
    }

    public float GetSelectedShapeFaceOpacity()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return Mathf.Clamp01(profile.faceAlpha);
    }

    public float GetSelectedShapeFaceHue()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return Mathf.Repeat(profile.faceHue, 1f);
    }

    public float GetSelectedShapeFaceGrayscale()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return Mathf.Clamp01(profile.faceGrayscale);
    }

    public int GetSelectedFaceRampStopCount()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        // Ramp defaults are ensured before the count is read. The clamp to 1..250 matches the
        // limit enforced in AddSelectionFaceRampStop.
        EnsureFaceRampDefaults(profile);
        return Mathf.Clamp(profile.faceRampStopCount, 1, 250);
    }

    public int GetSelectedFaceRampActiveStopIndex()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        EnsureFaceRampDefaults(profile);
        // Max(0, …) keeps the upper bound from going negative if the count is zero, so the index
        // never drops below 0.
        return Mathf.Clamp(profile.faceRampActiveStopIndex, 0, Mathf.Max(0, profile.faceRampStopCount - 1));
    }

    public float GetSelectedFaceRampActiveStopHue()
    {
        Color.RGBToHSV(GetSelectedFaceRampActiveStopColor(), out float hue, out _, out _);
        return Mathf.Repeat(hue, 1f);
    }

    public float GetSelectedFaceRampActiveStopGrayscale()
    {
        Color.RGBToHSV(GetSelectedFaceRampActiveStopColor(), out _, out float saturation, out _);
        // Grayscale is stored as 1 minus HSV saturation. For example, a saturation of 0.3 reads as
        // grayscale 0.7.
        return Mathf.Clamp01(1f - saturation);
    }

    public Color GetSelectedFaceRampActiveStopColor()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        EnsureFaceRampDefaults(profile);
        return GetFaceRampColor(profile, profile.faceRampActiveStopIndex);
    }

    public void CycleSelectionFaceRampActiveStop()
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            EnsureFaceRampDefaults(profile);
            // Advances the active stop with wrap-around. With 3 stops, index 2 goes to 0. Max(1,
            // …) avoids a modulo by zero.
            profile.faceRampActiveStopIndex = (profile.faceRampActiveStopIndex + 1) % Mathf.Max(1, profile.faceRampStopCount);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
        });
    }

    public void AddSelectionFaceRampStop()
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            EnsureFaceRampDefaults(profile);
            // A shape already at 250 stops is skipped; returning from the lambda leaves the other
            // selected shapes unaffected.
            if (profile.faceRampStopCount >= 250)
            {
                return;
            }

            // The new stop is appended at the end, colored halfway between the active stop and the
            // stop after it, with wrap-around. Example: with 3 stops and active stop 2, it blends
            // stops 2 and 0 into new stop 3.
            int nextIndex = profile.faceRampStopCount;
            Color source = GetFaceRampColor(profile, Mathf.Clamp(profile.faceRampActiveStopIndex, 0, profile.faceRampStopCount - 1));
            Color neighbor = GetFaceRampColor(profile, (profile.faceRampActiveStopIndex + 1) % profile.faceRampStopCount);
            SetFaceRampColor(profile, nextIndex, Color.Lerp(source, neighbor, 0.5f));
            // The new stop becomes active, and the face switches to ColorRamp mode so the edit is
            // visible at once.
            profile.faceRampStopCount++;
            profile.faceRampActiveStopIndex = nextIndex;
            profile.faceColorEffectMode = FaceColorEffectMode.ColorRamp;
            profile.facesVisible = true;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
            ApplyPsychedelicModeToRoot(shapeRoot);
        });
    }

    public void RemoveSelectionFaceRampStop()
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            EnsureFaceRampDefaults(profile);
            // At least one stop is always kept.
            if (profile.faceRampStopCount <= 1)
            {
                return;
            }

            int removeIndex = Mathf.Clamp(profile.faceRampActiveStopIndex, 0, profile.faceRampStopCount - 1);
            // The color entry is removed only when the list actually holds that index. The count
            // below is decremented either way.
            if (profile.faceRampColors != null && removeIndex < profile.faceRampColors.Count)
            {
                profile.faceRampColors.RemoveAt(removeIndex);
            }

            profile.faceRampStopCount = Mathf.Max(1, profile.faceRampStopCount - 1);
            // The active index is pulled back into range. Example: removing active stop 2 from 3
            // stops leaves 2 stops with active index 1.
            profile.faceRampActiveStopIndex = Mathf.Clamp(profile.faceRampActiveStopIndex, 0, profile.faceRampStopCount - 1);
            // Defaults are ensured again because the count and the color list have just changed.
            EnsureFaceRampDefaults(profile);
            profile.faceColorEffectMode = FaceColorEffectMode.ColorRamp;
            profile.facesVisible = true;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
            ApplyPsychedelicModeToRoot(shapeRoot);
        });
    }

    public void SetSelectionFaceRampStopHue(float value)
    {
        float hue = Mathf.Repeat(value, 1f);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            EnsureFaceRampDefaults(profile);
            Color source = GetFaceRampColor(profile, profile.faceRampActiveStopIndex);
            Color.RGBToHSV(source, out _, out float saturation, out float brightness);
            // Only the hue is replaced; saturation and brightness come from the current stop.
            // Alpha is carried over, clamped to 0.05..1.
            Color next = Color.HSVToRGB(hue, Mathf.Clamp01(saturation), Mathf.Clamp01(brightness));
            next.a = Mathf.Clamp(source.a, 0.05f, 1f);
            SetFaceRampColor(profile, profile.faceRampActiveStopIndex, next);
            profile.faceColorEffectMode = FaceColorEffectMode.ColorRamp;
            profile.facesVisible = true;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
            ApplyPsychedelicModeToRoot(shapeRoot);
        });
    }

    public void SetSelectionFaceRampStopGrayscale(float value)
    {
        float grayscale = Mathf.Clamp01(value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            EnsureFaceRampDefaults(profile);
            Color source = GetFaceRampColor(profile, profile.faceRampActiveStopIndex);
            Color.RGBToHSV(source, out float hue, out _, out float brightness);
            // The new saturation is 1 minus grayscale, so a grayscale of 1 produces a fully
            // desaturated stop with the same hue and brightness.
            Color next = Color.HSVToRGB(Mathf.Repeat(hue, 1f), Mathf.Clamp01(1f - grayscale), Mathf.Clamp01(brightness));
            next.a = Mathf.Clamp(source.a, 0.05f, 1f);
            SetFaceRampColor(profile, profile.faceRampActiveStopIndex, next);
            profile.faceColorEffectMode = FaceColorEffectMode.ColorRamp;
            profile.facesVisible = true;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
            ApplyPsychedelicModeToRoot(shapeRoot);
        });
    }

    public void SetSelectionFaceRampStopColor(Color color)
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            EnsureFaceRampDefaults(profile);
            // Unlike the hue and grayscale setters, the color is stored as given, with no alpha
            // clamp in this method.
            SetFaceRampColor(profile, profile.faceRampActiveStopIndex, color);
            profile.faceColorEffectMode = FaceColorEffectMode.ColorRamp;
            profile.facesVisible = true;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
            ApplyPsychedelicModeToRoot(shapeRoot);
        });
    }

    public int GetSelectedFacePaletteFaceCount()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        // The palette getters first resolve how many faces the current shape can edit. They ensure
        // palette defaults for that count before clamping the count to 1..250 or the index to
        // 0..count-1.
        int target = ResolveEditableFacePaletteCount(GetCurrentShape(), GetSelectedShapeType(), profile);
        EnsureFacePaletteDefaults(profile, target);
        return Mathf.Clamp(profile.facePaletteColorCount, 1, 250);
    }

    public int GetSelectedFacePaletteActiveFaceIndex()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        int target = ResolveEditableFacePaletteCount(GetCurrentShape(), GetSelectedShapeType(), profile);
        EnsureFacePaletteDefaults(profile, target);
        return Mathf.Clamp(profile.facePaletteActiveFaceIndex, 0, Mathf.Max(0, profile.facePaletteColorCount - 1));
    }

    public Color GetSelectedFacePaletteActiveFaceColor()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        int target = ResolveEditableFacePaletteCount(GetCurrentShape(), GetSelectedShapeType(), profile);
        EnsureFacePaletteDefaults(profile, target);
        return GetFacePaletteColor(profile, profile.facePaletteActiveFaceIndex);
    }

    public float GetSelectedFacePaletteActiveFaceHue()
    {
        // Hue is derived from the active face color by RGB-to-HSV conversion and wrapped into
        // 0..1.
        Color.RGBToHSV(GetSelectedFacePaletteActiveFaceColor(), out float hue, out _, out _);
        return Mathf.Repeat(hue, 1f);
    }
}
