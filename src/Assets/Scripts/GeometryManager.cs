/*
 * Manages 4D auto-rotation, custom shape import and the per-shape size, thickness and colour-speed
 * settings for the shapes this manager loads. Wander rotation keeps its enabled planes as a
 * bitmask whose bit i stands for AutoRotateWanderPlanes[i]; the sanitize, count, first-enabled and
 * pick helpers all read that same layout. Live wander data sits in autoRotateWanderStates, keyed
 * by shape root, and is pruned once a root is gone or wander is off. Each ShapeDialProfile holds
 * one shape's settings; setters write the profile first, then copy the selected shape's value into
 * the matching manager field, then reapply visuals and grab colliders, and call
 * SyncShapePhysicsNow last.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour {
    /// <summary>
    /// Picks a wander plane other than the current one when the mask allows it. Example: enabled
    /// bits 0, 1 and 3 with the current plane at index 1 leave bits 0 and 3; the integer
    /// Random.Range(0, 2) returns 0 or 1, and 1 skips bit 0 and returns AutoRotateWanderPlanes[3].
    /// </summary>
    private static RotationPlane4D PickAutoRotateWanderPlane(RotationPlane4D currentPlane, int enabledPlaneMask) {
        RotationPlane4D sanitizedCurrentPlane = SanitizeRotationPlane(currentPlane);
        int mask = SanitizeAutoRotateWanderPlaneMask(enabledPlaneMask, sanitizedCurrentPlane);
        // With one plane or none enabled there is nothing to switch to, so the single enabled
        // plane is kept, or the fallback plane when no array bit is set.
        if (CountEnabledAutoRotateWanderPlanes(mask) <= 1) {
            return FirstEnabledAutoRotateWanderPlane(mask, sanitizedCurrentPlane);
        }

        int currentBit = AutoRotateWanderPlaneBit(sanitizedCurrentPlane);
        // The current plane's bit is cleared only if it is set, so a mask that lacks the current
        // plane draws from all of its planes.
        int candidateMask = (mask & currentBit) != 0 ? mask & ~currentBit : mask;
        int enabledCount = CountEnabledAutoRotateWanderPlanes(candidateMask);
        if (enabledCount <= 0) {
            return sanitizedCurrentPlane;
        }

        // Random.Range with int arguments excludes the upper bound, so selectedOffset counts from
        // zero over the set bits, lowest index first.
        int selectedOffset = UnityEngine.Random.Range(0, enabledCount);
        for (int i = 0; i < AutoRotateWanderPlanes.Length; i++) {
            if ((candidateMask & (1 << i)) == 0) {
                continue;
            }
            if (selectedOffset == 0) {
                return AutoRotateWanderPlanes[i];
            }
            selectedOffset--;
        }

        // Reached only if the walk finds no set bit at the drawn offset; it then falls back to the
        // lowest enabled plane.
        return FirstEnabledAutoRotateWanderPlane(mask, sanitizedCurrentPlane);
    }

    /// <summary>
    /// Maps a plane to its single mask bit by its index in AutoRotateWanderPlanes. The plane is
    /// sanitized first, so values outside the six named planes are looked up as YW.
    /// </summary>
    private static int AutoRotateWanderPlaneBit(RotationPlane4D plane) {
        RotationPlane4D sanitized = SanitizeRotationPlane(plane);
        int index = Array.IndexOf(AutoRotateWanderPlanes, sanitized);
        if (index < 0) {
            // A plane not found in the array gets the fixed value 16 rather than an index bit.
            return 16;
        }
        return 1 << index;
    }

    /// <summary>
    /// Keeps only the bits inside AutoRotateWanderAllPlaneMask. An empty result becomes the
    /// fallback plane's bit, so callers never get zero; that bit is not masked again.
    /// </summary>
    private static int SanitizeAutoRotateWanderPlaneMask(int enabledPlaneMask, RotationPlane4D fallbackPlane = RotationPlane4D.YW) {
        int mask = enabledPlaneMask & AutoRotateWanderAllPlaneMask;
        if (mask == 0) {
            mask = AutoRotateWanderPlaneBit(fallbackPlane);
        }

        return mask;
    }

    /// <summary>
    /// Counts only bits that are both inside the all-plane mask and below
    /// AutoRotateWanderPlanes.Length; higher bits are ignored.
    /// </summary>
    private static int CountEnabledAutoRotateWanderPlanes(int enabledPlaneMask) {
        int mask = enabledPlaneMask & AutoRotateWanderAllPlaneMask;
        int count = 0;
        for (int i = 0; i < AutoRotateWanderPlanes.Length; i++) {
            if ((mask & (1 << i)) != 0) {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Returns the enabled plane with the lowest array index. The fallback return covers a
    /// sanitized mask with no bit inside the array, such as a fallback bit of 16.
    /// </summary>
    private static RotationPlane4D FirstEnabledAutoRotateWanderPlane(int enabledPlaneMask, RotationPlane4D fallbackPlane = RotationPlane4D.YW) {
        int mask = SanitizeAutoRotateWanderPlaneMask(enabledPlaneMask, fallbackPlane);
        for (int i = 0; i < AutoRotateWanderPlanes.Length; i++) {
            if ((mask & (1 << i)) != 0) {
                return AutoRotateWanderPlanes[i];
            }
        }

        return SanitizeRotationPlane(fallbackPlane);
    }

    /// <summary>
    /// Builds a comma-separated list of enabled plane names in array order, for display. Because
    /// the mask is sanitized against YW, an empty input lists YW rather than nothing.
    /// </summary>
    private static string FormatAutoRotateWanderPlaneMask(int enabledPlaneMask) {
        int mask = SanitizeAutoRotateWanderPlaneMask(enabledPlaneMask);
        string result = string.Empty;
        for (int i = 0; i < AutoRotateWanderPlanes.Length; i++) {
            if ((mask & (1 << i)) == 0) {
                continue;
            }
            result = string.IsNullOrEmpty(result)
                ? AutoRotateWanderPlanes[i].ToString()
                : $"{result}, {AutoRotateWanderPlanes[i]}";
        }

        // "None" is shown only when no set bit maps to an array entry.
        return string.IsNullOrEmpty(result) ? "None" : result;
    }

    /// <summary>
    /// Static colour-cycle multipliers are kept within 0 to 4.
    /// </summary>
    public static float ClampColorCycleSpeed(float value) {
        return Mathf.Clamp(value, 0f, 4f);
    }

    /// <summary>
    /// Wander colour speeds use a narrower range of 0 to 2, the same range the slider mapping below
    /// works over.
    /// </summary>
    public static float ClampWanderColorCycleSpeed(float value) {
        return Mathf.Clamp(value, 0f, 2f);
    }

    /// <summary>
    /// Maps a slider in 0..2 to a wander colour speed along a power curve. The slider is scaled to
    /// 0..1, raised to WanderColorSpeedSliderExponent and scaled back by 2, so slider 0 gives 0 and
    /// slider 2 gives 2, while slider 1 gives 2 × 0.5 to that exponent.
    /// </summary>
    public static float EvaluateWanderColorSpeedFromSlider(float sliderValue) {
        float normalized = Mathf.Clamp01(sliderValue / 2f);
        return ClampWanderColorCycleSpeed(2f * Mathf.Pow(normalized, WanderColorSpeedSliderExponent));
    }

    /// <summary>
    /// Inverse of EvaluateWanderColorSpeedFromSlider: it uses the reciprocal exponent, so a speed
    /// converted to a slider value and back returns the same speed within the 0..2 range.
    /// </summary>
    public static float EvaluateWanderColorSpeedSliderValue(float speed) {
        float normalized = Mathf.Clamp01(ClampWanderColorCycleSpeed(speed) / 2f);
        return 2f * Mathf.Pow(normalized, 1f / WanderColorSpeedSliderExponent);
    }

    /// <summary>
    /// Gives the colour speed a shape should run at right now. A wander shape whose state already
    /// holds runtime values uses its current wander speed; every other case uses the profile
    /// multiplier, or 1 when there is no profile.
    /// </summary>
    private float ResolveColorCycleSpeedForRoot(GameObject root, ShapeDialProfile profile) {
        if (root != null && profile != null && profile.autoRotateWanderEnabled &&
            autoRotateWanderStates.TryGetValue(root, out AutoRotateWanderState wanderState) &&
            wanderState != null && wanderState.hasRuntimeValues) {
            return ClampWanderColorCycleSpeed(wanderState.currentColorCycleSpeed);
        }

        return ClampColorCycleSpeed(profile != null ? profile.colorCycleSpeedMultiplier : 1f);
    }

    /// <summary>
    /// Fixes a profile's wander settings in place. Each min/max pair is clamped, and then max is
    /// raised to min when they are inverted; for example min 3 and max 1 both end up 3.
    /// </summary>
    private static void SanitizeAutoRotateWanderRange(ShapeDialProfile profile) {
        if (profile == null) {
            return;
        }

        profile.autoRotateWanderMinSpeed = Mathf.Clamp(profile.autoRotateWanderMinSpeed, 0f, 4f);
        profile.autoRotateWanderMaxSpeed = Mathf.Clamp(profile.autoRotateWanderMaxSpeed, 0f, 4f);
        if (profile.autoRotateWanderMaxSpeed < profile.autoRotateWanderMinSpeed) {
            profile.autoRotateWanderMaxSpeed = profile.autoRotateWanderMinSpeed;
        }

        profile.autoRotateWanderMinColorCycleSpeed = ClampWanderColorCycleSpeed(profile.autoRotateWanderMinColorCycleSpeed);
        profile.autoRotateWanderMaxColorCycleSpeed = ClampWanderColorCycleSpeed(profile.autoRotateWanderMaxColorCycleSpeed);
        if (profile.autoRotateWanderMaxColorCycleSpeed < profile.autoRotateWanderMinColorCycleSpeed) {
            profile.autoRotateWanderMaxColorCycleSpeed = profile.autoRotateWanderMinColorCycleSpeed;
        }

        // Wander target durations stay between 0.35 and 12 seconds, with the same rule that max is
        // never below min.
        profile.autoRotateWanderMinTargetSeconds = Mathf.Clamp(profile.autoRotateWanderMinTargetSeconds, 0.35f, 12f);
        profile.autoRotateWanderMaxTargetSeconds = Mathf.Clamp(profile.autoRotateWanderMaxTargetSeconds, 0.35f, 12f);
        if (profile.autoRotateWanderMaxTargetSeconds < profile.autoRotateWanderMinTargetSeconds) {
            profile.autoRotateWanderMaxTargetSeconds = profile.autoRotateWanderMinTargetSeconds;
        }

        // The mask falls back to the profile's own wander plane when it is empty. If the stored
        // plane is then not among the enabled bits, it moves to the lowest enabled plane; for
        // example, with only index 2 enabled, a plane at index 0 becomes
        // AutoRotateWanderPlanes[2].
        profile.autoRotateWanderPlaneMask = SanitizeAutoRotateWanderPlaneMask(profile.autoRotateWanderPlaneMask, profile.autoRotateWanderPlane);
        if ((profile.autoRotateWanderPlaneMask & AutoRotateWanderPlaneBit(profile.autoRotateWanderPlane)) == 0) {
            profile.autoRotateWanderPlane = FirstEnabledAutoRotateWanderPlane(profile.autoRotateWanderPlaneMask, profile.autoRotateWanderPlane);
        }
    }

    /// <summary>
    /// Drops wander state for roots that were destroyed, have no shape type, have no profile or no
    /// longer have wander on. Keys are gathered first and removed afterwards, because changing a
    /// Dictionary while enumerating its Keys throws.
    /// </summary>
    private void CleanupAutoRotateWanderState() {
        if (autoRotateWanderStates.Count <= 0) {
            return;
        }

        List<GameObject> staleKeys = null;
        foreach (GameObject root in autoRotateWanderStates.Keys) {
            // The root == null test uses Unity's overloaded equality, so it also matches destroyed
            // GameObjects that are still stored as keys.
            if (root == null || !TryGetShapeType(root, out Shape4D.Shape4DType shapeType)) {
                // The list is created only when the first stale key is found, so a pass that finds
                // nothing allocates nothing.
                staleKeys ??= new List<GameObject>();
                staleKeys.Add(root);
                continue;
            }

            ShapeDialProfile profile = ResolveShapeDialProfile(root, shapeType);
            if (profile == null || !profile.autoRotateWanderEnabled) {
                staleKeys ??= new List<GameObject>();
                staleKeys.Add(root);
            }
        }

        if (staleKeys == null) {
            return;
        }

        for (int i = 0; i < staleKeys.Count; i++) {
            autoRotateWanderStates.Remove(staleKeys[i]);
        }
    }

    /// <summary>
    /// Pushes the current shape's auto-rotation settings into a TesseractRotator on its rotation
    /// controller. The rotator is added on demand, then its controller and manager references are
    /// set, so it is fully wired after this call.
    /// </summary>
    private void ApplyRotatableAutoRotation(bool enabled) {
        GameObject currentShape = GetCurrentShape();
        if (currentShape == null || !TryGetShapeType(currentShape, out Shape4D.Shape4DType shapeType)) {
            return;
        }

        // The profile may be null here; the ternaries below then use the selected W plane and a
        // speed of 1.
        ShapeDialProfile profile = ResolveShapeDialProfile(currentShape, shapeType);
        ApplyAutoRotationState(currentShape, profile, enabled);

        Rotatable4DController rotationController = ResolveRotationControllerForShape(currentShape);
        if (rotationController == null) {
            return;
        }

        TesseractRotator rotator = rotationController.GetComponent<TesseractRotator>();
        if (rotator == null) {
            rotator = rotationController.gameObject.AddComponent<TesseractRotator>();
        }

        rotator.controller = rotationController;
        rotator.geometryManager = this;
        // Wander rotation may use any of the six planes. Plain auto-rotation uses the profile's W
        // plane, which SanitizeWPlane limits to XW, YW or ZW.
        RotationPlane4D sx = profile != null && profile.autoRotateWanderEnabled
            ? SanitizeRotationPlane(profile.autoRotateWanderPlane)
            : GetSelectedShapeWRotationPlane();
        rotator.autoRotatePlane = RotationPlaneInput.ToAxes(sx);
        // A temporary pause keeps the rotator still even when auto-rotation is enabled, without
        // changing the profile flag.
        rotator.autoRotate = enabled && !IsShapeAutoRotationTemporarilyPaused(currentShape);
        rotator.autoRotateSpeed = profile != null
            ? Mathf.Clamp(profile.autoRotateSpeed, 0f, 4f)
            : 1f;
    }

    public RotationPlane4D GetSelectedShapeWRotationPlane() {
        return GetSelectedShapeDialProfile().xrWRotationPlane;
    }

    /// <summary>
    /// Sets the W rotation plane for the selected shape only. Values without a W axis become YW. An
    /// unchanged plane returns early, so the rotator is not refreshed and no message is sent.
    /// </summary>
    public void SetSelectedShapeWRotationPlane(RotationPlane4D plane, bool publishStatusMessage = true) {
        RotationPlane4D sanitized = SanitizeWPlane(plane);
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        if (profile.xrWRotationPlane == sanitized) {
            return;
        }

        profile.xrWRotationPlane = sanitized;
        // Refreshing with the profile's own enabled flag moves the rotator to the new plane
        // without turning auto-rotation on or off.
        ApplyRotatableAutoRotation(profile.autoRotateEnabled);

        if (publishStatusMessage) {
            GameEventBus.PublishMessage($"4D plane: {sanitized} (right stick Y / auto-rotate)");
        }
    }
    /// <summary>
    /// Sets the W plane for every selected shape. Only the current shape's rotator is refreshed at
    /// once; the other shapes change only in their profiles. The message is sent only if at least
    /// one profile actually changed.
    /// </summary>
    public void SetSelectionWRotationPlane(RotationPlane4D plane, bool publishStatusMessage = true) {
        RotationPlane4D sanitized = SanitizeWPlane(plane);
        bool changed = false;
        IterateSelectedShapes((shapeRoot, shapeType, profile) => {
            if (profile.xrWRotationPlane == sanitized) {
                return;
            }

            profile.xrWRotationPlane = sanitized;
            if (shapeRoot == GetCurrentShape()) {
                ApplyRotatableAutoRotation(profile.autoRotateEnabled);
            }
            changed = true;
        });
        if (changed && publishStatusMessage) {
            GameEventBus.PublishMessage($"4D plane: {sanitized} ({GetSelectionCount()} selected)");
        }
    }
    /// <summary>
    /// Keeps only planes that include W. Any other value, including the three spatial planes,
    /// becomes YW.
    /// </summary>
    private static RotationPlane4D SanitizeWPlane(RotationPlane4D plane) {
        switch (plane) {
            case RotationPlane4D.XW:
            case RotationPlane4D.YW:
            case RotationPlane4D.ZW:
                return plane;
            default:
                return RotationPlane4D.YW;
        }
    }

    /// <summary>
    /// Accepts the six named rotation planes and maps any other enum value to YW, so later lookups
    /// in AutoRotateWanderPlanes work on a known plane.
    /// </summary>
    private static RotationPlane4D SanitizeRotationPlane(RotationPlane4D plane) {
        switch (plane) {
            case RotationPlane4D.XY:
            case RotationPlane4D.XZ:
            case RotationPlane4D.XW:
            case RotationPlane4D.YZ:
            case RotationPlane4D.YW:
            case RotationPlane4D.ZW:
                return plane;
            default:
                return RotationPlane4D.YW;
        }
    }

    public bool HasCustomShapeOverride() {
        return customShapeOverrideModel != null && customShapeOverrideModel.IsValid();
    }

    /// <summary>
    /// A usable OBJ source needs both arrays, at least three vertices and at least one face. Later
    /// checks of each face assume SetCustomImportedObjPrismSource has already validated it.
    /// </summary>
    public bool HasCustomImportedObjPrismSource() {
        return customImportedObjSourceVertices != null &&
               customImportedObjSourceFaces != null &&
               customImportedObjSourceVertices.Length >= 3 &&
               customImportedObjSourceFaces.Length >= 1;
    }

    public string GetCustomShapeSourceLabel() {
        return customShapeSourceLabel ?? string.Empty;
    }

    /// <summary>
    /// Installs a ready-made 4D model as the custom shape. A clone of the caller's model is stored
    /// rather than the instance itself. The stored OBJ source is cleared, so the OBJ-based
    /// TryCreate methods return false until a new source is set.
    /// </summary>
    public bool SetCustomShapeModel(ShapeModel4D model, string sourceLabel, bool loadImmediately = true, bool showStatusMessages = true) {
        if (model == null || !model.IsValid()) {
            if (showStatusMessages) {
                GameEventBus.PublishMessage("Custom shape model is invalid.");
            }
            return false;
        }

        ShapeModel4D clone = CloneShapeModel(model);
        // The clone is checked again, and nothing is stored if it is missing or invalid.
        if (clone == null || !clone.IsValid()) {
            if (showStatusMessages) {
                GameEventBus.PublishMessage("Could not clone custom shape model.");
            }
            return false;
        }

        customShapeOverrideModel = clone;
        customImportedObjSourceVertices = null;
        customImportedObjSourceFaces = null;
        customShapeSourceLabel = string.IsNullOrWhiteSpace(sourceLabel)
            ? "custom shape"
            : sourceLabel.Trim();
        // The default Custom profile must exist before LoadShape or any later profile lookup for
        // Custom.
        EnsureDefaultShapeDialProfile(Shape4D.Shape4DType.Custom);

        // Deferred loading stores the model and reports its counts; the shape appears only on a
        // later LoadShape, for example through ReapplyCustomShapeOverride.
        if (!loadImmediately) {
            if (showStatusMessages) {
                GameEventBus.PublishMessage(
                    $"Custom shape ready: {customShapeSourceLabel} ({clone.VertexCount}V/{clone.EdgeCount}E/{clone.FaceCount}F)"
                );
            }
            return true;
        }

        LoadShape(Shape4D.Shape4DType.Custom);
        return true;
    }

    /// <summary>
    /// Stores an OBJ vertex/face source and builds a 4D model from it. The input is copied into new
    /// arrays and checked face by face. The model is built with a profile seeded from the Custom
    /// defaults, and state is stored only after that build gives valid topology.
    /// </summary>
    public bool SetCustomImportedObjPrismSource(
        IReadOnlyList<Vector3> sourceVertices,
        IReadOnlyList<int[]> sourceFaces,
        string sourceLabel,
        bool loadImmediately = true,
        bool showStatusMessages = true
    ) {
        if (sourceVertices == null || sourceFaces == null || sourceVertices.Count < 3 || sourceFaces.Count == 0) {
            if (showStatusMessages) {
                GameEventBus.PublishMessage("Custom OBJ prism source is invalid.");
            }
            return false;
        }

        Vector3[] verticesCopy = new Vector3[sourceVertices.Count];
        for (int i = 0; i < sourceVertices.Count; i++) {
            verticesCopy[i] = sourceVertices[i];
        }

        int[][] facesCopy = new int[sourceFaces.Count][];
        for (int i = 0; i < sourceFaces.Count; i++) {
            int[] sourceFace = sourceFaces[i];
            // One face with fewer than three indices rejects the whole import before any field
            // changes, so the earlier source stays in place.
            if (sourceFace == null || sourceFace.Length < 3) {
                if (showStatusMessages) {
                    GameEventBus.PublishMessage("Custom OBJ prism source contains an invalid face.");
                }
                return false;
            }

            facesCopy[i] = new int[sourceFace.Length];
            Array.Copy(sourceFace, facesCopy[i], sourceFace.Length);
        }

        // Creating the default first makes the TryGetValue below normally succeed.
        // CreateDefaultShapeDialProfile covers the case where it still does not.
        EnsureDefaultShapeDialProfile(Shape4D.Shape4DType.Custom);
        ShapeDialProfile seededProfile = defaultShapeDialProfiles.TryGetValue(Shape4D.Shape4DType.Custom, out ShapeDialProfile defaultCustomProfile)
            ? CloneShapeDialProfile(defaultCustomProfile)
            : CreateDefaultShapeDialProfile(Shape4D.Shape4DType.Custom);
        // The mesh mode, prism scale and W half-length on the seeded profile are replaced with the
        // resolved defaults and then sanitized. The seeded profile is used only for this build and
        // is not stored here.
        seededProfile.customImportMeshModeIndex = ResolveDefaultCustomImportMeshModeIndex();
        seededProfile.customImportMeshPrismScale = ResolveDefaultCustomImportMeshPrismScale();
        seededProfile.customImportMeshPrismHalfLengthW = ResolveDefaultCustomImportMeshPrismHalfLengthW();
        SanitizeShapeDialProfileForShape(Shape4D.Shape4DType.Custom, seededProfile);

        ShapeModel4D importedModel = ShapeModelFactory4D.CreateCustomImportMesh4D(
            seededProfile.customImportMeshModeIndex,
            verticesCopy,
            facesCopy,
            seededProfile.customImportMeshPrismScale,
            seededProfile.customImportMeshPrismHalfLengthW,
            seededProfile.sdfSliceW,
            seededProfile.sdfSliceThickness
        );
        if (importedModel == null || !importedModel.IsValid()) {
            if (showStatusMessages) {
                GameEventBus.PublishMessage("Custom OBJ prism source could not generate valid 4D topology.");
            }
            return false;
        }

        // Source arrays, model and label are committed together only after a valid build. The
        // stored model is a clone of the built one, while the counts in the message below come
        // from the built model.
        customImportedObjSourceVertices = verticesCopy;
        customImportedObjSourceFaces = facesCopy;
        customShapeOverrideModel = CloneShapeModel(importedModel);
        customShapeSourceLabel = string.IsNullOrWhiteSpace(sourceLabel)
            ? "OBJ mesh import"
            : sourceLabel.Trim();

        if (!loadImmediately) {
            if (showStatusMessages) {
                GameEventBus.PublishMessage(
                    $"Custom OBJ import ready: {customShapeSourceLabel} ({importedModel.VertexCount}V/{importedModel.EdgeCount}E/{importedModel.FaceCount}F)"
                );
            }
            return true;
        }

        LoadShape(Shape4D.Shape4DType.Custom);
        return true;
    }

    /// <summary>
    /// Reloads the stored custom model as the active shape; nothing happens, apart from an optional
    /// message, when no valid override is stored.
    /// </summary>
    public bool ReapplyCustomShapeOverride(bool showStatusMessages = true) {
        if (!HasCustomShapeOverride()) {
            if (showStatusMessages) {
                GameEventBus.PublishMessage("No custom shape imported yet.");
            }
            return false;
        }

        LoadShape(Shape4D.Shape4DType.Custom);
        return true;
    }

    /// <summary>
    /// Builds a fresh prism model from the stored OBJ source with the given size. On false, model
    /// is null when there is no source, but may be a non-null invalid model when the build fails.
    /// </summary>
    public bool TryCreateCustomImportedObjPrismModel(float targetHalfExtent, float halfLengthW, out ShapeModel4D model) {
        if (!HasCustomImportedObjPrismSource()) {
            model = null;
            return false;
        }

        model = ShapeModelFactory4D.CreateMeshPrism4D(
            customImportedObjSourceVertices,
            customImportedObjSourceFaces,
            targetHalfExtent,
            halfLengthW
        );
        return model != null && model.IsValid();
    }

    /// <summary>
    /// Overload that uses slice W 0 and ribbon thickness 0.08.
    /// </summary>
    public bool TryCreateCustomImportedObjModel(int modeIndex, float targetHalfExtent, float halfLengthW, out ShapeModel4D model) {
        return TryCreateCustomImportedObjModel(modeIndex, targetHalfExtent, halfLengthW, 0f, 0.08f, out model);
    }

    /// <summary>
    /// Builds a model in the given import mode from the stored OBJ source. It does not change the
    /// stored override model or the profile.
    /// </summary>
    public bool TryCreateCustomImportedObjModel(
        int modeIndex,
        float targetHalfExtent,
        float halfLengthW,
        float sliceW,
        float ribbonThickness,
        out ShapeModel4D model
    ) {
        if (!HasCustomImportedObjPrismSource()) {
            model = null;
            return false;
        }

        model = ShapeModelFactory4D.CreateCustomImportMesh4D(
            modeIndex,
            customImportedObjSourceVertices,
            customImportedObjSourceFaces,
            targetHalfExtent,
            halfLengthW,
            sliceW,
            ribbonThickness
        );
        return model != null && model.IsValid();
    }

    /// <summary>
    /// Sets the selected shape's scale, with a floor of 0.1, and reapplies it to that shape alone.
    /// Unlike the selection-wide setter, it publishes no status message.
    /// </summary>
    public void SetShapeScale(float value) {
        GameObject activeSelectedShape = GetCurrentShape();
        Shape4D.Shape4DType activeSelectedShapeType = GetSelectedShapeType();
        ShapeDialProfile activeSelectedProfile = GetSelectedShapeDialProfile();
        activeSelectedProfile.shapeScale = Mathf.Max(0.1f, value);
        shapeScale = activeSelectedProfile.shapeScale;
        ApplyShapeScaleToRoot(activeSelectedShape, activeSelectedShapeType, activeSelectedProfile);
        RefreshGrabProxyColliderForShape(activeSelectedShape, activeSelectedShapeType, activeSelectedProfile);
        SyncShapePhysicsNow();
    }

    /// <summary>
    /// Multiplies every selected shape's scale. The multiplier's floor is MinVertexSizeMultiplier
    /// and each result's floor is 0.1. The first pass only writes the new values and notes whether
    /// any changed; the second pass reapplies visuals and colliders to all selected shapes.
    /// </summary>
    public void ScaleSelectedShapes(float multiplier) {
        float clampedMultiplier = Mathf.Max(MinVertexSizeMultiplier, multiplier);
        bool changed = false;
        IterateSelectedShapes((shapeRoot, shapeType, profile) => {
            float scaledValue = Mathf.Max(0.1f, profile.shapeScale * clampedMultiplier);
            // Example: a shape already at 0.1 scaled by 0.5 gives 0.05, which the floor turns back
            // into 0.1, so it is skipped. If every shape is skipped, the method returns with no
            // reapply and no message.
            if (Mathf.Approximately(profile.shapeScale, scaledValue)) {
                return;
            }

            profile.shapeScale = scaledValue;
            changed = true;
        });

        if (!changed) {
            return;
        }

        // The manager field copies the selected shape's profile, not an average of the selection.
        shapeScale = GetSelectedShapeDialProfile().shapeScale;
        IterateSelectedShapes((shapeRoot, shapeType, profile) => {
            ApplyShapeScaleToRoot(shapeRoot, shapeType, profile);
            ApplyVertexColorToRoot(shapeRoot, profile);
            RefreshGrabProxyColliderForShape(shapeRoot, shapeType, profile);
        });
        SyncShapePhysicsNow();
        GameEventBus.PublishMessage($"Scaled selection ({GetSelectionCount()} selected).");
    }

    /// <summary>
    /// Sets the selected shape's vertex size, with a floor of MinVertexSizeMultiplier. Vertex
    /// colour is reapplied along with the size.
    /// </summary>
    public void SetVertexSizeMultiplier(float value) {
        GameObject activeSelectedShape = GetCurrentShape();
        Shape4D.Shape4DType activeSelectedShapeType = GetSelectedShapeType();
        ShapeDialProfile activeSelectedProfile = GetSelectedShapeDialProfile();
        activeSelectedProfile.vertexSizeMultiplier = Mathf.Max(MinVertexSizeMultiplier, value);
        vertexSizeMultiplier = activeSelectedProfile.vertexSizeMultiplier;
        ApplyVertexSize(activeSelectedShape, activeSelectedProfile.vertexSizeMultiplier);
        ApplyVertexColorToRoot(activeSelectedShape, activeSelectedProfile);
        RefreshGrabProxyColliderForShape(activeSelectedShape, activeSelectedShapeType, activeSelectedProfile);
        SyncShapePhysicsNow();
    }

    /// <summary>
    /// Edge thickness is clamped between 0.02 and MaxVertexTrailLifetimeSeconds. The edge render
    /// mode is reapplied before the visual channels.
    /// </summary>
    public void SetEdgeThicknessMultiplier(float value) {
        GameObject activeSelectedShape = GetCurrentShape();
        Shape4D.Shape4DType activeSelectedShapeType = GetSelectedShapeType();
        ShapeDialProfile activeSelectedProfile = GetSelectedShapeDialProfile();
        activeSelectedProfile.edgeThicknessMultiplier = Mathf.Clamp(value, 0.02f, MaxVertexTrailLifetimeSeconds);
        edgeThicknessMultiplier = activeSelectedProfile.edgeThicknessMultiplier;
        ApplyEdgeRenderModeForRoot(activeSelectedShape, activeSelectedShapeType, activeSelectedProfile);
        ApplyVisualChannels(activeSelectedShape);
        RefreshGrabProxyColliderForShape(activeSelectedShape, activeSelectedShapeType, activeSelectedProfile);
        SyncShapePhysicsNow();
    }

    /// <summary>
    /// Gives every selected shape the same scale, with a floor of 0.1, and reapplies each one.
    /// Physics is synced once after the loop, and the message is sent even when nothing is
    /// selected.
    /// </summary>
    public void SetSelectionShapeScale(float value) {
        float sanitized = Mathf.Max(0.1f, value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) => {
            profile.shapeScale = sanitized;
            ApplyShapeScaleToRoot(shapeRoot, shapeType, profile);
            ApplyVertexColorToRoot(shapeRoot, profile);
            RefreshGrabProxyColliderForShape(shapeRoot, shapeType, profile);
        });
        shapeScale = GetSelectedShapeDialProfile().shapeScale;
        SyncShapePhysicsNow();
        GameEventBus.PublishMessage($"Shape size: {shapeScale:0.00} ({GetSelectionCount()} selected).");
    }

    /// <summary>
    /// Gives every selected shape the same vertex size, with a floor of MinVertexSizeMultiplier;
    /// the manager field then copies the selected shape's value.
    /// </summary>
    public void SetSelectionVertexSizeMultiplier(float value) {
        float sanitized = Mathf.Max(MinVertexSizeMultiplier, value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) => {
            profile.vertexSizeMultiplier = sanitized;
            ApplyVertexSize(shapeRoot, profile.vertexSizeMultiplier);
            ApplyVertexColorToRoot(shapeRoot, profile);
            RefreshGrabProxyColliderForShape(shapeRoot, shapeType, profile);
        });
        vertexSizeMultiplier = GetSelectedShapeDialProfile().vertexSizeMultiplier;
        SyncShapePhysicsNow();
        GameEventBus.PublishMessage($"Vertex size: {vertexSizeMultiplier:0.00} ({GetSelectionCount()} selected).");
    }

    /// <summary>
    /// Gives every selected shape the same edge thickness, using the same clamp as
    /// SetEdgeThicknessMultiplier.
    /// </summary>
    public void SetSelectionEdgeThicknessMultiplier(float value) {
        float sanitized = Mathf.Clamp(value, 0.02f, MaxVertexTrailLifetimeSeconds);
        IterateSelectedShapes((shapeRoot, shapeType, profile) => {
            profile.edgeThicknessMultiplier = sanitized;
            ApplyEdgeRenderModeForRoot(shapeRoot, shapeType, profile);
            ApplyVisualChannels(shapeRoot);
            RefreshGrabProxyColliderForShape(shapeRoot, shapeType, profile);
        });
        edgeThicknessMultiplier = GetSelectedShapeDialProfile().edgeThicknessMultiplier;
        SyncShapePhysicsNow();
        GameEventBus.PublishMessage($"Edge thickness: {edgeThicknessMultiplier:0.00} ({GetSelectionCount()} selected).");
    }

    /// <summary>
    /// Gives every selected shape the same static colour multiplier, clamped to 0..4, and applies
    /// it directly, even to shapes whose wander speed ResolveColorCycleSpeedForRoot would otherwise
    /// return.
    /// </summary>
    public void SetSelectionColorCycleSpeedMultiplier(float value) {
        float sanitized = ClampColorCycleSpeed(value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) => {
            profile.colorCycleSpeedMultiplier = sanitized;
            ApplyColorCycleSpeedToRoot(shapeRoot, profile.colorCycleSpeedMultiplier);
            RefreshGrabProxyColliderForShape(shapeRoot, shapeType, profile);
        });
        colorCycleSpeedMultiplier = GetSelectedShapeDialProfile().colorCycleSpeedMultiplier;
        SyncShapePhysicsNow();
        GameEventBus.PublishMessage($"Color cycle speed: {colorCycleSpeedMultiplier:0.00} ({GetSelectionCount()} selected).");
    }

    /// <summary>
    /// Sets the static colour-cycle multiplier, clamped to 0..4, on the selected shape only.
    /// </summary>
    public void SetColorCycleSpeedMultiplier(float value) {
        GameObject activeSelectedShape = GetCurrentShape();
        Shape4D.Shape4DType activeSelectedShapeType = GetSelectedShapeType();
        ShapeDialProfile activeSelectedProfile = GetSelectedShapeDialProfile();
        activeSelectedProfile.colorCycleSpeedMultiplier = ClampColorCycleSpeed(value);
        colorCycleSpeedMultiplier = activeSelectedProfile.colorCycleSpeedMultiplier;
        ApplyColorCycleSpeedToRoot(activeSelectedShape, activeSelectedProfile.colorCycleSpeedMultiplier);
        RefreshGrabProxyColliderForShape(activeSelectedShape, activeSelectedShapeType, activeSelectedProfile);
        SyncShapePhysicsNow();
    }

    public bool GetAmbientModeEnabled() {
        return ambientModeEnabled;
    }

    /// <summary>
    /// No-op when the state does not change. Turning the mode on also saves the ambient layout;
    /// turning it off saves nothing.
    /// </summary>
    public void SetAmbientModeEnabled(bool enabled) {
        if (ambientModeEnabled == enabled) {
            return;
        }

        ambientModeEnabled = enabled;
        if (enabled) {
            SaveAmbientLayoutIfEnabled();
            GameEventBus.PublishMessage("Ambient mode enabled.");
        } else {
            GameEventBus.PublishMessage("Ambient mode disabled.");
        }
    }

    /// <summary>
    /// Kept as a selected-shape entry point; it acts on the whole selection.
    /// </summary>
    public void SetSelectedShapeAutoRotation(bool enabled) {
        SetSelectionAutoRotation(enabled);
    }

    /// <summary>
    /// Turns auto-rotation on or off for each selected shape, clearing any temporary pause first so
    /// the new state takes effect at once.
    /// </summary>
    public void SetSelectionAutoRotation(bool enabled) {
        IterateSelectedShapes((shapeRoot, shapeType, profile) => {
            ClearTemporaryAutoRotatePause(shapeRoot);
            profile.autoRotateEnabled = enabled;
            // Turning off also ends wander: its flag is cleared, its state removed and the static
            // colour speed restored. Turning on leaves the wander flag as it was.
            if (!enabled) {
                profile.autoRotateWanderEnabled = false;
                autoRotateWanderStates.Remove(shapeRoot);
                ApplyColorCycleSpeedToRoot(shapeRoot, profile.colorCycleSpeedMultiplier);
            }
            RuntimeBreadcrumbLog.Write(
                "motion",
                $"auto-toggle source=Selection shape={FormatShapeForMotionLog(shapeRoot)} enabled={enabled} wander={profile.autoRotateWanderEnabled}"
            );
            // The state is logged before it is applied, so the breadcrumb shows the profile values
            // that were applied.
            ApplyAutoRotationState(shapeRoot, profile, enabled);
        });

        GameEventBus.PublishMessage(enabled
            ? $"Auto-rotate enabled for {GetSelectionCount()} selected."
            : $"Auto-rotate disabled for {GetSelectionCount()} selected.");
    }

    /// <summary>
    /// Turns wander on or off for each selected shape. Turning wander on forces auto-rotation on
    /// and cleans the plane, mask and ranges before a new wander target begins. Turning it off
    /// disables auto-rotation entirely and drops the wander state.
    /// </summary>
    public void SetSelectionAutoRotateWander(bool enabled) {
        IterateSelectedShapes((shapeRoot, shapeType, profile) => {
            ClearTemporaryAutoRotatePause(shapeRoot);
            profile.autoRotateWanderEnabled = enabled;
            AutoRotateWanderState wanderState = null;

            if (enabled) {
                profile.autoRotateEnabled = true;
                profile.autoRotateWanderPlane = SanitizeRotationPlane(profile.autoRotateWanderPlane);
                // SanitizeAutoRotateWanderRange sanitizes the mask again and may also move the
                // plane onto an enabled bit, so it must run before BeginAutoRotateWanderTarget.
                profile.autoRotateWanderPlaneMask = SanitizeAutoRotateWanderPlaneMask(profile.autoRotateWanderPlaneMask, profile.autoRotateWanderPlane);
                SanitizeAutoRotateWanderRange(profile);
                wanderState = BeginAutoRotateWanderTarget(shapeRoot, profile, true);
            } else {
                profile.autoRotateEnabled = false;
                autoRotateWanderStates.Remove(shapeRoot);
            }

            // When a wander target was started, its current speed replaces the profile speed;
            // otherwise no override is passed.
            ApplyAutoRotationState(
                shapeRoot,
                profile,
                profile.autoRotateEnabled,
                wanderState != null ? wanderState.currentSpeed : (float?)null);
            // Wander colour speed is used only when wander is being enabled and has state;
            // otherwise the static multiplier is restored.
            ApplyColorCycleSpeedToRoot(
                shapeRoot,
                enabled && wanderState != null ? wanderState.currentColorCycleSpeed : profile.colorCycleSpeedMultiplier);
            RuntimeBreadcrumbLog.Write(
                "motion",
                $"auto-wander source=Selection shape={FormatShapeForMotionLog(shapeRoot)} enabled={enabled} auto={profile.autoRotateEnabled}"
            );
        });

        GameEventBus.PublishMessage(enabled
            ? $"Wander auto-rotate enabled for {GetSelectionCount()} selected."
            : $"Wander auto-rotate disabled for {GetSelectionCount()} selected.");
    }
}
