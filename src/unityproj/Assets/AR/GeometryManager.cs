/*
 * Handles ray picking of loaded shapes, runtime shape ids, selection and deletion hotkeys, vertex
 * labels, and per-shape presentation settings (scale, vertex size, colour-cycle speed, psychedelic
 * and flow flags). The shape roots are the primary rotatable's GameObject plus the entries of
 * shapeWrappers, and most methods that act on all loaded shapes walk both and resolve a
 * ShapeDialProfile for each root. Several dictionaries store each component's or vertex's original
 * value the first time it is touched, so later multipliers scale from that base instead of
 * compounding. Prune and Cleanup methods drop entries whose Unity objects were destroyed; picking
 * prunes before it scans the wrappers.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Shape4D;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Lower priority wins, and a nearer hit breaks ties. The primary is scored first, so a wrapper
    /// replaces it only with a strictly lower priority, or an equal one at a strictly smaller
    /// distance. Example: primary hit at priority 1, distance 2.0; a wrapper whose vertex collider
    /// is hit at priority 0, distance 5.0 wins; a wrapper at priority 1, distance 2.0 does not.
    /// </summary>
    private bool TryResolveShapeSelectionFromRay(Ray ray, float maxDistance, out GameObject selectionRoot)
    {
        selectionRoot = null;
        // Runs first so destroyed wrappers are removed from shapeWrappers before they are scored.
        PruneShapeWrappers();

        // int.MaxValue and infinity act as "no hit yet", so any real score beats them.
        int bestPriority = int.MaxValue;
        float bestDistance = float.PositiveInfinity;

        if (IsPrimaryShapeLoaded() &&
            TryScoreShapeSelectionRay(primaryRotatable.gameObject, ray, maxDistance, out int primaryPriority, out float primaryDistance))
        {
            selectionRoot = primaryRotatable.gameObject;
            bestPriority = primaryPriority;
            bestDistance = primaryDistance;
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            GameObject wrapper = shapeWrappers[i];
            // Inactive wrappers can't be picked; the primary is gated by IsPrimaryShapeLoaded
            // instead of activeInHierarchy.
            if (wrapper == null || !wrapper.activeInHierarchy)
                continue;
            if (!TryScoreShapeSelectionRay(wrapper, ray, maxDistance, out int wrapperPriority, out float wrapperDistance))
                continue;
            if (wrapperPriority > bestPriority)
                continue;
            if (wrapperPriority == bestPriority && wrapperDistance >= bestDistance)
                continue;

            selectionRoot = wrapper;
            bestPriority = wrapperPriority;
            bestDistance = wrapperDistance;
        }

        return selectionRoot != null;
    }

    /// <summary>
    /// Scores one root by its best hit. Each enabled collider hit within maxDistance takes its
    /// priority from GetShapeSelectionColliderPriority, and each enabled renderer whose world
    /// bounds meet the ray counts as priority 1. The lowest priority is kept, then the nearest
    /// distance within it. Returns false, leaving int.MaxValue and infinity, when nothing was hit.
    /// </summary>
    private static bool TryScoreShapeSelectionRay(GameObject shapeRoot, Ray ray, float maxDistance, out int priority, out float distance)
    {
        priority = int.MaxValue;
        distance = float.PositiveInfinity;
        if (shapeRoot == null)
            return false;

        // includeInactive is true, so components under inactive children are listed too; only the
        // component's own enabled flag filters them.
        Collider[] colliders = shapeRoot.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider col = colliders[i];
            if (col == null || !col.enabled)
                continue;
            if (!col.Raycast(ray, out RaycastHit hit, maxDistance))
                continue;

            int colliderPriority = GetShapeSelectionColliderPriority(shapeRoot.transform, col);
            if (colliderPriority > priority)
                continue;
            if (colliderPriority == priority && hit.distance >= distance)
                continue;
            priority = colliderPriority;
            distance = hit.distance;
        }

        Renderer[] renderers = shapeRoot.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer rend = renderers[i];
            if (rend == null || !rend.enabled)
                continue;
            // Bounds are axis-aligned and coarser than colliders, and IntersectRay has no length
            // limit, so maxDistance is checked on the next step.
            if (!rend.bounds.IntersectRay(ray, out float rendererDistance))
                continue;
            if (rendererDistance > maxDistance)
                continue;

            // A bounds hit ranks with ordinary child colliders: better than root or root-body
            // colliders (3) but worse than vertex colliders (0). A vertex collider anywhere along
            // the ray therefore beats a nearer bounds hit.
            const int rendererPriority = 1;
            if (rendererPriority > priority)
                continue;
            if (rendererPriority == priority && rendererDistance >= distance)
                continue;
            priority = rendererPriority;
            distance = rendererDistance;
        }

        return priority != int.MaxValue;
    }

    /// <summary>
    /// Maps a collider to a pick priority: 3 when it sits on the root or its attached rigidbody
    /// does, 0 for a transform named with the "Vertex_" prefix, and 1 otherwise. The root checks
    /// come first, so a root named "Vertex_..." still scores 3. Null input returns int.MaxValue,
    /// which the caller's comparisons always skip.
    /// </summary>
    private static int GetShapeSelectionColliderPriority(Transform shapeRoot, Collider collider)
    {
        if (shapeRoot == null || collider == null)
            return int.MaxValue;

        if (collider.transform == shapeRoot)
            return 3;

        Rigidbody attachedBody = collider.attachedRigidbody;
        if (attachedBody != null && attachedBody.transform == shapeRoot)
            return 3;

        // The match ignores case, so "vertex_3" also counts as a vertex.
        if (collider.transform.name.StartsWith("Vertex_", System.StringComparison.OrdinalIgnoreCase))
            return 0;

        return 1;
    }

    /// <summary>
    /// Unity's overloaded == makes destroyed objects equal null, which is how stale dictionary keys
    /// are found. Keys are gathered first and removed afterwards, because removing from a
    /// Dictionary while enumerating it throws.
    /// </summary>
    private void PruneShapeWrappers()
    {
        List<GameObject> missing = null;
        foreach (var pair in wrapperShapeTypes)
        {
            if (pair.Key == null)
            {
                // The list is allocated only once a stale key turns up, so the usual case
                // allocates nothing.
                missing ??= new List<GameObject>();
                missing.Add(pair.Key);
            }
        }

        if (missing != null)
        {
            for (int i = 0; i < missing.Count; i++)
                wrapperShapeTypes.Remove(missing[i]);
        }

        if (runtimeShapeIds.Count > 0)
        {
            List<GameObject> missingShapeIds = null;
            foreach (var pair in runtimeShapeIds)
            {
                if (pair.Key == null)
                {
                    missingShapeIds ??= new List<GameObject>();
                    missingShapeIds.Add(pair.Key);
                }
            }

            if (missingShapeIds != null)
            {
                for (int i = 0; i < missingShapeIds.Count; i++)
                    runtimeShapeIds.Remove(missingShapeIds[i]);
            }
        }

        shapeWrappers.RemoveAll(wrapper => wrapper == null);
        // If the active wrapper was just pruned, both it and its rotation controller are cleared,
        // so neither keeps referring to a destroyed object.
        if (activeWrapper != null && !shapeWrappers.Contains(activeWrapper))
        {
            activeWrapper = null;
            activeExternalRotationController = null;
        }

        PruneSelectedShapeRoots();
    }

    /// <summary>
    /// Gives each new root the next id and leaves an existing id unchanged, so repeated calls do
    /// nothing. The counter only grows here, so this method never hands out a removed id again.
    /// Example: with nextRuntimeShapeId at 5, a new root gets 5 and the counter becomes 6.
    /// </summary>
    private void EnsureRuntimeShapeId(GameObject shapeRoot)
    {
        if (shapeRoot == null)
            return;

        if (runtimeShapeIds.ContainsKey(shapeRoot))
            return;

        runtimeShapeIds.Add(shapeRoot, nextRuntimeShapeId);
        nextRuntimeShapeId += 1;
    }

    /// <summary>
    /// Labels are cleared first, and the id is read before the runtimeShapeIds entry goes, because
    /// soloShapeRuntimeIds is keyed by that id rather than by the object.
    /// </summary>
    private void RemoveRuntimeShapeId(GameObject shapeRoot)
    {
        if (shapeRoot == null)
            return;

        ClearShapeLabels(shapeRoot);
        int runtimeId = GetShapeRuntimeId(shapeRoot);
        // Only positive ids are removed from the solo set.
        if (runtimeId > 0)
            soloShapeRuntimeIds.Remove(runtimeId);
        runtimeShapeIds.Remove(shapeRoot);
        runtimeShapeProfiles.Remove(shapeRoot);
        selectedShapeRoots.Remove(shapeRoot);
    }

    private string DescribeShapeId(GameObject shapeRoot)
    {
        if (!TryGetShapeRuntimeId(shapeRoot, out int shapeId))
            return "(id unavailable)";

        return $"#{shapeId}";
    }

    /// <summary>
    /// Ignored while a text field has focus, so typing doesn't select or delete shapes.
    /// </summary>
    private void HandleSelectionAndDeletionHotkeys()
    {
        if (IsTextInputFocused())
            return;

        bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        if (enableSelectionHotkeys)
        {
            if (Input.GetKeyDown(selectPreviousShapeKey))
                SelectPreviousShape();
            if (Input.GetKeyDown(selectNextShapeKey))
                SelectNextShape();
        }

        // Shift plus the delete key clears everything and returns at once, so DeleteCurrentShape
        // doesn't also run on the same press.
        if (shiftDeleteAlsoClearsAll && shiftHeld && Input.GetKeyDown(deleteCurrentShapeKey))
        {
            DeleteAllShapes();
            return;
        }

        if (Input.GetKeyDown(deleteCurrentShapeKey))
            DeleteCurrentShape();

        // When both delete keys are bound to the same key, this check is skipped so one press
        // doesn't delete the current shape and then all shapes.
        if (deleteAllShapesKey != deleteCurrentShapeKey && Input.GetKeyDown(deleteAllShapesKey))
            DeleteAllShapes();
    }

    private static bool IsTextInputFocused()
    {
        return UiPointerGuard.IsTextInputFocused();
    }

    /// <summary>
    /// A null instance clears every vertex label, with no scope; otherwise work is scoped to this
    /// shape's key. Only a Tesseract is labelled unless showVertexLabelsForAllShapes is set. Each
    /// label comes from the number after the underscore; if that doesn't parse, the target's
    /// position in the array is used. Example: "Vertex_7" becomes "V7"; an unparsable third target
    /// becomes "V2".
    /// </summary>
    private void ApplyLabelsIfAvailable(GameObject shapeInstance, Shape4DType shape)
    {
        if (labelManager == null)
            return;

        if (shapeInstance == null)
        {
            labelManager.ClearLabels(LabelType.Vertex);
            return;
        }

        string scopeKey = GetLabelScopeKey(shapeInstance);

        if (!showVertexLabelsForAllShapes && shape != Shape4DType.Tesseract)
        {
            labelManager.ClearLabels(LabelType.Vertex, scopeKey);
            return;
        }

        Transform[] targets = CollectRuntimeVertexTargets(shapeInstance.transform);
        if (targets.Length == 0)
        {
            labelManager.ClearLabels(LabelType.Vertex, scopeKey);
            return;
        }

        // A limit of zero or less means every vertex is labelled.
        int maxCount = Mathf.Max(0, maxVertexLabelsPerShape);
        if (maxCount > 0 && targets.Length > maxCount)
            targets = SampleLabelTargetsAcrossShape(targets, maxCount);

        string[] labels = new string[targets.Length];
        for (int i = 0; i < targets.Length; i++)
        {
            // After sampling, the fallback index i is a position in the sampled array, not in the
            // full vertex list.
            int parsedIndex = ParseVertexIndex(targets[i] != null ? targets[i].name : string.Empty);
            labels[i] = parsedIndex != int.MaxValue ? $"V{parsedIndex}" : $"V{i}";
        }

        labelManager.ApplyLabels(LabelType.Vertex, targets, labels, scopeKey);
    }

    /// <summary>
    /// Vertex labels show only when a profile exists, its labelsVisible flag is set and
    /// ShouldShapeBeVisible agrees; otherwise this shape's labels are cleared. Colour is applied
    /// after ApplyLabelsIfAvailable has created or updated the labels.
    /// </summary>
    private void ApplyLabelsForShapeContext(GameObject shapeRoot, Shape4DType shape)
    {
        if (labelManager == null)
            return;

        if (shapeRoot == null)
        {
            labelManager.ClearLabels(LabelType.Vertex);
            return;
        }

        string scopeKey = GetLabelScopeKey(shapeRoot);
        ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape);
        if (profile == null || !profile.labelsVisible || !ShouldShapeBeVisible(shapeRoot, profile))
        {
            labelManager.ClearLabels(LabelType.Vertex, scopeKey);
            return;
        }
        ApplyLabelsIfAvailable(shapeRoot, shape);
        ApplyLabelColorToRoot(shapeRoot, shape, profile);
    }

    /// <summary>
    /// If the current shape's type can't be resolved, all vertex labels are cleared, not just one
    /// scope.
    /// </summary>
    private void ApplyCurrentSelectionLabels()
    {
        if (labelManager == null)
            return;

        GameObject currentShape = GetCurrentShape();
        if (!TryGetShapeType(currentShape, out Shape4DType shapeType))
        {
            labelManager?.ClearLabels(LabelType.Vertex);
            return;
        }

        ApplyLabelsForShapeContext(currentShape, shapeType);
    }

    private void ApplyLabelsForLoadedShapes()
    {
        if (labelManager == null)
            return;

        if (IsPrimaryShapeLoaded())
            ApplyLabelsForShapeContext(primaryRotatable.gameObject, primaryShapeType);

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            if (shapeWrappers[i] == null)
                continue;

            Shape4DType wrapperShapeType = ResolveShapeTypeForWrapper(shapeWrappers[i]);
            ApplyLabelsForShapeContext(shapeWrappers[i], wrapperShapeType);
        }
    }

    private void ClearShapeLabels(GameObject shapeRoot)
    {
        if (labelManager == null || shapeRoot == null)
            return;

        labelManager.ClearLabels(LabelType.Vertex, GetLabelScopeKey(shapeRoot));
    }

    /// <summary>
    /// The instance id written in the invariant culture gives each root its own label scope, so
    /// clearing one shape leaves the other shapes' labels in place.
    /// </summary>
    private static string GetLabelScopeKey(GameObject shapeRoot)
    {
        return shapeRoot != null ? shapeRoot.GetInstanceID().ToString(CultureInfo.InvariantCulture) : string.Empty;
    }

    /// <summary>
    /// Searches the root and all its descendants, inactive ones included, for "Vertex_" names. They
    /// are sorted by numeric suffix and then by ordinal name, so unparsable names (int.MaxValue)
    /// come last. Example: Vertex_10, Vertex_x, Vertex_2 sort as 2, 10, x, whereas a plain string
    /// sort would put 10 before 2.
    /// </summary>
    private static Transform[] CollectRuntimeVertexTargets(Transform root)
    {
        if (root == null)
            return System.Array.Empty<Transform>();

        return root.GetComponentsInChildren<Transform>(true)
            .Where(t => t != null && IsRuntimeVertexName(t.name))
            .OrderBy(t => ParseVertexIndex(t.name))
            .ThenBy(t => t.name, System.StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Picks maxLabels evenly spaced targets that always include the first and last. Example: 10
    /// vertices and maxLabels 4 give lastIndex 9 and span 3, so the indices are round(0), round(3),
    /// round(6) and round(9): 0, 3, 6, 9.
    /// </summary>
    private static Transform[] SampleLabelTargetsAcrossShape(Transform[] vertices, int maxLabels)
    {
        // When no sampling is needed, the input array itself is returned rather than a copy.
        if (vertices == null || vertices.Length == 0 || maxLabels <= 0 || vertices.Length <= maxLabels)
            return vertices ?? System.Array.Empty<Transform>();

        // Handled on its own because span would be 0 and i / span would give 0/0, which is NaN.
        if (maxLabels == 1)
            return new[] { vertices[0] };

        Transform[] sampled = new Transform[maxLabels];
        int lastIndex = vertices.Length - 1;
        float span = maxLabels - 1f;
        for (int i = 0; i < maxLabels; i++)
        {
            // The clamp keeps a rounded index inside the array.
            int sourceIndex = Mathf.Clamp(
                Mathf.RoundToInt(lastIndex * (i / span)),
                0,
                lastIndex
            );
            sampled[i] = vertices[sourceIndex];
        }

        return sampled;
    }

    /// <summary>
    /// The profile may be null here, in which case the colour-cycle speed falls back to
    /// defaultColorCycleSpeedMultiplier. Physics is synced last, after the grab proxy collider has
    /// been rebuilt.
    /// </summary>
    private void RefreshShapePresentation(GameObject shapeRoot, Shape4DType shapeType, ShapeDialProfile profile)
    {
        if (shapeRoot == null)
            return;

        ApplyLabelsForShapeContext(shapeRoot, shapeType);
        ApplyVisualChannels(shapeRoot);
        ApplyPsychedelicModeToRoot(shapeRoot);
        ApplyColorCycleSpeedToRoot(shapeRoot, profile != null ? profile.colorCycleSpeedMultiplier : defaultColorCycleSpeedMultiplier);
        RefreshGrabProxyColliderForShape(shapeRoot, shapeType, profile);
        SyncShapePhysicsNow();
    }

    private static bool IsRuntimeVertexName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        return name.StartsWith("Vertex_", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses the text after the first underscore, allowing a sign and surrounding whitespace, and
    /// returns int.MaxValue when it fails so those names sort last. Examples: "Vertex_12" gives 12,
    /// "Vertex_" gives int.MaxValue, "Vertex_1_2" gives int.MaxValue because "1_2" doesn't parse,
    /// and "Vertex_-3" gives -3.
    /// </summary>
    private static int ParseVertexIndex(string name)
    {
        if (string.IsNullOrEmpty(name))
            return int.MaxValue;

        int underscoreIndex = name.IndexOf('_');
        if (underscoreIndex < 0 || underscoreIndex + 1 >= name.Length)
            return int.MaxValue;

        return int.TryParse(name.Substring(underscoreIndex + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
            ? index
            : int.MaxValue;
    }

    private void ApplyVisualChannelsToLoadedShapes()
    {
        if (IsPrimaryShapeLoaded())
            ApplyVisualChannels(primaryRotatable.gameObject);

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            if (shapeWrappers[i] != null)
                ApplyVisualChannels(shapeWrappers[i]);
        }

        CleanupColliderStateCache();
    }

    /// <summary>
    /// Order matters: ApplyVertexSize reads the root's localScale to compensate vertex size, so the
    /// shape scale has to be set first.
    /// </summary>
    private void ApplyShapeAndVertexSizingToLoadedShapes()
    {
        ApplyShapeScaleToLoadedShapes();
        ApplyVertexSizeToLoadedShapes();
    }

    /// <summary>
    /// Scale is set before vertex size for the same reason as in
    /// ApplyShapeAndVertexSizingToLoadedShapes.
    /// </summary>
    private void ApplyShapePresentationToRoot(GameObject shapeRoot, Shape4DType shape)
    {
        if (shapeRoot == null)
            return;

        ShapeDialProfile profile = ResolveShapeDialProfile(shapeRoot, shape);
        ApplyShapeScaleToRoot(shapeRoot, shape, profile);
        ApplyVertexSize(shapeRoot, profile.vertexSizeMultiplier);
        ApplyVertexColorToRoot(shapeRoot, profile);
        ApplyEdgeColorToRoot(shapeRoot, profile);
        ApplyEdgeThickness(shapeRoot, profile.edgeThicknessMultiplier);
        ApplyDuocylinderColorContinuityToRoot(shapeRoot, shape, profile);
        ApplyPsychedelicModeToRoot(shapeRoot);
        ApplyColorCycleSpeedToRoot(shapeRoot, profile.colorCycleSpeedMultiplier);
        RefreshGrabProxyColliderForShape(shapeRoot, shape, profile);
    }

    /// <summary>
    /// The primary is gated only by a null check here, not by IsPrimaryShapeLoaded.
    /// </summary>
    private void ApplyPsychedelicModeToLoadedShapes()
    {
        if (primaryRotatable != null)
            ApplyPsychedelicModeToRoot(primaryRotatable.gameObject);

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            if (shapeWrappers[i] != null)
                ApplyPsychedelicModeToRoot(shapeWrappers[i]);
        }
    }

    private void ApplyColorCycleSpeedToLoadedShapes()
    {
        if (primaryRotatable != null)
        {
            ApplyColorCycleSpeedToRoot(
                primaryRotatable.gameObject,
                ResolveShapeDialProfile(primaryRotatable.gameObject, primaryShapeType).colorCycleSpeedMultiplier
            );
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            if (shapeWrappers[i] == null)
                continue;

            Shape4DType wrapperShapeType = ResolveShapeTypeForWrapper(shapeWrappers[i]);
            ApplyColorCycleSpeedToRoot(
                shapeWrappers[i],
                ResolveShapeDialProfile(shapeWrappers[i], wrapperShapeType).colorCycleSpeedMultiplier
            );
        }

        CleanupColorCycleCaches();
    }

    /// <summary>
    /// The multiplier is clamped to [0, 4]. Each component's speed is stored the first time it is
    /// visited, with negatives raised to 0, and later calls set the speed to that base times the
    /// multiplier, so repeated calls don't compound. Example: base 0.5 with multiplier 6 is clamped
    /// to 4, giving 2.0; a later multiplier of 1 restores 0.5. Any change made to these fields
    /// after the first visit is overwritten.
    /// </summary>
    private void ApplyColorCycleSpeedToRoot(GameObject root, float shapeMultiplier)
    {
        if (root == null)
            return;

        float clampedShapeMultiplier = Mathf.Clamp(shapeMultiplier, 0f, 4f);

        foreach (Rotatable4DObject rotatable in root.GetComponentsInChildren<Rotatable4DObject>(true))
        {
            if (rotatable == null)
                continue;
            if (!basePsychedelicCycleSpeeds.ContainsKey(rotatable))
                basePsychedelicCycleSpeeds[rotatable] = Mathf.Max(0f, rotatable.psychedelicCycleSpeed);

            rotatable.psychedelicCycleSpeed = basePsychedelicCycleSpeeds[rotatable] * clampedShapeMultiplier;
        }

        foreach (TwistorGenerator twistor in root.GetComponentsInChildren<TwistorGenerator>(true))
        {
            if (twistor == null)
                continue;
            if (!baseTwistorColorCycleSpeeds.ContainsKey(twistor))
                baseTwistorColorCycleSpeeds[twistor] = Mathf.Max(0f, twistor.colorCycleSpeed);

            twistor.colorCycleSpeed = baseTwistorColorCycleSpeeds[twistor] * clampedShapeMultiplier;
        }

        foreach (HopfFibrationGenerator hopfGenerator in root.GetComponentsInChildren<HopfFibrationGenerator>(true))
        {
            if (hopfGenerator == null)
                continue;
            if (!baseHopfFlowSpeeds.ContainsKey(hopfGenerator))
                baseHopfFlowSpeeds[hopfGenerator] = Mathf.Max(0f, hopfGenerator.flowSpeed);

            hopfGenerator.flowSpeed = baseHopfFlowSpeeds[hopfGenerator] * clampedShapeMultiplier;
        }

        foreach (CliffordTorusGenerator torusGenerator in root.GetComponentsInChildren<CliffordTorusGenerator>(true))
        {
            if (torusGenerator == null)
                continue;
            if (!baseTorusFlowSpeeds.ContainsKey(torusGenerator))
                baseTorusFlowSpeeds[torusGenerator] = Mathf.Max(0f, torusGenerator.flowSpeed);

            torusGenerator.flowSpeed = baseTorusFlowSpeeds[torusGenerator] * clampedShapeMultiplier;
        }

        foreach (KleinBottleGenerator kleinGenerator in root.GetComponentsInChildren<KleinBottleGenerator>(true))
        {
            if (kleinGenerator == null)
                continue;
            if (!baseKleinFlowSpeeds.ContainsKey(kleinGenerator))
                baseKleinFlowSpeeds[kleinGenerator] = Mathf.Max(0f, kleinGenerator.flowSpeed);

            kleinGenerator.flowSpeed = baseKleinFlowSpeeds[kleinGenerator] * clampedShapeMultiplier;
        }
    }

    /// <summary>
    /// Empties stale entries from nine caches, including the rotation-speed ones that this code
    /// doesn't fill.
    /// </summary>
    private void CleanupColorCycleCaches()
    {
        CleanupComponentCache(basePsychedelicCycleSpeeds);
        CleanupComponentCache(baseTwistorColorCycleSpeeds);
        CleanupComponentCache(baseHopfFlowSpeeds);
        CleanupComponentCache(baseTorusFlowSpeeds);
        CleanupComponentCache(baseKleinFlowSpeeds);
        CleanupComponentCache(baseTwistorRotationSpeeds);
        CleanupComponentCache(baseHopfRotationSpeeds);
        CleanupComponentCache(baseTorusRotationSpeeds);
        CleanupComponentCache(baseKleinRotationSpeeds);
    }

    /// <summary>
    /// Because T is constrained to UnityEngine.Object, pair.Key == null uses Unity's
    /// destroyed-object check, and stale keys are removed after enumeration ends.
    /// </summary>
    private static void CleanupComponentCache<T>(Dictionary<T, float> cache) where T : Object
    {
        if (cache == null || cache.Count == 0)
            return;

        List<T> missing = null;
        foreach (var pair in cache)
        {
            if (pair.Key == null)
            {
                missing ??= new List<T>();
                missing.Add(pair.Key);
            }
        }

        if (missing == null)
            return;

        for (int i = 0; i < missing.Count; i++)
            cache.Remove(missing[i]);
    }

    /// <summary>
    /// Surface motion is on when the profile enables psychedelic mode or its face effect mode is
    /// anything but Off; without a profile it follows the global psychedelicMode flag. Flow motion
    /// needs a profile plus at least one of hue orbit, edge psychedelic mode, an edge effect mode
    /// other than Off, or auto-rotate. Example: face mode Off with auto-rotate on gives surface
    /// motion off and flow motion on.
    /// </summary>
    private void ApplyPsychedelicModeToRoot(GameObject root)
    {
        if (root == null)
            return;
        Shape4DType shapeType = root == primaryRotatable?.gameObject
            ? primaryShapeType
            : ResolveShapeTypeForWrapper(root);
        ShapeDialProfile profile = ResolveShapeDialProfile(root, shapeType);
        FaceColorEffectMode effectMode = ResolveFaceColorEffectMode(profile);
        bool usePsychedelicAnimation = effectMode != FaceColorEffectMode.Off;
        bool colorOrbitRequested = effectMode == FaceColorEffectMode.HueOrbit;
        bool enableSurfaceMotion = profile != null
            ? profile.psychedelicModeEnabled || usePsychedelicAnimation
            : psychedelicMode;
        bool requestFlowMotion = profile != null && (
            colorOrbitRequested ||
            profile.edgePsychedelicModeEnabled ||
            ResolveEdgeColorEffectMode(profile) != EdgeColorEffectMode.Off ||
            profile.autoRotateEnabled
        );

        foreach (Rotatable4DObject rotatable in root.GetComponentsInChildren<Rotatable4DObject>(true))
        {
            if (rotatable == null)
                continue;

            // Face generation is switched on every time, whatever the mode.
            rotatable.generateModelFaces = true;
            rotatable.generateTesseractFaces = true;
            rotatable.SetPsychedelicAnimation(enableSurfaceMotion);
        }

        // Surface opacity is reapplied only when surface motion is off.
        if (!enableSurfaceMotion)
            ApplySurfaceOpacityToRoot(root, profile);

        CliffordTorusGenerator[] torusGenerators = root.GetComponentsInChildren<CliffordTorusGenerator>(true);
        for (int i = 0; i < torusGenerators.Length; i++)
        {
            if (torusGenerators[i] != null)
                torusGenerators[i].enableFlowMotion = requestFlowMotion;
        }

        KleinBottleGenerator[] kleinGenerators = root.GetComponentsInChildren<KleinBottleGenerator>(true);
        for (int i = 0; i < kleinGenerators.Length; i++)
        {
            if (kleinGenerators[i] != null)
                kleinGenerators[i].enableFlowMotion = requestFlowMotion;
        }

        HopfFibrationGenerator[] hopfGenerators = root.GetComponentsInChildren<HopfFibrationGenerator>(true);
        for (int i = 0; i < hopfGenerators.Length; i++)
        {
            if (hopfGenerators[i] != null)
                hopfGenerators[i].enableFlowMotion = requestFlowMotion;
        }

        TwistorGenerator[] twistorGenerators = root.GetComponentsInChildren<TwistorGenerator>(true);
        for (int i = 0; i < twistorGenerators.Length; i++)
        {
            // Twistor line-colour animation follows the surface-motion flag, not the flow flag.
            if (twistorGenerators[i] != null)
                twistorGenerators[i].animateLineColors = enableSurfaceMotion;
        }
    }

    private void ApplyShapeScaleToLoadedShapes()
    {
        if (primaryRotatable != null)
            ApplyShapeScaleToRoot(primaryRotatable.gameObject, primaryShapeType, ResolveShapeDialProfile(primaryRotatable.gameObject, primaryShapeType));

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            if (shapeWrappers[i] != null)
            {
                Shape4DType wrapperShape = ResolveShapeTypeForWrapper(shapeWrappers[i]);
                ApplyShapeScaleToRoot(shapeWrappers[i], wrapperShape, ResolveShapeDialProfile(shapeWrappers[i], wrapperShape));
            }
        }

        RefreshGrabProxyCollidersForLoadedShapes();
    }

    /// <summary>
    /// Sets a uniform scale from the profile with a floor of 0.1, replacing any non-uniform scale
    /// the root had.
    /// </summary>
    private void ApplyShapeScaleToRoot(GameObject shapeRoot, Shape4DType shapeType, ShapeDialProfile profile = null)
    {
        if (shapeRoot == null)
            return;

        ShapeDialProfile resolvedProfile = profile ?? ResolveShapeDialProfile(shapeRoot, shapeType);
        shapeRoot.transform.localScale = Vector3.one * Mathf.Max(0.1f, resolvedProfile.shapeScale);
    }

    /// <summary>
    /// Writes the root's current scale back into the profile, so a later ApplyShapeScaleToRoot
    /// reproduces it instead of resetting it.
    /// </summary>
    private static void PreserveRuntimeScaleInProfile(GameObject shapeRoot, ShapeDialProfile profile)
    {
        if (shapeRoot == null || profile == null)
            return;

        float uniformScale = ResolveUniformRuntimeScale(shapeRoot.transform.localScale, profile.shapeScale);
        profile.shapeScale = uniformScale;
    }

    /// <summary>
    /// Averages the absolute axis scales. When the average is NaN, infinite or below 0.05, the
    /// fallback is used instead, and both paths are floored at 0.1. Example: (2, -1, 3) averages to
    /// 2; (0.01, 0.01, 0.01) returns max(0.1, fallback).
    /// </summary>
    private static float ResolveUniformRuntimeScale(Vector3 localScale, float fallback)
    {
        float sx = Mathf.Abs(localScale.x);
        float sy = Mathf.Abs(localScale.y);
        float sz = Mathf.Abs(localScale.z);
        float avg = (sx + sy + sz) / 3f;
        if (float.IsNaN(avg) || float.IsInfinity(avg) || avg < 0.05f)
            return Mathf.Max(0.1f, fallback);

        return Mathf.Max(0.1f, avg);
    }

    private void ApplyVertexSizeToLoadedShapes()
    {
        if (IsPrimaryShapeLoaded())
        {
            ShapeDialProfile primaryProfile = ResolveShapeDialProfile(primaryRotatable.gameObject, primaryShapeType);
            float vertexMultiplier = primaryProfile.vertexSizeMultiplier;
            ApplyVertexSize(primaryRotatable.gameObject, vertexMultiplier);
            ApplyVertexColorToRoot(primaryRotatable.gameObject, primaryProfile);
        }

        for (int i = 0; i < shapeWrappers.Count; i++)
        {
            if (shapeWrappers[i] != null)
            {
                Shape4DType wrapperShapeType = ResolveShapeTypeForWrapper(shapeWrappers[i]);
                ShapeDialProfile wrapperProfile = ResolveShapeDialProfile(shapeWrappers[i], wrapperShapeType);
                float vertexMultiplier = wrapperProfile.vertexSizeMultiplier;
                ApplyVertexSize(shapeWrappers[i], vertexMultiplier);
                ApplyVertexColorToRoot(shapeWrappers[i], wrapperProfile);
            }
        }

        CleanupVertexScaleCache();
        RefreshGrabProxyCollidersForLoadedShapes();
    }

    /// <summary>
    /// Vertices scale from their stored base size times the multiplier, which is floored at
    /// MinVertexSizeMultiplier. When the root is scaled above 1, they are also shrunk by 1 / scale
    /// so their world size doesn't grow with the shape. Example: root scale 2 and multiplier 1.5
    /// give a local scale of base × 0.75, a world size of 1.5 × base; at root scale 0.5 there is no
    /// compensation, so local is 1.5 × base.
    /// </summary>
    private void ApplyVertexSize(GameObject root, float shapeVertexMultiplier)
    {
        if (root == null)
            return;

        float clampedMultiplier = Mathf.Max(MinVertexSizeMultiplier, shapeVertexMultiplier);
        // A fallback of 1 means a degenerate root scale applies no compensation.
        float runtimeScale = ResolveUniformRuntimeScale(root.transform.localScale, 1f);
        float compensationScale = runtimeScale > 1f ? (1f / runtimeScale) : 1f;
        Transform[] vertexTransforms = root.GetComponentsInChildren<Transform>(true);

        foreach (Transform t in vertexTransforms)
        {
            if (!IsVertexTransform(t))
                continue;

            // The first size seen is stored as the base, so repeated calls scale from the original
            // rather than compounding.
            if (!baseVertexScales.ContainsKey(t))
                baseVertexScales[t] = t.localScale;

            t.localScale = baseVertexScales[t] * (clampedMultiplier * compensationScale);
        }
    }

    private void CleanupVertexScaleCache()
    {
        if (baseVertexScales.Count == 0)
            return;

        List<Transform> missing = null;
        foreach (var pair in baseVertexScales)
        {
            if (pair.Key == null)
            {
                missing ??= new List<Transform>();
                missing.Add(pair.Key);
            }
        }

        if (missing == null)
            return;

        for (int i = 0; i < missing.Count; i++)
            baseVertexScales.Remove(missing[i]);
    }

    /// <summary>
    /// Matches any name that starts with "Vertex", which is broader than IsRuntimeVertexName's
    /// "Vertex_" prefix; "VertexMarker" passes here but not there.
    /// </summary>
    private static bool IsVertexTransform(Transform target)
    {
        if (target == null || string.IsNullOrEmpty(target.name))
            return false;

        return target.name.StartsWith("Vertex", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks from the target up through its parents, returning true at the first name that contains
    /// "vertex" in any case. The walk stops after checking root; if root is null or isn't an
    /// ancestor, it goes on to the top of the hierarchy.
    /// </summary>
    private static bool IsVertexVisualObject(GameObject target, GameObject root)
    {
        if (target == null)
            return false;

        Transform probe = target.transform;
        while (probe != null)
        {
            string name = probe.name;
            if (!string.IsNullOrEmpty(name) &&
                (name.IndexOf("vertex", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                 IsRuntimeVertexName(name)))
            {
                return true;
            }

            if (root != null && probe.gameObject == root)
                break;

            probe = probe.parent;
        }
        return false;
    }
}
