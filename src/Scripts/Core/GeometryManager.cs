/*
 * Manages the set of loaded 4D shapes: the primary rotatable plus a list of wrapper objects. It
 * resolves which shape a scene object or ray belongs to, cycles the selection through the
 * wrappers, deletes shapes, switches additive placement, sets defaults for the visual channels,
 * and tracks auto-rotation pauses, manual holds and speed wandering. Most public entry points call
 * PruneShapeWrappers first, so indices and counts skip destroyed wrappers. The primary counts only
 * while IsPrimaryShapeLoaded holds. Pause state is kept per selection root in a reference-counted
 * dictionary and a hold set, and each change is pushed out through ApplyAutoRotationState with the
 * profile's saved autoRotateEnabled flag. Every delete path ends by flagging UserClearedAllShapes
 * when nothing is left, then normalising the current object state and trying an ambient layout
 * autosave.
 */
using UnityEngine;
using Oculus.Interaction;
using System;
using System.Collections.Generic;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Anything that does not resolve to a shape root with a known type counts as interactable, so
    /// this gate blocks only recognised shapes whose dial profile is missing, locked or rejected by
    /// ShouldShapeBeVisible.
    /// </summary>
    public bool IsShapeInteractable(UnityEngine.GameObject shapeRoot)
    {
        // A null shapeRoot is passed on as a null transform, and the resolver's null result then
        // takes the permissive branch below.
        UnityEngine.GameObject selectionRoot = ResolveShapeSelectionRoot(shapeRoot != null ? shapeRoot.transform : null);
        if (selectionRoot == null || !TryGetShapeType(selectionRoot, out Shape4D.Shape4DType shapeType))
        {
            return true;
        }

        ShapeDialProfile profile = ResolveShapeDialProfile(selectionRoot, shapeType);
        return profile != null && !profile.locked && ShouldShapeBeVisible(selectionRoot, profile);
    }

    /// <summary>
    /// Clears and refills the caller's list: the primary comes first when it is loaded, then each
    /// non-null wrapper in list order. A null list is ignored without output.
    /// </summary>
    public void GetLoadedShapeRoots(List<UnityEngine.GameObject> results)
    {
        if (results == null)
        {
            return;
        }

        results.Clear();
        // Pruning before reading keeps destroyed wrappers out of the results.
        PruneShapeWrappers();

        if (IsPrimaryShapeLoaded())
        {
            results.Add(primaryRotatable.gameObject);
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            UnityEngine.GameObject wrapper = shapeWrappers[i];
            if (wrapper != null)
            {
                results.Add(wrapper);
            }
        }
    }

    /// <summary>
    /// Maps any scene object through ResolveShapeSelectionRoot to the shape it belongs to. Returns
    /// false when no root resolves; otherwise returns whatever SelectShapeRoot reports.
    /// </summary>
    public bool TrySelectShapeFromSceneObject(UnityEngine.GameObject sceneObject, bool publishSelectionMessage = true)
    {
        PruneShapeWrappers();
        UnityEngine.GameObject candidateRoot = ResolveShapeSelectionRoot(sceneObject != null ? sceneObject.transform : null);
        if (candidateRoot == null)
        {
            return false;
        }

        return SelectShapeRoot(candidateRoot, publishSelectionMessage);
    }

    /// <summary>
    /// Same resolution as the replacing variant, but the resolved root joins the existing selection
    /// through AddShapeRootToSelection.
    /// </summary>
    public bool TryAddShapeToSelectionFromSceneObject(UnityEngine.GameObject sceneObject, bool publishSelectionMessage = true)
    {
        PruneShapeWrappers();
        UnityEngine.GameObject candidateRoot = ResolveShapeSelectionRoot(sceneObject != null ? sceneObject.transform : null);
        if (candidateRoot == null)
        {
            return false;
        }

        return AddShapeRootToSelection(candidateRoot, publishSelectionMessage);
    }

    /// <summary>
    /// Grab-specific selection: additiveSelection chooses between replacing the selection and
    /// adding to it. Both branches use the grab variants of the select calls.
    /// </summary>
    public bool TrySelectShapeFromSceneObjectForGrab(UnityEngine.GameObject sceneObject, bool additiveSelection)
    {
        PruneShapeWrappers();
        UnityEngine.GameObject candidateRoot = ResolveShapeSelectionRoot(sceneObject != null ? sceneObject.transform : null);
        if (candidateRoot == null)
        {
            return false;
        }

        if (!additiveSelection)
        {
            return SelectShapeRootForGrab(candidateRoot);
        }

        return AddShapeRootToSelectionForGrab(candidateRoot);
    }

    /// <summary>
    /// Resolution is delegated to TryResolveShapeSelectionFromRay. A miss returns false before any
    /// selection changes.
    /// </summary>
    public bool TrySelectShapeFromRay(Ray ray, float maxDistance, bool publishSelectionMessage = true)
    {
        if (!TryResolveShapeSelectionFromRay(ray, maxDistance, out UnityEngine.GameObject candidateRoot))
        {
            return false;
        }

        return SelectShapeRoot(candidateRoot, publishSelectionMessage);
    }

    /// <summary>
    /// The primary is active only when it is loaded and no wrapper currently holds the active slot.
    /// </summary>
    public bool IsPrimaryShapeActive()
    {
        if (!IsPrimaryShapeLoaded())
            return false;

        return activeWrapper == null;
    }

    /// <summary>
    /// A primary that exists but is inactive in the hierarchy or has zero vertices is treated as
    /// not loaded. That affects counts, listing, the selection fallback and deletion.
    /// </summary>
    private bool IsPrimaryShapeLoaded()
    {
        return primaryRotatable != null
            && primaryRotatable.gameObject.activeInHierarchy
            && primaryRotatable.VertexCount > 0;
    }

    /// <summary>
    /// External 4D rotation needs both an active wrapper and its rotation controller.
    /// </summary>
    public bool IsCurrentExternalShape4DRotatable()
    {
        return activeWrapper != null && activeExternalRotationController != null;
    }

    /// <summary>
    /// Switching to the current value does nothing, so no message is published.
    /// </summary>
    public void SetMultiShapeMode(bool enabled)
    {
        if (multiShapeMode == enabled)
        {
            return;
        }

        // Replace mode is refused while more than one shape is loaded. Example: a loaded primary
        // plus one wrapper gives a count of 2, so the flag is forced back to true and the user is
        // told to delete extras. Input routing is still refreshed.
        if (!enabled && GetLoadedShapeCount() > 1)
        {
            multiShapeMode = true;
            GameEventBus.PublishMessage("Additive Placement stays on while multiple objects are loaded. Delete extras before switching to replace mode.");
            UpdateInputRouting();
            return;
        }

        multiShapeMode = enabled;
        GameEventBus.PublishMessage(enabled ? "Additive Placement enabled." : "Additive Placement disabled for future single-object replacement.");

        // With additive placement on and hidePrimaryWhenExternalShapeActive set, the primary is
        // hidden as soon as any wrapper exists.
        if (enabled && hidePrimaryWhenExternalShapeActive)
        {
            if (shapeWrappers.Count > 0)
            {
                ShowPrimary(false);
            }

            UpdateInputRouting();
        }
        else
        {
            UpdateInputRouting();
        }
    }

    public bool IsMultiShapeModeEnabled()
    {
        return multiShapeMode;
    }

    /// <summary>
    /// The count is the number of pruned wrappers plus one for a loaded primary. Example: two
    /// wrappers and a loaded primary give 3; the same wrappers with an inactive primary give 2.
    /// </summary>
    public int GetLoadedShapeCount()
    {
        PruneShapeWrappers();
        int count = shapeWrappers.Count;
        if (IsPrimaryShapeLoaded())
        {
            count++;
        }

        return count;
    }

    /// <summary>
    /// Only ever sets the flag to true; nothing here clears it.
    /// </summary>
    private void MarkUserClearedAllShapesIfEmpty()
    {
        if (GetLoadedShapeCount() <= 0)
        {
            UserClearedAllShapes = true;
        }
    }

    /// <summary>
    /// Cycles forward through the wrappers only. The primary is reachable only when no wrapper
    /// exists, and then it is selected exclusively with the external controller cleared.
    /// </summary>
    public bool SelectNextShape()
    {
        PruneShapeWrappers();
        if (shapeWrappers.Count == 0)
        {
            if (IsPrimaryShapeLoaded())
            {
                activeWrapper = null;
                activeExternalRotationController = null;
                SetCurrentShapeContext(primaryRotatable.gameObject, primaryShapeType, false);
                SetExclusiveSelectedShape(primaryRotatable.gameObject);
                UpdateInputRouting();
                GameEventBus.PublishMessage("Selected primary shape " + DescribeShapeId(primaryRotatable.gameObject) + ".");
                return true;
            }

            GameEventBus.PublishMessage("No loaded shape to select.");
            return false;
        }

        // When no wrapper is active, or the active one is no longer in the list, the index falls
        // back to Count - 1 so the modulo wraps to 0. Example: 3 wrappers with the one at index 2
        // active give (2 + 1) % 3 = 0.
        int currentIndex = activeWrapper != null ? shapeWrappers.IndexOf(activeWrapper) : -1;
        if (currentIndex < 0)
        {
            currentIndex = shapeWrappers.Count - 1;
        }

        // The count in the message is 1-based, so index 0 of 3 is shown as 1/3.
        int nextIndex = (currentIndex + 1) % shapeWrappers.Count;
        SelectShapeByIndex(nextIndex);
        UnityEngine.GameObject selected = shapeWrappers[nextIndex];
        GameEventBus.PublishMessage($"Selected shape {DescribeShapeId(selected)} ({nextIndex + 1}/{shapeWrappers.Count}).");
        return true;
    }

    /// <summary>
    /// Mirrors SelectNextShape but steps backward, with the same fallback to the primary when there
    /// are no wrappers.
    /// </summary>
    public bool SelectPreviousShape()
    {
        PruneShapeWrappers();
        if (shapeWrappers.Count == 0)
        {
            if (IsPrimaryShapeLoaded())
            {
                activeWrapper = null;
                activeExternalRotationController = null;
                SetCurrentShapeContext(primaryRotatable.gameObject, primaryShapeType, false);
                SetExclusiveSelectedShape(primaryRotatable.gameObject);
                UpdateInputRouting();
                GameEventBus.PublishMessage("Selected primary shape " + DescribeShapeId(primaryRotatable.gameObject) + ".");
                return true;
            }

            GameEventBus.PublishMessage("No loaded shape to select.");
            return false;
        }

        // A missing active wrapper maps to index 0, so the previous index wraps to the last
        // wrapper. Example: 3 wrappers with none active give (0 - 1 + 3) % 3 = 2.
        int currentIndex = activeWrapper != null ? shapeWrappers.IndexOf(activeWrapper) : 0;
        if (currentIndex < 0)
        {
            currentIndex = 0;
        }

        // Count is added before the modulo so the operand never goes negative.
        int previousIndex = (currentIndex - 1 + shapeWrappers.Count) % shapeWrappers.Count;
        SelectShapeByIndex(previousIndex);
        UnityEngine.GameObject selected = shapeWrappers[previousIndex];
        GameEventBus.PublishMessage($"Selected shape {DescribeShapeId(selected)} ({previousIndex + 1}/{shapeWrappers.Count}).");
        return true;
    }

    /// <summary>
    /// The active wrapper is deleted first. The primary is considered only when no wrapper is
    /// active and allowDeletingPrimaryShape is set.
    /// </summary>
    public bool DeleteCurrentShape()
    {
        PruneShapeWrappers();
        if (activeWrapper != null)
        {
            int wrapperIndex = shapeWrappers.IndexOf(activeWrapper);
            if (wrapperIndex < 0)
            {
                wrapperIndex = shapeWrappers.Count - 1;
            }

            UnityEngine.GameObject removedWrapper = activeWrapper;
            // The type and runtime-id entries are removed while the object reference is still
            // live, before DestroyRuntimeObject runs.
            wrapperShapeTypes.Remove(removedWrapper);
            RemoveRuntimeShapeId(removedWrapper);
            // The range check skips removal when the list is empty, where the fallback index above
            // is -1.
            if (wrapperIndex >= 0 && wrapperIndex < shapeWrappers.Count)
            {
                shapeWrappers.RemoveAt(wrapperIndex);
            }

            // The active slot and its controller are cleared before destruction so no later step
            // sees the destroyed wrapper as current.
            activeWrapper = null;
            activeExternalRotationController = null;
            DestroyRuntimeObject(removedWrapper);

            if (shapeWrappers.Count > 0)
            {
                // Selects the wrapper that sat just before the deleted one. Example: deleting
                // index 2 of 4 leaves 3 and selects index 1; deleting index 0 clamps -1 up to 0.
                int selectIndex = Mathf.Clamp(wrapperIndex - 1, 0, shapeWrappers.Count - 1);
                SelectShapeByIndex(selectIndex);
            }
            else
            {
                if (primaryRotatable != null && !IsPrimaryShapeLoaded())
                {
                    ShowPrimary(false);
                }
                // With no wrappers left, the selection is emptied and then rebuilt around the
                // primary only if it is still loaded.
                selectedShapeRoots.Clear();
                if (IsPrimaryShapeLoaded())
                {
                    TrySetCurrentShapeRoot(primaryRotatable.gameObject);
                    SetExclusiveSelectedShape(primaryRotatable.gameObject);
                }
                UpdateInputRouting();
            }

            GameEventBus.PublishMessage("Deleted selected shape.");
            MarkUserClearedAllShapesIfEmpty();
            NormalizeCurrentObjectState();
            TryAutoSaveAmbientLayout();
            return true;
        }

        // The primary is not destroyed here: its runtime id is dropped and ShowPrimary(false) is
        // called. The wrapper list is untouched on this path.
        if (allowDeletingPrimaryShape && IsPrimaryShapeLoaded())
        {
            RemoveRuntimeShapeId(primaryRotatable.gameObject);
            ShowPrimary(false);
            selectedShapeRoots.Clear();
            UpdateInputRouting();
            GameEventBus.PublishMessage("Deleted primary shape.");
            MarkUserClearedAllShapesIfEmpty();
            NormalizeCurrentObjectState();
            TryAutoSaveAmbientLayout();
            return true;
        }

        GameEventBus.PublishMessage("No shape to delete.");
        return false;
    }

    /// <summary>
    /// With zero or one selected root, this falls back to DeleteCurrentShape, which acts on the
    /// active wrapper or the primary rather than on the selection itself.
    /// </summary>
    public bool DeleteSelectedShapes()
    {
        PruneShapeWrappers();
        PruneSelectedShapeRoots();
        if (selectedShapeRoots.Count <= 1)
        {
            return DeleteCurrentShape();
        }

        // Iterates over a copy because the loop removes entries from selectedShapeRoots.
        List<UnityEngine.GameObject> roots = new List<UnityEngine.GameObject>(selectedShapeRoots);
        int deletedCount = 0;
        bool deletedPrimary = false;
        for (int i = 0; i < roots.Count; i++)
        {
            UnityEngine.GameObject root = roots[i];
            if (root == null)
            {
                continue;
            }

            // When primary deletion is not allowed, the primary is skipped and stays in
            // selectedShapeRoots, so it can become current below.
            if (primaryRotatable != null && root == primaryRotatable.gameObject)
            {
                if (allowDeletingPrimaryShape && IsPrimaryShapeLoaded())
                {
                    RemoveRuntimeShapeId(primaryRotatable.gameObject);
                    ShowPrimary(false);
                    activeWrapper = null;
                    activeExternalRotationController = null;
                    deletedPrimary = true;
                    deletedCount++;
                    selectedShapeRoots.Remove(root);
                }
                continue;
            }

            // A root that is neither the primary nor a wrapper is skipped, is not counted, and
            // stays selected.
            int wrapperIndex = shapeWrappers.IndexOf(root);
            if (wrapperIndex < 0)
            {
                continue;
            }

            if (activeWrapper == root)
            {
                activeWrapper = null;
                activeExternalRotationController = null;
            }

            shapeWrappers.RemoveAt(wrapperIndex);
            wrapperShapeTypes.Remove(root);
            RemoveRuntimeShapeId(root);
            DestroyRuntimeObject(root);
            deletedCount++;
            selectedShapeRoots.Remove(root);
        }

        // Picks a new current shape in priority order: the first surviving selected root, then the
        // first wrapper, then the primary unless it was just deleted. If none applies, the
        // selection is cleared.
        PruneShapeWrappers();
        if (selectedShapeRoots.Count > 0)
        {
            TrySetCurrentShapeRoot(selectedShapeRoots[0]);
        }
        else if (shapeWrappers.Count > 0)
        {
            TrySetCurrentShapeRoot(shapeWrappers[0]);
            SetExclusiveSelectedShape(shapeWrappers[0]);
        }
        else if (!deletedPrimary && IsPrimaryShapeLoaded())
        {
            TrySetCurrentShapeRoot(primaryRotatable.gameObject);
            SetExclusiveSelectedShape(primaryRotatable.gameObject);
        }
        else
        {
            selectedShapeRoots.Clear();
            UpdateInputRouting();
        }

        // Current-shape and selection adjustments above have already run even when nothing was
        // deleted; only the message and the false result differ.
        if (deletedCount <= 0)
        {
            GameEventBus.PublishMessage("No shapes to delete.");
            return false;
        }

        GameEventBus.PublishMessage($"Deleted {deletedCount} selected shape{(deletedCount == 1 ? string.Empty : "s")}.");
        MarkUserClearedAllShapesIfEmpty();
        NormalizeCurrentObjectState();
        TryAutoSaveAmbientLayout();
        return true;
    }

    /// <summary>
    /// Destroys every wrapper and hides the primary when it is loaded. allowDeletingPrimaryShape is
    /// not consulted here. Example: two wrappers and a loaded primary publish "Deleted 3 shapes."
    /// </summary>
    public bool DeleteAllShapes()
    {
        PruneShapeWrappers();

        int deletedCount = 0;
        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            UnityEngine.GameObject wrapper = shapeWrappers[i];
            if (wrapper == null)
            {
                continue;
            }

            deletedCount++;
            RemoveRuntimeShapeId(wrapper);
            DestroyRuntimeObject(wrapper);
        }

        // All wrapper bookkeeping is reset together, including multiShapePlacementCount, so no
        // dictionary or counter keeps references to destroyed wrappers.
        shapeWrappers.Clear();
        wrapperShapeTypes.Clear();
        activeWrapper = null;
        activeExternalRotationController = null;
        multiShapePlacementCount = 0;
        selectedShapeRoots.Clear();

        if (IsPrimaryShapeLoaded())
        {
            RemoveRuntimeShapeId(primaryRotatable.gameObject);
            ShowPrimary(false);
            deletedCount++;
        }

        UpdateInputRouting();

        if (deletedCount <= 0)
        {
            GameEventBus.PublishMessage("No shapes to delete.");
            return false;
        }

        GameEventBus.PublishMessage($"Deleted {deletedCount} shape{(deletedCount == 1 ? string.Empty : "s")}.");
        // The flag is set directly instead of going through MarkUserClearedAllShapesIfEmpty,
        // because this path empties every shape.
        UserClearedAllShapes = true;
        NormalizeCurrentObjectState();
        TryAutoSaveAmbientLayout();
        return true;
    }

    /// <summary>
    /// Updates both the default and the live flag, then applies the value to the selected shapes.
    /// The same pattern is used for edges and faces.
    /// </summary>
    public void SetVerticesVisible(bool visible)
    {
        defaultVerticesVisible = visible;
        verticesVisible = visible;
        SetSelectionVerticesVisible(visible);
    }

    public void SetEdgesVisible(bool visible)
    {
        defaultEdgesVisible = visible;
        edgesVisible = visible;
        SetSelectionEdgesVisible(visible);
    }

    public void SetFacesVisible(bool visible)
    {
        defaultFacesVisible = visible;
        facesVisible = visible;
        SetSelectionFacesVisible(visible);
    }

    public void RefreshLoadedShapeVisualChannels()
    {
        ApplyVisualChannelsToLoadedShapes();
    }

    /// <summary>
    /// Negative values are raised to 0. While set, ResolveEffectTimeSeconds returns this fixed time
    /// instead of Time.unscaledTime.
    /// </summary>
    public void SetCaptureEffectTimeOverride(float seconds)
    {
        captureEffectTimeOverrideSeconds = Mathf.Max(0f, seconds);
    }

    public void ClearCaptureEffectTimeOverride()
    {
        // The edge colour refresh schedule is reset to 0 together with the override.
        captureEffectTimeOverrideSeconds = null;
        nextEdgeColorEffectRefreshAt = 0f;
    }

    /// <summary>
    /// The override wins when present; otherwise unscaled time is used, so effects keep running
    /// when Time.timeScale is 0.
    /// </summary>
    private float ResolveEffectTimeSeconds()
    {
        return captureEffectTimeOverrideSeconds ?? Time.unscaledTime;
    }

    /// <summary>
    /// Like the visibility setters, this stores both the default and the live value before applying
    /// it to the selection.
    /// </summary>
    public void SetPsychedelicMode(bool enabled)
    {
        defaultPsychedelicModeEnabled = enabled;
        psychedelicMode = enabled;
        SetSelectionPsychedelicMode(enabled);
        GameEventBus.PublishMessage(enabled ? "Color cycle enabled." : "Color cycle disabled.");
    }

    /// <summary>
    /// The shape type comes from primaryShapeType for the primary and from
    /// ResolveShapeTypeForWrapper for anything else.
    /// </summary>
    public void SetActiveShapeAutoRotation(bool enabled)
    {
        UnityEngine.GameObject shapeRoot = GetCurrentShape();
        if (shapeRoot == null)
        {
            return;
        }

        Shape4D.Shape4DType shapeType = shapeRoot == primaryRotatable?.gameObject
            ? primaryShapeType
            : ResolveShapeTypeForWrapper(shapeRoot);
        ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shapeType);
        if (profile == null)
        {
            return;
        }

        // Any temporary pause or manual hold is dropped first, so an explicit toggle is not masked
        // by an earlier pause.
        ClearTemporaryAutoRotatePause(shapeRoot);
        profile.autoRotateEnabled = enabled;
        // Turning auto-rotate off also disables wander and discards its state, so wander cannot
        // run without auto-rotate.
        if (!enabled)
        {
            profile.autoRotateWanderEnabled = false;
            autoRotateWanderStates.Remove(shapeRoot);
        }
        RuntimeBreadcrumbLog.Write(
            "motion",
            $"auto-toggle source=SetActive shape={FormatShapeForMotionLog(shapeRoot)} enabled={enabled} wander={profile.autoRotateWanderEnabled}");
        ApplyAutoRotationState(shapeRoot, profile, enabled);
    }

    public void PauseCurrentShapeAutoRotationTemporarily()
    {
        PauseShapeAutoRotationTemporarily(GetCurrentShape());
    }

    public void ResumeCurrentShapeAutoRotationTemporarily()
    {
        ResumeShapeAutoRotationTemporarily(GetCurrentShape());
    }

    /// <summary>
    /// Pauses are reference counted: each call adds one, and a stored value at or below 0 is
    /// treated as 0 first. Example: two pauses leave a count of 2 and need two resumes. The profile
    /// passed on may be null when none resolves.
    /// </summary>
    public void PauseShapeAutoRotationTemporarily(UnityEngine.GameObject shapeRoot)
    {
        UnityEngine.GameObject pauseRoot = ResolveAutoRotatePauseRoot(shapeRoot);
        if (pauseRoot == null || !TryGetShapeType(pauseRoot, out Shape4D.Shape4DType shapeType))
        {
            return;
        }

        CleanupTemporaryAutoRotatePauseState();
        temporaryAutoRotatePauseCounts.TryGetValue(pauseRoot, out int currentCount);
        temporaryAutoRotatePauseCounts[pauseRoot] = Mathf.Max(0, currentCount) + 1;
        ApplyAutoRotationState(
            pauseRoot,
            ResolveShapeDialProfile(pauseRoot, shapeType),
            GetSavedAutoRotateEnabledForShape(pauseRoot));
    }

    /// <summary>
    /// Idempotent pause: the count is set to 1 only when no positive count exists, and it is never
    /// incremented. Returns true only when this call created the pause, so a caller can tell
    /// whether a matching resume belongs to it.
    /// </summary>
    public bool EnsureShapeAutoRotationTemporarilyPaused(UnityEngine.GameObject shapeRoot)
    {
        UnityEngine.GameObject pauseRoot = ResolveAutoRotatePauseRoot(shapeRoot);
        if (pauseRoot == null || !TryGetShapeType(pauseRoot, out Shape4D.Shape4DType shapeType))
        {
            return false;
        }

        CleanupTemporaryAutoRotatePauseState();
        // A missing entry or a count of 0 or less both count as not paused.
        bool pausedByThisCall = !temporaryAutoRotatePauseCounts.TryGetValue(pauseRoot, out int currentCount) || currentCount <= 0;
        if (pausedByThisCall)
        {
            temporaryAutoRotatePauseCounts[pauseRoot] = 1;
            RuntimeBreadcrumbLog.Write(
                "motion",
                "auto-pause source=Ensure new shape=" + FormatShapeForMotionLog(pauseRoot));
        }
        else
        {
            RuntimeBreadcrumbLog.Write(
                "motion",
                $"auto-pause source=Ensure existing shape={FormatShapeForMotionLog(pauseRoot)} count={currentCount}");
        }

        ApplyAutoRotationState(
            pauseRoot,
            ResolveShapeDialProfile(pauseRoot, shapeType),
            GetSavedAutoRotateEnabledForShape(pauseRoot));
        return pausedByThisCall;
    }

    /// <summary>
    /// Decrements the pause count, removing the entry at 1 or below. Example: a count of 2 becomes
    /// 1 and the shape stays paused.
    /// </summary>
    public void ResumeShapeAutoRotationTemporarily(UnityEngine.GameObject shapeRoot)
    {
        UnityEngine.GameObject pauseRoot = ResolveAutoRotatePauseRoot(shapeRoot);
        if (pauseRoot == null || !TryGetShapeType(pauseRoot, out Shape4D.Shape4DType shapeType))
        {
            return;
        }

        CleanupTemporaryAutoRotatePauseState();
        if (temporaryAutoRotatePauseCounts.TryGetValue(pauseRoot, out int currentCount))
        {
            if (currentCount <= 1)
            {
                temporaryAutoRotatePauseCounts.Remove(pauseRoot);
            }
            else
            {
                temporaryAutoRotatePauseCounts[pauseRoot] = currentCount - 1;
            }
        }

        // The manual hold is cleared on every resume, even when no pause count existed.
        manualAutoRotateHoldRoots.Remove(pauseRoot);
        RuntimeBreadcrumbLog.Write(
            "motion",
            $"auto-resume source=Temporary shape={FormatShapeForMotionLog(pauseRoot)} paused={IsShapeAutoRotationTemporarilyPaused(pauseRoot)} saved={GetSavedAutoRotateEnabledForShape(pauseRoot)}");
        ApplyAutoRotationState(
            pauseRoot,
            ResolveShapeDialProfile(pauseRoot, shapeType),
            GetSavedAutoRotateEnabledForShape(pauseRoot));
    }

    /// <summary>
    /// wasRunning is captured before the pause counts are cleared. A shape that was only
    /// temporarily paused still counts as running for the status message.
    /// </summary>
    public void StopShapeAutoRotationForManualControl(UnityEngine.GameObject shapeRoot, bool publishStatusMessage = true)
    {
        UnityEngine.GameObject pauseRoot = ResolveAutoRotatePauseRoot(shapeRoot);
        if (pauseRoot == null || !TryGetShapeType(pauseRoot, out Shape4D.Shape4DType shapeType))
        {
            return;
        }

        ShapeDialProfile profile = ResolveShapeDialProfile(pauseRoot, shapeType);
        if (profile == null)
        {
            return;
        }

        bool wasRunning = profile.autoRotateEnabled
            || profile.autoRotateWanderEnabled
            || IsShapeAutoRotationTemporarilyPaused(pauseRoot);
        // All temporary pause counts are replaced by a manual hold.
        // IsShapeAutoRotationTemporarilyPaused then reports true until a resume or a clear removes
        // the hold.
        temporaryAutoRotatePauseCounts.Remove(pauseRoot);
        manualAutoRotateHoldRoots.Add(pauseRoot);
        RuntimeBreadcrumbLog.Write(
            "motion",
            $"auto-hold source=Manual shape={FormatShapeForMotionLog(pauseRoot)} wasEnabled={wasRunning}");
        ApplyAutoRotationState(pauseRoot, profile, profile.autoRotateEnabled);

        if (wasRunning && publishStatusMessage)
        {
            GameEventBus.PublishMessage("Auto-rotate held for manual control.");
        }
    }

    /// <summary>
    /// Drops both kinds of pause for the root in one step.
    /// </summary>
    private void ClearTemporaryAutoRotatePause(UnityEngine.GameObject shapeRoot)
    {
        UnityEngine.GameObject pauseRoot = ResolveAutoRotatePauseRoot(shapeRoot);
        if (pauseRoot != null)
        {
            temporaryAutoRotatePauseCounts.Remove(pauseRoot);
            manualAutoRotateHoldRoots.Remove(pauseRoot);
        }
    }

    private UnityEngine.GameObject ResolveAutoRotatePauseRoot(UnityEngine.GameObject shapeRoot)
    {
        if (shapeRoot == null)
        {
            return null;
        }

        return ResolveShapeSelectionRoot(shapeRoot.transform);
    }

    /// <summary>
    /// Returns false when the root, its type or its profile cannot be resolved.
    /// </summary>
    private bool GetSavedAutoRotateEnabledForShape(UnityEngine.GameObject shapeRoot)
    {
        if (shapeRoot == null || !TryGetShapeType(shapeRoot, out Shape4D.Shape4DType shapeType))
        {
            return false;
        }

        ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shapeType);
        return profile != null && profile.autoRotateEnabled;
    }

    /// <summary>
    /// A shape counts as paused under a manual hold or a positive pause count. Stale entries are
    /// pruned before the lookup.
    /// </summary>
    public bool IsShapeAutoRotationTemporarilyPaused(UnityEngine.GameObject shapeRoot)
    {
        UnityEngine.GameObject pauseRoot = ResolveAutoRotatePauseRoot(shapeRoot);
        if (pauseRoot == null)
        {
            return false;
        }

        CleanupTemporaryAutoRotatePauseState();
        return manualAutoRotateHoldRoots.Contains(pauseRoot)
            || (temporaryAutoRotatePauseCounts.TryGetValue(pauseRoot, out int count) && count > 0);
    }

    /// <summary>
    /// The return value says whether the shape resolved; allowed is true only when the profile
    /// enables auto-rotate and no pause or hold applies.
    /// </summary>
    public bool TryGetShapeAutoRotationAllowedForRuntime(UnityEngine.GameObject shapeRoot, out bool allowed)
    {
        allowed = false;
        UnityEngine.GameObject pauseRoot = ResolveAutoRotatePauseRoot(shapeRoot);
        if (pauseRoot == null || !TryGetShapeType(pauseRoot, out Shape4D.Shape4DType shapeType))
        {
            return false;
        }

        ShapeDialProfile profile = ResolveShapeDialProfile(pauseRoot, shapeType);
        allowed = profile != null
            && profile.autoRotateEnabled
            && !IsShapeAutoRotationTemporarilyPaused(pauseRoot);
        return true;
    }

    /// <summary>
    /// Stale keys are collected first and removed after the loop, because changing a Dictionary
    /// during foreach throws. Unity's overloaded == makes destroyed GameObjects compare equal to
    /// null, so they are pruned here too.
    /// </summary>
    private void CleanupTemporaryAutoRotatePauseState()
    {
        if (temporaryAutoRotatePauseCounts.Count > 0)
        {
            List<UnityEngine.GameObject> staleRoots = null;
            foreach (KeyValuePair<UnityEngine.GameObject, int> pair in temporaryAutoRotatePauseCounts)
            {
                if (pair.Key == null || pair.Value <= 0)
                {
                    // The list is allocated only when a stale entry is found.
                    staleRoots ??= new List<UnityEngine.GameObject>();
                    staleRoots.Add(pair.Key);
                }
            }

            if (staleRoots != null)
            {
                for (int i = 0; i < staleRoots.Count; i++)
                {
                    temporaryAutoRotatePauseCounts.Remove(staleRoots[i]);
                }
            }
        }

        CleanupManualAutoRotateHoldRoots();
    }

    /// <summary>
    /// Same deferred-removal pattern for the hold set, keyed on destroyed objects only.
    /// </summary>
    private void CleanupManualAutoRotateHoldRoots()
    {
        if (manualAutoRotateHoldRoots.Count <= 0)
        {
            return;
        }

        List<UnityEngine.GameObject> staleRoots = null;
        foreach (UnityEngine.GameObject root in manualAutoRotateHoldRoots)
        {
            if (root == null)
            {
                staleRoots ??= new List<UnityEngine.GameObject>();
                staleRoots.Add(root);
            }
        }

        if (staleRoots == null)
        {
            return;
        }

        for (int i = 0; i < staleRoots.Count; i++)
        {
            manualAutoRotateHoldRoots.Remove(staleRoots[i]);
        }
    }

    /// <summary>
    /// A negative delta is clamped to 0 so elapsed wander time never runs backward. The primary is
    /// updated first, then each wrapper with a recorded type; wrappers with no type entry are
    /// skipped.
    /// </summary>
    private void UpdateAutoRotateWander(float deltaSeconds)
    {
        float safeDeltaSeconds = Mathf.Max(0f, deltaSeconds);
        if (IsPrimaryShapeLoaded() && primaryRotatable != null)
        {
            UpdateAutoRotateWanderForShape(primaryRotatable.gameObject, primaryShapeType, safeDeltaSeconds);
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            UnityEngine.GameObject wrapper = shapeWrappers[i];
            if (wrapper == null || !wrapperShapeTypes.TryGetValue(wrapper, out Shape4D.Shape4DType shapeType))
            {
                continue;
            }

            UpdateAutoRotateWanderForShape(wrapper, shapeType, safeDeltaSeconds);
        }

        // Cleanup runs only while wander state exists.
        if (autoRotateWanderStates.Count > 0)
        {
            CleanupAutoRotateWanderState();
        }
    }

    /// <summary>
    /// Returns true while wander drives the shape. Wander needs auto-rotate, so a wander flag left
    /// on without auto-rotate is switched off here.
    /// </summary>
    private bool UpdateAutoRotateWanderForShape(UnityEngine.GameObject shapeRoot, Shape4D.Shape4DType shapeType, float deltaSeconds)
    {
        if (shapeRoot == null)
        {
            return false;
        }

        ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shapeType);
        bool wanderWithoutAutoRotate = profile != null && profile.autoRotateWanderEnabled && !profile.autoRotateEnabled;
        if (profile == null || !profile.autoRotateWanderEnabled || !profile.autoRotateEnabled)
        {
            if (wanderWithoutAutoRotate)
            {
                profile.autoRotateWanderEnabled = false;
            }
            // In the non-wander path, the wander state is dropped and the colour cycle speed is
            // reset to the profile multiplier on each call.
            autoRotateWanderStates.Remove(shapeRoot);
            if (profile != null)
            {
                ApplyColorCycleSpeedToRoot(shapeRoot, profile.colorCycleSpeedMultiplier);
                if (!profile.autoRotateEnabled)
                {
                    ApplyAutoRotationState(shapeRoot, profile, false);
                }
            }
            return false;
        }

        // Gets the state or starts a new segment. A paused shape reapplies its current speed
        // without advancing elapsed time, so easing resumes where it stopped.
        AutoRotateWanderState state = BeginAutoRotateWanderTarget(shapeRoot, profile, false);
        if (IsShapeAutoRotationTemporarilyPaused(shapeRoot))
        {
            ApplyAutoRotationState(shapeRoot, profile, profile.autoRotateEnabled, state?.currentSpeed);
            return true;
        }

        // When a segment finishes, the current values snap to the targets, and a new segment is
        // started from them.
        state.elapsedSeconds += deltaSeconds;
        if (state.elapsedSeconds >= state.targetSeconds)
        {
            state.currentSpeed = Mathf.Clamp(state.targetSpeed, 0f, 4f);
            state.currentColorCycleSpeed = ClampWanderColorCycleSpeed(state.targetColorCycleSpeed);
            state.hasRuntimeValues = true;
            state = BeginAutoRotateWanderTarget(shapeRoot, profile, forceNewTarget: true);
        }

        // A near-zero segment length counts as finished to avoid dividing by zero. Example:
        // targetSeconds 4 and elapsed 1 give 0.25, SmoothStep gives 0.15625, and easing from 0.5
        // to 1.5 displays a speed of 0.65625.
        float normalised = state.targetSeconds <= BatchedLineThicknessTolerance
            ? 1f
            : Mathf.Clamp01(state.elapsedSeconds / state.targetSeconds);
        normalised = Mathf.SmoothStep(0f, 1f, normalised);
        float displayedSpeed = Mathf.Clamp(Mathf.Lerp(state.startSpeed, state.targetSpeed, normalised), 0f, 4f);
        float displayedColorCycleSpeed = ClampWanderColorCycleSpeed(Mathf.Lerp(state.startColorCycleSpeed, state.targetColorCycleSpeed, normalised));
        state.currentSpeed = displayedSpeed;
        state.currentColorCycleSpeed = displayedColorCycleSpeed;
        state.hasRuntimeValues = true;
        // The profile's plane is kept in step with the plane of the active segment.
        profile.autoRotateWanderPlane = state.targetPlane;

        ApplyAutoRotationState(shapeRoot, profile, profile.autoRotateEnabled, displayedSpeed);
        ApplyColorCycleSpeedToRoot(shapeRoot, displayedColorCycleSpeed);
        return true;
    }

    /// <summary>
    /// Returns the existing state unless forceNewTarget is set or the segment length is at or below
    /// the tolerance. A newly created state always picks a target. Fallback constants are used when
    /// profile is null.
    /// </summary>
    private AutoRotateWanderState BeginAutoRotateWanderTarget(UnityEngine.GameObject shapeRoot, ShapeDialProfile profile, bool forceNewTarget)
    {
        if (shapeRoot == null)
        {
            return null;
        }

        if (!autoRotateWanderStates.TryGetValue(shapeRoot, out AutoRotateWanderState state) || state == null)
        {
            state = new AutoRotateWanderState();
            autoRotateWanderStates[shapeRoot] = state;
            forceNewTarget = true;
        }

        if (!forceNewTarget && state.targetSeconds > BatchedLineThicknessTolerance)
        {
            return state;
        }

        SanitizeAutoRotateWanderRange(profile);
        float minSeconds = profile != null ? profile.autoRotateWanderMinTargetSeconds : AutoRotateWanderMinTargetSeconds;
        float maxSeconds = profile != null ? profile.autoRotateWanderMaxTargetSeconds : AutoRotateWanderMaxTargetSeconds;
        float minSpeed = profile != null ? profile.autoRotateWanderMinSpeed : 0.18f;
        float maxSpeed = profile != null ? profile.autoRotateWanderMaxSpeed : AutoRotateWanderMaxSpeed;
        float minColorCycleSpeed = profile != null ? profile.autoRotateWanderMinColorCycleSpeed : AutoRotateWanderMinColorCycleSpeed;
        float maxColorCycleSpeed = profile != null ? profile.autoRotateWanderMaxColorCycleSpeed : 2f;
        // The segment starts from the last runtime values when present; otherwise it uses the
        // profile speed clamped to 0..4.
        float currentSpeed = state.hasRuntimeValues
            ? state.currentSpeed
            : Mathf.Clamp(profile != null ? profile.autoRotateSpeed : 1f, 0f, 4f);
        float currentColorCycleSpeed = state.hasRuntimeValues
            ? state.currentColorCycleSpeed
            : ClampWanderColorCycleSpeed(profile != null ? profile.colorCycleSpeedMultiplier : 1f);

        state.elapsedSeconds = 0f;
        state.targetSeconds = UnityEngine.Random.Range(minSeconds, maxSeconds);
        // The start is clamped into the wander range. Example: a current speed of 3 with a maximum
        // of 2 starts the ease at 2. Targets are drawn uniformly between the bounds.
        state.startSpeed = Mathf.Clamp(currentSpeed, minSpeed, maxSpeed);
        state.targetSpeed = UnityEngine.Random.Range(minSpeed, maxSpeed);
        state.startColorCycleSpeed = Mathf.Clamp(currentColorCycleSpeed, minColorCycleSpeed, maxColorCycleSpeed);
        state.targetColorCycleSpeed = UnityEngine.Random.Range(minColorCycleSpeed, maxColorCycleSpeed);
        state.currentSpeed = state.startSpeed;
        state.currentColorCycleSpeed = state.startColorCycleSpeed;
        state.hasRuntimeValues = true;
        // The next plane is picked from the previous plane and the allowed plane mask, with ZW and
        // the default mask used when profile is null.
        state.targetPlane = PickAutoRotateWanderPlane(
            profile != null ? profile.autoRotateWanderPlane : RotationPlane4D.ZW,
            profile != null ? profile.autoRotateWanderPlaneMask : DefaultAutoRotateWanderPlaneMask);
        if (profile != null)
        {
            profile.autoRotateWanderPlane = state.targetPlane;
        }
        return state;
    }
}
