/*
 * Manages the selection of shape roots, their runtime ids, a bounded stack of layout undo
 * snapshots, short holds that mark a shape's motion as manually controlled, and the routing of
 * automation values onto a shape's dial profile. An automation call goes from the parameter id to
 * its catalog definition, then to an availability check for the target's shape type, then to the
 * definition's coercion, and then to one handler that writes the profile field and re-applies only
 * the visual channel it affects. Selection calls turn any child object into its selection root
 * before changing selectedShapeRoots. Several members share state: selectedShapeRoots,
 * runtimeUndoStates, runtimeShapeIds, automationManualMotionHoldUntil and soloShapeRuntimeIds.
 */
using System;
using System.Globalization;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Rebuilds the selection from scratch: the primary shape comes first, and only if it is
    /// loaded, followed by every non-null wrapper in list order. The current shape stays current
    /// when there is one; otherwise the first collected root becomes current.
    /// </summary>
    public void SelectAllShapes(bool publishStatusMessage = true)
    {
        PruneShapeWrappers();
        // Clearing before re-adding keeps repeated calls from stacking up entries in the list.
        selectedShapeRoots.Clear();

        if (IsPrimaryShapeLoaded())
        {
            selectedShapeRoots.Add(primaryRotatable.gameObject);
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            if (shapeWrappers[i] != null)
            {
                selectedShapeRoots.Add(shapeWrappers[i]);
            }
        }

        // The existing current shape is preferred so that select-all does not move focus. Only
        // when there is none does the first root, which is the primary shape if it is loaded, take
        // over.
        GameObject preferredRoot = GetCurrentShape();
        if (preferredRoot == null && selectedShapeRoots.Count > 0)
        {
            preferredRoot = selectedShapeRoots[0];
        }

        if (preferredRoot != null)
        {
            TrySetCurrentShapeRoot(preferredRoot);
        }

        if (publishStatusMessage)
        {
            PublishSelectionScopeMessage();
        }
    }

    public void ClearExtraSelections(bool publishStatusMessage = true)
    {
        // Passes the message flag through unchanged to ResetSelectionToCurrent, which does all of
        // the work.
        ResetSelectionToCurrent(publishStatusMessage);
    }

    public bool CanUndoLastObjectLayoutChange()
    {
        return runtimeUndoStates.Count > 0;
    }

    /// <summary>
    /// Pushes a snapshot of the current object layout onto the undo stack. Nothing is recorded
    /// while suppressRuntimeUndoCapture is set, or when the snapshot is null or holds no shapes, so
    /// an undo never pops an empty state.
    /// </summary>
    public void RecordObjectLayoutUndoState()
    {
        if (suppressRuntimeUndoCapture)
        {
            return;
        }

        ShapeLayoutUndoState state = CaptureObjectLayoutUndoState();
        if (state == null || state.shapes.Count <= 0)
        {
            return;
        }

        runtimeUndoStates.Push(state);
        // Capacity is at least 1 even when maxRuntimeUndoStates is zero or negative. For example,
        // with a maximum of 20 and 21 entries after the push, one trim of the oldest entry brings
        // the count back to 20.
        int capacity = Mathf.Max(1, maxRuntimeUndoStates);
        while (runtimeUndoStates.Count > capacity)
        {
            TrimOldestRuntimeUndoState();
        }
    }

    public bool TryUndoLastObjectLayoutChange()
    {
        if (runtimeUndoStates.Count <= 0)
        {
            GameEventBus.PublishMessage("Nothing to undo.");
            return false;
        }

        // The newest snapshot is popped first. A null entry is used up and the method returns
        // false without publishing a message.
        ShapeLayoutUndoState state = runtimeUndoStates.Pop();
        if (state == null)
        {
            return false;
        }

        RestoreObjectLayoutUndoState(state);
        GameEventBus.PublishMessage("Undid last object change.");
        // The auto-save runs after the restore, so the saved layout reflects the state that was
        // brought back.
        TryAutoSaveAmbientLayout();
        return true;
    }

    /// <summary>
    /// Adding a root also makes it current. Removing one is refused when it is the only selected
    /// root, and if the removed root was current, the first remaining root becomes current.
    /// </summary>
    public bool ToggleShapeSelection(GameObject shapeRoot, bool publishStatusMessage = true)
    {
        PruneShapeWrappers();
        GameObject resolvedRoot = ResolveShapeSelectionRoot(shapeRoot != null ? shapeRoot.transform : null);
        if (resolvedRoot == null)
        {
            return false;
        }

        // Stale selected roots are pruned before the Contains check and the count check, so
        // destroyed objects cannot keep a root counted as selected.
        PruneSelectedShapeRoots();

        if (!selectedShapeRoots.Contains(resolvedRoot))
        {
            // The root becomes current before it is added, so if that step fails the selection
            // list is left exactly as it was.
            if (!TrySetCurrentShapeRoot(resolvedRoot))
            {
                return false;
            }

            selectedShapeRoots.Add(resolvedRoot);
            if (publishStatusMessage)
            {
                PublishSelectionScopeMessage();
            }
            return true;
        }

        // At least one root must stay selected, so toggling off the sole selected root returns
        // false and changes nothing.
        if (selectedShapeRoots.Count <= 1)
        {
            if (publishStatusMessage)
            {
                GameEventBus.PublishMessage("Keep at least one object selected.");
            }
            return false;
        }

        selectedShapeRoots.Remove(resolvedRoot);
        if (resolvedRoot == GetCurrentShape())
        {
            TrySetCurrentShapeRoot(selectedShapeRoots[0]);
        }

        if (publishStatusMessage)
        {
            PublishSelectionScopeMessage();
        }
        return true;
    }

    /// <summary>
    /// Any child object is turned into its selection root before SelectShapeRoot runs. A null
    /// input, or a root that cannot be resolved, returns false.
    /// </summary>
    public bool TrySelectShape(GameObject shapeRoot, bool publishSelectionMessage = true)
    {
        PruneShapeWrappers();
        GameObject normalizedRoot = shapeRoot;
        if (normalizedRoot != null)
        {
            normalizedRoot = ResolveShapeSelectionRoot(normalizedRoot.transform);
        }

        if (normalizedRoot == null)
        {
            return false;
        }

        return SelectShapeRoot(normalizedRoot, publishSelectionMessage);
    }

    /// <summary>
    /// Resolves the root the same way as TrySelectShape, but then adds to the selection through
    /// AddShapeRootToSelection instead of replacing it.
    /// </summary>
    public bool TryAddShapeToSelection(GameObject shapeRoot, bool publishSelectionMessage = true)
    {
        PruneShapeWrappers();
        GameObject normalizedRoot = shapeRoot;
        if (normalizedRoot != null)
        {
            normalizedRoot = ResolveShapeSelectionRoot(normalizedRoot.transform);
        }

        if (normalizedRoot == null)
        {
            return false;
        }

        return AddShapeRootToSelection(normalizedRoot, publishSelectionMessage);
    }

    public int GetCurrentShapeRuntimeId()
    {
        return GetShapeRuntimeId(GetCurrentShape());
    }

    public int GetShapeRuntimeId(GameObject shapeRoot)
    {
        // -1 means that no runtime id could be obtained for the object.
        return TryGetShapeRuntimeId(shapeRoot, out int runtimeId) ? runtimeId : -1;
    }

    /// <summary>
    /// EnsureRuntimeShapeId runs before the lookup so that an id can be assigned lazily on first
    /// query. If the dictionary lookup still fails, TryGetValue overwrites the -1 with 0, and the
    /// return value is false.
    /// </summary>
    public bool TryGetShapeRuntimeId(GameObject shapeRoot, out int runtimeId)
    {
        runtimeId = -1;
        if (shapeRoot == null)
        {
            return false;
        }

        EnsureRuntimeShapeId(shapeRoot);
        return runtimeShapeIds.TryGetValue(shapeRoot, out runtimeId);
    }

    /// <summary>
    /// The out value starts as currentShape and keeps that value when the method returns false, so
    /// callers must check the bool. The primary root reports primaryShapeType only while it is
    /// loaded, and wrappers are looked up in wrapperShapeTypes.
    /// </summary>
    public bool TryGetShapeType(GameObject shapeRoot, out Shape4D.Shape4DType shapeType)
    {
        shapeType = currentShape;
        if (shapeRoot == null)
        {
            return false;
        }

        PruneShapeWrappers();
        if (primaryRotatable != null && shapeRoot == primaryRotatable.gameObject)
        {
            if (!IsPrimaryShapeLoaded())
            {
                return false;
            }

            shapeType = primaryShapeType;
            return true;
        }

        if (wrapperShapeTypes.TryGetValue(shapeRoot, out Shape4D.Shape4DType wrapperShape))
        {
            shapeType = wrapperShape;
            return true;
        }

        // For any other object, the method resolves its selection root and recurses once. The
        // check that the resolved root differs from shapeRoot stops the method from recursing on
        // the same object forever.
        GameObject resolvedSelectionRoot = ResolveShapeSelectionRoot(shapeRoot.transform);
        return resolvedSelectionRoot != null && resolvedSelectionRoot != shapeRoot && TryGetShapeType(resolvedSelectionRoot, out shapeType);
    }

    public int GetSelectedAutomationObjectRuntimeId()
    {
        // Passes -1 as the requested id and turns whatever root is resolved into its runtime id.
        // The result is -1 when nothing resolves.
        return TryResolveAutomationTarget(-1, out GameObject root, out _)
            ? GetShapeRuntimeId(root)
            : -1;
    }

    public bool TryGetAutomationTargetRoot(int objectRuntimeId, out GameObject root)
    {
        return TryResolveAutomationTarget(objectRuntimeId, out root, out _);
    }

    public bool TryGetAutomationTargetShape(int objectRuntimeId, out Shape4D.Shape4DType shape)
    {
        return TryResolveAutomationTarget(objectRuntimeId, out _, out shape);
    }

    /// <summary>
    /// Records a deadline, measured in unscaled time, before which this shape's motion counts as
    /// manually controlled. Roots without a positive runtime id are ignored.
    /// </summary>
    public void MarkAutomationMotionManuallyControlled(GameObject shapeRoot, float holdSeconds = 0.9f)
    {
        GameObject resolvedRoot = shapeRoot != null ? ResolveShapeSelectionRoot(shapeRoot.transform) : null;
        if (resolvedRoot == null || !TryGetShapeRuntimeId(resolvedRoot, out int runtimeId) || runtimeId <= 0)
        {
            return;
        }

        CleanupAutomationManualMotionHolds();
        // Holds last at least 0.05 seconds. A new hold never shortens an existing one: at
        // unscaledTime 10 with holdSeconds 0.9, the candidate deadline is 10.9, but a pending
        // deadline of 11.5 is kept.
        float normalizedHoldSeconds = Mathf.Max(0.05f, holdSeconds);
        // Unscaled time lets the hold run out even while Time.timeScale is zero.
        float holdUntil = Time.unscaledTime + normalizedHoldSeconds;
        automationManualMotionHoldUntil[runtimeId] = Mathf.Max(holdUntil, automationManualMotionHoldUntil.TryGetValue(runtimeId, out float pendingHoldUntil) ? pendingHoldUntil : 0f);
    }

    /// <summary>
    /// The incoming id is resolved first, and non-positive results report false. A hold counts only
    /// while its deadline is strictly later than the current unscaled time.
    /// </summary>
    public bool IsAutomationMotionManuallyControlled(int objectRuntimeId)
    {
        int resolvedRuntimeId = ResolveAutomationManualMotionRuntimeId(objectRuntimeId);
        if (resolvedRuntimeId <= 0)
        {
            return false;
        }

        CleanupAutomationManualMotionHolds();
        return automationManualMotionHoldUntil.TryGetValue(resolvedRuntimeId, out float holdUntil)
            && holdUntil > Time.unscaledTime;
    }

    /// <summary>
    /// On success reason stays empty. Each rejection fills reason and returns false, in this order:
    /// blank id, unknown id, unimplemented parameter, unresolved target, parameter unavailable for
    /// the shape, and finally no apply path.
    /// </summary>
    public bool TryApplyAutomationValue(int objectRuntimeId, string parameterId, float value, out string reason)
    {
        reason = string.Empty;
        if (string.IsNullOrWhiteSpace(parameterId))
        {
            reason = "Automation parameter id is required.";
            return false;
        }

        if (!ShapeAutomationParameterCatalog.TryGet(parameterId, out ShapeAutomationParameterDefinition definition))
        {
            reason = "Unknown automation parameter: " + parameterId;
            return false;
        }

        if (!definition.currentlyImplemented)
        {
            reason = definition.displayName + " is reserved for a future renderer path.";
            return false;
        }

        if (!TryResolveAutomationTarget(objectRuntimeId, out GameObject root, out Shape4D.Shape4DType shape))
        {
            reason = "Automation target is not loaded.";
            return false;
        }

        ShapeAutomationParameterAvailability availability = definition.GetAvailability(shape);
        if (availability != ShapeAutomationParameterAvailability.Available)
        {
            reason = $"{definition.displayName} is not available for {shape}.";
            return false;
        }

        // The definition coerces the raw value first. Many cases below then apply their own clamp
        // or wrap on top of that.
        float coerced = definition.Coerce(value);
        ShapeDialProfile profile = ResolveShapeDialProfile(root, shape, null);
        // This runs before any apply path, so every branch below works from the profile as it
        // stands after this step.
        PreserveRuntimeScaleInProfile(root, profile);

        // Ramp and palette parameters carry an index inside the id, so they cannot be case labels
        // and are matched by prefix before the switch.
        if (TryApplyAutomationFaceRampParameter(root, shape, profile, parameterId, coerced))
        {
            return true;
        }

        if (TryApplyAutomationFacePaletteParameter(root, shape, profile, parameterId, coerced))
        {
            return true;
        }

        switch (parameterId)
        {
            case "transform.scale":
                // Scale has a floor of 0.1. Because the size changes, the grab proxy collider and
                // the physics sync are refreshed along with the root.
                profile.shapeScale = Mathf.Max(0.1f, coerced);
                ApplyShapeScaleToRoot(root, shape, profile);
                RefreshGrabProxyColliderForShape(root, shape, profile);
                SyncShapePhysicsNow();
                return true;
            case "transform.visibility":
                // Boolean parameters use 0.5 as the threshold. A coerced 0.5 leaves the shape
                // visible, while 0.49 hides it.
                profile.hidden = coerced < 0.5f;
                RefreshShapePresentation(root, shape, profile);
                return true;
            case "transform.opacity":
                profile.ambientOpacity = Mathf.Clamp01(coerced);
                ApplySurfaceOpacityToRoot(root, profile);
                ApplyVisualChannels(root);
                return true;
            case "rotation.auto.enabled":
                profile.autoRotateEnabled = coerced >= 0.5f;
                ApplyAutoRotationState(root, profile, profile.autoRotateEnabled, null);
                return true;
            case "rotation.auto.speed":
                profile.autoRotateSpeed = Mathf.Clamp(coerced, 0f, 4f);
                ApplyAutoRotationState(root, profile, profile.autoRotateEnabled, null);
                return true;
            case "rotation.auto.plane":
                // The rounded value is cast to a plane and then sanitized, so an out-of-range
                // number does not reach the profile as written.
                profile.xrWRotationPlane = SanitizeRotationPlane((RotationPlane4D)Mathf.RoundToInt(coerced));
                ApplyAutoRotationState(root, profile, profile.autoRotateEnabled, null);
                return true;
            case "rotation.wander.enabled":
                profile.autoRotateWanderEnabled = coerced >= 0.5f;
                ApplyAutoRotationState(root, profile, profile.autoRotateEnabled, null);
                return true;
            case "rotation.wander.minSpeed":
                // Only one end of the wander range is written here. SanitizeAutoRotateWanderRange
                // then reconciles the min and max pair before the speed refresh.
                profile.autoRotateWanderMinSpeed = coerced;
                SanitizeAutoRotateWanderRange(profile);
                ApplyAutomationRotationSpeedRefresh(root, profile);
                return true;
            case "rotation.wander.maxSpeed":
                profile.autoRotateWanderMaxSpeed = coerced;
                SanitizeAutoRotateWanderRange(profile);
                ApplyAutomationRotationSpeedRefresh(root, profile);
                return true;
            case "rotation.wander.minColorSpeed":
                // The color-cycle speed ends of the range are reconciled the same way. The speed
                // applied to the root is then re-resolved from the reconciled profile instead of
                // taken from the raw value.
                profile.autoRotateWanderMinColorCycleSpeed = coerced;
                SanitizeAutoRotateWanderRange(profile);
                ApplyColorCycleSpeedToRoot(root, ResolveColorCycleSpeedForRoot(root, profile));
                return true;
            case "rotation.wander.maxColorSpeed":
                profile.autoRotateWanderMaxColorCycleSpeed = coerced;
                SanitizeAutoRotateWanderRange(profile);
                ApplyColorCycleSpeedToRoot(root, ResolveColorCycleSpeedForRoot(root, profile));
                return true;
            case "rotation.wander.planeMask":
                ApplyAutomationWanderPlaneMask(root, profile, Mathf.RoundToInt(coerced));
                return true;
            case "rotation.wander.plane.xy":
                ApplyAutomationWanderPlaneEnabled(root, profile, RotationPlane4D.XY, coerced >= 0.5f);
                return true;
            case "rotation.wander.plane.xz":
                ApplyAutomationWanderPlaneEnabled(root, profile, RotationPlane4D.XZ, coerced >= 0.5f);
                return true;
            case "rotation.wander.plane.xw":
                ApplyAutomationWanderPlaneEnabled(root, profile, RotationPlane4D.XW, coerced >= 0.5f);
                return true;
            case "rotation.wander.plane.yz":
                ApplyAutomationWanderPlaneEnabled(root, profile, RotationPlane4D.YZ, coerced >= 0.5f);
                return true;
            case "rotation.wander.plane.yw":
                ApplyAutomationWanderPlaneEnabled(root, profile, RotationPlane4D.YW, coerced >= 0.5f);
                return true;
            case "rotation.wander.plane.zw":
                ApplyAutomationWanderPlaneEnabled(root, profile, RotationPlane4D.ZW, coerced >= 0.5f);
                return true;
            case "geometry.smoothSurface":
                // Smooth surface can be on only for shapes that support the continuous-surface
                // preset. Turning it on raises mesh continuity to at least 1 and faceAlpha to at
                // least SmoothSurfaceColorContinuity; turning it off leaves both unchanged.
                profile.smoothContinuousSurfaceEnabled = coerced >= 0.5f && SupportsContinuousSurfacePreset(shape);
                if (profile.smoothContinuousSurfaceEnabled)
                {
                    profile.duocylinderSurfaceContinuity = Mathf.Max(profile.duocylinderSurfaceContinuity, 1f);
                    profile.faceAlpha = Mathf.Max(profile.faceAlpha, SmoothSurfaceColorContinuity);
                }
                RefreshSelectedShapeContinuityPresentation(
                    root,
                    shape,
                    profile,
                    rebuildMeshContinuity: SupportsContinuityGeometryRebuild(shape));
                return true;
            case "geometry.meshContinuity":
                profile.duocylinderSurfaceContinuity = Mathf.Clamp01(coerced);
                RefreshSelectedShapeContinuityPresentation(
                    root,
                    shape,
                    profile,
                    rebuildMeshContinuity: SupportsContinuityGeometryRebuild(shape));
                return true;
            case "geometry.colorContinuity":
                profile.duocylinderColorContinuity = Mathf.Clamp01(coerced);
                ApplyDuocylinderColorContinuityToRoot(root, shape, profile);
                ApplySurfaceOpacityToRoot(root, profile);
                return true;
            case "faces.visible":
                // The face-visibility apply runs only when the value actually changes, so repeated
                // identical automation values do no work.
                bool visible = coerced >= 0.5f;
                bool changed = profile.facesVisible != visible;
                profile.facesVisible = visible;
                if (changed)
                {
                    ApplyFaceVisibilityOnlyToRoot(root, profile);
                }
                return true;
            case "faces.hue":
                // Hue wraps into the range from 0 to 1. For example, 1.25 becomes 0.25 and -0.1
                // becomes 0.9.
                profile.faceHue = Mathf.Repeat(coerced, 1f);
                ApplyAutomationFaceRefresh(root, shape, profile);
                return true;
            case "faces.grayscale":
                profile.faceGrayscale = Mathf.Clamp01(coerced);
                ApplyAutomationFaceRefresh(root, shape, profile);
                return true;
            case "faces.value":
                profile.faceValue = Mathf.Clamp01(coerced);
                ApplyAutomationFaceRefresh(root, shape, profile);
                return true;
            case "faces.alpha":
                profile.faceAlpha = Mathf.Clamp01(coerced);
                ApplyAutomationFaceAlphaRefresh(root, profile);
                return true;
            case "faces.effectMode":
                profile.faceColorEffectMode = (FaceColorEffectMode)Mathf.RoundToInt(coerced);
                // Every mode other than Off also sets the psychedelic flag, which keeps the two
                // fields consistent.
                profile.psychedelicModeEnabled = profile.faceColorEffectMode != FaceColorEffectMode.Off;
                ApplyAutomationFaceRefresh(root, shape, profile);
                return true;
            case "effects.speed":
            // Both ids share one speed. That speed feeds the color cycle, the edges and the
            // vertices.
            case "edges.effectSpeed":
                profile.colorCycleSpeedMultiplier = ClampColorCycleSpeed(coerced);
                ApplyColorCycleSpeedToRoot(root, profile.colorCycleSpeedMultiplier);
                ApplyAutomationEdgeRefresh(root, profile);
                ApplyVertexColorToRoot(root, profile);
                return true;
            case "edges.visible":
                profile.edgesVisible = coerced >= 0.5f;
                ApplyVisualChannels(root);
                return true;
            case "edges.thickness":
                // Edge thickness is clamped to the range from 0.02 to 2.5 before the
                // thickness-only refresh.
                profile.edgeThicknessMultiplier = Mathf.Clamp(coerced, 0.02f, 2.5f);
                ApplyAutomationEdgeThicknessRefresh(root, profile);
                return true;
            case "edges.hue":
                profile.edgeHue = Mathf.Repeat(coerced, 1f);
                ApplyAutomationEdgeRefresh(root, profile);
                return true;
            case "edges.grayscale":
                profile.edgeGrayscale = Mathf.Clamp01(coerced);
                ApplyAutomationEdgeRefresh(root, profile);
                return true;
            case "edges.value":
                profile.edgeValue = Mathf.Clamp01(coerced);
                ApplyAutomationEdgeRefresh(root, profile);
                return true;
            case "edges.disco.enabled":
                // A boolean picks RainbowEdges or Off. Turning it on forces the edges visible, but
                // turning it off leaves edgesVisible as it was.
                profile.edgeColorEffectMode = coerced >= 0.5f ? EdgeColorEffectMode.RainbowEdges : EdgeColorEffectMode.Off;
                profile.edgePsychedelicModeEnabled = profile.edgeColorEffectMode != EdgeColorEffectMode.Off;
                if (profile.edgePsychedelicModeEnabled)
                {
                    profile.edgesVisible = true;
                }
                ApplyAutomationEdgeRefresh(root, profile);
                ApplyVisualChannels(root);
                return true;
            case "edges.visibilityMode":
                profile.edgeVisibilityMode = SanitizeEdgeVisibilityMode((EdgeVisibilityMode)Mathf.RoundToInt(coerced));
                ApplyVisualChannels(root);
                return true;
            case "edges.effectMode":
                // Unlike the disco toggle, this branch accepts any sanitized edge effect mode. It
                // refreshes edge colors but not the visual channels.
                profile.edgeColorEffectMode = SanitizeEdgeColorEffectMode((EdgeColorEffectMode)Mathf.RoundToInt(coerced));
                profile.edgePsychedelicModeEnabled = profile.edgeColorEffectMode != EdgeColorEffectMode.Off;
                if (profile.edgePsychedelicModeEnabled)
                {
                    profile.edgesVisible = true;
                }
                ApplyAutomationEdgeRefresh(root, profile);
                return true;
            case "vertices.visible":
                profile.verticesVisible = coerced >= 0.5f;
                ApplyVisualChannels(root);
                return true;
            case "vertices.size":
                // Vertex size has a floor of MinVertexSizeMultiplier. The grab proxy collider is
                // refreshed together with the vertex colors.
                profile.vertexSizeMultiplier = Mathf.Max(MinVertexSizeMultiplier, coerced);
                ApplyVertexSize(root, profile.vertexSizeMultiplier);
                ApplyVertexColorToRoot(root, profile);
                RefreshGrabProxyColliderForShape(root, shape, profile);
                return true;
            case "vertices.hue":
                profile.vertexHue = Mathf.Repeat(coerced, 1f);
                ApplyVertexColorToRoot(root, profile);
                return true;
            case "vertices.grayscale":
                profile.vertexGrayscale = Mathf.Clamp01(coerced);
                ApplyVertexColorToRoot(root, profile);
                return true;
            case "vertices.value":
                profile.vertexValue = Mathf.Clamp01(coerced);
                ApplyVertexColorToRoot(root, profile);
                return true;
            case "vertices.alpha":
                profile.vertexAlpha = Mathf.Clamp01(coerced);
                ApplyVertexColorToRoot(root, profile);
                return true;
            case "vertices.trailLifetime":
            // Both ids write the same field through the trail-lifetime sanitizer.
            case "vertices.trailLifetimeSeconds":
                profile.vertexTrailLifetimeSeconds = SanitizeVertexTrailLifetime(coerced);
                ApplyVertexColorToRoot(root, profile);
                return true;
            case "vertices.effectMode":
                profile.vertexEffectMode = SanitizeVertexEffectMode((VertexEffectMode)Mathf.RoundToInt(coerced));
                // Any vertex effect other than Off forces the vertices visible so that the effect
                // can be seen.
                if (profile.vertexEffectMode != VertexEffectMode.Off)
                {
                    profile.verticesVisible = true;
                }
                ApplyVertexColorToRoot(root, profile);
                ApplyVisualChannels(root);
                return true;
            case "texture.selection":
                ApplyAutomationTextureSelection(root, profile, Mathf.RoundToInt(coerced));
                return true;
            case "texture.neonGrid.enabled":
                ApplyAutomationTextureToggle(root, shape, profile, NeonGridSurfaceTextureId, coerced >= 0.5f);
                return true;
            case "texture.spectralFilament.enabled":
                ApplyAutomationTextureToggle(root, shape, profile, SpectralFilamentSurfaceTextureId, coerced >= 0.5f);
                return true;
        }

        // Ids that no case matches fall through to the rebuild parameters. Only if those also
        // decline does the method report that there is no apply path.
        if (TryApplyAutomationRebuildParameter(root, shape, profile, parameterId, coerced))
        {
            return true;
        }

        reason = definition.displayName + " has no runtime automation apply path.";
        return false;
    }

    /// <summary>
    /// Handles ids under "faces.ramp.": the stop count, the active stop, and per-stop color
    /// components. Every successful path switches the face effect to ColorRamp.
    /// </summary>
    private bool TryApplyAutomationFaceRampParameter(
        GameObject root,
        Shape4D.Shape4DType shape,
        ShapeDialProfile profile,
        string parameterId,
        float coerced)
    {
        if (profile == null || string.IsNullOrWhiteSpace(parameterId) || !parameterId.StartsWith("faces.ramp.", StringComparison.Ordinal))
        {
            return false;
        }

        if (parameterId == "faces.ramp.stopCount")
        {
            // Stop counts are rounded and clamped to the range from 1 to 250 before defaults fill
            // any new stops.
            profile.faceRampStopCount = Mathf.Clamp(Mathf.RoundToInt(coerced), 1, 250);
            EnsureFaceRampDefaults(profile);
            ActivateAutomationFaceEffect(profile, FaceColorEffectMode.ColorRamp);
            ApplyAutomationFaceRefresh(root, shape, profile);
            return true;
        }

        if (parameterId == "faces.ramp.activeStop")
        {
            int activeStop = Mathf.Clamp(Mathf.RoundToInt(coerced), 0, 249);
            // The stop count grows to include the requested stop. For example, an active stop of 7
            // with 4 existing stops raises the count to 8 and selects stop 7.
            profile.faceRampStopCount = Mathf.Clamp(Mathf.Max(profile.faceRampStopCount, activeStop + 1), 1, 250);
            EnsureFaceRampDefaults(profile);
            profile.faceRampActiveStopIndex = Mathf.Clamp(activeStop, 0, profile.faceRampStopCount - 1);
            ActivateAutomationFaceEffect(profile, FaceColorEffectMode.ColorRamp);
            ApplyAutomationFaceRefresh(root, shape, profile);
            return true;
        }

        // Expects ids shaped as the prefix, then an index, then a dot and a component. For
        // example, "faces.ramp.color12.saturation" gives stop 12 and "saturation", and the count
        // grows to at least 13.
        if (!TryParseIndexedAutomationColorParameter(
                parameterId,
                "faces.ramp.color",
                250,
                out int stopIndex,
                out string component))
        {
            return false;
        }

        profile.faceRampStopCount = Mathf.Clamp(Mathf.Max(profile.faceRampStopCount, stopIndex + 1), 1, 250);
        EnsureFaceRampDefaults(profile);
        if (!TryApplyAutomationColorComponent(GetFaceRampColor(profile, stopIndex), component, coerced, out Color updatedColor))
        {
            return false;
        }

        SetFaceRampColor(profile, stopIndex, updatedColor);
        // The active stop is clamped again because the stop count may have changed above.
        profile.faceRampActiveStopIndex = Mathf.Clamp(profile.faceRampActiveStopIndex, 0, profile.faceRampStopCount - 1);
        ActivateAutomationFaceEffect(profile, FaceColorEffectMode.ColorRamp);
        ApplyAutomationFaceRefresh(root, shape, profile);
        return true;
    }

    /// <summary>
    /// Works like the ramp handler for "faces.palette." ids, except that the editable count comes
    /// from ResolveEditableFacePaletteCount and every success switches the effect to FacePalette.
    /// </summary>
    private bool TryApplyAutomationFacePaletteParameter(
        GameObject root,
        Shape4D.Shape4DType shape,
        ShapeDialProfile profile,
        string parameterId,
        float coerced)
    {
        if (profile == null || string.IsNullOrWhiteSpace(parameterId) || !parameterId.StartsWith("faces.palette.", StringComparison.Ordinal))
        {
            return false;
        }

        if (parameterId == "faces.palette.colorCount")
        {
            int colorCount = Mathf.Clamp(Mathf.RoundToInt(coerced), 1, 250);
            EnsureFacePaletteDefaults(profile, colorCount);
            ActivateAutomationFaceEffect(profile, FaceColorEffectMode.FacePalette);
            ApplyAutomationFaceRefresh(root, shape, profile);
            return true;
        }

        if (parameterId == "faces.palette.activeFace")
        {
            int activeFace = Mathf.Clamp(Mathf.RoundToInt(coerced), 0, 249);
            int editableCount = Mathf.Clamp(Mathf.Max(ResolveEditableFacePaletteCount(root, shape, profile), activeFace + 1), 1, 250);
            EnsureFacePaletteDefaults(profile, editableCount);
            // The active face is clamped against the palette count as it stands after the defaults
            // were ensured, not against the requested count.
            profile.facePaletteActiveFaceIndex = Mathf.Clamp(activeFace, 0, profile.facePaletteColorCount - 1);
            ActivateAutomationFaceEffect(profile, FaceColorEffectMode.FacePalette);
            ApplyAutomationFaceRefresh(root, shape, profile);
            return true;
        }

        if (!TryParseIndexedAutomationColorParameter(
                parameterId,
                "faces.palette.color",
                250,
                out int colorIndex,
                out string component))
        {
            return false;
        }

        // The palette is grown so that the addressed color index exists before that color is read
        // or written.
        int editableColorCount = Mathf.Clamp(Mathf.Max(ResolveEditableFacePaletteCount(root, shape, profile), colorIndex + 1), 1, 250);
        EnsureFacePaletteDefaults(profile, editableColorCount);
        if (!TryApplyAutomationColorComponent(GetFacePaletteColor(profile, colorIndex), component, coerced, out Color updatedColor))
        {
            return false;
        }

        SetFacePaletteColor(profile, colorIndex, updatedColor);
        ActivateAutomationFaceEffect(profile, FaceColorEffectMode.FacePalette);
        ApplyAutomationFaceRefresh(root, shape, profile);
        return true;
    }

    /// <summary>
    /// Sets the sanitized mode and the matching psychedelic flag. For any mode other than Off, it
    /// also makes faces visible, caps grayscale at 0.08, and raises value to at least 0.96 and
    /// alpha to at least SmoothSurfaceColorContinuity.
    /// </summary>
    private static void ActivateAutomationFaceEffect(ShapeDialProfile profile, FaceColorEffectMode mode)
    {
        if (profile == null)
        {
            return;
        }

        profile.faceColorEffectMode = SanitizeFaceColorEffectMode(mode);
        profile.psychedelicModeEnabled = profile.faceColorEffectMode != FaceColorEffectMode.Off;
        if (profile.faceColorEffectMode != FaceColorEffectMode.Off)
        {
            profile.facesVisible = true;
            profile.faceGrayscale = Mathf.Min(profile.faceGrayscale, 0.08f);
            profile.faceValue = Mathf.Max(profile.faceValue, 0.96f);
            profile.faceAlpha = Mathf.Max(profile.faceAlpha, SmoothSurfaceColorContinuity);
        }
    }

    /// <summary>
    /// Splits an indexed color id into its index and component. The index must be below maxCount,
    /// and the component must be hue, saturation, value or alpha.
    /// </summary>
    private static bool TryParseIndexedAutomationColorParameter(
        string parameterId,
        string prefix,
        int maxCount,
        out int index,
        out string component)
    {
        index = -1;
        component = string.Empty;
        if (string.IsNullOrWhiteSpace(parameterId) || string.IsNullOrWhiteSpace(prefix))
        {
            return false;
        }

        if (!parameterId.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        int indexStart = prefix.Length;
        // Takes the first dot after the prefix. "faces.palette.colorCount" has none, so IndexOf
        // returns -1 and the id is rejected.
        int separator = parameterId.IndexOf('.', indexStart);
        // Rejects ids with no digits between the prefix and the dot, such as
        // "faces.ramp.color.hue", and ids that end in the dot.
        if (separator <= indexStart || separator >= parameterId.Length - 1)
        {
            return false;
        }

        // NumberStyles.None accepts digits only, so signs, spaces and decimal points fail. Numbers
        // too large for an int also fail to parse.
        if (!int.TryParse(parameterId.Substring(indexStart, separator - indexStart), NumberStyles.None, CultureInfo.InvariantCulture, out index))
        {
            return false;
        }

        component = parameterId.Substring(separator + 1);
        return index >= 0 && index < maxCount && IsAutomationColorComponent(component);
    }

    private static bool IsAutomationColorComponent(string component)
    {
        return component == "hue" || component == "saturation" || component == "value" || component == "alpha";
    }

    /// <summary>
    /// Hue, saturation and value go through an HSV round trip that keeps the original alpha,
    /// clamped to the range from 0.05 to 1. Alpha changes only the alpha channel and leaves RGB
    /// untouched. An unknown component returns false with the color unchanged.
    /// </summary>
    private static bool TryApplyAutomationColorComponent(Color color, string component, float coerced, out Color updated)
    {
        updated = color;
        Color.RGBToHSV(color, out float h, out float s, out float v);
        switch (component)
        {
            case "hue":
                h = Mathf.Repeat(coerced, 1f);
                updated = Color.HSVToRGB(h, Mathf.Clamp01(s), Mathf.Clamp01(v));
                updated.a = Mathf.Clamp(color.a, 0.05f, 1f);
                return true;
            case "saturation":
                s = Mathf.Clamp01(coerced);
                updated = Color.HSVToRGB(Mathf.Repeat(h, 1f), s, Mathf.Clamp01(v));
                updated.a = Mathf.Clamp(color.a, 0.05f, 1f);
                return true;
            case "value":
                v = Mathf.Clamp01(coerced);
                updated = Color.HSVToRGB(Mathf.Repeat(h, 1f), Mathf.Clamp01(s), v);
                updated.a = Mathf.Clamp(color.a, 0.05f, 1f);
                return true;
            case "alpha":
                updated.a = Mathf.Clamp(coerced, 0.05f, 1f);
                return true;
        }

        return false;
    }

    /// <summary>
    /// Turns one plane's bit on or off in the wander mask. The mask can never become empty: for
    /// example, disabling XY when only XY is set leaves the XY bit set.
    /// </summary>
    private void ApplyAutomationWanderPlaneEnabled(
        GameObject root,
        ShapeDialProfile profile,
        RotationPlane4D plane,
        bool enabled)
    {
        if (profile == null)
        {
            return;
        }

        // The stored mask is sanitized against the current wander plane before the bit is changed,
        // so the edit starts from a valid mask.
        int currentMask = SanitizeAutoRotateWanderPlaneMask(profile.autoRotateWanderPlaneMask, profile.autoRotateWanderPlane);
        int bit = AutoRotateWanderPlaneBit(plane);
        int nextMask = enabled ? (currentMask | bit) : (currentMask & ~bit);
        if (nextMask == 0)
        {
            nextMask = bit;
        }

        ApplyAutomationWanderPlaneMask(root, profile, nextMask);
    }

    private void ApplyAutomationWanderPlaneMask(
        GameObject root,
        ShapeDialProfile profile,
        int enabledPlaneMask)
    {
        if (profile == null)
        {
            return;
        }

        // The mask is sanitized before it is stored. If the current wander plane is no longer
        // enabled, the first enabled plane replaces it before auto-rotation is re-applied.
        int sanitizedMask = SanitizeAutoRotateWanderPlaneMask(enabledPlaneMask, profile.autoRotateWanderPlane);
        profile.autoRotateWanderPlaneMask = sanitizedMask;
        if ((sanitizedMask & AutoRotateWanderPlaneBit(profile.autoRotateWanderPlane)) == 0)
        {
            profile.autoRotateWanderPlane = FirstEnabledAutoRotateWanderPlane(sanitizedMask, profile.autoRotateWanderPlane);
        }

        ApplyAutoRotationState(root, profile, profile.autoRotateEnabled, null);
    }

    /// <summary>
    /// Lookups of the locked, hidden and labels flags all return false when the object has no
    /// selection root or no known shape type; otherwise they read that flag from the shape's dial
    /// profile.
    /// </summary>
    public bool IsShapeLocked(GameObject shapeRoot)
    {
        GameObject resolvedRoot = ResolveShapeSelectionRoot(shapeRoot != null ? shapeRoot.transform : null);
        if (resolvedRoot == null || !TryGetShapeType(resolvedRoot, out Shape4D.Shape4DType shapeType))
        {
            return false;
        }

        return ResolveShapeDialProfile(resolvedRoot, shapeType, null).locked;
    }

    public bool IsShapeHidden(GameObject shapeRoot)
    {
        GameObject resolvedRoot = ResolveShapeSelectionRoot(shapeRoot != null ? shapeRoot.transform : null);
        if (resolvedRoot == null || !TryGetShapeType(resolvedRoot, out Shape4D.Shape4DType shapeType))
        {
            return false;
        }

        return ResolveShapeDialProfile(resolvedRoot, shapeType, null).hidden;
    }

    public bool IsShapeSoloed(GameObject shapeRoot)
    {
        // An unresolved object yields -1 from GetShapeRuntimeId. The check for a positive id
        // therefore reports false for it without touching the solo set.
        int runtimeId = GetShapeRuntimeId(ResolveShapeSelectionRoot(shapeRoot != null ? shapeRoot.transform : null));
        return runtimeId > 0 && soloShapeRuntimeIds.Contains(runtimeId);
    }

    public bool IsShapeLabelsVisible(GameObject shapeRoot)
    {
        GameObject resolvedRoot = ResolveShapeSelectionRoot(shapeRoot != null ? shapeRoot.transform : null);
        if (resolvedRoot == null || !TryGetShapeType(resolvedRoot, out Shape4D.Shape4DType shapeType))
        {
            return false;
        }

        return ResolveShapeDialProfile(resolvedRoot, shapeType, null).labelsVisible;
    }
}
