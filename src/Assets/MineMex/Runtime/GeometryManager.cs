/*
 * Exposes the dial settings of the current selection to callers such as UI controls, and writes
 * changes back to every selected shape. Getters read the profile from GetSelectedShapeDialProfile.
 * Most numeric getters pass the raw field through a clamp or a ShapeModelFactory4D sanitizer, so
 * callers get a bounded value even if the stored one is out of range. Setters run a mutation over
 * each selected shape through IterateSelectedShapes, then reapply the shape's auto-rotation and
 * color-cycle state. The wander settings keep paired min/max fields ordered and hold a plane
 * bitmask that the toggle setter never leaves empty. The plane and rotate-speed setters also post
 * a status message on GameEventBus.
 */
using System;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Runs SanitizeAutoRotateWanderRange on the selected profile before reading the field, the
    /// same sanitizing step the wander setters run around each change. The wander getters below
    /// read their own fields the same way.
    /// </summary>
    public float GetSelectedShapeAutoRotateWanderMinSpeed()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        SanitizeAutoRotateWanderRange(profile);
        return profile.autoRotateWanderMinSpeed;
    }

    public float GetSelectedShapeAutoRotateWanderMaxSpeed()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        SanitizeAutoRotateWanderRange(profile);
        return profile.autoRotateWanderMaxSpeed;
    }

    public float GetSelectedShapeAutoRotateWanderMinColorCycleSpeed()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        SanitizeAutoRotateWanderRange(profile);
        return profile.autoRotateWanderMinColorCycleSpeed;
    }

    public float GetSelectedShapeAutoRotateWanderMaxColorCycleSpeed()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        SanitizeAutoRotateWanderRange(profile);
        return profile.autoRotateWanderMaxColorCycleSpeed;
    }

    public float GetSelectedShapeAutoRotateWanderMinTargetSeconds()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        SanitizeAutoRotateWanderRange(profile);
        return profile.autoRotateWanderMinTargetSeconds;
    }

    public float GetSelectedShapeAutoRotateWanderMaxTargetSeconds()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        SanitizeAutoRotateWanderRange(profile);
        return profile.autoRotateWanderMaxTargetSeconds;
    }

    public int GetSelectedShapeAutoRotateWanderPlaneMask()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        SanitizeAutoRotateWanderRange(profile);
        return profile.autoRotateWanderPlaneMask;
    }

    /// <summary>
    /// Unlike the mask getter, this passes the current plane through SanitizeRotationPlane on the
    /// way out, so callers get the sanitized plane rather than the raw stored field.
    /// </summary>
    public RotationPlane4D GetSelectedShapeAutoRotateWanderPlane()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        SanitizeAutoRotateWanderRange(profile);
        return SanitizeRotationPlane(profile.autoRotateWanderPlane);
    }

    /// <summary>
    /// Tests one bit of the mask. If AutoRotateWanderPlaneBit(plane) gave 4 and the mask were 5,
    /// then 5 &amp; 4 = 4 and the plane counts as enabled. With a mask of 3, 3 &amp; 4 = 0 and it
    /// does not.
    /// </summary>
    public bool GetSelectedShapeAutoRotateWanderPlaneEnabled(RotationPlane4D plane)
    {
        return (GetSelectedShapeAutoRotateWanderPlaneMask() & AutoRotateWanderPlaneBit(plane)) != 0;
    }

    /// <summary>
    /// Formats the same mask the getter returns. The plane setters build their status message from
    /// this after the change, so the message shows the stored result rather than the request.
    /// </summary>
    public string GetSelectedShapeAutoRotateWanderPlaneSummary()
    {
        return FormatAutoRotateWanderPlaneMask(GetSelectedShapeAutoRotateWanderPlaneMask());
    }

    /// <summary>
    /// Clamps the new minimum to 0..4, then raises the maximum if it would fall below, keeping min
    /// &lt;= max. With max at 2, a call with 5 stores min 4 and pushes max up to 4.
    /// </summary>
    public void SetSelectionAutoRotateWanderMinSpeed(float value)
    {
        SetSelectionAutoRotateWanderRange(profile =>
        {
            profile.autoRotateWanderMinSpeed = Mathf.Clamp(value, 0f, 4f);
            if (profile.autoRotateWanderMaxSpeed < profile.autoRotateWanderMinSpeed)
            {
                profile.autoRotateWanderMaxSpeed = profile.autoRotateWanderMinSpeed;
            }
        });
    }

    /// <summary>
    /// Mirror of the minimum setter: the maximum is clamped to 0..4 and the minimum is pulled down
    /// when it would exceed it. A call with -1 stores max 0, and a min of 1 drops to 0.
    /// </summary>
    public void SetSelectionAutoRotateWanderMaxSpeed(float value)
    {
        SetSelectionAutoRotateWanderRange(profile =>
        {
            profile.autoRotateWanderMaxSpeed = Mathf.Clamp(value, 0f, 4f);
            if (profile.autoRotateWanderMinSpeed > profile.autoRotateWanderMaxSpeed)
            {
                profile.autoRotateWanderMinSpeed = profile.autoRotateWanderMaxSpeed;
            }
        });
    }

    /// <summary>
    /// Uses ClampWanderColorCycleSpeed rather than a literal range, so the color-cycle bounds come
    /// from that helper. The maximum is then raised to the new minimum if needed.
    /// </summary>
    public void SetSelectionAutoRotateWanderMinColorCycleSpeed(float value)
    {
        SetSelectionAutoRotateWanderRange(profile =>
        {
            profile.autoRotateWanderMinColorCycleSpeed = ClampWanderColorCycleSpeed(value);
            if (profile.autoRotateWanderMaxColorCycleSpeed < profile.autoRotateWanderMinColorCycleSpeed)
            {
                profile.autoRotateWanderMaxColorCycleSpeed = profile.autoRotateWanderMinColorCycleSpeed;
            }
        });
    }

    /// <summary>
    /// Stores the maximum through the same helper clamp and lowers the minimum to match when the
    /// new maximum is smaller.
    /// </summary>
    public void SetSelectionAutoRotateWanderMaxColorCycleSpeed(float value)
    {
        SetSelectionAutoRotateWanderRange(profile =>
        {
            profile.autoRotateWanderMaxColorCycleSpeed = ClampWanderColorCycleSpeed(value);
            if (profile.autoRotateWanderMinColorCycleSpeed > profile.autoRotateWanderMaxColorCycleSpeed)
            {
                profile.autoRotateWanderMinColorCycleSpeed = profile.autoRotateWanderMaxColorCycleSpeed;
            }
        });
    }

    /// <summary>
    /// Target durations are clamped to 0.35..12 seconds. A request of 20 stores 12, and a maximum
    /// of 8 is then raised to 12 to keep the pair ordered.
    /// </summary>
    public void SetSelectionAutoRotateWanderMinTargetSeconds(float value)
    {
        SetSelectionAutoRotateWanderRange(profile =>
        {
            profile.autoRotateWanderMinTargetSeconds = Mathf.Clamp(value, 0.35f, 12f);
            if (profile.autoRotateWanderMaxTargetSeconds < profile.autoRotateWanderMinTargetSeconds)
            {
                profile.autoRotateWanderMaxTargetSeconds = profile.autoRotateWanderMinTargetSeconds;
            }
        });
    }

    /// <summary>
    /// Uses the same 0.35..12 clamp for the maximum. Setting max 1 while min is 3 leaves both at 1.
    /// </summary>
    public void SetSelectionAutoRotateWanderMaxTargetSeconds(float value)
    {
        SetSelectionAutoRotateWanderRange(profile =>
        {
            profile.autoRotateWanderMaxTargetSeconds = Mathf.Clamp(value, 0.35f, 12f);
            if (profile.autoRotateWanderMinTargetSeconds > profile.autoRotateWanderMaxTargetSeconds)
            {
                profile.autoRotateWanderMinTargetSeconds = profile.autoRotateWanderMaxTargetSeconds;
            }
        });
    }

    /// <summary>
    /// Toggles one plane's bit in each selected profile's mask. The plane and its bit are resolved
    /// once, outside the loop. The mask is read per profile, so each shape keeps its own set of
    /// other planes.
    /// </summary>
    public void SetSelectionAutoRotateWanderPlaneEnabled(RotationPlane4D plane, bool enabled)
    {
        RotationPlane4D sanitizedPlane = SanitizeRotationPlane(plane);
        int planeBit = AutoRotateWanderPlaneBit(sanitizedPlane);
        SetSelectionAutoRotateWanderRange(profile =>
        {
            // Sanitizes the existing mask against the profile's current plane before the bit is
            // flipped, so the toggle starts from a sanitized mask.
            int mask = SanitizeAutoRotateWanderPlaneMask(profile.autoRotateWanderPlaneMask, profile.autoRotateWanderPlane);
            int nextMask = enabled ? mask | planeBit : mask & ~planeBit;
            // Clearing the last enabled bit would leave an empty mask, so the toggled plane's bit
            // is put back. Disabling the only enabled plane therefore leaves it enabled.
            if (nextMask == 0)
            {
                nextMask = planeBit;
            }

            profile.autoRotateWanderPlaneMask = nextMask;
            // If the current wander plane is no longer in the new mask, a replacement is chosen
            // from the enabled bits, with the toggled plane passed as the second argument.
            // Otherwise the current plane is kept.
            if ((nextMask & AutoRotateWanderPlaneBit(profile.autoRotateWanderPlane)) == 0)
            {
                profile.autoRotateWanderPlane = FirstEnabledAutoRotateWanderPlane(nextMask, sanitizedPlane);
            }
        });
        // Published once after all selected shapes have changed. The summary comes from the
        // selected profile, not from each shape.
        GameEventBus.PublishMessage("Wander planes: " + GetSelectedShapeAutoRotateWanderPlaneSummary() + ".");
    }

    /// <summary>
    /// Replaces the whole mask on every selected shape. The request is sanitized once, with YW
    /// passed as the plane argument, and that one result is written to each profile.
    /// </summary>
    public void SetSelectionAutoRotateWanderPlaneMask(int enabledPlaneMask)
    {
        int sanitizedMask = SanitizeAutoRotateWanderPlaneMask(enabledPlaneMask, RotationPlane4D.YW);
        SetSelectionAutoRotateWanderRange(profile =>
        {
            profile.autoRotateWanderPlaneMask = sanitizedMask;
            // A shape whose current wander plane falls outside the new mask gets a plane picked
            // from the mask, with its own current plane passed as the second argument.
            if ((sanitizedMask & AutoRotateWanderPlaneBit(profile.autoRotateWanderPlane)) == 0)
            {
                profile.autoRotateWanderPlane = FirstEnabledAutoRotateWanderPlane(sanitizedMask, profile.autoRotateWanderPlane);
            }
        });
        GameEventBus.PublishMessage("Wander planes: " + GetSelectedShapeAutoRotateWanderPlaneSummary() + ".");
    }

    /// <summary>
    /// Shared path for every wander setter. For each selected shape it sanitizes the profile,
    /// applies the mutation, then sanitizes again. The mutation starts from consistent fields, and
    /// the stored result ends consistent whatever the mutation wrote. A null mutation returns
    /// before any shape is touched.
    /// </summary>
    void SetSelectionAutoRotateWanderRange(Action<ShapeDialProfile> mutate)
    {
        if (mutate == null)
        {
            return;
        }

        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            SanitizeAutoRotateWanderRange(profile);
            mutate(profile);
            SanitizeAutoRotateWanderRange(profile);
            // Shapes with wandering turned off only store the new settings; nothing is restarted
            // or reapplied for them. This return, like the null check below, skips only the
            // current shape inside the iteration.
            if (!profile.autoRotateWanderEnabled)
            {
                return;
            }

            // Starts a fresh wander target from the updated profile, passing true as the third
            // argument. A null result leaves this shape's rotation and color cycle as they were.
            AutoRotateWanderState wanderState = BeginAutoRotateWanderTarget(shapeRoot, profile, true);
            if (wanderState == null)
            {
                return;
            }

            // The wander state's current speeds are applied in place of the profile's fixed
            // values. The rotation keeps the profile's enabled flag but runs at
            // wanderState.currentSpeed, and the color cycle runs at
            // wanderState.currentColorCycleSpeed.
            ApplyAutoRotationState(shapeRoot, profile, profile.autoRotateEnabled, wanderState.currentSpeed);
            ApplyColorCycleSpeedToRoot(shapeRoot, wanderState.currentColorCycleSpeed);
        });
    }

    /// <summary>
    /// This flag and the visibility flags further down are returned as stored, with no sanitizing.
    /// </summary>
    public bool GetSelectedShapeAutoRotation()
    {
        return GetSelectedShapeDialProfile().autoRotateEnabled;
    }

    public bool GetSelectedShapeAutoRotateWander()
    {
        return GetSelectedShapeDialProfile().autoRotateWanderEnabled;
    }

    /// <summary>
    /// Clamped to 0..4 on read, the same range that SetSelectionAutoRotateSpeed writes, so a stored
    /// 6 reads as 4.
    /// </summary>
    public float GetSelectedShapeAutoRotateSpeed()
    {
        return Mathf.Clamp(GetSelectedShapeDialProfile().autoRotateSpeed, 0f, 4f);
    }

    /// <summary>
    /// Mesh continuity is clamped to 0..1 on read, and the color continuity getter below follows
    /// the same rule.
    /// </summary>
    public float GetSelectedShapeMeshContinuity()
    {
        return Mathf.Clamp01(GetSelectedShapeDialProfile().duocylinderSurfaceContinuity);
    }

    public float GetSelectedShapeColorContinuity()
    {
        return Mathf.Clamp01(GetSelectedShapeDialProfile().duocylinderColorContinuity);
    }

    /// <summary>
    /// Continuity controls are offered only when the shape type supports the continuous-surface
    /// preset and at least one of the profile's smooth continuous or smooth shell flags is on.
    /// </summary>
    public bool GetSelectedShapeSupportsMeshContinuityControls()
    {
        Shape4D.Shape4DType shapeType = GetSelectedShapeType();
        return SupportsContinuousSurfacePreset(shapeType)
            && (GetSelectedShapeSmoothContinuousSurface() || GetSelectedShapeSmoothShellSurface());
    }

    /// <summary>
    /// The SDF slice position is clamped to -1.5..1.5 on read. The thickness and grid getters below
    /// clamp to their own bounds, so a stored resolution of 25 reads as 20 and 3 reads as 6.
    /// </summary>
    public float GetSelectedSdfSliceW()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return Mathf.Clamp(profile.sdfSliceW, -1.5f, 1.5f);
    }

    public float GetSelectedSdfSliceThickness()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return Mathf.Clamp(profile.sdfSliceThickness, 0.035f, 0.36f);
    }

    public int GetSelectedSdfGridResolution()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return Mathf.Clamp(profile.sdfGridResolution, 6, 20);
    }

    /// <summary>
    /// The fractal, CSG, polytope and Coxeter getters below hand range checks to shared sanitizers
    /// instead of literal clamps. Their label getters pass the sanitized index, not the raw field,
    /// to the label lookup.
    /// </summary>
    public int GetSelectedSdfFractalIterations()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return SanitizeSdfFractalIterations(profile.sdfFractalIterations);
    }

    public int GetSelectedSdfFractalPresetIndex()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeSdfFractalPresetIndex(profile.sdfFractalPresetIndex);
    }

    public string GetSelectedSdfFractalPresetLabel()
    {
        return ShapeModelFactory4D.GetSdfFractalPresetLabel(GetSelectedSdfFractalPresetIndex());
    }

    public float GetSelectedSdfFractalBailout()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return SdfAuthoringSettings4D.SanitizeFractalBailout(profile.sdfFractalBailout);
    }

    public float GetSelectedSdfCsgBlend()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return SdfAuthoringSettings4D.SanitizeCsgBlend(profile.sdfCsgBlend);
    }

    public int GetSelectedSdfCsgPresetIndex()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeSdfCsgPresetIndex(profile.sdfCsgPresetIndex);
    }

    public string GetSelectedSdfCsgPresetLabel()
    {
        return ShapeModelFactory4D.GetSdfCsgPresetLabel(GetSelectedSdfCsgPresetIndex());
    }

    public int GetSelectedPolytopeSliceSourceIndex()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizePolytopeSliceSourceIndex(profile.polytopeSliceSourceIndex);
    }

    public string GetSelectedPolytopeSliceSourceLabel()
    {
        return ShapeModelFactory4D.GetPolytopeSliceSourceLabel(GetSelectedPolytopeSliceSourceIndex());
    }

    public int GetSelectedFiniteCoxeterPresetIndex()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeFiniteCoxeterPresetIndex(profile.coxeterPresetIndex);
    }

    public string GetSelectedFiniteCoxeterPresetLabel()
    {
        return ShapeModelFactory4D.GetFiniteCoxeterPresetLabel(GetSelectedFiniteCoxeterPresetIndex());
    }

    /// <summary>
    /// For a regular star preset the stored diagram is ignored and A4 is returned. Any other preset
    /// gets the stored diagram after sanitizing.
    /// </summary>
    public CoxeterDiagram4D GetSelectedCustomCoxeterDiagram()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.IsFiniteCoxeterRegularStarPreset(profile.coxeterPresetIndex)
            ? CoxeterDiagram4D.A4
            : ShapeModelFactory4D.SanitizeCustomCoxeterDiagram(profile.coxeterDiagram);
    }

    /// <summary>
    /// Passes the stored mask to the sanitizer together with the preset index and all six edge
    /// orders as they are stored. The orders are not sanitized first.
    /// </summary>
    public int GetSelectedCustomCoxeterActiveNodeMask()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeFiniteCoxeterActiveNodeMask(
            profile.coxeterPresetIndex,
            profile.coxeterM01,
            profile.coxeterM02,
            profile.coxeterM03,
            profile.coxeterM12,
            profile.coxeterM13,
            profile.coxeterM23,
            profile.coxeterActiveNodeMask);
    }

    /// <summary>
    /// Returns the preset label; the stored diagram is not read at all.
    /// </summary>
    public string GetSelectedCustomCoxeterDiagramLabel()
    {
        return GetSelectedFiniteCoxeterPresetLabel();
    }

    public string GetSelectedCustomCoxeterActiveNodeMaskLabel()
    {
        return ShapeModelFactory4D.GetCustomCoxeterActiveNodeMaskLabel(GetSelectedCustomCoxeterActiveNodeMask());
    }

    /// <summary>
    /// Each edge-order getter sanitizes one stored order, named by its node pair, with the same
    /// factory sanitizer.
    /// </summary>
    public int GetSelectedGeneralCoxeterM01()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM01);
    }

    public int GetSelectedFiniteCoxeterM02()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM02);
    }

    public int GetSelectedFiniteCoxeterM03()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM03);
    }

    public int GetSelectedGeneralCoxeterM12()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM12);
    }

    public int GetSelectedFiniteCoxeterM13()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM13);
    }

    /// <summary>
    /// For shapes that use the general branch signature, the third chain component is read from
    /// coxeterM13 instead of coxeterM23. GetSelectedGeneralCoxeterThirdComponentLabel names
    /// whichever field was used.
    /// </summary>
    public int GetSelectedGeneralCoxeterM23()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(
            GetSelectedShapeUsesGeneralCoxeterBranchSignature() ? profile.coxeterM13 : profile.coxeterM23);
    }

    /// <summary>
    /// Builds three entries, a semicolon, then three more. With orders 3,2,2,3,2,3 on a non-branch
    /// shape it yields "[3,2,2;3,2,3]". On a branch shape the last entry repeats m13.
    /// </summary>
    public string GetSelectedGeneralCoxeterChainLabel()
    {
        return string.Format(
            "[{0},{1},{2};{3},{4},{5}]",
            GetSelectedGeneralCoxeterM01(),
            GetSelectedFiniteCoxeterM02(),
            GetSelectedFiniteCoxeterM03(),
            GetSelectedGeneralCoxeterM12(),
            GetSelectedFiniteCoxeterM13(),
            GetSelectedGeneralCoxeterM23());
    }

    /// <summary>
    /// The route and truth labels take the full six-entry matrix from
    /// GetSelectedFiniteCoxeterMatrix, together with the sanitized preset index and the sanitized
    /// active mask.
    /// </summary>
    public string GetSelectedFiniteCoxeterRouteLabel()
    {
        GetSelectedFiniteCoxeterMatrix(out int m01, out int m02, out int m03, out int m12, out int m13, out int m23);
        return ShapeModelFactory4D.GetFiniteCoxeterResolvedRouteLabel(
            GetSelectedFiniteCoxeterPresetIndex(),
            m01,
            m02,
            m03,
            m12,
            m13,
            m23,
            GetSelectedCustomCoxeterActiveNodeMask());
    }

    public string GetSelectedFiniteCoxeterTruthLabel()
    {
        GetSelectedFiniteCoxeterMatrix(out int m01, out int m02, out int m03, out int m12, out int m13, out int m23);
        return ShapeModelFactory4D.GetFiniteCoxeterTruthLabel(
            GetSelectedFiniteCoxeterPresetIndex(),
            m01,
            m02,
            m03,
            m12,
            m13,
            m23,
            GetSelectedCustomCoxeterActiveNodeMask());
    }

    /// <summary>
    /// Reads all six edge orders through the same sanitizer. Unlike GetSelectedGeneralCoxeterM23,
    /// m23 here always comes from coxeterM23, whatever the shape type.
    /// </summary>
    void GetSelectedFiniteCoxeterMatrix(
        out int m01,
        out int m02,
        out int m03,
        out int m12,
        out int m13,
        out int m23)
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        m01 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM01);
        m02 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM02);
        m03 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM03);
        m12 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM12);
        m13 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM13);
        m23 = ShapeModelFactory4D.SanitizeFiniteCoxeterEdgeOrder(profile.coxeterM23);
    }

    public bool GetSelectedShapeUsesGeneralCoxeterBranchSignature()
    {
        return ShapeModelFactory4D.IsGeneralCoxeterWythoffBranchPreviewShape(GetSelectedShapeType());
    }

    public string GetSelectedGeneralCoxeterThirdComponentLabel()
    {
        return GetSelectedShapeUsesGeneralCoxeterBranchSignature() ? "m13" : "m23";
    }

    /// <summary>
    /// Thin wrapper over the factory's signature sanitizer that works for a given shape type
    /// instead of the selected one.
    /// </summary>
    void SanitizeGeneralCoxeterSignatureForShape(
        Shape4D.Shape4DType shape,
        int m01,
        int m12,
        int m23,
        out int sanitizedM01,
        out int sanitizedM12,
        out int sanitizedM23)
    {
        ShapeModelFactory4D.SanitizeGeneralCoxeterSignatureForShape(shape, m01, m12, m23, out sanitizedM01, out sanitizedM12, out sanitizedM23);
    }

    /// <summary>
    /// Only general Wythoff preview shapes check the mask against edge orders. Other shapes get the
    /// plain custom-mask sanitizer, and the three orders are ignored. Preview shapes first sanitize
    /// the orders for that shape, then check the mask against those sanitized values rather than
    /// the raw inputs.
    /// </summary>
    int SanitizeGeneralCoxeterActiveMaskForShape(
        Shape4D.Shape4DType shape,
        int m01,
        int m12,
        int m23,
        int activeNodeMask)
    {
        if (!ShapeModelFactory4D.IsGeneralCoxeterWythoffPreviewShape(shape))
        {
            return ShapeModelFactory4D.SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        }

        SanitizeGeneralCoxeterSignatureForShape(shape, m01, m12, m23, out int sanitizedM01, out int sanitizedM12, out int sanitizedM23);
        return ShapeModelFactory4D.SanitizeGeneralCoxeterActiveNodeMaskForShape(
            shape,
            sanitizedM01,
            sanitizedM12,
            sanitizedM23,
            activeNodeMask);
    }

    public bool GetSelectedShapeSupportsSdfSliceControls()
    {
        return IsSliceControlShape(GetSelectedShapeType());
    }

    public bool GetSelectedShapeSupportsSdfFractalControls()
    {
        return ShapeModelFactory4D.IsQuaternionFractalSdfShape(GetSelectedShapeType());
    }

    public bool GetSelectedShapeSupportsSdfCsgControls()
    {
        return ShapeModelFactory4D.IsCsgSdfShape(GetSelectedShapeType());
    }

    public bool GetSelectedShapeSupportsPolytopeSliceControls()
    {
        return ShapeModelFactory4D.IsPolytopeSliceShape(GetSelectedShapeType());
    }

    public bool GetSelectedShapeSupportsCustomCoxeterControls()
    {
        return ShapeModelFactory4D.IsFiniteCoxeterAuthoringShape(GetSelectedShapeType());
    }

    /// <summary>
    /// The custom Coxeter, general chain and active-node control groups all use the same predicate,
    /// so they are offered or withheld together.
    /// </summary>
    public bool GetSelectedShapeSupportsGeneralCoxeterChainControls()
    {
        return ShapeModelFactory4D.IsFiniteCoxeterAuthoringShape(GetSelectedShapeType());
    }

    public bool GetSelectedShapeSupportsCoxeterActiveNodeControls()
    {
        return ShapeModelFactory4D.IsFiniteCoxeterAuthoringShape(GetSelectedShapeType());
    }

    public bool GetSelectedShapeSupportsHoneycombControls()
    {
        return IsHoneycombPreviewShape(GetSelectedShapeType());
    }

    public bool GetSelectedShapeSupportsZonotopeControls()
    {
        return ShapeModelFactory4D.IsCustomZonotopeAuthoringShape(GetSelectedShapeType());
    }

    public bool GetSelectedShapeSupportsSweepTubeControls()
    {
        return ShapeModelFactory4D.IsCustomSweepTubeAuthoringShape(GetSelectedShapeType());
    }

    public bool GetSelectedShapeSupportsHalfspaceControls()
    {
        return ShapeModelFactory4D.IsCustomHalfspaceAuthoringShape(GetSelectedShapeType());
    }

    public bool GetSelectedShapeSupportsConvexHullControls()
    {
        return ShapeModelFactory4D.IsCustomConvexHullAuthoringShape(GetSelectedShapeType());
    }

    public bool GetSelectedShapeSupportsCustomPolyhedralControls()
    {
        return ShapeModelFactory4D.IsCustomPolyhedralAuthoringShape(GetSelectedShapeType());
    }

    /// <summary>
    /// Import controls need both the Custom shape type and HasCustomImportedObjPrismSource
    /// returning true; either one alone gives false.
    /// </summary>
    public bool GetSelectedShapeSupportsCustomImportControls()
    {
        return GetSelectedShapeType() == Shape4D.Shape4DType.Custom && HasCustomImportedObjPrismSource();
    }

    /// <summary>
    /// The zonotope, sweep-tube, halfspace, convex-hull, polyhedral and import getters below pass
    /// each raw profile field through its matching factory sanitizer.
    /// </summary>
    public int GetSelectedZonotopeGeneratorCount()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeZonotopeGeneratorCount(profile.zonotopeGeneratorCount);
    }

    public float GetSelectedZonotopeSpread()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeZonotopeSpread(profile.zonotopeSpread);
    }

    public float GetSelectedZonotopeWShear()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeZonotopeWShear(profile.zonotopeWShear);
    }

    /// <summary>
    /// The path preset index goes to the label lookup raw, with no separate sanitize step. The
    /// halfspace family and convex-hull preset labels do the same, unlike the SDF and Coxeter label
    /// getters.
    /// </summary>
    public string GetSelectedSweepTubePathPresetLabel()
    {
        return ShapeModelFactory4D.GetSweepTubePathPresetLabel(GetSelectedShapeDialProfile().sweepTubePathPresetIndex);
    }

    public int GetSelectedSweepTubePathSegments()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeSweepTubePathSegments(profile.sweepTubePathSegments);
    }

    public int GetSelectedSweepTubeRadialSegments()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeSweepTubeRadialSegments(profile.sweepTubeRadialSegments);
    }

    public float GetSelectedSweepTubeRadius()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeSweepTubeRadius(profile.sweepTubeRadius);
    }

    public float GetSelectedSweepTubeWWarp()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeSweepTubeWWarp(profile.sweepTubeWWarp);
    }

    public string GetSelectedHalfspaceFamilyLabel()
    {
        return ShapeModelFactory4D.GetHalfspaceFamilyLabel(GetSelectedShapeDialProfile().halfspaceFamilyIndex);
    }

    public float GetSelectedHalfspaceOffset()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeHalfspaceOffset(profile.halfspaceOffset);
    }

    public float GetSelectedHalfspaceSkew()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeHalfspaceSkew(profile.halfspaceSkew);
    }

    public string GetSelectedConvexHullPresetLabel()
    {
        return ShapeModelFactory4D.GetConvexHullPresetLabel(GetSelectedShapeDialProfile().convexHullPresetIndex);
    }

    public float GetSelectedConvexHullSpread()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeConvexHullSpread(profile.convexHullSpread);
    }

    public float GetSelectedConvexHullWStretch()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeConvexHullWStretch(profile.convexHullWStretch);
    }

    /// <summary>
    /// The polyhedral family label is resolved from both the selected shape type and the stored
    /// index.
    /// </summary>
    public string GetSelectedCustomPolyhedralFamilyLabel()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.GetCustomPolyhedralFamilyLabel(GetSelectedShapeType(), profile.customPolyhedralFamilyIndex);
    }

    public float GetSelectedCustomPolyhedralScale()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeCustomPolyhedralScale(profile.customPolyhedralScale);
    }

    public float GetSelectedCustomPolyhedralHalfLengthW()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeCustomPolyhedralHalfLengthW(profile.customPolyhedralHalfLengthW);
    }

    public string GetSelectedCustomImportMeshModeLabel()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.GetCustomImportMeshModeLabel(profile.customImportMeshModeIndex);
    }

    public float GetSelectedCustomImportMeshPrismScale()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeCustomImportMeshPrismScale(profile.customImportMeshPrismScale);
    }

    public float GetSelectedCustomImportMeshPrismHalfLengthW()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.SanitizeCustomImportMeshPrismHalfLengthW(profile.customImportMeshPrismHalfLengthW);
    }

    public int GetSelectedHoneycombExtent()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return SanitizeHoneycombExtent(profile.honeycombExtent);
    }

    public float GetSelectedHoneycombSpacing()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return SanitizeHoneycombSpacing(profile.honeycombSpacing);
    }

    public string GetSelectedHoneycombLatticeLabel()
    {
        return ShapeModelFactory4D.GetHoneycombLatticeLabel(GetSelectedShapeDialProfile().honeycombLattice);
    }

    /// <summary>
    /// The neighborhood and slice preset labels are resolved together with the stored lattice, not
    /// from the preset index alone.
    /// </summary>
    public string GetSelectedHoneycombNeighborhoodPresetLabel()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.GetHoneycombNeighborhoodPresetLabel(profile.honeycombLattice, profile.honeycombNeighborhoodPresetIndex);
    }

    public string GetSelectedHoneycombOriginPresetLabel()
    {
        return ShapeModelFactory4D.GetHoneycombOriginPresetLabel(GetSelectedShapeDialProfile().honeycombOriginPresetIndex);
    }

    public string GetSelectedHoneycombOriginLabel()
    {
        return ShapeModelFactory4D.GetHoneycombOriginLabel(GetSelectedHoneycombOrigin());
    }

    /// <summary>
    /// Sanitizes each of the four origin coordinates on its own with the same rule before building
    /// the vector.
    /// </summary>
    public Vector4Int GetSelectedHoneycombOrigin()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return new Vector4Int(
            ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(profile.honeycombOriginX),
            ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(profile.honeycombOriginY),
            ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(profile.honeycombOriginZ),
            ShapeModelFactory4D.SanitizeHoneycombOriginCoordinate(profile.honeycombOriginW));
    }

    /// <summary>
    /// Sanitizes the overall extent first and passes it to every per-axis sanitizer as the second
    /// argument, so each axis extent is checked against that cubic extent.
    /// </summary>
    public Vector4Int GetSelectedHoneycombAxisExtents()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        int cubicExtent = SanitizeHoneycombExtent(profile.honeycombExtent);
        return new Vector4Int(
            ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentX, cubicExtent),
            ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentY, cubicExtent),
            ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentZ, cubicExtent),
            ShapeModelFactory4D.SanitizeHoneycombAxisExtent(profile.honeycombAxisExtentW, cubicExtent));
    }

    public string GetSelectedHoneycombSlicePresetLabel()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        return ShapeModelFactory4D.GetHoneycombSlicePresetLabel(profile.honeycombLattice, profile.honeycombSlicePresetIndex);
    }

    /// <summary>
    /// Scale reads are clamped to 0.1..10 and vertex size to 0.05..10, so a stored scale of 0 reads
    /// as 0.1.
    /// </summary>
    public float GetSelectedShapeScale()
    {
        return Mathf.Clamp(GetSelectedShapeDialProfile().shapeScale, 0.1f, 10f);
    }

    public float GetSelectedShapeVertexSizeMultiplier()
    {
        return Mathf.Clamp(GetSelectedShapeDialProfile().vertexSizeMultiplier, 0.05f, 10f);
    }

    public float GetSelectedShapeEdgeThicknessMultiplier()
    {
        return Mathf.Clamp(GetSelectedShapeDialProfile().edgeThicknessMultiplier, 0.02f, MaxVertexTrailLifetimeSeconds);
    }

    /// <summary>
    /// Uses ClampColorCycleSpeed, a different helper from the ClampWanderColorCycleSpeed used by
    /// the wander setters.
    /// </summary>
    public float GetSelectedShapeColorCycleSpeedMultiplier()
    {
        return ClampColorCycleSpeed(GetSelectedShapeDialProfile().colorCycleSpeedMultiplier);
    }

    public bool GetSelectedShapeSmoothContinuousSurface()
    {
        return GetSelectedShapeDialProfile().smoothContinuousSurfaceEnabled;
    }

    public bool GetSelectedShapeSmoothShellSurface()
    {
        return GetSelectedShapeDialProfile().smoothShellSurfaceEnabled;
    }

    /// <summary>
    /// These support checks depend only on the shape type. The smooth-surface getters above report
    /// the profile's flags on their own.
    /// </summary>
    public bool GetSelectedShapeSupportsSmoothShellSurface()
    {
        Shape4D.Shape4DType shapeType = GetSelectedShapeType();
        return SupportsSmoothShellPreset(shapeType);
    }

    public bool GetSelectedShapeSupportsSmoothContinuousSurface()
    {
        Shape4D.Shape4DType shapeType = GetSelectedShapeType();
        return SupportsContinuousSurfacePreset(shapeType);
    }

    /// <summary>
    /// Clamps once to 0..4 and writes the same speed to every selected shape.
    /// ApplyAutoRotationState gets null as its speed argument here, whereas the wander path passes
    /// the wander state's current speed.
    /// </summary>
    public void SetSelectionAutoRotateSpeed(float value)
    {
        float sanitized = Mathf.Clamp(value, 0f, 4f);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.autoRotateSpeed = sanitized;
            ApplyAutoRotationState(shapeRoot, profile, profile.autoRotateEnabled, null);
        });

        // Formats the clamped speed to two decimals, so a request of 5 reports 4.00, followed by
        // the selection count.
        GameEventBus.PublishMessage($"Auto-rotate speed: {sanitized:0.00} ({GetSelectionCount()} selected).");
    }

    public bool GetSelectedShapeVerticesVisible()
    {
        return GetSelectedShapeDialProfile().verticesVisible;
    }

    public bool GetSelectedShapeEdgesVisible()
    {
        return GetSelectedShapeDialProfile().edgesVisible;
    }

    /// <summary>
    /// Sanitizes the stored mode before returning it, and the label getter below describes that
    /// sanitized mode.
    /// </summary>
    public EdgeVisibilityMode GetSelectedShapeEdgeVisibilityMode()
    {
        return SanitizeEdgeVisibilityMode(GetSelectedShapeDialProfile().edgeVisibilityMode);
    }

    public string GetSelectedShapeEdgeVisibilityModeLabel()
    {
        return DescribeEdgeVisibilityMode(GetSelectedShapeEdgeVisibilityMode());
    }

    public bool GetSelectedShapeFacesVisible()
    {
        return GetSelectedShapeDialProfile().facesVisible;
    }
}
