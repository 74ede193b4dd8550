/*
 * Keeps the manager's shape selection, current shape and undo history consistent as shapes are
 * added, hidden or rebuilt. When the rotation-plane input listener sits on an inactive object, a
 * copy of it is built on a new child of this manager and every known scene consumer is pointed at
 * the copy. Selection is a list of shape roots: either the primary rotatable's object or wrapper
 * objects tracked in shapeWrappers. Pruning and normalizing drop dead roots and fall back to the
 * current or first visible shape. Undo snapshots store shapes and selection by runtime id, because
 * restoring destroys and regenerates wrappers as new objects. Automation helpers map runtime ids
 * back to roots and expire timed manual-motion holds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Only acts when the listener's object is inactive in the hierarchy. The replacement is
    /// parented under this manager, so its activity follows the manager instead of the hidden
    /// object.
    /// </summary>
    private void EnsurePrimaryRotationInputHasActiveHost()
    {
        // A null input or one that is already active returns at once, so repeated calls are cheap
        // no-ops after a successful move.
        if (primaryRotationInput == null || primaryRotationInput.gameObject.activeInHierarchy)
        {
            return;
        }

        RotationPlaneInput originalInput = primaryRotationInput;
        GameObject inputHost = new GameObject("RotationPlaneInputRouter");
        // Passing false keeps the new host at identity local values relative to the manager
        // instead of preserving a world pose.
        inputHost.transform.SetParent(transform, false);
        RotationPlaneInput runtimeInput = inputHost.AddComponent<RotationPlaneInput>();
        // The copy overwrites targetController with the source's value, so the assignment on the
        // next line must come after it to win.
        CopyRotationPlaneInput(originalInput, runtimeInput);
        runtimeInput.targetController = GetCurrentInputController();
        primaryRotationInput = runtimeInput;
        // The old reference is kept in originalInput because rewiring matches consumers against it
        // after primaryRotationInput has already been replaced.
        RewireRotationPlaneInputReferences(originalInput, runtimeInput);

        Debug.LogWarning("GeometryManager moved RotationPlaneInput onto an active host because the original input listener was hidden with the primary shape.");
    }

    /// <summary>
    /// Copies every setting field by assignment and gives the destination its own bindings list. A
    /// null source or destination copies nothing.
    /// </summary>
    private static void CopyRotationPlaneInput(RotationPlaneInput source, RotationPlaneInput destination)
    {
        if (source == null || destination == null)
        {
            return;
        }

        destination.targetController = source.targetController;
        destination.geometryManager = source.geometryManager;
        destination.stopAutoRotateOnManualInput = source.stopAutoRotateOnManualInput;
        destination.pauseAutoRotateOnManualInput = source.pauseAutoRotateOnManualInput;
        destination.settingsConfig = source.settingsConfig;
        destination.radiansPerSecond = source.radiansPerSecond;
        destination.applyTapStep = source.applyTapStep;
        destination.tapStepRadians = source.tapStepRadians;
        destination.skipContinuousOnTapFrame = source.skipContinuousOnTapFrame;
        destination.useUnscaledTime = source.useUnscaledTime;
        destination.invertDirection = source.invertDirection;
        destination.inputEnabled = source.inputEnabled;
        destination.keyboardEnabled = source.keyboardEnabled;
        destination.controllerEnabled = source.controllerEnabled;
        destination.requireHoldModifier = source.requireHoldModifier;
        destination.holdModifier = source.holdModifier;
        destination.suppressKeyboardPlaneInputWhileMoveModifierHeld = source.suppressKeyboardPlaneInputWhileMoveModifierHeld;
        destination.keyboardMoveModifier = source.keyboardMoveModifier;
        destination.keyboardMoveModifierSecondary = source.keyboardMoveModifierSecondary;
        destination.loadBindingsFromPrefs = source.loadBindingsFromPrefs;
        destination.prefsPrefix = source.prefsPrefix;
        destination.mouseEnabled = source.mouseEnabled;
        destination.mouseRotateButton = source.mouseRotateButton;
        destination.mouseDegreesPerSecond = source.mouseDegreesPerSecond;
        destination.invertMouseX = source.invertMouseX;
        destination.invertMouseY = source.invertMouseY;
        destination.mouseUseAlternateWPlanes = source.mouseUseAlternateWPlanes;
        destination.mouseAlternatePlaneModifier = source.mouseAlternatePlaneModifier;

        // A fresh list is always assigned, so the destination never shares the source's list and
        // ends up with an empty list rather than null when the source has none.
        destination.bindings = new List<RotationPlaneBinding>();
        if (source.bindings == null)
        {
            return;
        }

        for (int i = 0; i < source.bindings.Count; i++)
        {
            RotationPlaneBinding sourceBinding = source.bindings[i];
            // Null entries are skipped, so the destination can hold fewer bindings than the
            // source, e.g. [b0, null, b2] copies to two entries.
            if (sourceBinding == null)
            {
                continue;
            }

            // Each binding is a new object, so later rebinding on one input does not alter the
            // other's entries.
            destination.bindings.Add(new RotationPlaneBinding
            {
                plane = sourceBinding.plane,
                positiveKey = sourceBinding.positiveKey,
                negativeKey = sourceBinding.negativeKey,
                controllerPositiveKey = sourceBinding.controllerPositiveKey,
                controllerNegativeKey = sourceBinding.controllerNegativeKey
            });
        }
    }

    /// <summary>
    /// Searches the scene for seven consumer component types and repoints only the fields that
    /// reference oldInput. Fields pointing anywhere else are left untouched. Either argument being
    /// null makes it a no-op.
    /// </summary>
    private static void RewireRotationPlaneInputReferences(RotationPlaneInput oldInput, RotationPlaneInput newInput)
    {
        if (oldInput == null || newInput == null)
        {
            return;
        }

        // Passing true includes inactive objects, so consumers on hidden panels or disabled
        // objects are repointed too.
        TesseractChallengeManager[] challengeManagers = FindObjectsOfType<TesseractChallengeManager>(true);
        for (int i = 0; i < challengeManagers.Length; i++)
        {
            TesseractChallengeManager manager = challengeManagers[i];
            if (manager != null && manager.playerInput == oldInput)
            {
                manager.playerInput = newInput;
            }
        }

        ChallengeReplayRecorder[] recorders = FindObjectsOfType<ChallengeReplayRecorder>(true);
        for (int i = 0; i < recorders.Length; i++)
        {
            ChallengeReplayRecorder recorder = recorders[i];
            if (recorder != null && recorder.rotationInput == oldInput)
            {
                // Re-enabling moves the recorder's rotation listener onto the new input.
                bool recorderEnabled = recorder.enabled;
                recorder.enabled = false;
                recorder.rotationInput = newInput;
                // The saved flag is restored, so a recorder that was disabled stays disabled and
                // only an enabled one goes through the disable and enable cycle.
                recorder.enabled = recorderEnabled;
                // The playback controller is replaced only if it matched the old input's target.
                // The new input's target was set from the current input controller, so the two can
                // differ.
                if (recorder.playbackController == oldInput.targetController)
                {
                    recorder.playbackController = newInput.targetController;
                }
            }
        }

        FeedbackAudioController[] feedbackAudioControllers = FindObjectsOfType<FeedbackAudioController>(true);
        for (int i = 0; i < feedbackAudioControllers.Length; i++)
        {
            FeedbackAudioController feedbackAudio = feedbackAudioControllers[i];
            if (feedbackAudio != null && feedbackAudio.rotationInput == oldInput)
            {
                feedbackAudio.rotationInput = newInput;
            }
        }

        InputRemapController[] remapControllers = FindObjectsOfType<InputRemapController>(true);
        for (int i = 0; i < remapControllers.Length; i++)
        {
            InputRemapController remap = remapControllers[i];
            if (remap != null && remap.rotationInput == oldInput)
            {
                remap.rotationInput = newInput;
            }
        }

        KeybindLegendController[] legendControllers = FindObjectsOfType<KeybindLegendController>(true);
        for (int i = 0; i < legendControllers.Length; i++)
        {
            KeybindLegendController legend = legendControllers[i];
            if (legend != null && legend.rotationInput == oldInput)
            {
                legend.rotationInput = newInput;
            }
        }

        XRRuntimeBootstrap[] xrBootstraps = FindObjectsOfType<XRRuntimeBootstrap>(true);
        for (int i = 0; i < xrBootstraps.Length; i++)
        {
            XRRuntimeBootstrap bootstrap = xrBootstraps[i];
            if (bootstrap != null && bootstrap.rotationInput == oldInput)
            {
                bootstrap.rotationInput = newInput;
            }
        }

        SettingsPanelController[] settingsPanels = FindObjectsOfType<SettingsPanelController>(true);
        for (int i = 0; i < settingsPanels.Length; i++)
        {
            SettingsPanelController settingsPanel = settingsPanels[i];
            if (settingsPanel != null && settingsPanel.rotationInput == oldInput)
            {
                settingsPanel.rotationInput = newInput;
            }
        }
    }

    /// <summary>
    /// Replaces the whole selection with one root. Passing null leaves the selection empty, and the
    /// root is not checked for being selectable.
    /// </summary>
    private void SetExclusiveSelectedShape(GameObject shapeRoot)
    {
        selectedShapeRoots.Clear();
        if (shapeRoot != null)
        {
            selectedShapeRoots.Add(shapeRoot);
        }
    }

    private void PruneSelectedShapeRoots()
    {
        // Walks backwards so RemoveAt does not shift unvisited entries and skip any of them.
        for (int i = selectedShapeRoots.Count - 1; i >= 0; i--)
        {
            if (!IsSelectableShapeRoot(selectedShapeRoots[i]))
            {
                selectedShapeRoots.RemoveAt(i);
            }
        }

        // An emptied selection is reseeded with the current shape, so it stays empty only when no
        // selectable current shape exists.
        if (selectedShapeRoots.Count == 0)
        {
            GameObject current = GetCurrentShape();
            if (IsSelectableShapeRoot(current))
            {
                selectedShapeRoots.Add(current);
            }
        }
    }

    /// <summary>
    /// Brings the active wrapper, current shape and selection back into agreement after shapes may
    /// have been destroyed, hidden or untracked. As its last step it either makes a visible root
    /// current or clears all selection state.
    /// </summary>
    private void NormalizeCurrentObjectState()
    {
        // Wrappers are pruned first so that the selection prune and the tracking check below see
        // the updated shapeWrappers list.
        PruneShapeWrappers();
        PruneSelectedShapeRoots();

        // A wrapper that is inactive or no longer tracked cannot stay active, and its external
        // rotation controller is dropped with it.
        if (activeWrapper != null
            && (!activeWrapper.activeInHierarchy || !shapeWrappers.Contains(activeWrapper)))
        {
            activeWrapper = null;
            activeExternalRotationController = null;
        }

        GameObject current = GetCurrentShape();
        Shape4D.Shape4DType shapeType;
        if (current != null && TryGetShapeType(current, out shapeType))
        {
            ShapeDialProfile profile = ResolveShapeDialProfile(current, shapeType, null);
            // A current shape whose profile says it should be hidden is swapped for the first
            // visible root, which may also be null.
            if (!ShouldShapeBeVisible(current, profile))
            {
                current = ResolveFirstVisibleShapeRoot();
            }
        }

        if (current == null)
        {
            current = ResolveFirstVisibleShapeRoot();
        }

        if (current != null)
        {
            // Uses the refreshing overload, so colliders and physics are resynced along with input
            // routing.
            TrySetCurrentShapeRoot(current);
            if (selectedShapeRoots.Count == 0)
            {
                selectedShapeRoots.Add(current);
            }
        }
        else
        {
            // With no visible shape left, every selection and active-wrapper reference is cleared
            // and input routing is updated to match.
            activeWrapper = null;
            activeExternalRotationController = null;
            selectedShapeRoots.Clear();
            UpdateInputRouting();
        }
    }

    /// <summary>
    /// Scans wrappers from the end of the list, so the most recently added visible one wins. The
    /// primary is only a fallback. Example: wrappers [A, B, C] with C inactive and B visible
    /// returns B without checking A.
    /// </summary>
    private GameObject ResolveFirstVisibleShapeRoot()
    {
        for (int i = shapeWrappers.Count - 1; i >= 0; i--)
        {
            GameObject wrapper = shapeWrappers[i];
            if (wrapper == null || !wrapper.activeInHierarchy)
            {
                continue;
            }

            Shape4D.Shape4DType shapeType = ResolveShapeTypeForWrapper(wrapper);
            ShapeDialProfile profile = ResolveShapeDialProfile(wrapper, shapeType);
            if (ShouldShapeBeVisible(wrapper, profile))
            {
                return wrapper;
            }
        }

        if (IsPrimaryShapeLoaded())
        {
            ShapeDialProfile primaryProfile = ResolveShapeDialProfile(primaryRotatable.gameObject, primaryShapeType);
            if (ShouldShapeBeVisible(primaryRotatable.gameObject, primaryProfile))
            {
                return primaryRotatable.gameObject;
            }
        }

        return null;
    }

    /// <summary>
    /// The primary is selectable whenever it is loaded, even while inactive, because hiding it in
    /// multi-shape mode must not drop it from selection. Wrappers must be active and tracked.
    /// </summary>
    private bool IsSelectableShapeRoot(GameObject shapeRoot)
    {
        if (shapeRoot == null)
        {
            return false;
        }

        if (primaryRotatable != null && shapeRoot == primaryRotatable.gameObject)
        {
            return IsPrimaryShapeLoaded();
        }

        return shapeRoot.activeInHierarchy && shapeWrappers.Contains(shapeRoot);
    }

    /// <summary>
    /// Defaults to refreshing grab colliders and physics along with the current-shape switch.
    /// </summary>
    private bool TrySetCurrentShapeRoot(GameObject selectionRoot)
    {
        return TrySetCurrentShapeRoot(selectionRoot, true);
    }

    /// <summary>
    /// Makes the given root the current shape, either the primary or a tracked wrapper, and returns
    /// false for null, an unloaded primary or an untracked object. With refreshInteractionState
    /// false, the grab proxy collider and physics sync are skipped, but input routing is always
    /// updated.
    /// </summary>
    private bool TrySetCurrentShapeRoot(GameObject selectionRoot, bool refreshInteractionState)
    {
        if (selectionRoot == null)
        {
            return false;
        }

        if (primaryRotatable != null && selectionRoot == primaryRotatable.gameObject)
        {
            if (!IsPrimaryShapeLoaded())
            {
                return false;
            }

            activeWrapper = null;
            activeExternalRotationController = null;

            // The primary is shown unless multi-shape mode is on with hiding enabled. In that case
            // this branch leaves its visibility as it is.
            if (!multiShapeMode || !hidePrimaryWhenExternalShapeActive)
            {
                ShowPrimary(true);
            }

            SetCurrentShapeContext(primaryRotatable.gameObject, primaryShapeType, false);
            if (refreshInteractionState)
            {
                RefreshGrabProxyColliderForShape(
                    primaryRotatable.gameObject,
                    primaryShapeType,
                    ResolveShapeDialProfile(primaryRotatable.gameObject, primaryShapeType));
            }
            UpdateInputRouting();
            if (refreshInteractionState)
            {
                SyncShapePhysicsNow();
            }
            return true;
        }

        // Only objects in shapeWrappers qualify. Any other non-primary object is rejected without
        // changing state.
        int index = shapeWrappers.IndexOf(selectionRoot);
        if (index < 0)
        {
            return false;
        }

        activeWrapper = shapeWrappers[index];
        activeExternalRotationController = ResolveExternalRotationController(activeWrapper);
        Shape4D.Shape4DType wrapperShapeType = ResolveShapeTypeForWrapper(activeWrapper);
        SetCurrentShapeContext(activeWrapper, wrapperShapeType, false);
        if (refreshInteractionState)
        {
            RefreshGrabProxyColliderForShape(activeWrapper, wrapperShapeType, ResolveShapeDialProfile(activeWrapper, wrapperShapeType));
        }

        // activeWrapper was just assigned a tracked wrapper, so when hiding is enabled this call
        // hides the primary while a wrapper is current.
        if (primaryRotatable != null && hidePrimaryWhenExternalShapeActive)
        {
            ShowPrimary(activeWrapper == null);
        }

        UpdateInputRouting();
        if (refreshInteractionState)
        {
            SyncShapePhysicsNow();
        }
        return true;
    }

    /// <summary>
    /// Wrapper positions are shown 1-based with the wrapper count, e.g. index 2 of 5 wrappers gives
    /// "Selected shape X (3/5).". A root that is neither the primary nor a tracked wrapper gets no
    /// position.
    /// </summary>
    private string BuildSingleSelectionMessage(GameObject selectionRoot)
    {
        if (primaryRotatable != null && selectionRoot == primaryRotatable.gameObject)
        {
            return "Selected primary shape " + DescribeShapeId(primaryRotatable.gameObject) + ".";
        }

        int wrapperIndex = shapeWrappers.IndexOf(selectionRoot);
        if (wrapperIndex < 0)
        {
            return "Selected shape " + DescribeShapeId(selectionRoot) + ".";
        }

        return string.Format(
            "Selected shape {0} ({1}/{2}).",
            DescribeShapeId(selectionRoot),
            wrapperIndex + 1,
            shapeWrappers.Count);
    }

    private void PublishSelectionScopeMessage()
    {
        // Pruning first means counts reflect live roots, and it may reseed an empty selection with
        // the current shape. The empty message therefore appears only when there is no selectable
        // current shape.
        PruneSelectedShapeRoots();

        if (selectedShapeRoots.Count <= 0)
        {
            GameEventBus.PublishMessage("No objects selected.");
            return;
        }

        if (selectedShapeRoots.Count == 1)
        {
            GameEventBus.PublishMessage(BuildSingleSelectionMessage(selectedShapeRoots[0]));
            return;
        }

        GameEventBus.PublishMessage(string.Format("Selection updated: {0} objects selected.", selectedShapeRoots.Count));
    }

    /// <summary>
    /// Calls the visitor once per live selected root, after pruning, with its resolved type and
    /// dial profile. Roots whose type cannot be resolved are skipped silently.
    /// </summary>
    private void IterateSelectedShapes(Action<GameObject, Shape4D.Shape4DType, ShapeDialProfile> visitor)
    {
        if (visitor == null)
        {
            return;
        }

        PruneShapeWrappers();
        PruneSelectedShapeRoots();

        for (int i = 0; i < selectedShapeRoots.Count; i++)
        {
            GameObject shapeRoot = selectedShapeRoots[i];
            if (shapeRoot == null)
            {
                continue;
            }

            Shape4D.Shape4DType shapeType;
            if (!TryGetSelectionShapeType(shapeRoot, out shapeType))
            {
                continue;
            }

            visitor(shapeRoot, shapeType, ResolveShapeDialProfile(shapeRoot, shapeType));
        }
    }

    /// <summary>
    /// Applies the updater to every default profile first and then to every per-shape runtime
    /// profile. Null entries are skipped.
    /// </summary>
    private void UpdateAllShapeProfiles(Action<ShapeDialProfile> updater)
    {
        if (updater == null)
        {
            return;
        }

        foreach (ShapeDialProfile profile in defaultShapeDialProfiles.Values)
        {
            if (profile != null)
            {
                updater(profile);
            }
        }

        foreach (ShapeDialProfile profile in runtimeShapeProfiles.Values)
        {
            if (profile != null)
            {
                updater(profile);
            }
        }
    }

    /// <summary>
    /// Drops the oldest entry of the undo stack while keeping the order of the rest. ToArray lists
    /// the top first, so pushing back from the second-to-last index down to 0 leaves the newest on
    /// top. Example: pushed A, B, C gives [C, B, A], then B and C are pushed again and A is gone. A
    /// single entry leaves the stack empty.
    /// </summary>
    private void TrimOldestRuntimeUndoState()
    {
        if (runtimeUndoStates.Count <= 0)
        {
            return;
        }

        ShapeLayoutUndoState[] states = runtimeUndoStates.ToArray();
        runtimeUndoStates.Clear();
        for (int i = states.Length - 2; i >= 0; i--)
        {
            runtimeUndoStates.Push(states[i]);
        }
    }

    /// <summary>
    /// Snapshots the whole layout so that Restore can rebuild it. Shapes, the current shape, the
    /// selection and solo state are all keyed by runtime id, because restoring creates new wrapper
    /// objects and references would not survive.
    /// </summary>
    private ShapeLayoutUndoState CaptureObjectLayoutUndoState()
    {
        PruneShapeWrappers();
        PruneSelectedShapeRoots();

        // The next id is clamped to at least 1, so a restored state never hands out id 0 or a
        // negative id.
        ShapeLayoutUndoState state = new ShapeLayoutUndoState
        {
            currentRuntimeId = GetCurrentShapeRuntimeId(),
            nextRuntimeShapeId = Mathf.Max(1, nextRuntimeShapeId),
            multiShapePlacementCount = multiShapePlacementCount,
            currentShapeType = currentShape
        };

        // The primary snapshot is flagged usePrimary, so restore rebuilds it on the primary
        // rotatable and not as a wrapper.
        if (IsPrimaryShapeLoaded())
        {
            state.shapes.Add(CaptureShapeSnapshot(primaryRotatable.gameObject, primaryShapeType, true));
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            GameObject wrapper = shapeWrappers[i];
            if (wrapper == null)
            {
                continue;
            }

            state.shapes.Add(CaptureShapeSnapshot(wrapper, ResolveShapeTypeForWrapper(wrapper), false));
        }

        for (int i = 0; i < selectedShapeRoots.Count; i++)
        {
            // Roots without a positive runtime id cannot be found again on restore, so they drop
            // out of the recorded selection.
            int runtimeId = GetShapeRuntimeId(selectedShapeRoots[i]);
            if (runtimeId > 0)
            {
                state.selectedRuntimeIds.Add(runtimeId);
            }
        }

        foreach (int runtimeId in soloShapeRuntimeIds)
        {
            if (runtimeId > 0)
            {
                state.soloRuntimeIds.Add(runtimeId);
            }
        }

        return state;
    }

    /// <summary>
    /// The profile is cloned before the runtime scale is written into it, so later edits to the
    /// live profile do not change the snapshot. A null root falls back to identity transform
    /// values.
    /// </summary>
    private ShapeInstanceSnapshot CaptureShapeSnapshot(GameObject shapeRoot, Shape4D.Shape4DType shapeType, bool usePrimary)
    {
        ShapeDialProfile profile = CloneShapeDialProfile(ResolveShapeDialProfile(shapeRoot, shapeType));
        PreserveRuntimeScaleInProfile(shapeRoot, profile);
        return new ShapeInstanceSnapshot
        {
            runtimeId = GetShapeRuntimeId(shapeRoot),
            usePrimary = usePrimary,
            active = shapeRoot != null && shapeRoot.activeInHierarchy,
            shapeType = shapeType,
            profile = profile,
            localScale = shapeRoot != null ? shapeRoot.transform.localScale : Vector3.one,
            localRotation = shapeRoot != null ? shapeRoot.transform.localRotation : Quaternion.identity,
            localPosition = shapeRoot != null ? shapeRoot.transform.localPosition : Vector3.zero
        };
    }

    /// <summary>
    /// Tears down all wrappers and runtime maps, then rebuilds shapes in snapshot order. It
    /// restores ids, the current shape, selection and solo state, and finally reapplies every
    /// global visual setting. The suppress flag is cleared in finally, so it is reset even if a
    /// step throws.
    /// </summary>
    private void RestoreObjectLayoutUndoState(ShapeLayoutUndoState state)
    {
        if (state == null)
        {
            return;
        }

        suppressRuntimeUndoCapture = true;
        try
        {
            DestroyAllShapeWrappers();
            runtimeShapeProfiles.Clear();
            runtimeShapeIds.Clear();
            selectedShapeRoots.Clear();
            soloShapeRuntimeIds.Clear();
            activeWrapper = null;
            activeExternalRotationController = null;
            currentShape = state.currentShapeType;
            // Cleared during the rebuild and set to the snapshot's value, clamped at 0, once every
            // shape exists.
            multiShapePlacementCount = 0;

            if (primaryRotatable != null)
            {
                runtimeShapeProfiles.Remove(primaryRotatable.gameObject);
                // The primary starts hidden. Only a snapshot entry that uses the primary shows it
                // again.
                ShowPrimary(false);
            }

            int highestRuntimeId = 0;
            for (int i = 0; i < state.shapes.Count; i++)
            {
                ShapeInstanceSnapshot snapshot = state.shapes[i];
                if (snapshot == null)
                {
                    continue;
                }

                GameObject shapeRoot = snapshot.usePrimary
                    ? RestorePrimaryShapeSnapshot(snapshot)
                    : RestoreWrapperShapeSnapshot(snapshot);
                if (shapeRoot == null)
                {
                    continue;
                }

                // Ids are remapped onto the newly created objects. The highest restored id is
                // tracked so new ids cannot collide with it.
                if (snapshot.runtimeId > 0)
                {
                    runtimeShapeIds[shapeRoot] = snapshot.runtimeId;
                    highestRuntimeId = Mathf.Max(highestRuntimeId, snapshot.runtimeId);
                }
            }

            // Example: a stored next id of 4 with restored ids up to 6 gives 7. A stored 0 with no
            // ids gives 1.
            nextRuntimeShapeId = Mathf.Max(Mathf.Max(1, state.nextRuntimeShapeId), highestRuntimeId + 1);
            multiShapePlacementCount = Mathf.Max(0, state.multiShapePlacementCount);

            GameObject currentRoot = ResolveShapeRootByRuntimeId(state.currentRuntimeId);
            if (currentRoot != null)
            {
                TrySetCurrentShapeRoot(currentRoot);
            }

            // Cleared again so the selection is rebuilt only from the snapshot's ids, whatever the
            // current-shape switch left in it.
            selectedShapeRoots.Clear();
            for (int i = 0; i < state.selectedRuntimeIds.Count; i++)
            {
                GameObject root = ResolveShapeRootByRuntimeId(state.selectedRuntimeIds[i]);
                // Duplicate or unresolved ids are skipped.
                if (root != null && !selectedShapeRoots.Contains(root))
                {
                    selectedShapeRoots.Add(root);
                }
            }

            // Reconciles current and selection: an empty selection takes the current root, a
            // missing current takes the first selected root, and otherwise the current root is put
            // first if it is absent.
            if (selectedShapeRoots.Count == 0 && currentRoot != null)
            {
                selectedShapeRoots.Add(currentRoot);
            }
            else if (currentRoot == null && selectedShapeRoots.Count > 0)
            {
                currentRoot = selectedShapeRoots[0];
                TrySetCurrentShapeRoot(currentRoot);
            }
            else if (currentRoot != null && !selectedShapeRoots.Contains(currentRoot))
            {
                selectedShapeRoots.Insert(0, currentRoot);
            }

            for (int i = 0; i < state.soloRuntimeIds.Count; i++)
            {
                if (state.soloRuntimeIds[i] > 0)
                {
                    soloShapeRuntimeIds.Add(state.soloRuntimeIds[i]);
                }
            }

            if (currentRoot != null)
            {
                // Global dial fields are reloaded from the selected profile so the controls match
                // the restored shape.
                SyncGlobalDialFieldsFromProfile(GetSelectedShapeDialProfile());
            }

            // Every global visual setting is reapplied because the rebuilt shapes were generated
            // from profiles alone.
            ApplyShapeScaleToLoadedShapes();
            ApplyVertexSizeToLoadedShapes();
            ApplyEdgeRenderModesForThickness();
            ApplyEdgeThicknessToLoadedShapes();
            ApplyLabelsForLoadedShapes();
            ApplyVisualChannelsToLoadedShapes();
            ApplyPsychedelicModeToLoadedShapes();
            ApplyColorCycleSpeedToLoadedShapes();
            ApplyDuocylinderColorContinuityToLoadedShapes();
            RefreshGrabProxyCollidersForLoadedShapes();
            UpdateInputRouting();
        }
        finally
        {
            suppressRuntimeUndoCapture = false;
        }
    }

    /// <summary>
    /// Falls back to building a wrapper when there is no primary rotatable or it cannot host the
    /// snapshot's shape type. Setup runs while the primary is shown. The transform is applied after
    /// the model is generated, and the primary is hidden again at the end if the snapshot recorded
    /// it inactive.
    /// </summary>
    private GameObject RestorePrimaryShapeSnapshot(ShapeInstanceSnapshot snapshot)
    {
        if (snapshot == null || primaryRotatable == null || !CanUsePrimaryRotatable(snapshot.shapeType))
        {
            return RestoreWrapperShapeSnapshot(snapshot);
        }

        ShowPrimary(true);
        EnsureKinematicRigidbody(primaryRotatable.gameObject);
        AssignRuntimeShapeDialProfile(primaryRotatable.gameObject, snapshot.shapeType, snapshot.profile);
        primaryRotatable.SetProceduralShape(snapshot.shapeType, false);
        ShapeModel4D model = BuildProceduralModelForShape(snapshot.shapeType, primaryRotatable.gameObject, snapshot.profile);
        ApplyProceduralLineMeshMode(primaryRotatable, snapshot.shapeType, primaryRotatable.gameObject, model, snapshot.profile, false);
        ConfigurePrimaryFaceColliderMode(snapshot.shapeType, model);
        // Without a built model, the rotatable generates its own geometry from the procedural
        // shape set above.
        if (model != null)
        {
            primaryRotatable.SetModel(model, true);
        }
        else
        {
            primaryRotatable.Generate();
        }

        primaryShapeType = snapshot.shapeType;
        Transform shapeTransform = primaryRotatable.transform;
        shapeTransform.localPosition = snapshot.localPosition;
        shapeTransform.localRotation = snapshot.localRotation;
        shapeTransform.localScale = snapshot.localScale;
        ApplyDuocylinderColorContinuity(primaryRotatable, snapshot.shapeType, primaryRotatable.gameObject, snapshot.profile);
        ApplyLabelsForShapeContext(primaryRotatable.gameObject, snapshot.shapeType);
        ApplyVisualChannels(primaryRotatable.gameObject);
        // The profile comes from the resolver, but the on or off state comes from the snapshot's
        // profile, and a null snapshot profile means off.
        ApplyAutoRotationState(
            primaryRotatable.gameObject,
            ResolveShapeDialProfile(primaryRotatable.gameObject, snapshot.shapeType),
            snapshot.profile != null && snapshot.profile.autoRotateEnabled);
        if (!snapshot.active)
        {
            ShowPrimary(false);
        }

        return primaryRotatable.gameObject;
    }

    /// <summary>
    /// Clones the snapshot's profile again, so one snapshot can be restored more than once without
    /// sharing a profile object with a live shape. Returns null when generation fails.
    /// </summary>
    private GameObject RestoreWrapperShapeSnapshot(ShapeInstanceSnapshot snapshot)
    {
        if (snapshot == null)
        {
            return null;
        }

        ShapeDialProfile restoredProfile = CloneShapeDialProfile(snapshot.profile);
        GameObject instance = GenerateShapeInstance(snapshot.shapeType, restoredProfile);
        if (instance == null)
        {
            return null;
        }

        ConfigureTopologicalShapeDefaults(instance, snapshot.shapeType);

        GameObject wrapper = new GameObject("GeometryWrapper");
        wrapper.transform.SetParent(transform, false);
        wrapper.transform.localPosition = snapshot.localPosition;
        wrapper.transform.localRotation = snapshot.localRotation;
        wrapper.transform.localScale = snapshot.localScale;
        // Passing false keeps the instance's own local transform, now relative to the wrapper that
        // carries the snapshot's pose.
        instance.transform.SetParent(wrapper.transform, false);

        EnsureKinematicRigidbody(wrapper);
        AssignRuntimeShapeDialProfile(wrapper, snapshot.shapeType, restoredProfile);
        // Registering in shapeWrappers and wrapperShapeTypes makes the wrapper selectable and lets
        // its type resolve later.
        shapeWrappers.Add(wrapper);
        wrapperShapeTypes[wrapper] = snapshot.shapeType;
        ApplyLabelsForShapeContext(wrapper, snapshot.shapeType);
        ApplyVisualChannels(wrapper);
        ApplyAutoRotationState(
            wrapper,
            ResolveShapeDialProfile(wrapper, snapshot.shapeType),
            restoredProfile != null && restoredProfile.autoRotateEnabled);
        // Activation comes last, so a wrapper recorded inactive is still fully configured before
        // it is hidden.
        wrapper.SetActive(snapshot.active);
        return wrapper;
    }

    /// <summary>
    /// Linear search: the primary is checked first, then wrappers in list order, and the first root
    /// mapped to the id wins. Ids of 0 or below always return null.
    /// </summary>
    private GameObject ResolveShapeRootByRuntimeId(int runtimeId)
    {
        if (runtimeId <= 0)
        {
            return null;
        }

        int mappedRuntimeId;
        if (primaryRotatable != null
            && runtimeShapeIds.TryGetValue(primaryRotatable.gameObject, out mappedRuntimeId)
            && mappedRuntimeId == runtimeId)
        {
            return primaryRotatable.gameObject;
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            GameObject wrapper = shapeWrappers[i];
            if (wrapper != null
                && runtimeShapeIds.TryGetValue(wrapper, out mappedRuntimeId)
                && mappedRuntimeId == runtimeId)
            {
                return wrapper;
            }
        }

        return null;
    }

    private bool TryResolveAutomationTarget(int objectRuntimeId, out GameObject root, out Shape4D.Shape4DType shape)
    {
        // The shape type is preset so it holds the current type when no root is found.
        shape = currentShape;
        // An id of -1 means the current shape. Any other id, including other negatives, is looked
        // up and fails if it is unknown.
        root = objectRuntimeId == -1
            ? GetCurrentShape()
            : ResolveShapeRootByRuntimeId(objectRuntimeId);
        if (root == null || !TryGetShapeType(root, out shape))
        {
            return false;
        }

        // A resolved root is given a runtime id if it lacks one, so later automation calls can
        // address it by id.
        EnsureRuntimeShapeId(root);
        return true;
    }

    private int ResolveAutomationManualMotionRuntimeId(int objectRuntimeId)
    {
        // -1 is replaced by the selected automation object's id. Every other value passes through
        // unchanged.
        return objectRuntimeId != -1
            ? objectRuntimeId
            : GetSelectedAutomationObjectRuntimeId();
    }

    /// <summary>
    /// Removes holds that have expired or have non-positive keys. Expiry uses unscaled time, so
    /// holds run out even while the time scale is zero. A hold ending exactly now is removed, e.g.
    /// an end of 12.5 at time 12.5.
    /// </summary>
    private void CleanupAutomationManualMotionHolds()
    {
        if (automationManualMotionHoldUntil.Count == 0)
        {
            return;
        }

        // Keys are gathered into a reused list and removed afterwards, because removing from a
        // Dictionary while enumerating it throws.
        staleAutomationManualMotionRuntimeIds.Clear();
        float now = Time.unscaledTime;
        foreach (KeyValuePair<int, float> pair in automationManualMotionHoldUntil)
        {
            if (pair.Key <= 0 || pair.Value <= now)
            {
                staleAutomationManualMotionRuntimeIds.Add(pair.Key);
            }
        }

        for (int i = 0; i < staleAutomationManualMotionRuntimeIds.Count; i++)
        {
            automationManualMotionHoldUntil.Remove(staleAutomationManualMotionRuntimeIds[i]);
        }
    }
}
