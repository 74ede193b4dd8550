/*
 * Selection-scoped appearance controls for the shape manager. Getters read the selected shape's
 * dial profile and clamp or wrap its raw values before returning them. Setters pass a callback to
 * IterateSelectedShapes that edits each selected shape's profile and pushes the change to its
 * scene objects. They then copy the selected shape's resulting state back into the manager-wide
 * fields and publish a status message. Ambient pinning also enforces a global cap on pinned shapes
 * and triggers a layout autosave. The smooth-surface preset makes two passes over the selection,
 * first deciding whether to switch the surface on or off and then applying that choice.
 */
using System;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    public bool GetSelectedShapeLabelsVisible()
    {
        return GetSelectedShapeDialProfile().labelsVisible;
    }

    public bool GetSelectedShapePsychedelicMode()
    {
        return GetSelectedShapeDialProfile().psychedelicModeEnabled;
    }

    public bool GetSelectedShapeEdgePsychedelicMode()
    {
        return GetSelectedShapeEdgeColorEffectMode() != EdgeColorEffectMode.Off;
    }

    public EdgeColorEffectMode GetSelectedShapeEdgeColorEffectMode()
    {
        return ResolveEdgeColorEffectMode(GetSelectedShapeDialProfile());
    }

    public FaceColorEffectMode GetSelectedShapeFaceColorEffectMode()
    {
        return ResolveFaceColorEffectMode(GetSelectedShapeDialProfile());
    }

    public string GetSelectedShapeFaceColorEffectLabel()
    {
        return DescribeFaceColorEffect(GetSelectedShapeFaceColorEffectMode());
    }

    public string GetSelectedShapeEdgeColorEffectLabel()
    {
        return DescribeEdgeColorEffect(GetSelectedShapeEdgeColorEffectMode());
    }

    /// <summary>
    /// Unlike the other getters here, this one tolerates a null profile and returns false. The
    /// comparison ignores case, so a stored texture id differing only in letter case still counts
    /// as the spectral filament preset.
    /// </summary>
    public bool GetSelectedShapeSpectralFilamentPreset()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return profile != null &&
               string.Equals(profile.surfaceTextureId, SpectralFilamentSurfaceTextureId, StringComparison.OrdinalIgnoreCase);
    }

    public bool GetSelectedShapeHidden()
    {
        return GetSelectedShapeDialProfile().hidden;
    }

    public bool GetSelectedShapeLocked()
    {
        return GetSelectedShapeDialProfile().locked;
    }

    /// <summary>
    /// Checks the cheap empty-set case first, so no shape lookup happens when no solo isolation is
    /// active.
    /// </summary>
    public bool GetSelectedShapeSoloed()
    {
        if (soloShapeRuntimeIds.Count <= 0)
        {
            return false;
        }

        GameObject shape = GetCurrentShape();
        int runtimeId = GetShapeRuntimeId(shape);
        // A runtime id of zero or below is treated as "no id", so a shape without one is never
        // reported as soloed, even when solo ids exist.
        return runtimeId > 0 && soloShapeRuntimeIds.Contains(runtimeId);
    }

    public bool GetSelectedShapeAmbientPinned()
    {
        return GetSelectedShapeDialProfile().ambientPinned;
    }

    public float GetSelectedShapeAmbientOpacity()
    {
        return Mathf.Clamp01(GetSelectedShapeDialProfile().ambientOpacity);
    }

    /// <summary>
    /// Counts the primary shape, when it is loaded, plus every non-null entry in shapeWrappers
    /// whose profile is pinned. Null wrapper slots are skipped rather than counted or treated as
    /// errors.
    /// </summary>
    public int GetAmbientPinnedShapeCount()
    {
        int count = 0;
        if (IsPrimaryShapeLoaded() && IsShapeAmbientPinned(primaryRotatable.gameObject))
        {
            count++;
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            GameObject wrapper = shapeWrappers[i];
            if (wrapper == null)
            {
                continue;
            }

            if (IsShapeAmbientPinned(wrapper))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Normalises any child or root object to its selection root first. If the root or its shape
    /// type cannot be resolved, the shape counts as not pinned.
    /// </summary>
    public bool IsShapeAmbientPinned(GameObject shapeRoot)
    {
        GameObject root = ResolveShapeSelectionRoot(shapeRoot != null ? shapeRoot.transform : null);
        if (root == null ||
            !TryGetShapeType(root, out Shape4D.Shape4DType shapeType))
        {
            return false;
        }

        // The null third argument is passed through unchanged; the result is read as a profile
        // without a null check.
        ShapeDialProfile profile = ResolveShapeDialProfile(root, shapeType, null);
        return profile.ambientPinned;
    }

    public bool IsTransformPartOfAmbientPinnedShape(Transform target)
    {
        GameObject root = ResolveShapeSelectionRoot(target);
        return root != null && IsShapeAmbientPinned(root);
    }

    public void SetSelectionAmbientPinned(bool pinned, bool publishStatusMessage = true)
    {
        // Prunes stale selection roots first, so the capacity check below only counts shapes that
        // still exist.
        PruneSelectedShapeRoots();

        // The configured limit is floored at 1, so a zero or negative maxAmbientPinnedShapes still
        // allows one pinned shape.
        int effectiveLimit = Mathf.Max(1, maxAmbientPinnedShapes);
        int pinnedCount = GetAmbientPinnedShapeCount();
        int selectedAlreadyPinnedCount = 0;
        for (int i = 0; i < selectedShapeRoots.Count; i++)
        {
            if (IsShapeAmbientPinned(selectedShapeRoots[i]))
            {
                selectedAlreadyPinnedCount++;
            }
        }

        if (pinned)
        {
            // Selected shapes that are already pinned are excluded from the occupied count,
            // because re-pinning them uses no new slot. Example: limit 4, 3 pinned, 1 of them
            // selected, 2 selected in total: capacity = 4 - (3 - 1) = 2, which is not below 2, so
            // the pin proceeds. With 3 unpinned shapes selected, capacity = 4 - 3 = 1 < 3, so it
            // is refused.
            int remainingCapacity = effectiveLimit - Mathf.Max(0, pinnedCount - selectedAlreadyPinnedCount);
            if (remainingCapacity < selectedShapeRoots.Count)
            {
                // This refusal message is published even when publishStatusMessage is false, and
                // nothing in the selection is changed.
                GameEventBus.PublishMessage($"Ambient mode supports up to {effectiveLimit} pinned objects.");
                return;
            }
        }

        // Only the profile flag is written here; no presentation refresh is requested for pinning.
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.ambientPinned = pinned;
        });

        if (publishStatusMessage)
        {
            GameEventBus.PublishMessage(pinned
                ? $"Pinned {GetSelectionCount()} selected for ambient mode."
                : $"Unpinned {GetSelectionCount()} selected from ambient mode.");
        }

        // Runs whether pinning or unpinning, so the saved ambient layout follows each change that
        // passes the capacity check.
        TryAutoSaveAmbientLayout();
    }

    public void SetSelectionAmbientOpacity(float value)
    {
        // Clamps to 0..1 once, before the loop, so every selected shape receives the same value,
        // and that value is also the one shown in the message.
        float sanitized = Mathf.Clamp01(value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.ambientOpacity = sanitized;
            RefreshShapePresentation(shapeRoot, shapeType, profile);
        });

        GameEventBus.PublishMessage($"Ambient opacity: {sanitized:0.00} ({GetSelectionCount()} selected).");
    }

    public bool IsSoloIsolationActive()
    {
        return soloShapeRuntimeIds.Count > 0;
    }

    public float GetSelectedShapeVertexHue()
    {
        // Hue wraps rather than clamps: 1.25 reads as 0.25 and -0.1 reads as 0.9.
        return Mathf.Repeat(GetSelectedShapeDialProfile().vertexHue, 1f);
    }

    public float GetSelectedShapeVertexGrayscale()
    {
        return Mathf.Clamp01(GetSelectedShapeDialProfile().vertexGrayscale);
    }

    public Color GetSelectedShapeVertexColor()
    {
        return EvaluateVertexColor(GetSelectedShapeDialProfile());
    }

    public float GetSelectedShapeVertexOpacity()
    {
        return Mathf.Clamp01(GetSelectedShapeDialProfile().vertexAlpha);
    }

    public float GetSelectedShapeVertexTrailLifetime()
    {
        return SanitizeVertexTrailLifetime(GetSelectedShapeDialProfile().vertexTrailLifetimeSeconds);
    }

    public VertexEffectMode GetSelectedShapeVertexEffectMode()
    {
        return ResolveVertexEffectMode(GetSelectedShapeDialProfile());
    }

    public bool GetSelectedShapeVertexEffectUsesTrails()
    {
        return UsesVertexTrailRenderer(GetSelectedShapeVertexEffectMode());
    }

    public string GetSelectedShapeVertexEffectLabel()
    {
        return DescribeVertexEffect(GetSelectedShapeVertexEffectMode());
    }

    public float GetSelectedShapeLabelHue()
    {
        return Mathf.Repeat(GetSelectedShapeDialProfile().labelHue, 1f);
    }

    public float GetSelectedShapeLabelGrayscale()
    {
        return Mathf.Clamp01(GetSelectedShapeDialProfile().labelGrayscale);
    }

    /// <summary>
    /// Each visibility setter below follows the same pattern: write the flag into each selected
    /// profile, reapply that shape's visual channels, then refresh the global field from the
    /// selected shape's profile. The global field therefore follows the selected shape rather than
    /// the requested value.
    /// </summary>
    public void SetSelectionVerticesVisible(bool visible)
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.verticesVisible = visible;
            ApplyVisualChannels(shapeRoot);
        });

        verticesVisible = GetSelectedShapeVerticesVisible();
        GameEventBus.PublishMessage(visible
            ? $"Vertices enabled for {GetSelectionCount()} selected."
            : $"Vertices disabled for {GetSelectionCount()} selected.");
    }

    public void SetSelectionEdgesVisible(bool visible)
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.edgesVisible = visible;
            ApplyVisualChannels(shapeRoot);
        });

        edgesVisible = GetSelectedShapeEdgesVisible();
        GameEventBus.PublishMessage(visible
            ? $"Edges enabled for {GetSelectionCount()} selected."
            : $"Edges disabled for {GetSelectionCount()} selected.");
    }

    public void SetSelectionEdgeVisibilityMode(EdgeVisibilityMode mode)
    {
        EdgeVisibilityMode sanitizedMode = SanitizeEdgeVisibilityMode(mode);
        // Set inside the callback so an empty selection can be detected afterwards; in that case a
        // prompt is shown and the globals are left alone.
        bool applied = false;
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.edgeVisibilityMode = sanitizedMode;
            // Picking an edge view also switches edges on, because a layer filter would have no
            // visible effect on hidden edges.
            profile.edgesVisible = true;
            ApplyVisualChannels(shapeRoot);
            applied = true;
        });

        if (!applied)
        {
            GameEventBus.PublishMessage("Select an object before changing edge view.");
            return;
        }

        edgesVisible = GetSelectedShapeEdgesVisible();
        edgeVisibilityMode = GetSelectedShapeEdgeVisibilityMode();
        GameEventBus.PublishMessage($"{DescribeEdgeVisibilityMode(sanitizedMode)} edges for {GetSelectionCount()} selected.");
    }

    public void CycleSelectionEdgeVisibilityMode()
    {
        EdgeVisibilityMode current = GetSelectedShapeEdgeVisibilityMode();
        // Cycles All, then FrontLayerOnly, then BackLayerOnly, then back to All. Any other current
        // value also jumps to All.
        EdgeVisibilityMode next = current == EdgeVisibilityMode.All
            ? EdgeVisibilityMode.FrontLayerOnly
            : current == EdgeVisibilityMode.FrontLayerOnly
                ? EdgeVisibilityMode.BackLayerOnly
                : EdgeVisibilityMode.All;
        SetSelectionEdgeVisibilityMode(next);
    }

    public void SetSelectionFacesVisible(bool visible)
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.facesVisible = visible;
            ApplyVisualChannels(shapeRoot);
        });

        facesVisible = GetSelectedShapeFacesVisible();
        GameEventBus.PublishMessage(visible
            ? $"Faces enabled for {GetSelectionCount()} selected."
            : $"Faces disabled for {GetSelectionCount()} selected.");
    }

    public void SetSelectionLabelsVisible(bool visible)
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.labelsVisible = visible;
            // Labels are rebuilt through the label path for the shape's context, not through
            // ApplyVisualChannels as the other channel toggles are.
            ApplyLabelsForShapeContext(shapeRoot, shapeType);
        });

        GameEventBus.PublishMessage(visible
            ? $"Labels enabled for {GetSelectionCount()} selected."
            : $"Labels disabled for {GetSelectionCount()} selected.");
    }

    public void SetSelectionPsychedelicMode(bool enabled)
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.psychedelicModeEnabled = enabled;
            // Visual channels are reapplied before the psychedelic state and cycle speed, so the
            // color-cycle pass works on the updated channel setup.
            ApplyVisualChannels(shapeRoot);
            ApplyPsychedelicModeToRoot(shapeRoot);
            ApplyColorCycleSpeedToRoot(shapeRoot, profile.colorCycleSpeedMultiplier);
        });

        psychedelicMode = GetSelectedShapePsychedelicMode();
        // Edge psychedelic state is recomputed too, because the global field derives from the
        // selected profile's edge effect mode and not only from the flag set above.
        edgePsychedelicMode = GetSelectedShapeEdgePsychedelicMode();
        GameEventBus.PublishMessage(enabled
            ? $"Color cycle enabled for {GetSelectionCount()} selected."
            : $"Color cycle disabled for {GetSelectionCount()} selected.");
    }

    public void ApplyEdgePsychedelicPreset()
    {
        ApplyEdgeColorEffectPreset(EdgeColorEffectMode.SolidStrobe);
    }

    public void ApplyRainbowEdgePsychedelicPreset()
    {
        ApplyEdgeColorEffectPreset(EdgeColorEffectMode.RainbowEdges);
    }

    public void SetSelectionEdgeColorEffectMode(EdgeColorEffectMode mode)
    {
        // The mode is sanitized once before the loop, so every selected shape stores the same
        // value and the message names it.
        EdgeColorEffectMode sanitizedMode = SanitizeEdgeColorEffectMode(mode);
        bool applied = false;
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.edgeColorEffectMode = sanitizedMode;
            // The legacy boolean is kept in step with the mode: it is true exactly when the mode
            // is not Off.
            profile.edgePsychedelicModeEnabled = sanitizedMode != EdgeColorEffectMode.Off;
            // A non-Off effect forces edges visible. Switching to Off does not hide edges again;
            // it only stops the effect.
            if (sanitizedMode != EdgeColorEffectMode.Off)
            {
                profile.edgesVisible = true;
            }

            // Per-edge vertex color modes need the edge render mode rebuilt before the channels
            // are reapplied; other modes keep the current edge mesh.
            if (UsesPerEdgeVertexColors(sanitizedMode))
            {
                ApplyEdgeRenderModeForRoot(shapeRoot, shapeType, profile);
            }

            ApplyVisualChannels(shapeRoot);
            ApplyPsychedelicModeToRoot(shapeRoot);
            ApplyColorCycleSpeedToRoot(shapeRoot, profile.colorCycleSpeedMultiplier);
            applied = true;
        });

        if (!applied)
        {
            GameEventBus.PublishMessage("Select an object before changing edge effects.");
            return;
        }

        edgesVisible = GetSelectedShapeEdgesVisible();
        psychedelicMode = GetSelectedShapePsychedelicMode();
        edgePsychedelicMode = GetSelectedShapeEdgePsychedelicMode();
        GameEventBus.PublishMessage($"{DescribeEdgeColorEffect(sanitizedMode)} for {GetSelectionCount()} selected.");
    }

    public void CycleSelectionEdgeColorEffectMode()
    {
        EdgeColorEffectMode current = GetSelectedShapeEdgeColorEffectMode();
        // Steps through the listed effects in order. SpectralFilament, and any value not listed,
        // wraps to Off, which makes the next call start again at SolidStrobe.
        EdgeColorEffectMode next = current switch
        {
            EdgeColorEffectMode.Off => EdgeColorEffectMode.SolidStrobe,
            EdgeColorEffectMode.SolidStrobe => EdgeColorEffectMode.PrismaticStrobe,
            EdgeColorEffectMode.PrismaticStrobe => EdgeColorEffectMode.RainbowEdges,
            EdgeColorEffectMode.RainbowEdges => EdgeColorEffectMode.Electric,
            EdgeColorEffectMode.Electric => EdgeColorEffectMode.Plasma,
            EdgeColorEffectMode.Plasma => EdgeColorEffectMode.Fire,
            EdgeColorEffectMode.Fire => EdgeColorEffectMode.FlowDashes,
            EdgeColorEffectMode.FlowDashes => EdgeColorEffectMode.NeonTube,
            EdgeColorEffectMode.NeonTube => EdgeColorEffectMode.EnergyBeam,
            EdgeColorEffectMode.EnergyBeam => EdgeColorEffectMode.LightningBranches,
            EdgeColorEffectMode.LightningBranches => EdgeColorEffectMode.CometTrails,
            EdgeColorEffectMode.CometTrails => EdgeColorEffectMode.DottedChase,
            EdgeColorEffectMode.DottedChase => EdgeColorEffectMode.CircuitPulse,
            EdgeColorEffectMode.CircuitPulse => EdgeColorEffectMode.BraidedRope,
            EdgeColorEffectMode.BraidedRope => EdgeColorEffectMode.GlassFiber,
            EdgeColorEffectMode.GlassFiber => EdgeColorEffectMode.EmberSparks,
            EdgeColorEffectMode.EmberSparks => EdgeColorEffectMode.SpectralFilament,
            _ => EdgeColorEffectMode.Off
        };
        SetSelectionEdgeColorEffectMode(next);
    }

    public void SetSelectionFaceColorEffectMode(FaceColorEffectMode mode)
    {
        bool applied = false;
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            // Each selected shape records its own previous mode before the new one is stored,
            // because the reset branch at the end depends on whether that shape had an effect
            // active.
            FaceColorEffectMode resolvedMode = SanitizeFaceColorEffectMode(mode);
            FaceColorEffectMode previousMode = ResolveFaceColorEffectMode(profile);
            profile.faceColorEffectMode = resolvedMode;
            // Each effect branch turns faces on and pushes grayscale, brightness (faceValue) and
            // opacity toward that effect's range. Min only lowers a value and Max only raises it,
            // so values already inside the range are kept. Example: faceAlpha 0.5 under
            // SolidStrobe becomes 0.82, while 0.95 stays 0.95.
            if (resolvedMode == FaceColorEffectMode.HueOrbit)
            {
                profile.facesVisible = true;
                profile.faceGrayscale = Mathf.Min(profile.faceGrayscale, MinVertexTrailLifetimeSeconds);
                profile.faceValue = Mathf.Max(profile.faceValue, 1f);
                profile.faceAlpha = Mathf.Max(profile.faceAlpha, SmoothSurfaceColorContinuity);
            }
            else if (resolvedMode == FaceColorEffectMode.SolidStrobe)
            {
                profile.facesVisible = true;
                // SolidStrobe is the only branch that overwrites grayscale and value outright
                // instead of bounding them.
                profile.faceGrayscale = 0f;
                profile.faceValue = 1f;
                profile.faceAlpha = Mathf.Max(profile.faceAlpha, 0.82f);
            }
            else if (resolvedMode == FaceColorEffectMode.PastelGradient)
            {
                profile.facesVisible = true;
                profile.faceGrayscale = Mathf.Max(profile.faceGrayscale, 0.42f);
                profile.faceValue = Mathf.Max(profile.faceValue, 0.96f);
                // The pastel opacity floor is 1 when the smooth continuous surface is on, and 0.82
                // otherwise.
                profile.faceAlpha = Mathf.Max(profile.faceAlpha, profile.smoothContinuousSurfaceEnabled ? 1f : 0.82f);
            }
            else if (resolvedMode == FaceColorEffectMode.PrismaticWash)
            {
                profile.facesVisible = true;
                profile.faceGrayscale = Mathf.Min(profile.faceGrayscale, 0.08f);
                profile.faceValue = Mathf.Max(profile.faceValue, 1f);
                profile.faceAlpha = Mathf.Max(profile.faceAlpha, 0.9f);
            }
            else if (resolvedMode == FaceColorEffectMode.ColorRamp)
            {
                profile.facesVisible = true;
                profile.faceGrayscale = Mathf.Min(profile.faceGrayscale, 0.08f);
                profile.faceValue = Mathf.Max(profile.faceValue, 0.96f);
                profile.faceAlpha = Mathf.Max(profile.faceAlpha, SmoothSurfaceColorContinuity);
                // The ramp effect also fills in missing ramp settings, so switching to it has
                // colors to show.
                EnsureFaceRampDefaults(profile);
            }
            else if (resolvedMode == FaceColorEffectMode.FacePalette)
            {
                profile.facesVisible = true;
                profile.faceGrayscale = Mathf.Min(profile.faceGrayscale, 0.08f);
                profile.faceValue = Mathf.Max(profile.faceValue, 0.96f);
                profile.faceAlpha = Mathf.Max(profile.faceAlpha, SmoothSurfaceColorContinuity);
                // The palette is filled to as many entries as the shape allows editing, using the
                // count resolved for this shape, its type and its profile.
                EnsureFacePaletteDefaults(profile, ResolveEditableFacePaletteCount(shapeRoot, shapeType, profile));
            }
            else if (resolvedMode == FaceColorEffectMode.Iridescent)
            {
                profile.facesVisible = true;
                profile.faceGrayscale = Mathf.Min(profile.faceGrayscale, 0.06f);
                profile.faceValue = Mathf.Max(profile.faceValue, 0.98f);
                profile.faceAlpha = Mathf.Max(profile.faceAlpha, 0.86f);
            }
            else if (resolvedMode == FaceColorEffectMode.ContourBands)
            {
                profile.facesVisible = true;
                profile.faceGrayscale = Mathf.Min(profile.faceGrayscale, 0.14f);
                profile.faceValue = Mathf.Max(profile.faceValue, 0.9f);
                profile.faceAlpha = Mathf.Max(profile.faceAlpha, 0.84f);
            }
            else if (IsAtmosphericFaceEffect(resolvedMode))
            {
                profile.facesVisible = true;
                profile.faceGrayscale = Mathf.Min(profile.faceGrayscale, 0.16f);
                profile.faceValue = Mathf.Max(profile.faceValue, 0.92f);
                profile.faceAlpha = Mathf.Max(
                    profile.faceAlpha,
                    resolvedMode == FaceColorEffectMode.GlassGel ? 0.62f : 0.82f);
            }
            else if (resolvedMode == FaceColorEffectMode.SpectralFilament)
            {
                profile.facesVisible = true;
                profile.faceGrayscale = Mathf.Min(profile.faceGrayscale, MinVertexTrailLifetimeSeconds);
                profile.faceValue = Mathf.Max(profile.faceValue, 1f);
                // A near-transparent alpha of 0.08 or less is first replaced by 0.58, then clamped
                // to 0.34..0.86. Examples: 0.05 becomes 0.58, 0.2 becomes 0.34, 0.95 becomes 0.86.
                profile.faceAlpha = Mathf.Clamp(profile.faceAlpha <= 0.08f ? 0.58f : profile.faceAlpha, 0.34f, 0.86f);
            }
            else if (previousMode != FaceColorEffectMode.Off)
            {
                profile.faceColorEffectMode = FaceColorEffectMode.Off;
                RestoreNeutralFaceAppearance(profile);
            }

            RefreshSelectedShapeContinuityPresentation(
                shapeRoot,
                shapeType,
                profile,
                rebuildMeshContinuity: false);
            applied = true;
        });

        if (!applied)
        {
            GameEventBus.PublishMessage("Select an object before changing face color effects.");
            return;
        }

        facesVisible = GetSelectedShapeFacesVisible();
        psychedelicMode = GetSelectedShapePsychedelicMode();
        // The message names the sanitized requested mode, even for a shape whose stored mode was
        // forced to Off by the reset branch.
        GameEventBus.PublishMessage($"{DescribeFaceColorEffect(SanitizeFaceColorEffectMode(mode))} for {GetSelectionCount()} selected.");
    }

    public void CycleSelectionFaceColorEffectMode()
    {
        FaceColorEffectMode current = GetSelectedShapeFaceColorEffectMode();
        // Steps through the listed face effects in order. SpectralFilament, and any value not
        // listed, wraps to Off.
        FaceColorEffectMode next = current switch
        {
            FaceColorEffectMode.Off => FaceColorEffectMode.HueOrbit,
            FaceColorEffectMode.HueOrbit => FaceColorEffectMode.SolidStrobe,
            FaceColorEffectMode.SolidStrobe => FaceColorEffectMode.PastelGradient,
            FaceColorEffectMode.PastelGradient => FaceColorEffectMode.PrismaticWash,
            FaceColorEffectMode.PrismaticWash => FaceColorEffectMode.ColorRamp,
            FaceColorEffectMode.ColorRamp => FaceColorEffectMode.FacePalette,
            FaceColorEffectMode.FacePalette => FaceColorEffectMode.Iridescent,
            FaceColorEffectMode.Iridescent => FaceColorEffectMode.ContourBands,
            FaceColorEffectMode.ContourBands => FaceColorEffectMode.HologramScanlines,
            FaceColorEffectMode.HologramScanlines => FaceColorEffectMode.Heatmap,
            FaceColorEffectMode.Heatmap => FaceColorEffectMode.LiquidMetal,
            FaceColorEffectMode.LiquidMetal => FaceColorEffectMode.GlassGel,
            FaceColorEffectMode.GlassGel => FaceColorEffectMode.MoireRipple,
            FaceColorEffectMode.MoireRipple => FaceColorEffectMode.StarfieldShimmer,
            FaceColorEffectMode.StarfieldShimmer => FaceColorEffectMode.CellularVoronoi,
            FaceColorEffectMode.CellularVoronoi => FaceColorEffectMode.CheckerGrid,
            FaceColorEffectMode.CheckerGrid => FaceColorEffectMode.SpectralFilament,
            _ => FaceColorEffectMode.Off
        };
        SetSelectionFaceColorEffectMode(next);
    }

    /// <summary>
    /// Resets face grayscale, value and alpha to the manager defaults, each clamped to 0..1. A
    /// smooth continuous surface always gets full opacity regardless of the default alpha. Does
    /// nothing for a null profile.
    /// </summary>
    private void RestoreNeutralFaceAppearance(ShapeDialProfile profile)
    {
        if (profile == null)
        {
            return;
        }

        profile.faceGrayscale = Mathf.Clamp01(defaultFaceGrayscale);
        profile.faceValue = Mathf.Clamp01(defaultFaceValue);
        profile.faceAlpha = profile.smoothContinuousSurfaceEnabled
            ? 1f
            : Mathf.Clamp01(defaultFaceAlpha);
    }

    /// <summary>
    /// Applies the same per-shape edge effect steps as SetSelectionEdgeColorEffectMode. Afterwards
    /// it resyncs a wider set of globals (faces, vertices and edges visibility plus both
    /// psychedelic flags) and uses its own wording for the messages.
    /// </summary>
    private void ApplyEdgeColorEffectPreset(EdgeColorEffectMode mode)
    {
        EdgeColorEffectMode sanitizedMode = SanitizeEdgeColorEffectMode(mode);
        bool applied = false;
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.edgeColorEffectMode = sanitizedMode;
            profile.edgePsychedelicModeEnabled = sanitizedMode != EdgeColorEffectMode.Off;
            if (sanitizedMode != EdgeColorEffectMode.Off)
            {
                profile.edgesVisible = true;
            }

            if (UsesPerEdgeVertexColors(sanitizedMode))
            {
                ApplyEdgeRenderModeForRoot(shapeRoot, shapeType, profile);
            }

            ApplyVisualChannels(shapeRoot);
            ApplyPsychedelicModeToRoot(shapeRoot);
            ApplyColorCycleSpeedToRoot(shapeRoot, profile.colorCycleSpeedMultiplier);
            applied = true;
        });

        if (!applied)
        {
            GameEventBus.PublishMessage("Select an object before applying edge effects.");
            return;
        }

        facesVisible = GetSelectedShapeFacesVisible();
        verticesVisible = GetSelectedShapeVerticesVisible();
        edgesVisible = GetSelectedShapeEdgesVisible();
        psychedelicMode = GetSelectedShapePsychedelicMode();
        edgePsychedelicMode = GetSelectedShapeEdgePsychedelicMode();
        GameEventBus.PublishMessage($"{DescribeEdgeColorEffect(sanitizedMode)} applied to {GetSelectionCount()} selected.");
    }

    public void ApplyContinuousSmoothPreset()
    {
        bool applied = false;
        // The global faces flag is set before the selection is checked, so it stays true even when
        // nothing is selected.
        facesVisible = true;

        // The first pass only inspects the selection. A shape counts as already smooth when it has
        // the continuous surface on and the shell surface off.
        bool allSelectedAlreadySmooth = true;
        int selectedCount = 0;
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            selectedCount++;
            allSelectedAlreadySmooth &= profile.smoothContinuousSurfaceEnabled &&
                                        !profile.smoothShellSurfaceEnabled;
        });
        // Acts as a toggle: if every selected shape is already smooth, the preset switches the
        // surface off. Otherwise it switches it on. Example: one smooth shape and one mesh shape
        // are both made smooth; two smooth shapes are both restored to mesh. An empty selection
        // chooses "enable", but the second pass then does nothing.
        bool enableSmoothSurface = selectedCount == 0 || !allSelectedAlreadySmooth;

        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            // The current runtime scale is stored in the profile before the rebuild below, so
            // regenerating the geometry keeps the shape's size.
            PreserveRuntimeScaleInProfile(shapeRoot, profile);
            bool supportsSurface = SupportsContinuousSurfacePreset(shapeType);
            // Shape types without continuous-surface support never get the smooth surface, even
            // when the selection as a whole is being enabled.
            bool smoothEnabled = enableSmoothSurface && supportsSurface;
            profile.smoothContinuousSurfaceEnabled = smoothEnabled;
            profile.smoothShellSurfaceEnabled = false;
            // Smooth shapes get full surface continuity. Others keep their continuity, but capped
            // at the startup braided value.
            profile.duocylinderSurfaceContinuity = smoothEnabled
                ? 1f
                : Mathf.Min(profile.duocylinderSurfaceContinuity, StartupBraidedMeshContinuity);
            // Supported shapes keep their color continuity, clamped to 0..1. Unsupported ones are
            // reset to their type's default.
            profile.duocylinderColorContinuity = supportsSurface
                ? Mathf.Clamp01(profile.duocylinderColorContinuity)
                : ResolveDefaultColorContinuityForShape(shapeType);
            profile.verticesVisible = false;
            // Vertices are always hidden. Edges are hidden on a smooth surface; otherwise they go
            // back to the type's default visibility.
            profile.edgesVisible = smoothEnabled ? false : ResolveDefaultEdgesVisibleForShape(shapeType);
            profile.facesVisible = true;
            profile.faceGrayscale = Mathf.Min(profile.faceGrayscale, MinVertexTrailLifetimeSeconds);
            profile.faceValue = Mathf.Max(profile.faceValue, 1f);
            // Smooth shapes are fully opaque. Mesh shapes get at least 0.72 opacity, capped by the
            // startup braided constant.
            profile.faceAlpha = smoothEnabled
                ? 1f
                : Mathf.Min(Mathf.Max(profile.faceAlpha, 0.72f), StartupBraidedAutoRotateSpeed);

            RefreshSelectedShapeContinuityPresentation(
                shapeRoot,
                shapeType,
                profile,
                rebuildMeshContinuity: SupportsContinuityGeometryRebuild(shapeType));
            applied = true;
        });

        if (!applied)
        {
            GameEventBus.PublishMessage("Select an object before applying Smooth Surfaces.");
            return;
        }

        // The global dial fields are copied from the selected shape's profile after both passes,
        // and physics is synced immediately, presumably because the geometry may have been
        // rebuilt.
        SyncGlobalDialFieldsFromProfile(GetSelectedShapeDialProfile());
        SyncShapePhysicsNow();
        // The message reflects the toggle decision made in the first pass, not the per-shape
        // outcome, so unsupported shapes are still included in the enable message.
        GameEventBus.PublishMessage(enableSmoothSurface
            ? "Smooth surface enabled for supported continuous shapes; color gradient and effects stay separate."
            : $"Mesh surface restored for {GetSelectionCount()} selected.");
    }
}
