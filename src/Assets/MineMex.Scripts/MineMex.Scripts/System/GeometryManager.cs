/*
 * Turns dial and slider actions into edits of the selected shape's dial profile for the custom 4D
 * shape families: zonotope, sweep tube, halfspace, convex hull, polyhedral, imported OBJ, SDF
 * slice, polytope slice and finite Coxeter controls. Public Cycle and Set methods first work out a
 * target value, then pass a mutation lambda and a message lambda to a per-family helper. Each
 * helper shown here checks that the selected shape belongs to its family, folds the runtime scale
 * back into the profile, applies the mutation, sanitizes the profile and copies the results into
 * matching default fields. It then rebuilds and refreshes the shape and publishes a status
 * message. Float overloads round to int and forward to their int counterparts.
 */
using System;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Shared update path for zonotope dials. Callers pass the field change as mutate and the
    /// status text as message. Both run only after the shape check passes, so a rejected call
    /// leaves the profile, the defaults and the scene untouched.
    /// </summary>
    private void SetSelectedZonotopeProfile(System.Action<ShapeDialProfile> mutate, System.Func<ShapeDialProfile, string> message)
    {
        Shape4D.Shape4DType shape = GetSelectedShapeType();
        // When the check fails, the only effect is the published hint.
        if (!ShapeModelFactory4D.IsCustomZonotopeAuthoringShape(shape))
        {
            GameEventBus.PublishMessage("Zonotope controls apply to 4D Zonotope.");
            return;
        }

        GameObject current = GetCurrentShape();
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        // The live scale is written into the profile before the mutation, so the rebuild below
        // keeps the current on-screen size instead of falling back to an older stored scale.
        PreserveRuntimeScaleInProfile(current, profile);
        // A null mutate is allowed. The profile is then only sanitized, rebuilt and announced with
        // the fallback text.
        mutate?.Invoke(profile);
        // Sanitizing after the mutation means any out-of-range value a caller wrote is corrected
        // before the defaults, the rebuild and the message read it.
        SanitizeShapeDialProfileForShape(shape, profile);
        // The applied values are copied into the default fields and passed through the factory
        // sanitizers again on the way.
        defaultZonotopeGeneratorCount = ShapeModelFactory4D.SanitizeZonotopeGeneratorCount(profile.zonotopeGeneratorCount);
        defaultZonotopeSpread = ShapeModelFactory4D.SanitizeZonotopeSpread(profile.zonotopeSpread);
        defaultZonotopeWShear = ShapeModelFactory4D.SanitizeZonotopeWShear(profile.zonotopeWShear);
        // The rotatable root is rebuilt from the shape type, then the presentation is refreshed
        // with the already-sanitized profile.
        RebuildRotatableShapeRoot(current, shape);
        RefreshShapePresentation(current, shape, profile);
        // The message lambda sees the sanitized profile, so the text reports the value actually
        // applied.
        GameEventBus.PublishMessage(message != null ? message(profile) : "Zonotope updated.");
    }
    public void CycleSweepTubePathPreset()
    {
        // The stored index is sanitized before the +1, so a corrupt value still produces a valid
        // successor. The modulo wraps the last preset back to 0: with a count of 4, index 3
        // becomes (3 + 1) % 4 = 0.
        int nextIndex = (ShapeModelFactory4D.SanitizeSweepTubePathPresetIndex(GetSelectedShapeDialProfile().sweepTubePathPresetIndex) + 1)
            % ShapeModelFactory4D.SweepTubePathPresetCount;
        SetSelectedSweepTubeProfile(profile => profile.sweepTubePathPresetIndex = nextIndex,
            profile => "Sweep path: " + ShapeModelFactory4D.GetSweepTubePathPresetLabel(profile.sweepTubePathPresetIndex));
    }

    public void CycleSweepTubePathSegments()
    {
        // The next entry is chosen by GetNextDiscreteIndex from the current segment count. Only
        // these five values can be produced by this button, whatever the profile held before.
        int[] values = { 16, 20, 28, 36, 40 };
        int currentValue = GetSelectedSweepTubePathSegments();
        int nextIndex = GetNextDiscreteIndex(values, currentValue);
        SetSelectedSweepTubeProfile(profile => profile.sweepTubePathSegments = values[nextIndex],
            profile => "Sweep path segments: " + ShapeModelFactory4D.GetSweepTubePathSegmentsLabel(profile.sweepTubePathSegments));
    }

    public void CycleSweepTubeRadialSegments()
    {
        // One step of this ladder is the shared DefaultSdfGridResolution constant, so changing
        // that constant also changes this cycle.
        int[] values = { 6, 8, 10, DefaultSdfGridResolution, 16 };
        int currentValue = GetSelectedSweepTubeRadialSegments();
        int nextIndex = GetNextDiscreteIndex(values, currentValue);
        SetSelectedSweepTubeProfile(profile => profile.sweepTubeRadialSegments = values[nextIndex],
            profile => "Sweep radial segments: " + ShapeModelFactory4D.GetSweepTubeRadialSegmentsLabel(profile.sweepTubeRadialSegments));
    }

    public void CycleSweepTubeRadius()
    {
        // Radius steps are picked from this fixed list through GetNextDiscreteIndex. The lambda
        // writes values[nextIndex], so the chosen value is captured before the helper runs.
        float[] values = { 0.08f, 0.11f, 0.14f, 0.18f, 0.22f };
        float currentValue = GetSelectedSweepTubeRadius();
        int nextIndex = GetNextDiscreteIndex(values, currentValue);
        SetSelectedSweepTubeProfile(profile => profile.sweepTubeRadius = values[nextIndex],
            profile => "Sweep radius: " + ShapeModelFactory4D.GetSweepTubeRadiusLabel(profile.sweepTubeRadius));
    }

    public void CycleSweepTubeWWarp()
    {
        // W-warp steps work the same way as the radius cycle, over their own five values.
        float[] values = { 0.18f, 0.26f, 0.34f, 0.46f, 0.54f };
        float currentValue = GetSelectedSweepTubeWWarp();
        int nextIndex = GetNextDiscreteIndex(values, currentValue);
        SetSelectedSweepTubeProfile(profile => profile.sweepTubeWWarp = values[nextIndex],
            profile => "Sweep W warp: " + ShapeModelFactory4D.GetSweepTubeWWarpLabel(profile.sweepTubeWWarp));
    }

    /// <summary>
    /// Same sequence as the zonotope helper, but the family check is for sweep tubes and five sweep
    /// fields are copied into their defaults.
    /// </summary>
    private void SetSelectedSweepTubeProfile(System.Action<ShapeDialProfile> mutate, System.Func<ShapeDialProfile, string> message)
    {
        Shape4D.Shape4DType shape = GetSelectedShapeType();
        if (!ShapeModelFactory4D.IsCustomSweepTubeAuthoringShape(shape))
        {
            GameEventBus.PublishMessage("Sweep controls apply to 4D Sweep Tube.");
            return;
        }

        GameObject current = GetCurrentShape();
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        PreserveRuntimeScaleInProfile(current, profile);
        mutate?.Invoke(profile);
        SanitizeShapeDialProfileForShape(shape, profile);
        defaultSweepTubePathPresetIndex = ShapeModelFactory4D.SanitizeSweepTubePathPresetIndex(profile.sweepTubePathPresetIndex);
        defaultSweepTubePathSegments = ShapeModelFactory4D.SanitizeSweepTubePathSegments(profile.sweepTubePathSegments);
        defaultSweepTubeRadialSegments = ShapeModelFactory4D.SanitizeSweepTubeRadialSegments(profile.sweepTubeRadialSegments);
        defaultSweepTubeRadius = ShapeModelFactory4D.SanitizeSweepTubeRadius(profile.sweepTubeRadius);
        defaultSweepTubeWWarp = ShapeModelFactory4D.SanitizeSweepTubeWWarp(profile.sweepTubeWWarp);
        RebuildRotatableShapeRoot(current, shape);
        RefreshShapePresentation(current, shape, profile);
        GameEventBus.PublishMessage(message != null ? message(profile) : "Sweep tube updated.");
    }
    public void CycleHalfspaceFamily()
    {
        // Wraps with the same sanitize-then-modulo pattern as the other preset cycles. With
        // HalfspaceFamilyCount families, the last index returns to 0.
        int nextIndex = (ShapeModelFactory4D.SanitizeHalfspaceFamilyIndex(GetSelectedShapeDialProfile().halfspaceFamilyIndex) + 1)
            % ShapeModelFactory4D.HalfspaceFamilyCount;
        SetSelectedHalfspaceProfile(profile => profile.halfspaceFamilyIndex = nextIndex,
            profile => "Halfspace family: " + ShapeModelFactory4D.GetHalfspaceFamilyLabel(profile.halfspaceFamilyIndex));
    }

    public void CycleHalfspaceOffset()
    {
        // Offset steps come from four fixed values around 1.
        float[] values = { 0.85f, 1f, 1.12f, 1.2f };
        float currentValue = GetSelectedHalfspaceOffset();
        int nextIndex = GetNextDiscreteIndex(values, currentValue);
        SetSelectedHalfspaceProfile(profile => profile.halfspaceOffset = values[nextIndex],
            profile => "Halfspace offset: " + ShapeModelFactory4D.GetHalfspaceOffsetLabel(profile.halfspaceOffset));
    }

    public void CycleHalfspaceSkew()
    {
        // The skew list is symmetric around 0, so the cycle passes through an unskewed setting.
        float[] values = { -0.18f, -0.09f, 0f, 0.09f, 0.18f };
        float currentValue = GetSelectedHalfspaceSkew();
        int nextIndex = GetNextDiscreteIndex(values, currentValue);
        SetSelectedHalfspaceProfile(profile => profile.halfspaceSkew = values[nextIndex],
            profile => "Halfspace skew: " + ShapeModelFactory4D.GetHalfspaceSkewLabel(profile.halfspaceSkew));
    }

    /// <summary>
    /// Halfspace version of the shared update path. Family index, offset and skew are the three
    /// fields mirrored into defaults.
    /// </summary>
    private void SetSelectedHalfspaceProfile(System.Action<ShapeDialProfile> mutate, System.Func<ShapeDialProfile, string> message)
    {
        Shape4D.Shape4DType shape = GetSelectedShapeType();
        if (!ShapeModelFactory4D.IsCustomHalfspaceAuthoringShape(shape))
        {
            GameEventBus.PublishMessage("Halfspace controls apply to 4D Halfspace Intersection.");
            return;
        }

        GameObject current = GetCurrentShape();
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        PreserveRuntimeScaleInProfile(current, profile);
        mutate?.Invoke(profile);
        SanitizeShapeDialProfileForShape(shape, profile);
        defaultHalfspaceFamilyIndex = ShapeModelFactory4D.SanitizeHalfspaceFamilyIndex(profile.halfspaceFamilyIndex);
        defaultHalfspaceOffset = ShapeModelFactory4D.SanitizeHalfspaceOffset(profile.halfspaceOffset);
        defaultHalfspaceSkew = ShapeModelFactory4D.SanitizeHalfspaceSkew(profile.halfspaceSkew);
        RebuildRotatableShapeRoot(current, shape);
        RefreshShapePresentation(current, shape, profile);
        GameEventBus.PublishMessage(message != null ? message(profile) : "Halfspace authoring updated.");
    }

    public void CycleConvexHullPreset()
    {
        // Same wrap-around pattern over ConvexHullPresetCount presets.
        int nextIndex = (ShapeModelFactory4D.SanitizeConvexHullPresetIndex(GetSelectedShapeDialProfile().convexHullPresetIndex) + 1)
            % ShapeModelFactory4D.ConvexHullPresetCount;
        SetSelectedConvexHullProfile(profile => profile.convexHullPresetIndex = nextIndex,
            profile => "Convex hull preset: " + ShapeModelFactory4D.GetConvexHullPresetLabel(profile.convexHullPresetIndex));
    }

    public void CycleConvexHullSpread()
    {
        // Spread and W stretch use identical step lists, so both dials move through the same five
        // factors.
        float[] values = { 0.78f, 0.92f, 1f, 1.12f, 1.28f };
        float currentValue = GetSelectedConvexHullSpread();
        int nextIndex = GetNextDiscreteIndex(values, currentValue);
        SetSelectedConvexHullProfile(profile => profile.convexHullSpread = values[nextIndex],
            profile => "Convex hull spread: " + ShapeModelFactory4D.GetConvexHullSpreadLabel(profile.convexHullSpread));
    }

    public void CycleConvexHullWStretch()
    {
        float[] values = { 0.78f, 0.92f, 1f, 1.12f, 1.28f };
        float currentValue = GetSelectedConvexHullWStretch();
        int nextIndex = GetNextDiscreteIndex(values, currentValue);
        SetSelectedConvexHullProfile(profile => profile.convexHullWStretch = values[nextIndex],
            profile => "Convex hull W stretch: " + ShapeModelFactory4D.GetConvexHullWStretchLabel(profile.convexHullWStretch));
    }

    /// <summary>
    /// Convex hull version of the shared update path. Preset, spread and W stretch are mirrored
    /// into defaults.
    /// </summary>
    private void SetSelectedConvexHullProfile(System.Action<ShapeDialProfile> mutate, System.Func<ShapeDialProfile, string> message)
    {
        Shape4D.Shape4DType shape = GetSelectedShapeType();
        if (!ShapeModelFactory4D.IsCustomConvexHullAuthoringShape(shape))
        {
            GameEventBus.PublishMessage("Convex hull controls apply to 4D Convex Hull.");
            return;
        }

        GameObject current = GetCurrentShape();
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        PreserveRuntimeScaleInProfile(current, profile);
        mutate?.Invoke(profile);
        SanitizeShapeDialProfileForShape(shape, profile);
        defaultConvexHullPresetIndex = ShapeModelFactory4D.SanitizeConvexHullPresetIndex(profile.convexHullPresetIndex);
        defaultConvexHullSpread = ShapeModelFactory4D.SanitizeConvexHullSpread(profile.convexHullSpread);
        defaultConvexHullWStretch = ShapeModelFactory4D.SanitizeConvexHullWStretch(profile.convexHullWStretch);
        RebuildRotatableShapeRoot(current, shape);
        RefreshShapePresentation(current, shape, profile);
        GameEventBus.PublishMessage(message != null ? message(profile) : "Convex hull authoring updated.");
    }

    public void CycleCustomPolyhedralFamily()
    {
        // The polyhedral family count depends on the shape type, so the shape is read first and
        // passed to both the sanitizer and the count.
        var shape = GetSelectedShapeType();
        // The index is sanitized against the current shape's family set before the wrap, so it
        // stays within the range this generator accepts.
        int nextIndex = (ShapeModelFactory4D.SanitizeCustomPolyhedralFamilyIndex(shape, GetSelectedShapeDialProfile().customPolyhedralFamilyIndex) + 1)
            % ShapeModelFactory4D.GetCustomPolyhedralFamilyCount(shape);
        // The message lambda captures the same shape that was used to compute nextIndex, so the
        // label is looked up in the matching family list.
        SetSelectedCustomPolyhedralProfile(profile => profile.customPolyhedralFamilyIndex = nextIndex,
            profile => "Polyhedral base: " + ShapeModelFactory4D.GetCustomPolyhedralFamilyLabel(shape, profile.customPolyhedralFamilyIndex));
    }

    public void CycleCustomPolyhedralScale()
    {
        // Scale steps for the polyhedral base: four fixed factors.
        float[] values = { 0.68f, 0.82f, 0.94f, 1.06f };
        float currentValue = GetSelectedCustomPolyhedralScale();
        int nextIndex = GetNextDiscreteIndex(values, currentValue);
        SetSelectedCustomPolyhedralProfile(profile => profile.customPolyhedralScale = values[nextIndex],
            profile => "Polyhedral scale: " + ShapeModelFactory4D.GetCustomPolyhedralScaleLabel(profile.customPolyhedralScale));
    }

    public void CycleCustomPolyhedralHalfLengthW()
    {
        // W half-length steps: four fixed values used as the extent along W.
        float[] values = { 0.72f, 0.95f, 1.12f, 1.28f };
        float currentValue = GetSelectedCustomPolyhedralHalfLengthW();
        int nextIndex = GetNextDiscreteIndex(values, currentValue);
        SetSelectedCustomPolyhedralProfile(profile => profile.customPolyhedralHalfLengthW = values[nextIndex],
            profile => "Polyhedral W height: " + ShapeModelFactory4D.GetCustomPolyhedralHalfLengthWLabel(profile.customPolyhedralHalfLengthW));
    }

    /// <summary>
    /// Polyhedral version of the shared update path. Unlike the others, it passes the shape into
    /// the family-index sanitizer because valid indices vary by generator.
    /// </summary>
    private void SetSelectedCustomPolyhedralProfile(System.Action<ShapeDialProfile> mutate, System.Func<ShapeDialProfile, string> message)
    {
        var shape = GetSelectedShapeType();
        if (!ShapeModelFactory4D.IsCustomPolyhedralAuthoringShape(shape))
        {
            GameEventBus.PublishMessage("Polyhedral controls apply to the custom prism, cone, and suspension generators.");
            return;
        }

        GameObject current = GetCurrentShape();
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        PreserveRuntimeScaleInProfile(current, profile);
        mutate?.Invoke(profile);
        SanitizeShapeDialProfileForShape(shape, profile);
        defaultCustomPolyhedralFamilyIndex = ShapeModelFactory4D.SanitizeCustomPolyhedralFamilyIndex(shape, profile.customPolyhedralFamilyIndex);
        defaultCustomPolyhedralScale = ShapeModelFactory4D.SanitizeCustomPolyhedralScale(profile.customPolyhedralScale);
        defaultCustomPolyhedralHalfLengthW = ShapeModelFactory4D.SanitizeCustomPolyhedralHalfLengthW(profile.customPolyhedralHalfLengthW);
        RebuildRotatableShapeRoot(current, shape);
        RefreshShapePresentation(current, shape, profile);
        GameEventBus.PublishMessage(message != null ? message(profile) : "Polyhedral authoring updated.");
    }

    public void CycleCustomImportMeshMode()
    {
        // Cycles the import mode with the usual sanitize, +1 and modulo wrap.
        int nextIndex = (ShapeModelFactory4D.SanitizeCustomImportMeshModeIndex(GetSelectedShapeDialProfile().customImportMeshModeIndex) + 1)
            % ShapeModelFactory4D.CustomImportMeshModeCount;
        SetSelectedCustomImportProfile(profile => profile.customImportMeshModeIndex = nextIndex,
            profile => "Imported OBJ mode: " + ShapeModelFactory4D.GetCustomImportMeshModeLabel(profile.customImportMeshModeIndex));
    }

    public void CycleCustomImportMeshPrismScale()
    {
        // Four prism scale steps for the imported mesh.
        float[] values = { 0.68f, 0.86f, 1f, 1.16f };
        float currentValue = GetSelectedCustomImportMeshPrismScale();
        int nextIndex = GetNextDiscreteIndex(values, currentValue);
        SetSelectedCustomImportProfile(profile => profile.customImportMeshPrismScale = values[nextIndex],
            profile => "Imported OBJ scale: " + ShapeModelFactory4D.GetCustomImportMeshPrismScaleLabel(profile.customImportMeshPrismScale));
    }

    public void CycleCustomImportMeshPrismHalfLengthW()
    {
        // Four W half-extent steps for the imported mesh prism.
        float[] values = { 0.36f, 0.56f, 0.76f, 0.96f };
        float currentValue = GetSelectedCustomImportMeshPrismHalfLengthW();
        int nextIndex = GetNextDiscreteIndex(values, currentValue);
        SetSelectedCustomImportProfile(profile => profile.customImportMeshPrismHalfLengthW = values[nextIndex],
            profile => "Imported OBJ W extent: " + ShapeModelFactory4D.GetCustomImportMeshPrismHalfLengthWLabel(profile.customImportMeshPrismHalfLengthW));
    }

    private void SetSelectedCustomImportProfile(System.Action<ShapeDialProfile> mutate, System.Func<ShapeDialProfile, string> message)
    {
        // This gate checks whether the selected shape supports import controls rather than testing
        // the shape type, so it passes only once an OBJ custom shape is loaded.
        if (!GetSelectedShapeSupportsCustomImportControls())
        {
            GameEventBus.PublishMessage("Imported OBJ mesh controls apply only after loading an OBJ custom shape.");
            return;
        }

        // The shape type is still read for the sanitize and rebuild steps, even though it is not
        // used for the gate.
        var shape = GetSelectedShapeType();
        GameObject current = GetCurrentShape();
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        PreserveRuntimeScaleInProfile(current, profile);
        mutate?.Invoke(profile);
        SanitizeShapeDialProfileForShape(shape, profile);
        defaultCustomImportMeshModeIndex = ShapeModelFactory4D.SanitizeCustomImportMeshModeIndex(profile.customImportMeshModeIndex);
        defaultCustomImportMeshPrismScale = ShapeModelFactory4D.SanitizeCustomImportMeshPrismScale(profile.customImportMeshPrismScale);
        defaultCustomImportMeshPrismHalfLengthW = ShapeModelFactory4D.SanitizeCustomImportMeshPrismHalfLengthW(profile.customImportMeshPrismHalfLengthW);
        RebuildRotatableShapeRoot(current, shape);
        RefreshShapePresentation(current, shape, profile);
        GameEventBus.PublishMessage(message != null ? message(profile) : "Imported OBJ prism updated.");
    }
    public void SetSdfSliceW(float value)
    {
        // Clamped before capture, so 2.0 is stored as 1.5 and -3 as -1.5.
        float sanitized = Mathf.Clamp(value, -1.5f, 1.5f);
        SetSelectedSdfSliceProfile(profile =>
            {
                profile.sdfSliceW = sanitized;
                // The honeycomb test runs inside the lambda, so it looks at the selection at the
                // moment the helper applies the mutation.
                if (IsHoneycombPreviewShape(GetSelectedShapeType()))
                {
                    // For honeycomb previews, moving slice W also sets the slice preset index to
                    // 4.
                    profile.honeycombSlicePresetIndex = 4;
                }
            },
            profile => $"Slice W: {profile.sdfSliceW:0.00}");
    }

    public void SetSdfSliceThickness(float value)
    {
        // Thickness is held between 0.035 and 0.36. For example, 0.5 becomes 0.36.
        float sanitized = Mathf.Clamp(value, 0.035f, 0.36f);
        SetSelectedSdfSliceProfile(profile => profile.sdfSliceThickness = sanitized,
            profile => $"Slice thickness: {profile.sdfSliceThickness:0.00}");
    }

    public void SetSdfGridResolution(float value)
    {
        // Mathf.RoundToInt rounds halves to even, so 6.5 becomes 6 and 7.5 becomes 8. The result
        // is then clamped to 6..20, so 25 gives 20.
        int sanitized = Mathf.Clamp(Mathf.RoundToInt(value), 6, 20);
        SetSelectedSdfSliceProfile(profile => profile.sdfGridResolution = sanitized,
            profile => $"SDF grid: {profile.sdfGridResolution}");
    }

    public void SetSdfFractalIterations(float value)
    {
        // The slider value is rounded first, then passed through SanitizeSdfFractalIterations.
        int sanitized = SanitizeSdfFractalIterations(Mathf.RoundToInt(value));
        // The helper receives the shape predicate, the mutation, the message, and the hint text
        // meant for shapes outside the fractal family.
        SetSelectedSdfAuthoringProfile(
            ShapeModelFactory4D.IsQuaternionFractalSdfShape,
            profile => profile.sdfFractalIterations = sanitized,
            profile => $"Fractal iterations: {profile.sdfFractalIterations}",
            "Fractal controls apply to Quaternion Julia and Mandelbrot slices.");
    }

    public void CycleSdfFractalPreset()
    {
        // The current preset index comes from a getter rather than the raw profile field, then
        // wraps modulo SdfFractalPresetCount.
        int nextIndex = (GetSelectedSdfFractalPresetIndex() + 1) % ShapeModelFactory4D.SdfFractalPresetCount;
        SetSelectedSdfAuthoringProfile(
            ShapeModelFactory4D.IsQuaternionFractalSdfShape,
            profile => profile.sdfFractalPresetIndex = nextIndex,
            profile => "Fractal preset: " + ShapeModelFactory4D.GetSdfFractalPresetLabel(profile.sdfFractalPresetIndex),
            "Fractal preset applies to Quaternion Julia and Mandelbrot slices.");
    }

    public void SetSdfFractalBailout(float value)
    {
        // The bailout is sanitized by SdfAuthoringSettings4D before it is captured, so the profile
        // receives the corrected value.
        float sanitized = SdfAuthoringSettings4D.SanitizeFractalBailout(value);
        SetSelectedSdfAuthoringProfile(
            ShapeModelFactory4D.IsQuaternionFractalSdfShape,
            profile => profile.sdfFractalBailout = sanitized,
            profile => $"Fractal bailout: {profile.sdfFractalBailout:0.00}",
            "Fractal controls apply to Quaternion Julia and Mandelbrot slices.");
    }

    public void SetSdfCsgBlend(float value)
    {
        // CSG blend goes through the same sanitize-then-capture step, and the CSG predicate limits
        // which shapes accept it.
        float sanitized = SdfAuthoringSettings4D.SanitizeCsgBlend(value);
        SetSelectedSdfAuthoringProfile(
            ShapeModelFactory4D.IsCsgSdfShape,
            profile => profile.sdfCsgBlend = sanitized,
            profile => $"CSG blend: {profile.sdfCsgBlend:0.00}",
            "CSG blend applies to CSG SDF slices.");
    }

    public void CycleSdfCsgPreset()
    {
        // Wraps the CSG preset: the last preset is followed by 0.
        int nextIndex = (GetSelectedSdfCsgPresetIndex() + 1) % ShapeModelFactory4D.SdfCsgPresetCount;
        SetSelectedSdfAuthoringProfile(
            ShapeModelFactory4D.IsCsgSdfShape,
            profile => profile.sdfCsgPresetIndex = nextIndex,
            profile => "CSG preset: " + ShapeModelFactory4D.GetSdfCsgPresetLabel(profile.sdfCsgPresetIndex),
            "CSG preset applies to CSG SDF slices.");
    }

    public void CyclePolytopeSliceSource()
    {
        // The cycle goes through the int overload, so the wrapped index is also sanitized there.
        int currentIndex = GetSelectedPolytopeSliceSourceIndex();
        SetPolytopeSliceSourceIndex((currentIndex + 1) % ShapeModelFactory4D.PolytopeSliceSourceCount);
    }

    public void SetPolytopeSliceSourceIndex(float value)
    {
        // Rounds the slider value and forwards to the int overload, which does the sanitizing.
        SetPolytopeSliceSourceIndex(Mathf.RoundToInt(value));
    }

    public void SetPolytopeSliceSourceIndex(int value)
    {
        // Any int is accepted here because SanitizePolytopeSliceSourceIndex maps it into the valid
        // source range before capture.
        int sanitized = ShapeModelFactory4D.SanitizePolytopeSliceSourceIndex(value);
        SetSelectedPolytopeSliceProfile(profile => profile.polytopeSliceSourceIndex = sanitized,
            profile => "Slice source: " + ShapeModelFactory4D.GetPolytopeSliceSourceLabel(profile.polytopeSliceSourceIndex));
    }

    public void CycleCustomCoxeterDiagram()
    {
        int currentIndex = GetSelectedFiniteCoxeterPresetIndex();
        // Wraps the finite Coxeter preset index modulo FiniteCoxeterPresetCount.
        SetFiniteCoxeterPresetIndex((currentIndex + 1) % ShapeModelFactory4D.FiniteCoxeterPresetCount);
    }

    public void CycleCustomCoxeterActiveNodes()
    {
        // The current mask comes from the getter, while the preset and the six matrix entries come
        // straight from the profile. Together they let the factory pick the next supported node
        // mask.
        int currentMask = GetSelectedCustomCoxeterActiveNodeMask();
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        int nextMask = ShapeModelFactory4D.GetNextSupportedFiniteCoxeterActiveNodeMask(
            profile.coxeterPresetIndex,
            profile.coxeterM01,
            profile.coxeterM02,
            profile.coxeterM03,
            profile.coxeterM12,
            profile.coxeterM13,
            profile.coxeterM23,
            currentMask);
        // The chosen mask goes through the int setter, which hands it to the active-node helper.
        SetCustomCoxeterActiveNodeMask(nextMask);
    }

    public void SetCustomCoxeterDiagramIndex(float value)
    {
        // Rounds the slider value to an int diagram index.
        SetCustomCoxeterDiagramIndex(Mathf.RoundToInt(value));
    }

    public void SetCustomCoxeterDiagramIndex(int value)
    {
        // Diagram indices are one below preset indices: diagram 0 selects preset 1, and diagram 2
        // selects preset 3.
        SetFiniteCoxeterPresetIndex(value + 1);
    }

    public void SetCustomCoxeterActiveNodeMask(float value)
    {
        // Rounds the slider value and forwards it as a bit mask.
        SetCustomCoxeterActiveNodeMask(Mathf.RoundToInt(value));
    }

    public void SetCustomCoxeterActiveNodeMask(int value)
    {
        // The mask is passed on unchanged. No range check happens in this method.
        SetSelectedCoxeterActiveNodeProfile(value);
    }

    public void CycleGeneralCoxeterM01()
    {
        // Edge components are numbered in matrix order: 0 is m01, 1 is m02, 2 is m03, 3 is m12, 4
        // is m13 and 5 is m23.
        CycleFiniteCoxeterEdgeComponent(0);
    }

    public void CycleFiniteCoxeterM02()
    {
        CycleFiniteCoxeterEdgeComponent(1);
    }

    public void CycleFiniteCoxeterM03()
    {
        CycleFiniteCoxeterEdgeComponent(2);
    }

    public void CycleGeneralCoxeterM12()
    {
        CycleFiniteCoxeterEdgeComponent(3);
    }

    public void CycleFiniteCoxeterM13()
    {
        CycleFiniteCoxeterEdgeComponent(4);
    }

    public void CycleGeneralCoxeterM23()
    {
        CycleFiniteCoxeterEdgeComponent(5);
    }

    public void SetGeneralCoxeterM01(float value)
    {
        // Rounds before forwarding, so 2.5 becomes 2 and 3.5 becomes 4.
        SetGeneralCoxeterM01(Mathf.RoundToInt(value));
    }

    public void SetGeneralCoxeterM01(int value)
    {
        // Reads all six current entries so that only m01 is replaced. The other five are written
        // back unchanged.
        GetSelectedFiniteCoxeterMatrix(out int m01, out int m02, out int m03, out int m12, out int m13, out int m23);
        // The caller's value replaces m01 in the first argument position, so changing one edge
        // never resets the other five.
        SetSelectedFiniteCoxeterMatrixProfile(value, m02, m03, m12, m13, m23);
    }

    public void SetFiniteCoxeterM02(int value)
    {
        // Same read-modify-write pattern, replacing only the m02 position.
        GetSelectedFiniteCoxeterMatrix(out int m01, out int unusedM02, out int m03, out int m12, out int m13, out int m23);
        SetSelectedFiniteCoxeterMatrixProfile(m01, value, m03, m12, m13, m23);
    }

    public void SetFiniteCoxeterM03(int value)
    {
        // Same pattern, replacing only the m03 position.
        GetSelectedFiniteCoxeterMatrix(out int m01, out int m02, out int unusedM03, out int m12, out int m13, out int m23);
        SetSelectedFiniteCoxeterMatrixProfile(m01, m02, value, m12, m13, m23);
    }

    public void SetGeneralCoxeterM12(float value)
    {
        // Rounds the slider value and forwards it to the int m12 setter.
        SetGeneralCoxeterM12(Mathf.RoundToInt(value));
    }
}
